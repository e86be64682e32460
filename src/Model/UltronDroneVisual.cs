using System.IO.Compression;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates;
using UltronSurvivor.Audio;
using UltronSurvivor.Data;

namespace UltronSurvivor.Model
{
    // Renderer handles of a spawned Ultron drone and the Material that the
    // renderer currently references.
    public struct UltronDroneVisual
    {
        public Transform Root;
        public SkinnedMeshRenderer Renderer;
        /// <summary>
        /// A default value of this struct holds null in all three fields.
        /// </summary>
        public Material Material;
    }
}
