// Tests of the data loaders (GMD1 model packs, GAN1 clips) on small packs written here, and of the drone's aim rotation.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UltronSurvivor.Data;
using UltronSurvivor.Model;
using UnityEngine;
using Xunit;

namespace UltronSurvivor.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Writes a payload with the given writer, cuts the raw bytes to truncateTo when it is 0 or
        /// more, then gzips them into a new temporary file and returns its path. The cut comes
        /// before compression, so the gzip stream stays whole and the loader meets a short payload
        /// rather than a broken archive.
        /// </summary>
        static string WriteGz(Action<BinaryWriter> write, int truncateTo = -1)
        {
            var raw = new MemoryStream();
            // The writer is disposed before ToArray so everything it buffered is in raw; leaveOpen
            // keeps raw from being closed along with it.
            using (var w = new BinaryWriter(raw, Encoding.UTF8, true)) write(w);
            byte[] bytes = raw.ToArray();
            if (truncateTo >= 0) Array.Resize(ref bytes, truncateTo);
            string path = Path.GetTempFileName();
            using (var gz = new GZipStream(File.Create(path), CompressionMode.Compress)) gz.Write(bytes, 0, bytes.Length);
            return path;
        }

        /// <summary>
        /// A string is written as a ushort byte count followed by its UTF-8 bytes, not with
        /// BinaryWriter's own 7-bit length prefix; the tests expect the loaders to read names in
        /// this form.
        /// </summary>
        static void Str(BinaryWriter w, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        static void Floats(BinaryWriter w, params float[] values)
        {
            foreach (float v in values) w.Write(v);
        }

        /// <summary>Two bones and one triangle weighted to bone 1.</summary>
        static void Pack(BinaryWriter w, string magic = "GMD1")
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            // Bone count, then per bone a name, a parent index (-1 for the root) and ten floats:
            // position xyz, rotation xyzw and scale xyz, as the asserts on RestPos[1].y = 1.8 and
            // RestRot[1].w = 0.995 show.
            w.Write(2);
            Str(w, "root");
            w.Write(-1);
            Floats(w, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1);
            Str(w, "head");
            w.Write(0);
            Floats(w, 0, 1.8f, 0, 0, 0.1f, 0, 0.995f, 1, 1, 1);
            // One 4x4 bindpose per bone whose i-th float is b*100 + i, so bone 1 holds 100 to 115
            // and every value shows where it was written.
            for (int b = 0; b < 2; b++)
                for (int i = 0; i < 16; i++) w.Write(b * 100f + i);
            w.Write(1);
            Str(w, "sm_0");
            // Two counts of 3, matching the three vertices and the three triangle indices written
            // below.
            w.Write(3);
            w.Write(3);
            // Three vertex positions, three (0,0,1) vectors, then three UV pairs; vertex 1 is
            // (1,0,0) and UV 2 is (0,1).
            Floats(w, 0, 0, 0, 1, 0, 0, 0, 1, 0);
            Floats(w, 0, 0, 1, 0, 0, 1, 0, 0, 1);
            Floats(w, 0, 0, 1, 0, 0, 1);
            // Four ushort bone indices per vertex, 1,0,0,0 each time, then four weights 1,0,0,0,
            // so every vertex rides on bone 1 alone.
            for (int i = 0; i < 12; i++) w.Write((ushort)(i % 4 == 0 ? 1 : 0));
            for (int v = 0; v < 3; v++) Floats(w, 1, 0, 0, 0);
            // Triangle indices as uints, in the order 0,2,1 that the test expects back unchanged.
            w.Write(0u);
            w.Write(2u);
            w.Write(1u);
        }

        [Fact]
        public void ModelPack_ReadsBonesColumnMajorBindposesAndSubmeshes()
        {
            UltronModelPack pack = UltronModelPack.Load(WriteGz(w => Pack(w)));
            Assert.Equal(new[] { "root", "head" }, pack.BoneNames);
            Assert.Equal(new[] { -1, 0 }, pack.ParentIndex);
            Assert.Equal(1.8f, pack.RestPos[1].y);
            Assert.Equal(0.995f, pack.RestRot[1].w);
            // Column-major: the second float written fills row 1 of column 0.
            Assert.Equal(101f, pack.Bindposes[1][1, 0]);
            // Float 4 is the first of column 1, so row 0, column 1 holds 104.
            Assert.Equal(104f, pack.Bindposes[1][0, 1]);
            UltronSubmesh sub = Assert.Single(pack.Submeshes);
            Assert.Equal("sm_0", sub.Name);
            Assert.Equal(1f, sub.Vertices[1].x);
            Assert.Equal(1f, sub.UVs[2].y);
            Assert.Equal(1, sub.Weights[2].boneIndex0);
            Assert.Equal(1f, sub.Weights[2].weight0);
            Assert.Equal(new[] { 0, 2, 1 }, sub.Triangles);
        }

        [Fact]
        public void ModelPack_RejectsWrongMagicAndTruncatedFile()
        {
            Assert.Throws<InvalidDataException>(() => UltronModelPack.Load(WriteGz(w => Pack(w, "GMD2"))));
            // 60 raw bytes end the payload inside the second bone: 4 magic + 4 count + 2 + 4 for
            // "root" + 4 parent + 40 for ten floats = 58, then the 2-byte length of "head", so
            // reading that name runs past the end.
            Assert.Throws<EndOfStreamException>(() => UltronModelPack.Load(WriteGz(w => Pack(w), 60)));
        }

        static void Clip(BinaryWriter w, string name, float duration, byte type, float[] values)
        {
            Str(w, name);
            w.Write(duration);
            // One channel on bone "head" with two keys, at 0 and at the duration; the values
            // follow key by key, 4 per key for type 1 and 3 per key for types 0 and 2 in the calls
            // below.
            w.Write(1);
            Str(w, "head");
            w.Write(type);
            w.Write(2);
            Floats(w, 0f, duration);
            Floats(w, values);
        }

        [Fact]
        public void ClipSet_ReadsRotationAndOtherChannelsAndLaterCaseVariantReplaces()
        {
            UltronClipSet set = UltronClipSet.Load(WriteGz(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("GAN1"));
                // Four clips are written but only three are kept: "Idle_C" and "IDLE_C" clash
                // without regard to case, and the later one replaces the first, as its name,
                // duration 2 and last value 2 show when it is looked up as "idle_c".
                w.Write(4);
                Clip(w, "Spin", 1f, 1, new float[] { 0, 0, 0, 1, 0, 0.1f, 0, 0.995f });
                Clip(w, "Move", 0.5f, 0, new float[] { 0, 0, 0, 0, 1, 0 });
                Clip(w, "Idle_C", 1f, 0, new float[] { 0, 0, 0, 0, 0, 0 });
                Clip(w, "IDLE_C", 2f, 2, new float[] { 1, 1, 1, 2, 2, 2 });
            }));
            Assert.Equal(3, set.Clips.Count);
            Assert.Equal(0.995f, set.Clips["Spin"].Channels[0].Values[7]);
            UltronClip idle = set.Clips["idle_c"];
            Assert.Equal("IDLE_C", idle.Name);
            Assert.Equal(2f, idle.Duration);
            Assert.Equal(2f, idle.Channels[0].Values[5]);
            Assert.Equal(6, set.Clips["Move"].Channels[0].Values.Length);
        }

        [Fact]
        public void ShippedAssets_LoadWithEachMeshsSubmeshCountAndEveryPlayedClip()
        {
            string root = Path.Combine(AppContext.BaseDirectory, "assets");
            foreach (UltronSkin skin in UltronSkinTable.All)
            {
                // Each skin's mesh pack must hold one submesh per entry in that skin's Diffuse
                // array.
                UltronModelPack pack = UltronModelPack.Load(Path.Combine(root, "models", "ultron_" + skin.MeshId + ".gmdl.gz"));
                Assert.Equal(skin.Diffuse.Length, pack.Submeshes.Count);
            }
            Assert.Single(UltronModelPack.Load(Path.Combine(root, "models", "ultron_drone.gmdl.gz")).Submeshes);
            UltronClipSet clips = UltronClipSet.Load(Path.Combine(root, "anims", "ultron.ganm.gz"));
            // These names are looked up exactly as listed here, while the "idle_c" lookup in the
            // previous test shows the set also accepts other casing.
            foreach (string name in new[]
            {
                "Idle_C", "Dead_F", "Jump_Start_C", "Jump_Falling_C", "Jump_Land_C", "HoverIdle", "Fly_F_C", "Fly_FR_C",
                "Fly_FL_C", "Fly_B_C", "Fly_BR_C", "Fly_BL_C", "Fly_R_C", "Fly_L_C", "Lobby_Stand_Choice", "Lobby_Stand_Idle",
                "102831_Attack02_Loop", "102831_Attack02_End", "102841_Attack", "102861_Flying_Start", "102861_Flying_F_Loop",
                "102881_Attack_Start", "102881_Attack_Loop", "102881_Attack_End"
            })
                Assert.True(clips.Clips.ContainsKey(name), name);
        }

        [Fact]
        public void AimDrone_PointsForwardAlongTheAimInEveryCase()
        {
            void Check(Vector3 aim, float bank, Vector3 expected)
            {
                Vector3 forward = UltronRig.AimDrone(aim, bank) * Vector3.forward;
                Assert.True((forward - expected).magnitude < 1e-3f, $"{aim} gave {forward.x},{forward.y},{forward.z}");
            }
            // A zero aim has no direction and must leave the drone facing +Z; an almost vertical
            // aim with only 0.01 of forward component, and an aim with a 15 degree bank, must
            // still put the forward axis on the aim.
            Check(Vector3.zero, 0f, Vector3.forward);
            Check(new Vector3(0f, 1f, 0.01f), 0f, new Vector3(0f, 1f, 0.01f).normalized);
            Check(new Vector3(1f, 0.2f, 1f), 15f, new Vector3(1f, 0.2f, 1f).normalized);
            // A bank rolls about the aim axis: the up vector turns away from the unbanked one.
            Vector3 up = UltronRig.AimDrone(Vector3.forward, 30f) * Vector3.up;
            // A 30 degree roll leaves the up vector at cos 30, about 0.866, against world up.
            Assert.True(Mathf.Abs(Vector3.Dot(up, Vector3.up) - Mathf.Cos(30f * Mathf.Deg2Rad)) < 1e-3f);
        }
    }
}
