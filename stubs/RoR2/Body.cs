// Stand-in for the game's character body parts (body, health, motor, input, direction, team, inventory, camera): only what the mod calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public struct ProcChainMask { }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 1 << 1, ImmuneToExecutes = 1 << 2 }

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield;
        public float baseDamage, levelDamage, baseAttackSpeed, levelAttackSpeed, baseCrit, levelCrit;
        public float baseArmor, levelArmor, baseMoveSpeed, levelMoveSpeed, baseJumpPower, levelJumpPower;
        public float baseAcceleration, sprintingSpeedMultiplier;
        public int baseJumpCount;
        public bool autoCalculateLevelStats, rootMotionInMainState, isChampion;
        public HullClassification hullClassification;
        public GameObject preferredPodPrefab;
        public Transform aimOriginTransform;
        public BodyFlags bodyFlags;
        public uint skinIndex;

        readonly List<KeyValuePair<BuffDef, float>> _buffs = new List<KeyValuePair<BuffDef, float>>();
        internal float _lastCombatTime = float.NegativeInfinity;

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                return locator && locator.modelBaseTransform ? locator.modelBaseTransform.position : transform.position;
            }
        }
        public bool outOfCombat => Time.time - _lastCombatTime >= 5f;
        /// <summary>
        /// This is always true here; in the game it holds only where this client has authority over
        /// the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        /// <summary>Stand-in only: the buffs the body holds, for a look.</summary>
        public BuffDef[] activeBuffs => _buffs.ConvertAll(b => b.Key).ToArray();

        void Awake()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        /// <summary>Level-1 values, then R2API's stat hook for move speed and armor.</summary>
        public void RecalculateStats()
        {
            maxHealth = baseMaxHealth;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            armor = baseArmor + args.armorAdd;
        }

        public bool HasBuff(BuffDef buff)
        {
            return _buffs.Exists(b => b.Key == buff);
        }

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            int at = _buffs.FindIndex(b => b.Key == buff);
            if (at >= 0 && !buff.canStack)
                _buffs[at] = new KeyValuePair<BuffDef, float>(buff, Mathf.Max(_buffs[at].Value, duration));
            else
                _buffs.Add(new KeyValuePair<BuffDef, float>(buff, duration));
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef buff)
        {
            int at = _buffs.FindIndex(b => b.Key == buff);
            if (at < 0) return;
            _buffs.RemoveAt(at);
            RecalculateStats();
        }

        void FixedUpdate()
        {
            int before = _buffs.Count;
            for (int i = _buffs.Count - 1; i >= 0; i--)
            {
                float left = _buffs[i].Value - Time.fixedDeltaTime;
                if (left <= 0f) _buffs.RemoveAt(i);
                else _buffs[i] = new KeyValuePair<BuffDef, float>(_buffs[i].Key, left);
            }
            if (_buffs.Count != before) RecalculateStats();
        }
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker, inflictor;
        public Vector3 position;
        public DamageTypeCombo damageType;
        public float procCoefficient;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;

        public float health { get; internal set; }
        /// <summary>
        /// Barrier never decays here; in the game it drains over time.
        /// </summary>
        public float barrier { get; private set; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public DamageInfo lastDamage { get; private set; }

        public void AddBarrier(float value)
        {
            barrier = Mathf.Min(barrier + value, fullHealth);
        }

        public void HealFraction(float fraction, ProcChainMask procChainMask)
        {
            if (alive) health = Mathf.Min(health + fraction * fullHealth, fullHealth);
        }

        /// <summary>Barrier takes the damage first, then health.</summary>
        public void TakeDamage(DamageInfo info)
        {
            if (!alive) return;
            lastDamage = info;
            float fromBarrier = Mathf.Min(barrier, info.damage);
            barrier -= fromBarrier;
            health = Mathf.Max(0f, health - (info.damage - fromBarrier));
            body._lastCombatTime = Time.time;
            CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            if (attacker) attacker._lastCombatTime = Time.time;
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor
    {
        internal float _ungroundTimer;

        public void ForceUnground(float time = 0.1f)
        {
            _ungroundTimer = Mathf.Max(_ungroundTimer, time);
        }
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;

        public KinematicCharacterController.KinematicCharacterMotor Motor { get; } = new KinematicCharacterController.KinematicCharacterMotor();
        public bool isGrounded { get; private set; }

        void Start()
        {
            Ground();
        }

        /// <summary>Moves the body by its velocity, with gravity while airborne.</summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Motor._ungroundTimer -= dt;
            if (Motor._ungroundTimer > 0f) isGrounded = false;
            if (!isGrounded) velocity.y -= 30f * dt;
            transform.position += velocity * dt;
            Ground();
        }

        /// <summary>Holds the body's feet on or above the ground plane y = 0; there it is grounded unless ungrounded.</summary>
        void Ground()
        {
            float foot = GetComponent<CharacterBody>().footPosition.y;
            isGrounded = foot <= 0f && velocity.y <= 0f && Motor._ungroundTimer <= 0f;
            if (foot > 0f) return;
            transform.position += new Vector3(0f, -foot, 0f);
            velocity.y = Mathf.Max(velocity.y, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public ButtonState jump;

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body && body.aimOriginTransform ? body.aimOriginTransform.position : transform.position;
            }
        }

        public Ray GetAimRay()
        {
            return new Ray(aimOrigin, aimDirection);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public UnityEngine.Object rootMotionAccumulator, modelAnimator;
        public bool driveFromRootRotation;
        public float turnSpeed;
        public Vector3 forward = Vector3.forward;

        void Update()
        {
            Vector3 flat = new Vector3(forward.x, 0f, forward.z);
            if (!targetTransform || flat.sqrMagnitude < 1e-6f) return;
            Quaternion goal = Quaternion.LookRotation(flat, Vector3.up);
            float angle = Quaternion.Angle(targetTransform.rotation, goal);
            targetTransform.rotation = Quaternion.Slerp(targetTransform.rotation, goal, angle < 1e-3f ? 1f : turnSpeed * Time.deltaTime / angle);
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;

        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
        {
            var members = new List<TeamComponent>();
            foreach (Component c in Engine.Live())
                if (c is TeamComponent t && t.teamIndex == team) members.Add(t);
            return members.AsReadOnly();
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<string, int> _items = new Dictionary<string, int>();

        /// <summary>Adds the items, then the body's character model redraws its item displays.</summary>
        public void GiveItem(string item, int count = 1)
        {
            _items[item] = GetItemCount(item) + count;
            ModelLocator locator = GetComponent<ModelLocator>();
            CharacterModel model = locator && locator.modelTransform ? locator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!model) return;
            model.DisableAllItemDisplays();
            model.UpdateItemDisplay(this);
        }

        public int GetItemCount(string item)
        {
            return _items.TryGetValue(item, out int n) ? n : 0;
        }
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound, barkSound;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool dontDetatchFromParent, normalizeToFloor;
    }

    public struct CharacterCameraParamsData
    {
        public float pivotVerticalOffset;
        public Vector3 idealLocalCameraPos;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -10f)
        };
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public int version;
        public float pivotVerticalOffset;
        public Vector3 standardLocalCameraPos;
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        readonly List<CameraParamsOverrideRequest> _overrides = new List<CameraParamsOverrideRequest>();

        public Transform cameraPivotTransform;
        public CharacterCameraParams cameraParams;

        /// <summary>The highest-priority request's data, else the params asset's.</summary>
        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                if (_overrides.Count == 0) return cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
                CameraParamsOverrideRequest best = _overrides[0];
                foreach (var request in _overrides)
                    if (request.priority > best.priority) best = request;
                return best.cameraParamsData;
            }
        }

        /// <summary>
        /// The request takes effect at once and transitionDuration is ignored, with nothing
        /// returned; the game blends over the duration and returns a handle for removing the
        /// override.
        /// </summary>
        public void AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            _overrides.Add(request);
        }
    }
}
