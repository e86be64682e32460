/*
 * Lives on the body and holds state that outlasts a single skill state. Awake caches body
 * components and installs a right-shoulder camera override. FixedUpdate runs periodic self-repair
 * and counts down the dash lock and flight timers. While flight time remains, it steers the body
 * in the air; otherwise it slows falls while jump is held. Skill states feed it through
 * ActivateFlight and BeginDash, and the dash lock suspends flight steering so a dash's velocity is
 * not overwritten.
 */
using UnityEngine;
using UltronSurvivor.Model;
using UltronSurvivor.Audio;
using RoR2;
using Networking = UnityEngine.Networking;
namespace UltronSurvivor.States
{
    /// <summary>Per-body controller for Ultron: camera setup, periodic self-repair and timed free flight.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class UltronController : MonoBehaviour
    {
        public RoR2.CharacterBody  Body;
        public RoR2.CharacterMotor Motor;
        public RoR2.InputBankTest  Input;
        public UltronModelController ModelCtrl;

        public float FlightTimer  = 0f;
        public float DashLockTimer = 0f;
        public float RageTimer  = 0f;
        private float _patchTimer = 4f;

        void Awake()
        {
            Body  = GetComponent<RoR2.CharacterBody>();
            Motor = GetComponent<RoR2.CharacterMotor>();
            Input = GetComponent<RoR2.InputBankTest>();
            ModelCtrl = GetComponentInChildren<UltronModelController>();

            var cameraParams = GetComponent<RoR2.CameraTargetParams>();
            if (cameraParams)
            {
                var shoulderPivot = transform.Find("CameraPivot");
                if (shoulderPivot) cameraParams.cameraPivotTransform = shoulderPivot;

                // Starts from the body's camera parameters, or the basic set when none are
                // assigned. It moves the pivot up and places the camera to the right and behind,
                // then submits this as an override at priority 0.5 with no blend time.
                var shoulderParams = cameraParams.cameraParams ? cameraParams.cameraParams.data : RoR2.CharacterCameraParamsData.basic;
                shoulderParams.pivotVerticalOffset = 1.85f;
                shoulderParams.idealLocalCameraPos = new Vector3(1.85f, 0.35f, -7.2f);
                cameraParams.AddParamsOverride(new RoR2.CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = shoulderParams,
                    priority = 0.5f
                }, 0f);
            }
        }

        public void ActivateFlight(float duration)
        {
            // Taking the maximum means a new request never shortens flight already under way: with
            // 2 s left, ActivateFlight(4.5) leaves 4.5 s.
            FlightTimer = Mathf.Max(FlightTimer, duration);
            ModelCtrl?.SetLoopOverride("102861_Flying_F_Loop", 1.15f, 0.1f);
            // The buff is managed only on the server. Removing the old stack before re-adding
            // restarts it for the whole flight time instead of stacking a second copy.
            if (Networking.NetworkServer.active && Body && UltronSkills.FlightBuff)
            {
                if (Body.HasBuff(UltronSkills.FlightBuff))
                    Body.RemoveBuff(UltronSkills.FlightBuff);
                Body.AddTimedBuff(UltronSkills.FlightBuff, FlightTimer);
            }
        }

        public void BeginDash(float duration)
        {
            // The same maximum rule applies, so overlapping dashes keep the longest remaining
            // lock.
            DashLockTimer = Mathf.Max(DashLockTimer, duration);
        }

        void FixedUpdate()
        {
            if (!Body || !Motor) return;
            float dt = Time.fixedDeltaTime;

            // Repair is checked only while alive. The first check comes after 4 s, then every 5 s
            // whether or not repair happened. It triggers when the body is damaged or in combat.
            // The server adds barrier equal to 5% of max health and heals 4% when below max, so a
            // 300 HP body gets 15 barrier and 12 health. The pulse and sounds play on every
            // instance.
            if (Body.healthComponent && Body.healthComponent.alive)
            {
                _patchTimer -= dt;
                if (_patchTimer <= 0f)
                {
                    _patchTimer = 5f;
                    if (Body.healthComponent.health < Body.maxHealth || !Body.outOfCombat)
                    {
                        if (Networking.NetworkServer.active)
                        {
                            Body.healthComponent.AddBarrier(Body.maxHealth * 0.05f);
                            if (Body.healthComponent.health < Body.maxHealth)
                                Body.healthComponent.HealFraction(0.04f, default(RoR2.ProcChainMask));
                        }
                        ModelCtrl?.TriggerDronePulse(0.6f);
                        UltronAudio.Play("drone_patch.wav", 0.55f, Body.corePosition);
                        UltronAudio.PlayRandomVoice(0.3f, 0.85f, Body.corePosition,
                            "vo_patch_1.wav", "vo_patch_2.wav");
                    }
                }
            }

            if (DashLockTimer > 0f)
                DashLockTimer -= dt;
            // This branch returns early, so the jump-held fall slowing below never applies during
            // flight.
            if (FlightTimer > 0f)
            {
                FlightTimer -= dt;
                if (Body.hasEffectiveAuthority)
                    Motor.Motor.ForceUnground(0.1f);
                // Steering waits for the dash lock to expire. Horizontal target speed follows move
                // input. Vertical speed climbs at 0.75 times move speed with jump held, follows
                // the aim pitch at 0.85 times while moving, and otherwise holds a slight 0.15
                // lift. Blending by dt × 8.5 closes 17% of the gap per tick at a 0.02 s step.
                if (Body.hasEffectiveAuthority && DashLockTimer <= 0f)
                {
                    Vector3 moveInput = Input ? Input.moveVector : Vector3.zero;
                    Vector3 aimDir = Input ? Input.aimDirection : transform.forward;
                    float speed = Body.moveSpeed;

                    Vector3 targetVelocity = moveInput * speed;
                    if (Input && Input.jump.down)
                        targetVelocity.y = speed * 0.75f;
                    else if (moveInput.sqrMagnitude > 0.05f)
                        targetVelocity.y = aimDir.y * speed * 0.85f;
                    else
                        targetVelocity.y = 0.15f;

                    Motor.velocity = Vector3.Lerp(Motor.velocity, targetVelocity, dt * 8.5f);
                }

                // The branch is entered only while time remains, so this end cleanup runs once, on
                // the tick the timer crosses zero.
                if (FlightTimer <= 0f)
                {
                    ModelCtrl?.ClearLoopOverride();
                    UltronAudio.Play("flight_end.wav", 0.72f, Body.corePosition);
                }
                return;
            }

            // When airborne with jump held and vertical speed below 2.5, that speed is eased
            // toward zero by up to 55 × dt per tick. A fall at −20 with a 0.02 s step becomes
            // −18.9.
            if (Body.hasEffectiveAuthority && !Motor.isGrounded && Input && Input.jump.down &&
                Motor.velocity.y < 2.5f)
            {
                var v = Motor.velocity;
                v.y = Mathf.MoveTowards(v.y, 0f, 55f * dt);
                Motor.velocity = v;
            }
        }
    }
}
