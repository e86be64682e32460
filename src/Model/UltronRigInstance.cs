using System.Collections.Generic;
using UnityEngine;

namespace UltronSurvivor.Model
{
    /// <summary>
    /// One instantiated rig: bones, submesh renderers and the drone.
    /// </summary>
    public sealed class UltronRigInstance
    {
        // Skin this rig was built for; compared to skip rebuilds for the same skin.
        public string SkinId;

        public GameObject Root;                                  // rig instance root
        public Transform[] Bones;
        /// <summary>
        /// Case-insensitive, so "Head" and "head" find the same bone.
        /// </summary>
        public Dictionary<string, Transform> BoneByName = new Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);

        public SkinnedMeshRenderer[] SubmeshRenderers;
        /// <summary>
        /// Parallel to SubmeshRenderers: ApplySkin writes slot i for renderer i.
        /// </summary>
        public Material[] SubmeshMaterials;                      // per-mesh materials, re-derived per skin
        public string[] SubmeshNames;

        public SkinnedMeshRenderer DroneRenderer;
        public Material DroneMaterial;
        public Transform DroneTransform;

        /// <summary>First submesh renderer, or null when there is none.</summary>
        public SkinnedMeshRenderer Renderer => SubmeshRenderers != null && SubmeshRenderers.Length > 0 ? SubmeshRenderers[0] : null;
    }
}
