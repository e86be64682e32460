// Stand-in for the game's content, catalogs, language, settings and camera rigs; the one piece of game content is the Commando body prefab.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using R2API;
using UnityEngine;

namespace ConVar
{
    public class BaseConVar
    {
        string _value;

        public BaseConVar(string value)
        {
            _value = value;
        }

        public string GetString()
        {
            return _value;
        }

        public void SetString(string value)
        {
            _value = value;
        }
    }
}

namespace RoR2
{
    public enum SurvivorIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class RoR2Application
    {
        public static Action onLoad;

        /// <summary>Stand-in only (the game's own start-up): ContentAddition's lists become the catalogs, then onLoad is raised.</summary>
        public static void FinishLoading()
        {
            SurvivorCatalog.Survivors = ContentAddition.Survivors.ToArray();
            BodyCatalog.Bodies = ContentAddition.Bodies.ToArray();
            onLoad?.Invoke();
        }
    }

    public static class SurvivorCatalog
    {
        internal static SurvivorDef[] Survivors = new SurvivorDef[0];

        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            return (SurvivorIndex)Array.FindIndex(Survivors, s => s.cachedName == survivorName);
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex index)
        {
            return index >= 0 && (int)index < Survivors.Length ? Survivors[(int)index] : null;
        }
    }

    public static class BodyCatalog
    {
        internal static GameObject[] Bodies = new GameObject[0];

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            return (BodyIndex)Array.FindIndex(Bodies, b => b.name == bodyName);
        }
    }

    public class Language
    {
        internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static string GetString(string token)
        {
            return Strings.TryGetValue(token, out string text) ? text : token;
        }
    }

    public static class AudioManager
    {
        public static ConVar.BaseConVar cvVolumeMaster = new ConVar.BaseConVar("100");
        public static ConVar.BaseConVar cvVolumeSfx = new ConVar.BaseConVar("100");
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;

        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList
        {
            get
            {
                var rigs = new List<CameraRigController>();
                foreach (Component c in Engine.Live())
                    if (c is CameraRigController rig) rigs.Add(rig);
                return rigs.AsReadOnly();
            }
        }
    }

    public static class LegacyResourcesAPI
    {
        static GameObject _commando;

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Only a GameObject load of the Commando body path gives anything here; every other
            // path or type gives null, unlike the game, which loads its resources by path.
            if (typeof(T) != typeof(GameObject) || path != "Prefabs/CharacterBodies/CommandoBody") return null;
            return (_commando ?? (_commando = BuildCommando())) as T;
        }

        /// <summary>The game's Commando body, built once as a prefab with plain stats.</summary>
        static GameObject BuildCommando()
        {
            var root = new GameObject("CommandoBody");
            root.transform.SetParent(Engine.PrefabHolder.transform, false);
            Transform modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -0.92f, 0f));
            Transform model = Child(modelBase, "mdlCommandoDualies", Vector3.zero);
            Transform cameraPivot = Child(root.transform, "CameraPivot", new Vector3(0f, 1.6f, 0f));
            Transform aimOrigin = Child(root.transform, "AimOrigin", new Vector3(0f, 1.4f, 0f));

            CharacterBody body = root.AddComponent<CharacterBody>();
            // These values are plainer than the game's Commando: 600 base health instead of 110,
            // with no level growth, regen or armor, so its stats stay fixed.
            body.baseMaxHealth = 600f;
            body.baseDamage = 12f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            body.baseMoveSpeed = 7f;
            body.aimOriginTransform = aimOrigin;
            HealthComponent health = root.AddComponent<HealthComponent>();
            health.body = body;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            root.AddComponent<Inventory>();
            // The four slots get bare GenericSkill components with no skill family assigned, where
            // the game's Commando has one family per slot.
            SkillLocator skills = root.AddComponent<SkillLocator>();
            skills.primary = root.AddComponent<GenericSkill>();
            skills.secondary = root.AddComponent<GenericSkill>();
            skills.utility = root.AddComponent<GenericSkill>();
            skills.special = root.AddComponent<GenericSkill>();
            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            ModelLocator locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model;
            locator.modelBaseTransform = modelBase;
            CharacterDirection direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase;
            direction.turnSpeed = 720f;
            CameraTargetParams camera = root.AddComponent<CameraTargetParams>();
            camera.cameraPivotTransform = cameraPivot;
            camera.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            camera.cameraParams.data = CharacterCameraParamsData.basic;
            root.AddComponent<SfxLocator>().deathSound = "Play_commando_death";

            var anchors = new List<ChildLocator.NameTransformPair>();
            foreach (var anchor in new[]
            {
                ("Head", new Vector3(0f, 1.6f, 0f)), ("Chest", new Vector3(0f, 1.25f, 0f)), ("Pelvis", new Vector3(0f, 0.9f, 0f)),
                ("HandL", new Vector3(-0.5f, 1f, 0f)), ("HandR", new Vector3(0.5f, 1f, 0f)),
                ("MuzzleLeft", new Vector3(-0.5f, 1f, 0.3f)), ("MuzzleRight", new Vector3(0.5f, 1f, 0.3f))
            })
                anchors.Add(new ChildLocator.NameTransformPair { name = anchor.Item1, transform = Child(model, anchor.Item1, anchor.Item2) });
            model.gameObject.AddComponent<ChildLocator>().transformPairs = anchors.ToArray();
            CharacterModel characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            characterModel.itemDisplayRuleSet.rules = new[]
            {
                new ItemDisplayRuleSet.Rule { item = "HeadItem", childName = "Head", localPos = new Vector3(0f, 0.2f, 0f) },
                new ItemDisplayRuleSet.Rule { item = "ChestItem", childName = "Chest", localPos = new Vector3(0f, 0f, 0.2f) },
                new ItemDisplayRuleSet.Rule { item = "HandItem", childName = "HandR", localPos = Vector3.zero }
            };

            Transform hurtBoxTransform = Child(model, "HurtBox", new Vector3(0f, 1.4f, 0f));
            hurtBoxTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider capsule = hurtBoxTransform.gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.6f;
            capsule.height = 2.8f;
            capsule.direction = 1;
            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            HurtBox hurtBox = hurtBoxTransform.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            group.mainHurtBox = hurtBox;
            group.hurtBoxes = new[] { hurtBox };
            return root;
        }

        static Transform Child(Transform parent, string childName, Vector3 localPosition)
        {
            Transform t = new GameObject(childName).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
