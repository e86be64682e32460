using UnityEngine;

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
