/*
 * Builds a skinned Unity character at runtime from the baked pack data loaded by UltronAssets,
 * plus an optional companion drone. Build creates one GameObject per bone and parents them by the
 * pack's parent indices at rest pose. It then adds one SkinnedMeshRenderer per submesh, and all of
 * them share that bone array. Meshes depend only on pack geometry and are cached statically, so
 * repeated builds reuse them while each build gets fresh bones and renderers. UltronAssets.Init
 * must have run before any build.
 */
using System;
using System.Collections.Generic;
using UltronSurvivor.Data;
using UnityEngine;

namespace UltronSurvivor.Model
{
    /// <summary>Runtime skinned mesh + bones built from baked pack data (no DLL importer needed).</summary>
    public static class UltronRig
    {
        /// <summary>Gameplay prefab scale.</summary>
        public const float GameplayCharacterScale = 1.5f;
        public const float LobbyCharacterScale = 1.25f;
        public const float BaseDroneWorldScale = 0.684f;

        /// <summary>
        /// Keyed by pack id, which PackFor sets to the requested mesh id.
        /// </summary>
        private static readonly Dictionary<string, Mesh[]> _meshCache =
            new Dictionary<string, Mesh[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built from the first drone submesh on first use and shared by every drone.
        /// </summary>
        private static Mesh _cachedDroneMesh;

        /// <summary>Build an Ultron rig under <paramref name="parent"/> with the given skin.</summary>
        public static UltronRigInstance Build(Transform parent, UltronSkin skin,
            bool includeDrone = true, float characterScale = GameplayCharacterScale)
        {
            UltronModelPack pack = UltronAssets.PackFor(skin.MeshId);
            var inst = new UltronRigInstance { SkinId = skin.Id };

            var rootGO = new GameObject("UltronRig");
            rootGO.transform.SetParent(parent, false);
            rootGO.transform.localPosition = Vector3.zero;
            rootGO.transform.localRotation = Quaternion.identity;
            rootGO.transform.localScale = Vector3.one * characterScale;
            inst.Root = rootGO;

            // All bones are created before any is parented, so a parent index may point at a later
            // bone. A parent index below zero or past the end attaches the bone to the rig root.
            int n = pack.BoneNames.Length;
            inst.Bones = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject(pack.BoneNames[i]);
                inst.Bones[i] = go.transform;
                inst.BoneByName[pack.BoneNames[i]] = go.transform;
            }

            for (int i = 0; i < n; i++)
            {
                int p = pack.ParentIndex[i];
                inst.Bones[i].SetParent(p >= 0 && p < n ? inst.Bones[p] : rootGO.transform, false);
                inst.Bones[i].localPosition = pack.RestPos[i];
                inst.Bones[i].localRotation = pack.RestRot[i];
                inst.Bones[i].localScale    = pack.RestScale[i];
            }

            // Meshes depend only on pack geometry → build once and share across rebuilds.
            Mesh[] singles;
            // The meshes are rebuilt when the entry is missing or null, or holds a different
            // submesh count than the current pack.
            if (!_meshCache.TryGetValue(pack.Id, out singles) || singles == null
                || singles.Length != pack.Submeshes.Count)
            {
                // A submesh counts as cloth only when it is *weighted to* cloth bones.
                var clothBones = new HashSet<int>();
                for (int i = 0; i < pack.BoneNames.Length; i++)
                    if (IsClothBone(pack.BoneNames[i])) clothBones.Add(i);

                singles = new Mesh[pack.Submeshes.Count];
                for (int i = 0; i < pack.Submeshes.Count; i++)
                {
                    // Cloth submeshes are open surfaces → build them two‑sided.
                    bool twoSided = clothBones.Count > 0 && WeightedTo(pack.Submeshes[i], clothBones);
                    // The pack's bindposes serve every submesh, matching the single bone array
                    // that every renderer gets.
                    singles[i] = BuildSingleSubmesh(pack.Submeshes[i], pack.Bindposes, twoSided);
                    if (twoSided) UltronPlugin.Log.LogInfo(
                        "[Ultron] Two-sided cloth submesh " + pack.Submeshes[i].Name + " (" + pack.Id + ")");
                }

                _meshCache[pack.Id] = singles;
            }

            // Materials come from the UltronAssets caches, so rigs of the same skin share them;
            // only meshes are cached in this class.
            Material[] mats = UltronAssets.GetSkinMaterials(skin, pack.Submeshes.Count);

            // Falls back to the first bone when no bone is named pelvis, so the pack must have at
            // least one bone.
            Transform rootBone = inst.BoneByName.TryGetValue("pelvis", out var pelvis) ? pelvis : inst.Bones[0];

            int count = pack.Submeshes.Count;
            inst.SubmeshRenderers = new SkinnedMeshRenderer[count];
            inst.SubmeshMaterials = new Material[count];
            inst.SubmeshNames     = new string[count];
            for (int i = 0; i < count; i++)
            {
                var sub = pack.Submeshes[i];
                var go = new GameObject("Mesh_" + sub.Name);
                go.transform.SetParent(rootGO.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = singles[i];
                // Every renderer gets the same bone array, whose order must match the bone indices
                // in the cached mesh weights.
                smr.bones = inst.Bones;
                smr.rootBone = rootBone;
                smr.quality = SkinQuality.Bone4;
                smr.sharedMaterial = mats[i];
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
                smr.updateWhenOffscreen = true;
                // A fixed box in the rig's local space, 2.8 units on a side and centred 1.1 units
                // up.
                smr.localBounds = new Bounds(new Vector3(0f, 1.1f, 0f), new Vector3(2.8f, 2.8f, 2.8f));
                inst.SubmeshRenderers[i] = smr;
                inst.SubmeshMaterials[i] = mats[i];
                inst.SubmeshNames[i] = sub.Name;
            }

            // The drone is skipped when the caller opts out or when Init found no drone pack.
            if (includeDrone && UltronAssets.DroneModel != null)
                BuildCompanionDrone(inst, parent);

            return inst;
        }

        private static void BuildCompanionDrone(UltronRigInstance inst, Transform parent)
        {
            var drone = CreateDrone("ImperativeDrone");
            // The drone is parented to the caller's parent, not to the rig root, so characterScale
            // does not affect it. Its offset and scale are in the parent's local space.
            drone.Root.SetParent(parent, false);
            drone.Root.localPosition = new Vector3(-1.05f, 2.62f, -0.25f);
            drone.Root.localRotation = Quaternion.identity;
            drone.Root.localScale = Vector3.one * BaseDroneWorldScale;
            inst.DroneTransform = drone.Root;
            inst.DroneRenderer = drone.Renderer;
            inst.DroneMaterial = drone.Material;
        }

        /// <summary>Create a skinned drone mesh with its own private bone hierarchy.</summary>
        public static UltronDroneVisual CreateDrone(string name)
        {
            UltronModelPack dm = UltronAssets.DroneModel;
            var rootGO = new GameObject(string.IsNullOrEmpty(name) ? "ImperativeDrone" : name);
            var visual = new UltronDroneVisual { Root = rootGO.transform };
            // With no usable drone data, returns a visual that holds only the empty root, leaving
            // Renderer and Material unset.
            if (dm == null || dm.BoneNames == null || dm.BoneNames.Length == 0 || dm.Submeshes.Count == 0)
                return visual;

            int db = dm.BoneNames.Length;
            Transform[] bones = new Transform[db];
            for (int i = 0; i < db; i++)
                bones[i] = new GameObject(dm.BoneNames[i]).transform;
            for (int i = 0; i < db; i++)
            {
                int p = dm.ParentIndex[i];
                bones[i].SetParent(p >= 0 && p < db ? bones[p] : rootGO.transform, false);
                bones[i].localPosition = dm.RestPos[i];
                bones[i].localRotation = dm.RestRot[i];
                bones[i].localScale = dm.RestScale[i];
            }

            // Only the first drone submesh is used, and it is built single-sided.
            if (_cachedDroneMesh == null)
                _cachedDroneMesh = BuildSingleSubmesh(dm.Submeshes[0], dm.Bindposes);

            var meshGO = new GameObject("DroneMesh");
            meshGO.transform.SetParent(rootGO.transform, false);
            var smr = meshGO.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = _cachedDroneMesh;
            smr.bones = bones;
            smr.rootBone = bones[0];
            smr.quality = SkinQuality.Bone4;
            Material droneMat = UltronAssets.GetDroneMaterial();
            smr.sharedMaterial = droneMat;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            smr.receiveShadows = true;
            smr.updateWhenOffscreen = true;
            smr.localBounds = new Bounds(Vector3.zero, new Vector3(1.6f, 1.2f, 1.6f));
            visual.Renderer = smr;
            visual.Material = droneMat;
            return visual;
        }

        /// <summary>Point the drone along <paramref name="aimDirection"/>, slightly banked.
        /// Uses forward as the up vector when aiming almost straight up or down.</summary>
        public static Quaternion AimDrone(Vector3 aimDirection, float bankDegrees)
        {
            // A zero-length aim falls back to world forward, so Normalize and LookRotation get a
            // valid direction.
            if (aimDirection.sqrMagnitude < 1e-8f)
                aimDirection = Vector3.forward;
            aimDirection.Normalize();
            // When the aim is within about 10 degrees of vertical (|dot| > 0.985), world up is
            // nearly parallel to it and gives LookRotation a poor up hint, so world forward is
            // used instead. Aiming at (0, 1, 0) gives dot 1 and picks forward.
            Vector3 up = Mathf.Abs(Vector3.Dot(aimDirection, Vector3.up)) > 0.985f ? Vector3.forward : Vector3.up;
            Quaternion look = Quaternion.LookRotation(aimDirection, up);
            // Banks under 0.05 degrees are skipped. A larger bank is a roll about the aim axis
            // applied after the look rotation, so the nose keeps pointing along aimDirection.
            if (Mathf.Abs(bankDegrees) < 0.05f) return look;
            return Quaternion.AngleAxis(bankDegrees, aimDirection) * look;
        }

        /// <summary>Build a Mesh from one baked submesh (triangulated). Double-sided submeshes
        /// get a mirrored duplicate with flipped normals and reversed triangle winding.</summary>
        private static Mesh BuildSingleSubmesh(UltronSubmesh sub, Matrix4x4[] bindposes,
            bool doubleSided = false)
        {
            var m = new Mesh { name = "Ultron_" + sub.Name };
            // 32-bit indices allow more than 65535 vertices, which the doubled cloth meshes may
            // need.
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            if (!doubleSided)
            {
                m.vertices = sub.Vertices;
                m.normals = sub.Normals;
                m.uv = sub.UVs;
                m.boneWeights = sub.Weights;
                m.bindposes = bindposes;
                m.subMeshCount = 1;
                m.SetTriangles(sub.Triangles, 0, true);
                m.RecalculateBounds();
                return m;
            }

            // The back face is a second copy of every vertex, with negated normals, appended after
            // the originals. Normals, UVs and Weights must be at least as long as Vertices.
            int vn = sub.Vertices.Length, tn = sub.Triangles.Length;
            var verts = new Vector3[vn * 2];
            var nrms = new Vector3[vn * 2];
            var uvs = new Vector2[vn * 2];
            var wts = new BoneWeight[vn * 2];
            Array.Copy(sub.Vertices, 0, verts, 0, vn);
            Array.Copy(sub.Normals, 0, nrms, 0, vn);
            Array.Copy(sub.UVs, 0, uvs, 0, vn);
            Array.Copy(sub.Weights, 0, wts, 0, vn);
            for (int i = 0; i < vn; i++)
            {
                verts[vn + i] = sub.Vertices[i];
                nrms[vn + i] = -sub.Normals[i];
                uvs[vn + i] = sub.UVs[i];
                wts[vn + i] = sub.Weights[i];
            }
            var tris = new int[tn * 2];
            Array.Copy(sub.Triangles, 0, tris, 0, tn);
            // Back triangles index the copies (offset by vn) and swap the second and third index
            // to reverse the winding. With vn = 100, triangle (0, 1, 2) gains the back face (100,
            // 102, 101). The Triangles length must be a multiple of three.
            for (int i = 0; i < tn; i += 3)
            {
                tris[tn + i] = sub.Triangles[i] + vn;
                tris[tn + i + 1] = sub.Triangles[i + 2] + vn;
                tris[tn + i + 2] = sub.Triangles[i + 1] + vn;
            }
            m.vertices = verts;
            m.normals = nrms;
            m.uv = uvs;
            m.boneWeights = wts;
            m.bindposes = bindposes;
            m.subMeshCount = 1;
            m.SetTriangles(tris, 0, true);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A case-insensitive substring match, so names such as Cape_L or SkirtBack count as cloth.
        /// </summary>
        private static bool IsClothBone(string name)
            => name.IndexOf("cloth", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("cape",  StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("skirt", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True when at least 24 of the submesh's verts (regardless of mesh size)
        /// carry weight on a cloth bone.</summary>
        private static bool WeightedTo(UltronSubmesh sub, HashSet<int> clothBones)
        {
            // A submesh without weights is never treated as cloth.
            if (sub.Weights == null) return false;
            int hit = 0;
            // The else-if chain counts each vertex at most once, when any of its four influences
            // above 0.001 is a cloth bone.
            for (int i = 0; i < sub.Weights.Length; i++)
            {
                var w = sub.Weights[i];
                if (w.weight0 > 0.001f && clothBones.Contains(w.boneIndex0)) hit++;
                else if (w.weight1 > 0.001f && clothBones.Contains(w.boneIndex1)) hit++;
                else if (w.weight2 > 0.001f && clothBones.Contains(w.boneIndex2)) hit++;
                else if (w.weight3 > 0.001f && clothBones.Contains(w.boneIndex3)) hit++;
            }
            // At least 24 verts (not a fraction of the whole mesh) weighted to a cloth bone.
            return hit >= 24;
        }
    }
}
