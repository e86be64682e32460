/*
 * Builds an Ultron rig under a CharacterModel's object and animates it every frame, for both the
 * lobby preview and a live body. Start and OnSkinApplied lead into EnsureBuilt, which rebuilds
 * only when the skin id changes. It then has UpdateChildLocator publish bone anchors, plus item
 * display anchors from UltronItemDisplays.Attach, and ApplySkin push per-submesh materials into
 * the CharacterModel's renderer infos. Update picks one clip per frame by priority: pending skin,
 * death, action lock, loop override, then airborne or grounded locomotion. LateUpdate places, aims
 * and pulses the drone, while PlayAction, SetLoopOverride and TriggerDronePulse feed the shared
 * lock and pulse timers.
 */
using System.Collections.Generic;
using RoR2;
using UltronSurvivor.Data;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltronSurvivor.Model
{
    /// <summary>
    /// Builds and drives Ultron's rig on a CharacterModel: skin materials, child locator
    /// anchors, locomotion animation and the drone.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class UltronModelController : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until ApplySkin succeeds, then holds the clamped index; Update compares it with
        /// Body.skinIndex to catch a skin assigned after the first build.
        /// </summary>
        public int CurrentSkinIndex { get; private set; } = -1;

        /// <summary>
        /// Filled in or cleared by ResolveLiveBody in gameplay whenever the held body is inactive
        /// or its scene is not loaded.
        /// </summary>
        public CharacterBody Body;
        public CharacterMotor Motor;
        public UltronRigInstance Rig;
        public UltronAnimDriver Driver;

        // Lobby display: no body, plays lobby clips only.
        public bool IsLobbyDisplay;

        CharacterModel _characterModel;
        ModelSkinController _skinController;
        ChildLocator _childLocator;
        bool _built;

        /// <summary>
        /// Seconds left during which a one-shot clip owns the animation; Update skips locomotion
        /// while it is positive, and the lobby uses it for its intro clip.
        /// </summary>
        float _actionLockTimer;
        /// <summary>
        /// Loop held by SetLoopOverride; null or empty lets locomotion choose the clip.
        /// </summary>
        string _loopOverrideClip;
        float _loopOverrideSpeed = 1f;
        /// <summary>
        /// Starts true, so a takeoff with upward speed right after spawning still plays the jump
        /// start; flipped on each ground transition so jump-start and land fire once per
        /// transition.
        /// </summary>
        bool _wasGrounded = true;
        /// <summary>
        /// Skin index queued by OnSkinApplied for the next Update; -1 means nothing is queued.
        /// </summary>
        int _pendingSkin = -1;
        /// <summary>
        /// Limits the death sound to one play per controller, since Dead_F is requested every frame
        /// while dead.
        /// </summary>
        bool _playedDeathSound;

        // Drone animation state
        float _droneBobTime;
        /// <summary>
        /// Remaining pulse time; LateUpdate counts it down and derives the drone's scale wobble
        /// from it.
        /// </summary>
        float _dronePulseTimer;
        bool _loggedDroneAim;

        void Awake()
        {
            _characterModel = GetComponent<CharacterModel>();
            _skinController = GetComponent<ModelSkinController>();
            _childLocator = GetComponent<ChildLocator>();
            Driver = GetComponent<UltronAnimDriver>();
            // Every animation path needs the driver, and Update returns early without one.
            if (!Driver) Driver = gameObject.AddComponent<UltronAnimDriver>();
            // Unsubscribed in OnDestroy so the skin controller stops calling into a destroyed
            // component.
            if (_skinController) _skinController.onSkinApplied += OnSkinApplied;
        }

        void OnDestroy()
        {
            if (_skinController) _skinController.onSkinApplied -= OnSkinApplied;
        }

        void Start()
        {
            // Resolve the body before the first build so skin and item displays use it.
            ResolveLiveBody();
            // Prefers the skin controller's index when non-negative, then the body's skinIndex,
            // then 0.
            int skin = _skinController && _skinController.currentSkinIndex >= 0
                ? _skinController.currentSkinIndex
                : (Body ? (int)Body.skinIndex : 0);
            EnsureBuilt(skin);
        }

        void OnSkinApplied(int skinIndex)
        {
            // With no usable rig the skin is built and applied at once; otherwise the index is
            // queued and applied on the next Update, and a second event before then overwrites the
            // first.
            if (!_built || Rig == null || Rig.Root == null)
            {
                EnsureBuilt(skinIndex);
                ApplySkin(skinIndex);
                return;
            }
            // Rig exists: apply the skin on the next Update.
            _pendingSkin = skinIndex;
        }

        // ---------- rig build ----------

        public void EnsureBuilt(int skinIndex = 0)
        {
            // Rebuild is decided by skin id, not index, so two indices resolving to the same id
            // keep the current rig.
            var s = UltronAssets.SkinAt(skinIndex);
            if (_built && Rig != null && Rig.Root != null && Rig.SkinId == s.Id)
                return;

            // Set before building, so the ApplySkin call at the end, which rebuilds when _built is
            // false, does not re-enter EnsureBuilt for that reason.
            _built = true;
            if (Rig != null)
            {
                // The drone is destroyed explicitly before the rig root, then the reference is
                // dropped so nothing reads the old rig during the new build.
                if (Rig.DroneTransform)
                    Destroy(Rig.DroneTransform.gameObject);
                if (Rig.Root) Destroy(Rig.Root);
                Rig = null;
            }

            float childScale = IsLobbyDisplay ? UltronRig.LobbyCharacterScale : UltronRig.GameplayCharacterScale;
            Rig = UltronRig.Build(transform, s, true, childScale);

            // The animation pack is looked up by the skin's mesh id, so skins sharing a mesh share
            // a pack.
            var pack = UltronAssets.PackFor(s.MeshId);
            Driver.Setup(Rig, pack, UltronAssets.Clips);
            UltronCape.Attach(gameObject, Rig);

            if (IsLobbyDisplay)
            {
                // The lobby opens on the choice clip with a 1.65 s lock; when it runs out, Update
                // switches once to Lobby_Stand_Idle.
                Driver.Play("Lobby_Stand_Choice", false, 1f, 0f, true);
                _actionLockTimer = 1.65f;
            }
            else
            {
                Driver.Play("Idle_C", true, 1f, 0f, true);
            }

            // Anchors, including item display anchors, are rebuilt before skinning and the item
            // refresh, so both act on the new rig's bones.
            UpdateChildLocator();

            ApplySkin(skinIndex);
            // In gameplay this re-applies the body's items, equipment and key item onto the new
            // anchors; the lobby skips it.
            if (!IsLobbyDisplay)
                UltronItemDisplays.Refresh(_characterModel, Body);
        }

        /// <summary>Swap the submesh materials to the selected skin's per-mesh materials.</summary>
        public void ApplySkin(int skinIndex)
        {
            var skin = UltronAssets.SkinAt(skinIndex);
            // Build first if there is no rig yet or it was built for another skin.
            if (!_built || Rig == null || Rig.SkinId != skin.Id)
                EnsureBuilt(skinIndex);
            // Nothing to skin if the build produced no submesh renderers.
            if (Rig?.SubmeshRenderers == null) return;

            // Clamped, then written back to the body so Update's comparison settles: with 3 skins,
            // index 7 becomes 2, Body.skinIndex becomes 2, and the next frame sees no mismatch.
            CurrentSkinIndex = Mathf.Clamp(skinIndex, 0, UltronAssets.SkinCount - 1);
            if (Body) Body.skinIndex = (uint)CurrentSkinIndex;

            var mats = UltronAssets.GetSkinMaterials(skin, Rig.SubmeshRenderers.Length);
            // One slot per submesh plus one for the drone.
            var rendInfos = new List<CharacterModel.RendererInfo>(Rig.SubmeshRenderers.Length + 1);
            for (int i = 0; i < Rig.SubmeshRenderers.Length; i++)
            {
                var r = Rig.SubmeshRenderers[i];
                if (!r) continue;
                // When the skin has fewer materials than submeshes, the extra submeshes reuse
                // material 0.
                var m = mats[i < mats.Length ? i : 0];
                r.sharedMaterial = m;
                Rig.SubmeshMaterials[i] = m;
                // Submesh entries keep hideOnDeath false, while the drone entry below sets it
                // true.
                rendInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = m,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }

            // The drone keeps its own material (never recolored by skins).
            if (Rig.DroneRenderer)
            {
                // Uses the rig's own drone material when set, otherwise the shared drone material
                // from UltronAssets.
                var droneMat = Rig.DroneMaterial ? Rig.DroneMaterial : UltronAssets.GetDroneMaterial();
                Rig.DroneRenderer.sharedMaterial = droneMat;
                rendInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = Rig.DroneRenderer,
                    defaultMaterial = droneMat,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = true
                });
            }

            if (_characterModel)
            {
                // The replaced renderer list is flagged with forceUpdate so the CharacterModel
                // re-processes it.
                _characterModel.baseRendererInfos = rendInfos.ToArray();
                _characterModel.forceUpdate = true;
            }

        }

        void UpdateChildLocator()
        {
            if (!_childLocator || Rig == null) return;

            // Map anchors to rig bones (spine_03, head, hand_l/r), falling back to the chest.
            Transform chest = Rig.BoneByName.TryGetValue("spine_03", out var s3) ? s3 : Rig.Bones[0];
            // Head and hands fall back to the chest, and the chest to the first bone, so each base
            // anchor name gets a transform.
            Transform head = Rig.BoneByName.TryGetValue("head", out var hd) ? hd : chest;
            Transform handL = Rig.BoneByName.TryGetValue("hand_l", out var hl) ? hl : chest;
            Transform handR = Rig.BoneByName.TryGetValue("hand_r", out var hr) ? hr : chest;

            // Base maps to this model's own transform; Drone falls back to the chest when the rig
            // has no drone.
            var pairs = new List<ChildLocator.NameTransformPair>
            {
                new ChildLocator.NameTransformPair { name = "Base", transform = transform },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "MuzzleLeft", transform = handL },
                new ChildLocator.NameTransformPair { name = "MuzzleRight", transform = handR },
                new ChildLocator.NameTransformPair
                {
                    name = "Drone",
                    transform = Rig.DroneTransform ? Rig.DroneTransform : chest
                }
            };

            // Attach removes any name here that is also among the captured Commando anchors and
            // adds an IDRS_ anchor for each captured name; the lobby keeps only this base set.
            if (!IsLobbyDisplay)
                UltronItemDisplays.Attach(transform, Rig, pairs);

            // Keep earlier anchors whose names are not mapped above.
            if (_childLocator.transformPairs != null)
            {
                // Old entries with destroyed transforms, such as bones of a replaced rig, are
                // dropped, and names already in the list win over older entries.
                foreach (var existing in _childLocator.transformPairs)
                {
                    if (!existing.transform) continue;
                    if (pairs.Exists(p => p.name == existing.name)) continue;
                    pairs.Add(existing);
                }
            }

            _childLocator.transformPairs = pairs.ToArray();
        }

        // ---------- drone ----------

        public void TriggerDronePulse(float duration = 0.8f)
        {
            // Max keeps a longer pulse in progress from being cut short by a shorter trigger.
            _dronePulseTimer = Mathf.Max(_dronePulseTimer, duration);
        }

        void ResolveLiveBody()
        {
            if (IsLobbyDisplay) return;

            // Recovery order is the held body, then CharacterModel.body, then a CharacterBody on a
            // parent.
            if (!IsLiveBody(Body))
            {
                // Recover the body from CharacterModel.body or a parent.
                CharacterBody candidate = _characterModel ? _characterModel.body : null;
                if (!IsLiveBody(candidate))
                    candidate = GetComponentInParent<CharacterBody>();
                if (!IsLiveBody(candidate))
                {
                    // With no live body both references are cleared, so animation and drone code
                    // run without body or motor input.
                    Body = null;
                    Motor = null;
                    return;
                }
                Body = candidate;
                Motor = candidate.characterMotor;
                var c = candidate.GetComponent<UltronSurvivor.States.UltronController>();
                // Links the body's UltronController back to this model controller.
                if (c) c.ModelCtrl = this;
            }
            else if (!Motor)
            {
                // The body is still live but the motor was never set or has been lost.
                Motor = Body.characterMotor;
            }
        }

        static bool IsLiveBody(CharacterBody body)
        {
            // Live means active in the hierarchy and in a valid, loaded scene; a destroyed or
            // missing body fails the first check.
            if (!body || !body.gameObject.activeInHierarchy) return false;
            var scene = body.gameObject.scene;
            return scene.IsValid() && scene.isLoaded;
        }

        // ---------- public API ----------

        /// <summary>One-shot action clip (Attack, Jump_Start, Reload...). The movement loop
        /// resumes automatically when the lock expires.</summary>
        public void PlayAction(string clipName, float lockDuration, float speed = 1f, float crossFade = 0.1f)
        {
            // Unknown clips are ignored entirely, so no lock is set either.
            if (!Driver || !Driver.HasClip(clipName)) return;
            Driver.Play(clipName, false, speed, crossFade, true);
            // Max keeps a running lock from shrinking: 0.35 s left plus a 0.2 s request still
            // leaves 0.35 s.
            _actionLockTimer = Mathf.Max(_actionLockTimer, lockDuration);
        }

        /// <summary>Hold a movement loop until cleared.</summary>
        public void SetLoopOverride(string clipName, float speed = 1f, float crossFade = 0.12f)
        {
            // Stored even when the clip is missing; a null or empty name acts like
            // ClearLoopOverride because Update ignores it.
            _loopOverrideClip = clipName;
            _loopOverrideSpeed = speed;
            if (!string.IsNullOrEmpty(clipName) && Driver && Driver.HasClip(clipName))
                Driver.Play(clipName, true, speed, crossFade, false);
        }

        public void ClearLoopOverride()
        {
            // Only the name is cleared; the held loop keeps playing until the next unlocked Update
            // picks a locomotion clip.
            _loopOverrideClip = null;
        }

        // ---------- locomotion ----------

        void Update()
        {
            // The queued skin goes first so the rest of the frame animates the rebuilt rig.
            if (_pendingSkin >= 0)
            {
                int s = _pendingSkin;
                _pendingSkin = -1;
                ApplySkin(s);
            }

            // Builds with skin 0 if neither Start nor a skin event has built yet.
            if (!_built) EnsureBuilt();
            if (!Driver) return;

            float dt = Time.deltaTime;
            if (!IsLobbyDisplay)
                ResolveLiveBody();

            // The lobby only counts down its intro lock, switches to idle once, and skips
            // everything else.
            if (IsLobbyDisplay)
            {
                if (_actionLockTimer > 0f)
                {
                    _actionLockTimer -= dt;
                    if (_actionLockTimer <= 0f)
                        Driver.Play("Lobby_Stand_Idle", true, 1f, 0.25f, false);
                }
                return;
            }

            // Skin can change after the first Update if it was assigned late.
            if (Body && (int)Body.skinIndex != CurrentSkinIndex)
                ApplySkin((int)Body.skinIndex);

            // Death outranks every other clip and returns each frame.
            if (Body && Body.healthComponent && !Body.healthComponent.alive)
            {
                if (!_playedDeathSound)
                {
                    _playedDeathSound = true;
                    UltronSurvivor.Audio.UltronAudio.Play("death.wav", 0.95f, transform.position);
                }
                Driver.Play("Dead_F", false, 1f, 0.1f, false);
                return;
            }

            // The frame on which the lock reaches zero falls through to locomotion immediately.
            if (_actionLockTimer > 0f)
            {
                _actionLockTimer -= dt;
                if (_actionLockTimer > 0f)
                    return;
            }

            // A held loop outranks locomotion but not death or a locked action.
            if (!string.IsNullOrEmpty(_loopOverrideClip))
            {
                Driver.Play(_loopOverrideClip, true, _loopOverrideSpeed, 0.12f, false);
                return;
            }

            // Without a motor the model counts as grounded and still, so it idles.
            bool grounded = Motor == null || Motor.isGrounded;
            Vector3 vel = Motor ? Motor.velocity : Vector3.zero;
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            float horizSpeed = horiz.magnitude;

            // Airborne: jump start -> hover / fly when moving -> fall.
            if (!grounded)
            {
                // The jump start plays only on a takeoff faster than 2.5 upward; walking off a
                // ledge goes straight to hover, fly or fall.
                if (_wasGrounded && vel.y > 2.5f)
                {
                    PlayAction("Jump_Start_C", 0.35f, 1.1f, 0.08f);
                    _wasGrounded = false;
                    return;
                }

                _wasGrounded = false;

                // Holding jump with little horizontal speed: hover.
                if (Body && Body.inputBank && Body.inputBank.jump.down && horizSpeed < 1.6f
                    && Driver.HasClip("HoverIdle"))
                {
                    // Hover needs jump held, horizontal speed under 1.6 and the clip present.
                    Driver.Play("HoverIdle", true, 1f, 0.16f, false);
                    return;
                }

                // Above 3 the fly clips play; between 1.6 and 3, or below 1.6 without jump held,
                // the fall clip plays.
                if (horizSpeed > 3f)
                {
                    string flyClip = SelectDirectionalFlyClip(horiz);
                    Driver.Play(flyClip, true, 1.1f, 0.15f, false);
                    return;
                }

                Driver.Play("Jump_Falling_C", true, 1f, 0.18f, false);
                return;
            }

            // Grounded: land one-shot on touchdown.
            if (!_wasGrounded)
            {
                // Touchdown plays the land clip once, under a 0.22 s lock.
                _wasGrounded = true;
                PlayAction("Jump_Land_C", 0.22f, 1.2f, 0.08f);
                return;
            }

            // Ground movement above 0.6 reuses the directional fly clips at speed relative to
            // moveSpeed (7 without a body), clamped to 0.75–1.65: with moveSpeed 7, 3.5 gives 0.5
            // → 0.75, 10.5 gives 1.5, 14 gives 2 → 1.65.
            if (horizSpeed > 0.6f)
            {
                float speedScale = Mathf.Clamp(
                    horizSpeed / Mathf.Max(1f, Body ? Body.moveSpeed : 7f),
                    0.75f,
                    1.65f);
                Driver.Play(SelectDirectionalFlyClip(horiz), true, speedScale, 0.14f, false);
            }
            else
            {
                Driver.Play("Idle_C", true, 1f, 0.18f, false);
            }
        }

        void LateUpdate()
        {
            // DefaultExecutionOrder(10000) runs this after scripts with lower order, so the drone
            // pose is written late in the frame.
            if (!_built || Rig?.DroneTransform == null) return;
            if (!IsLobbyDisplay)
                ResolveLiveBody();

            float dt = Time.deltaTime;
            // Bob adds sines at unrelated frequencies: vertical stays within ±0.103, X within
            // ±0.045 and Z within ±0.03 around a base offset local to this transform.
            _droneBobTime += dt;

            // Fixed offset + bob.
            float bobY = Mathf.Sin(_droneBobTime * 2.4f) * 0.085f
                       + Mathf.Sin(_droneBobTime * 5.1f) * 0.018f;
            float bobX = Mathf.Cos(_droneBobTime * 1.35f) * 0.045f;
            float bobZ = Mathf.Sin(_droneBobTime * 1.8f) * 0.03f;
            Vector3 basePos = IsLobbyDisplay
                ? new Vector3(-0.88f, 2.22f, -0.22f)
                : new Vector3(-1.05f, 2.62f, -0.25f);
            Vector3 pos = basePos + new Vector3(bobX, bobY, bobZ);

            // Subtle counter-lag against horizontal velocity.
            Vector3 lag = Vector3.zero;
            if (!IsLobbyDisplay && Motor)
            {
                Vector3 localVel = transform.InverseTransformDirection(new Vector3(Motor.velocity.x, 0f, Motor.velocity.z));
                // Lag points against local horizontal velocity at 0.035 per unit speed, capped at
                // 0.38: moving forward at 7 shifts the drone 0.245 back, and the cap is reached
                // near 10.9.
                lag = Vector3.ClampMagnitude(-localVel * 0.035f, 0.38f);
            }
            Rig.DroneTransform.localPosition = pos + lag;

            if (IsLobbyDisplay)
            {
                // Lobby: gentle sway, no aim raycast.
                Rig.DroneTransform.localRotation = Quaternion.Euler(
                    Mathf.Sin(_droneBobTime * 2.0f) * 5f,
                    Mathf.Sin(_droneBobTime * 0.8f) * 7f,
                    Mathf.Sin(_droneBobTime * 1.4f) * 4f);
            }
            else
            {
                var inputBank = Body ? Body.inputBank : null;
                // Without an input bank the drone aims along the model's forward from 1.6 above
                // its position.
                Ray aimRay = inputBank
                    ? inputBank.GetAimRay()
                    : new Ray(transform.position + Vector3.up * 1.6f, transform.forward);
                // Defaults to 45 along the ray; the raycast below searches up to 90 on world and
                // entityPrecise layers, ignores triggers, and on a hit aims at the hit point.
                Vector3 aimPoint = aimRay.GetPoint(45f);
                if (Body)
                {
                    if (Util.CharacterRaycast(Body.gameObject, aimRay, out var hit, 90f,
                        RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask,
                        QueryTriggerInteraction.Ignore))
                        aimPoint = hit.point;
                }
                Vector3 toTarget = aimPoint - Rig.DroneTransform.position;
                // Within 0.1 units of the target the direction is degenerate, so the ray direction
                // is used.
                if (toTarget.sqrMagnitude < 0.01f)
                    toTarget = aimRay.direction;
                // Bank is 1.7 per unit of velocity along the model's right, clamped to ±18 and
                // negated: strafing right at 7 gives -11.9.
                float bank = -Mathf.Clamp(Vector3.Dot(Motor ? new Vector3(Motor.velocity.x, 0f, Motor.velocity.z) : Vector3.zero, transform.right) * 1.7f, -18f, 18f);
                Quaternion targetRotation = UltronRig.AimDrone(toTarget, bank);

                // Logged once, on the first frame with an input bank; a dot near 1 means the
                // target rotation faces the aim point.
                if (!_loggedDroneAim && inputBank)
                {
                    _loggedDroneAim = true;
                    float dot = Vector3.Dot(targetRotation * Vector3.forward, toTarget.normalized);
                    UltronPlugin.Log.LogInfo($"Drone aim forward dot={dot:0.000} body={Body.name} scene={Body.gameObject.scene.name}");
                }
                // Snaps when more than 80 degrees off, otherwise eases by dt*14 per frame, about
                // 0.23 at 60 fps.
                float slerp = Quaternion.Angle(Rig.DroneTransform.rotation, targetRotation) > 80f
                    ? 1f : Mathf.Clamp01(dt * 14f);
                Rig.DroneTransform.rotation = Quaternion.Slerp(Rig.DroneTransform.rotation, targetRotation, slerp);
            }

            if (_dronePulseTimer > 0f)
            {
                _dronePulseTimer -= dt;
                // Scale swings ±0.14 around the base as the timer runs down, and returns to the
                // base once it expires.
                float pulse = UltronRig.BaseDroneWorldScale + 0.14f * Mathf.Sin(_dronePulseTimer * 18f);
                Rig.DroneTransform.localScale = Vector3.one * pulse;
            }
            else
            {
                Rig.DroneTransform.localScale = Vector3.one * UltronRig.BaseDroneWorldScale;
            }
        }

        /// Pick the directional fly clip that best matches the body's horizontal velocity
        /// in body-local space. Diagonals fall back to the straight clip when missing.
        string SelectDirectionalFlyClip(Vector3 worldHorizVel)
        {
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            // If forward is nearly vertical, world forward stands in so normalizing stays defined.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // Cross(up, fwd) is the model's right in Unity's axes, so positive lateral means
            // rightward.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 dir = worldHorizVel.normalized;
            float forward = Vector3.Dot(dir, fwd);
            float lateral = Vector3.Dot(dir, right);

            // 8 directions: forward/back beyond 0.35, diagonals beyond 0.45 lateral.
            if (forward >= 0.35f)
            {
                // Velocity 30° right of forward gives forward 0.866 and lateral 0.5, so Fly_FR_C
                // if present; at 20° lateral is 0.34 and Fly_F_C is returned.
                if (lateral > 0.45f && Driver.HasClip("Fly_FR_C")) return "Fly_FR_C";
                if (lateral < -0.45f && Driver.HasClip("Fly_FL_C")) return "Fly_FL_C";
                return "Fly_F_C";
            }
            if (forward <= -0.35f)
            {
                if (lateral > 0.45f && Driver.HasClip("Fly_BR_C")) return "Fly_BR_C";
                if (lateral < -0.45f && Driver.HasClip("Fly_BL_C")) return "Fly_BL_C";
                return "Fly_B_C";
            }
            // Forward within ±0.35 picks a pure side clip with no HasClip check; zero velocity
            // gives forward and lateral 0 and returns Fly_R_C, though callers only pass speeds
            // above 0.6.
            return lateral >= 0f ? "Fly_R_C" : "Fly_L_C";
        }
    }
}
