/*
 * Draws a rope as a camera-facing LineRenderer from a hand point to a log end, plus a short
 * sagging segment from a reel exit to the hand, and optionally hangs pooled knot, half-knot and
 * rag marks along it. Each SetLine call runs BuildPolyline, which fills the shared sample array
 * _pts and its running length table _cum. ApplyMain then uploads those samples, widens the far end
 * and scrolls the texture. PlaceMarks runs last, because PointAt reads _cum. Both renderers scroll
 * by the paid-out length stored from the last SetLine, and SetVisible gates the renderers and the
 * mark root.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace KnotLog.Visual
{
    /// <summary>
    /// Polyline for the hand→log rope: 56 samples, either a sagging span or, over water, an
    /// air arm down to a touchdown point followed by a run along the surface to the log end.
    /// A separate 6-sample segment joins the reel exit to the hand. Knot, half-knot and rag
    /// marks are pooled and placed along the paid-out length.
    /// </summary>
    public class LogLine : MonoBehaviour
    {
        /// <summary>
        /// In the water regime, slots 0..15 hold the air arm and slot 15 is the touchdown point;
        /// the 40 water samples fill slots 16..55, so Count equals AirCount + WaterCount.
        /// </summary>
        private const int AirCount = 16;
        private const int WaterCount = 40;
        private const int Count = AirCount + WaterCount;
        private const int ReelCount = 6;

        /// <summary>
        /// World-space width fed to widthMultiplier; the reel segment uses 90% of it.
        /// </summary>
        private const float Width = 0.014f;
        /// <summary>
        /// Height added above the sampled water surface so the rope is drawn just over the water,
        /// not inside it.
        /// </summary>
        private const float SurfaceLift = 0.025f;

        private readonly Vector3[] _pts = new Vector3[Count];
        /// <summary>
        /// Running arc length at each sample of _pts, with _cum[0] = 0; the last entry is the drawn
        /// rope length.
        /// </summary>
        private readonly float[] _cum = new float[Count];
        private readonly Vector3[] _reelPts = new Vector3[ReelCount];
        private LineRenderer _main;
        private LineRenderer _reel;
        private bool _inited;
        private bool _withMarks;
        private bool _visible = true;
        private bool _hasLine;
        private bool _reelOn;
        private bool _warned;
        private bool _waterRegime;
        private float _paidOut;
        /// <summary>
        /// Starts at -1 so the first ApplyMain always builds a width curve, since its far factor is
        /// at least 1.
        /// </summary>
        private float _farWidth = -1f;
        private MaterialPropertyBlock _mpb;
        private Transform _marks;
        /// <summary>
        /// Texture scale (x, y) and offset (z, w) read from the current material, used as the base
        /// for scrolling.
        /// </summary>
        private Vector4 _baseST = new Vector4(1f, 1f, 0f, 0f);
        private static readonly int MainTexST = Shader.PropertyToID("_MainTex_ST");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Marks whose straight-line distance from the hand exceeds this many metres are skipped.
        /// </summary>
        private const float MarkRange = 80f;
        /// <summary>
        /// Texture repeats per metre of rope; also the factor turning paid-out metres into a scroll
        /// offset.
        /// </summary>
        private const float TexPerMeter = 3.5f;
        private const int MaxKnotMarks = 48;
        private const int MaxHalfMarks = 48;
        private const int MaxBeads = 5;

        private static Mesh s_bead, s_tuft, s_spindle, s_strip;

        private sealed class KnotMark
        {
            public GameObject Go;
            public Transform T;
            public Transform Tuft;
            public GameObject[] Beads;
            public bool On;
            /// <summary>
            /// Number of beads last shown; -1 forces the first placement to set the beads and the
            /// tuft.
            /// </summary>
            public int Shown = -1;
        }

        private sealed class RagMark
        {
            public GameObject Go;
            public Transform T;
            public Transform StripA, StripB;
            public bool On;
        }

        private readonly List<KnotMark> _knots = new List<KnotMark>();
        private readonly List<GameObject> _halves = new List<GameObject>();
        /// <summary>
        /// Runs parallel to _halves: entry i records whether half-knot i is active, so SetActive is
        /// only called on a change.
        /// </summary>
        private readonly List<bool> _halfOn = new List<bool>();
        private RagMark _rag;

        public static LogLine Create(string name, bool withMarks)
        {
            // Materials are initialised before AddComponent, and Init(withMarks) runs straight
            // after it, so a later EnsureInit finds the line already set up and does not fall back
            // to Init(false).
            Mats.Init();
            LogLine line = new GameObject(name).AddComponent<LogLine>();
            line.Init(withMarks);
            return line;
        }

        public void SetMaterial(Material mat)
        {
            if (!EnsureInit() || mat == null)
            {
                return;
            }

            _main.sharedMaterial = mat;
            _reel.sharedMaterial = mat;
            // Re-reads tiling and offset so scrolling starts from the new material's own values.
            ReadBaseST(mat);
        }

        /// <summary>
        /// Minimum horizontal distance from the hand to the water touchdown point; 0 disables it.
        /// </summary>
        public float MinTouchdown { get; set; }

        /// <summary>
        /// Game-thread forecast update; call a few times a second with the attached log end.
        /// </summary>
        public void SetLine(Vector3 hand, Vector3 chip, float paidOut, float strayLength, float knotSpacing, float tension)
        {
            if (!EnsureInit())
            {
                return;
            }

            if (!Finite(hand) || !Finite(chip))
            {
                return;
            }

            // A NaN paid-out length is drawn as no slack, and a NaN tension as a mid value of 0.5;
            // both are then clamped to their ranges.
            if (float.IsNaN(paidOut))
            {
                paidOut = 0f;
            }

            if (float.IsNaN(tension))
            {
                tension = 0.5f;
            }

            tension = Mathf.Clamp01(tension);
            paidOut = Mathf.Max(0f, paidOut);

            try
            {
                // Stored before building so SetScroll, and later SetReelSegment calls, scroll by
                // this length.
                _paidOut = paidOut;
                BuildPolyline(hand, chip, paidOut, tension);
                ApplyMain();

                if (_withMarks)
                {
                    // Must follow BuildPolyline, because marks are located through the freshly
                    // computed _cum and _pts.
                    PlaceMarks(hand, paidOut, strayLength, knotSpacing);
                }
            }
            catch (System.Exception e)
            {
                // Warn once; the last good geometry stays.
                if (!_warned)
                {
                    // The flag is never reset, so only the first failure is logged for this
                    // instance.
                    _warned = true;
                    KnotLogPlugin.Log?.LogWarning("KnotLog: log line update failed: " + e);
                }
            }
        }

        /// <summary>reelExit→hand, 6-sample sag ∝ distance, hidden when invisible.</summary>
        public void SetReelSegment(Vector3 reelExit, Vector3 hand, bool visible)
        {
            if (!EnsureInit())
            {
                return;
            }

            _reelOn = visible && Finite(reelExit) && Finite(hand);
            if (!_reelOn)
            {
                if (_reel.enabled)
                {
                    _reel.enabled = false;
                }

                return;
            }

            float d = Vector3.Distance(reelExit, hand);
            // Sag grows with distance up to a 4 cm cap: d = 0.5 gives 0.02, and any d of 1 or more
            // gives 0.04.
            float maxSag = Mathf.Min(0.04f, 0.04f * d);
            for (int i = 0; i < ReelCount; i++)
            {
                float t = i / (float)(ReelCount - 1);
                // The 4t(1-t) bump is 0 at both ends and 1 at t = 0.5. With six samples t steps by
                // 0.2, so the deepest drawn points are at t = 0.4 and 0.6, where the factor is
                // 0.96.
                _reelPts[i] = Vector3.Lerp(reelExit, hand, t) + Vector3.down * (maxSag * 4f * t * (1f - t));
            }

            _reel.SetPositions(_reelPts);
            SetScroll(_reel);
            // Enabled state follows _visible, so the segment stays hidden while SetVisible(false)
            // is in force, even when visible is passed as true.
            if (_reel.enabled != _visible)
            {
                _reel.enabled = _visible;
            }
        }

        /// <summary>Shows or hides both renderers and the marks.</summary>
        public void SetVisible(bool visible)
        {
            if (!EnsureInit())
            {
                return;
            }

            _visible = visible;
            // The main line only shows once ApplyMain has produced geometry, and the reel only
            // while its last update left it on.
            _main.enabled = visible && _hasLine;
            _reel.enabled = visible && _reelOn;
            if (_marks.gameObject.activeSelf != visible)
            {
                _marks.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Initialises on first use. Once initialised, a destroyed renderer or mark root is not
        /// rebuilt and every update is skipped.
        /// </summary>
        private bool EnsureInit()
        {
            if (_inited && _main != null && _reel != null && _marks != null)
            {
                return true;
            }

            if (_inited)
            {
                return false;
            }

            // Reached only when the component was added without Create; it then uses the plain
            // line material and has no marks.
            Init(false);
            return _inited;
        }

        private void Init(bool withMarks)
        {
            if (_inited)
            {
                return;
            }

            _withMarks = withMarks;
            Mats.Init();
            Material initialMat = withMarks ? Mats.Rope : Mats.Line;

            // An existing LineRenderer on the object is reused rather than duplicated.
            _main = gameObject.GetComponent<LineRenderer>();
            if (_main == null)
            {
                _main = gameObject.AddComponent<LineRenderer>();
            }

            SetupRenderer(_main, initialMat, Width, Count);
            // Kept off until the first ApplyMain gives it real positions.
            _main.enabled = false;

            GameObject reelGo = new GameObject("ReelSegment");
            reelGo.transform.SetParent(transform, false);
            _reel = reelGo.AddComponent<LineRenderer>();
            SetupRenderer(_reel, initialMat, Width * 0.9f, ReelCount);
            _reel.enabled = false;

            // Marks live under this object, so they go away with it.
            _marks = new GameObject("Marks").transform;
            _marks.SetParent(transform, false);

            // One property block is shared by both renderers; SetScroll refills it from each
            // renderer before writing.
            _mpb = new MaterialPropertyBlock();
            ReadBaseST(initialMat);
            _inited = true;
        }

        private static void SetupRenderer(LineRenderer lr, Material mat, float width, int count)
        {
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.positionCount = count;
            lr.widthMultiplier = width;
            // A constant curve of 1 makes widthMultiplier the actual width; ApplyMain later
            // replaces the curve on the main line.
            lr.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            lr.textureMode = LineTextureMode.Tile;
            // In Tile mode the texture repeats along the world length, here TexPerMeter times per
            // metre.
            lr.textureScale = new Vector2(TexPerMeter, 1f);
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 1;
            lr.shadowCastingMode = ShadowCastingMode.TwoSided;
            lr.receiveShadows = true;
            lr.generateLightingData = true;
            lr.sharedMaterial = mat;
        }

        private void ReadBaseST(Material mat)
        {
            _baseST = new Vector4(1f, 1f, 0f, 0f);
            if (mat != null && mat.HasProperty(MainTex))
            {
                Vector2 sc = mat.GetTextureScale(MainTex);
                Vector2 off = mat.GetTextureOffset(MainTex);
                _baseST = new Vector4(sc.x, sc.y, off.x, off.y);
            }

            // A zero scale would collapse the texture and freeze scrolling, so it is replaced by
            // the identity tiling.
            if (_baseST.x == 0f && _baseST.y == 0f)
            {
                _baseST = new Vector4(1f, 1f, 0f, 0f);
            }
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Water lookup state, refreshed by BuildPolyline at the start of every build.
        /// </summary>
        private static bool s_water;
        /// <summary>
        /// Sea level from ZoneSystem, used as the probe height for each water lookup.
        /// </summary>
        private static float s_waterY;

        private static float WaterAt(float x, float z, float fallback)
        {
            if (!s_water)
            {
                return fallback;
            }

            // The probe sits at sea level with a radius of 1; a result below -9999 is read as no
            // water there, and the caller's fallback is returned instead.
            float level = Floating.GetLiquidLevel(new Vector3(x, s_waterY, z), 1f, LiquidType.Water);
            return level < -9999f ? fallback : level;
        }

        private void BuildPolyline(Vector3 hand, Vector3 chip, float paidOut, float tension)
        {
            ZoneSystem zs = ZoneSystem.instance;
            s_water = zs != null;
            s_waterY = s_water ? zs.m_waterLevel : 0f;

            Vector3 d = chip - hand;
            // Horizontal distance only; the water test and the touchdown math work in the xz
            // plane.
            float length = new Vector2(d.x, d.z).magnitude;
            // The NaN fallback makes a missing surface at either end fail the water test below.
            float waterline = WaterAt(hand.x, hand.z, float.NaN);
            float waterAtHead = WaterAt(chip.x, chip.z, float.NaN);
            // The water regime needs a surface under both ends, the log no more than 0.35 above
            // its surface, at least 0.5 m of horizontal run, and the hand at least 0.1 above the
            // water. Anything else is drawn as a free span.
            bool sub = !float.IsNaN(waterline) && !float.IsNaN(waterAtHead)
                && chip.y <= waterAtHead + 0.35f && length >= 0.5f && hand.y >= waterline + 0.1f;
            _waterRegime = sub;

            if (!sub)
            {
                // Free span: a parabolic sag from hand to chip, kept above any water beneath.
                float span = d.magnitude;
                float slack = Mathf.Max(0f, paidOut - span);
                // The midpoint drop grows with the square root of slack, is capped at 35% of span,
                // and is reduced by tension, plus a 0.4% floor of droop. Example: span 10, paidOut
                // 12 gives slack 2 and sqrt(7.5) = 2.739, under the cap of 3.5. Tension 0 gives
                // 2.779; tension 1 gives 0.2*2.739 + 0.04 = 0.588.
                float sag = (1f - 0.8f * tension) * Mathf.Min(Mathf.Sqrt(0.375f * span * slack), 0.35f * span)
                    + 0.004f * span;
                for (int i = 0; i < Count; i++)
                {
                    float t = i / (float)(Count - 1);
                    Vector3 p = Vector3.Lerp(hand, chip, t);
                    p.y -= sag * 4f * t * (1f - t);
                    // The end samples are never lifted, so the line still meets the hand and the
                    // log exactly. Inner points over water are raised to the surface plus
                    // SurfaceLift; with no water the -Infinity fallback leaves them unchanged.
                    if (i > 0 && i < Count - 1 && s_water)
                    {
                        float floor = WaterAt(p.x, p.z, float.NegativeInfinity) + SurfaceLift;
                        if (p.y < floor)
                        {
                            p.y = floor;
                        }
                    }

                    _pts[i] = p;
                }
            }
            else
            {
                // Water regime: an air arm down to the touchdown point, then a run along the surface.
                Vector3 unit = new Vector3(d.x, 0f, d.z) / length;
                Vector3 perp = new Vector3(unit.z, 0f, -unit.x);
                // Horizontal distance to touchdown: the hand's height above water (at least 0.05),
                // times 0.9 to 4.5 as tension rises, raised to MinTouchdown, then capped at 92% of
                // the run. Example: height 2, tension 0.5 gives 2*2.7 = 5.4; with length 6 the cap
                // 5.52 is not hit, and with MinTouchdown 8 it becomes 5.52.
                float touchAtPaid = Mathf.Min(
                    Mathf.Max(Mathf.Max(hand.y - waterline, 0.05f) * Mathf.Lerp(0.9f, 4.5f, tension), MinTouchdown),
                    0.92f * length);
                float touchX = hand.x + unit.x * touchAtPaid;
                float touchZ = hand.z + unit.z * touchAtPaid;
                float waterAtTouch = WaterAt(touchX, touchZ, waterline) + SurfaceLift;
                // Blend weight between a drooping curve and a straight line; a set MinTouchdown
                // keeps the arm at least 75% straight.
                float stiffFrac = MinTouchdown > 0f ? Mathf.Max(0.6f * tension, 0.75f) : 0.6f * tension;
                for (int i = 0; i < AirCount; i++)
                {
                    float t = i / (float)(AirCount - 1);
                    float u = 1f - t;
                    float x = hand.x + unit.x * touchAtPaid * t;
                    float z = hand.z + unit.z * touchAtPaid * t;
                    // u² (stiffFrac 0) falls fast and flattens into the water, while u (stiffFrac
                    // 1) is a straight chord. At t = 1, u = 0, so slot 15 sits exactly at
                    // waterAtTouch.
                    float y = waterAtTouch + (hand.y - waterAtTouch) * Mathf.Lerp(u * u, u, stiffFrac);
                    if (i > 0)
                    {
                        // The fallback is chosen so a sample without water floors at waterAtTouch
                        // itself.
                        float floor = WaterAt(x, z, waterAtTouch - SurfaceLift) + SurfaceLift;
                        if (y < floor)
                        {
                            y = floor;
                        }
                    }

                    _pts[i] = new Vector3(x, y, z);
                }

                float lenW = length - touchAtPaid;
                // lenA is the straight air-arm length and lenW the horizontal water run, together
                // the minimum rope needed without meander.
                float lenA = Mathf.Sqrt(touchAtPaid * touchAtPaid + (hand.y - waterAtTouch) * (hand.y - waterAtTouch));
                // Side-to-side amplitude comes from rope paid out beyond lenA + lenW, times 0.12,
                // capped at min(3, 8% of lenW) and reduced by tension. Example: lenW 15, lenA 5.7,
                // paidOut 25 gives 4.3*0.12 = 0.516, under the cap of 1.2, and 0.258 at tension
                // 0.5.
                float meander = (1f - tension)
                    * Mathf.Min(Mathf.Max(0f, paidOut - lenA - lenW) * 0.12f, Mathf.Min(3f, 0.08f * lenW));
                for (int i = 1; i <= WaterCount; i++)
                {
                    const int offset = AirCount - 1;
                    int slot = offset + i;
                    if (i == WaterCount)
                    {
                        // The last slot is pinned to the log end itself, so the log end is not
                        // moved to the surface.
                        _pts[slot] = chip;
                        break;
                    }

                    // The 1.5 power packs samples toward the touchdown end of the run.
                    float f = Mathf.Pow(i / (float)WaterCount, 1.5f);
                    // Both sine terms are zero at f = 0 and f = 1, so the meander leaves the
                    // touchdown point and the log end in place.
                    float amp = meander * (0.75f * Mathf.Sin(Mathf.PI * f) + 0.25f * Mathf.Sin(3f * Mathf.PI * f));
                    float x = touchX + (chip.x - touchX) * f + perp.x * amp;
                    float z = touchZ + (chip.z - touchZ) * f + perp.z * amp;
                    // Water samples lie on the surface plus SurfaceLift. Where no water is found,
                    // height blends from the touchdown level to the log height.
                    float floor = WaterAt(x, z, Mathf.Lerp(waterAtTouch, chip.y, f) - SurfaceLift) + SurfaceLift;
                    _pts[slot] = new Vector3(x, floor, z);
                }
            }

            _cum[0] = 0f;
            for (int i = 1; i < Count; i++)
            {
                _cum[i] = _cum[i - 1] + Vector3.Distance(_pts[i - 1], _pts[i]);
            }
        }

        private void ApplyMain()
        {
            _main.SetPositions(_pts);

            // Width at the log end grows with drawn length: 30 m gives 1.5 times the hand width,
            // and 120 m or more hits the cap of 3.
            float far = Mathf.Clamp(1f + _cum[Count - 1] / 60f, 1f, 3f);
            // The curve is only rebuilt when the factor moves by more than 0.15, not on every
            // update.
            if (Mathf.Abs(far - _farWidth) > 0.15f)
            {
                _farWidth = far;
                _main.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, far));
            }

            SetScroll(_main);
            _hasLine = true;
            if (_main.enabled != _visible)
            {
                _main.enabled = _visible;
            }
        }

        private void SetScroll(LineRenderer lr)
        {
            // Offset moves back by 3.5 texture units per metre paid out, scaled by the material
            // tiling and wrapped into [0,1). Example: scale 1, base offset 0, paidOut 1 gives
            // -3.5, which wraps to 0.5.
            float offset = Mathf.Repeat(_baseST.z - _paidOut * TexPerMeter * _baseST.x, 1f);
            // Reading the renderer's block first keeps any other properties already set on it.
            lr.GetPropertyBlock(_mpb);
            _mpb.SetVector(MainTexST, new Vector4(_baseST.x, _baseST.y, offset, _baseST.w));
            lr.SetPropertyBlock(_mpb);
        }

        // --- placement -------------------------------------------------------

        /// <summary>
        /// Point and tangent at run length <paramref name="a"/> along the polyline from the hand.
        /// The first segment is used for a at or below the origin, the last segment for a at
        /// or beyond the end.
        /// </summary>
        private void PointAt(float a, out Vector3 pos, out Vector3 tan, out bool onWater)
        {
            int lo = 0, hi = Count - 1;
            if (a <= 0f)
            {
                lo = 0;
                hi = 1;
            }
            else if (a >= _cum[Count - 1])
            {
                lo = Count - 2;
                hi = Count - 1;
            }
            else
            {
                // Binary search ends with _cum[lo] < a <= _cum[hi] and hi = lo + 1.
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (_cum[mid] < a)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
            }

            float seg = _cum[hi] - _cum[lo];
            // The clamp pins out-of-range lengths to the polyline end points, while the tangent
            // still follows the end segment; zero-length segments use the segment start.
            float f = seg > 1e-6f ? Mathf.Clamp01((a - _cum[lo]) / seg) : 0f;
            pos = Vector3.Lerp(_pts[lo], _pts[hi], f);
            tan = _pts[hi] - _pts[lo];
            if (tan.sqrMagnitude < 1e-10f)
            {
                tan = Vector3.forward;
            }

            // In the water regime, any segment that starts at or after slot AirCount-1, the
            // touchdown slot, is reported as on water; a free span is never on water.
            onWater = _waterRegime && lo >= AirCount - 1;
        }

        private void PlaceMarks(Vector3 hand, float paidOut, float strayLength, float knotSpacing)
        {
            float total = _cum[Count - 1];
            int knotUsed = 0, halfUsed = 0;
            bool rag = false;
            // Hidden lines, empty lines or near-zero paid-out length place nothing, so the cleanup
            // below turns every pooled mark off.
            if (paidOut > 0.05f && total > 0.01f && _visible)
            {
                EnsureMeshes();
                // Converts paid-out rope length into drawn polyline length, so marks spread over
                // the shown geometry. Rope positions are measured from the log end, hence the
                // paidOut - x terms.
                float scale = total / paidOut;
                float maxSq = MarkRange * MarkRange;
                float now = Time.time;
                // A negative stray length, or one longer than the paid-out rope, means no rag.
                if (strayLength >= 0f && strayLength <= paidOut)
                {
                    PointAt((paidOut - strayLength) * scale, out Vector3 p, out Vector3 tan, out bool wet);
                    if ((p - hand).sqrMagnitude <= maxSq)
                    {
                        PlaceRag(p, tan, wet, now);
                        rag = true;
                    }
                }

                if (knotSpacing > 0.05f)
                {
                    float start = Mathf.Max(0f, strayLength);
                    // Skips ahead past slots whose drawn position would lie more than 96 units
                    // from the hand. Example: paidOut 200, scale 1, start 0, spacing 2 gives limit
                    // 104 and slot 104, so a = 104 lands 96 units out.
                    float limit = paidOut - 96f / Mathf.Max(scale, 0.2f);
                    // Slot count is in half-spacings from start and is never below 1, so no mark
                    // is placed at start itself.
                    int slot = Mathf.Max(1, Mathf.FloorToInt(2f * (limit - start) / knotSpacing));
                    // Hard cap of 400 steps bounds the work even when most slots are skipped as
                    // out of range.
                    for (int n = 0; n < 400; n++)
                    {
                        float a = start + slot * 0.5f * knotSpacing;
                        if (a > paidOut || (knotUsed >= MaxKnotMarks && halfUsed >= MaxHalfMarks))
                        {
                            break;
                        }

                        // Even slots get full knots and odd slots half-knots, so half-knots fall
                        // midway between knots.
                        bool full = (slot & 1) == 0;
                        if ((full && knotUsed >= MaxKnotMarks) || (!full && halfUsed >= MaxHalfMarks))
                        {
                            slot++;
                            continue;
                        }

                        PointAt((paidOut - a) * scale, out Vector3 p, out Vector3 tan, out bool wet);
                        if ((p - hand).sqrMagnitude > maxSq)
                        {
                            slot++;
                            continue;
                        }

                        if (full)
                        {
                            // slot / 2 is the count of knot spacings from start; for example slot
                            // 6 gives 3, which sets the bead count and the roll.
                            PlaceKnot(knotUsed++, slot / 2, p, tan, wet);
                        }
                        else
                        {
                            PlaceHalf(halfUsed++, p, tan);
                        }

                        slot++;
                    }
                }
            }

            // Hide pooled marks not used by this update; they are kept for reuse.
            for (int i = knotUsed; i < _knots.Count; i++)
            {
                if (_knots[i].On)
                {
                    _knots[i].On = false;
                    _knots[i].Go.SetActive(false);
                }
            }

            for (int i = halfUsed; i < _halves.Count; i++)
            {
                if (_halfOn[i])
                {
                    _halfOn[i] = false;
                    _halves[i].SetActive(false);
                }
            }

            if (!rag && _rag != null && _rag.On)
            {
                _rag.On = false;
                _rag.Go.SetActive(false);
            }
        }

        /// <summary>
        /// Orients a mark along the run tangent with world up, then rolls it about the tangent.
        /// </summary>
        private static Quaternion MarkRotation(Vector3 tan, float roll)
        {
            // LookRotation points the local z axis along the tangent, and the Euler z roll then
            // turns the mark about that axis.
            return Quaternion.LookRotation(tan, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
        }

        private void PlaceKnot(int index, int knots, Vector3 p, Vector3 tan, bool wet)
        {
            while (_knots.Count <= index)
            {
                _knots.Add(NewKnotMark());
            }

            KnotMark k = _knots[index];
            if (!k.On)
            {
                k.On = true;
                k.Go.SetActive(true);
            }

            // Wet knots are turned 78 degrees; the (knots*37 % 40 - 20) term adds a fixed jitter
            // in [-20, 19] per knot count. Example: 3 gives 111 % 40 - 20 = +11.
            float roll = (wet ? 78f : 0f) + (knots * 37 % 40 - 20);
            k.T.SetPositionAndRotation(p, MarkRotation(tan, roll));
            // One to five beads show the knot count, so 7 still shows 5 beads.
            int shown = Mathf.Clamp(knots, 1, MaxBeads);
            if (k.Shown != shown)
            {
                k.Shown = shown;
                for (int i = 0; i < MaxBeads; i++)
                {
                    k.Beads[i].SetActive(i < shown);
                }

                // The tuft stretches with the bead column: 3 beads give a y scale of 0.03 + 0.057
                // = 0.087.
                k.Tuft.localScale = new Vector3(1f, 0.03f + shown * 0.019f, 1f);
            }
        }

        private KnotMark NewKnotMark()
        {
            GameObject go = new GameObject("KnotMark");
            go.transform.SetParent(_marks, false);
            KnotMark k = new KnotMark { Go = go, T = go.transform, Beads = new GameObject[MaxBeads] };
            MeshKit.Part(go.transform, "Wrap", s_spindle, Mats.RopeDark, true);
            k.Tuft = MeshKit.Part(go.transform, "Tuft", s_tuft, Mats.RopeDark, true).transform;
            for (int i = 0; i < MaxBeads; i++)
            {
                GameObject bead = MeshKit.Part(go.transform, "Bead" + i, s_bead, Mats.RopeDark, true).gameObject;
                // Beads stack downward 0.019 apart, starting 0.024 below the mark's pivot.
                bead.transform.localPosition = new Vector3(0f, -(0.024f + i * 0.019f), 0f);
                k.Beads[i] = bead;
            }

            // New marks start inactive; PlaceKnot activates them and sets On.
            go.SetActive(false);
            return k;
        }

        private void PlaceHalf(int index, Vector3 p, Vector3 tan)
        {
            // The pool grows only up to the requested index, and each new half-knot gets a
            // matching false entry in _halfOn.
            while (_halves.Count <= index)
            {
                GameObject go = new GameObject("HalfKnot");
                go.transform.SetParent(_marks, false);
                Transform wrap = MeshKit.Part(go.transform, "Knot", s_spindle, Mats.RopeDark, true).transform;
                wrap.localScale = new Vector3(0.85f, 0.85f, 0.8f);
                go.SetActive(false);
                _halves.Add(go);
                _halfOn.Add(false);
            }

            if (!_halfOn[index])
            {
                _halfOn[index] = true;
                _halves[index].SetActive(true);
            }

            _halves[index].transform.SetPositionAndRotation(p, MarkRotation(tan, 0f));
        }

        private void PlaceRag(Vector3 p, Vector3 tan, bool wet, float time)
        {
            // A single rag is created on first use and then only moved and shown or hidden.
            if (_rag == null)
            {
                GameObject go = new GameObject("StrayMark");
                go.transform.SetParent(_marks, false);
                // A cloth wrap with two loose strips hanging from it.
                Transform wrap = MeshKit.Part(go.transform, "Wrap", s_spindle, Mats.RedCloth, true).transform;
                wrap.localScale = new Vector3(1.15f, 1.15f, 1.3f);
                Transform a = MeshKit.Part(go.transform, "StripA", s_strip, Mats.RedCloth, true).transform;
                Transform b = MeshKit.Part(go.transform, "StripB", s_strip, Mats.RedCloth, true).transform;
                a.localPosition = new Vector3(0.004f, 0f, 0.006f);
                b.localPosition = new Vector3(-0.004f, 0f, -0.006f);
                b.localScale = new Vector3(1f, 0.8f, 1f);
                _rag = new RagMark { Go = go, T = go.transform, StripA = a, StripB = b };
                go.SetActive(false);
            }

            if (!_rag.On)
            {
                _rag.On = true;
                _rag.Go.SetActive(true);
            }

            _rag.T.SetPositionAndRotation(p, MarkRotation(tan, wet ? 82f : 0f));

            // On water the strips swing at a quarter of the amplitude. The sines at unrelated
            // rates and phases keep the two strips out of step.
            float flutter = wet ? 0.25f : 1f;
            _rag.StripA.localRotation = Quaternion.Euler(
                -25f + 22f * flutter * Mathf.Sin(time * 7.3f), 0f, 14f * flutter * Mathf.Sin(time * 5.1f + 1.3f));
            _rag.StripB.localRotation = Quaternion.Euler(
                -35f + 26f * flutter * Mathf.Sin(time * 6.1f + 2.1f), 0f, -12f * flutter * Mathf.Sin(time * 4.3f));
        }

        /// <summary>
        /// Meshes are static, so every LogLine shares them; they are built lazily the first time
        /// marks are placed.
        /// </summary>
        private static void EnsureMeshes()
        {
            if (s_bead == null)
            {
                MeshBuilder b = new MeshBuilder();
                MeshKit.Ellipsoid(b, Vector3.zero, new Vector3(0.0085f, 0.0105f, 0.0085f), Quaternion.identity, 10, 6);
                s_bead = Keep(b.ToMesh("KnotLog_MarkBead"));
            }

            if (s_tuft == null)
            {
                MeshBuilder b = new MeshBuilder();
                MeshKit.Cylinder(b, Vector3.zero, Vector3.down, 0.0036f, 0.0028f, 6, false);
                s_tuft = Keep(b.ToMesh("KnotLog_MarkTuft"));
            }

            if (s_spindle == null)
            {
                MeshBuilder b = new MeshBuilder();
                List<Vector2> profile = new List<Vector2>();
                const int segs = 8;
                for (int i = 0; i <= segs; i++)
                {
                    float t = i / (float)segs;
                    // The first component bulges from 0.0075 at both ends to 0.013 at the middle,
                    // while the second runs from -0.016 to 0.016.
                    profile.Add(new Vector2(0.0075f + 0.0055f * Mathf.Sin(Mathf.PI * t), -0.016f + 0.032f * t));
                }

                MeshKit.LatheZ(b, Vector3.zero, profile, 10, 2f, 30f, false);
                s_spindle = Keep(b.ToMesh("KnotLog_MarkKnot"));
            }

            if (s_strip == null)
            {
                MeshBuilder b = new MeshBuilder();
                // The strip is centred 0.065 below its pivot, so it hangs down and the flutter
                // rotations swing it about its upper end.
                MeshKit.Box(b, new Vector3(0f, -0.065f, 0f), new Vector3(0.003f, 0.13f, 0.03f), Quaternion.identity, 8f);
                s_strip = Keep(b.ToMesh("KnotLog_RagStrip"));
            }
        }

        private static Mesh Keep(Mesh m)
        {
            // DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from freeing these shared
            // meshes while they still look unreferenced.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }
}
