/*
 * Builds a shared set of static materials for the model. Wood, bronze, rope and line are copied
 * from game prefabs or from cached assets. Iron, lead, sand, cloth, the dial face and glass are
 * made on the Standard shader. Init is the one entry point: it detects destroyed materials and
 * clears the matching done-flags, rebuilds only the groups still flagged false, then fills any
 * remaining null slot with a plain coloured fallback. While nothing is missing, rebuild attempts
 * are throttled to one every three seconds; the dial and sand textures are created lazily and
 * reused.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace KnotLog.Visual
{
    public static class Mats
    {
        public static Material Wood;
        public static Material DarkWood;
        public static Material Brass;
        public static Material Rope;
        public static Material RopeDark;
        public static Material Line;
        public static Material Iron;
        public static Material Lead;
        public static Material Glass;     // tinted transparent

        // The sun-dial face (painted numeral ring) and the dial sand use the Standard shader so
        // they can display the PNG / sand texture.
        public static Material Sand, RedCloth, WhiteCloth, DialFace;

        /// <summary>
        /// One done-flag per group in Build: wood pair, brass, rope pair, line, and the
        /// Standard-shader group. A flag is set only after its group was adopted or built, and
        /// AnyMissing clears it when any member of that group is destroyed.
        /// </summary>
        private static bool _woodV, _brassV, _ropeV, _lineV, _stdV;
        /// <summary>
        /// Realtime second before which Init skips another build, unless some material has gone
        /// missing.
        /// </summary>
        private static float _nextRetry;

        /// <summary>
        /// Fallback materials never set these flags, so a set built only from fallbacks stays
        /// incomplete and Init keeps retrying, throttled, until the game assets can be found.
        /// </summary>
        public static bool Complete => _woodV && _brassV && _ropeV && _lineV && _stdV;

        public static void Init()
        {
            bool missing = AnyMissing();
            // Already complete and nothing was lost -> this is essentially free to call.
            if (!missing && Complete) return;

            // Settle-checks can run many times a second; do not rebuild every frame while assets
            // are still missing.
            float now = Time.realtimeSinceStartup;
            // Example: a call at t=10 sets _nextRetry to 13; calls at t=11 and t=12 return here
            // while nothing is null, and the call at t=13 builds again. A destroyed material skips
            // the wait.
            if (!missing && now < _nextRetry) return;
            _nextRetry = now + 3f;

            // Build and EnsureFallbacks are guarded separately, so a throw while borrowing still
            // lets the fallbacks fill the empty slots.
            try { Build(); }
            catch (Exception e)
            {
                KnotLogPlugin.Log?.LogWarning("KnotLog: building materials failed: " + e);
            }
            try { EnsureFallbacks(); }
            catch (Exception e)
            {
                KnotLogPlugin.Log?.LogWarning("KnotLog: fallback materials failed: " + e);
            }
        }

        // A cached material can be destroyed on any scene/world transition, so a "done" flag
        // alone would leave a stale reference.
        private static bool AnyMissing()
        {
            // Unity's overloaded == makes a destroyed material compare equal to null, which is how
            // these checks catch materials lost on a transition.
            if (Wood == null || DarkWood == null) _woodV = false;
            if (Brass == null) _brassV = false;
            if (Rope == null || RopeDark == null) _ropeV = false;
            if (Line == null) _lineV = false;
            if (Iron == null || Lead == null || Glass == null || Sand == null ||
                RedCloth == null || WhiteCloth == null || DialFace == null) _stdV = false;

            return Wood == null || DarkWood == null || Brass == null || Rope == null ||
                   RopeDark == null || Line == null || Iron == null || Lead == null ||
                   Glass == null || Sand == null || RedCloth == null || WhiteCloth == null ||
                   DialFace == null;
        }

        private static void Build()
        {
            if (!_woodV)
            {
                // Sources are tried in order: a material on a named prefab, then one on another
                // prefab, then the asset cache by name; the first non-null result wins.
                Material mat = FindMat("LinenThread", "cart_wood") ??
                               FindMat("Cart", "cart_wood") ?? CacheMat("cart_wood");
                // Both slots start as copies of the same source; DarkWood's colour is then
                // multiplied down channel by channel, e.g. a white base becomes (0.50, 0.40,
                // 0.32).
                if (mat != null) { Adopt(ref Wood, mat, "Wood"); Adopt(ref DarkWood, mat, "DarkWood"); Tint(DarkWood, new Color(0.50f, 0.40f, 0.32f)); _woodV = true; }
            }
            if (!_brassV)
            {
                Material mat = FindMat("BronzeNails", "bronzenails") ?? FindMat("Bronze", "bronze") ??
                               CacheMat("bronzenails");
                // Brass keeps the borrowed texture but is made fully metallic with fairly high
                // gloss, wherever the shader exposes those properties.
                if (mat != null) { Adopt(ref Brass, mat, "Brass"); SetF(Brass, Metallic, 1.0f); SetF(Brass, Glossiness, 0.74f); _brassV = true; }
            }
            if (!_ropeV)
            {
                Material mat = FindMat("Cart", "cart_rope") ?? CacheMat("cart_rope") ??
                               FindMat("Karve", "cart_rope");
                if (mat != null) { Adopt(ref Rope, mat, "Rope"); Adopt(ref RopeDark, mat, "RopeDark"); Tint(RopeDark, new Color(0.40f, 0.33f, 0.26f)); _ropeV = true; }
            }
            if (!_lineV)
            {
                Material mat = FindMat("FishingRodFloat", "fishingline") ?? CacheMat("fishingline");
                if (mat != null) { Adopt(ref Line, mat, "Line"); _lineV = true; }
            }
            if (!_stdV)
            {
                Shader std = Shader.Find("Standard");
                // When Shader.Find cannot locate Standard, the borrowed wood's shader is reused if
                // it is itself Standard.
                if (std == null && Wood != null && Wood.shader != null && Wood.shader.name == "Standard") std = Wood.shader;

                // Without a Standard shader this whole group stays unbuilt and _stdV stays false;
                // EnsureFallbacks then fills these slots and a later Init tries again.
                if (std != null)
                {
                    // Std reuses an existing material object when there is one, so renderers
                    // already holding it keep a valid reference and see the new settings.
                    Iron  = Std(Iron,  std, "Iron",  new Color(0.17f, 0.17f, 0.18f), 0.80f, 0.42f);
                    Lead  = Std(Lead,  std, "Lead",  new Color(0.36f, 0.37f, 0.40f), 0.55f, 0.30f);
                    // Dry sand dial: reads as granular grit, never a wet slide.
                    Sand = Std(Sand, std, "Sand", new Color(0.88f, 0.73f, 0.48f), 0f, 0.06f);
                    // SandTexture stores its result in _sandTex, so the field is non-null whenever
                    // the call returned non-null.
                    if (SandTexture() != null) Sand.SetTexture(MainTex, _sandTex);
                    RedCloth = Std(RedCloth, std, "RedCloth", new Color(0.58f, 0.07f, 0.05f), 0f, 0.12f);
                    WhiteCloth = Std(WhiteCloth, std, "WhiteCloth", new Color(0.86f, 0.83f, 0.75f), 0f, 0.10f);
                    DialFace = Std(DialFace, std, "DialFace", Color.white, 0f, 0.55f);
                    Texture2D tex = DialTexture();
                    // Without the image, the dial shows a plain light warm colour instead.
                    if (tex != null) DialFace.SetTexture(MainTex, tex);
                    else DialFace.color = new Color(0.93f, 0.89f, 0.78f);

                    // The glass: a whisper of pale blue, nearly invisible, with high gloss.
                    Glass = Std(Glass, std, "Glass", new Color(0.86f, 0.93f, 0.96f, 0.13f), 0f, 0.96f);
                    // Std leaves the material opaque; the 0.13 alpha in the colour only takes
                    // effect after switching to transparent blending.
                    MakeTransparent(Glass);

                    _stdV = true;
                }
            }
        }

        // If nothing could be borrowed, do not leave pink or black pieces behind. These use the
        // most basic colour paths available.
        private static void EnsureFallbacks()
        {
            // These repeat the Build colours and gloss values; the borrowed groups get flat
            // colours here instead of textures.
            if (Wood == null) Wood = Fallback("Wood", new Color(0.52f, 0.36f, 0.21f), 0f, 0.20f);
            if (DarkWood == null) DarkWood = Fallback("DarkWood", new Color(0.28f, 0.18f, 0.11f), 0f, 0.20f);
            if (Brass == null) Brass = Fallback("Brass", new Color(0.95f, 0.76f, 0.43f), 1.0f, 0.70f);
            if (Rope == null) Rope = Fallback("Rope", new Color(0.62f, 0.52f, 0.38f), 0f, 0.15f);
            if (RopeDark == null) RopeDark = Fallback("RopeDark", new Color(0.27f, 0.21f, 0.15f), 0f, 0.15f);
            if (Line == null) Line = Fallback("Line", new Color(0.90f, 0.86f, 0.74f), 0f, 0.10f);
            if (Iron == null) Iron = Fallback("Iron", new Color(0.17f, 0.17f, 0.18f), 0.80f, 0.42f);
            if (Lead == null) Lead = Fallback("Lead", new Color(0.36f, 0.37f, 0.40f), 0.55f, 0.30f);
            if (Sand == null) Sand = Fallback("Sand", new Color(0.88f, 0.73f, 0.48f), 0f, 0.06f);
            if (RedCloth == null) RedCloth = Fallback("RedCloth", new Color(0.58f, 0.07f, 0.05f), 0f, 0.12f);
            if (WhiteCloth == null) WhiteCloth = Fallback("WhiteCloth", new Color(0.86f, 0.83f, 0.75f), 0f, 0.10f);
            if (DialFace == null)
            {
                DialFace = Fallback("DialFace", Color.white, 0f, 0.50f);
                Texture2D tex = DialTexture();
                // Checked because the fallback shader chain may end on a shader that has no
                // _MainTex.
                if (tex != null && DialFace.HasProperty(MainTex)) DialFace.SetTexture(MainTex, tex);
            }
            if (Glass == null)
            {
                Glass = Fallback("Glass", new Color(0.86f, 0.93f, 0.96f, 0.13f), 0f, 0.96f);
                // MakeTransparent sets Standard-specific properties and keywords, so it runs only
                // when the fallback actually got Standard.
                if (Glass.shader != null && Glass.shader.name == "Standard") MakeTransparent(Glass);
            }
        }

        /// <summary>
        /// Scans every renderer on the prefab, inactive children included. Returns the first shared
        /// material whose name equals matName or begins with matName plus a space: "cart_wood
        /// (Instance)" matches "cart_wood", but "cart_wood2" does not. An exception from the prefab
        /// lookup counts as not found.
        /// </summary>
        private static Material FindMat(string prefabName, string matName)
        {
            GameObject prefab = null;
            try { prefab = PrefabManager.Instance.GetPrefab(prefabName); }
            catch (Exception) { }
            if (prefab == null) return null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    string n = m.name;
                    if (n == matName || n.StartsWith(matName + " ", StringComparison.Ordinal)) return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks a material up by asset name in Jotunn's cache; any exception gives null, so the
        /// next source in the chain is tried.
        /// </summary>
        private static Material CacheMat(string name)
        {
            try { return PrefabManager.Cache.GetPrefab<Material>(name); }
            catch (Exception) { return null; }
        }

        // Copies the source's real shader and properties, then keeps or gives us our own handle.
        private static void Adopt(ref Material slot, Material src, string name)
        {
            // The first adoption clones the source; later ones rewrite the existing object in
            // place, so meshes that already use it keep a valid reference.
            if (slot == null)
            {
                slot = new Material(src);
            }
            else
            {
                slot.shader = src.shader;
                slot.CopyPropertiesFromMaterial(src);
                slot.shaderKeywords = src.shaderKeywords;
                slot.renderQueue = src.renderQueue;
            }
            slot.name = "KnotLog_" + name;
            // DontUnloadUnusedAsset keeps the material from being freed by unused-asset cleanup
            // while no renderer holds it.
            slot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Where the shader has them: value noise off, moveable-object mode on.
            if (slot.HasProperty(ValueNoise))    slot.SetFloat(ValueNoise, 0f);
            if (slot.HasProperty(MoveableObject)) slot.SetFloat(MoveableObject, 1f);
        }

        /// <summary>
        /// Returns the slot, which may be a new material, for the caller to store; colour, metallic
        /// and gloss are reset on every call.
        /// </summary>
        private static Material Std(Material slot, Shader std, string name, Color c, float metallic, float gloss)
        {
            if (slot == null) { slot = new Material(std); }
            else if (slot.shader != std) { slot.shader = std; }
            slot.name = "KnotLog_" + name;
            slot.hideFlags = HideFlags.DontUnloadUnusedAsset;
            slot.color = c;
            SetF(slot, Metallic, metallic);
            SetF(slot, Glossiness, gloss);
            return slot;
        }

        private static Material Fallback(string name, Color c, float metallic, float gloss)
        {
            // Each Shader.Find is tried in turn and the first shader found wins; on shaders
            // without metallic or gloss properties, SetF simply skips those values.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ??
                            Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored") ??
                            Shader.Find("UI/Default");
            Material m = new Material(shader);
            m.name = "KnotLog_" + name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (m.HasProperty(ColorId)) m.color = c;
            SetF(m, Metallic, metallic);
            SetF(m, Glossiness, gloss);
            return m;
        }

        private static void MakeTransparent(Material m)
        {
            // Standard's Transparent mode, with the alpha premultiplied into the colour.
            m.SetFloat("_Mode", 3f);
            // Premultiplied blending adds the source colour at full weight over the destination
            // scaled by one minus alpha; ZWrite off keeps the glass from hiding what lies behind
            // it, and queue 3000 draws it after opaque geometry.
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
        }

        private static void Tint(Material m, Color tint)
        {
            if (!m.HasProperty(ColorId)) return;
            Color c = m.color;
            // Multiplies each colour channel and keeps alpha, e.g. base (0.8, 0.6, 0.4) tinted by
            // (0.5, 0.4, 0.32) gives (0.40, 0.24, 0.128).
            m.color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
        }

        /// <summary>
        /// Writes the float only where the current shader defines it, so one call works across
        /// borrowed, Standard and fallback shaders.
        /// </summary>
        private static void SetF(Material m, int id, float v) { if (m.HasProperty(id)) m.SetFloat(id, v); }

        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private static readonly int MoveableObject = Shader.PropertyToID("_MoveableObject");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        private static Texture2D _dialTex;
        private static Texture2D _sandTex;
        /// <summary>
        /// Set after the first load attempt, so a missing or undecodable file is reported once
        /// rather than on every Init.
        /// </summary>
        private static bool _dialTried;

        private static Texture2D DialTexture()
        {
            if (_dialTex != null) return _dialTex;
            if (_dialTried) return null;
            _dialTried = true;
            try
            {
                string path = KnotLogPlugin.AssetPath("ui_dial_face.png");
                if (!System.IO.File.Exists(path))
                {
                    KnotLogPlugin.Log?.LogWarning("KnotLog: dial face texture not found: " + path);
                    return null;
                }
                // A 2x2 placeholder with mipmaps enabled; LoadImage replaces its size and contents
                // with the decoded image.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!AssetUtils.LoadImage(t, System.IO.File.ReadAllBytes(path)))
                {
                    // On a decode failure the placeholder is destroyed, so no unused texture is
                    // left behind.
                    UnityEngine.Object.Destroy(t);
                    KnotLogPlugin.Log?.LogWarning("KnotLog: could not decode " + path);
                    return null;
                }
                t.name = "KnotLog_DialFace";
                // Clamp stops the dial image from repeating at its edges; trilinear filtering with
                // anisotropy 4 keeps it sharp when seen at an angle.
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _dialTex = t;
            }
            catch (Exception e)
            {
                KnotLogPlugin.Log?.LogWarning("KnotLog: loading dial face failed: " + e.Message);
            }
            return _dialTex;
        }

        // Dry colour-variegation for the dial sand: warm grains with scarce darker flecks, a few
        // bright chips, and noise tight enough that no "damp bucket" pattern can be seen.
        private static Texture2D SandTexture()
        {
            if (_sandTex != null) return _sandTex;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.name = "KnotLog_SandGrain";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A fixed seed makes the generated grain identical every time it is built.
            System.Random rng = new System.Random(1852);
            Color32[] px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++)
            {
                double r = rng.NextDouble();
                // Base brightness is uniform in [0.86, 1.0]. About 6% of pixels are then scaled by
                // 0.72, and about 3% are set to 1.0. Example: v=0.93 with r=0.03 becomes 0.67,
                // which is byte 170.
                float v = 0.86f + 0.14f * (float)rng.NextDouble(); // tight: no damp patches
                if (r < 0.06) v *= 0.72f;        // scarce darker flecks
                else if (r > 0.97) v = 1.0f;     // bright chips
                byte green = (byte)(v * 255f);
                // Min keeps the boosted channel at or below 1 before it is converted to a byte,
                // e.g. v=1.0 gives 255 rather than overflowing.
                byte red = (byte)(Mathf.Min(1f, v * 1.02f) * 255f);
                byte blue = (byte)(v * 0.97f * 255f);
                px[i] = new Color32(red, green, blue, 255);
            }
            t.SetPixels32(px);
            // Generates the mip levels and keeps the pixel data readable from the CPU.
            t.Apply(true, false);
            _sandTex = t;
            return t;
        }
    }
}
