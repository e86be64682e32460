/*
 * Runs the primary beam attack. On entry it scales all timings by attack speed. It loads shared
 * effect prefabs once into static fields, starts the loop animation and muzzle flash, builds the
 * beam visuals and fires the first tick at once. FixedUpdate fires further weak ticks at a fixed
 * interval during the active window. When that window ends it fires one stronger igniting burst,
 * and it leaves the state after the full duration. Both Update and every hit redraw the beam from
 * the hand to the aimed point. After the burst the beam thins and fades, and it is hidden past the
 * fade end time. Only the authority fires bullets, while the visuals run on every instance.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UltronSurvivor.Audio;
using UltronSurvivor.Data;
using UltronSurvivor.Model;

namespace UltronSurvivor.States
{
    /// <summary>
    /// Primary: a ticking beam while Attack02 loops, with golem-style muzzleflash, hit impact sparks,
    /// and a stronger igniting finisher with tracer before exit.
    /// </summary>
    public sealed class FireEncephaloRay : BaseSkillState
    {
        public const float BaseDuration     = 1.05f;
        public const float ActiveBeamFraction  = 0.44f;
        public const float FadeOutFraction     = 0.56f;
        public const int   TickCount        = 4;
        public const float TickDamageCoeff  = 0.9f;
        public const float BurstDamageCoeff = 4.2f;
        public const float MaxRange         = 110f;

        private const int BeamNodes = 10;

        private float _duration;
        private float _beamActiveDuration;
        private float _beamFadeEndTime;
        private float _tickInterval;
        private float _tickTimer;
        private int   _ticksFired;
        private bool  _burstFired;

        private UltronModelController _modelCtrl;
        private GameObject _beamObj;
        private LineRenderer _outerLine;
        private LineRenderer _coreLine;
        private Light _muzzleLight;
        private Light _impactLight;

        private static GameObject _hitSparkPrefab;
        private static GameObject _burstImpactPrefab;
        private static GameObject _golemTracerPrefab;
        private static GameObject _golemMuzzleFlashPrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1 the state lasts 1.05 s, the active window ends at 0.462 s and the
            // fade ends at 0.588 s. The tick interval is 0.462 × 0.85 / 4, about 0.098 s.
            _duration        = BaseDuration / Mathf.Max(0.5f, attackSpeedStat);

            _beamActiveDuration = _duration * ActiveBeamFraction;
            _beamFadeEndTime  = _duration * FadeOutFraction;
            _tickInterval     = (_beamActiveDuration * 0.85f) / TickCount;
            _tickTimer        = 0f;
            _ticksFired       = 0;
            _burstFired       = false;

            // The prefab fields are static, so the first cast loads them and later casts reuse
            // them. The golem explosion is tried first, with a legacy impact effect as the
            // alternative.
            if (!_hitSparkPrefab)
                _hitSparkPrefab = UltronAssets.LoadAddressablePrefab("RoR2/Base/Golem/ExplosionGolem.prefab") ??
                                  LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/Hitspark1");
            if (!_burstImpactPrefab)
                _burstImpactPrefab = UltronAssets.LoadAddressablePrefab("RoR2/Base/Golem/ExplosionGolem.prefab") ??
                                     LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFXQuick");
            if (!_golemTracerPrefab)
                _golemTracerPrefab = UltronAssets.LoadAddressablePrefab("RoR2/Base/Golem/TracerGolem.prefab");
            if (!_golemMuzzleFlashPrefab)
                _golemMuzzleFlashPrefab = UltronAssets.LoadAddressablePrefab("RoR2/Base/Golem/MuzzleflashGolem.prefab");

            // Aim mode lasts 0.8 s past the skill, so the body keeps facing the aim briefly after
            // firing.
            StartAimMode(_duration + 0.8f, false);

            _modelCtrl = GetModelTransform() ? GetModelTransform().GetComponent<UltronModelController>() : null;
            _modelCtrl?.PlayAction("102831_Attack02_Loop", _beamActiveDuration, 1.15f, 0.08f);
            UltronAudio.Play("primary_beam.wav", 0.82f, transform.position);

            if (_golemMuzzleFlashPrefab)
            {
                EffectManager.SimpleMuzzleFlash(_golemMuzzleFlashPrefab, gameObject, "MuzzleRight", false);
            }

            CreateBeamVfx();
            // The opening tick is counted as the first of the four, so FixedUpdate adds at most
            // three more.
            FireBeamHit(false);
            _ticksFired = 1;
        }

        private void CreateBeamVfx()
        {
            _beamObj = new GameObject("UltronEncephaloRayVFX");
            _outerLine = _beamObj.AddComponent<LineRenderer>();
            _outerLine.positionCount = BeamNodes;
            _outerLine.useWorldSpace = true;
            _outerLine.numCapVertices = 4;
            _outerLine.alignment = LineAlignment.View;
            _outerLine.textureMode = LineTextureMode.Stretch;
            _outerLine.sharedMaterial = UltronAssets.GetRoR2LaserMaterial(highlight: true);
            _outerLine.startColor = new Color(1f, 0.25f, 0.1f, 1f);
            _outerLine.endColor = new Color(1f, 0.12f, 0.06f, 0.9f);

            var coreObj = new GameObject("UltronEncephaloRayCore");
            coreObj.transform.SetParent(_beamObj.transform, false);
            _coreLine = coreObj.AddComponent<LineRenderer>();
            _coreLine.positionCount = 2;
            _coreLine.useWorldSpace = true;
            _coreLine.numCapVertices = 4;
            _coreLine.alignment = LineAlignment.View;
            _coreLine.textureMode = LineTextureMode.Stretch;
            _coreLine.sharedMaterial = UltronAssets.GetRoR2LaserMaterial(highlight: false);
            _coreLine.startColor = new Color(1f, 0.9f, 0.75f, 1f);
            _coreLine.endColor = new Color(1f, 0.45f, 0.18f, 1f);

            _muzzleLight = _beamObj.AddComponent<Light>();
            _muzzleLight.type = LightType.Point;
            _muzzleLight.color = new Color(1f, 0.26f, 0.1f);
            _muzzleLight.range = 7.5f;
            _muzzleLight.intensity = 4.2f;

            _impactLight = coreObj.AddComponent<Light>();
            _impactLight.type = LightType.Point;
            _impactLight.color = new Color(1f, 0.3f, 0.1f);
            _impactLight.range = 6f;
            _impactLight.intensity = 3.8f;
        }

        /// <summary>
        /// The right hand bone from the rig is preferred. Without it the origin is 0.65 m above the
        /// core position, or 2.4 m above the transform when there is no body.
        /// </summary>
        private Vector3 GetBeamOrigin()
        {
            if (_modelCtrl?.Rig != null && _modelCtrl.Rig.BoneByName.TryGetValue("hand_r", out var hand) && hand)
            {
                return hand.position;
            }
            if (!characterBody)
            {
                return transform.position + Vector3.up * 2.4f;
            }
            return characterBody.corePosition + Vector3.up * 0.65f;
        }

        private void UpdateBeamVisual(Ray aimRay)
        {
            if (!_beamObj || !_outerLine || !_coreLine)
            {
                return;
            }

            // Once the fade end time passes, the beam object is deactivated, and nothing in this
            // class turns it back on.
            if (fixedAge >= _beamFadeEndTime)
            {
                if (_beamObj.activeSelf)
                {
                    _beamObj.SetActive(false);
                }
                return;
            }

            Vector3 origin = GetBeamOrigin();
            Vector3 end = aimRay.GetPoint(MaxRange);
            // Hits on world geometry or precise hurtboxes shorten the beam; otherwise it ends 110
            // m along the aim ray. The drawn beam starts at the hand, while hits are traced from
            // the aim ray origin.
            if (Util.CharacterRaycast(gameObject, aimRay, out RaycastHit hit, MaxRange, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
            }

            float fade = 1f;
            float widthMult = 1f;
            if (_burstFired)
            {
                // After the burst, opacity falls from 1 to 0 and width from 1.85 to 0.15 across
                // the window from active end to fade end. At attack speed 1 that window is 0.126
                // s, and at its midpoint fade is 0.5 and the width multiplier is 1.0.
                float tBurst = Mathf.Clamp01((fixedAge - _beamActiveDuration) / Mathf.Max(0.04f, _beamFadeEndTime - _beamActiveDuration));
                fade = 1f - tBurst;
                widthMult = Mathf.Lerp(1.85f, 0.15f, tBurst);
            }
            else
            {
                // Before the burst, the beam widens steadily from 0.85 to 1.25 over the active
                // window.
                float tActive = Mathf.Clamp01(fixedAge / Mathf.Max(0.05f, _beamActiveDuration));
                widthMult = Mathf.Lerp(0.85f, 1.25f, tActive);
            }

            Vector3 delta = end - origin;
            float length = delta.magnitude;
            // If origin and end coincide, the aim direction is used so the basis vectors below
            // stay defined.
            Vector3 forward = length > 0.001f ? delta / length : aimRay.direction;
            Vector3 perp = Vector3.Cross(Vector3.up, forward).normalized;
            // A vertical beam makes the cross product with up zero, so world right is used as the
            // side axis instead.
            if (perp.sqrMagnitude < 0.01f)
            {
                perp = Vector3.right;
            }
            Vector3 perp2 = Vector3.Cross(forward, perp).normalized;

            for (int i = 0; i < BeamNodes; i++)
            {
                float frac = i / (float)(BeamNodes - 1);
                Vector3 node = Vector3.Lerp(origin, end, frac);

                // Only interior nodes wobble, so both endpoints stay fixed. The sine envelope
                // peaks at mid-beam, and each node's phase offset, advancing at 38 radians per
                // second, makes the nodes circle around the beam. The wobble stops after the
                // burst, leaving a straight beam.
                if (i > 0 && i < BeamNodes - 1 && !_burstFired)
                {
                    float envelope = Mathf.Sin(frac * Mathf.PI);
                    float phase = fixedAge * 38f + i * 1.35f;
                    float amp = 0.035f * envelope * fade;
                    node += (perp * Mathf.Cos(phase) + perp2 * Mathf.Sin(phase)) * amp;
                }

                _outerLine.SetPosition(i, node);
            }

            // The bright core is a straight two-point line under the wobbling outer line.
            _coreLine.SetPosition(0, origin);
            _coreLine.SetPosition(1, end);

            float outerWidth = 0.34f * widthMult * fade;
            float coreWidth = 0.11f * widthMult * fade;

            _outerLine.startWidth = outerWidth;
            _outerLine.endWidth = outerWidth * 0.85f;
            _coreLine.startWidth = coreWidth;
            _coreLine.endWidth = coreWidth * 0.9f;

            if (_muzzleLight)
            {
                _muzzleLight.transform.position = origin;
                _muzzleLight.intensity = 4.2f * widthMult * fade;
            }
            if (_impactLight)
            {
                // The impact light sits 0.25 m back along the beam so it is not buried in the
                // surface that was hit.
                _impactLight.transform.position = end - forward * 0.25f;
                _impactLight.intensity = 3.8f * widthMult * fade;
            }
        }

        /// <summary>
        /// Redraws the beam on every instance, then, on the authority only, fires one spreadless
        /// hitscan bullet. The terminal burst adds a tracer and a larger impact and uses 4.2 times
        /// damage instead of 0.9. It also has more force, a wider radius and proc coefficient 1
        /// instead of 0.4, and it ignites. With a damage stat of 12, each tick deals 10.8 and the
        /// burst 50.4.
        /// </summary>
        private void FireBeamHit(bool isTerminalBurst)
        {
            Ray aimRay = GetAimRay();
            UpdateBeamVisual(aimRay);

            if (!isAuthority)
            {
                return;
            }

            var bullet = new BulletAttack
            {
                owner         = gameObject,
                weapon        = gameObject,
                origin        = aimRay.origin,
                aimVector     = aimRay.direction,
                muzzleName    = "MuzzleRight",
                tracerEffectPrefab = isTerminalBurst ? _golemTracerPrefab : null,
                hitEffectPrefab    = isTerminalBurst ? _burstImpactPrefab : _hitSparkPrefab,
                minSpread     = 0f,
                maxSpread     = 0f,
                bulletCount   = 1u,
                damage        = damageStat * (isTerminalBurst ? BurstDamageCoeff : TickDamageCoeff),
                force         = isTerminalBurst ? 1100f : 140f,
                maxDistance   = MaxRange,
                radius        = isTerminalBurst ? 0.75f : 0.42f,
                smartCollision = true,
                stopperMask   = LayerIndex.world.mask,
                hitMask       = LayerIndex.entityPrecise.mask,
                isCrit        = RollCrit(),
                procCoefficient = isTerminalBurst ? 1f : 0.4f,
                damageType    = new DamageTypeCombo(isTerminalBurst ? DamageType.IgniteOnHit : DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary),
                falloffModel  = BulletAttack.FalloffModel.None,
            };
            bullet.Fire();
        }

        public override void Update()
        {
            base.Update();
            UpdateBeamVisual(GetAimRay());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            _tickTimer += Time.fixedDeltaTime;
            // A tick needs a remaining count, a full interval and time left in the active window.
            // Subtracting the interval instead of resetting keeps the leftover time so tick
            // spacing does not drift, and at most one tick fires per physics step.
            if (_ticksFired < TickCount && _tickTimer >= _tickInterval && fixedAge < _beamActiveDuration)
            {
                _tickTimer -= _tickInterval;
                _ticksFired++;
                FireBeamHit(false);
            }

            // The burst flag makes this fire once on every instance, with sounds, end animation
            // and visuals. The bullet itself is still limited to the authority inside FireBeamHit.
            // The end animation is given whatever time remains after the active window.
            if (!_burstFired && fixedAge >= _beamActiveDuration)
            {
                _burstFired = true;
                UltronAudio.Play("primary_burst.wav", 0.88f, transform.position);
                UltronAudio.Play("primary_reload.wav", 0.55f, transform.position);
                _modelCtrl?.PlayAction("102831_Attack02_End", _duration - _beamActiveDuration, 1.15f, 0.08f);
                FireBeamHit(true);
            }

            if (isAuthority && fixedAge >= _duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (_beamObj)
            {
                // The core line and impact light are children of the beam object, so they are
                // destroyed with it.
                GameObject.Destroy(_beamObj);
            }
            base.OnExit();
        }

        /// <summary>
        /// Skill priority is a lower bar than the PrioritySkill used by the other two skills here,
        /// so more states can cut this beam short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
