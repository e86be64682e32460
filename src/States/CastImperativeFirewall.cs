/*
 * Runs a one-shot area skill in which all of the work happens on entry. On entry it scales the
 * duration by attack speed, then starts the animation, drone pulse and sounds. It spawns a ring
 * visual that is not parented to the body. It fires one stunning blast from the authority instance
 * and grants barrier to nearby allies on the server. After that, Update grows the ring from about
 * 1.1 to the blast radius over the duration and keeps it on the body. FixedUpdate returns to the
 * main state when the time is up, and OnExit destroys the ring.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UltronSurvivor.Audio;
using UltronSurvivor.Data;
using UltronSurvivor.Model;

namespace UltronSurvivor.States
{
    /// <summary>
    /// Imperative Firewall – 半径15m AoE（ダメージ + スタン）、半径21m 味方バリア。
    /// 発動時に広がるパルスリングを展開。
    /// </summary>
    public sealed class CastImperativeFirewall : BaseSkillState
    {
        public const float BaseDuration = 0.55f;
        public const float BlastRadius = 15f;
        public const float DamageCoeff = 3.8f;
        public const float BarrierFraction = 0.25f;

        private float _duration;
        private UltronModelController _modelCtrl;
        private GameObject _pulseRing;
        private LineRenderer _pulseRingLine;
        private const int RingSegments = 36;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.5, so the cast never lasts longer than 1.1 s; at attack
            // speed 2 it lasts 0.275 s.
            _duration = BaseDuration / Mathf.Max(0.5f, attackSpeedStat);

            _modelCtrl = GetModelTransform()
                ? GetModelTransform().GetComponent<UltronModelController>()
                : null;
            _modelCtrl?.PlayAction("102841_Attack", _duration, 1.35f, 0.08f);
            _modelCtrl?.TriggerDronePulse(1f);

            UltronAudio.Play("firewall.wav", 0.88f, transform.position);
            UltronAudio.PlayRandomVoice(0.65f, 0.92f, transform.position,
                "vo_firewall_1.wav", "vo_firewall_2.wav");

            SpawnPulseVisual();

            // Only the authority instance builds and fires the blast, so one cast produces one
            // blast rather than one per machine running this state.
            if (isAuthority)
            {
                var blast = new BlastAttack
                {
                    attacker       = gameObject,
                    inflictor      = gameObject,
                    teamIndex      = GetTeam(),
                    position       = characterBody ? characterBody.corePosition : transform.position,
                    radius         = BlastRadius,
                    baseDamage     = damageStat * DamageCoeff,
                    baseForce      = 1800f,
                    bonusForce     = Vector3.up * 450f,
                    crit           = RollCrit(),
                    damageType     = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Secondary),
                    falloffModel   = BlastAttack.FalloffModel.SweetSpot,
                    procCoefficient = 1f,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                };
                blast.Fire();
            }

            // Barrier is granted only where the server is active. The radius of 21 m is 6 m wider
            // than the blast, so supporting allies slightly outside the damage area are still
            // covered.
            if (NetworkServer.active && characterBody)
                GrantTeamBarrier(characterBody.corePosition, BlastRadius + 6f, GetTeam());
        }

        /// <summary>
        /// Walks every registered member of the team, which includes the caster. Entries that are
        /// destroyed or lack a body or health component are skipped. Distance is compared squared
        /// to avoid a square root. Each body in range gains a quarter of its max health as barrier,
        /// so a 200 HP ally gets 50. If the guard buff is defined, it also gets that buff for 4 s.
        /// </summary>
        private static void GrantTeamBarrier(Vector3 center, float radius, TeamIndex team)
        {
            float r2 = radius * radius;
            var members = TeamComponent.GetTeamMembers(team);
            for (int i = 0; i < members.Count; i++)
            {
                var tc = members[i];
                if (!tc || !tc.body || !tc.body.healthComponent) continue;
                if ((tc.body.corePosition - center).sqrMagnitude > r2) continue;
                tc.body.healthComponent.AddBarrier(tc.body.maxHealth * BarrierFraction);
                if (UltronSkills.GuardBuff)
                    tc.body.AddTimedBuff(UltronSkills.GuardBuff, 4f);
            }
        }

        /// <summary>
        /// Builds a standalone object with a closed line loop and an orange point light, then draws
        /// it once at radius 1.2 so it is visible before the first Update.
        /// </summary>
        private void SpawnPulseVisual()
        {
            _pulseRing = new GameObject("UltronFirewallPulseRing");
            _pulseRing.transform.position = characterBody ? characterBody.corePosition : transform.position;
            _pulseRingLine = _pulseRing.AddComponent<LineRenderer>();
            _pulseRingLine.useWorldSpace = true;
            _pulseRingLine.loop = true;
            _pulseRingLine.positionCount = RingSegments;
            _pulseRingLine.startWidth = 0.28f;
            _pulseRingLine.endWidth = 0.28f;
            _pulseRingLine.sharedMaterial = UltronAssets.GetRoR2LaserMaterial(highlight: false);
            _pulseRingLine.startColor = new Color(1f, 0.55f, 0.22f, 0.95f);
            _pulseRingLine.endColor = new Color(1f, 0.25f, 0.08f, 0.95f);

            var light = _pulseRing.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.32f, 0.1f);
            light.range = 10f;
            light.intensity = 5f;
            UpdatePulseRing(1.2f);
        }

        private void UpdatePulseRing(float radius)
        {
            // The ring can already be destroyed by OnExit, so a missing renderer is simply
            // ignored.
            if (!_pulseRingLine) return;
            Vector3 center = characterBody ? characterBody.corePosition : transform.position;
            for (int i = 0; i < RingSegments; i++)
            {
                // With 36 segments the points sit 10 degrees apart; because loop is set, the
                // renderer joins the last point back to the first.
                float ang = i / (float)RingSegments * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(ang) * radius, 0.1f, Mathf.Sin(ang) * radius);
                _pulseRingLine.SetPosition(i, p);
            }
        }

        public override void Update()
        {
            base.Update();
            if (!_pulseRing) return;
            // Progress runs from 0 to 1 over the cast, and the divisor is floored at 0.1 s. For a
            // 0.55 s cast at age 0.275 s, t is 0.5 and the ring radius is about 8.05 m.
            float t = Mathf.Clamp01(age / Mathf.Max(0.1f, _duration));
            UpdatePulseRing(Mathf.Lerp(1.1f, BlastRadius, t));
            // The ring has no parent, so it is moved to the body by hand each frame.
            if (characterBody) _pulseRing.transform.position = characterBody.corePosition;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other instances follow the networked state
            // machine.
            if (isAuthority && fixedAge >= _duration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Destroying here removes the ring whether the cast finished or was interrupted.
            if (_pulseRing) GameObject.Destroy(_pulseRing);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
