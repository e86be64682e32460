// Stand-in for the engine's assets and renderers (meshes, materials, textures, lights, colliders): they hold what is set on them.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Engine objects keep what is set on them and do little else. Textures learn only their size,
    /// taken from a PNG header. Materials store property values in a dictionary. Ray casts test
    /// only capsule colliders, with a numeric search along the ray.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
            : this(width, height, format, mipChain)
        {
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
        }

        /// <summary>
        /// The pixels are ignored and Apply does nothing, while Unity keeps the pixels and uploads
        /// them on Apply.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
        }

        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's IHDR; anything else is refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[15] != (byte)'R')
                return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        static int BigEndian(byte[] b, int at)
        {
            return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Shader : Object
    {
        static Shader _standard;
        /// <summary>
        /// Only these five names report true from HasProperty, while Unity's Standard shader has
        /// more properties, such as _BumpMap.
        /// </summary>
        internal readonly string[] Properties = { "_MainTex", "_Color", "_EmissionMap", "_EmissionColor", "_Glossiness" };

        /// <summary>Only the engine's built-in "Standard" is here; the game's shaders are game content.</summary>
        public static Shader Find(string shaderName)
        {
            if (shaderName != "Standard") return null;
            return _standard ?? (_standard = new Shader { name = "Standard" });
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }

        public bool HasProperty(string property)
        {
            return shader && System.Array.IndexOf(shader.Properties, property) >= 0;
        }

        /// <summary>
        /// Unlike Unity, setting "_MainTex" or "_Color" here does not change mainTexture or color,
        /// which stay separate.
        /// </summary>
        public void SetTexture(string property, Texture value)
        {
            _values[property] = value;
        }

        public void SetColor(string property, Color value)
        {
            _values[property] = value;
        }

        public void SetFloat(string property, float value)
        {
            _values[property] = value;
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public int subMeshCount { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int[] triangles { get; private set; }

        /// <summary>
        /// The submesh and bounds arguments are ignored and RecalculateBounds does nothing, unlike
        /// Unity.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds)
        {
            triangles = indices;
        }

        public void RecalculateBounds()
        {
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace, loop;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int numCapVertices;
        public LineAlignment alignment;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get { return _positions.Length; }
            set { System.Array.Resize(ref _positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            _positions[index] = position;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range, intensity;
    }

    public sealed class Camera : Behaviour
    {
    }

    public class Collider : Component
    {
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius, height;
        public int direction;

        /// <summary>The distance along the ray to where it enters the capsule, or -1.</summary>
        internal float Intersect(Ray ray, float maxDistance, float widen = 0f)
        {
            float scale = Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z));
            Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            Vector3 half = transform.rotation * axis * Mathf.Max(0f, height * 0.5f - radius) * scale;
            Vector3 a = transform.position - half, b = transform.position + half;
            float r = radius * scale + widen;
            float lo = 0f, hi = maxDistance;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(ray.GetPoint(m1), a, b) < Distance(ray.GetPoint(m2), a, b)) hi = m2;
                else lo = m1;
            }
            float nearest = (lo + hi) * 0.5f;
            if (Distance(ray.GetPoint(nearest), a, b) > r) return -1f;
            if (Distance(ray.origin, a, b) <= r) return 0f;
            lo = 0f;
            hi = nearest;
            for (int i = 0; i < 40; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Distance(ray.GetPoint(mid), a, b) > r) lo = mid;
                else hi = mid;
            }
            return hi;
        }

        static float Distance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }

    internal static class Physics
    {
        /// <summary>The nearest active capsule on the masked layers that the ray enters, skipping those under <paramref name="ignore"/>.</summary>
        internal static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, GameObject ignore)
        {
            hit = default(RaycastHit);
            float best = float.MaxValue;
            foreach (Component c in Engine.Live())
            {
                if (!(c is CapsuleCollider capsule) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (ignore && IsUnder(c.transform, ignore.transform)) continue;
                float d = capsule.Intersect(ray, maxDistance);
                if (d >= 0f && d < best)
                {
                    best = d;
                    hit.point = ray.GetPoint(d);
                }
            }
            return best < float.MaxValue;
        }

        static bool IsUnder(Transform t, Transform root)
        {
            for (; t; t = t.parent)
                if (t == root) return true;
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
