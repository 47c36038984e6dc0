/*
 * Holds the whole overlay in static state: it builds every widget under one root attached to a
 * parent transform, feeds them from game-side calls, and steps and stacks them once per frame. The
 * public methods mostly record state and touch widgets only after Ensure has found a parent and
 * built the UI. Tick then ages the chip and patent snapshots, decides what shows, steps each fade
 * and ends with Layout. Most entry points catch their own exceptions and report them through a
 * rate-limited warning. A lost or changed parent is rebuilt lazily, with a 10 s pause after a
 * failed build.
 */
using System;
using System.Collections.Generic;
using KnotLog.Core;
using TMPro;
using UnityEngine;

namespace KnotLog.UI;

/// <summary>
/// The log's HUD, built at runtime under vanilla's Hud root. Every path into here is idempotent
/// and best-effort, and this surface never throws at its callers.
/// </summary>
public static class LogHud
{
    /// <summary>Position relative to the HUD's bottom-right corner.</summary>
    private static readonly Vector2 BasePosition = new(-40f, 110f);

    /// <summary>
    /// A view older than this counts as gone, so callers must push chip and patent views more often
    /// than every 0.5 s of clamped frame time.
    /// </summary>
    private const float StaleSeconds = 0.5f;
    private const float Gap = 10f;
    private const float ToastSeconds = 2.5f;
    /// <summary>
    /// 12 also caps how many entries CopyEntries keeps.
    /// </summary>
    private const int MaxLogbook = 12;
    /// <summary>
    /// The number of logbook rows used when no size setting exists.
    /// </summary>
    private const int LogbookBookLines = 5;

    private static GameObject _rootGo;
    private static RectTransform _root;
    private static Transform _parent;
    private static bool _built;
    private static float _retryAt;      // Time.unscaledTime before which a failed build is not retried
    /// <summary>
    /// NaN never compares equal, so the first ApplyRootConfig after a build always writes both the
    /// position and the scale.
    /// </summary>
    private static Vector2 _appliedPos = new(float.NaN, float.NaN);
    private static float _appliedScale = float.NaN;

    // The HUD's pieces.
    private static ChipLogPanel _chip;
    private static PatentDial _dial;
    private static ResultCard _card;
    private static LogbookPanel _book;
    private static GlassToast _toast;
    private static Callout _call;
    private static KeyHintBar _hints;
    // The key hints as last set; applied on the next tick.
    private static string _hintText = "";
    private static int _hintLines;

    private static bool _chipActive, _patentActive;
    /// <summary>
    /// Starting at 99 makes both snapshots stale until a first view arrives.
    /// </summary>
    private static float _chipStale = 99f, _patentStale = 99f;

    private static LogResult? _result;
    private static float _resultRemaining, _bookFresh;
    /// <summary>
    /// Starting at -99 lets the first failure log at once.
    /// </summary>
    private static float _errorAt = -99f;

    // The log book's entries as last received.
    private static readonly List<LogbookEntry> Entries = new();
    private static bool _bookDirty = true;
    /// <summary>
    /// -1 matches no clamped size, so the first tick always fills the book.
    /// </summary>
    private static int _bookSize = -1;

    /// <summary>The time at which the last result card was put up.</summary>
    internal static float ResultShownAt { get; private set; } = -99f;

    /// <summary>A parent to hang the HUD under instead of vanilla's HUD root, when set.</summary>
    public static Transform ParentOverride { get; set; }

    /// <summary>A chip log is measuring and its snapshot is fresh.</summary>
    private static bool Measuring => _chipActive && _chipStale < StaleSeconds;

