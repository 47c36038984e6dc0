/*
 * Builds HUD elements from code. Rect creates a child RectTransform, and the layout extensions
 * place it in coordinates measured from the parent's top-left with y growing downward. Img, Art,
 * Panel and Txt then add images and text that ignore pointer hits. Art and Panel take sprites from
 * HudArt and fall back to flat colours when the art is missing, and Txt styles its text through
 * HudFonts. Set, SetActive and Scale write to their component only when the value differs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KnotLog.UI
{
    // ---------------- primitives and widgets ----------------
    internal static class Ui
    {
        public static readonly Color Beige = new Color(1f, 0.90f, 0.70f, 1f);
        public static readonly Color BeigeDim = new Color(1f, 0.90f, 0.70f, 0.60f);
        public static readonly Color Orange = new Color(1f, 0.63f, 0.24f, 1f);
        public static readonly Color Gold = new Color(1f, 0.80f, 0.45f, 1f);
        public static readonly Color Alarm = new Color(1f, 0.46f, 0.30f, 1f);
        public static readonly Color Shadow = new Color(0f, 0f, 0f, 0.50f);
        /// <summary>
        /// When ui_panel.png is missing, Panel uses this colour instead, with its alpha multiplied
        /// by the requested tint's alpha.
        /// </summary>
        public static readonly Color PanelFallback = new Color(0.11f, 0.085f, 0.06f, 0.92f);
        public static readonly Color Sand = new Color(0.87f, 0.74f, 0.47f, 1f);

        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Follow the parent's layer so the element renders with its parent
            if (parent != null) go.layer = parent.gameObject.layer;
            RectTransform rt = go.transform as RectTransform;
            // Passing false keeps the new element's local position, rotation and scale at their
            // defaults rather than adjusting them to the parent's transform.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Anchors and pivot both sit at the parent's top-left corner, so y = 10 puts the element's
        /// top edge 10 units below the parent's top.
        /// </summary>
        public static RectTransform TopLeft(this RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// Uses the same top-left anchor but a centred pivot, so (cx, cy) is the element's middle,
        /// measured from the parent's top-left corner.
        /// </summary>
        public static RectTransform CenterAt(this RectTransform rt, float cx, float cy, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(cx, -cy);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// Fills the parent with insets: positive values pull the edges inward, and negative values
        /// extend the element past the parent's edges.
        /// </summary>
        public static RectTransform Stretch(this RectTransform rt, float l = 0, float t = 0, float r = 0, float b = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(-r, -t);
            return rt;
        }

        public static CanvasGroup Group(GameObject go)
        {
            CanvasGroup g = go.AddComponent<CanvasGroup>();
            // The group neither blocks pointer hits nor accepts input, and this applies to
            // everything beneath it.
            g.blocksRaycasts = false;
            g.interactable = false;
            return g;
        }

        public static Image Img(Transform parent, string name, Sprite sprite, Color color)
        {
            Image img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Images are left out of pointer hit tests.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Tinted art asset, with the solid-colour fallback if the PNG is missing.</summary>
        public static Image Art(Transform parent, string name, string file, Color tint, Color fallback)
        {
            Sprite sprite = HudArt.Get(file);
            return Img(parent, name, sprite, sprite != null ? tint : fallback);
        }

        /// <summary>The papers-and-rope frame as a 9-slice Image. borderScale resizes its border
        /// strips for small frames.</summary>
        public static Image Panel(Transform parent, string name, Color tint, float borderScale = 1f)
        {
            Sprite sprite = HudArt.Panel;
            // The fallback ignores the tint's colour and keeps only its alpha: a tint alpha of 0.5
            // gives 0.92·0.5 = 0.46.
            Image img = Img(parent, name, sprite, sprite != null ? tint : new Color(PanelFallback.r, PanelFallback.g, PanelFallback.b, PanelFallback.a * tint.a));
            if (sprite != null)
            {
                img.type = Image.Type.Sliced;
                img.fillCenter = true;
                // A higher multiplier draws the border strips thinner. borderScale 0.5 gives a
                // multiplier of 2, halving the 24-pixel strips, and the 0.05 floor caps the
                // multiplier at 20 and avoids dividing by zero.
                img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.05f, borderScale);
            }
            return img;
        }

        /// <summary>
        /// Paper frame with a static drop shadow behind it; borderScale is passed to both frames.
        /// </summary>
        public static Image PanelWithShadow(RectTransform parent, float alpha = 1f, float borderScale = 1f)
        {
            // The shadow is created first, so it draws underneath the background that follows.
            Image shadow = Panel(parent, "Shadow", new Color(0f, 0f, 0f, 0.45f * alpha), borderScale);
            // The shadow starts 3 units inside the left and top edges and extends 9 units past the
            // right and bottom edges, which shifts it down and to the right.
            Stretch(shadow.rectTransform, 3f, 3f, -9f, -9f);
            Image img = Panel(parent, "Background", new Color(1f, 1f, 1f, alpha), borderScale);
            Stretch(img.rectTransform, 0f, 0f, 0f, 0f);
            return img;
        }

        public static TextMeshProUGUI Txt(Transform parent, string name, HudFont font, float size, Color color, TextAlignmentOptions align)
        {
            GameObject go = Rect(name, parent).gameObject;
            // Add the text component while inactive and assign the font first, so it is
            // already set when the component wakes up.
            bool active = go.activeSelf;
            go.SetActive(false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            HudFonts.Apply(t, font);
            go.SetActive(active);
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Text neither wraps nor clips by default; AutoSize switches to an ellipsis for boxes
            // of fixed size.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.raycastTarget = false;
            // Text starts empty, so a later Set with non-empty text counts as a change.
            t.text = "";
            return t;
        }

        /// <summary>Single-line text that shrinks between min and its current size to fit its box,
        /// with an ellipsis if it still does not fit.</summary>
        public static TextMeshProUGUI AutoSize(this TextMeshProUGUI t, float min)
        {
            // The current fontSize becomes the maximum, so the size must be set before calling
            // this.
            t.fontSizeMax = t.fontSize;
            t.fontSizeMin = min;
            t.enableAutoSizing = true;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        // Assigns only when the text actually changes.
        public static void Set(this TMP_Text t, string s) { if (t != null && !string.Equals(t.text, s)) t.text = s; }

        /// <summary>
        /// Replaces NaN or infinity with the fallback, keeping such values out of layout and text.
        /// </summary>
        public static float Fin(float v, float fallback = 0f) { return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v; }

        public static void SetActive(Component c, bool on)
        {
            if (c != null && c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        public static void Scale(Transform t, float s)
        {
            if (t == null) return;
            Vector3 v = t.localScale;
            // Only x and y are compared, and z is written as 1 whenever the scale changes.
            if (v.x != s || v.y != s) t.localScale = new Vector3(s, s, 1f);
        }
    }
}
