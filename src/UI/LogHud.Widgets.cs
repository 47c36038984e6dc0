/*
 * Defines the overlay's smaller widgets: a timed toast for a glass choice, a big centered callout,
 * a bar of key hints and a list of recent readings. Three of them derive from HudItem: each builds
 * its pieces once under a parent and sets its fade rates, then only sets Show, content and height,
 * leaving fading and placement to LogHud's per-frame loop. Callout stands alone, with its own age
 * clock and group alpha, and switches its GameObject off while idle. Build must run first on each
 * widget, because the setters and Tick use the references it stores.
 */
using System;
using System.Collections.Generic;
using KnotLog.Core;
using TMPro;
using UnityEngine;

namespace KnotLog.UI;

/// <summary>The short toast shown for a glass choice: a small sandglass that turns once, the
/// chosen glass and what it does to the reading, then it tucks itself away.</summary>
internal sealed class GlassToast : HudItem
{
    public const float W = 300f;
    /// <summary>
    /// The height is fixed. LogHud's Layout stacks by GlassToast.H rather than a measured height,
    /// so changing this moves every piece stacked above the toast.
    /// </summary>
    public const float H = 62f;

    private TextMeshProUGUI _title, _hint;
    private RectTransform _mini;
    /// <summary>
    /// At 9 the age is already past the 1.2 s turn window, so Tick leaves the glass still until
    /// Present resets it to 0.
    /// </summary>
    private float _remaining, _age = 9f;   // start settled: a live turn must not fire this

    /// <summary>
    /// The toast fades in at a higher rate than it fades out, so it appears quickly and leaves
    /// slowly.
    /// </summary>
    public void Build(Transform parent)
    {
        CreateRoot(parent, "GlassToast", W, H);
        FadeInRate = 6f;
        FadeOutRate = 2.5f;
        Ui.PanelWithShadow(Body, 0.95f, 0.7f);

        // A mini glass at about a quarter scale, with its sand inside.
        _mini = Ui.CenterAt(Ui.Rect("MiniGlass", Body), 30f, 31f, 128f, 192f);
        Ui.Scale(_mini, 0.24f);
        var sand = HudArt.Get("ui_sand_bottom.png");
        // When the sand art is missing, the glass shows only its frame.
        if (sand != null)
        {
            Ui.TopLeft(Ui.Img(_mini, "Sand", sand, Color.white).rectTransform,
                       25f, 97f, 78f, 72f);
        }
        var frame = Ui.Art(_mini, "Frame", "ui_sandglass_frame.png", Color.white,
                           new Color(0.35f, 0.22f, 0.12f, 0.8f));
        Ui.TopLeft(frame.rectTransform, 0f, 0f, 128f, 192f);

        // Both texts start at x 56, clear of the scaled glass centered at x 30, and 56 + 230 = 286
        // keeps them inside the 300 wide body.
        _title = Ui.AutoSize(Ui.Txt(Body, "Title", HudFont.Norse, 18, Ui.Gold, TextAlignmentOptions.Left), 12f);
        Ui.TopLeft(_title.rectTransform, 56f, 9f, 230f, 24f);
        _hint = Ui.AutoSize(Ui.Txt(Body, "Hint", HudFont.Serif, 14, Ui.BeigeDim, TextAlignmentOptions.Left), 10f);
        Ui.TopLeft(_hint.rectTransform, 56f, 33f, 230f, 20f);
        FinishBuild();
    }

