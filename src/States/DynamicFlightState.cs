/*
 * Launches a short dash along the movement input, or the aim direction when there is no input,
 * tilted upward. It hands free flight to UltronController. On entry it sets the launch velocity
 * and registers the dash lock and 4.5 s of flight with the controller. FixedUpdate reapplies the
 * dash velocity until 0.35 s have passed, then returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UltronSurvivor.Audio;
using UltronSurvivor.Model;

namespace UltronSurvivor.States
{
    /// <summary>Short upward-biased dash that arms free flight for 4.5 s.</summary>
    public sealed class DynamicFlightState : BaseSkillState
    {
        public const float DashDuration = 0.35f;
        public const float FreeFlightDuration = 4.5f;

        private Vector3 _dashDir;
        private UltronModelController _modelCtrl;
        private UltronController _ctrl;

        public override void OnEnter()
        {
            base.OnEnter();

            _modelCtrl = GetModelTransform()
                ? GetModelTransform().GetComponent<UltronModelController>()
                : null;
            _ctrl = GetComponent<UltronController>();

            // Movement input wins once its squared length passes 0.05 (length about 0.22);
            // otherwise the aim direction is used, and the body's forward direction is used when
            // there is no input bank.
            _dashDir = inputBank
                ? (inputBank.moveVector.sqrMagnitude > 0.05f
                    ? inputBank.moveVector.normalized
                    : inputBank.aimDirection)
                : transform.forward;

            // The vertical part is raised to at least 0.28 before normalizing: a flat (1, 0, 0)
            // becomes about (0.963, 0.270, 0).
            if (_dashDir.y < 0.25f)
                _dashDir.y = 0.28f;
            _dashDir.Normalize();

            _modelCtrl?.PlayAction("102861_Flying_Start", DashDuration, 1.25f, 0.06f);
            UltronAudio.Play("flight.wav", 0.88f, transform.position);

            if (isAuthority && characterMotor)
            {
                // Forced ungrounding stops the motor from snapping back to the floor; the launch
                // uses 3.1 times move speed and later ticks use 2.8 times.
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = _dashDir * (moveSpeedStat * 3.1f);
            }

            if (_ctrl)
            {
                // The dash lock keeps the controller's flight steering from blending away this
                // velocity until the dash ends.
                _ctrl.BeginDash(DashDuration);
                _ctrl.ActivateFlight(FreeFlightDuration);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && characterMotor && fixedAge < DashDuration)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = _dashDir * (moveSpeedStat * 2.8f);
            }

            if (isAuthority && fixedAge >= DashDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
