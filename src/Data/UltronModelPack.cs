/*
 * Loads a gzip-compressed skinned model: a bone hierarchy with rest transforms and bind poses,
 * then submeshes with positions, normals, UVs, four bone weights per vertex, and triangle indices.
 * Load reads everything in one fixed order and returns a filled pack. ReadStr is the string reader
 * it shares with UltronClipSet.Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace UltronSurvivor.Data
{
    // Custom GMD1 skeletal model format, gzip-compressed on disk.
    public sealed class UltronModelPack
    {
        /// <summary>
        /// Load does not assign Id.
        /// </summary>
        public string Id;
        public string[] BoneNames;
        /// <summary>
        /// The bone arrays share one index per bone, as read from the file.
        /// </summary>
        public int[] ParentIndex;
        public Vector3[] RestPos;
        public Quaternion[] RestRot;
        public Vector3[] RestScale;
        public Matrix4x4[] Bindposes;
        public List<UltronSubmesh> Submeshes = new List<UltronSubmesh>();

        /// <summary>
        /// Throws InvalidDataException on a wrong magic and EndOfStreamException on truncated data.
        /// After the magic come the bone count, then per bone a name, parent index, position,
        /// rotation (x, y, z, w) and scale, then every bind pose, then the submeshes.
        /// </summary>
        public static UltronModelPack Load(string gzPath)
        {
            using (FileStream fileStream = File.OpenRead(gzPath))
            using (GZipStream gzip = new GZipStream(fileStream, CompressionMode.Decompress))
            using (MemoryStream inMemory = new MemoryStream())
            {
                gzip.CopyTo(inMemory);
                inMemory.Position = 0;
                using (BinaryReader reader = new BinaryReader(inMemory, Encoding.UTF8))
                {
                    string magic = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    if (magic != "GMD1")
                    {
                        throw new InvalidDataException("Bad model magic " + magic + " in " + gzPath);
                    }
                    int boneCount = reader.ReadInt32();
                    UltronModelPack pack = new UltronModelPack
                    {
                        BoneNames = new string[boneCount],
                        ParentIndex = new int[boneCount],
                        RestPos = new Vector3[boneCount],
                        RestRot = new Quaternion[boneCount],
                        RestScale = new Vector3[boneCount],
                        Bindposes = new Matrix4x4[boneCount]
                    };
                    for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
                    {
                        pack.BoneNames[boneIndex] = ReadStr(reader);
                        pack.ParentIndex[boneIndex] = reader.ReadInt32();
                        pack.RestPos[boneIndex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        pack.RestRot[boneIndex] = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        pack.RestScale[boneIndex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    }
                    for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
                    {
                        Matrix4x4 matrix = new Matrix4x4();
                        // Bind poses are stored column by column: the first four floats fill
                        // column 0, rows 0 to 3.
                        for (int col = 0; col < 4; col++)
                        {
                            for (int row = 0; row < 4; row++)
                            {
                                matrix[row, col] = reader.ReadSingle();
                            }
                        }
                        pack.Bindposes[boneIndex] = matrix;
                    }
                    int submeshCount = reader.ReadInt32();
                    for (int sm = 0; sm < submeshCount; sm++)
                    {
                        // Vertex data is stored in blocks, not interleaved: all positions, all
                        // normals, all UVs, all bone indices, all weights, then the triangle
                        // indices.
                        UltronSubmesh submesh = new UltronSubmesh { Name = ReadStr(reader) };
                        int vertCount = reader.ReadInt32();
                        int triIndexCount = reader.ReadInt32();
                        submesh.Vertices = new Vector3[vertCount];
                        submesh.Normals = new Vector3[vertCount];
                        submesh.UVs = new Vector2[vertCount];
                        submesh.Weights = new BoneWeight[vertCount];
                        submesh.Triangles = new int[triIndexCount];
                        for (int v = 0; v < vertCount; v++) submesh.Vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        for (int v = 0; v < vertCount; v++) submesh.Normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        for (int v = 0; v < vertCount; v++) submesh.UVs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // Indices for every vertex come before any weight, so they are held here;
                        // vertex 2 takes indexData[8] to indexData[11] alongside its own four
                        // weights.
                        ushort[] indexData = new ushort[vertCount * 4];
                        for (int i = 0; i < indexData.Length; i++) indexData[i] = reader.ReadUInt16();
                        for (int v = 0; v < vertCount; v++)
                        {
                            float w0 = reader.ReadSingle(), w1 = reader.ReadSingle(), w2 = reader.ReadSingle(), w3 = reader.ReadSingle();
                            submesh.Weights[v] = new BoneWeight
                            {
                                boneIndex0 = indexData[v * 4], boneIndex1 = indexData[v * 4 + 1], boneIndex2 = indexData[v * 4 + 2], boneIndex3 = indexData[v * 4 + 3],
                                weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3
                            };
                        }
                        // Stored as 32-bit unsigned values and cast to int.
                        for (int t = 0; t < triIndexCount; t++) submesh.Triangles[t] = (int)reader.ReadUInt32();
                        pack.Submeshes.Add(submesh);
                    }
                    return pack;
                }
            }
        }

        /// <summary>
        /// A 16-bit unsigned byte count, at most 65535, is followed by that many UTF-8 bytes; a
        /// count of 0 gives an empty string.
        /// </summary>
        internal static string ReadStr(BinaryReader r)
        {
            int n = r.ReadUInt16();
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }
    }
}
