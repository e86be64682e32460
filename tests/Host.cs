// Test helper: plays the host's part once per run (the loader starts the plug-in, the game finishes loading), shared by every test.
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UltronSurvivor;
using UltronSurvivor.Model;
using UltronSurvivor.States;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltronSurvivor.Tests
{
    /// <summary>
    /// xUnit builds one Host for the whole "Host" collection and hands it to every test class
    /// marked with it, so the plug-in loads and the game finishes loading only once per run.
    /// </summary>
    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
    }

    public sealed class Host
    {
        /// <summary>
        /// Every log line written since the Host was built; tests read its latest entries, which
        /// holds only while tests run one at a time.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        public Host()
        {
            // Subscribed before the plug-in component is added, so the plug-in's first lines land
            // in Log.
            ManualLogSource.LineWritten += Log.Add;
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<UltronPlugin>();
            RoR2Application.FinishLoading();
            Survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Ultron"));
        }

        public SurvivorDef Survivor { get; }

        public static void Run(float seconds)
        {
            // Advances in 1/60 s frames; the 1e-4 slack keeps float drift from adding a frame, so
            // Run(0.5f) gives 30 frames and Run(1f / 60f) exactly one.
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f)
                Time.RunFrame(1f / 60f);
        }

        /// <summary>A fresh stage with Ultron at the origin in the given skin, after its first frame.</summary>
        public GameObject SpawnUltron(int skin = 0)
        {
            SceneManager.LoadScene("stage");
            GameObject body = Object.Instantiate(Survivor.bodyPrefab);
            // The skin index is set on the body and applied to the model before any frame runs.
            body.GetComponent<CharacterBody>().skinIndex = (uint)skin;
            Model(body).GetComponent<ModelSkinController>().ApplySkin(skin);
            Run(1f / 60f);
            return body;
        }

        public static GameObject SpawnCommando(TeamIndex team, Vector3 at)
        {
            GameObject commando = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"));
            commando.GetComponent<TeamComponent>().teamIndex = team;
            commando.transform.position = at;
            return commando;
        }

        public static Transform Model(GameObject body)
        {
            return body.GetComponent<ModelLocator>().modelTransform;
        }

        public static UltronModelController ModelCtrl(GameObject body)
        {
            return body.GetComponent<UltronController>().ModelCtrl;
        }
    }
}
