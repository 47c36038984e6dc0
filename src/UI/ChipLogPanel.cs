/*
 * Shows one throw of the chip log and animates it every frame. `Build` creates every widget once
 * and must run before any other call. `Apply` takes each simulator snapshot and stores phase,
 * mode, glass progress, count and bar target in fields. `Tick` reads those fields each frame to
 * drive the glass flip, sand fills, stream, counter pop, half mark, end knot, rope bar and knot
 * growth. `PulseKnot` makes the count react between snapshots. `Begin` resets the motion state,
 * and `Apply` calls it when a throw starts from a later phase. Text widgets are written only when
 * the values they show change.
 */
using System.Globalization;
using KnotLog.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KnotLog.UI
{
    /// <summary>
    /// The chip log panel: a sandglass with two sand inlays and a running stream on the left;
    /// on the right the status, the knot counter with its half mark, the knots passed, a rope bar
    /// towards the next knot and the line gauge. The tag below the glass shows the glass's seconds
    /// and factor.
    /// </summary>
    internal sealed class ChipLogPanel : HudItem
    {
        /// <summary>
        /// Panel size handed to `CreateRoot`.
        /// </summary>
        public const float W = 340f;
        public const float H = 190f;

        // The glass is at the left; the log itself is on the right half.
        private const float GlassScale = 0.72f;

        /// <summary>
        /// Left edge and width of the right-hand column; `SetGlyphs` divides `CW` by the column
        /// count to space the knots.
        /// </summary>
        private const float CX = 136f, CW = 186f;
        /// <summary>
        /// Length of the glass flip: `TickGlass` adds dt / 0.55 to `_flipT` each frame, so the half
        /// turn takes 0.55 s.
        /// </summary>
        private const float FlipSeconds = 0.55f;
        /// <summary>
        /// Size of the knot image pool; `SetGlyphs` clamps counts to it, so a count of 85 shows 80
        /// knots.
        /// </summary>
        private const int MaxGlyphs = 80;
        /// <summary>
        /// Height of the knot area; three rows of at most 40/3 each fill it exactly. It is also the
        /// width of the half mark's text box.
        /// </summary>
        private const float GlyphAreaH = 40f;
        /// <summary>
        /// Full rope bar width in pixels; `Tick` sets the fill width to `BarW * _bar`, e.g. 0.5
        /// gives 87.
        /// </summary>
        private const float BarW = 174f;

        /// <summary>
        /// Resting tint of the knots and the end knot; their flashes lerp away from it and back.
        /// </summary>
        private static readonly Color GlyphColor = new Color(1f, 0.95f, 0.85f, 1f);

        /// <summary>
        /// End knot tint while the bar shows the stray instead of progress towards a knot.
        /// </summary>
        private static readonly Color RagColor = new Color(0.86f, 0.2f, 0.14f,
            1f);

        // ---- Widgets ----
        private RectTransform _glass;
        /// <summary>
        /// Sand inlays and the falling stream inside the glass; `TickGlass` drives all three.
        /// </summary>
        private Image _sandTop, _sandBottom, _stream;
        /// <summary>
        /// Kept to resize the stream each frame without fetching the transform again.
        /// </summary>
        private RectTransform _streamRt;
        private TextMeshProUGUI _tag, _status, _countTxt, _half, _label, _hint, _gauge;
        private Image _countGlow;
        private RectTransform _glyphArea, _barRoot;
        private RectTransform _barFill;
        private Image _barFillImg, _halfTick, _endKnot;
        /// <summary>
        /// Created hidden in `BuildContent`; only the first `_glyphCount` entries are active at a
        /// time.
        /// </summary>
        private readonly Image[] _glyphs = new Image[MaxGlyphs];

        // The sand inlays over the glass frame, inside the glass box at 128x192 (origin top
        // left). Defaults; Build overrides them from ui_sand_layout.txt when present.
        private Rect _topBox = new Rect(25, 23, 78, 72);

        /// <summary>
        /// The stream's lower end is computed from this box's bottom edge and height.
        /// </summary>
        private Rect _bottomBox = new Rect(25, 97, 78, 72);

        // ---- Motion state ----
        private LogPhase _phase;
        /// <summary>
        /// `_modeApplied` false makes the next `Apply` run `ApplyMode` even if the mode is
        /// unchanged; `Begin` clears it.
        /// </summary>
        private CountingMode _mode;
        private bool _modeApplied;
        /// <summary>
        /// True once the glass has flipped or was found already running; only then do the fills
        /// follow `_progress`.
        /// </summary>
        private bool _turned;
        /// <summary>
        /// -1 means no flip is running; otherwise it climbs from 0 to 1 over `FlipSeconds`.
        /// </summary>
        private float _flipT = -1f;
        private float _progress;
        /// <summary>
        /// -1 means nothing is shown yet: the next snapshot writes the text without a pop.
        /// </summary>
        private int _count = -1;
        /// <summary>
        /// Highest knot number reported by `PulseKnot`; `Apply` shows at least this, so a lagging
        /// snapshot cannot pull the count back.
        /// </summary>
        private int _pending;
        /// <summary>
        /// `_glyphCount` is the number of active knot images; `_glyphCols` starts at -1 so the
        /// first layout always runs.
        /// </summary>
        private int _glyphCount;
        private int _glyphCols = -1;
        /// <summary>
        /// Tracks whether the half mark text is shown, so it is toggled and popped only on a
        /// change.
        /// </summary>
        private bool _halfOn;
        /// <summary>
        /// Seconds since each pop began. `Tick` adds dt and passes them to `Anim.Decay` with
        /// lengths of at most 0.6 s, so a start of 9 lies well past those lengths.
        /// </summary>
        private float _countAge = 9f;
        private float _halfAge = 9f;
        private float _endAge = 9f;
        /// <summary>
        /// Age of each knot's grow-in; `Tick` stops touching a knot once its age reaches 0.6.
        /// </summary>
        private readonly float[] _glyphAge = new float[MaxGlyphs];
        /// <summary>
        /// Running clock for the sine flicker of the stream and the hint.
        /// </summary>
        private float _time;
        /// <summary>
        /// `_bar` is the shown fill and eases towards `_barTarget`. `_barStray` tells whether the
        /// bar currently measures the stray.
        /// </summary>
        private float _barTarget, _bar;
        private bool _barStray;

        // ---- Text caches: the texts are set only when their values change ----
        private int _gaugeKind = -1;

        /// <summary>
        /// Last rounded meters written to the gauge.
        /// </summary>
        private int _gaugeA = -1, _gaugeB = -1;

        /// <summary>
        /// -1 makes the first `UpdateTag` with positive seconds always write.
        /// </summary>
        private float _tagSeconds = -1f, _tagFactor = -1f;

        // ------------------------------------------------------------------ Building

        public void Build(Transform parent)
        {
            // Root and background first; the glass and content are children of `Body`.
            CreateRoot(parent, "ChipLogPanel", W, H);
            Ui.PanelWithShadow(Body);
            Ui.TopLeft(Ui.Img(Body, "Divider", null, new Color(1f, 0.9f, 0.7f, 0.09f)).rectTransform,
                126f, 22f, 1f, 146f);
            // The glass comes first because `LoadSandLayout` inside it sets the boxes the sand and
            // stream use.
            BuildGlass();
            BuildContent();
            // Must follow `BuildContent`, because it toggles the knot area, bar and hint created
            // there.
            ApplyMode(CountingMode.Automatic);
            FinishBuild();
        }

        private void BuildGlass()
        {
            // Must run before the sand images and the stream are placed, since both read `_topBox`
            // and `_bottomBox`.
            LoadSandLayout();
            // The glass box is laid out at 128x192 and then scaled by 0.72, about 92x138 on the
            // panel.
            _glass = Ui.CenterAt(Ui.Rect("Sandglass", Body), 66f, 84f, 128f, 192f);
            Ui.Scale(_glass, GlassScale);
            Ui.CenterAt(Ui.Img(_glass, "Glow", HudArt.Glow, new Color(1f, 0.75f, 0.4f, 0.12f)).rectTransform,
                64f, 96f, 190f, 230f);
            // With the default boxes, each inlay is 78x72 inside the glass box.
            _sandTop = SandImage("SandTop", "ui_sand_top.png", _topBox);
            _sandBottom = SandImage("SandBottom", "ui_sand_bottom.png", _bottomBox);
            _stream = Ui.Img(_glass, "Stream", null, Ui.Sand);
            _streamRt = _stream.rectTransform;
            // Anchored at the glass's top left with its pivot at the top, so the stream hangs down
            // from its anchored point. With the default top box that point is (64, -93), 2 px
            // above the top box's lower edge.
            _streamRt.anchorMin = _streamRt.anchorMax = new Vector2(0, 1);
            _streamRt.pivot = new Vector2(0.5f, 1);
            _streamRt.anchoredPosition = new Vector2(_topBox.center.x, -_topBox.yMax + 2f);
            // Placeholder size; `TickGlass` sets width and length each frame while the stream
            // runs.
            _streamRt.sizeDelta = new Vector2(2.5f, 10f);
            // Hidden until `TickGlass` finds the glass timing.
            _stream.enabled = false;
            // The frame is created after the sand and the stream.
            Ui.TopLeft(Ui.Art(_glass, "Frame", "ui_sandglass_frame.png", Color.white, new Color(0.35f, 0.22f, 0.12f, 0.6f)).rectTransform,
                0f, 0f, 128f, 192f);

            // The tag below the glass: seconds + the glass factor.
            Image tag = Ui.Panel(Body, "GlassTag", new Color(1f, 0.85f, 0.65f), 0.30f);
            // Sits on `Body` beneath the glass, not inside the rotating glass, so it does not turn
            // with the flip.
            Ui.TopLeft(tag.rectTransform, 26f, 157f, 80f, 21f);
            _tag = Ui.Txt(tag.rectTransform, "Text", HudFont.Serif, 14f, Ui.Orange, TextAlignmentOptions.Center);
            // `UpdateTag` fills the text later; it stays empty until seconds above zero arrive.
            Ui.Stretch(_tag.rectTransform, 2f, 0f, 2f, 1f);
        }

        /// <summary>
        /// One of the two sand inlays. With its artwork the fill is driven by progress; without
        /// the artwork it is a solid box in sand color.
        /// </summary>
        private Image SandImage(string name, string file, Rect box)
        {
            // A missing sprite yields a plain sand-colored box; `TickGlass` tells the two apart by
            // `img.type`.
            Sprite sprite = HudArt.Get(file);
            Image img = Ui.Img(_glass, name, sprite, sprite != null ? Color.white : Ui.Sand);
            Ui.TopLeft(img.rectTransform, box.x, box.y, box.width, box.height);
            if (sprite != null)
            {
                // Filled vertically from the bottom, so `fillAmount` from `TickGlass` raises the
                // sand surface. It starts empty until the first `Tick`.
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Vertical;
                img.fillOrigin = (int)Image.OriginVertical.Bottom;
                img.fillAmount = 0f;
            }

            return img;
        }

        private void BuildContent()
        {
            // Status line at the top in beige; the counter is the gold accent of the panel.
            _status = Ui.AutoSize(Ui.Txt(Body, "Status", HudFont.Serif, 17f, Ui.Beige,
                TextAlignmentOptions.Left), 12f);
            Ui.TopLeft(_status.rectTransform, CX, 15f, CW, 24f);

            // The counter above the knots, with its glow; the half mark and the label beside it.
            _countGlow = Ui.Img(Body, "CountGlow", HudArt.Glow, new Color(1f, 0.7f, 0.3f, 0f));
            // The glow alpha starts at 0; `Tick` raises it only during a counter pop.
            Ui.CenterAt(_countGlow.rectTransform, 180f, 66f, 140f, 96f);
            _countTxt = Ui.Txt(Body, "Count", HudFont.Serif, 50f, Ui.Gold, TextAlignmentOptions.Right);
            _countTxt.fontStyle = FontStyles.Bold;
            // `TickGlass`-style pops scale around the pivot, which the next lines move.
            Ui.TopLeft(_countTxt.rectTransform, 130f, 36f, 80f, 58f);

            // The counter pops around a point near its right edge.
            _countTxt.rectTransform.pivot = new Vector2(0.75f, 0.5f);
            // The position is reset to match the new pivot: 130 + 0.75 × 80 = 190 and 36 + 0.5 ×
            // 58 = 65, so the box stays where `TopLeft` put it.
            _countTxt.rectTransform.anchoredPosition = new Vector2(190f, -65f);
            _half = Ui.Txt(Body, "Half", HudFont.Serif, 24f, Ui.Orange, TextAlignmentOptions.Left);
            Ui.TopLeft(_half.rectTransform, 214f, 38f, GlyphAreaH, 26f);
            _half.text = "½";

            // The half mark pops around its left side.
            _half.rectTransform.pivot = new Vector2(0.3f, 0.5f);
            // The same correction for the half mark: 214 + 0.3 × 40 = 226 and 38 + 0.5 × 26 = 51.
            _half.rectTransform.anchoredPosition = new Vector2(226f, -51f);
            _label = Ui.AutoSize(Ui.Txt(Body, "Label", HudFont.Serif, 18f, Ui.Beige, TextAlignmentOptions.Left), 12f);
            Ui.TopLeft(_label.rectTransform, 215f, 63f, 107f, 24f);
            _hint = Ui.AutoSize(Ui.Txt(Body, "Hint", HudFont.Serif, 16f, Ui.Orange, TextAlignmentOptions.Left), 11f);
            // The hint occupies roughly the knot area, which only shows in automatic mode;
            // `ApplyMode` shows one or the other.
            Ui.TopLeft(_hint.rectTransform, CX, 104f, CW, 26f);

            // The knots passed, in rows below the counter: ten per row up to thirty, beyond that
            // three rows sharing the width.
            _glyphArea = Ui.TopLeft(Ui.Rect("Knots", Body), CX, 98f, CW, GlyphAreaH);
            Sprite knotArt = HudArt.Get("ui_knot.png");
            // The pool is built once; `SetGlyphs` later activates, sizes and places the entries,
            // so the position and size here are only initial.
            for (int i = 0; i < MaxGlyphs; i++)
            {
                // Without knot art, the knots are gold boxes.
                Image g = Ui.Img(_glyphArea, "Knot", knotArt, knotArt != null ? GlyphColor : Ui.Gold);
                Ui.CenterAt(g.rectTransform, 0f, 0f, 18f, 18f);
                g.preserveAspect = true;
                g.gameObject.SetActive(false);
                _glyphs[i] = g;
            }

            // The progress towards the next knot as a rope bar on a dark track; while the line
            // is still running out it shows the stray instead.
            _barRoot = Ui.TopLeft(Ui.Rect("RopeBar", Body), CX, 145f, BarW, 8f);
            // Dark track filling the whole bar.
            Ui.Stretch(Ui.Img(_barRoot, "Track", null, new Color(0.04f, 0.03f, 0.02f, 0.75f)).rectTransform);
            Image hl = Ui.Img(_barRoot, "TrackHighlight", null, new Color(1f, 0.9f, 0.7f, 0.08f));
            hl.rectTransform.anchorMin = new Vector2(0f, 0f);
            hl.rectTransform.anchorMax = new Vector2(1f, 0f);
            hl.rectTransform.pivot = new Vector2(0.5f, 1f);
            hl.rectTransform.anchoredPosition = new Vector2(0f, -1f);
            // A 1 px line hanging 1 px below the bar's bottom edge, 2 px wider than the bar.
            hl.rectTransform.sizeDelta = new Vector2(2f, 1f);

            // The rope art, sliced so it stretches along the bar.
            Sprite rope = HudArt.Rope;
            _barFillImg = Ui.Img(_barRoot, "Rope", rope, Color.white);
            if (rope != null)
            {
                // Sliced only when rope art exists; otherwise the fill is a plain white image.
                _barFillImg.type = Image.Type.Sliced;
            }

            _barFill = _barFillImg.rectTransform;
            // Pinned to the left edge and stretched to full height; `Tick` sets only its width,
            // `BarW * _bar`.
            _barFill.anchorMin = new Vector2(0f, 0f);
            _barFill.anchorMax = new Vector2(0f, 1f);
            _barFill.pivot = new Vector2(0f, 0.5f);
            _barFill.anchoredPosition = Vector2.zero;
            _barFill.sizeDelta = new Vector2(0f, 0f);

            // The half mark at the middle of the bar.
            _halfTick = Ui.Img(_barRoot, "HalfMark", null, new Color(1f, 0.9f, 0.7f, 0.45f));
            // Centered on the bar; `Tick` pulses its alpha and scale with the half mark's age.
            _halfTick.rectTransform.anchorMin = _halfTick.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _halfTick.rectTransform.sizeDelta = new Vector2(2f, 12f);

            // The next knot at the right end of the bar, in the same art as the knots passed.
            _endKnot = Ui.Img(_barRoot, "NextKnot", knotArt, knotArt != null ? GlyphColor : Ui.Gold);
            _endKnot.preserveAspect = true;
            _endKnot.rectTransform.anchorMin = _endKnot.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            _endKnot.rectTransform.sizeDelta = new Vector2(18f, 18f);
            // Anchored at the bar's right end and pushed 3 px past it; `Tick` scales and tints it.
            _endKnot.rectTransform.anchoredPosition = new Vector2(3f, 0f);

            // The line gauge in meters.
            _gauge = Ui.AutoSize(Ui.Txt(Body, "LineGauge", HudFont.Serif, 14f, Ui.BeigeDim, TextAlignmentOptions.Right), 10f);
            // `UpdateGauge` writes the text; the cache fields keep it from being rewritten every
            // snapshot.
            Ui.TopLeft(_gauge.rectTransform, CX, 155f, CW, 20f);
        }

        /// <summary>
        /// Reads the sand inlay boxes from ui_sand_layout.txt (rows of name, left, top, right,
        /// bottom in the glass box's coordinates, origin top left). Rows that do not parse are
        /// skipped; a missing or unreadable file keeps the defaults.
        /// </summary>
        private void LoadSandLayout()
        {
            try
            {
                string path = KnotLogPlugin.AssetPath(@"ui_sand_layout.txt");
                // With no file, both boxes keep their defaults.
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                string[] lines = System.IO.File.ReadAllLines(path);
                foreach (string row in lines)
                {
                    // Splitting on spaces and tabs with empty entries removed lets columns be
                    // aligned with any run of whitespace.
                    string[] t = row.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // The invariant culture parses 25.5 the same under any locale; a row with
                    // fewer than five fields or a non-number is skipped.
                    if (t.Length < 5 || !float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float left) ||
                        !float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float top) ||
                        !float.TryParse(t[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float right) ||
                        !float.TryParse(t[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float bottom))
                    {
                        continue; // skip any header line
                    }

                    // Corners become position and size, e.g. `top 25 23 103 95` gives the default
                    // top box 25, 23, 78 × 72.
                    Rect r = new Rect(left, top, right - left, bottom - top);
                    // Rows with zero or negative size and names other than top or bottom are
                    // ignored. A later row with the same name overrides an earlier one.
                    if (!(r.width <= 0f || r.height <= 0f) && t[0] == "top")
                    {
                        _topBox = r;
                    }
                    else if (!(r.width <= 0f || r.height <= 0f) && t[0] == "bottom")
                    {
                        _bottomBox = r;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A read failure only logs a warning; boxes not yet overridden keep their
                // defaults.
                KnotLogPlugin.Log?.LogWarning("[HUD] ui_sand_layout.txt unreadable, using defaults: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ Per-swing work

        /// <summary>
        /// Resets the panel before a throw: the glass stands upright again, the counter is
        /// empty, the bar is at zero. Called when a new throw starts without the log passing
        /// through Idle.
        /// </summary>
        public void Begin()
        {
            // Idle makes the next snapshot a phase change, so the status is rewritten. A Throwing
            // snapshot arriving from Idle does not call `Begin` again.
            _phase = LogPhase.Idle;
            // Forces `ApplyMode` on the next `Apply`, which also resets the count and gauge
            // caches.
            _modeApplied = false;
            _turned = false;
            _flipT = -1f;
            // A flip cut off midway would otherwise leave the glass tilted and swollen.
            _glass.localRotation = Quaternion.identity;
            Ui.Scale(_glass, GlassScale);
            _progress = 0f;
            _pending = 0;
            // The first snapshot afterwards writes the count without popping.
            _count = -1;
            _halfOn = false;
            _bar = _barTarget = 0f;
            _gaugeKind = -1;
            // Hides every knot image.
            SetGlyphs(0);
            _countAge = _halfAge = _endAge = 9f;
            // `_halfOn` was cleared above, so the hidden mark and the flag agree.
            Ui.SetActive(_half, false);
        }

        /// <summary>
        /// Applies the state snapshot from the simulator; the status and the glass turn change
        /// only on a phase transition.
        /// </summary>
        public void Apply(ChipLogView v)
        {
            // A new throw that arrives while the panel is in any phase other than Idle or Throwing
            // (e.g. Done or Stopped) resets the panel. From Idle or Throwing nothing needs
            // resetting.
            if (v.Phase == LogPhase.Throwing && _phase != LogPhase.Throwing && _phase != LogPhase.Idle)
            {
                Begin();
            }

            // Runs on the first snapshot after `Begin` or `Build` and on every mode switch;
            // `ApplyMode` sets `_count` to -1 so the count below is rewritten.
            if (!_modeApplied || v.Mode != _mode)
            {
                ApplyMode(v.Mode);
            }

            if (v.Phase != _phase)
            {
                if (v.Phase == LogPhase.Timing)
                {
                    // The flip plays only when timing starts right after the line runs out.
                    // Entering Timing from any other phase, Idle included, marks the glass turned
                    // with no animation.
                    if (_phase == LogPhase.Stray || _phase == LogPhase.Throwing)
                    {
                        _flipT = 0f; // the turn after the line comes tight
                    }
                    else
                    {
                        _turned = true; // Resume from Stopped: the glass keeps the position it had
                    }
                }

                _phase = v.Phase;
                // The status is rewritten only on a transition.
                SetStatus(_phase);
            }

            // Progress is clamped to 0..1 before it drives the fills and the stream.
            _progress = Mathf.Clamp01(Ui.Fin(v.GlassProgress, 0f));

            // A snapshot that already has sand run without a turn shows the glass turned.
            if (!_turned && _flipT < 0f && _progress > 0.02f)
            {
                _turned = true;
            }

            // The counter shows at full strength only in these four phases.
            bool counting = _phase == LogPhase.Timing || _phase == LogPhase.Stopped ||
                            _phase == LogPhase.Hauling || _phase == LogPhase.Done;
            // Negative counts show as 0. In automatic mode, `PulseKnot(4)` followed by a snapshot
            // with 3 knots still shows 4.
            int shown = _mode == CountingMode.Manual
                ? Mathf.Max(0, v.ManualCount)
                : Mathf.Max(Mathf.Max(0, v.KnotsPassed), _pending);
            if (shown != _count)
            {
                // Pops only when the count rises over an already shown value; the first write
                // after a reset (from -1) stays quiet.
                if (shown > _count && _count >= 0)
                {
                    Punch();
                }

                _count = shown;
                UpdateCountText();
                // In manual mode the label reads as counted. Otherwise the singular key is used
                // for exactly 1 and the plural for 0 or more than 1.
                Ui.Set(_label, _mode == CountingMode.Manual
                    ? HudLoc.Get("knotlog_hud_counted")
                    : HudLoc.Get(shown == 1 ? "knotlog_hud_knot" : "knotlog_hud_knots"));
            }

            Color counter = _countTxt.color;
            // Dimmed to 0.35 outside the counting phases unless a manual count is above 0. `Tick`
            // rewrites the color each frame but keeps this alpha.
            counter.a = counting || (_mode == CountingMode.Manual && _count > 0) ? 1f : 0.35f;
            if (counter.a != _countTxt.color.a)
            {
                _countTxt.color = counter;
            }

            // In manual mode `ApplyMode` hides the knots, the bar and the half mark, so none of
            // them is updated.
            if (_mode == CountingMode.Automatic)
            {
                SetGlyphs(shown);
                // The half mark shows while counting once the fraction to the next knot reaches
                // 0.5, and it pops when it appears.
                bool half = counting && Ui.Fin(v.FractionToNext, 0f) >= 0.5f;
                if (half != _halfOn)
                {
                    _halfOn = half;
                    Ui.SetActive(_half, half);
                    if (half)
                    {
                        _halfAge = 0f;
                    }
                }

                if (_phase == LogPhase.Stray || _phase == LogPhase.Throwing)
                {
                    _barStray = true;
                    // The bar fills with the line paid out over the stray length, e.g. 6 of 12 m
                    // gives 0.5. A stray of 0.01 m or less gives 0.
                    _barTarget = v.StrayLengthMeters > 0.01f
                        ? Mathf.Clamp01(Ui.Fin(v.PaidOutMeters / v.StrayLengthMeters, 0f))
                        : 0f;
                }
                else
                {
                    if (_barStray)
                    {
                        _barStray = false;
                        // Without this reset the bar would ease down from the stray fill instead
                        // of starting the knot measure at zero.
                        _bar = 0f; // the stray is out; the bar now measures towards the next knot
                    }

                    _barTarget = Mathf.Clamp01(Ui.Fin(v.FractionToNext, 0f));
                }
            }

            // Both gauge and tag compare with their caches, so calling them on every snapshot is
            // cheap.
            UpdateGauge(v);
            UpdateTag(v.GlassSeconds, v.LineMarkedForSeconds);
        }

        private void UpdateCountText()
        {
            // Invariant culture, so the digits never take locale grouping.
            Ui.Set(_countTxt, _count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A knot has passed, or the half mark was reached: the counter, the label, the knots
        /// and the end knot react at once, ahead of the next snapshot. Ignored in manual counting.
        /// </summary>
        public void PulseKnot(int knotNumber, bool half)
        {
            // In manual mode the count comes only from `ManualCount` in `Apply`.
            if (_mode == CountingMode.Manual)
            {
                return;
            }

            if (half)
            {
                _halfAge = 0f; // the half mark only; the count is unchanged
                return;
            }

            // `_pending` only rises, so a repeated or lower knot number leaves it unchanged.
            if (knotNumber > _pending)
            {
                _pending = knotNumber;
            }

            _endAge = 0f; // the end knot pops with every knot
            // For a knot not yet shown, the count, label, knots and bar update now instead of
            // waiting for the next snapshot. The bar snaps to 0 while `_barTarget` keeps its old
            // value until then.
            if (_pending > _count)
            {
                Punch();
                _count = _pending;
                UpdateCountText();
                Ui.Set(_label, HudLoc.Get(_count == 1 ? "knotlog_hud_knot" : "knotlog_hud_knots"));
                SetGlyphs(_count);
                _bar = 0f;
                return;
            }

            // Sets the age to 0.08 if it was larger, restarting the pop partway through so it is
            // weaker. A pop younger than 0.08 s is left alone.
            _countAge = Mathf.Min(_countAge, 0.08f); // a knot already counted: a shorter pop
        }

        /// <summary>
        /// Updates the glass tag while the panel is hidden; while it is shown, Apply keeps it
        /// current.
        /// </summary>
        public void SetIdleGlass(float glassSeconds, float lineMarkedFor)
        {
            // `Apply` refreshes the tag while the panel is shown, so it is updated here only when
            // `Show` is false.
            if (!Show)
            {
                UpdateTag(glassSeconds, lineMarkedFor);
            }
        }

        // ------------------------------------------------------------------ The clock

        /// <summary>
        /// One display frame of motion: the glass and its sand, the counter pop and glow, the
        /// half mark, the end knot, the rope bar following its target, and the new knots growing
        /// in.
        /// </summary>
        public void Tick(float dt)
        {
            // Accumulated for the stream and hint flicker.
            _time += dt;

            TickGlass(dt);

            _countAge += dt;
            // The pop fades over 0.45 s. At its peak the counter is 1.32 times its size, nearly
            // white, and the glow reaches alpha 0.5. The alpha set by `Apply` is kept.
            float pop = Anim.Decay(_countAge, 0.45f);
            Ui.Scale(_countTxt.rectTransform, 1f + 0.32f * pop);
            _countTxt.color = new Color(
                Mathf.Lerp(Ui.Gold.r, 1f, pop),
                Mathf.Lerp(Ui.Gold.g, 1f, pop),
                Mathf.Lerp(Ui.Gold.b, 0.92f, pop),
                _countTxt.color.a);
            Color gl = _countGlow.color;
            gl.a = 0.5f * pop;
            _countGlow.color = gl;

            _halfAge += dt;
            float half = Anim.Decay(_halfAge, 0.5f);
            // The half text scales only while shown, but the bar's tick pulses on every half
            // event.
            if (_halfOn)
            {
                Ui.Scale(_half.rectTransform, 1f + 0.6f * half);
            }

            Color tick = _halfTick.color;
            // The tick's alpha rests at 0.45 and reaches 1 at the peak of a pulse.
            tick.a = 0.45f + 0.55f * half;
            _halfTick.color = tick;
            Ui.Scale(_halfTick.rectTransform, 1f + 0.5f * half);

            _endAge += dt;
            float end = Anim.Decay(_endAge, 0.4f);
            Ui.Scale(_endKnot.rectTransform, 1f + 0.55f * end);
            // Red while the stray is measured; a pop lerps it towards a warm gold.
            Color ec = _barStray ? RagColor : GlyphColor;
            if (end > 0f)
            {
                ec = Color.Lerp(ec, new Color(1f, 0.85f, 0.5f, 1f), end);
            }

            _endKnot.color = ec;

            // A drop of more than 0.5 jumps instead of easing backwards. E.g. 0.9 to 0.3 snaps
            // because 0.3 < 0.4, while 0.9 to 0.5 eases at rate 14.
            _bar = _barTarget < _bar - 0.5f ? _barTarget : Anim.Damp(_bar, _barTarget, 14f, dt);
            _barFill.sizeDelta = new Vector2(BarW * _bar, 0f);
            // The rope is faded to 0.55 while it shows the stray; its color is written only when
            // that alpha changes.
            float alpha = _barStray ? 0.55f : 1f;
            if (_barFillImg.color.a != alpha)
            {
                _barFillImg.color = new Color(1f, 1f, 1f, alpha);
            }

            // Only knots younger than 0.6 s are animated. Each grows by `Anim.OutBack` over its
            // first 0.32 s and then holds scale 1, while its orange flash fades over 0.6 s.
            for (int i = 0; i < _glyphCount; i++)
            {
                if (_glyphAge[i] >= 0.6f)
                {
                    continue;
                }

                _glyphAge[i] += dt;
                float a = _glyphAge[i];
                float grow = a < 0.32f ? Anim.OutBack(a / 0.32f, 2.6f) : 1f;
                // The `Mathf.Max` keeps the scale from going negative.
                Ui.Scale(_glyphs[i].rectTransform, Mathf.Max(0f, grow));
                float flash = Anim.Decay(a, 0.6f);
                _glyphs[i].color = Color.Lerp(GlyphColor, new Color(1f, 0.72f, 0.3f, 1f), flash);
            }

            // The manual counting hint pulses slowly.
            if (_mode == CountingMode.Manual)
            {
                Color h = _hint.color;
                // Alpha swings between 0.35 and 0.95, one cycle about every 2.9 s (2π / 2.2).
                h.a = 0.65f + 0.3f * Mathf.Sin(_time * 2.2f);
                _hint.color = h;
            }
        }

        // ------------------------------------------------------------------ Internal helpers

        /// <summary>
        /// The glass: while it flips it turns half a round with a slight swell, showing all the
        /// sand below; once turned the fills follow the progress. The stream runs from the top
        /// box down to the sand in the bottom box while the glass is timing, with a flicker of
        /// width and opacity; otherwise it is hidden.
        /// </summary>
        private void TickGlass(float dt)
        {
            float top, bottom;
            // During the flip all sand sits in the bottom box while the glass turns 180° with up
            // to 10% swell at the midpoint. At the end the rotation resets and the fills switch to
            // `SandFill`: at progress 0 the top box is full, so the upside-down full bottom is
            // replaced by an upright full top without a visible jump.
            if (_flipT >= 0f)
            {
                _flipT += dt / FlipSeconds;
                float t = Mathf.Clamp01(_flipT);
                _glass.localRotation = Quaternion.Euler(0f, 0f, -180f * Anim.InOutCubic(t));
                Ui.Scale(_glass, GlassScale * (1f + 0.10f * Mathf.Sin(t * Mathf.PI)));
                top = 0f;
                bottom = 1f;
                if (_flipT >= 1f)
                {
                    _flipT = -1f;
                    _turned = true;
                    _glass.localRotation = Quaternion.identity;
                    Ui.Scale(_glass, GlassScale);
                    SandFill(_progress, out top, out bottom);
                }
            }
            else if (_turned)
            {
                SandFill(_progress, out top, out bottom);
            }
            else
            {
                // Before the turn the glass stands with all its sand below.
                top = 0f;
                bottom = 1f;
            }

            if (_sandTop.type == Image.Type.Filled)
            {
                _sandTop.fillAmount = top;
            }
            else
            {
                // Without artwork a box cannot fill partly; it shows while more than 2% of sand is
                // in it.
                Ui.SetActive(_sandTop, top > 0.02f); // no artwork: the box is shown or hidden
            }

            if (_sandBottom.type == Image.Type.Filled)
            {
                _sandBottom.fillAmount = bottom;
            }
            else
            {
                Ui.SetActive(_sandBottom, bottom > 0.02f);
            }

            // The stream runs only after the flip, while timing, and until progress reaches 0.995.
            bool streaming = _turned && _flipT < 0f && _phase == LogPhase.Timing && _progress < 0.995f;
            if (_stream.enabled != streaming)
            {
                _stream.enabled = streaming;
            }

            if (streaming)
            {
                float fromY = _topBox.yMax - 2f;
                // The stream reaches down to the sand surface. With the default boxes at progress
                // 0.75, the bottom fill is 0.5, so toY = 169 − 36 = 133. fromY is 93, so the
                // length is 41.
                float toY = _bottomBox.yMax - bottom * _bottomBox.height;
                float length = Mathf.Max(2f, toY - fromY + 1f);
                // Two multiplied sines give an irregular width between 1.6 and 2.8; the alpha
                // swings between 0.6 and 1.
                float wave = Mathf.Sin(_time * 41f) * Mathf.Sin(_time * 17f);
                _streamRt.sizeDelta = new Vector2(2.2f + 0.6f * wave, length);
                Color c = Ui.Sand;
                c.a = 0.8f + 0.2f * Mathf.Sin(_time * 29f);
                _stream.color = c;
            }
        }

        /// <summary>
        /// The fill fractions of the two boxes for the progress: the top box holds the square
        /// root of the remaining share, the bottom box the rest.
        /// </summary>
        private static void SandFill(float p, out float top, out float bottom)
        {
            // E.g. p = 0.75 gives top √0.25 = 0.5 and bottom 0.5; p = 0 gives 1 and 0. The clamp
            // keeps p above 1 at top 0.
            float r = Mathf.Sqrt(Mathf.Clamp01(1f - p));
            top = r;
            bottom = 1f - r;
        }

        private void Punch()
        {
            // Restarts the counter pop that `Tick` plays.
            _countAge = 0f;
        }

        private void ApplyMode(CountingMode mode)
        {
            _mode = mode;
            _modeApplied = true;
            bool manual = mode == CountingMode.Manual;
            // Manual mode hides the knots and the bar and shows the hint; automatic does the
            // reverse.
            Ui.SetActive(_glyphArea, !manual);
            Ui.SetActive(_barRoot, !manual);
            Ui.SetActive(_hint, manual);
            if (manual)
            {
                // Manual counting has no half mark; the hint names the count key.
                Ui.SetActive(_half, false);
                _halfOn = false;
                // Falls back to K when no count key setting exists.
                KeyCode key = Cfg.CountKey != null ? Cfg.CountKey.Value : KeyCode.K;
                Ui.Set(_hint, HudLoc.Format("knotlog_hud_counthint", HudLoc.KeyName(key)));
            }

            // Together with the gauge reset, makes the next `Apply` rewrite the count, the label
            // and the gauge for the new mode.
            _count = -1; // recounted on the first snapshot
            _gaugeKind = -1;
        }

        private void SetStatus(LogPhase p)
        {
            string key;
            Color c = Ui.Beige;
            // Each phase picks a text key and a color. Idle and any unlisted phase clear the
            // status and leave its color as it was.
            switch (p)
            {
                case LogPhase.Throwing:
                    key = "knotlog_hud_phase_throwing";
                    break;
                case LogPhase.Stray:
                    key = "knotlog_hud_phase_stray";
                    break;
                case LogPhase.Timing:
                    key = "knotlog_hud_phase_timing";
                    c = Ui.Orange;
                    break;
                case LogPhase.Stopped:
                    key = "knotlog_hud_phase_stopped";
                    c = Ui.Alarm;
                    break;
                case LogPhase.Hauling:
                    key = "knotlog_hud_phase_hauling";
                    c = Ui.BeigeDim;
                    break;
                case LogPhase.Done:
                    key = "knotlog_hud_phase_done";
                    c = Ui.BeigeDim;
                    break;
                default:
                    Ui.Set(_status, "");
                    return;
            }

            Ui.Set(_status, HudLoc.Get(key));
            _status.color = c;
        }

        private void SetGlyphs(int n)
        {
            // E.g. 31 knots give 11 columns and 80 give 27, so past 30 the knots always fit three
            // rows.
            n = Mathf.Clamp(n, 0, MaxGlyphs);
            int cols = n <= 30 ? 10 : Mathf.CeilToInt(n / 3f);
            // Returns early when neither the count nor the layout changed.
            if (n == _glyphCount && cols == _glyphCols)
            {
                return;
            }

            for (int i = n; i < _glyphCount; i++)
            {
                _glyphs[i].gameObject.SetActive(false);
            }

            // Newly shown knots start at age 0 and scale 0, so `Tick` grows them in.
            for (int i = _glyphCount; i < n; i++)
            {
                _glyphAge[i] = 0f;
                Ui.Scale(_glyphs[i].rectTransform, 0f);
                _glyphs[i].gameObject.SetActive(true);
            }

            _glyphCount = n;
            // Relays out every shown knot whenever any exist, so a change in column count moves
            // the old ones too.
            if (cols != _glyphCols || n > 0)
            {
                _glyphCols = cols;
                float step = CW / cols;
                // E.g. 10 columns: step 18.6, size 17.5, row height 12.55. 27 columns: step about
                // 6.9, size about 6.5, row height about 5.3.
                float size = Mathf.Min(17.5f, step * 0.95f);
                float rowH = Mathf.Min(GlyphAreaH / 3f, size * 0.66f + 1f);
                for (int i = 0; i < n; i++)
                {
                    RectTransform g = _glyphs[i].rectTransform;
                    // Knot i goes to column i % cols and row i / cols, centered in its cell, with
                    // rows running downward below a 1 px margin.
                    g.anchoredPosition = new Vector2((i % cols) * step + step * 0.5f,
                        -((i / cols) * rowH + rowH * 0.5f + 1f));
                    g.sizeDelta = new Vector2(size, size);
                }
            }
        }

        private void UpdateGauge(ChipLogView v)
        {
            int kind, a, b;
            // Hauling shows the meters left to haul in. Manual timing shows a running text without
            // numbers. Every other case shows meters paid out against line length.
            if (_phase == LogPhase.Hauling)
            {
                kind = 1;
                a = Mathf.RoundToInt(Mathf.Max(0f, Ui.Fin(v.HaulRemainingMeters, 0f)));
                b = 0;
            }
            else if (_mode == CountingMode.Manual && _phase == LogPhase.Timing)
            {
                kind = 2;
                a = b = 0;
            }
            else
            {
                kind = 0;
                a = Mathf.RoundToInt(Mathf.Max(0f, Ui.Fin(v.PaidOutMeters, 0f)));
                b = Mathf.RoundToInt(Mathf.Max(0f, Ui.Fin(v.LineLengthMeters, 0f)));
            }

            // The cache compares rounded meters, so 12.4 m to 12.6 m rewrites the text (12 to 13)
            // but 12.1 m to 12.4 m does not.
            if (kind == _gaugeKind && a == _gaugeA && b == _gaugeB)
            {
                return;
            }

            _gaugeKind = kind;
            _gaugeA = a;
            _gaugeB = b;
            switch (kind)
            {
                case 1:
                    Ui.Set(_gauge, HudLoc.Format("knotlog_hud_line_haul", a));
                    break;
                case 2:
                    Ui.Set(_gauge, HudLoc.Get("knotlog_hud_line_running"));
                    break;
                default:
                    Ui.Set(_gauge, HudLoc.Format("knotlog_hud_line", a, b));
                    break;
            }
        }

        /// <summary>
        /// The tag below the glass: the glass's seconds with the factor of the marked line,
        /// e.g. `30 s ×2`. The text is set only when seconds or factor change.
        /// </summary>
        private void UpdateTag(float glassSeconds, float lineMarkedFor)
        {
            // Non-positive seconds leave the tag as it is and also avoid dividing by zero below.
            if (glassSeconds <= 0f)
            {
                return;
            }

            // E.g. a line marked for 28 s with a 14 s glass gives factor 2. A non-positive marking
            // gives factor 1 and no suffix.
            float factor = lineMarkedFor > 0f ? lineMarkedFor / glassSeconds : 1f;
            if (System.Math.Abs(glassSeconds - _tagSeconds) < 0.01f &&
                System.Math.Abs(factor - _tagFactor) < 0.01f)
            {
                return;
            }

            _tagSeconds = glassSeconds;
            _tagFactor = factor;
            Ui.Set(_tag, HudLoc.Seconds(glassSeconds) + " s" + FactorSuffix(factor));
        }

        /// <summary>
        /// The factor part of the tag: empty for 1, `×` and a whole number, or `×` and the
        /// factor with one decimal.
        /// </summary>
        public static string FactorSuffix(float factor)
        {
            // Within 0.02 of 1 there is no suffix; within 0.02 of a whole number, e.g. 2.01, the
            // rounded whole number is shown. Otherwise the factor goes through `HudLoc.Num` with
            // format 0.#, e.g. 1.5.
            if (Mathf.Abs(factor - 1f) < 0.02f)
            {
                return "";
            }

            return Mathf.Abs(factor - Mathf.Round(factor)) < 0.02f
                ? " ×" + Mathf.RoundToInt(factor).ToString(CultureInfo.InvariantCulture)
                : " ×" + HudLoc.Num(factor, "0.#");
        }
    }
}
