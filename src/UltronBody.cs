/*
 * Builds the survivor's body prefab by cloning the Commando body, deleting all of the clone's
 * children and rebuilding a model hierarchy with hurtbox, model, direction and camera wiring. It
 * then registers the body, skills, lobby display prefab, skins and a SurvivorDef with the game
 * through R2API. Build is the only entry point, and its order matters: item display rules and
 * Commando's AimOrigin and ModelBase positions are read before the clone is stripped. The model
 * must exist before skills and skins are attached, and the SurvivorDef comes last because it
 * references both prefabs. Results are exposed through static properties that Build sets.
 */
using System;
using R2API;
using UltronSurvivor.Data;
using UltronSurvivor.Model;
using UltronSurvivor.States;
using UnityEngine;
using RoR2;

namespace UltronSurvivor
{
    public static class UltronBody
    {
        public static GameObject BodyPrefab { get; private set; }
        public static GameObject DisplayPrefab { get; private set; }
        public static SurvivorDef SurvivorDef { get; private set; }
        /// <summary>
        /// Filled by ConfigureSkins in the order of UltronAssets' skin list; null until Build
        /// reaches that step.
        /// </summary>
        public static SkinDef[] Skins { get; private set; }

        public static void Build()
        {
            // If Commando's body is missing, Build throws at once. The plugin's Awake catches and
            // logs the exception, so nothing after this point gets registered.
            GameObject commandoBody = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!commandoBody)
            {
                throw new Exception("CommandoBody not found; cannot clone");
            }

            // RebuildModelHierarchy later assigns UltronItemDisplays.RuleSet to the
            // CharacterModel, so the capture has to happen before that call.
            UltronItemDisplays.CaptureFromCommando(commandoBody);
            // Positions are read from Commando's own children because the clone's copies are
            // destroyed below. The fallbacks (0, 0.5, 0) and (0, -0.92, 0) apply only when the
            // named child cannot be found.
            Vector3 aimOrigin = commandoBody.transform.Find("AimOrigin") ? commandoBody.transform.Find("AimOrigin").localPosition : new Vector3(0f, 0.5f, 0f);
            Vector3 modelBase = commandoBody.transform.Find("ModelBase") ? commandoBody.transform.Find("ModelBase").localPosition : new Vector3(0f, -0.92f, 0f);

            // The true argument registers the clone as a networked prefab. The steps below
            // reconfigure root components the clone carries over, such as CharacterBody,
            // HealthComponent, ModelLocator and SkillLocator, instead of adding them.
            BodyPrefab = PrefabAPI.InstantiateClone(commandoBody, "UltronBody", true);

            // The loop counts down because DestroyImmediate removes each child at once and shifts
            // later indices; counting up would skip every other child. Immediate destruction also
            // means the old ModelBase and AimOrigin are gone before new objects with those names
            // are created.
            for (int i = BodyPrefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(BodyPrefab.transform.GetChild(i).gameObject);
            }

            ConfigureCharacterBody(BodyPrefab);
            // The returned model object is not kept here; ConfigureSkins finds it again through
            // ModelLocator.modelTransform.
            RebuildModelHierarchy(BodyPrefab, modelBase, aimOrigin);

            ContentAddition.AddBody(BodyPrefab);
            UltronSkills.ConfigureSkillLocator(BodyPrefab);

            if (!BodyPrefab.GetComponent<UltronController>())
            {
                BodyPrefab.AddComponent<UltronController>();
            }

            DisplayPrefab = BuildDisplayPrefab();
            ConfigureSkins();

            // For the body, GetComponentInChildren finds the controller on mdlUltron; for the
            // display, it finds the one on its root. The display starts with an empty skins array,
            // so after ConfigureSkins it is given the body's array. Nothing is copied if either
            // controller is missing.
            ModelSkinController bodySkinCtrl = BodyPrefab.GetComponentInChildren<ModelSkinController>();
            ModelSkinController dispSkinCtrl = DisplayPrefab.GetComponentInChildren<ModelSkinController>();
            if (bodySkinCtrl && dispSkinCtrl)
            {
                dispSkinCtrl.skins = bodySkinCtrl.skins;
            }

