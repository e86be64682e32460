using System;
using System.Collections.ObjectModel;
using System.IO;
using RoR2;
using UnityEngine;
using UltronSurvivor.Data;

namespace UltronSurvivor.Audio
{
    // Routes sound through the OS (waveOut) instead of Unity's audio engine.
    public static class UltronAudio
    {
        private const float NearDistance = 12f;
        private const float FarDistance = 80f;

        static string _soundsDir;

        /// <summary>
        /// Until this runs, Play does nothing because _soundsDir is empty.
        /// </summary>
        public static void Init(string pluginDir)
        {
            _soundsDir = Path.Combine(UltronAssets.AssetRoot, "sounds");
        }

        // OS audio is not driven by the game's volume sliders, so apply them here
        // (AudioManager.cvVolumeMaster/cvVolumeSfx), plus distance falloff so a sound
        // is only heard near the player.
        public static void Play(string wavName, float volume = 0.85f, Vector3? at = null)
        {
            if (string.IsNullOrEmpty(_soundsDir) || string.IsNullOrEmpty(wavName)) return;
            // For example, volume 0.85 with master at 50 and sfx at 100 gives 0.85 × 0.5 × 1 =
            // 0.425 before distance falloff.
            float gain = volume * GameVolume() * DistanceGain(at);
            if (gain < 0.01f) return; // by the sfx slider, or out of range
            string path = Path.Combine(_soundsDir, wavName);
            if (File.Exists(path)) OsAudio.PlayWav(path, gain);
        }

        // Subtle occasional Ultron vocalizations: with the given chance, plays one
        // of the given files at random.
        public static void PlayRandomVoice(float chance, float volume, Vector3? at, params string[] wavNames)
        {
            if (wavNames == null || wavNames.Length == 0) return;
            if (UnityEngine.Random.value > chance) return;
            float now = Time.unscaledTime;
            // Measured in unscaled time, so pausing and time scale don't shorten the 2-second gap.
            // The timestamp updates even when Play then drops the sound.
            if (now - _lastVoiceTime < 2f) return; // never two vocalizations back to back
            _lastVoiceTime = now;
            Play(wavNames[UnityEngine.Random.Range(0, wavNames.Length)], volume, at);
        }
        /// <summary>
        /// Starts 10 seconds in the past so the first call is not blocked.
        /// </summary>
        static float _lastVoiceTime = -10f;

        // cvVolumeMaster * cvVolumeSfx, each a 0..100 ConVar string; 1 if unreadable.
        static float GameVolume()
        {
            return ReadVolume(AudioManager.cvVolumeMaster) * ReadVolume(AudioManager.cvVolumeSfx);
        }

        static float ReadVolume(ConVar.BaseConVar cv)
        {
            if (cv == null) return 1f;
            try
            {
                float v;
                // Parsed with the invariant culture, so the ConVar string reads the same under any
                // system locale.
                if (float.TryParse(cv.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                    return Mathf.Clamp01(v / 100f);
            }
            catch { }
            return 1f;
        }

        // Full volume inside NearDistance, fading to silence at FarDistance. Uses
        // the nearest local camera. No camera found = no attenuation.
        static float DistanceGain(Vector3? at)
        {
            if (at == null) return 1f;
            ReadOnlyCollection<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
            if (rigs == null || rigs.Count == 0) return 1f;
            float nearest = float.MaxValue;
            for (int i = 0; i < rigs.Count; i++)
            {
                Camera cam = rigs[i] ? rigs[i].sceneCam : null;
                // A destroyed rig or camera tests false and is skipped.
                if (cam) nearest = Mathf.Min(nearest, Vector3.Distance(cam.transform.position, at.Value));
            }
            if (nearest == float.MaxValue) return 1f;
            // For example, at 46 units the gain is 1 − (46 − 12) / 68 = 0.5. At 12 or less it is
            // 1, and at 80 or more it is 0.
            return 1f - Mathf.Clamp01((nearest - NearDistance) / (FarDistance - NearDistance));
        }
    }
}
