// The host's part: loads the plug-in as the loader does, then finishes the game's load, shows the lobby,
// spawns the body and an enemy in a stage and presses the skills named on the command line.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using RoR2;
using UltronSurvivor.Model;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // LoadPlugins has to run first, so that whatever the plug-ins set up when their
            // components are added already exists when Play calls FinishLoading and looks the
            // survivor up.
            LoadPlugins();
            Play(args);
        }

        /// <summary>The loader: every DLL in its plug-in folders, each [BepInPlugin] class started on its object.</summary>
        static void LoadPlugins()
        {
            // When the default context cannot find an assembly, it gets one that is already loaded
            // with the same simple name, whatever its version; a name that nothing matches gives
            // null, and the load still fails.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            // All plug-in components go on this one object, and DontDestroyOnLoad keeps it and
            // them through the lobby and stage1 scene loads in Play.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // This also searches subfolders; a missing plugins folder makes GetFiles throw.
            foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugins"), "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly;
                try
                {
                    // A file that is not a .NET assembly throws BadImageFormatException and is
                    // skipped; any other load error leaves LoadPlugins.
                    assembly = Assembly.LoadFrom(dll);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                // The plug-in type is known only at run time, so AddComponent<T> is closed over it
                // by reflection; adding the component constructs the plug-in on the manager
                // object.
                foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                    typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(manager, null);
            }
        }

        /// <summary>
        /// Keeping Play out of Main means its references to the plug-in's types
        /// (UltronModelController, UltronController) are bound only when Play is compiled, which is
        /// after LoadPlugins has added the Resolving handler and loaded the plug-in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Play(string[] args)
        {
            // The skin index comes from the first argument, and a missing or non-numeric one gives
            // 0; for example, arguments "2 primary" give skin 2.
            int skin = args.Length > 0 && int.TryParse(args[0], out int s) ? s : 0;

            // The game: finishes loading, then the character select screen.
            RoR2Application.FinishLoading();
            // FindSurvivorIndex gives -1 when no survivor is cached as Ultron, GetSurvivorDef then
            // gives null, and the lines below throw.
            SurvivorDef survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Ultron"));
            SceneManager.LoadScene("lobby");
            GameObject display = UnityEngine.Object.Instantiate(survivor.displayPrefab);
            display.GetComponentInChildren<ModelSkinController>().ApplySkin(skin);
            // 2 s at 1/60 s a frame is about 120 frames, so the display's animation has run before
            // its clip name is read.
            Run(2f);
            Console.WriteLine($"Lobby: skin {skin}, clip {display.GetComponent<UltronModelController>().Driver.CurrentClipName}");

            // A stage: the body at the origin and one enemy 10 m ahead along the aim.
            SceneManager.LoadScene("stage1");
            GameObject bodyObject = UnityEngine.Object.Instantiate(survivor.bodyPrefab);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            body.skinIndex = (uint)skin;
            bodyObject.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().ApplySkin(skin);
            GameObject enemyObject = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"));
            // The Commando prefab comes on the Player team; the attacks only hit bodies of a team
            // other than the attacker's.
            enemyObject.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            // Ten metres along +z, which is also InputBankTest's default aim direction.
            enemyObject.transform.position = new Vector3(0f, 0f, 10f);
            // About 30 frames let the new bodies settle before any skill is pressed.
            Run(0.5f);

            SkillLocator skills = bodyObject.GetComponent<SkillLocator>();
            // Every argument after the skin names a slot, pressed in order: "0 primary special"
            // fires primary, then special.
            foreach (string slot in args.Skip(1))
            {
                // Slot names are matched case-sensitively, and anything else gives null.
                GenericSkill skill = slot == "primary" ? skills.primary : slot == "secondary" ? skills.secondary
                    : slot == "utility" ? skills.utility : slot == "special" ? skills.special : null;
                if (skill == null)
                {
                    Console.WriteLine($"Unknown skill slot '{slot}', skipped.");
                    continue;
                }
                // The player aims at the enemy before each press.
                body.inputBank.aimDirection = (enemyObject.GetComponent<CharacterBody>().corePosition - body.inputBank.aimOrigin).normalized;
                skill.ExecuteIfReady();
                // About 240 frames let the skill's states, damage and timed buffs play out before
                // the readout.
                Run(4f);
                HealthComponent health = body.healthComponent;
                Console.WriteLine($"After {slot}: enemy health {enemyObject.GetComponent<HealthComponent>().health:0.0}; " +
                    $"Ultron health {health.health:0.0}, barrier {health.barrier:0.0}, armor {body.armor:0}, move speed {body.moveSpeed:0.00}, " +
                    $"buffs [{string.Join(", ", body.activeBuffs.Select(b => b.name))}], clip {body.GetComponent<UltronSurvivor.States.UltronController>().ModelCtrl.Driver.CurrentClipName}");
            }
        }

        static void Run(float seconds)
        {
            // Steps are a fixed 1/60 s; t adds up in float, so the count can land one frame over
            // seconds × 60.
            for (float t = 0f; t < seconds; t += 1f / 60f)
                Time.RunFrame(1f / 60f);
        }
    }
}