            // OnGameLoaded looks up the SurvivorDef by the name "Ultron". The tokens resolve to
            // strings that UltronContent.RegisterTokens adds before Awake calls Build.
            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            SurvivorDef.name = "Ultron";
            SurvivorDef.cachedName = "Ultron";
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = DisplayPrefab;
            // Same red as the CharacterBody's bodyColor set in ConfigureCharacterBody.
            SurvivorDef.primaryColor = new Color(0.92f, 0.22f, 0.16f);
            SurvivorDef.displayNameToken = "ULTRON_NAME";
            SurvivorDef.descriptionToken = "ULTRON_DESCRIPTION";
            SurvivorDef.outroFlavorToken = "ULTRON_OUTRO_FLAVOR";
            SurvivorDef.mainEndingEscapeFailureFlavorToken = "ULTRON_OUTRO_FAILURE";
            SurvivorDef.desiredSortPosition = 16.5f;
            ContentAddition.AddSurvivorDef(SurvivorDef);

            UltronPlugin.Log.LogInfo("UltronBody + SurvivorDef registered.");
        }

        /// <summary>
        /// Overwrites the cloned Commando tokens, stats and flags in place. The CharacterBody is
        /// dereferenced without a check, so the clone must carry one.
        /// </summary>
        private static void ConfigureCharacterBody(GameObject prefab)
        {
            CharacterBody body = prefab.GetComponent<CharacterBody>();

            body.baseNameToken = "ULTRON_NAME";
            body.subtitleNameToken = "ULTRON_SUBTITLE";
            // The loaded sprite is dereferenced for its texture, so portrait.png has to load.
            body.portraitIcon = UltronAssets.LoadSprite("portrait.png").texture;
            body.bodyColor = new Color(0.92f, 0.22f, 0.16f);

            // With autoCalculateLevelStats set to false below, these level values are used as
            // written: each level after the first adds them. At level 3, for example, max health
            // is 160 + 2 × 48 = 256 before items.
            body.baseMaxHealth = 160f;
            body.levelMaxHealth = 48f;
            body.baseRegen = 2.0f;
            body.levelRegen = 0.4f;
            body.baseMaxShield = 0f;
            body.levelMaxShield = 0f;
            body.baseDamage = 13f;
            body.levelDamage = 2.6f;
            body.baseAttackSpeed = 1f;
            body.levelAttackSpeed = 0f;
            body.baseCrit = 1f;
            body.levelCrit = 0f;
            body.baseArmor = 20f;
            body.levelArmor = 0f;
            body.baseMoveSpeed = 7.4f;
            body.levelMoveSpeed = 0f;
            body.baseJumpPower = 16f;
            body.levelJumpPower = 0f;
            body.baseJumpCount = 2;
            body.baseAcceleration = 80f;

            body.sprintingSpeedMultiplier = 1.45f;
            body.autoCalculateLevelStats = false;
            body.rootMotionInMainState = false;
            body.hullClassification = HullClassification.Human;
            body.isChampion = false;
            // The bitwise OR keeps any flags the Commando clone already had and adds Mechanical
            // and ImmuneToExecutes.
            body.bodyFlags = body.bodyFlags | CharacterBody.BodyFlags.Mechanical | CharacterBody.BodyFlags.ImmuneToExecutes;
            // Cleared instead of inheriting Commando's pod prefab.
            body.preferredPodPrefab = null;

            // The SfxLocator is optional; when present, Commando's death and bark sounds are
            // cleared instead of inherited.
            SfxLocator sfx = prefab.GetComponent<SfxLocator>();
            if (sfx)
            {
                sfx.deathSound = null;
                sfx.barkSound = null;
            }
        }

        /// <summary>
        /// Recreates the children Build destroyed: a ModelBase holding the mdlUltron model, a
        /// CameraPivot and an AimOrigin. It then points the root's CharacterBody, HealthComponent,
        /// ModelLocator, CharacterDirection and CameraTargetParams at them. No renderer infos are
        /// registered with the CharacterModel. Returns the model object.
        /// </summary>
        private static GameObject RebuildModelHierarchy(GameObject bodyPrefab, Vector3 modelBasePos, Vector3 aimOrigin)
        {
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();

            Transform modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);
            modelBase.localPosition = modelBasePos;
            modelBase.localRotation = Quaternion.identity;

