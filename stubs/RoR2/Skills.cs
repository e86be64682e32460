// Stand-in for the game's skills and entity states: a pressed skill with stock puts its state on the named state machine; the main state walks and jumps.
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>
    /// A pressed skill offers a fresh instance of its state to the machine named in its def once
    /// stock reaches the required amount. The machine swaps states at its next fixed step, exiting
    /// the old state and entering the new one. Stock refills by the recharge amount each interval,
    /// up to the maximum.
    /// </summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation, forceSprintDuringState, canceledFromSprinting, isCombatSkill, mustKeyPress;
        public InterruptPriority interruptPriority;
        public string[] keywordTokens;
    }

    public class SkillFamily : ScriptableObject
    {
        public class Variant
        {
            public SkillDef skillDef;
            public ScriptableObject unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// isFolder and parent are ignored here, so no tree forms, unlike the game, where a
            /// node joins its parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
            }

            public string name { get; }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public PassiveSkill passiveSkill;
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;

        int _stock;
        float _rechargeTime;

        public SkillDef skillDef => _skillFamily && _skillFamily.variants.Length > 0 ? _skillFamily.variants[_skillFamily.defaultVariantIndex].skillDef : null;

        /// <summary>With enough stock, offers a new instance of the skill's state to the state machine it names, at the skill's interrupt priority; a taken press uses stock.</summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            EntityStateMachine machine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            if (!machine || _stock < def.requiredStock) return false;
            if (!machine.SetInterruptState((EntityState)Activator.CreateInstance(def.activationState.stateType), def.interruptPriority)) return false;
            _stock -= def.stockToConsume;
            return true;
        }

        void Awake()
        {
            _stock = skillDef ? skillDef.baseMaxStock : 0;
        }

        /// <summary>Below full stock, each recharge interval gives back the recharge stock.</summary>
        void FixedUpdate()
        {
            SkillDef def = skillDef;
            if (!def || _stock >= def.baseMaxStock) return;
            _rechargeTime += Time.fixedDeltaTime;
            if (_rechargeTime < def.baseRechargeInterval) return;
            _rechargeTime = 0f;
            _stock = Mathf.Min(_stock + def.rechargeStock, def.baseMaxStock);
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;

        EntityState _nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
        {
            foreach (Component c in obj._components)
                if (c is EntityStateMachine m && m.customName == customName) return m;
            return null;
        }

        public void SetNextState(EntityState next)
        {
            _nextState = next;
        }

        public void SetNextStateToMain()
        {
            SetNextState((EntityState)Activator.CreateInstance(mainStateType.stateType));
        }

        /// <summary>Taken when the current state allows the given priority.</summary>
        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (state != null && state.GetMinimumInterruptPriority() > priority) return false;
            SetNextState(next);
            return true;
        }

        void Awake()
        {
            SetNextStateToMain();
        }

        void FixedUpdate()
        {
            if (_nextState != null)
            {
                EntityState next = _nextState;
                _nextState = null;
                state?.OnExit();
                state = next;
                state.outer = this;
                state.OnEnter();
            }
            state.FixedUpdate();
        }

        void Update()
        {
            state?.Update();
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; private set; }
        public float age { get; private set; }
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        /// <summary>
        /// Always true in this stub, while in the game it reflects whether this side has network
        /// authority over the object.
        /// </summary>
        protected bool isAuthority => true;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        protected T GetComponent<T>()
        {
            return outer.GetComponent<T>();
        }

        protected Transform GetModelTransform()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        protected TeamIndex GetTeam()
        {
            TeamComponent team = GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }

        protected Ray GetAimRay()
        {
            return inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        protected static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat, damageStat, moveSpeedStat, critStat;

        public float aimModeDuration { get; private set; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            moveSpeedStat = characterBody.moveSpeed;
            critStat = characterBody.crit;
        }

        protected bool RollCrit()
        {
            return Util.CheckRoll(critStat);
        }

        /// <summary>
        /// Only stores the duration here; in the game it also sets the body's aim timer.
        /// </summary>
        protected void StartAimMode(float duration, bool snap = false)
        {
            aimModeDuration = duration;
        }
    }

    public class BaseSkillState : BaseState
    {
    }

    public class GenericCharacterMain : BaseState
    {
        bool _jumpWasDown;

        public override void OnEnter()
        {
            base.OnEnter();
            _jumpWasDown = inputBank && inputBank.jump.down;
        }

        /// <summary>Turns the facing to the aim; on the ground walks by the move input and jumps when jump goes down.</summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!inputBank || !characterMotor) return;
            bool jumpPressed = inputBank.jump.down && !_jumpWasDown;
            _jumpWasDown = inputBank.jump.down;
            CharacterDirection direction = GetComponent<CharacterDirection>();
            Vector3 aim = new Vector3(inputBank.aimDirection.x, 0f, inputBank.aimDirection.z);
            if (direction && aim.sqrMagnitude > 1e-6f) direction.forward = aim.normalized;
            if (!characterMotor.isGrounded) return;
            Vector3 walk = inputBank.moveVector * characterBody.moveSpeed;
            characterMotor.velocity = new Vector3(walk.x, characterMotor.velocity.y, walk.z);
            if (!jumpPressed) return;
            characterMotor.velocity.y = characterBody.baseJumpPower;
            characterMotor.Motor.ForceUnground();
        }
    }

    public class Idle : EntityState
    {
    }
}
