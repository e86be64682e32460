/*
 * Creates the survivor's two buffs and four SkillDefs and registers them with the entity states
 * they start. Later it wires the skills into the body's SkillLocator, one single-variant
 * SkillFamily per slot. Init must run before UltronBody.Build calls ConfigureSkillLocator, because
 * the families read the SkillDefs from the static properties. The buffs' stat bonuses come from a
 * RecalculateStatsAPI handler that checks each body for them.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UltronSurvivor.Data;

namespace UltronSurvivor
{
    public static class UltronSkills
    {
        public static SkillDef PrimarySkillDef     { get; private set; }
        public static SkillDef SecondarySkillDef   { get; private set; }
        public static SkillDef UtilitySkillDef     { get; private set; }
        public static SkillDef SpecialSkillDef     { get; private set; }

        public static BuffDef FlightBuff           { get; private set; }
        public static BuffDef GuardBuff            { get; private set; }

        public static void Init()
        {
            CreateBuffs();

            bool ok;
            // Each state type is registered with the content system so the SkillDefs'
            // SerializableEntityStateType values refer to known states.
            ContentAddition.AddEntityState<UltronSurvivor.States.FireEncephaloRay>(out ok);
            ContentAddition.AddEntityState<UltronSurvivor.States.CastImperativeFirewall>(out ok);
            ContentAddition.AddEntityState<UltronSurvivor.States.DynamicFlightState>(out ok);
            ContentAddition.AddEntityState<UltronSurvivor.States.RageOfUltronState>(out ok);

            // Primary has no cooldown and a stockToConsume of 0, which CreateSkillDef turns into a
            // requiredStock of 0, so stock never gates it. With mustKeyPress false it keeps firing
            // while the key is held, and InterruptPriority.Any lets other states cut it off.
            PrimarySkillDef = CreateSkillDef(
                "UltronPrimaryEncephaloRay",
                UltronContent.Prefix + "PRIMARY_NAME",
                UltronContent.Prefix + "PRIMARY_DESC",
                UltronAssets.LoadSprite("primary.png"),
                new SerializableEntityStateType(typeof(UltronSurvivor.States.FireEncephaloRay)),
                "Weapon",
                rechargeInterval: 0f, baseMaxStock: 1, rechargeStock: 1, stockToConsume: 0,
                isCombatSkill: true, mustKeyPress: false, interruptPriority: InterruptPriority.Any);

            // Primary, secondary and special all run on the Weapon state machine. A new skill
            // replaces a running one only when its interrupt priority allows it; Skill and
            // PrioritySkill both outrank the primary's Any.
            SecondarySkillDef = CreateSkillDef(
                "UltronSecondaryFirewall",
                UltronContent.Prefix + "SECONDARY_NAME",
                UltronContent.Prefix + "SECONDARY_DESC",
                UltronAssets.LoadSprite("secondary.png"),
                new SerializableEntityStateType(typeof(UltronSurvivor.States.CastImperativeFirewall)),
                "Weapon",
                rechargeInterval: 6.5f, baseMaxStock: 1, rechargeStock: 1, stockToConsume: 1,
                isCombatSkill: true, mustKeyPress: false, interruptPriority: InterruptPriority.Skill);

            // Utility runs on the separate Body machine, so flight can run alongside a
            // Weapon-machine skill. mustKeyPress means holding the key does not retrigger it.
            UtilitySkillDef = CreateSkillDef(
                "UltronUtilityDynamicFlight",
                UltronContent.Prefix + "UTILITY_NAME",
                UltronContent.Prefix + "UTILITY_DESC",
                UltronAssets.LoadSprite("utility.png"),
                new SerializableEntityStateType(typeof(UltronSurvivor.States.DynamicFlightState)),
                "Body",
                rechargeInterval: 8f, baseMaxStock: 1, rechargeStock: 1, stockToConsume: 1,
                isCombatSkill: false, mustKeyPress: true, interruptPriority: InterruptPriority.PrioritySkill);

            SpecialSkillDef = CreateSkillDef(
                "UltronSpecialRageOfUltron",
                UltronContent.Prefix + "SPECIAL_NAME",
                UltronContent.Prefix + "SPECIAL_DESC",
                UltronAssets.LoadSprite("special.png"),
                new SerializableEntityStateType(typeof(UltronSurvivor.States.RageOfUltronState)),
                "Weapon",
                rechargeInterval: 13f, baseMaxStock: 1, rechargeStock: 1, stockToConsume: 1,
                isCombatSkill: true, mustKeyPress: true, cancelSprintingOnActivation: false,
                interruptPriority: InterruptPriority.PrioritySkill);

            ContentAddition.AddSkillDef(PrimarySkillDef);
            ContentAddition.AddSkillDef(SecondarySkillDef);
            ContentAddition.AddSkillDef(UtilitySkillDef);
            ContentAddition.AddSkillDef(SpecialSkillDef);
        }

        private static void CreateBuffs()
        {
            FlightBuff = ScriptableObject.CreateInstance<BuffDef>();
            FlightBuff.name = "bdUltronDynamicFlight";
            FlightBuff.buffColor = Color.white;
            FlightBuff.canStack = false;
            FlightBuff.isDebuff = false;
            FlightBuff.iconSprite = UltronAssets.LoadSprite("utility.png");
            ContentAddition.AddBuffDef(FlightBuff);

            GuardBuff = ScriptableObject.CreateInstance<BuffDef>();
            GuardBuff.name = "bdUltronFirewallGuard";
            GuardBuff.buffColor = Color.white;
            GuardBuff.canStack = false;
            GuardBuff.isDebuff = false;
            GuardBuff.iconSprite = UltronAssets.LoadSprite("secondary.png");
            ContentAddition.AddBuffDef(GuardBuff);

            // Runs on every stat recalculation for every body, and the bonuses add to other
            // sources. Flight alone adds 0.45 to the move speed multiplier and 60 armor; with both
            // buffs active, armor rises by 120 in total.
            RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
            {
                if (!sender) return;

                if (FlightBuff && sender.HasBuff(FlightBuff))
                {
                    args.moveSpeedMultAdd += 0.45f;
                    args.armorAdd += 60f;
                }

                if (GuardBuff && sender.HasBuff(GuardBuff))
                {
                    args.armorAdd += 60f;
                }
            };
        }

        /// <summary>
        /// Fills a SkillDef with the given values plus defaults shared by all four skills. The
        /// cooldown starts when the state ends instead of on use, stock refills fully when the
        /// skill is assigned, and sprinting does not cancel the skill.
        /// </summary>
        private static SkillDef CreateSkillDef(
            string name,
            string nameToken,
            string descToken,
            Sprite icon,
            SerializableEntityStateType activationState,
            string machineName,
            float rechargeInterval,
            int baseMaxStock,
            int rechargeStock,
            int stockToConsume,
            bool isCombatSkill,
            bool mustKeyPress,
            bool cancelSprintingOnActivation = false,
            InterruptPriority interruptPriority = InterruptPriority.Skill)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.name = name;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.icon = icon;
            def.activationState = activationState;
            def.activationStateMachineName = machineName;
            def.baseRechargeInterval = rechargeInterval;
            def.baseMaxStock = baseMaxStock;
            def.rechargeStock = rechargeStock;
            // requiredStock is 1 whenever a use consumes stock and 0 otherwise. The secondary
            // (consumes 1) needs a charge ready, while the primary (consumes 0) can always
            // activate.
            def.requiredStock = stockToConsume > 0 ? 1 : 0;
            def.stockToConsume = stockToConsume;
            def.resetCooldownTimerOnUse = false;
            def.fullRestockOnAssign = true;
            def.dontAllowPastMaxStocks = false;
            def.beginSkillCooldownOnSkillEnd = true;
            def.cancelSprintingOnActivation = cancelSprintingOnActivation;
            def.forceSprintDuringState = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = isCombatSkill;
            def.mustKeyPress = mustKeyPress;
            def.interruptPriority = interruptPriority;
            def.keywordTokens = System.Array.Empty<string>();
            return def;
        }

        /// <summary>
        /// Needs Init to have run first and relies on the cloned Commando SkillLocator with its
        /// four GenericSkill slots. The passive entry holds only a name, description and icon; no
        /// behaviour is attached here.
        /// </summary>
        public static void ConfigureSkillLocator(GameObject bodyPrefab)
        {
            SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();

            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = UltronContent.Prefix + "PASSIVE_NAME",
                skillDescriptionToken = UltronContent.Prefix + "PASSIVE_DESC",
                icon = UltronAssets.LoadSprite("passive.png")
            };

            AssignSkillSlot(locator.primary, PrimarySkillDef, "Primary");
            AssignSkillSlot(locator.secondary, SecondarySkillDef, "Secondary");
            AssignSkillSlot(locator.utility, UtilitySkillDef, "Utility");
            AssignSkillSlot(locator.special, SpecialSkillDef, "Special");
        }

        /// <summary>
        /// Builds a one-variant family, named for example "UltronBodyPrimaryFamily", whose default
        /// index 0 points at that variant. It writes the family into the slot's _skillFamily field,
        /// replacing the family the slot inherited from Commando, and registers it through
        /// ContentAddition.
        /// </summary>
        private static void AssignSkillSlot(GenericSkill slot, SkillDef def, string name)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "UltronBody" + name + "Family";
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                }
            };
            family.defaultVariantIndex = 0;

            slot._skillFamily = family;
            ContentAddition.AddSkillFamily(family);
        }
    }
}