    /// <summary>Presents the chosen glass for <paramref name="seconds"/>. The factor is
    /// <paramref name="lineMarkedFor"/> over <paramref name="glassSeconds"/>; without both it
    /// reads 2 for the short glass and 1 for the long one.</summary>
    public void Present(float glassSeconds, bool isShort, float lineMarkedFor, float seconds)
    {
        // A worked case: with the line marked for 28 s, a 14 s glass gives factor 2 and a 28 s
        // glass gives 1, while a 20 s glass gives 1.4. If either value is zero or below, the
        // factor comes from the glass kind alone.
        float factor = lineMarkedFor > 0 && glassSeconds > 0
            ? lineMarkedFor / glassSeconds
            : isShort ? 2f : 1f;

        Ui.Set(_title, $"{HudLoc.Get(isShort ? "knotlog_hud_glass_short" : "knotlog_hud_glass_long")}  ·  {HudLoc.Seconds(glassSeconds)} s");
        string hint;
        // The 0.02 tolerance lets near-exact ratios count as whole: 28 / 14.1 is about 1.986,
        // which still reads as the plain double hint. Any other ratio is shown with at most one
        // decimal.
        if (Mathf.Abs(factor - 1f) < 0.02f) hint = HudLoc.Get("knotlog_hud_glass_long_hint");
        else if (Mathf.Abs(factor - 2f) < 0.02f) hint = HudLoc.Get("knotlog_hud_glass_double");
        else hint = HudLoc.Format("knotlog_hud_glass_factor", HudLoc.Num(factor, "0.#"));
        Ui.Set(_hint, hint);
        _remaining = seconds;
        // Resetting the age replays the turn in Tick each time the toast is presented.
        _age = 0f;
        Show = true;
    }

    /// <summary>The toast gets out of the way, quietly.</summary>
    public void Hide()
    {
        _remaining = 0f;
        // Only cut a toast that is still in its fade-in. Once it has landed, let it tuck away
        // on its own.
        if (Show && _age < 0.15f) V = 0f;
        // Clearing Show leaves the fade-out to the StepFade that LogHud.Tick calls.
        Show = false;
    }

