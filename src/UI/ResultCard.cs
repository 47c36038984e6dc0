/*
 * Shows a card for one log reading. Present fills the header, then either lays out the
 * quarter-knot speed from separate pieces with up to four detail lines, or shows a title for no
 * way or an aborted log, and sizes the card to the lines used. Tick counts the readout time down,
 * switches to a slow fade when it runs out and plays the pop-in of the number and title while the
 * card is young. Hide and Recall change visibility between readings; Build must run first, since
 * all of these use the texts it creates.
 */
using System;
using KnotLog.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KnotLog.UI
{
    /// <summary>
    /// The log card shown after a reading: which log measured, what it read, and the details of the reading.
    /// The speed itself is the one thing you read first, so it is set large in gilt; the lines under it
    /// follow in smaller type.
    /// </summary>
    internal sealed class ResultCard : HudItem
    {
        public const float W = 340f;
        const float Pad = 18f;

        // the speed is one held quantity on its own line, set off above the breakdown rows so the number
        // reads first at a glance and the log's own detail at the level under it
        const float BigTop = 42f;     // where the big number's own box starts, below the header and its divider
        /// <summary>
        /// With BigTop 42 the number's box ends at 102, and the first detail line starts 4 px
        /// lower, at 106.
        /// </summary>
        const float BigH = 60;
        const float LineH = 20f;
        /// <summary>
        /// Four is the most Present fills: line ran out, exact/metric, glass details and manual
        /// feedback.
        /// </summary>
        const int MaxLines = 4;

        // how long the card stays when nothing happens
        public const float FadeSeconds = 4f;

        // a hidden card goes quickly, so the old reading does not linger
        const float QuickFadeRate = 2.8f;

        Image _icon, _glow, _divider;
        TextMeshProUGUI _source, _stamp;
        TextMeshProUGUI _prefix, _whole, _frac, _unit;   // the speed, built up out of pieces we can style
        TextMeshProUGUI _title;                          // "no way on her" and friends take its place
        readonly TextMeshProUGUI[] _lines = new TextMeshProUGUI[MaxLines];
        Sprite _chipIcon, _patentIcon;

        float _remaining;
        /// <summary>
        /// Ages of 2 or more skip the pop-in in Tick, so 9 means no animation until a punch Present
        /// sets it to 0.
        /// </summary>
        float _age = 9f;
        bool _slowFade;                       // fading out slowly after the readout time ran out

        // the line the pieces of the speed are centred on, measured down from the card's top
        const float Baseline = 90f;

        /// <summary>Seconds of readout left before the card starts to fade.</summary>
        public float Remaining => Show ? _remaining : 0f;

        /// <summary>True once the readout time is out and the card is slowly fading.</summary>
        public bool Fading => !Show && _slowFade && V > 0f;

        public void Build(Transform parent)
        {
            // The 150 px height is only a start; Present sets the real height from the number of
            // lines.
            CreateRoot(parent, "ResultCard", W, 150f);
            FadeInRate = 4.5f;
            FadeOutRate = 1.4f;
            Ui.PanelWithShadow(Body, 1, 1);

            // ---- header row: which log measured, and when --------------------------
            _chipIcon = HudArt.Get("icon_chiplog.png");
            _patentIcon = HudArt.Get("icon_patentlog.png");
            // The chip icon is a placeholder until Present picks the icon for each result.
            _icon = Ui.Img(Body, "Icon", _chipIcon, Color.white);
            _icon.preserveAspect = true;
            Ui.TopLeft(_icon.rectTransform, 16, 12, 26, 26);
            _source = Ui.Txt(Body, "Source", HudFont.Norse, 18f, Ui.Beige, TextAlignmentOptions.Left);
            Ui.TopLeft(_source.rectTransform, 48, 13, 150, 24);
            _stamp = Ui.AutoSize(Ui.Txt(Body, "Stamp", HudFont.Serif, 14f, Ui.BeigeDim, TextAlignmentOptions.Right), 10f);
            // The stamp box is right-aligned and ends at W - Pad, level with the divider's right
            // end.
            Ui.TopLeft(_stamp.rectTransform, W - Pad - 130, 14, 130, 22);

            _divider = Ui.Img(Body, "Divider", null, new Color(1f, 0.9f, 0.7f, 0.14f));
            Ui.TopLeft(_divider.rectTransform, Pad, 40, W - 2 * Pad, 1f);

            // ---- the reading: the only gilt thing on the card -----------------------
            _glow = Ui.Img(Body, "Glow", HudArt.Glow, new Color(1f, 0.7f, 0.3f, 0f));
            // The glow starts fully transparent; Tick raises its alpha only during a pop-in, and
            // LayoutBig moves it behind the drawn number.
            Ui.CenterAt(_glow.rectTransform, 88, 72, 220, 110);

            _prefix = BigPart("Prefix", HudFont.Serif, 34f, Ui.Gold);
            _whole = BigPart("Whole", HudFont.Serif, 54f, Ui.Gold);
            _whole.fontStyle = FontStyles.Bold;
            // the quarter fraction: ¼, ½ or ¾
            _frac = BigPart("Fraction", HudFont.Serif, 36f, Ui.Gold);
            _unit = BigPart("Unit", HudFont.Serif, 21f, Ui.Beige);

            // The title fills the number's band (46 to 98 px) and is shown instead of it for
            // no-way and aborted results.
            _title = Ui.AutoSize(Ui.Txt(Body, "Title", HudFont.Norse, 32f, Ui.Gold, TextAlignmentOptions.Left), 18f);
            Ui.TopLeft(_title.rectTransform, Pad, 46, W - 2 * Pad, 52);

            // ---- the breakdown beneath it ---------------------------------------------
            for (int i = 0; i < MaxLines; i++)
            {
                var t = Ui.AutoSize(Ui.Txt(Body, "Line" + i, HudFont.Serif, 15f, Ui.Beige, TextAlignmentOptions.Left), 10f);
                // The y given here is replaced by SetLine, which stacks the lines under the number
                // band.
                Ui.TopLeft(t.rectTransform, Pad, 0, W - 2 * Pad, LineH);
                _lines[i] = t;
            }
            FinishBuild();
        }

        TextMeshProUGUI BigPart(string name, HudFont font, float size, Color c)
        {
            var t = Ui.Txt(Body, name, font, size, c, TextAlignmentOptions.BaselineLeft);
            // Only x, y and height matter here; Part later sets each piece's width, pivot and
            // position.
            Ui.TopLeft(t.rectTransform, Pad, BigTop, 10, BigH);   // width set per text in LayoutBig
            return t;
        }

        public void Present(LogResult r, float seconds, bool punch)
        {
            Show = true;
            _slowFade = false;
            Rt.gameObject.SetActive(true);
            // The readout lasts at least half a second, even if seconds is zero or negative.
            _remaining = Mathf.Max(0.5f, seconds);
            // punch restarts the pop-in from age 0; otherwise a pop-in still running is moved to its
            // end, where the next Tick settles glow and scale, and a finished one stays finished.
            _age = punch ? 0f : Mathf.Max(_age, 1.99f);

            bool chip = r.Source == LogSource.ChipLog;
            var icon = chip ? _chipIcon : _patentIcon;
            _icon.sprite = icon;
            _icon.enabled = icon != null;
            // Without an icon the source name moves left to the padding, so no gap is left.
            _source.rectTransform.anchoredPosition = new Vector2(icon != null ? 48 : Pad, -13);
            Ui.Set(_source, HudLoc.Get(chip ? "knotlog_hud_chiplog" : "knotlog_hud_patentlog"));
            Ui.Set(_stamp, r.Stamp ?? "");

            int n = 0;
            // Only a measured reading or a run-out line gets a number; NoWay gets its own title
            // and every other kind is shown as aborted.
            bool number = r.Kind == LogResultKind.Normal || r.Kind == LogResultKind.LineRanOut;
            SetBigVisible(number);
            if (number)
            {
                string q = LogMath.FormatQuarterKnots(r.Knots);

                // "12 ½" → "12" and "½"; a lone "½" has no whole part
                string whole = q, frac = "";
                int space = q.IndexOf(' ');
                // A string with no space and no lone fraction, such as "12", stays whole with an
                // empty fraction.
                if (space >= 0)
                {
                    whole = q.Substring(0, space);
                    frac = q.Substring(space + 1);
                }
                else if (q.Length == 1 && (q[0] == '¼' || q[0] == '½' || q[0] == '¾'))
                {
                    whole = "";
                    frac = q;
                }

                // Singular only for a rounded speed above 0 and up to 1: 0.75 and 1 read "knot", 0
                // and 1.25 read "knots"; a negative speed counts as 0.
                double kn = LogMath.RoundToQuarter(Math.Max(0, r.Knots));
                // A line that ran out gets a ">" prefix, matching its "faster still" line.
                LayoutBig(r.Kind == LogResultKind.LineRanOut ? ">" : "", whole, frac,
                    HudLoc.Get(kn <= 1 && kn > 0 ? "knotlog_hud_knot" : "knotlog_hud_knots"));
                if (r.Kind == LogResultKind.LineRanOut) SetLine(n++, HudLoc.Get("knotlog_hud_lineranout"), Ui.Alarm);

                string exact = ShowExact ? HudLoc.Format("knotlog_hud_exact", HudLoc.Num(r.Knots, "0.0")) : null;
                string metric = ShowMetric ? HudLoc.Format("knotlog_hud_metric",
                    HudLoc.Num(r.MetersPerSecond, "0.0"), HudLoc.Num(r.Kmh, "0.0")) : null;
                // Exact and metric share one line: both joined by a dot, or whichever one is
                // enabled on its own.
                if (exact != null || metric != null)
                    SetLine(n++, exact == null || metric == null ? (exact ?? metric) : exact + "  ·  " + metric, Ui.Beige);

                // Glass details appear only with a positive glass time.
                if (r.GlassSeconds > 0)
                    SetLine(n++, HudLoc.Format("knotlog_hud_details", HudLoc.Seconds(r.GlassSeconds), HudLoc.Num(r.MeasuredLineMeters, "0.0")), Ui.BeigeDim);

                if (r.Mode == CountingMode.Manual)
                {
                    // Orange when the hand count differs from the true count, gold when it
                    // matches.
                    if (r.KnotsCounted != r.TrueKnotsCounted)
                        SetLine(n++, HudLoc.Format("knotlog_hud_manual_diff", r.KnotsCounted, r.TrueKnotsCounted), Ui.Orange);
                    else
                        SetLine(n++, HudLoc.Format("knotlog_hud_manual_ok", r.KnotsCounted), Ui.Gold);
                }
            }
            else if (r.Kind == LogResultKind.NoWay)
            {
                Ui.Set(_title, HudLoc.Get("knotlog_hud_noway"));
                _title.color = Ui.Gold;
                SetLine(n++, HudLoc.Get("knotlog_hud_noway_sub"), Ui.BeigeDim);
            }
            else
            {
                Ui.Set(_title, HudLoc.Get("knotlog_hud_aborted"));
                _title.color = Ui.BeigeDim;
                SetLine(n++, HudLoc.Get("knotlog_hud_aborted_sub"), Ui.BeigeDim);
            }
            // Lines left over from an earlier reading are hidden.
            for (int i = n; i < MaxLines; i++) Ui.SetActive(_lines[i], false);
            // Height is 42 + 60 + 4 + 20n + 14 = 120 + 20n; three lines give 180 px.
            SetHeight(BigTop + BigH + 4 + n * LineH + 14f);
        }

        /// <summary>Fades the card out quickly.</summary>
        public void Hide()
        {
            Show = false;
            _slowFade = false;
            // 2.8 is far quicker than the 0.25 slow fade, and _slowFade stays false, so Fading
            // reports false while the card goes.
            FadeOutRate = QuickFadeRate;
        }

        /// <summary>Shows the card again for at least the given seconds.</summary>
        public void Recall(float seconds)
        {
            Show = true;
            _slowFade = false;
            // Only lengthens the readout: with 3 s left, Recall(1) keeps 3 s.
            _remaining = Mathf.Max(_remaining, seconds);
        }

        public void Tick(float dt)
        {
            if (Show)
            {
                _remaining -= dt;
                // When time runs out Show goes false with the slow rate and _slowFade set, the
                // state that Fading reports.
                if (_remaining <= 0)
                {
                    // the readout time is up: let the card fade out slowly
                    Show = false;
                    _slowFade = true;
                    FadeOutRate = 0.25f;
                }
            }

            // the speed pops in with a little glow and overshoot, then settles for the rest of the readout
            if (_age < 2f)
            {
                // The pop-in runs until age reaches 2 s, then glow and scale are left alone.
                _age += dt;
                float p = Anim.Decay(_age, 1.1f);
                var gc = _glow.color;
                gc.a = 0.55f * p;
                _glow.color = gc;
                // Scale is 1 plus 0.18 times a decay with 0.5 as its second argument, applied to
                // both the whole number and the title, so whichever is shown pops.
                float k = 1f + 0.18f * Anim.Decay(_age, 0.5f);
                Ui.Scale(_whole.rectTransform, k);
                Ui.Scale(_title.rectTransform, k);
            }
        }

        /// <summary>
        /// A missing config entry counts as on.
        /// </summary>
        static bool ShowExact => Cfg.ShowExactReading == null || Cfg.ShowExactReading.Value;
        static bool ShowMetric => Cfg.ShowMetric == null || Cfg.ShowMetric.Value;

        void SetBigVisible(bool number)
        {
            Ui.SetActive(_prefix, number);
            Ui.SetActive(_whole, number);
            Ui.SetActive(_frac, number);
            Ui.SetActive(_unit, number);
            Ui.SetActive(_title, !number);
        }

        /// <summary>Lays the speed out as prefix + whole + fraction + unit, left to right, and puts the glow behind it.</summary>
        void LayoutBig(string prefix, string whole, string frac, string unit)
        {
            // Each Part returns the next x, so empty pieces take no room: with gaps of 6, 4 and 8,
            // "12" starts at 18 and "½" at 18 + its width + 4.
            float x = Pad;
            x = Part(_prefix, prefix, x, 6);
            x = Part(_whole, whole, x, 4);
            x = Part(_frac, frac, x, 8);
            // With neither whole nor fraction, "0" is drawn at the padding and x moves past it so
            // the unit follows.
            if (whole.Length == 0 && frac.Length == 0) x = Part(_whole, "0", Pad, 8);
            Part(_unit, unit, x + 2, 0);
            // The glow is centred on the middle of the drawn run, moved 10 px right, at 72 px
            // down.
            _glow.rectTransform.anchoredPosition = new Vector2(Pad + (x - Pad) * 0.5f + 10, -72);
        }

        // lay one piece of the speed out at x, size it to its own text, and hand back the x where the next one starts
        static float Part(TextMeshProUGUI t, string s, float x, float gap)
        {
            // An empty piece is hidden and leaves x unchanged.
            if (string.IsNullOrEmpty(s)) { Ui.SetActive(t, false); return x; }
            Ui.SetActive(t, true);
            Ui.Set(t, s);
            // The width is at least 4 px, and the box gets 2 px more.
            float w = Mathf.Max(4, t.GetPreferredValues(s).x);
            var rt = t.rectTransform;
            rt.pivot = new Vector2(0, 0.5f);
            rt.sizeDelta = new Vector2(w + 2, BigH);
            rt.anchoredPosition = new Vector2(x, -Baseline);
            return x + w + gap;
        }

        void SetLine(int i, string text, Color c)
        {
            // Indexes past the fourth line are dropped.
            if (i >= MaxLines) return;
            var t = _lines[i];
            Ui.SetActive(t, true);
            Ui.Set(t, text);
            t.color = c;
            t.rectTransform.anchoredPosition = new Vector2(Pad, -(BigTop + BigH + 4 + i * LineH));
        }
    }
}
