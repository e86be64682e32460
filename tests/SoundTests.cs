// Tests of the mod's sound path (UltronAudio, OsAudio) as heard by the stand-in sound device (winmm.dll).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using RoR2;
using UltronSurvivor.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace UltronSurvivor.Tests
{
    /// <summary>
    /// The shared Host collection makes xUnit run these tests one at a time, which matters because
    /// the output path is a process-wide environment variable and the volume sliders are global.
    /// </summary>
    [Collection("Host")]
    public class SoundTests
    {
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Every WAV written by these tests goes here and is deleted again in each test's finally
        /// block, so one failed test does not leave files behind for the next.
        /// </summary>
        static readonly string SoundsDir = Path.Combine(AppContext.BaseDirectory, "assets", "sounds");
        /// <summary>
        /// Eight samples make four stereo frames; the odd and paired values make rounding drift and
        /// swapped or dropped samples show up in exact comparisons.
        /// </summary>
        static readonly short[] Known = { 1000, -1000, 1001, -1001, 20000, -20000, 7, 0 };

        public SoundTests(Host host)
        {
            Host = host;
        }

        Host Host { get; }

        /// <summary>Writes a 16-bit stereo WAV; extra chunks go between "fmt " and "data".</summary>
        static string Wav(string name, short[] samples, Action<BinaryWriter> before = null, int declaredSize = -1)
        {
            var raw = new MemoryStream();
            using (var w = new BinaryWriter(raw, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(0);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((ushort)1);
                w.Write((ushort)2);
                // The byte rate and block align follow from 48000 Hz, 2 channels and 2 bytes per
                // sample: 48000 × 4 = 192000, with 4 bytes per frame.
                w.Write(48000);
                w.Write(192000);
                w.Write((ushort)4);
                w.Write((ushort)16);
                before?.Invoke(w);
                w.Write(Encoding.ASCII.GetBytes("data"));
                // A non-negative declaredSize writes a length that does not match the samples that
                // follow, to test how the loader treats a wrong header.
                w.Write(declaredSize >= 0 ? declaredSize : samples.Length * 2);
                foreach (short s in samples) w.Write(s);
            }
            File.WriteAllBytes(Path.Combine(SoundsDir, name), raw.ToArray());
            return name;
        }

        /// <summary>Runs the action and returns the samples the device received meanwhile.</summary>
        static short[] Heard(Action action)
        {
            string path = Path.Combine(Path.GetTempPath(), "winmm_soundtests.pcm");
            File.Delete(path);
            // The device appends what it plays to this path while the variable is set, so the file
            // is deleted first to keep earlier output out of the result.
            setenv("WINMM_STANDIN_OUT", path, 1);
            try
            {
                action();
            }
            finally
            {
                // Runs in finally so later calls are not captured even when the action throws.
                setenv("WINMM_STANDIN_OUT", "", 1);
            }
            // No output file means nothing reached the device, so an empty array is returned and
            // silence can be asserted with Assert.Empty.
            if (!File.Exists(path)) return new short[0];
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            // Integer division drops a trailing odd byte, so only whole 16-bit samples are copied.
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        static short[] Played(string name, float volume, Vector3? at = null)
        {
            return Heard(() => UltronAudio.Play(name, volume, at));
        }

        static void AssertScaled(short[] source, float gain, short[] heard)
        {
            Assert.Equal(source.Length, heard.Length);
            for (int i = 0; i < source.Length; i++)
                Assert.True(Math.Abs((int)(source[i] * gain) - heard[i]) <= 1, $"sample {i}: {heard[i]} for {source[i]} x {gain}");
        }

        static void Remove(params string[] names)
        {
            foreach (string n in names) File.Delete(Path.Combine(SoundsDir, n));
        }

        [Fact]
        public void Play_ScalesTheSamplesByTheVolumeAndAMissingFilePlaysNothing()
        {
            string wav = Wav("soundtests_known.wav", Known);
            try
            {
                AssertScaled(Known, 0.5f, Played(wav, 0.5f, Vector3.zero));
                Assert.Empty(Played("soundtests_missing.wav", 0.5f));
            }
            finally
            {
                Remove(wav);
            }
        }

        [Fact]
        public void Play_AppliesTheSlidersAndReadsAnUnreadableOneAsFull()
        {
            string wav = Wav("soundtests_sliders.wav", Known);
            try
            {
                // A master of "50" gives half gain; then an unreadable sfx value still leaves 0.5
                // because it counts as 100%, and an unreadable master too brings back the exact
                // source samples.
                AudioManager.cvVolumeMaster.SetString("50");
                AssertScaled(Known, 0.5f, Played(wav, 1f));
                AudioManager.cvVolumeSfx.SetString("abc");
                AssertScaled(Known, 0.5f, Played(wav, 1f));
                AudioManager.cvVolumeMaster.SetString("abc");
                Assert.Equal(Known, Played(wav, 1f));
            }
            finally
            {
                // Restores full volume, because the sliders outlive this test and would scale
                // sounds in other tests.
                AudioManager.cvVolumeMaster.SetString("100");
                AudioManager.cvVolumeSfx.SetString("100");
                Remove(wav);
            }
        }

        static void AddRig(Vector3 cameraAt)
        {
            var cam = new GameObject("cam").AddComponent<Camera>();
            cam.transform.position = cameraAt;
            new GameObject("rig").AddComponent<CameraRigController>().sceneCam = cam;
        }

        [Fact]
        public void Play_FadesWithDistanceFromTheNearestCamera()
        {
            SceneManager.LoadScene("stage");
            string wav = Wav("soundtests_distance.wav", Known);
            try
            {
                // The origin rig is the nearest to every play point, so the rig at -500 shows that
                // only the closest camera sets the fade.
                AddRig(new Vector3(0f, 0f, 0f));
                AddRig(new Vector3(-500f, 0f, 0f));
                Assert.Equal(Known, Played(wav, 1f, new Vector3(10f, 0f, 0f)));
                // A point 46 units from the nearest camera plays at half volume; points 80 and 120
                // units away play nothing, whatever the axis.
                AssertScaled(Known, 0.5f, Played(wav, 1f, new Vector3(46f, 0f, 0f)));
                Assert.Empty(Played(wav, 1f, new Vector3(80f, 0f, 0f)));
                Assert.Empty(Played(wav, 1f, new Vector3(0f, 120f, 0f)));
            }
            finally
            {
                SceneManager.LoadScene("stage");
                Remove(wav);
            }
        }

        [Fact]
        public void LoadClip_SkipsAnOddChunkWithItsPadAndClampsAnOversizedData()
        {
            string odd = Wav("soundtests_oddchunk.wav", Known, w =>
            {
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                w.Write(3);
                // Declared size is 3, so the loader has to skip the size plus one pad byte to land
                // on "data"; without the pad it would read one byte off.
                w.Write(new byte[] { 0x64, 0x61, 0x74, 0x00 }); // three bytes and the pad
            });
            // The header claims 4000 bytes but only 16 follow, so the loader must stop at the end
            // of the file and play just the real samples.
            string big = Wav("soundtests_oversized.wav", Known, declaredSize: 4000);
            try
            {
                Assert.Equal(Known, Played(odd, 1f));
                Assert.Equal(Known, Played(big, 1f));
            }
            finally
            {
                Remove(odd, big);
            }
        }

        [Fact]
        public void PlayWav_ClampsTheGainAt1Point5AndSaturatesAt32767()
        {
            string wav = Wav("soundtests_loud.wav", new short[] { 30000, -30000, 1000, -1000 });
            try
            {
                // A requested volume of 3 is clamped to 1.5, so 1000 becomes 1500, while 30000 ×
                // 1.5 = 45000 saturates to ±32767.
                Assert.Equal(new short[] { 32767, -32767, 1500, -1500 }, Played(wav, 3f));
            }
            finally
            {
                Remove(wav);
            }
        }

        [Fact]
        public void PlayRandomVoice_PlaysOneNameThenKeepsA2SecondGap()
        {
            short[] a = { 111, -111, 222, -222 };
            short[] b = { 333, -333, 444, -444 };
            string wavA = Wav("soundtests_voice_a.wav", a);
            string wavB = Wav("soundtests_voice_b.wav", b);
            try
            {
                // Seeding fixes the random choice, yet the test accepts either clip; the first 2.1
                // s run lets any earlier voice's gap run out.
                UnityEngine.Random.InitState(7);
                Host.Run(2.1f);
                Action voice = () => UltronAudio.PlayRandomVoice(1f, 1f, null, wavA, wavB);
                short[] first = Heard(voice);
                Assert.True(first.SequenceEqual(a) || first.SequenceEqual(b), string.Join(",", first));
                // Right after a voice plays, and again 1.5 s later, nothing plays; after a further
                // 0.6 s, 2.1 s in total, the gap has passed.
                Assert.Empty(Heard(voice));
                Host.Run(1.5f);
                Assert.Empty(Heard(voice));
                Host.Run(0.6f);
                short[] again = Heard(voice);
                Assert.True(again.SequenceEqual(a) || again.SequenceEqual(b), string.Join(",", again));
            }
            finally
            {
                Remove(wavA, wavB);
            }
        }

        [Fact]
        public void LobbyDisplay_PlaysTheSelectSound()
        {
            SceneManager.LoadScene("lobby");
            try
            {
                short[] heard = Heard(() => UnityEngine.Object.Instantiate(Host.Survivor.displayPrefab));
                // The expected sound is 32 zero samples, which is 16 silent stereo frames, heard
                // only because the display prefab was instantiated in the lobby scene.
                Assert.Equal(32, heard.Length);
                Assert.All(heard, s => Assert.Equal(0, s));
            }
            finally
            {
                SceneManager.LoadScene("stage");
            }
        }
    }
}
