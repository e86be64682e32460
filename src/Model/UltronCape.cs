/*
 * Collects cloth-named bones from a rig. After each fresh animation pose, it rotates them in world
 * space by offsets built from the body's smoothed speed, fall speed and turn rate, plus a sine
 * flutter. Attach builds or rebuilds the link list.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace UltronSurvivor.Model
{
    /// <summary>
    /// Procedural cape motion: cloth bones trail the body's recent movement and turning,
    /// not a ragdoll.
    /// Runs after the animation driver each frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class UltronCape : MonoBehaviour
    {
        struct Link
        {
            public Transform Bone;
            /// <summary>
            /// Count of consecutive cloth-named ancestors, capped at 8; 0 marks the top of a chain.
            /// </summary>
            public int       Depth;
        }

        readonly List<Link> _links = new List<Link>();

        UltronModelController _ctl;
        UltronAnimDriver      _driver;
        CharacterBody         _body;
        bool                  _primed;
        float                 _lastYaw;
        float                 _yawRate;
        float                 _speed;
        float                 _lift;
        float                 _phase;

        public int LinkCount => _links.Count;

        public static void Attach(GameObject host, UltronRigInstance rig)
        {
            if (!host || rig?.BoneByName == null) return;
            var cape = host.GetComponent<UltronCape>();
            // Reusing an existing component means a second Attach rebuilds the list rather than
            // stacking two capes.
            if (!cape) cape = host.AddComponent<UltronCape>();
            cape.Build(rig);
        }

        void Build(UltronRigInstance rig)
        {
            _links.Clear();
            _primed = false;
            _ctl    = GetComponent<UltronModelController>();
            _driver = _ctl ? _ctl.Driver : GetComponent<UltronAnimDriver>();

            foreach (var kv in rig.BoneByName)
            {
                if (!IsCloth(kv.Key) || !kv.Value) continue;
                int depth = 0;
                var p = kv.Value.parent;
                while (p && IsCloth(p.name) && depth < 8)
                {
                    depth++;
                    p = p.parent;
                }
                // _phase is one flutter offset shared by all links. It grows by 1.9 per chain top
                // and is not reset on rebuild.
                if (depth == 0)
                    _phase += 1.9f;
                _links.Add(new Link { Bone = kv.Value, Depth = depth });
            }

            if (_links.Count > 0)
                UltronPlugin.Log.LogInfo($"[Ultron] Cape cloth on {_links.Count} bones");
        }

        static bool IsCloth(string name)
        {
            return name.IndexOf("cloth", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("cape", System.StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("skirt", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void LateUpdate()
        {
            if (_links.Count == 0) return;
            // The driver rewrites local rotations on each frame it poses, so offsets land on a
            // clean pose. A frame without a new pose would otherwise stack a second offset on the
            // last one.
            if (!_driver || _driver.LastPoseFrame != Time.frameCount) return;

            _body = _ctl ? _ctl.Body : null;
            // Clamping dt keeps the yaw-rate division finite and limits spikes after a hitch.
            float dt = Mathf.Clamp(Time.deltaTime, 1e-4f, 0.1f);

            Vector3 fwd = _body && _body.characterDirection
                ? _body.characterDirection.forward
                : transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();

            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            // The first frame sets _lastYaw to the current yaw, so the turn rate starts at zero.
            if (!_primed)
            {
                _primed  = true;
                _lastYaw = yaw;
            }
            float rawYawRate = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
            _lastYaw = yaw;
            // 1 - exp(-k*dt) gives frame-rate independent smoothing. At 60 fps with k = 9, each
            // frame moves about 14% toward the target.
            _yawRate = Mathf.Lerp(_yawRate, Mathf.Clamp(rawYawRate, -400f, 400f), 1f - Mathf.Exp(-9f * dt));

            Vector3 vel = _body && _body.characterMotor ? _body.characterMotor.velocity : Vector3.zero;
            float horizSpeed = new Vector3(vel.x, 0f, vel.z).magnitude;
            _speed = Mathf.Lerp(_speed, horizSpeed, 1f - Mathf.Exp(-6f * dt));
            // Negated vertical velocity, so falling gives positive lift.
            _lift  = Mathf.Lerp(_lift, Mathf.Clamp(-vel.y, -8f, 14f), 1f - Mathf.Exp(-7f * dt));

            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // A speed of 11 gives 24 degrees, saturating at 36. Positive lift adds 1.4 degrees per
            // unit, up to 19.6.
            float trailPitch = Mathf.Clamp(_speed / 11f, 0f, 1.5f) * 24f + Mathf.Max(0f, _lift) * 1.4f;
            // A 400 deg/s turn, the clamp limit, gives 22 degrees.
            float turnTrail  = Mathf.Clamp(_yawRate * 0.055f, -24f, 24f);
            float flutter    = Mathf.Sin(Time.time * 4.3f + _phase) * (0.9f + _speed * 0.45f);

            for (int i = 0; i < _links.Count; i++)
            {
                var link = _links[i];
                if (!link.Bone) continue;

                // Depth 0 takes the full offset and depth 2 about 0.61 of it.
                float depthScale = 1f / (1f + link.Depth * 0.32f);
                float pitch = (trailPitch * 0.45f + flutter) * depthScale;
                float roll  = turnTrail * (0.3f + 0.12f * link.Depth) * depthScale;

                var offset = Quaternion.AngleAxis(pitch, side)
                             * Quaternion.AngleAxis(roll, Vector3.up);
                // Pre-multiplying applies the offset in world space. A parent's offset also
                // carries its cloth children, so chains bend cumulatively.
                link.Bone.rotation = offset * link.Bone.rotation;
            }
        }
    }
}
