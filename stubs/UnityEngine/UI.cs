// Stand-in for Unity's UI module and TextMeshPro (host stand-in, not the engine): components that
// keep the values set on them, so the HUD's state can be read back; nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Material material { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginVertical { Bottom, Top }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        /// <summary>
        /// Not clamped here, unlike Unity, which clamps fillAmount to the 0 to 1 range when it is
        /// set.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        /// <summary>
        /// Nothing reads these settings, so Canvas.scaleFactor never changes, unlike Unity, where
        /// the scaler sets the canvas scale from the screen size.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class RectMask2D : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BaselineLeft, Baseline, BaselineRight, BottomLeft, Bottom, BottomRight, Midline, MidlineLeft, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16, SmallCaps = 32 }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool richText { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        /// <summary>Rough size of the text: 0.55 em a character, one line height a line.</summary>
        public Vector2 GetPreferredValues(string s)
        {
            string plain = System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
            string[] lines = plain.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
