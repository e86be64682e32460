/*
 * Plays WAV files by handing their raw sample bytes to WinMM waveOut handles, outside Unity's
 * audio engine. PlayWav is the only entry point and does all of its work under one lock. On first
 * use it opens a pool of output handles. It then loads and caches the clip, picks a channel that
 * is idle or finished (or else stops one in rotation), copies the samples into that channel's
 * unmanaged buffer with gain applied, and queues it. No completion callback is used, so a finished
 * channel is found by polling its header flags on a later call. At most one warning is ever
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UltronSurvivor.Audio
{
    // Plays WAV files through the OS itself (Windows waveOut via winmm.dll),
    // independently of Unity.
    internal static class OsAudio
    {
        const int WaveMapper = -1; // WAVE_MAPPER: default audio device
        /// <summary>
        /// Bit the driver sets in WAVEHDR.dwFlags once it has finished playing a buffer; PlayWav
        /// polls it to reclaim channels.
        /// </summary>
        const uint WhdrDone = 0x0000_0001;
        const uint WhdrPrepared = 0x0000_0002;
        /// <summary>
        /// Caps how many sounds can overlap; all handles are opened together on first use.
        /// </summary>
        const int ChannelCount = 12; // concurrent waveOut handles

        // Serialises every WinMM call.
        private static readonly object _lock = new object();

        /// <summary>
        /// Pack = 1 matches the native 18-byte layout, so no padding is inserted before cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// Opened with a zero callback and flags 0, so finished buffers are detected only by
        /// reading dwFlags.
        /// </summary>
        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr phwo, int uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, uint fdwOpen);

        [DllImport("winmm.dll")]
        static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll")]
        static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll")]
        static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);

        [DllImport("winmm.dll")]
        static extern int waveOutReset(IntPtr hwo);

        /// <summary>
        /// One open waveOut handle with its header and sample buffer, both in unmanaged memory that
        /// stays in place while the driver reads it; InUse marks a buffer that has been written and
        /// not yet reclaimed.
        /// </summary>
        sealed class WaveChannel
        {
            public IntPtr Handle;
            public IntPtr HeaderPtr;
            public IntPtr BufferPtr;
            /// <summary>
            /// Only grows, up to the largest clip played on this channel, so shorter clips later
            /// reuse the same block.
            /// </summary>
            public int BufferCapacity;
            public bool InUse;
        }

        /// <summary>
        /// ByteLength is always Samples.Length * 2 and becomes dwBufferLength.
        /// </summary>
        sealed class CachedClip
        {
            public short[] Samples;
            public int ByteLength;
        }

        /// <summary>
        /// Keyed by full path, ignoring case; only parsed clips are stored, so a missing or invalid
        /// file is checked again on every call.
        /// </summary>
        static readonly Dictionary<string, CachedClip> _cache = new Dictionary<string, CachedClip>(StringComparer.OrdinalIgnoreCase);
        static readonly WaveChannel[] _channels = new WaveChannel[ChannelCount];
        /// <summary>
        /// _initialized is set before any handle opens, so a failed open is not retried.
        /// </summary>
        static bool _initialized, _loggedFailure;
        /// <summary>
        /// Advances once per stolen channel; taken modulo ChannelCount to pick the victim.
        /// </summary>
        static int _roundRobin;

        /// <summary>
        /// Called only under _lock. A slot whose open fails stays null and is skipped by both
        /// channel searches in PlayWav.
        /// </summary>
        static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;

            // Block align is 2 channels x 2 bytes = 4, and the byte rate is 48000 x 4 = 192000.
            // Clip bytes are sent unchanged, so each file plays as 48 kHz 16-bit stereo whatever
            // its own fmt chunk says.
            WAVEFORMATEX format = new WAVEFORMATEX
            {
                wFormatTag = 1, // PCM
                nChannels = 2,
                nSamplesPerSec = 48000,
                wBitsPerSample = 16,
                nBlockAlign = 4,
                nAvgBytesPerSec = 192000,
                cbSize = 0
            };
            int headerSize = Marshal.SizeOf<WAVEHDR>();

            for (int i = 0; i < ChannelCount; i++)
            {
                IntPtr handle;
                if (waveOutOpen(out handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0) == 0 && handle != IntPtr.Zero)
                {
                    // Each header is allocated once and zeroed here; PlayWav rewrites it for every
                    // sound, and the sample buffer is allocated later, on demand.
                    IntPtr headerPtr = Marshal.AllocHGlobal(headerSize);
                    Marshal.StructureToPtr(new WAVEHDR(), headerPtr, false);
                    _channels[i] = new WaveChannel { Handle = handle, HeaderPtr = headerPtr, BufferPtr = IntPtr.Zero, BufferCapacity = 0, InUse = false };
                }
            }
        }

        /// <summary>
        /// Returns null for a missing file, for one shorter than a minimal 44-byte WAV header, or
        /// for one with no non-empty data chunk.
        /// </summary>
        static CachedClip LoadClip(string fullPath)
        {
            CachedClip cached;
            if (_cache.TryGetValue(fullPath, out cached)) return cached;
            if (!File.Exists(fullPath)) return null;

            byte[] raw = File.ReadAllBytes(fullPath);
            if (raw.Length < 44) return null;

            // Walk RIFF chunks up to the "data" chunk.
            int cursor = 12;
            int dataOffset = -1, dataLength = 0;
            // The cursor starts at 12 to skip the RIFF id, size and form type. Each chunk has an
            // 8-byte id and size, then a body padded to even length: a 16-byte fmt chunk at 12
            // moves the cursor to 36.
            while (cursor + 8 <= raw.Length)
            {
                uint fourCc = BitConverter.ToUInt32(raw, cursor);
                int size = BitConverter.ToInt32(raw, cursor + 4);
                if (fourCc == 0x61746164u) // 'data'
                {
                    dataOffset = cursor + 8;
                    // A declared size larger than the bytes left is cut to what the file holds.
                    dataLength = Math.Min(size, raw.Length - dataOffset);
                    break;
                }
                cursor += 8 + size + (size & 1);
            }
            if (dataOffset < 0 || dataLength <= 0) return null;

            // An odd byte count drops the last byte, because samples are read as 16-bit
            // little-endian values.
            int samples = dataLength / 2;
            short[] pcm = new short[samples];
            Buffer.BlockCopy(raw, dataOffset, pcm, 0, samples * 2);
            cached = new CachedClip { Samples = pcm, ByteLength = samples * 2 };
            _cache[fullPath] = cached;
            return cached;
        }

        public static void PlayWav(string fullPath, float volume = 0.85f)
        {
            if (string.IsNullOrEmpty(fullPath)) return;
            try
            {
                lock (_lock)
                {
                    EnsureInitialized();
                    CachedClip clip = LoadClip(fullPath);
                    // A data chunk of one byte gives zero samples and ends here.
                    if (clip == null || clip.Samples.Length == 0) return;

                    int headerSize = Marshal.SizeOf<WAVEHDR>();
                    // First pass: find a free channel, or one whose buffer has finished.
                    WaveChannel channel = null;
                    // Takes the first open channel that is idle or marked done; a done header is
                    // unprepared before the channel is reused.
                    for (int i = 0; i < ChannelCount; i++)
                    {
                        WaveChannel c = _channels[i];
                        if (c == null || c.Handle == IntPtr.Zero) continue;
                        if (!c.InUse) { channel = c; break; }
                        WAVEHDR header = Marshal.PtrToStructure<WAVEHDR>(c.HeaderPtr);
                        if ((header.dwFlags & WhdrDone) != 0u)
                        {
                            waveOutUnprepareHeader(c.Handle, c.HeaderPtr, headerSize);
                            c.InUse = false;
                            channel = c; break;
                        }
                    }

                    // If every channel is still busy, stop one in round-robin order
                    // and reuse it.
                    if (channel == null)
                    {
                        // Steals a channel even mid-sound: waveOutReset stops it and returns the
                        // buffer, so the header can be unprepared. With all twelve open, a counter
                        // value of 13 picks channel 1.
                        for (int attempt = 0; attempt < ChannelCount; attempt++)
                        {
                            int victim = (_roundRobin++) % ChannelCount;
                            WaveChannel c = _channels[victim];
                            if (c != null && c.Handle != IntPtr.Zero)
                            {
                                waveOutReset(c.Handle);
                                waveOutUnprepareHeader(c.Handle, c.HeaderPtr, headerSize);
                                c.InUse = false;
                                channel = c;
                                break;
                            }
                        }
                    }
                    // Reached only when no handle opened at all.
                    if (channel == null)
                    {
                        LogOnce("OsAudio: no WinMM channel opened. Ultron sounds will stay silent.");
                        return;
                    }

                    if (channel.BufferCapacity < clip.ByteLength)
                    {
                        if (channel.BufferPtr != IntPtr.Zero) Marshal.FreeHGlobal(channel.BufferPtr);
                        channel.BufferCapacity = clip.ByteLength;
                        channel.BufferPtr = Marshal.AllocHGlobal(channel.BufferCapacity);
                    }

                    // Gain is clamped to 0..1.5; within 0.02 of 1, samples are copied without
                    // scaling.
                    float gain = Math.Max(0f, Math.Min(1.5f, volume));
                    if (Math.Abs(gain - 1f) < 0.02f)
                    {
                        Marshal.Copy(clip.Samples, 0, channel.BufferPtr, clip.Samples.Length);
                    }
                    else
                    {
                        unsafe
                        {
                            short* dst = (short*)(void*)channel.BufferPtr;
                            short[] src = clip.Samples;
                            // Scaled samples are clamped to +-32767. At gain 1.5, a sample of
                            // 30000 becomes 45000 and is cut to 32767. The pointer loop needs the
                            // assembly compiled with unsafe code.
                            for (int i = 0; i < src.Length; i++)
                            {
                                int v = (int)(src[i] * gain);
                                if (v > 32767) v = 32767; else if (v < -32767) v = -32767;
                                dst[i] = (short)v;
                            }
                        }
                    }

                    // Start the header from a clean slate so no state is left over
                    // from the previous buffer.
                    WAVEHDR next = new WAVEHDR
                    {
                        lpData = channel.BufferPtr,
                        dwBufferLength = (uint)clip.ByteLength,
                        dwBytesRecorded = 0,
                        dwUser = IntPtr.Zero,
                        dwFlags = 0,
                        dwLoops = 0,
                        lpNext = IntPtr.Zero,
                        reserved = IntPtr.Zero
                    };
                    // fDeleteOld is false because WAVEHDR holds no managed references.
                    Marshal.StructureToPtr(next, channel.HeaderPtr, false);

                    // Prepare and write inside the lock. Once the driver raises
                    // WhdrDone in dwFlags the header is unprepared on a later call.
                    if (waveOutPrepareHeader(channel.Handle, channel.HeaderPtr, headerSize) == 0)
                    {
                        // InUse is set only after both calls succeed; otherwise the next search
                        // still sees the channel as idle.
                        if (waveOutWrite(channel.Handle, channel.HeaderPtr, headerSize) == 0)
                            channel.InUse = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including file read errors, ends here and is logged only if
                // nothing was logged before.
                LogOnce("OsAudio playback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One flag covers every message, so only the first failure of any kind is reported.
        /// </summary>
        static void LogOnce(string message)
        {
            if (_loggedFailure) return;
            _loggedFailure = true;
            UltronPlugin.Log?.LogWarning(message);
        }
    }
}