    /// <summary>
    /// LogHud.Tick calls this every frame whether the toast shows or not. The countdown runs only
    /// while Show is set, and the turn runs only for the first 1.2 s after Present.
    /// </summary>
    public void Tick(float dt)
    {
        if (Show)
        {
            _remaining -= dt;
            if (_remaining <= 0f) Show = false;   // the toast tucks itself away
        }
        // On the frame that crosses 1.2 s the rotation is written one last time, as exactly 0, so
        // the glass never rests tilted. The block then stops running.
        if (_age < 1.2f)
        {
            _age += dt;
            // One turn: a sandglass turned once.
            float angle = _age >= 1.2f ? 0f : 14f * Mathf.Sin(_age * 13f) * Anim.Decay(_age, 1.2f);
            _mini.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}

/// <summary>
/// The burst called out when a throw lands: big centered Norse text that zooms in, holds and
/// fades. It hangs under the HUD root like every other piece.
/// </summary>
internal sealed class Callout
{
    public RectTransform Rt;
    private RectTransform _body;
    private CanvasGroup _group;
    private TextMeshProUGUI _text;
    private UnityEngine.UI.Image _glow;
    private float _age = 99f; // start settled: a stray Tick before the first Play must not fire the callout
    /// <summary>
    /// Active depends on the age alone, so Hide and the end of Tick end the callout just by pushing
    /// the age to Duration or past it.
    /// </summary>
    public bool Active => _age < Duration;
    public const float Duration = 1.3f;

    public void Build(Transform parent)
    {
        Rt = Ui.Rect("Callout", parent);
        // The callout is pinned to the root's bottom-right corner, with its pivot at its own
        // bottom center. The x that Layout sets is therefore the horizontal center of the 420 wide
        // box.
        Rt.anchorMin = Rt.anchorMax = new Vector2(1f, 0f);
        Rt.pivot = new Vector2(0.5f, 0f);
        Rt.sizeDelta = new Vector2(420f, 84f);
        _group = Ui.Group(Rt.gameObject);
        _group.alpha = 0f;
        _body = Ui.Stretch(Ui.Rect("Body", Rt), 0f, 0f, 0f, 0f);
        _glow = Ui.Img(_body, "Glow", HudArt.Glow, new Color(1f, 0.6f, 0.2f, 0.4f));
        Ui.Stretch(_glow.rectTransform, 40f, 4f, 40f, 4f);
        _text = Ui.AutoSize(Ui.Txt(_body, "Text", HudFont.Norse, 62, Ui.Gold,
                                   TextAlignmentOptions.Center), 28f);
        // Overflow lets the text run past the rect instead of being cut, while it is zoomed up to
        // 1.75.
        _text.overflowMode = TextOverflowModes.Overflow;
        Ui.Stretch(_text.rectTransform, 0f, 0f, 0f, 0f);
        Rt.gameObject.SetActive(false);   // dormant until a call plays
    }

    /// <summary>Plays <paramref name="text"/> from the start.</summary>
    public void Play(string text)
    {
        // A null text is shown as empty. Apply runs at once, so the first visible frame starts at
        // age 0 with alpha 0 rather than in the last play's state.
        Ui.Set(_text, text ?? "");
        _age = 0f;
        Rt.gameObject.SetActive(true);
        Apply();
    }

    /// <summary>Ends the callout at once.</summary>
    public void Hide()
    {
        // 99 is past Duration, so Active turns false and Tick returns at once. The null check lets
        // Hide run before Build.
        _age = 99f;
        if (Rt != null) Rt.gameObject.SetActive(false);
    }

    public void Tick(float dt)
    {
        if (_age >= Duration) return;
        _age += dt;
        // The GameObject is switched off once, on the frame the age crosses Duration. Later ticks
        // return at the first check.
        if (_age >= Duration)
        {
            Rt.gameObject.SetActive(false);
            return;
        }
        Apply();
    }

    private void Apply()
    {
        // Zoom eases fast out toward its resting scale, the body rises a few pixels as it
        // finishes, and the alpha holds at peak until 0.75 s before fading to nothing.
        float scale = Mathf.LerpUnclamped(1.75f, 1f, Anim.OutBack(_age / 0.24f, 2.2f));
        _body.localScale = new Vector3(scale, scale, 1f);
        _body.anchoredPosition = new Vector2(0f, 16f * Anim.OutCubic(_age / Duration));
        // Alpha ramps from 0 to 1 over 0.07 s, holds until 0.75 s, then falls over the last 0.55
        // s. At 1.025 s the smoothing argument is 0.5.
        float a = _age < 0.07f ? _age / 0.07f
                : _age < 0.75f ? 1f
                : 1f - Anim.Smooth((_age - 0.75f) / (Duration - 0.75f));
        _group.alpha = a;
        var c = _glow.color;
        // Each frame this replaces the glow alpha of 0.4 set in Build with a peak of 0.45 scaled
        // by Anim.Decay over 0.9 s.
        c.a = 0.45f * Anim.Decay(_age, 0.9f);
        _glow.color = c;
    }
}

/// <summary>
/// The few key hints in use right now, in one small bar at the bottom.
/// Rebuilt only when its text changes.
/// </summary>
internal sealed class KeyHintBar : HudItem
{
    public const float W = 340f;
    private TextMeshProUGUI _text;
    private string _shown = "";    // what the text holds now: rebuild only when it changes
    private const float LineH = 21f;
    private const float Pad = 8f;

    public void Build(Transform parent)
    {
        // 37 is one line's height: 1 × 21 + 2 × 8.
        CreateRoot(parent, "KeyHints", W, 37);
        FadeInRate = 7f;
        FadeOutRate = 4f;
        Ui.PanelWithShadow(Body, 0.82f, 0.55f);
        _text = Ui.AutoSize(Ui.Txt(Body, "Text", HudFont.Serif, 15, Ui.Beige,
                                   TextAlignmentOptions.Right), 11);
        // Negative spacing pulls wrapped lines closer, toward the 21 px per line that the height
        // assumes.
        _text.lineSpacing = -6f;
        Ui.Stretch(_text.rectTransform, 12f, 6f, 12f, 6f);
        FinishBuild();
    }

    /// <summary>
    /// LogHud.Tick calls this every frame with the stored hint text. An empty or null text hides
    /// the bar but keeps _shown, so when the same text returns the bar only shows again, without a
    /// rebuild.
    /// </summary>
    public void SetText(string text, int lines)
    {
        if (string.IsNullOrEmpty(text))
        {
            Show = false;
            return;
        }
        if (text != _shown)
        {
            _shown = text;
            Ui.Set(_text, text);
            // Three lines give 3 × 21 + 16 = 79. A line count of zero or below is treated as one.
            SetHeight(Mathf.Max(1, lines) * LineH + Pad * 2f);
        }
        Show = true;
    }
}

/// <summary>
/// The captain's log: the last few readings, newest first. Each row carries a stamp for the
/// instrument that took it (a letter where the art is missing), the time stamp and the reading.
/// </summary>
internal sealed class LogbookPanel : HudItem
{
    public const float W = 340f;
    /// <summary>
    /// All twelve rows are built once up front; SetEntries only toggles and fills them.
    /// </summary>
    public const int MaxRows = 12;
    private const float Pad = 16f;
    private const float HeaderH = 30f;
    private const float RowH = 19f;

    private readonly Row[] _rows = new Row[MaxRows];
    private Sprite _chipIcon, _patentIcon;
    private int _shown;

    public int RowCount => _shown;   // rows actually drawn

    public void Build(Transform parent)
    {
        // 60 is only a starting height; SetEntries sets the real one.
        CreateRoot(parent, "Logbook", W, 60);
        FadeInRate = 4f;
        FadeOutRate = 1.6f;
        Ui.PanelWithShadow(Body, 0.92f, 0.7f);

        var title = Ui.Txt(Body, "Title", HudFont.Norse, 17, Ui.Beige, TextAlignmentOptions.Left);
        Ui.TopLeft(title.rectTransform, Pad, 9f, W - Pad * 2f, HeaderH - 8f);
        title.text = HudLoc.Get("knotlog_hud_logbook");
        // One thin rule under the title.
        Ui.TopLeft(Ui.Img(Body, "Divider", null, new Color(1f, 0.9f, 0.7f, 0.12f)).rectTransform,
                   Pad, 31f, W - Pad * 2f, 1f);

        _chipIcon = HudArt.Get("icon_chiplog.png");
        _patentIcon = HudArt.Get("icon_patentlog.png");
        for (int i = 0; i < MaxRows; i++)
        {
            var r = new Row();
            // Rows start at y 35, just under the divider at 31, and step by 19, so row 11 sits at
            // 244.
            r.Rt = Ui.TopLeft(Ui.Rect("Row" + i, Body), Pad, 35f + i * RowH, W - Pad * 2f, RowH);
            r.Icon = Ui.Img(r.Rt, "Icon", _chipIcon, Color.white);
            r.Icon.preserveAspect = true;
            Ui.TopLeft(r.Icon.rectTransform, 0f, 0f, 18f, 18f);
            // The letter shares the icon's 18 px box; SetEntries keeps only one of the two active
            // per row.
            r.Letter = Ui.Txt(r.Rt, "Letter", HudFont.Norse, 14, Ui.Orange, TextAlignmentOptions.Center);
            Ui.TopLeft(r.Letter.rectTransform, 0f, 0f, 18f, RowH);
            r.Stamp = Ui.AutoSize(Ui.Txt(r.Rt, "Stamp", HudFont.Serif, 14, Ui.BeigeDim, TextAlignmentOptions.Left), 10f);
            Ui.TopLeft(r.Stamp.rectTransform, 26f, 0f, 170f, RowH);
            r.Reading = Ui.AutoSize(Ui.Txt(r.Rt, "Reading", HudFont.Serif, 15, Ui.Beige, TextAlignmentOptions.Right), 10f);
            // The reading takes what is left of the row: 340 − 32 − 196 = 112 px.
            Ui.TopLeft(r.Reading.rectTransform, 196f, 0f, W - Pad * 2f - 196f, RowH);
            r.Rt.gameObject.SetActive(false);
            _rows[i] = r;
        }
        FinishBuild();
    }

    /// <summary>Writes the newest entries. The caller holds a copy (updated when a reading landed).</summary>
    public void SetEntries(List<LogbookEntry> entries, int max)
    {
        // With 20 entries and max 5, five rows show; a negative max shows none. Because the count
        // never exceeds entries.Count or 12, the indexing below stays in range.
        int shown = Mathf.Clamp(Mathf.Min(entries.Count, max), 0, MaxRows);
        for (int i = 0; i < MaxRows; i++)
        {
            var r = _rows[i];
            bool on = i < shown;
            // SetActive is called only when the state differs, so unchanged rows are left alone.
            if (r.Rt.gameObject.activeSelf != on) r.Rt.gameObject.SetActive(on);
            if (!on) continue;
            var e = entries[i];
            var icon = e.Source == LogSource.ChipLog ? _chipIcon : _patentIcon;
            r.Icon.sprite = icon;
            // Art wins where it exists; the letters stand in where it does not.
            Ui.SetActive(r.Icon, icon != null);
            Ui.SetActive(r.Letter, icon == null);
            // The letter key depends on the source: chip-log entries get the chip letter, and
            // every other source gets the patent letter.
            if (icon == null) Ui.Set(r.Letter, HudLoc.Get(e.Source == LogSource.ChipLog ? "knotlog_hud_letter_chip" : "knotlog_hud_letter_patent"));
            Ui.Set(r.Stamp, e.Stamp ?? "");
            Ui.Set(r.Reading, Reading(e));
            // A missed reading is dimmed.
            bool miss = e.Kind == LogResultKind.Aborted || e.Kind == LogResultKind.NoWay;
            // The newest row (index 0) is gold unless it missed.
            r.Reading.color = miss ? Ui.BeigeDim : i == 0 ? Ui.Gold : Ui.Beige;
            var dim = Ui.BeigeDim;
            // Colors are structs, so changing the alpha on this copy leaves Ui.BeigeDim itself
            // unchanged.
            if (i == 0) dim.a = 0.85f;
            r.Stamp.color = dim;
        }
        _shown = shown;
        // Five rows give 38 + 95 + 10 = 143, and none give 48. The last row ends at 35 + n × 19,
        // leaving 13 px below it.
        SetHeight(38f + shown * RowH + 10f);
    }

    /// <summary>
    /// Only the two missed kinds are named with their own strings. A line that ran out marks its
    /// figure with a leading '&gt;'. Any other kind shows the figure, with one decimal for the
    /// patent log (negative values shown as 0.0) and in LogMath's quarter-knot form for other
    /// sources.
    /// </summary>
    private static string Reading(LogbookEntry e)
    {
        string kn = HudLoc.Get("knotlog_hud_kn");
        switch (e.Kind)
        {
            case LogResultKind.NoWay: return HudLoc.Get("knotlog_hud_lb_noway");
            case LogResultKind.Aborted: return HudLoc.Get("knotlog_hud_lb_aborted");
            // The line ran out: the true speed is above this figure.
            case LogResultKind.LineRanOut: return "> " + LogMath.FormatQuarterKnots(e.Knots) + " " + kn;
            default:
                return e.Source == LogSource.PatentLog ? HudLoc.Num(Math.Max(0.0, e.Knots), "0.0") + " " + kn
                                                       : LogMath.FormatQuarterKnots(e.Knots) + " " + kn;
        }
    }

    private sealed class Row
    {
        public RectTransform Rt;
        public UnityEngine.UI.Image Icon;
        public TextMeshProUGUI Letter, Stamp, Reading;
    }
}
