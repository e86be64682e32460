// Stand-in for the R2API helper library: content lists, language, prefab clones, skins, the stat hook and the compatibility attribute.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        internal static readonly List<BuffDef> BuffDefs = new List<BuffDef>();
        internal static readonly HashSet<Type> EntityStates = new HashSet<Type>();

        public static bool AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = EntityStates.Add(typeof(T));
            return wasAdded;
        }

        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef) => Add(BuffDefs, buffDef);
        public static bool AddBody(GameObject bodyPrefab) => Add(Bodies, bodyPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(Survivors, survivorDef);

        static bool Add<T>(List<T> list, T item)
        {
            if (list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            Language.Strings[key] = value;
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy named <paramref name="nameToSet"/>, parked as a prefab.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork)
        {
            GameObject copy = Engine.Copy(g);
            copy.name = nameToSet;
            copy.transform.SetParent(Engine.PrefabHolder.transform, false);
            copy._activeSelf = true;
            return copy;
        }
    }

    public struct SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            // Only the name, token, icon and root object are kept here; R2API also builds the base
            // skins, renderer infos, activations and replacements into the new skin.
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            return skin;
        }

        /// <summary>Appends the skin to the ModelSkinController on the body prefab's model.</summary>
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            ModelSkinController controller = bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            var skins = new List<SkinDef>(controller.skins) { skin };
            controller.skins = skins.ToArray();
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            /// <summary>
            /// Only two coefficients exist here, while R2API's arguments carry many more, such as
            /// health, damage and attack speed additions.
            /// </summary>
            public float moveSpeedMultAdd, armorAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Raise(CharacterBody body, StatHookEventArgs args)
        {
            GetStatCoefficients?.Invoke(body, args);
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
            Compatibility = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel Compatibility { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
