/*
 * Loads and caches the survivor's file-based assets and builds Unity materials and sprites from
 * them. Init must run first: it picks AssetRoot, from which every later path is built, loads the
 * optional drone pack and the clip set, and its log line makes the default mesh pack load through
 * PackFor. Packs, textures, sprites and materials each live in a static case-insensitive
 * dictionary, so a later request with the same key returns the same shared object. The material
 * builders draw on LoadTexture and GetHGStandard, and GetSkinMaterials maps a skin's per-submesh
 * texture names onto those builders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace UltronSurvivor.Data
{
    /// <summary>
    /// Plain data for one baked submesh, as UltronRig consumes it: Vertices, Normals, UVs and
    /// Weights are parallel per-vertex arrays, and Triangles holds vertex indices, three per
    /// triangle.
    /// </summary>
    public sealed class UltronSubmesh
    {
        public string Name;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] UVs;
        public BoneWeight[] Weights;
        public int[] Triangles;
    }

    public static class UltronAssets
    {
        /// <summary>
        /// Packs are keyed by the requested mesh id, not by the file actually loaded, so a missing
        /// id gets its own entry that holds the default mesh.
        /// </summary>
        private static readonly Dictionary<string, UltronModelPack> _packs =
            new Dictionary<string, UltronModelPack>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> _textures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Icon sprites (keyed by file name) and badge sprites (keyed by badge name) share this
        /// dictionary, so a badge and an icon with the same key both resolve to whichever was
        /// created first.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Material> _materials =
            new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved once by GetHGStandard and reused by every material builder.
        /// </summary>
        private static Shader _hgStandard;

        public static string AssetRoot { get; private set; }
        /// <summary>Baked pack for the default skin's mesh.</summary>
        public static UltronModelPack UltronModel => PackFor(UltronSkinTable.All[0].MeshId);
        public static UltronModelPack DroneModel { get; private set; }
        public static UltronClipSet Clips { get; private set; }
        public static int SkinCount => UltronSkinTable.All.Length;

        /// <summary>
        /// Out-of-range indices are clamped to the nearest skin: with three skins, -1 gives skin 0
        /// and 5 gives skin 2. The table must not be empty.
        /// </summary>
        public static UltronSkin SkinAt(int index)
        {
            var all = UltronSkinTable.All;
            return all[Mathf.Clamp(index, 0, all.Length - 1)];
        }

        /// <summary>
        /// Loads and caches a pack on first request, and reloads a cached entry that is null. If
        /// the skin-specific file is absent, it loads the default skin's file but still tags the
        /// pack with the requested id, which UltronRig uses as its mesh cache key. AssetRoot must
        /// already be set by Init.
        /// </summary>
        public static UltronModelPack PackFor(string meshId)
        {
            if (_packs.TryGetValue(meshId, out var pack) && pack != null) return pack;
            string path = System.IO.Path.Combine(AssetRoot, "models", "ultron_" + meshId + ".gmdl.gz");
            if (!File.Exists(path))
                path = System.IO.Path.Combine(AssetRoot, "models", "ultron_" + UltronSkinTable.All[0].MeshId + ".gmdl.gz");
            pack = UltronModelPack.Load(path);
            pack.Id = meshId;
            _packs[meshId] = pack;
            return pack;
        }

        public static void Init(string pluginDir)
        {
            AssetRoot = ResolveAssetRoot(pluginDir);
            UltronPlugin.Log.LogInfo("Loading Ultron baked packs from " + AssetRoot);

            // The drone pack is optional; without the file DroneModel stays null and rigs are
            // built with no companion drone.
            string dronePath = System.IO.Path.Combine(AssetRoot, "models", "ultron_drone.gmdl.gz");
            if (File.Exists(dronePath))
                DroneModel = UltronModelPack.Load(dronePath);

            Clips = UltronClipSet.Load(System.IO.Path.Combine(AssetRoot, "anims", "ultron.ganm.gz"));

            // Reading UltronModel here loads the default pack through PackFor, so that load
            // happens during Init rather than at the first rig build.
            UltronPlugin.Log.LogInfo(
                $"Loaded {SkinCount} Ultron costumes; default mesh {UltronModel.BoneNames.Length} bones, " +
                $"{UltronModel.Submeshes.Count} submeshes; DroneModel ({(DroneModel != null ? DroneModel.Submeshes.Count : 0)} submeshes), " +
                $"Clips ({Clips.Clips.Count} clips)");
        }

        /// <summary>Prefer in-mod <c>plugins/UltronSurvivor/assets</c>; fall back to AssetSource/Ultron.</summary>
        private static string ResolveAssetRoot(string pluginDir)
        {
            // Candidates are checked in order, and the first existing folder that also contains
            // the drone model wins; a folder without that file is skipped even if it holds other
            // assets.
            string[] candidates =
            {
                System.IO.Path.Combine(pluginDir, "assets"),
                System.IO.Path.Combine(pluginDir, "AssetSource", "Ultron"),
                System.IO.Path.Combine(pluginDir, "..", "AssetSource", "Ultron"),
                System.IO.Path.Combine(pluginDir, "..", "..", "AssetSource", "Ultron"),
            };
            foreach (string c in candidates)
            {
                if (!Directory.Exists(c)) continue;
                if (File.Exists(System.IO.Path.Combine(c, "models", "ultron_drone.gmdl.gz")))
                    return Path.GetFullPath(c);
            }
            // When no candidate matches, the in-mod path is returned without normalizing, even if
            // it does not exist; texture loads then fall back to grey placeholders.
            return System.IO.Path.Combine(pluginDir, "assets");
        }

        /// <summary>One call site for the Hopoo standard shader, with fallbacks.</summary>
        public static Shader GetHGStandard()
        {
            // Unity's object truth test treats a destroyed shader as missing too, so it is looked
            // up again.
            if (_hgStandard) return _hgStandard;
            // Each source is tried only while the previous one produced nothing: Addressables
            // first, then the legacy Resources path, then lookup by shader name, and last Unity's
            // built-in Standard shader. Exceptions from the Addressables load are swallowed so the
            // fallbacks still run.
            try
            {
                _hgStandard = Addressables.LoadAssetAsync<Shader>(
                    "RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            }
            catch { }
            if (!_hgStandard)
                _hgStandard = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!_hgStandard)
                _hgStandard = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
            return _hgStandard;
        }

        public static Texture2D LoadTexture(string subFolder, string fileName, bool sRGB = true)
        {
            // The cache key joins folder and file, so the same file name in different folders is
            // cached separately.
            string key = subFolder + "/" + fileName;
            if (_textures.TryGetValue(key, out var cached) && cached) return cached;

            string path = System.IO.Path.Combine(AssetRoot, subFolder, fileName);
            // A missing file yields a 4x4 light-grey placeholder cached under the same key, so the
            // warning is logged once per key and materials still have a texture to bind.
            if (!File.Exists(path))
            {
                UltronPlugin.Log.LogWarning("Missing texture: " + path);
                var gray = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var px = new Color32[16];
                for (int i = 0; i < 16; i++) px[i] = new Color32(180, 185, 195, 255);
                gray.SetPixels32(px);
                gray.Apply();
                _textures[key] = gray;
                return gray;
            }

            byte[] bytes = File.ReadAllBytes(path);
            // The last constructor argument marks the texture as linear, so pass sRGB=false for
            // data textures. The 2x2 size is replaced by the decoded image's size, and mipmaps are
            // enabled.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, !sRGB);
            // Passing true frees the CPU-side copy after upload, so pixels cannot be read back
            // from this texture afterwards.
            tex.LoadImage(bytes, true);
            tex.name = Path.GetFileNameWithoutExtension(fileName);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            _textures[key] = tex;
            return tex;
        }

        public static Sprite LoadSprite(string iconFileName)
        {
            if (_sprites.TryGetValue(iconFileName, out var cached) && cached) return cached;
            var tex = LoadTexture("icons", iconFileName, true);
            // This changes the wrap mode on the cached texture itself, so any other user of the
            // same icons texture also gets Clamp.
            tex.wrapMode = TextureWrapMode.Clamp;
            // The rectangle covers the full texture, with the pivot at the centre and 100 pixels
            // per world unit.
            var sprite = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = Path.GetFileNameWithoutExtension(iconFileName);
            _sprites[iconFileName] = sprite;
            return sprite;
        }

        /// <summary>Procedural colored badge sprite.</summary>
        public static Sprite MakeColorBadgeSprite(string name, Color top, Color bottom, Color accent)
        {
            // Badges are cached by name only, so a later call with the same name but other colours
            // returns the first badge.
            if (_sprites.TryGetValue(name, out var cached) && cached) return cached;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // A 5-pixel accent border and a 15-pixel-wide accent band along the x = y
                    // diagonal take priority. Other pixels use top where x > y and bottom
                    // otherwise. For example, (60, 60) is diagonal accent, (2, 70) is rim accent,
                    // (100, 20) is top and (20, 100) is bottom. SetPixels32 fills from the bottom
                    // row up, so the top colour lands in the lower-right triangle.
                    bool rim = x < 5 || x >= 123 || y < 5 || y >= 123;
                    bool diag = Mathf.Abs(x - y) < 8;
                    Color c = rim ? accent
                        : diag ? accent
                        : x > y ? top : bottom;
                    px[y * 128 + x] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            _sprites[name] = sprite;
            return sprite;
        }

        /// <summary>HGStandard-backed material with optional emission texture.</summary>
        /// <param name="baseTint">Base color tint, usually white.</param>
        public static Material BuildPbrEmissiveMaterial(
            string cacheKey,
            string diffusePng,
            string? emissivePng,
            Color emColor,
            float emPower,
            Color baseTint)
        {
            // Materials are cached by cacheKey alone, so later calls with the same key ignore
            // their texture and colour arguments.
            if (_materials.TryGetValue(cacheKey, out var cached) && cached) return cached;

            // Each named property is set only if the shader has it, because GetHGStandard may have
            // fallen back to a shader with other property names. mainTexture and color are also
            // set for shaders that use the default names.
            var mat = new Material(GetHGStandard()) { name = cacheKey };
            var diffuse = LoadTexture("textures", diffusePng);
            mat.mainTexture = diffuse;
            mat.color = baseTint;

            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", diffuse);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", baseTint);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.68f);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.55f);
            if (mat.HasProperty("_SpecularExponent")) mat.SetFloat("_SpecularExponent", 7.5f);
            if (mat.HasProperty("_DitherOn")) mat.SetFloat("_DitherOn", 1f);

            // Emission is written under both the HG names (_EmTex, _EmColor, _EmPower) and the
            // Unity Standard names, where colour and power are premultiplied: emColor (1, 0.36,
            // 0.14) at power 2.2 gives RGB (2.2, 0.792, 0.308).
            if (!string.IsNullOrEmpty(emissivePng))
            {
                var em = LoadTexture("textures", emissivePng);
                if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", em);
                if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", emColor);
                if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", emPower);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", em);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emColor * emPower);
                mat.EnableKeyword("_EMISSION");
            }
            else
            {
                if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 0f);
            }

            _materials[cacheKey] = mat;
            return mat;
        }

        /// <summary>Per-submesh materials from the selected costume's swatch mapping.</summary>
        public static Material[] GetSkinMaterials(UltronSkin skin, int primitiveCount)
        {
            // One material per submesh slot; slots past the end of the skin's Diffuse or Emissive
            // arrays count as having no texture.
            var mats = new Material[primitiveCount];
            for (int i = 0; i < primitiveCount; i++)
            {
                string? diff = i < skin.Diffuse.Length ? skin.Diffuse[i] : null;
                string? em = i < skin.Emissive.Length ? skin.Emissive[i] : null;

                // Empty or missing diffuse names fall back to a solid material. Its key has a
                // _solid suffix, so it never collides with the textured key for the same slot.
                if (string.IsNullOrEmpty(diff))
                {
                    // Submeshes without a diffuse texture get a solid grey material.
                    mats[i] = BuildSolidEmissiveMaterial(
                        "M_" + skin.Id + "_" + i + "_solid",
                        new Color(0.62f, 0.64f, 0.68f, 1f),
                        new Color(1f, 0.35f, 0.14f, 1f),
                        1.6f);
                    continue;
                }

                // Keys combine skin id and slot, so every rig of the same skin shares these
                // materials. Names in the skin table carry no extension, so .png is appended here,
                // and an empty emissive name gives a material without emission.
                mats[i] = BuildPbrEmissiveMaterial(
                    "M_" + skin.Id + "_" + i,
                    diff + ".png",
                    string.IsNullOrEmpty(em) ? null : em + ".png",
                    new Color(1.00f, 0.36f, 0.14f, 1f),
                    2.2f,   // _EmPower
                    Color.white);
            }
            return mats;
        }

        public static Sprite LoadSkinIcon(UltronSkin skin)
        {
            // Uses portrait.png when the skin's own icon file is missing; LoadSprite then caches
            // whichever name was chosen.
            string icon = File.Exists(System.IO.Path.Combine(AssetRoot, "icons", skin.IconFile))
                ? skin.IconFile
                : "portrait.png";
            return LoadSprite(icon);
        }

        /// <summary>GiantUAV weapon textures, both PBR and emissive.</summary>
        public static Material GetDroneMaterial()
        {
            // The cache key is fixed, so every drone shares one material instance.
            return BuildPbrEmissiveMaterial("M_1028001_GiantUAV",
                "T_1028001_GiantUAV_Weapon_D.png",
                "T_1028001_GiantUAV_Weapon_E.png",
                new Color(1f, 0.32f, 0.10f, 1f), 3.2f, Color.white);
        }

        /// <summary>Plain white 4x4 texture.</summary>
        public static Texture2D GetWhiteTexture()
        {
            // This reserved key has no slash, so it can never clash with LoadTexture's folder/file
            // keys.
            if (_textures.TryGetValue("__solid_white_4x4", out var cw) && cw) return cw;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UltronSolidWhite" };
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply();
            _textures["__solid_white_4x4"] = tex;
            return tex;
        }

        /// <summary>HGStandard solid-color material with emission.</summary>
        public static Material BuildSolidEmissiveMaterial(string cacheKey, Color baseColor, Color emColor, float emPower = 5f)
        {
            if (_materials.TryGetValue(cacheKey, out var c) && c) return c;
            var shader = GetHGStandard();
            var white = GetWhiteTexture();
            // White main and emission textures leave baseColor and emColor alone to set the look,
            // and the emission keyword is turned on in every case.
            var mat = new Material(shader) { name = cacheKey, mainTexture = white, color = baseColor };
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", baseColor);
            if (mat.HasProperty("_EmTex")) mat.SetTexture("_EmTex", white);
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", emColor);
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", emPower);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", white);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emColor * emPower);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.85f);
            mat.EnableKeyword("_EMISSION");
            _materials[cacheKey] = mat;
            return mat;
        }

        /// <summary>Laser material cloned from a stock RoR2 laser material, with a solid
        /// emissive fallback when none can be loaded.</summary>
        public static Material GetRoR2LaserMaterial(bool highlight = false)
        {
            // There are two cache slots, one for each highlight flag, and each is loaded and
            // cloned once.
            string cacheKey = highlight ? "__ror2_laser_outer" : "__ror2_laser_core";
            if (_materials.TryGetValue(cacheKey, out var cached) && cached) return cached;

            Material source = null;
            try
            {
                // Tries the stock material for this variant, then one stock laser material shared
                // by both variants. Addressables exceptions are swallowed so the next option still
                // runs.
                source = Addressables.LoadAssetAsync<Material>(
                    highlight ? "RoR2/DLC1/VoidSurvivor/matVoidSurvivorBeamCorrupted.mat"
                    : "RoR2/Base/LaserTurbine/matLaserTurbineTracerLaser.mat")
                    .WaitForCompletion();
            }
            catch { }
            if (!source)
            {
                try
                {
                    source = Addressables.LoadAssetAsync<Material>(
                        "RoR2/Base/Captain/matCaptainDefenseMatrixLaser.mat").WaitForCompletion();
                }
                catch { }
            }

            if (source)
            {
                // The stock material is cloned, so changes made to this copy do not touch the
                // game's shared asset.
                var mat = new Material(source) { name = cacheKey };
                _materials[cacheKey] = mat;
                return mat;
            }
            // BuildSolidEmissiveMaterial already caches under cacheKey, so the solid fallback is
            // also what later calls return.
            var fallback = BuildSolidEmissiveMaterial(
                cacheKey,
                new Color(1f, 0.28f, 0.10f, 1f),
                new Color(1f, 0.22f, 0.08f, 1f),
                6f);
            _materials[cacheKey] = fallback;
            return fallback;
        }

        /// <summary>
        /// Blocks until the load finishes and returns null on any exception. The result is not
        /// cached here, so each call goes through Addressables again.
        /// </summary>
        public static GameObject LoadAddressablePrefab(string address)
        {
            try
            {
                var handle = Addressables.LoadAssetAsync<GameObject>(address);
                return handle.WaitForCompletion();
            }
            catch
            {
                return null;
            }
        }
    }
}
