/*
 * Draws the patent log's gauge and feeds it from a PatentLogView. Build creates the faceplate,
 * needle, odometer wheels and two text lines once. Apply copies the view's numbers into fields and
 * rewrites the speed and lower texts only when their rounded values or mode change. Tick animates
 * from those fields each frame: it drives the needle through a spring, dims the gauge while the
 * log is not fully out, pulses the lower line and rolls the odometer. Build must run before Apply
 * or Tick, since both use the objects it creates.
 */
using System;
using KnotLog.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace KnotLog.UI
{
    /// <summary>
    /// The standing gauge of the patent log: a brass faceplate whose red needle shows the speed up to 20 knots,
    /// with an odometer window that counts the trip in miles and tenths. The needle trembles with the rotor's
    /// revolutions while the log is fully streamed, and the gauge dims while the log is paid out or hauled in.
    /// </summary>
    internal sealed class PatentDial : HudItem
    {
        public const float W = 170f;
        public const float H = 228;

        /// <summary>
        /// 256 × 0.625 = 160, so the faceplate ends up 160 px across inside the 170 px wide panel.
        /// </summary>
        const float DialScale = 0.625f;   // the faceplate art is 256 px, drawn here small on the panel
        /// <summary>
        /// Full scale of the needle; faster readings still appear in the speed text but leave the
        /// needle at the end of its sweep.
        /// </summary>
        const float MaxKnots = 20f;

        // the glyphs shown on the odometer wheels
        static readonly string[] Digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        static readonly Color DigitColor = new Color(0.94f, 0.91f, 0.83f, 1f);
        static readonly Color Dimmed = new Color(0.50f, 0.48f, 0.45f, 1f);

        /// <summary>
        /// Height of one digit cell; SetWheel moves a digit by this much for a full roll.
        /// </summary>
        const float DigitH = 22f;

        // one rolling digit of the odometer: the digit shown and the one that rolls in after it
        sealed class Wheel
        {
            public RectTransform Cur, Next;
            public TextMeshProUGUI CurT, NextT;
            /// <summary>
            /// Digit and Roll start at -1, which no real digit or roll matches, so the first
            /// SetWheel always writes both texts and both positions.
            /// </summary>
            public int Digit = -1;
            public float Roll = -1f;
        }
        /// <summary>
        /// Index 0 is the hundreds wheel and index 3 the tenths wheel, the one over the red
        /// backing.
        /// </summary>
        readonly Wheel[] _wheels = new Wheel[4];

        Image _face, _needle, _needleShadow, _hub;
        RectTransform _needleRt, _needleShadowRt;
        TextMeshProUGUI _title, _speed, _sub;
        Spring _spring;
        bool _springInit;
        float _knots;
        float _rps;
        float _time;
        /// <summary>
        /// _trip drives the odometer wheels and _total the lower "total" text; Miles has already
        /// made both finite, non-negative and at most 1e9.
        /// </summary>
        double _trip;
        double _total;
        /// <summary>
        /// Set by Apply from the direction the deployment last moved, and kept while it stands
        /// still.
        /// </summary>
        bool _hauling;
        float _dim;

        float _deploy = 1f;                 // how far the log is streamed (1 = fully out)
        float _lastDeploy = -1f;            // where it was on the last tick, to tell streaming from hauling
        float _lastDim = -1f;               // so the needle is not recoloured every frame for nothing
        /// <summary>
        /// The MinValue starts match no real key, so the first Apply always writes the speed and
        /// lower texts.
        /// </summary>
        int _speedKey = int.MinValue;       // the window is not rewritten every frame for a number
        int _subKey = int.MinValue;
        long _totalKey = long.MinValue;

        public void Build(Transform parent)
        {
            CreateRoot(parent, "PatentLogDial", W, H);
            FadeInRate = 4f;
            FadeOutRate = 2f;

            _title = Ui.Txt(Body, "Title", HudFont.Norse, 19f, Ui.Beige, TextAlignmentOptions.Center);
            Ui.TopLeft(_title.rectTransform, 0, 0, W, 24f);
            _title.text = HudLoc.Get("knotlog_hud_patentlog");

            // The dial is laid out in the art's own 256 px space around (85, 106) on the panel and
            // then scaled as a whole, so the offsets below are in art pixels.
            var dial = Ui.CenterAt(Ui.Rect("Dial", Body), 85f, 106f, 256f, 256f);
            Ui.Scale(dial, DialScale);

            var faceSprite = HudArt.Get("ui_dial_face.png");
            // With no faceplate art the glow sprite and a plain brass colour stand in, and the
            // shadow is made darker.
            Ui.TopLeft(Ui.Img(dial, "Shadow",
                faceSprite != null ? faceSprite : HudArt.Glow,
                new Color(0, 0, 0, faceSprite != null ? 0.45f : 0.6f)).rectTransform, 6, 9, 256f, 256f);
            // the odometer sits on the faceplate, under the needle
            _face = Ui.Img(dial, "Face",
                faceSprite != null ? faceSprite : HudArt.Glow,
                faceSprite != null ? Color.white : new Color(0.85f, 0.80f, 0.65f, 1f));
            Ui.TopLeft(_face.rectTransform, 0, 0, 256f, 256f);
            BuildOdometer(dial);

            var needleSprite = HudArt.Get("ui_dial_needle.png");
            _needleShadow = Ui.Img(dial, "NeedleShadow", needleSprite, new Color(0, 0, 0, 0.35f));
            // The shadow is centred 3 px right and 5 px down of the pivot at (128, 128), so it
            // falls under the needle.
            _needleShadowRt = Ui.CenterAt(_needleShadow.rectTransform, 131f, 133f, 256f, 256f);
            _needle = Ui.Img(dial, "Needle", needleSprite, Color.white);
            // the needle turns on the dial's pivot; without its art a plain bar and hub stand in for it
            _needleRt = Ui.CenterAt(_needle.rectTransform, 128f, 128f, 256f, 256f);
            if (needleSprite == null)
            {
                // The fallback bar is 5 by 180 art px, reaching 90 px each side of the pivot,
                // since it rotates about its own centre.
                _needleRt.sizeDelta = new Vector2(5f, 180f);
                _needle.color = new Color(0.7f, 0.12f, 0.08f, 1f);
                _needleShadowRt.sizeDelta = new Vector2(5f, 180f);
                _hub = Ui.Img(dial, "Hub", HudArt.Glow, new Color(0.25f, 0.18f, 0.10f, 1f));
                Ui.CenterAt(_hub.rectTransform, 128f, 128f, 30f, 30f);
            }
            var glare = Ui.Img(dial, "Glare", HudArt.Glow, new Color(1f, 1f, 1f, 0.07f));
            Ui.CenterAt(glare.rectTransform, 100f, 78f, 150f, 96f);
            glare.rectTransform.localRotation = Quaternion.Euler(0, 0, 28f);

            _speed = Ui.Txt(Body, "Speed", HudFont.Serif, 17f, Ui.Gold, TextAlignmentOptions.Center);
            Ui.TopLeft(_speed.rectTransform, 0, 188, W, 20f);
            _sub = Ui.AutoSize(Ui.Txt(Body, "Sub", HudFont.Serif, 13f, Ui.BeigeDim, TextAlignmentOptions.Center), 10f);
            Ui.TopLeft(_sub.rectTransform, 0, 207, W, 18f);

            // Puts the needle on the zero mark before the first Tick, so a freshly built gauge
            // does not show it upright.
            SetNeedle(-135f);
            FinishBuild();
        }

        // the odometer window at the bottom of the faceplate: four rolling digits
        void BuildOdometer(RectTransform dial)
        {
            var win = Ui.TopLeft(Ui.Rect("Odometer", dial), 98f, 172f, 60f, DigitH);      // centred on the pivot
            // Slots are 13 px wide; the gap from 41 (p[2] + 13) to 46 holds the decimal separator,
            // giving three whole digits before it and the tenths after.
            float[] p = { 1f, 14.5f, 28f, 46f };                                          // four digit slots
            Ui.TopLeft(Ui.Img(win, "TenthsBack", null, new Color(0.42f, 0.07f, 0.05f, 0.95f)).rectTransform,
                p[3] - 0.5f, 1f, 14f, 20f);                                               // the tenths digit's backing

            for (int i = 0; i < 4; i++)
            {
                var cell = Ui.TopLeft(Ui.Rect("Wheel" + i, win), p[i], 0f, 13f, DigitH);
                cell.gameObject.AddComponent<RectMask2D>();                               // only the open window of faceplate
                _wheels[i] = new Wheel
                {
                    CurT = DigitText(cell, "Cur"), NextT = DigitText(cell, "Next"),
                    Cur = null, Next = null
                };
                _wheels[i].Cur = _wheels[i].CurT.rectTransform;
                _wheels[i].Next = _wheels[i].NextT.rectTransform;
            }
            var dot = Ui.Txt(win, "Dot", HudFont.Plain, 16f, DigitColor, TextAlignmentOptions.Center);
            Ui.TopLeft(dot.rectTransform, p[2] + 13f, 0, p[3] - p[2] - 13f, DigitH);
            // The separator comes from HudLoc.Culture, the same culture object the HudLoc texts
            // are tied to.
            dot.text = HudLoc.Culture.NumberFormat.NumberDecimalSeparator;
            // the gloss of the brass drum laid over the figures, so the window reads as curved glass
            Ui.Stretch(Ui.Img(win, "DrumShade", HudArt.Drum, Color.white).rectTransform, 0, 0, 0, 0);
        }

        // one digit text, centred in its wheel cell; SetWheel moves it up and the next digit in from below
        static TextMeshProUGUI DigitText(RectTransform cell, string name)
        {
            var t = Ui.Txt(cell, name, HudFont.Plain, 18f, DigitColor, TextAlignmentOptions.Center);
            t.rectTransform.anchorMin = new Vector2(0, 0.5f);
            t.rectTransform.anchorMax = new Vector2(1, 0.5f);
            t.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            t.rectTransform.sizeDelta = new Vector2(0, DigitH);
            t.rectTransform.anchoredPosition = Vector2.zero;
            t.text = "0";
            return t;
        }

        public void Apply(PatentLogView v)
        {
            // Knots is limited to 0–999 here; the needle is clamped to 20 separately in Tick.
            _knots = Mathf.Clamp(Ui.Fin(v.Knots, 0f), 0f, 999f);
            _rps = Ui.Fin(v.RotorRevolutionsPerSecond, 0f);
            _trip = Miles(v.TripMiles);
            _total = Miles(v.TotalMiles);
            float d = Mathf.Clamp01(Ui.Fin(v.Deployment, 1f));
            // The first call has no previous value (_lastDeploy is -1), so no direction is
            // inferred; changes under 1e-4 leave _hauling as it was.
            if (_lastDeploy >= 0)
            {
                if (d < _lastDeploy - 1e-4f) _hauling = true;        // the windlass gained ground: heaving in
                else if (d > _lastDeploy + 1e-4f) _hauling = false;  // out again: paying out
            }
            _lastDeploy = d;
            _deploy = d;

            // Speed is keyed in tenths: 7.46 kn gives 75 and shows "7.5 kn", so the text changes
            // only when the shown tenth does.
            int speedKey = Mathf.RoundToInt(Mathf.Max(0, _knots) * 10f);
            if (speedKey != _speedKey)
            {
                _speedKey = speedKey;
                Ui.Set(_speed, HudLoc.Num(speedKey / 10.0, "0.0") + " " + HudLoc.Get("knotlog_hud_kn"));
            }
            // Mode 0 is fully streamed (deployment at least 0.999), 1 paying out, 2 hauling in;
            // the same value, kept in _subKey, tells Tick whether to pulse.
            int mode = _deploy < 0.999f ? (_hauling ? 2 : 1) : 0;
            // The total is floored to tenths, not rounded: 12.37 nm gives key 123 and reads
            // "12.3".
            long totalKey = (long)Math.Floor(_total * 10);
            // While streaming or hauling only a mode change rewrites the text; at rest a new tenth
            // of total does too.
            if (mode != _subKey || (mode == 0 && totalKey != _totalKey))
            {
                _subKey = mode;
                _totalKey = totalKey;
                Ui.Set(_sub, mode == 1 ? HudLoc.Get("knotlog_hud_patent_streaming")
                           : mode == 2 ? HudLoc.Get("knotlog_hud_patent_hauling")
                           : HudLoc.Format("knotlog_hud_total", HudLoc.Num(totalKey / 10.0, "0.0")));
            }
        }

        // a reading we cannot count reads zero, a negative one zero too, and a huge one is capped
        static double Miles(double m)
        {
            if (double.IsNaN(m) || double.IsInfinity(m)) return 0;
            return Math.Min(Math.Max(0, m), 1e9);
        }

        public void Tick(float dt)
        {
            _time += dt;
            // target = -135 + 270 × kn / 20, so 0 kn points at -135°, 10 kn straight up at 0°, and
            // 20 kn or more at +135°.
            float kn = Mathf.Clamp(_knots, 0f, MaxKnots);
            float target = -135f + 270f * kn / MaxKnots;
            // Seeding the spring at the zero mark makes the needle's first motion start from rest
            // at zero.
            if (!_springInit) { _springInit = true; _spring.X = -135f; _spring.V = 0f; }
            _spring.Step(target, 6.5f, 0.68f, dt);
            // The needle shows the spring's X, not the target itself.
            float shown = _spring.X;
            // Tremble only while the rotor turns and the log is fully out; the two sines at 23 and
            // 37 rad/s give at most 0.4°, scaled down below one revolution per second.
            if (_rps > 0.01f && _deploy >= 0.999f)
            {
                float shake = (Mathf.Sin(_time * 23f) * 0.25f + Mathf.Sin(_time * 37f + 1.3f) * 0.15f)
                              * Mathf.Clamp01(_rps);
                shown += shake;
            }
            // The clamp is 7° wider than the ±135° scale, so an overshoot or tremble can show
            // slightly past either end.
            SetNeedle(Mathf.Clamp(shown, -142f, 142f));

            // the faceplate darkens while the log is not fully streamed, so the gauge never reads as running
            _dim = Anim.Damp(_dim, _deploy < 0.999f ? 1f : 0f, 5f, dt);
            // _lastDim starts at -1, so the first tick always applies the tint; after that colours
            // change only when the dim moves more than 0.002.
            if (Mathf.Abs(_dim - _lastDim) > 0.002f)
            {
                _lastDim = _dim;
                Color tint = Color.Lerp(Color.white, Dimmed, _dim);
                _face.color = tint;
                // With needle art (no hub) the needle takes the face's tint; the fallback bar
                // fades from its red toward Dimmed instead.
                _needle.color = _hub != null ? Color.Lerp(new Color(0.7f, 0.12f, 0.08f, 1f), Dimmed, _dim) : tint;
                // The speed text's alpha falls from 1 to 0.5 as the gauge dims.
                var sc = _speed.color; sc.a = 1f - 0.5f * _dim; _speed.color = sc;
            }

            // the lower line shows the total at rest and pulses while the log is streamed or hauled in
            if (_subKey != 0)
            {
                var c = _sub.color;
                // Alpha swings between 0.2 and 0.9, one cycle about every 2.1 s at 3 rad/s.
                c.a = 0.55f + 0.35f * Mathf.Sin(_time * 3f);
                _sub.color = c;
            }
            else if (_sub.color.a != Ui.BeigeDim.a) _sub.color = Ui.BeigeDim;

            TickOdometer();
        }

        void SetNeedle(float clockwiseDeg)
        {
            // In Unity a positive z rotation turns counterclockwise, so the angle is negated to
            // make positive values turn the needle clockwise.
            var q = Quaternion.Euler(0, 0, -clockwiseDeg);
            _needleRt.localRotation = q;
            _needleShadowRt.localRotation = q;
        }

        // the odometer reads the current trip in tenths of a mile, wrapped at 1000 miles. The last wheel rolls
        // over during the final quarter of each tenth, smoothed by `Anim.Smooth`; a wheel above rolls with it
        // only while every wheel below it shows 9.
        void TickOdometer()
        {
            // Example: a trip of 1234.56 nm wraps to 234.56, giving t = 2345.6, whole 2345 and
            // carry 0.6; the wheels read 2, 3, 4 and tenths 5.
            double t = _trip % 1000.0 * 10.0;     // tenths of a mile, wrapped onto the four visible digits
            double whole = Math.Floor(t);
            float carry = (float)(t - whole);     // how far the ship is through the current tenth
            long v = (long)whole;

            // Only a carry above 0.75 gives a positive argument: at 0.95 it is 0.8, which
            // Anim.Smooth turns into the tenths wheel's roll.
            float roll = Anim.Smooth((carry - 0.75f) / 0.25f);
            // Walks from the tenths wheel up, taking one digit per wheel from v. With t = 129.95
            // the tenths wheel shows 9 and rolls, so the units wheel (2) rolls with it, and since
            // 2 is not 9 the tens wheel gets 0.
            for (int i = 3; i >= 0; i--)
            {
                int d = (int)(v % 10); v /= 10;
                SetWheel(_wheels[i], d, roll);
                roll = d == 9 ? roll : 0f;
            }
        }

        static void SetWheel(Wheel w, int digit, float roll)
        {
            // Next always holds the following digit, with 9 followed by 0, so a roll brings in the
            // digit the wheel is about to reach.
            if (digit != w.Digit) { w.Digit = digit; w.CurT.text = Digits[digit]; w.NextT.text = Digits[(digit + 1) % 10]; }
            if (roll != w.Roll)
            {
                w.Roll = roll;
                // At roll 0 Cur is centred and Next one digit height below; at roll 1 Cur has
                // moved 22 px up out of the mask and Next is centred.
                w.Cur.anchoredPosition = new Vector2(0, roll * DigitH);
                w.Next.anchoredPosition = new Vector2(0, roll * DigitH - DigitH);
            }
        }
    }
}
