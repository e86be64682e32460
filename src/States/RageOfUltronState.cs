/*
 * Runs a 3.2-second special skill. On entry it plays start animation and audio, lifts the
 * character into flight, grants barrier, spawns two flanking drones and fires the first of ten
 * salvos. FixedUpdate fires the remaining salvos on a fixed-time timer, and the authority ends the
 * state. Update keeps the drones beside the character and aimed at the crosshair target, and each
 * salvo's beam starts from one of them. Damage is dealt only on the authority, while healing and
 * barrier are applied only on the server.
 */
using System.Collections.Generic;
using EntityStates;
using UltronSurvivor.Audio;
using UltronSurvivor.Data;
using UltronSurvivor.Model;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace UltronSurvivor.States
{
    public sealed class RageOfUltronState : BaseSkillState
    {
        public const float TotalDuration = 3.2f;
        public const int SalvoCount = 10;
        public const float SalvoDamageCoeff = 2.4f;
        public const float SalvoRadius = 9.5f;
        public const float MaxRange = 110f;

        private float _salvoInterval;
        private float _salvoTimer;
        private int _salvosFired;
        private UltronModelController _modelCtrl;
        private UltronController _ctrl;
        private bool _loggedLegionAim;
        private static GameObject _salvoExplosionPrefab;
        /// <summary>
        /// Drone objects created on entry and owned by this state; OnExit destroys them.
        /// </summary>
        private readonly List<GameObject> _legionDrones = new List<GameObject>();

        public override void OnEnter()
        {
            base.OnEnter();
            // Nine timed salvos follow the one fired on entry. At this spacing the last one is due
            // about 2.57 s in, before the 3.2 s exit.
            _salvoInterval = 0.28500003f;
            _salvoTimer = 0f;
            _salvosFired = 0;
            // Aim mode outlasts the skill by 0.5 s, as does the flight below.
            StartAimMode(TotalDuration + 0.5f);

            _modelCtrl = GetModelTransform() ? GetModelTransform().GetComponent<UltronModelController>() : null;
            _ctrl = GetComponent<UltronController>();
            _modelCtrl?.PlayAction("102881_Attack_Start", 0.45f, 1.25f, 0.08f);
            _modelCtrl?.TriggerDronePulse(TotalDuration);
            if (_ctrl)
                _ctrl.ActivateFlight(TotalDuration + 0.5f);
            UltronAudio.Play("rage_start.wav", 0.9f,transform.position);
            UltronAudio.PlayRandomVoice(1f, 1f, transform.position, "vo_ult_1.wav", "vo_ult_2.wav");

            // Only the authority moves its motor. Horizontal velocity drops to 30% and vertical
            // velocity is set to 1.8, so the character rises instead of keeping its fall.
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                characterMotor.velocity = new Vector3(
                    characterMotor.velocity.x * 0.3f, 1.8f, characterMotor.velocity.z * 0.3f);
            }

            // Barrier worth 35% of max health, granted on the server only.
            if (NetworkServer.active && characterBody)
            {
                var hc = characterBody.healthComponent;
                if (hc)
                    hc.AddBarrier(characterBody.maxHealth * 0.35f);
            }

            SpawnFlankingLegionDrones();
            // Snapping places the drones before the first salvo takes its beam origin from them.
            UpdateFlankingLegionDrones(snap: true);

            FirePlasmaSalvo(0);
            // Counts the entry salvo, so FixedUpdate fires indices 1 to 9.
            _salvosFired = 1;
        }

        void SpawnFlankingLegionDrones()
        {
            if (UltronAssets.DroneModel == null) return;
            for (int i = 0; i < 2; i++)
            {
                var drone = UltronRig.CreateDrone("UltronLegionFlanker_" + i);
                // Drones whose root is missing are skipped, so the list may hold fewer than two.
                if (!drone.Root) continue;
                drone.Root.localScale = Vector3.one * UltronRig.BaseDroneWorldScale;
                var light = drone.Root.gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.22f, 0.1f);
                light.range = 5.5f;
                light.intensity = 3.5f;
                _legionDrones.Add(drone.Root.gameObject);
            }
        }

        void UpdateFlankingLegionDrones(bool snap = false)
        {
            if (_legionDrones.Count == 0) return;
            var aim = GetAimRay();
            // Fallbacks keep a usable horizontal heading when the aim ray is zero or points
            // straight up or down.
            Vector3 aimDir = aim.direction.sqrMagnitude > 0.001f ? aim.direction.normalized : transform.forward;
            Vector3 flat = Vector3.ProjectOnPlane(aimDir, Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = transform.forward;
            flat.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, flat).normalized;

            // Drones aim at what the aim ray hits within MaxRange, or else at the ray's point at
            // MaxRange.
            Vector3 target = aim.GetPoint(MaxRange);
            if (Util.CharacterRaycast(gameObject, aim, out var hit, MaxRange,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                target = hit.point;

            Vector3 basePos = characterBody ? characterBody.footPosition : transform.position + new Vector3(0f, -0.92f, 0f);

            for (int i = 0; i < _legionDrones.Count; i++)
            {
                var d = _legionDrones[i];
                if (!d) continue;
                // Drone 0 sits on the negative side and drone 1 on the positive side: 1.55 m out,
                // about 2.7 m up and 0.35 m ahead of the feet, with small sine bobs.
                float sign = i == 0 ? -1f : 1f;
                float wobble = Mathf.Sin(age * TotalDuration + i * 1.7f) * 0.09f;
                float surge = Mathf.Sin(age * 2.1f + i) * 0.06f;
                Vector3 pos = basePos
                    + side * (sign * 1.55f)
                    + Vector3.up * (2.7f + wobble)
                    + flat * (0.35f + surge);
                d.transform.position = pos;

                Vector3 aimAt = target - pos;
                if (aimAt.sqrMagnitude < 0.01f) aimAt = aimDir;
                // Slight inward cant toward the target.
                float inward = sign * 8f + Mathf.Sin(age * 2.4f + i) * 3f;
                Quaternion aimRot = UltronRig.AimDrone(aimAt, inward);
                if (snap)
                    d.transform.rotation = aimRot;
                else
                {
                    // Turns over 80 degrees snap at once. Smaller ones ease in at 14 times the
                    // frame time per frame, about 23% at 60 fps.
                    float blend = Quaternion.Angle(d.transform.rotation, aimRot) > 80f
                        ? 1f : Mathf.Clamp01(Time.deltaTime * 14f);
                    d.transform.rotation = Quaternion.Slerp(d.transform.rotation, aimRot, blend);
                }

                // Logged once per state; a dot near 1 means the first drone faces its target.
                if (!_loggedLegionAim && i == 0)
                {
                    _loggedLegionAim = true;
                    float dot = Vector3.Dot(d.transform.forward, aimAt.normalized);
                    UltronPlugin.Log.LogInfo($"Legion drone forward dot={dot:0.000}");
                }
            }
        }

        void FirePlasmaSalvo(int index)
        {
            var aim = GetAimRay();
            Vector3 impact = aim.GetPoint(MaxRange);
            if (Util.CharacterRaycast(gameObject, aim,
                out var hitInfo, MaxRange, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                impact = hitInfo.point;

            if (index == 0)
                UltronPlugin.Log.LogInfo($"[Ultron] Rage impact {Vector3.Distance(aim.origin, impact):0.0} m (range {MaxRange:0} m)");

            UltronAudio.Play("rage_shot.wav", 0.68f, transform.position);
            UltronAudio.Play("rage_explo.wav", 0.62f, impact);

            Vector3 beamOrigin = characterBody
                ? characterBody.corePosition + Vector3.up * 1.2f
                : transform.position + Vector3.up * 2f;
            // Salvos alternate drones by index: even ones from drone 0 and odd ones from drone 1
            // when both exist.
            if (_legionDrones.Count > 0)
            {
                var legion = _legionDrones[index % _legionDrones.Count];
                if (legion)
                    beamOrigin = legion.transform.position;
            }
            SpawnSalvoBeamFlash(beamOrigin, impact);

            // Each salvo is a 9.5 m blast at the impact point with no falloff, fired only by the
            // authority.
            if (isAuthority)
            {
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = impact,
                    radius = SalvoRadius,
                    baseDamage = damageStat * SalvoDamageCoeff,
                    baseForce = 750f,
                    crit = RollCrit(),
                    damageType = new DamageTypeCombo(DamageType.IgniteOnHit, DamageTypeExtended.Generic, DamageSource.Special),
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 0.75f,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                }.Fire();
            }

            if (NetworkServer.active)
            {
                // The squared radius avoids a square root per member. The caster qualifies at any
                // distance, so over ten salvos it receives ten 3.5% heals and ten 4% barrier
                // grants on top of the entry barrier.
                float healRadius2 = 13.5f * 13.5f;
                var team = GetTeam();
                var members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i];
                    if (!member || !member.body || !member.body.healthComponent)
                        continue;
                    if ((member.body.corePosition - impact).sqrMagnitude <= healRadius2
                        || member.body == characterBody)
                    {
                        member.body.healthComponent.HealFraction(0.035f, default);
                        member.body.healthComponent.AddBarrier(member.body.maxHealth * 0.04f);
                    }
                }
            }
        }

        static void SpawnSalvoBeamFlash(Vector3 start, Vector3 end)
        {
            // The explosion prefab is cached in a static field. A failed load is retried on the
            // next salvo, and the beam is still drawn.
            if (!_salvoExplosionPrefab)
                _salvoExplosionPrefab = UltronAssets.LoadAddressablePrefab("RoR2/Base/Golem/ExplosionGolem.prefab");
            if (_salvoExplosionPrefab)
                EffectManager.SimpleEffect(_salvoExplosionPrefab, end, Quaternion.identity, false);

            var go = new GameObject("RageOfUltronSalvoBeam");
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.numCapVertices = 4;
            line.alignment = LineAlignment.View;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startWidth = 0.28f;
            line.endWidth = 0.36f;
            line.sharedMaterial = UltronAssets.GetRoR2LaserMaterial(false);
            line.startColor = new Color(1f, 0.85f, 0.55f, 1f);
            line.endColor = new Color(1f, 0.2f, 0.08f, 0.95f);
            // The beam lives 0.22 s, a brief flash per salvo.
            Object.Destroy(go, 0.22f);
        }

        public override void Update()
        {
            base.Update();
            UpdateFlankingLegionDrones();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The loop animation is reapplied each tick inside this window, between the start and
            // end actions.
            if (fixedAge >= 0.42f && fixedAge < 2.9f)
                _modelCtrl?.SetLoopOverride("102881_Attack_Loop", 1.25f, 0.08f);

            _salvoTimer += Time.fixedDeltaTime;
            if (_salvosFired < SalvoCount && _salvoTimer >= _salvoInterval)
            {
                // Subtracting keeps leftover time so spacing does not drift. At most one salvo
                // fires per tick.
                _salvoTimer -= _salvoInterval;
                FirePlasmaSalvo(_salvosFired);
                _salvosFired++;
            }

            if (isAuthority && fixedAge >= TotalDuration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            UltronAudio.Play("rage_end.wav", 0.8f, transform.position);
            _modelCtrl?.ClearLoopOverride();
            _modelCtrl?.PlayAction("102881_Attack_End", 0.35f, 1.2f, 0.08f);

            // Destroyed here so the drones don't outlast the skill, whether it ends on time or is
            // interrupted.
            foreach (var d in _legionDrones)
                if (d) Destroy(d);
            _legionDrones.Clear();

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }
}
