/*
 * Builds and caches the HUD's textures and sprites on first request. Image files are read from the
 * plugin's asset folder and decoded, while the glow, rope and drum sprites are painted pixel by
 * pixel from small functions. Load serves both the Panel property and Get, and it records failed
 * files in Missing so that later requests return null without reading the disk again. Generate and
 * MakeSprite register every object they create in Owned. Release destroys those objects, then
 * clears all caches and the four lazy fields, so the next access rebuilds everything from scratch.
 * Callers must handle a null sprite whenever an image file is absent or cannot be decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Utils;
using UnityEngine;

namespace KnotLog.UI
{
    /// <summary>
    /// The HUD's art. Images shipped under the plugin's asset folder are decoded once with Jotunn's
    /// loader and cached; a missing or undecodable file is remembered and yields null, so callers can
    /// fall back to a plain colour. A few small sprites are generated procedurally. All textures and
    /// sprites created here are HideAndDontSave and destroyed by Release.
    /// </summary>
    internal static class HudArt
    {
        /// <summary>
        /// A null field means the sprite has not been built yet, or it was cleared by Release; the
        /// property reads build it again.
        /// </summary>
        private static Sprite _panel;
        private static Sprite _glow;
        private static Sprite _rope;
        private static Sprite _drum;

        // ---- sprites ----
        public static Sprite Panel
        {
            get
            {
                // If the panel file is missing, _panel stays null and every read calls Load again;
                // Missing makes that repeat cheap, and null is returned each time.
                if (_panel == null)
                {
                    Texture2D tex = Load("ui_panel.png");
                    if (tex != null) _panel = MakeSprite(tex, PanelBorder);
                }
                return _panel;
            }
        }

        /// <summary>
        /// These values are the 9-slice insets in source pixels, so the strips keep their size
        /// while only the centre of the panel stretches.
        /// </summary>
        public static readonly Vector4 PanelBorder = new Vector4(24f, 24f, 24f, 24f); // left/bottom/right/top

        public static Sprite Get(string file)
        {
            Sprite sprite;
            // A cached sprite that has been destroyed compares equal to null through Unity's
            // object equality, so it falls through here and is rebuilt.
            if (Sprites.TryGetValue(file, out sprite) && sprite != null) return sprite;
            Texture2D tex = Load(file);
            // Failures are not stored in Sprites, so the next call for the same file asks Load
            // again and is turned away by Missing.
            if (tex == null) return null;
            // General art gets no border, so it draws as a plain stretched image, not a sliced
            // one.
            sprite = MakeSprite(tex, Vector4.zero);
            Sprites[file] = sprite;
            return sprite;
        }

        // Procedural sprites ------------------------------------------------------------
        public static Sprite Glow
        {
            get
            {
                if (_glow == null)
                    _glow = MakeSprite(Generate("KnotLog_glow", 64, 64, TextureWrapMode.Clamp, delegate(int x, int y)
                    {
                        // This maps pixel centres onto -1..1 across the texture. For example, x =
                        // 0 gives 0.5/64·2−1 ≈ −0.984 and x = 63 gives ≈ 0.984.
                        float dx = (x + 0.5f) / 64f * 2f - 1f;
                        float dy = (y + 0.5f) / 64f * 2f - 1f;
                        // The clamp caps the distance at 1, so the corners outside the inscribed
                        // circle come out fully transparent.
                        float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                        float a = 1f - d;
                        // Squaring makes the falloff faster than linear: halfway out (d = 0.5), a
                        // = 0.25, which gives an alpha of about 63 of 255.
                        a *= a;
                        return new Color32(255, 255, 255, (byte)(a * 255f));
                    }), Vector4.zero);
                return _glow;
            }
        }

        public static Sprite Rope
        {
            get
            {
                if (_rope == null)
                {
                    Color dark = new Color(0.36f, 0.25f, 0.14f);
                    Color mid = new Color(0.72f, 0.56f, 0.34f);
                    Color light = new Color(0.93f, 0.8f, 0.55f);
                    _rope = MakeSprite(Generate("KnotLog_rope", 24, 8, TextureWrapMode.Repeat, delegate(int x, int y)
                    {
                        Color c;
                        int band = (x + y) % 6; // slanted strand weave
                        // The strands follow the diagonals, so (2,3) and (3,2) both fall in band
                        // 5. Because the width of 24 is a multiple of 6, x and x+24 share a band
                        // and the pattern lines up when it repeats horizontally.
                        if (band == 0) c = dark;
                        else if (band == 1 || band == 5) c = mid;
                        else c = light;
                        float v = (y + 0.5f) / 8f; // darker toward the rope's outer edge
                        // The sine peaks in the middle row, so the factor runs from about 0.69 at
                        // row 0 (v = 0.0625, sin ≈ 0.195) up to nearly 1 at the centre.
                        float edge = 0.62f + 0.38f * Mathf.Sin(v * Mathf.PI);
                        // This multiplication also scales alpha, which does not matter because
                        // alpha is written as 255 just below.
                        c *= edge;
                        return new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), 255);
                    }), Vector4.zero);
                }
                return _rope;
            }
        }

        public static Sprite Drum
        {
            get
            {
                if (_drum == null)
                    _drum = MakeSprite(Generate("KnotLog_drum", 2, 32, TextureWrapMode.Clamp, delegate(int x, int y)
                    {
                        // t runs from about −0.969 at the bottom row to 0.969 at the top, passing
                        // through 0 at the middle.
                        float t = (y + 0.5f) / 32f * 2f - 1f;
                        // Alpha is nearly zero in the centre and rises steeply toward both ends:
                        // the end rows give 0.9·0.969^2.4 ≈ 0.83, about 212 of 255.
                        float a = Mathf.Pow(Mathf.Abs(t), 2.4f) * 0.9f;
                        return new Color32(0, 0, 0, (byte)(a * 255f));
                    }), Vector4.zero);
                return _drum;
            }
        }

        // ---- lifetime ----
        public static void Release()
        {
            // Objects that were already destroyed elsewhere compare equal to null and are skipped.
            foreach (UnityEngine.Object o in Owned)
                if (o != null) UnityEngine.Object.Destroy(o);
            Owned.Clear();
            Sprites.Clear();
            Textures.Clear();
            // Clearing Missing lets a file that failed earlier be tried again after Release.
            Missing.Clear();
            _drum = null;
            _rope = null;
            _glow = null;
            _panel = null;
        }

        // ---- helpers ----
        private static Texture2D Load(string file)
        {
            Texture2D cached;
            // A texture that was destroyed reads as null here and is loaded again.
            if (Textures.TryGetValue(file, out cached) && cached != null)
                return cached;
            if (Missing.Contains(file)) return null;
            try
            {
                string path = KnotLogPlugin.AssetPath(file);
                if (!File.Exists(path))
                {
                    Missing.Add(file);
                    if (KnotLogPlugin.Log != null)
                        KnotLogPlugin.Log.LogWarning("[HUD] missing UI art " + path + " – using a plain fallback.");
                    return null;
                }
                // The mip flag has to be passed at construction; decoding then resizes the texture
                // to the image's own dimensions.
                bool mipMapped = MipMapped.Contains(file);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipMapped);
                // On a failed decode, the texture is destroyed straight away because it was never
                // added to Owned, and the file is marked missing so it is not read again.
                if (!AssetUtils.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(tex);
                    Missing.Add(file);
                    if (KnotLogPlugin.Log != null)
                        KnotLogPlugin.Log.LogWarning("[HUD] could not decode " + path + ".");
                    return null;
                }
                tex.name = "KnotLog_" + file;
                // Mip-mapped icons are filtered trilinearly; everything else stays Bilinear.
                tex.filterMode = mipMapped ? FilterMode.Trilinear : FilterMode.Bilinear;
                // A mild negative bias keeps minified icons a little crisper.
                if (mipMapped) tex.mipMapBias = -0.5f;
                // Clamp stops bilinear sampling from blending opposite edges into each other.
                tex.wrapMode = TextureWrapMode.Clamp;
                // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
                // unloading, so it lives until Release destroys it.
                tex.hideFlags = HideFlags.HideAndDontSave;
                Owned.Add(tex);
                Textures[file] = tex;
                return tex;
            }
            catch (Exception e)
            {
                // Any exception while reading or decoding also marks the file missing, so later
                // requests return null without trying again.
                Missing.Add(file);
                if (KnotLogPlugin.Log != null)
                    KnotLogPlugin.Log.LogWarning("[HUD] loading " + file + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Pixels are filled row by row from y = 0, which Unity's SetPixels32 treats as the bottom
        /// row, and px is called once for each pixel.
        /// </summary>
        private static Texture2D Generate(string name, int w, int h, TextureWrapMode wrap, Func<int, int, Color32> px)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = px(x, y);
            t.SetPixels32(pixels);
            // Uploads the pixels to the GPU without building mipmaps and leaves the texture
            // readable.
            t.Apply(false, false);
            t.name = name;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = wrap;
            t.hideFlags = HideFlags.HideAndDontSave;
            Owned.Add(t);
            return t;
        }

        /// <summary>
        /// The sprite covers the whole texture, with a centred pivot and a full-rectangle mesh;
        /// only the panel passes a non-zero border.
        /// </summary>
        private static Sprite MakeSprite(Texture2D tex, Vector4 border)
        {
            // pixelsPerUnit 100 -> the panel's 24 px edge strips are exactly 0.24 canvas units.
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            s.name = tex.name;
            s.hideFlags = HideFlags.HideAndDontSave;
            Owned.Add(s);
            return s;
        }

        // cache
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Decoded textures, keyed by file name; Sprites holds the sprites that Get builds from
        /// them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Holds files that were absent, could not be decoded or threw while loading; it is checked
        /// before any disk access until Release clears it.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();
        // Assets loaded with mip chains and trilinear filtering; everything else stays mip-free
        // Bilinear at native resolution.
        private static readonly HashSet<string> MipMapped = new HashSet<string>
        {
            "icon_chiplog.png", "icon_patentlog.png", "ui_knot.png", "ui_sandglass_frame.png",
            "ui_sand_top.png", "ui_sand_bottom.png"
        };
        /// <summary>
        /// Every texture and sprite created by this class, kept so that Release can destroy them.
        /// </summary>
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
    }
}