    /// <summary>Per frame: ages the last snapshots, builds when due, steps every fade,
    /// lays out the pieces and applies the settings.</summary>
    public static void Tick(float dt)
    {
        try
        {
            // Nothing steps or fades until a parent exists and the UI is built.
            if (!Ensure()) return;
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            // Negative or NaN frame times become 0. A 2 s hitch is stepped as 0.25 s.
            if (dt > 0.25f) dt = 0.25f;   // a long frame must not spend a second fade at once
            ApplyRootConfig();

            _chipStale += dt;
            _patentStale += dt;
            // Once the chip snapshot goes stale, the flag is cleared, so the next view is treated
            // as a fresh line and calls Begin.
            if (!Measuring) _chipActive = false;
            _chip.Show = Measuring;
            _dial.Show = _patentActive && _patentStale < StaleSeconds;
            _card.Tick(dt);
            // The remaining time is mirrored each frame, so a rebuild can present the rest of the
            // card.
            _resultRemaining = _card.Remaining;
            // The toast tucks away while the chip panel is up.
            if (_chip.Show) _toast.Hide();
            _toast.Tick(dt);

            // A setting of 20 is clamped to 12. Without the setting, 5 rows are used.
            int size = Cfg.LogbookSize != null ? Mathf.Clamp(Cfg.LogbookSize.Value, 0, MaxLogbook) : LogbookBookLines;
            if (_bookDirty || size != _bookSize) { _bookDirty = false; _bookSize = size; _book.SetEntries(Entries, size); }
            if (_bookFresh > 0f) _bookFresh -= dt;
            // The book shows only alongside another piece or while a recent SetLogbook keeps it
            // fresh, and never when it has no rows.
            _book.Show = size > 0 && _book.RowCount > 0 &&
                         (_chip.Show || _card.Show || _card.Fading || _toast.Show || _bookFresh > 0f);

            // The panels keep ticking while they fade.
            if (_chip.StepFade(dt)) _chip.Tick(dt);
            if (_dial.StepFade(dt)) _dial.Tick(dt);
            _card.StepFade(dt);
            _book.StepFade(dt);
            _toast.StepFade(dt);
            // This is where SetKeyHints takes effect: the stored text is applied here each frame.
            _hints.SetText(_hintText, _hintLines);
            _hints.StepFade(dt);

            _call.Tick(dt);
            // Layout runs last, so positions use this frame's eases.
            Layout();
        }
        catch (Exception ex)
        {
            Fail("Tick", ex);
        }
    }

    /// <summary>The measuring view: null releases the panel.</summary>
    public static void UpdateChipLog(ChipLogView? view)
    {
        try
        {
            // A null view only clears the flag and skips Ensure, so releasing works even when no
            // HUD exists.
            if (view == null) { _chipActive = false; return; }
            if (!Ensure()) return;

            // A fresh line: the panel starts over, and a new throw clears the last result.
            if (!Measuring)
            {
                // Begin runs for the first view after no view or a stale one. Only a throwing or
                // stray phase also drops the last result; other phases keep the card.
                _chip.Begin();
                if (view.Phase == LogPhase.Throwing || view.Phase == LogPhase.Stray)
                {
                    _card.Hide();
                    _result = null;
                    _resultRemaining = 0f;
                }
            }

            // The flags are set after the Measuring check, so that check saw the state before this
            // view.
            _chipActive = true;
            _chipStale = 0f;
            _chip.Apply(view);
            _toast.Hide();   // a toast still draining must not sit under the dials
        }
        catch (Exception ex)
        {
            Fail("UpdateChipLog", ex);
        }
    }

    /// <summary>A knot passed: the chip panel pulses it.</summary>
    public static void PulseKnot(int knotNumber, bool half)
    {
        try
        {
            if (!Ensure()) return;
            _chip.PulseKnot(knotNumber, half);
        }
        catch (Exception ex)
        {
            Fail("PulseKnot", ex);
        }
    }

    /// <summary>Plays a big callout above the HUD.</summary>
    public static void ShowCall(string localizedCall)
    {
        try
        {
            // An empty call is ignored.
            if (string.IsNullOrEmpty(localizedCall) || !Ensure()) return;
            _call.Play(localizedCall);
            // Layout runs here, so the callout is placed on its first frame rather than waiting
            // for the next tick.
            Layout();
        }
        catch (Exception ex)
        {
            Fail("ShowCall", ex);
        }
    }

    /// <summary>A throw's answer. Null releases the result card.</summary>
    public static void ShowResult(LogResult? result)
    {
        try
        {
            // Releasing does not call Ensure; it clears the stored result and hides the card only
            // if the UI is built.
            if (result == null)
            {
                _result = null;
                _resultRemaining = 0f;
                if (_built && _card != null) _card.Hide();
                return;
            }
            if (!Ensure()) return;

            _result = result;
            // Without the setting the card stays 15 s.
            float seconds = Cfg.ResultSeconds != null ? Cfg.ResultSeconds.Value : 15f;
            _card.Present(result, seconds, punch: true);
            _resultRemaining = _card.Remaining;
            // Uses unscaled time, so a paused or slowed game does not skew the stamp.
            ResultShownAt = Time.unscaledTime;
            _toast.Hide();
        }
        catch (Exception ex)
        {
            Fail("ShowResult", ex);
        }
    }

    /// <summary>True while the card is on the way out.</summary>
    public static bool ResultFading => _built && _card != null && _card.Fading;

    /// <summary>The card is on screen.</summary>
    internal static bool ResultShown => _built && _card != null && _card.Show;