            Transform cameraPivot = new GameObject("CameraPivot").transform;
            cameraPivot.SetParent(bodyPrefab.transform, false);
            cameraPivot.localPosition = new Vector3(0f, 0f, 0f);

            Transform aimTransform = new GameObject("AimOrigin").transform;
            aimTransform.SetParent(bodyPrefab.transform, false);
            aimTransform.localPosition = aimOrigin;
            // The body aims from this transform, which sits at Commando's original AimOrigin
            // offset.
            body.aimOriginTransform = aimTransform;

            GameObject model = new GameObject("mdlUltron");
            model.transform.SetParent(modelBase, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;

            ChildLocator locator = model.AddComponent<ChildLocator>();
            // Starts empty and is replaced once the hurtbox object exists further down.
            locator.transformPairs = Array.Empty<ChildLocator.NameTransformPair>();

            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            characterModel.temporaryOverlays = new System.Collections.Generic.List<TemporaryOverlayInstance>();
            characterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            characterModel.itemDisplayRuleSet = UltronItemDisplays.RuleSet;

            ModelSkinController skinController = model.AddComponent<ModelSkinController>();
            skinController.skins = Array.Empty<SkinDef>();

            model.AddComponent<UltronAnimDriver>();
            // IsLobbyDisplay is false for the in-game model; BuildDisplayPrefab sets it to true on
            // the lobby copy.
            model.AddComponent<UltronModelController>().IsLobbyDisplay = false;

            GameObject hurtBoxObject = new GameObject("MainHurtBox");
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.transform.SetParent(model.transform, false);
            // With its centre 1.55 up, a height of 3.1 and direction 1 (the Y axis), the capsule
            // spans from 0 to 3.1 above the model origin.
            hurtBoxObject.transform.localPosition = new Vector3(0f, 1.55f, 0f);

            CapsuleCollider capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.75f;
            capsule.height = 3.1f;
            capsule.direction = 1;

            // There is a single hurtbox. It is the group's main hurtbox, its only bullseye
            // (bullseyeCount 1) and entry 0 of hurtBoxes, and indexInGroup must keep matching its
            // position in that array.
            HurtBoxGroup hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.isBullseye = true;
            hurtBox.isSniperTarget = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            // Links the hurtbox to the cloned HealthComponent, so damage dealt to this collider
            // reaches the body's health.
            hurtBox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = hurtBoxGroup;
            hurtBox.indexInGroup = 0;
            hurtBoxGroup.mainHurtBox = hurtBox;
            hurtBoxGroup.bullseyeCount = 1;
            hurtBoxGroup.hurtBoxes = new[] { hurtBox };

            bodyPrefab.GetComponent<HealthComponent>().body = body;
            // Lets lookups through the ChildLocator resolve the name "MainHurtbox" to the hurtbox
            // object.
            locator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "MainHurtbox", transform = hurtBoxObject.transform }
            };

            // ConfigureSkins reads modelTransform back from this component to find the skin root.
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;
            modelLocator.dontDetatchFromParent = false;
            modelLocator.normalizeToFloor = false;

            // The body turns by rotating ModelBase directly, with no animator or root-motion
            // input, at a turnSpeed of 720.
            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                direction.targetTransform = modelBase;
                direction.overrideAnimatorForwardTransform = null;
                direction.rootMotionAccumulator = null;
                direction.modelAnimator = null;
                direction.driveFromRootRotation = false;
                direction.turnSpeed = 720f;
            }

            CameraTargetParams cameraParams = bodyPrefab.GetComponent<CameraTargetParams>();
            if (cameraParams)
            {
                cameraParams.cameraPivotTransform = cameraPivot;

                CharacterCameraParams paramsAsset = ScriptableObject.CreateInstance<CharacterCameraParams>();
                paramsAsset.name = "ccpUltron";
                paramsAsset.version = 1;
                paramsAsset.pivotVerticalOffset = 1.85f;
                // The same offset (1.85, 0.35, -7.2) is written to both the asset's standard
                // position and the data's ideal position: right of, slightly above and 7.2 units
                // behind the pivot.
                paramsAsset.standardLocalCameraPos = new Vector3(1.85f, 0.35f, -7.2f);

                // Starts from the existing asset's data when the clone has one, or from
                // CharacterCameraParamsData.basic otherwise. Only the pivot offset and ideal
                // camera position are changed; every other field keeps that source's values.
                CharacterCameraParamsData data = cameraParams.cameraParams ? cameraParams.cameraParams.data : CharacterCameraParamsData.basic;

                data.pivotVerticalOffset = 1.85f;
                data.idealLocalCameraPos = new Vector3(1.85f, 0.35f, -7.2f);
                paramsAsset.data = data;
                cameraParams.cameraParams = paramsAsset;
            }

            return model;
        }

        /// <summary>
        /// Creates one SkinDef per entry in UltronAssets' skin list, all rooted at the body's
        /// mdlUltron, stores them in Skins and attaches each to the body through R2API. It needs
        /// RebuildModelHierarchy to have set ModelLocator.modelTransform. With a skin count of
        /// zero, Skins becomes an empty array and nothing is attached.
        /// </summary>
        private static void ConfigureSkins()
        {
            GameObject rootObject = BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            System.Collections.Generic.List<SkinDef> list = new System.Collections.Generic.List<SkinDef>(UltronAssets.SkinCount);
            for (int i = 0; i < UltronAssets.SkinCount; i++)
            {
                UltronSkin skin = UltronAssets.SkinAt(i);
                // Each SkinDef is named "skinUltron_" plus the skin's Id, so Ids must differ to
                // give distinct names.
                list.Add(BuildSkinDef("skinUltron_" + skin.Id, skin.NameToken, UltronAssets.LoadSkinIcon(skin), rootObject));
            }

            Skins = list.ToArray();

            foreach (SkinDef skinDef in Skins)
            {
                R2API.Skins.AddSkinToCharacter(BodyPrefab, skinDef);
            }
        }

        /// <summary>
        /// Every override array is empty, so the skin carries only its name, token, icon and root
        /// object and changes no renderers, meshes, objects, projectile ghosts or minion skins.
        /// </summary>
        private static SkinDef BuildSkinDef(string name, string nameToken, Sprite icon, GameObject rootObject)
        {
            SkinDefParamsInfo paramsInfo = new SkinDefParamsInfo
            {
                Name = name,
                NameToken = nameToken,
                Icon = icon,
                RootObject = rootObject,
                BaseSkins = Array.Empty<SkinDef>(),
                RendererInfos = Array.Empty<CharacterModel.RendererInfo>(),
                GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
                MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(),
                ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
            };

            return R2API.Skins.CreateNewSkinDef(paramsInfo);
        }

        /// <summary>
        /// Assembles the lobby display on a temporary scene object, clones it into a non-networked
        /// prefab (false) and destroys the temporary original, leaving only the prefab. Unlike the
        /// body model it has no CharacterBody, hurtbox or item display rules. Its skins array stays
        /// empty until Build copies in the body's.
        /// </summary>
        private static GameObject BuildDisplayPrefab()
        {
            GameObject display = new GameObject("UltronDisplay");
            display.AddComponent<ChildLocator>().transformPairs = Array.Empty<ChildLocator.NameTransformPair>();
            CharacterModel characterModel = display.AddComponent<CharacterModel>();
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            characterModel.temporaryOverlays = new System.Collections.Generic.List<TemporaryOverlayInstance>();
            characterModel.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            display.AddComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
            display.AddComponent<UltronAnimDriver>();
            display.AddComponent<UltronModelController>().IsLobbyDisplay = true;
            display.AddComponent<UltronLobbyAudioTrigger>();
            GameObject prefab = PrefabAPI.InstantiateClone(display, "UltronDisplay", false);
            UnityEngine.Object.Destroy(display);
            return prefab;
        }
    }

    /// <summary>
    /// Plays select.wav each time the component is enabled while the active scene is named "lobby",
    /// compared without regard to case. In any other scene it stays silent.
    /// </summary>
    public sealed class UltronLobbyAudioTrigger : MonoBehaviour
    {
        private void OnEnable()
        {
            if (string.Equals(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, "lobby", StringComparison.OrdinalIgnoreCase))
            {
                Audio.UltronAudio.Play("select.wav", 0.9f);
            }
        }
    }
}
