// Tests of jobs 1 to 6 (load, game loaded, character select, skins, the body in a run, passive) through the host's part, and the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using R2API;
using RoR2;
using UltronSurvivor.Data;
using UltronSurvivor.Model;
using UltronSurvivor.States;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace UltronSurvivor.Tests
{
    /// <summary>
    /// Shares the single Host with SkillTests, so the plug-in's registration and Host.Log carry
    /// over from test to test.
    /// </summary>
    [Collection("Host")]
    public class JobTests
    {
        readonly Host _host;

        public JobTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void Load_RegistersTheBodySurvivorSkillsAndSkins()
        {
            // Log lines carry the level padded to seven characters plus the source name in
            // brackets, as in "[Info   :UltronSurvivor]".
            Assert.Contains("[Info   :UltronSurvivor] UltronSurvivor Awake complete.", Host.Log);
            GameObject body = _host.Survivor.bodyPrefab;
            Assert.Equal("UltronBody", body.name);
            Assert.Equal("Ultron", _host.Survivor.name);
            Assert.True(body.GetComponent<UltronController>());
            SkillLocator skills = body.GetComponent<SkillLocator>();
            Assert.Same(UltronSkills.PrimarySkillDef, skills.primary.skillDef);
            Assert.Same(UltronSkills.SecondarySkillDef, skills.secondary.skillDef);
            Assert.Same(UltronSkills.UtilitySkillDef, skills.utility.skillDef);
            Assert.Same(UltronSkills.SpecialSkillDef, skills.special.skillDef);
            Transform commandoAim = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").transform.Find("AimOrigin");
            // The body's aim origin must sit where Commando's "AimOrigin" child sits, in local
            // terms.
            Assert.Equal(commandoAim.localPosition, body.GetComponent<CharacterBody>().aimOriginTransform.localPosition);
            Assert.Equal(14, Host.Model(body).GetComponent<ModelSkinController>().skins.Length);
        }

        /// <summary>
        /// A collectible load context that resolves each dependency from the given folder when a
        /// dll of that name is there; returning null hands the name back to the default context.
        /// </summary>
        sealed class PluginFolder : AssemblyLoadContext
        {
            readonly string _dir;

            public PluginFolder(string dir) : base(true)
            {
                _dir = dir;
            }

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(_dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void Load_FromAFolderWithoutAssets_LogsAwakeFailedAndThrowsNothing()
        {
            // A second process of its own: the plug-in and the host stand-in loaded afresh from a bare folder.
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Only these two dlls are copied, with no assets folder beside them, so the plug-in
            // starts without its assets.
            foreach (string file in new[] { "UltronSurvivor.dll", "Stubs.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            var context = new PluginFolder(dir);
            // Loading the stubs into this context gives fresh copies of their types and statics,
            // so this logger event and this GameObject are separate from those the Host fixture
            // uses.
            Assembly stubs = context.LoadFromAssemblyPath(Path.Combine(dir, "Stubs.dll"));
            Type plugin = context.LoadFromAssemblyPath(Path.Combine(dir, "UltronSurvivor.dll")).GetType("UltronSurvivor.UltronPlugin");
            var lines = new List<string>();
            // LineWritten is static, so the handler is added with a null target.
            stubs.GetType("BepInEx.Logging.ManualLogSource").GetEvent("LineWritten").AddEventHandler(null, (Action<string>)lines.Add);
            object loader = Activator.CreateInstance(stubs.GetType("UnityEngine.GameObject"), "BepInEx_Manager");
            // AddComponent<T> is called through reflection with the plug-in type from this
            // context, starting the plug-in as the loader does in Host.
            loader.GetType().GetMethod("AddComponent").MakeGenericMethod(plugin).Invoke(loader, null);
            // Awake must report its failure in the log and never reach the completion line, while
            // no exception escapes AddComponent.
            Assert.Contains(lines, l => l.StartsWith("[Error  :UltronSurvivor] Awake failed: "));
            Assert.DoesNotContain(lines, l => l.Contains("Awake complete"));
        }

        [Fact]
        public void GameLoaded_ResolvesEveryTokenAndFindsTheCatalogEntries()
        {
            // 31 tokens are checked once the game has loaded, and the catalog check finds the
            // survivor and the body both at index 0.
            Assert.Contains("[Info   :UltronSurvivor] [UltronVerify] Token verification: 31/31 resolved.", Host.Log);
            Assert.Contains("[Info   :UltronSurvivor] [UltronVerify] Catalog check: SurvivorIndex=0 BodyIndex=0", Host.Log);
        }

        [Fact]
        public void TokenVerification_ReportsATokenWithoutText()
        {
            // Empty text for ULTRON_LORE makes that one token count as unresolved.
            LanguageAPI.Add("ULTRON_LORE", "");
            try
            {
                UltronContent.SelfVerifyTokens();
            }
            finally
            {
                // Re-registering in finally restores ULTRON_LORE's text for later tests even if
                // verification throws.
                UltronContent.RegisterTokens();
            }
            // The last two log lines are read after RegisterTokens has run, so these asserts hold
            // only while re-registering writes nothing to the log; 30/31 is the full 31 less the
            // emptied token.
            Assert.Equal("[Warning:UltronSurvivor] [UltronVerify] Unresolved token: ULTRON_LORE", Host.Log[Host.Log.Count - 2]);
            Assert.Equal("[Info   :UltronSurvivor] [UltronVerify] Token verification: 30/31 resolved.", Host.Log[Host.Log.Count - 1]);
        }

        [Fact]
        public void CharacterSelect_BuildsTheLobbyRigAndPlaysChoiceThenIdle()
        {
            SceneManager.LoadScene("lobby");
            GameObject display = UnityEngine.Object.Instantiate(_host.Survivor.displayPrefab);
            display.GetComponent<ModelSkinController>().ApplySkin(0);
            Host.Run(0.5f);
            UltronModelController ctrl = display.GetComponent<UltronModelController>();
            // In the lobby the rig root is scaled to 1.25.
            Assert.Equal(1.25f, ctrl.Rig.Root.transform.localScale.x, 4);
            // At 0.5 s the choice clip is still playing; by 1.75 s it has given way to the idle
            // clip.
            Assert.Equal("Lobby_Stand_Choice", ctrl.Driver.CurrentClipName);
            Quaternion sway = ctrl.Rig.DroneTransform.localRotation;
            Host.Run(1.25f);
            Assert.Equal("Lobby_Stand_Idle", ctrl.Driver.CurrentClipName);
            // The drone's local rotation keeps changing while the lobby idles, by more than 0.1
            // degree over these 1.25 s.
            Assert.True(Quaternion.Angle(sway, ctrl.Rig.DroneTransform.localRotation) > 0.1f);
        }

        [Fact]
        public void Skins_RebuildTheRigAndGiveEachSubmeshItsSkinMaterial_PastTheEndClamps()
        {
            GameObject body = _host.SpawnUltron(9);
            UltronModelController ctrl = Host.ModelCtrl(body);
            UltronSkin skin = UltronSkinTable.All[9];
            // Skin index 9 has id 1028500, which also names its materials.
            Assert.Equal("1028500", ctrl.Rig.SkinId);
            Assert.Equal(skin.Diffuse.Length, ctrl.Rig.SubmeshRenderers.Length);
            for (int i = 0; i < skin.Diffuse.Length; i++)
                Assert.Equal("M_1028500_" + i + (skin.Diffuse[i] == "" ? "_solid" : ""), ctrl.Rig.SubmeshRenderers[i].sharedMaterial.name);
            CharacterModel model = Host.Model(body).GetComponent<CharacterModel>();
            // CharacterModel gets one renderer info per submesh plus one for the drone, which
            // comes last.
            Assert.Equal(skin.Diffuse.Length + 1, model.baseRendererInfos.Length);
            Assert.Same(ctrl.Rig.DroneRenderer, model.baseRendererInfos.Last().renderer);
            Assert.Equal("X-Tron", Language.GetString(UltronBody.Skins[9].nameToken));
            Assert.Equal("item_skin_1028500", UltronBody.Skins[9].icon.name);

            // An index past the end, 99 here, clamps to the last skin, and the rig is rebuilt
            // within the next frame; SkinAt clamps a negative index too, here to the skin with id
            // 1028001.
            Host.Model(body).GetComponent<ModelSkinController>().ApplySkin(99);
            Host.Run(1f / 60f);
            Assert.Equal(UltronSkinTable.All.Length - 1, ctrl.CurrentSkinIndex);
            Assert.Equal("1028800", ctrl.Rig.SkinId);
            Assert.Equal("1028001", UltronAssets.SkinAt(-3).Id);
        }

        [Fact]
        public void BodyInARun_BuildsRigDroneCapeAnchorsAndItemDisplays()
        {
            // Only log lines written from here on are searched, so a drone aim line from an
            // earlier test can't satisfy the last assert.
            int logged = Host.Log.Count;
            SceneManager.LoadScene("stage");
            GameObject body = UnityEngine.Object.Instantiate(_host.Survivor.bodyPrefab);
            // The item is given before any frame runs, and its display must exist after the first
            // 0.1 s.
            body.GetComponent<Inventory>().GiveItem("HeadItem");
            Host.Run(0.1f);
            UltronModelController ctrl = Host.ModelCtrl(body);
            // After 0.1 s the rig has 17 bones, a drone transform and a cape with two links.
            Assert.Equal(17, ctrl.Rig.Bones.Length);
            Assert.True(ctrl.Rig.DroneTransform);
            Assert.Equal(2, Host.Model(body).GetComponent<UltronCape>().LinkCount);
            ChildLocator locator = Host.Model(body).GetComponent<ChildLocator>();
            foreach (string anchor in new[] { "Base", "Chest", "Head", "MuzzleLeft", "MuzzleRight", "Drone", "Pelvis", "HandL", "HandR", "MainHurtbox" })
                Assert.True(locator.FindChild(anchor), anchor);
            GameObject display = Assert.Single(Host.Model(body).GetComponent<CharacterModel>().itemDisplays);
            Assert.Equal("Display_HeadItem", display.name);
            // The display hangs under an anchor whose parent is the pack's "head" bone.
            Assert.Equal("head", display.transform.parent.parent.name);
            Assert.Equal("Idle_C", ctrl.Driver.CurrentClipName);
            // The drone's forward axis is logged against the aim; a dot of 1.000 means the two
            // line up.
            Assert.Contains(Host.Log.Skip(logged), l => l.Contains("Drone aim forward dot=1.000 body=UltronBody scene=stage"));
        }

        [Fact]
        public void ItemAnchors_AreScaledByTheHeadHeightRatioAndRebasedOnUltronsBones()
        {
            ChildLocator locator = Host.Model(_host.SpawnUltron()).GetComponent<ChildLocator>();
            // Ultron's head at 1.8 in the pack times the rig scale 1.5, over Commando's 1.6, trimmed by 0.75.
            Assert.Equal(1.8f * 1.5f / 1.6f * 0.75f, locator.FindChild("HandR").lossyScale.x, 3);
            // The expected scale works out to 2.7 / 1.6 × 0.75 = 1.265625; the anchors checked
            // here sit under Ultron's own bones.
            Assert.Equal("hand_r", locator.FindChild("MuzzleRight").parent.name);
            Assert.Equal("pelvis", locator.FindChild("Pelvis").parent.name);
            Assert.Equal("spine_04", locator.FindChild("Chest").parent.name);
        }

        [Fact]
        public void Locomotion_PicksClipsFromTheInputThroughTheMotor()
        {
            GameObject body = _host.SpawnUltron();
            CharacterMotor motor = body.GetComponent<CharacterMotor>();
            InputBankTest input = body.GetComponent<InputBankTest>();
            UltronAnimDriver driver = Host.ModelCtrl(body).Driver;
            Host.Run(0.2f);
            Assert.Equal("Idle_C", driver.CurrentClipName);
            // The clip follows the move direction measured against the aim: aiming along +X and
            // moving +X counts as forward, while moving (-0.7, 0, 0.7) with that aim points back
            // and to the left, giving Fly_BL_C.
            foreach (var (aim, move, clip) in new[] { (Vector3.forward, Vector3.forward, "Fly_F_C"), (Vector3.forward, Vector3.right, "Fly_R_C"), (Vector3.right, Vector3.right, "Fly_F_C"), (Vector3.right, new Vector3(-0.7f, 0f, 0.7f), "Fly_BL_C") })
            {
                input.aimDirection = aim;
                input.moveVector = move;
                Host.Run(0.2f);
                Assert.Equal(clip, driver.CurrentClipName);
            }
            input.moveVector = Vector3.zero;
            // Holding jump starts the jump clip within 0.05 s; 0.6 s later the body hovers,
            // letting go shows the falling clip, and the landing clip follows once the motor is
            // grounded.
            input.jump.down = true;
            Host.Run(0.05f);
            Assert.Equal("Jump_Start_C", driver.CurrentClipName);
            Host.Run(0.6f);
            Assert.Equal("HoverIdle", driver.CurrentClipName);
            input.jump.down = false;
            Host.Run(0.1f);
            Assert.Equal("Jump_Falling_C", driver.CurrentClipName);
            while (!motor.isGrounded) Host.Run(1f / 60f);
            Assert.Equal("Jump_Land_C", driver.CurrentClipName);
            // 1000 damage is far above the 160 maximum health seen in the passive tests, so the
            // death clip follows.
            body.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = 1000f });
            Host.Run(0.05f);
            Assert.Equal("Dead_F", driver.CurrentClipName);
        }

        /// <summary>
        /// Builds a two-bone rig in a fresh scene with two one-second clips on bone "b": Spin turns
        /// it from identity to 90 degrees about Y, Still holds identity. Type 1 channels take four
        /// values, a quaternion, per key.
        /// </summary>
        static UltronAnimDriver Driver(out Transform bone)
        {
            SceneManager.LoadScene("anim");
            bone = new GameObject("b").transform;
            var rig = new UltronRigInstance { Bones = new[] { new GameObject("root").transform, bone } };
            var pack = new UltronModelPack
            {
                BoneNames = new[] { "root", "b" },
                RestPos = new Vector3[2],
                RestRot = new[] { Quaternion.identity, Quaternion.identity },
                RestScale = new[] { Vector3.one, Vector3.one }
            };
            var clips = new UltronClipSet();
            foreach (var (name, end) in new[] { ("Spin", Quaternion.AngleAxis(90f, Vector3.up)), ("Still", Quaternion.identity) })
            {
                var channel = new UltronChannel { Bone = "b", Type = 1, Times = new[] { 0f, 1f }, Values = new[] { 0f, 0f, 0f, 1f, end.x, end.y, end.z, end.w } };
                clips.Clips[name] = new UltronClip { Name = name, Duration = 1f, Channels = { channel } };
            }
            UltronAnimDriver driver = new GameObject("driver").AddComponent<UltronAnimDriver>();
            driver.Setup(rig, pack, clips);
            return driver;
        }

        [Fact]
        public void AnimDriver_WrapsLoopsAndHoldsTheLastFrameOfOneShots()
        {
            UltronAnimDriver driver = Driver(out Transform bone);
            // A looping Spin run for 1.25 s wraps to 0.25 s into the clip, a quarter of the 90
            // degree turn: 22.5 degrees.
            driver.Play("Spin", true, 1f, 0f);
            Host.Run(1.25f);
            Assert.Equal(22.5f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 0);
            // Played once, the clip stops at its last key after 1 s and holds 90 degrees, and by
            // 1.5 s no one-shot is reported as playing.
            driver.Play("Spin", false, 1f, 0f);
            Host.Run(1.5f);
            Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 1);
            Assert.False(driver.IsOneShotPlaying);
        }

        [Fact]
        public void AnimDriver_CrossfadesFromTheFrozenPreviousPose()
        {
            UltronAnimDriver driver = Driver(out Transform bone);
            driver.Play("Spin", true, 1f, 0f);
            Host.Run(0.5f);
            // The switch comes 0.5 s into Spin, at 45 degrees, with the last argument giving a 0.5
            // s fade.
            driver.Play("Still", true, 1f, 0.5f);
            Host.Run(0.25f);
            // Halfway through the fade the bone is at 22.5, half of the frozen 45; had Spin kept
            // running it would be at 67.5 and the blend at 33.75.
            Assert.Equal(22.5f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 0);
            Host.Run(0.3f);
            // After 0.55 s the fade is done and Still's identity remains.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 1);
        }

        [Fact]
        public void Passive_RepairsWhileHurtAndSetsTheShoulderCamera()
        {
            GameObject body = _host.SpawnUltron();
            HealthComponent health = body.GetComponent<HealthComponent>();
            // 50 damage leaves 110 of 160 health.
            health.TakeDamage(new DamageInfo { damage = 50f });
            Host.Run(3.9f);
            // Nothing is repaired 3.9 s after the hit; by 4.05 s one repair has given a barrier of
            // 5% of 160 = 8 and healed 4% = 6.4, to 116.4.
            Assert.Equal(0f, health.barrier);
            Host.Run(0.15f);
            Assert.Equal(160f * 0.05f, health.barrier, 3);
            Assert.Equal(110f + 160f * 0.04f, health.health, 3);
            Assert.NotEqual(0.684f, Host.ModelCtrl(body).Rig.DroneTransform.localScale.x, 3);
            CharacterCameraParamsData camera = body.GetComponent<CameraTargetParams>().currentCameraParamsData;
            Assert.Equal(1.85f, camera.pivotVerticalOffset);
            Assert.Equal((1.85f, 0.35f, -7.2f), (camera.idealLocalCameraPos.x, camera.idealLocalCameraPos.y, camera.idealLocalCameraPos.z));
        }

        [Fact]
        public void Repair_SkipsFullHealthOutOfCombat_AndHealsOnlyWhenHurt()
        {
            GameObject body = _host.SpawnUltron();
            HealthComponent health = body.GetComponent<HealthComponent>();
            // At full health and out of combat, 4.1 s pass with no barrier given.
            Host.Run(4.1f);
            Assert.Equal(0f, health.barrier);
            GameObject enemy = Host.SpawnCommando(TeamIndex.Monster, new Vector3(0f, 0f, 5f));
            // Ultron is the attacker of a hit on the enemy, which puts it in combat; within 5 s
            // the barrier of 8 arrives, while health, already full, stays at 160.
            enemy.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = 1f, attacker = body });
            Host.Run(5f);
            Assert.Equal(160f * 0.05f, health.barrier, 3);
            Assert.Equal(160f, health.health);
        }

        [Fact]
        public void Glide_PullsAFallToZeroButLeavesAClimbAbove2_5()
        {
            GameObject body = _host.SpawnUltron();
            CharacterMotor motor = body.GetComponent<CharacterMotor>();
            body.GetComponent<InputBankTest>().jump.down = true;
            body.transform.position = new Vector3(0f, 20f, 0f);
            // Falling at 10 per second with jump held, the glide brings vertical speed to 0 within
            // 0.5 s.
            motor.velocity = new Vector3(0f, -10f, 0f);
            Host.Run(0.5f);
            Assert.Equal(0f, motor.velocity.y, 3);
            // One fixed step: gravity takes 0.6, the glide moves a slow climb 1.1 toward zero.
            motor.velocity = new Vector3(0f, 4f, 0f);
            Time.RunFrame(0.02f);
            // 4 is above 2.5, so only gravity acts: 4 - 0.6 = 3.4.
            Assert.Equal(3.4f, motor.velocity.y, 3);
            motor.velocity = new Vector3(0f, 2f, 0f);
            Time.RunFrame(0.02f);
            // 2 is not above 2.5, so the glide also pulls: 2 - 0.6 - 1.1 = 0.3.
            Assert.Equal(0.3f, motor.velocity.y, 3);
        }
    }
}