    /// <summary>The log book is on screen.</summary>
    internal static bool LogbookShown => _built && _book != null && _book.Show;

    /// <summary>
    /// Shows the last result card again for Cfg.ResultRecallSeconds. False when there is nothing
    /// to show or the HUD is not up.
    /// </summary>
    public static bool RecallResult()
    {
        try
        {
            if (_result == null || !Ensure()) return false;
            float seconds = Cfg.ResultRecallSeconds != null ? Cfg.ResultRecallSeconds.Value : 5f;
            // A card that is shown, or whose V is above 0, is extended with Recall. Otherwise the
            // kept result is presented anew without punch.
            if (_card.Show || _card.V > 0f) _card.Recall(seconds);
            else _card.Present(_result, seconds, punch: false);
            _resultRemaining = _card.Remaining;
            _toast.Hide();
            return true;
        }
        catch (Exception ex)
        {
            Fail("RecallResult", ex);
            return false;
        }
    }

    /// <summary>Per-frame while the patent log is up; null releases it.</summary>
    public static void UpdatePatentLog(PatentLogView? view)
    {
        try
        {
            // A null view only clears the flag. The dial's Show then drops on the next Tick.
            if (view == null) { _patentActive = false; return; }
            if (!Ensure()) return;
            _patentActive = true;
            _patentStale = 0f;
            _dial.Apply(view);
        }
        catch (Exception ex)
        {
            Fail("UpdatePatentLog", ex);
        }
    }

    /// <summary>The captain's log, newest first (empty releases it).</summary>
    public static void SetLogbook(IReadOnlyList<LogbookEntry> entries)
    {
        try
        {
            // Repeating an identical list returns here, so the book does not pop up every time the
            // caller sends it again.
            if (SameEntries(entries)) return;
            CopyEntries(entries);
            _bookDirty = true;
            // A changed book shows for a while, but only once a HUD is there to show it.
            if (Hud.instance != null || ParentOverride != null)
                _bookFresh = Cfg.ResultSeconds != null ? Cfg.ResultSeconds.Value : 15f;
        }
        catch (Exception ex)
        {
            Fail("SetLogbook", ex);
        }
    }

    /// <summary>The configured seconds the line is marked for, or 0 without the setting.</summary>
    private static float LineMarkedFor =>
        Cfg.LineMarkedForSeconds != null ? Cfg.LineMarkedForSeconds.Value : 0f;

    /// <summary>
    /// -99 ensures the first call can never count as rapid.
    /// </summary>
    private static float _glassSeconds = 28f, _glassCallAt = -99f;
    private static bool _glassShort;

    /// <summary>A glass was chosen: idle panels follow it at once, and between throws a toast
    /// shows the choice.</summary>
    public static void SetGlassChoice(float glassSeconds, bool isShort)
    {
        try
        {
            // The same choice repeated within a moment does not show the toast again.
            bool unchanged = Mathf.Abs(glassSeconds - _glassSeconds) < 0.001f &&
                             isShort == _glassShort;
            float now = Time.unscaledTime;
            // The same glass chosen twice within 0.3 s counts as rapid, for example two 14 s short
            // picks 0.1 s apart.
            bool rapid = unchanged && now - _glassCallAt < 0.3f;
            // The stamp is updated on every call, so repeats every 0.2 s keep suppressing the
            // toast.
            _glassCallAt = now;
            // A glass of zero or less keeps the previous choice, though the call is still stamped.
            if (glassSeconds > 0) { _glassSeconds = glassSeconds; _glassShort = isShort; }
            // The choice is stored before Ensure, so a later Build restores it through
            // SetIdleGlass.
            if (!Ensure()) return;
            float markedFor = LineMarkedFor;
            _chip.SetIdleGlass(_glassSeconds, markedFor);
            // No toast while measuring: the panel itself shows the glass then.
            if (!Measuring && !rapid) _toast.Present(_glassSeconds, _glassShort, markedFor, ToastSeconds);
        }
        catch (Exception ex)
        {
            Fail("SetGlassChoice", ex);
        }
    }

    /// <summary>The key hint text and its line count, applied on the next tick.</summary>
    public static void SetKeyHints(string text, int lines)
    {
        // This only stores the text, without Ensure or a try; Tick applies it. A null text hides
        // the bar there.
        _hintText = text;
        _hintLines = lines;
    }

