/*
 * Reads a gzip-compressed binary file of keyframed bone animation clips into memory, keyed by clip
 * name without regard to case.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace UltronSurvivor.Data
{
    public sealed class UltronChannel
    {
        public string Bone;
        public byte Type; // 0=T 1=R 2=S
        public float[] Times;
        public float[] Values; // T/S: x,y,z ; R: x,y,z,w
    }

    public sealed class UltronClip
    {
        public string Name;
        public float Duration;
        public List<UltronChannel> Channels = new List<UltronChannel>();
    }

    public sealed class UltronClipSet
    {
        public Dictionary<string, UltronClip> Clips = new Dictionary<string, UltronClip>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Decompresses the whole file into memory, checks the GAN1 magic, then reads little-endian
        /// data: the clip count; per clip a name, duration and channel count; per channel a bone
        /// name, type byte, key count, all key times, then all values. Strings use ReadStr's 16-bit
        /// length prefix. A later clip with the same name replaces an earlier one, and truncated
        /// data throws EndOfStreamException.
        /// </summary>
        public static UltronClipSet Load(string gzPath)
        {
            using (FileStream f = File.OpenRead(gzPath))
            using (GZipStream gz = new GZipStream(f, CompressionMode.Decompress))
            using (MemoryStream m = new MemoryStream())
            {
                gz.CopyTo(m);
                m.Position = 0;
                using (BinaryReader r = new BinaryReader(m, Encoding.UTF8))
                {
                    string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                    if (magic != "GAN1") throw new InvalidDataException("Bad anim magic " + magic + " in " + gzPath);
                    int clipCount = r.ReadInt32();
                    UltronClipSet set = new UltronClipSet();
                    for (int c = 0; c < clipCount; c++)
                    {
                        UltronClip clip = new UltronClip { Name = UltronModelPack.ReadStr(r), Duration = r.ReadSingle() };
                        int groups = r.ReadInt32();
                        for (int g = 0; g < groups; g++)
                        {
                            UltronChannel ch = new UltronChannel { Bone = UltronModelPack.ReadStr(r), Type = r.ReadByte() };
                            int keys = r.ReadInt32();
                            ch.Times = new float[keys];
                            for (int k = 0; k < keys; k++) ch.Times[k] = r.ReadSingle();
                            // Example: a rotation channel with 10 keys reads 10 times and 40
                            // values.
                            int valuesPerKey = ch.Type == 1 ? 4 : 3;
                            ch.Values = new float[keys * valuesPerKey];
                            for (int i = 0; i < ch.Values.Length; i++) ch.Values[i] = r.ReadSingle();
                            clip.Channels.Add(ch);
                        }
                        set.Clips[clip.Name] = clip;
                    }
                    return set;
                }
            }
        }
    }
}
