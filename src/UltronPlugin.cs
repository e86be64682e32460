/*
 * BepInEx entry point. On Awake it records its instance, logger and folder, then runs asset and
 * audio setup, token registration, skill and buff creation, and the body and survivor build, in
 * that order. Later steps use earlier results; for example, Build needs the SkillDefs from
 * UltronSkills.Init. Any exception is logged instead of thrown, and every step after the failing
 * one is skipped. Once the game has loaded, it verifies the tokens and logs the catalog indices of
 * the survivor and the body.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using R2API.Utils;
using R2API;
using UltronSurvivor.Data;
using UltronSurvivor.Audio;
using RoR2;

namespace UltronSurvivor
{
    /// <summary>
    /// These hard dependencies make BepInEx load the listed R2API modules first and refuse to load
    /// this plugin without them. NetworkCompatibility requires every player to run the same version
    /// of the mod.
    /// </summary>
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class UltronPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.example.ultronsurvivor";
        public const string PluginName = "UltronSurvivor";
        public const string PluginVersion = "1.3.1";

        /// <summary>
        /// The other classes log through this property, so Awake assigns it before calling any of
        /// them.
        /// </summary>
        public static ManualLogSource Log { get; private set; }
        public static UltronPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The folder containing the plugin's DLL, passed to the asset and audio loaders.
            PluginDir = Path.GetDirectoryName(Info.Location);

            Log.LogInfo($"UltronSurvivor {PluginVersion} initializing from {PluginDir}");

            try
            {
                UltronAssets.Init(PluginDir);
                UltronAudio.Init(PluginDir);

                UltronContent.RegisterTokens();
                UltronSkills.Init();
                UltronBody.Build();

                // Subscribed only when every step above succeeds, so a failed setup also skips the
                // post-load check.
                RoR2Application.onLoad += OnGameLoaded;
                Log.LogInfo("UltronSurvivor Awake complete.");
            }
            catch (System.Exception e)
            {
                Log.LogError($"Awake failed: {e}");
            }
        }

        private void OnGameLoaded()
        {
            try
            {
                UltronContent.SelfVerifyTokens();
                // These names match the SurvivorDef name and the clone name set in
                // UltronBody.Build; a failed lookup appears in the log as the enum's not-found
                // value.
                SurvivorIndex index = SurvivorCatalog.FindSurvivorIndex("Ultron");
                BodyIndex bodyIdx = BodyCatalog.FindBodyIndex("UltronBody");
                Log.LogInfo($"[UltronVerify] Catalog check: SurvivorIndex={index} BodyIndex={bodyIdx}");
            }
            catch (System.Exception e)
            {
                Log.LogError($"OnGameLoaded verify failed: {e}");
            }
        }
    }
}