    /// <summary>Tears the UI down, releases its fonts, art and strings, and drops the HUD's state.</summary>
    public static void Destroy()
    {
        try
        {
            // The UI is torn down first, then the shared fonts, art and strings are released.
            TearDownUi();
            HudFonts.Release();
            HudArt.Release();
            HudLoc.Reset();
        }
        catch (Exception ex) { Fail("Destroy", ex); }
        // These resets run even if the teardown threw. The glass choice and ResultShownAt are
        // kept.
        _chipActive = _patentActive = false;
        _chipStale = _patentStale = 99f;
        _result = null;
        _resultRemaining = 0f;
        Entries.Clear();
        _bookDirty = true;
        _bookFresh = 0f;
    }

    // --- build & layout -----------------------------------------------------

    /// <summary>Finds the parent lazily and rebuilds if it went away.</summary>
    private static bool Ensure()
    {
        // The override wins over the game's HUD root; without either parent, nothing can be built.
        Transform parent = ParentOverride;
        if (parent == null)
        {
            var hudInstance = Hud.instance;
            if (hudInstance == null) return false;
            GameObject rootObject = hudInstance.m_rootObject;
            if (rootObject == null) return false;
            parent = rootObject.transform;
        }
        // The fast path is for an existing root under the same parent. A different parent triggers
        // a full rebuild.
        if (_built && _rootGo != null && _parent == parent) return true;
        if (Time.unscaledTime < _retryAt) return false;

        try
        {
            Build(parent);
            _parent = parent;
            return true;
        }
        catch (Exception ex)
        {
            // Never thrown at the caller; the retry is paced so a bad build cannot spin every frame.
            KnotLogPlugin.Log?.LogError($"[HUD] building the log HUD failed: {ex}");
            // A half-built root is destroyed, so the next attempt starts clean.
            TearDownUi();
            _retryAt = Time.unscaledTime + 10f;
            return false;
        }
    }

    private static void Build(Transform hudRoot)
    {
        // Tearing down first keeps repeated builds from stacking roots.
        TearDownUi();
        HudLoc.Reset();
        HudFonts.Resolve();

        // The root takes the HUD root's layer and sits at its bottom-right corner.
        _rootGo = new GameObject("KnotLogHud", typeof(RectTransform));
        _rootGo.layer = hudRoot.gameObject.layer;
        _root = (RectTransform)_rootGo.transform;
        _root.SetParent(hudRoot, false);
        // The root has zero size and is anchored at the corner, so every child offset is measured
        // from the HUD's bottom-right.
        _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(1f, 0f);
        _root.sizeDelta = Vector2.zero;
        Ui.Group(_rootGo);

        // Creation order sets sibling order, and Unity UI draws later siblings on top, so the hint
        // bar and callout draw over the panels.
        _book = new LogbookPanel(); _book.Build(_root);
        _dial = new PatentDial(); _dial.Build(_root);
        _chip = new ChipLogPanel(); _chip.Build(_root);
        _toast = new GlassToast(); _toast.Build(_root);
        _card = new ResultCard(); _card.Build(_root);
        _call = new Callout(); _call.Build(_root);
        _hints = new KeyHintBar(); _hints.Build(_root);

        _built = true;
        // Clearing the applied values makes ApplyRootConfig write to the new root.
        _appliedPos = new Vector2(float.NaN, float.NaN);
        _appliedScale = float.NaN;
        ApplyRootConfig();
        // The active flags are cleared so the panels wait for fresh views after a rebuild.
        _chipActive = false;
        _patentActive = false;
        _bookDirty = true;
        _bookSize = -1;

        // After a rebuild, put back the idle glass and whatever is left of the result card.
        _chip.SetIdleGlass(_glassSeconds, LineMarkedFor);
        // A card with 12 s left comes back for 12 s. With half a second or less left, it is
        // dropped.
        if (_result != null && _resultRemaining > 0.5f)
            _card.Present(_result, _resultRemaining, punch: false);
    }

    /// <summary>Destroys the root (its children go with it) and drops every state reference to it.</summary>
    private static void TearDownUi()
    {
        // Unity's Object.Destroy is deferred to the end of the frame, but the references are
        // cleared at once, so Ensure sees no build.
        if (_rootGo != null) UnityEngine.Object.Destroy(_rootGo);
        _rootGo = null;
        _root = null;
        _built = false;
        _chip = null; _dial = null; _card = null; _book = null; _toast = null; _call = null; _hints = null;
    }

    /// <summary>Applies the offset and scale settings to the root, only when they changed.</summary>
    private static void ApplyRootConfig()
    {
        Vector2 pos = BasePosition + (Cfg.HudOffset != null ? Cfg.HudOffset.Value : Vector2.zero);
        // A scale setting of 10 becomes 4, and 0.1 becomes 0.25.
        float scale = Cfg.HudScale != null ? Mathf.Clamp(Cfg.HudScale.Value, 0.25f, 4f) : 1f;
        if (pos != _appliedPos) { _appliedPos = pos; _root.anchoredPosition = pos; }
        if (scale != _appliedScale) { _appliedScale = scale; _root.localScale = new Vector3(scale, scale, 1f); }
    }

    /// <summary>
    /// Bottom first, growing upward by each entering child's eased height plus the gap:
    /// hint bar, logbook, [chip panel] + [patent dial shifted out], toast, result card, callout.
    /// Rows never overlap whatever the heights or the release order.
    /// </summary>
    private static void Layout()
    {
        // Each piece adds its Ease times its height plus the gap, but a piece is moved only while
        // its V is above 0. With the hint bar fully in at 37 px, the book sits at 47. A five-row
        // book of 143 px puts the chip panel at 200, and a full 190 px chip lane puts the toast at
        // 400.
        float bottom = 0f;

        float hint = _hints.Ease;
        if (_hints.V > 0f) _hints.Rt.anchoredPosition = new Vector2(0f, bottom);
        bottom += hint * (_hints.Height + Gap);

        float bookEase = _book.Ease;
        if (_book.V > 0f) _book.Rt.anchoredPosition = new Vector2(0f, bottom);
        bottom += bookEase * (_book.Height + Gap);

        // The patent dial moves aside as the chip panel comes in; the lane is as tall as the
        // larger of the two.
        float cs = _chip.Ease;
        // With the chip panel half in (cs 0.5) and the dial fully in, ps is 0.5. The lane is then
        // max(95, 114) = 114, plus a 5 px gap.
        float ps = _dial.Ease * (1f - cs);
        if (_chip.V > 0f) _chip.Rt.anchoredPosition = new Vector2(0f, bottom);
        if (_dial.V > 0f) _dial.Rt.anchoredPosition = new Vector2(-350f * cs, bottom);
        float lane = Mathf.Max(cs * ChipLogPanel.H, ps * PatentDial.H);
        bottom += lane + Gap * Mathf.Max(cs, ps);

        // The toast sits above the dials.
        float toast = _toast.Ease;
        if (_toast.V > 0f) _toast.Rt.anchoredPosition = new Vector2(0f, bottom);
        bottom += toast * (GlassToast.H + Gap);

        // The result card stands above the toast.
        float eased = _card.Ease;
        if (_card.V > 0f) _card.Rt.anchoredPosition = new Vector2(0f, bottom);
        bottom += eased * (_card.Height + Gap);

        // -170 places the center of the 420 wide callout 170 px left of the root's right edge.
        if (_call.Active) _call.Rt.anchoredPosition = new Vector2(-170f, bottom);
    }

    private static bool SameEntries(IReadOnlyList<LogbookEntry> src)
    {
        // Compares the list as CopyEntries would store it.
        int j = 0;
        foreach (var a in Stored(src))
        {
            if (j == Entries.Count) return false;
            var b = Entries[j++];
            if (a.Knots != b.Knots || a.Kind != b.Kind || a.Source != b.Source || a.Stamp != b.Stamp) return false;
        }
        return j == Entries.Count;
    }

    private static void CopyEntries(IReadOnlyList<LogbookEntry> src)
    {
        Entries.Clear();
        Entries.AddRange(Stored(src));
    }

    /// <summary>
    /// The entries as the book keeps them: a null list counts as empty, null entries are skipped and
    /// at most twelve are kept. Fields are copied into new entries, so later changes to the caller's
    /// objects do not reach the book. A null stamp is stored as empty.
    /// </summary>
    private static IEnumerable<LogbookEntry> Stored(IReadOnlyList<LogbookEntry> src)
    {
        int kept = 0;
        for (int i = 0; src != null && i < src.Count && kept < MaxLogbook; i++)
        {
            var e = src[i];
            if (e == null) continue;
            kept++;
            yield return new LogbookEntry { Stamp = e.Stamp ?? "", Knots = e.Knots, Kind = e.Kind, Source = e.Source };
        }
    }

    private static void Fail(string where, Exception e)
    {
        float now = Time.unscaledTime;
        // Failures within 5 s of the last logged one are dropped, not queued.
        if (now - _errorAt < 5f) return;   // a per-frame path failing must not flood the log
        _errorAt = now;
        KnotLogPlugin.Log?.LogWarning($"[HUD] {where} failed: {e}");
    }
}
