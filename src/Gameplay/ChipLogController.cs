/*
 * Runs the local player's chip log from start to finish in one MonoBehaviour. The input methods
 * start, abort or hurry a log. TryBegin checks where the player stands and that there is water,
 * builds a LogSession from config, subscribes to its events, spawns the reel, chip, line and
 * sandglass, and starts the throw, whose callback Release launches the chip's flight. Each frame
 * Update checks that the player is still aboard, moves the chip, feeds the anchor-to-bridle
 * distance into the session, turns Stopped into Hauling after a delay, shows pending results and
 * writes a throttled network snapshot, while the public LateUpdateProps places the reel and line.
 * Session events add results to the static Logbook, and Cleanup must run whenever the session
 * ends, because it unsubscribes, destroys props and restores the player's hands and pose.
 */
using System;
using HarmonyLib;
using KnotLog.Audio;
using KnotLog.Core;
using KnotLog.Net;
using KnotLog.UI;
using KnotLog.Visual;
using UnityEngine;

namespace KnotLog.Gameplay
{
    /// <summary>
    /// The chip log.  One MonoBehaviour owns the whole ceremony while a log is in progress:
    /// toss a chip with the throwing arm pose, land it in the water off the stern, pay out
    /// line while a sandglass runs, stop when the glass empties, then haul the line back in
    /// and record the reading in the logbook.
    /// </summary>
    public class ChipLogController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this component, so
        /// destroying a second copy does not null the live one.
        /// </summary>
        public static ChipLogController Instance { get; private set; }

        /// <summary>
        /// Static, so every entry survives this component's destruction. OnStopped adds one entry
        /// for each result that is not Aborted, and FlushResult hands the entries to the HUD.
        /// </summary>
        public static readonly Logbook Logbook = new Logbook();

        /// <summary>
        /// Used both as the throw animation length passed to PlayThrow and as the extra argument to
        /// the throw sound.
        /// </summary>
        private const float ThrowSeconds = 0.9f;
        /// <summary>
        /// Seconds the session stays in Stopped before Update calls StartHaul. It also goes to the
        /// glass sound played when the sandglass is placed.
        /// </summary>
        private const float StopToHaulSeconds = 1.1f;
        /// <summary>
        /// Seconds a player may be off the ship, or standing in water without swimming, before
        /// StillValid forces the log to finish. Swimming ends it at once.
        /// </summary>
        private const float OffShipGrace = 1.5f;

        /// <summary>
        /// The drum radius is lerped between these by reel fill. For example, at fill 0.5 the
        /// radius is 0.06 m and the circumference is about 0.377 m, so paying out 0.377 m is one
        /// turn, which is RatchetTeeth (10) pawl clicks.
        /// </summary>
        private const float ReelCoreRadius = 0.035f;
        private const float ReelFullRadius = 0.085f;
        private const int RatchetTeeth = 10;

        /// <summary>
        /// Non-null exactly while a log is in progress. IsActive, Phase and Mode read it, and
        /// Cleanup is the only place that sets it back to null.
        /// </summary>
        private LogSession _session;
        /// <summary>
        /// Captured in TryBegin. StillValid ends the log if the local player is no longer this one
        /// or the ship changes.
        /// </summary>
        private Player _player;
        private Ship _ship;
        private ArmPoseDriver _arms;

        /// <summary>
        /// Created in SpawnProps and destroyed in Cleanup. The glass pair stays null when no flat
        /// deck is found, and every use checks for that.
        /// </summary>
        private GameObject _reelGo;
        private ReelVisual _reel;
        private GameObject _chipGo;
        private ChipVisual _chip;
        private LogLine _line;
        private GameObject _glassGo;
        private SandglassVisual _glass;

        /// <summary>
        /// Created in OnHaulStarted. Cleanup unparents and stops them.
        /// </summary>
        private SfxLoop _haulLoop;
        private SfxLoop _skimLoop;

        // Flight: chip leaves the hand at the moment the arm releases it.
        private bool _released;
        /// <summary>
        /// True from Release until the arc reaches its end in UpdateChip. _released stays true for
        /// the rest of the log, so Release runs at most once.
        /// </summary>
        private bool _inFlight;
        private Vector3 _flightFrom;
        private Vector3 _flightTo;
        private float _flightT;
        private float _flightSeconds;

        // The chip's floating position.
        private Vector3 _chipPos;
        /// <summary>
        /// Yaw carried from the held chip into the tumble, then re-aimed at the hand each frame
        /// while floating.
        /// </summary>
        private float _chipYaw;

        /// <summary>
        /// Accumulates only while the player is off the ship, and is reset as soon as they are back
        /// aboard.
        /// </summary>
        private float _offShipTimer;
        /// <summary>
        /// Zeroed in OnStopped and counted up in Update while the phase is Stopped.
        /// </summary>
        private float _stoppedTimer;
        /// <summary>
        /// Holds the result from OnStopped until FlushResult shows it, either when _resultTimer
        /// runs out or earlier from OnFinished or Cleanup.
        /// </summary>
        private LogResult _pendingResult;
        /// <summary>
        /// A negative value means the countdown is idle. OnStopped sets 0.55 s for the result and
        /// 1.3 s for the spoken reading.
        /// </summary>
        private float _resultTimer = -1f;
        private float _readingCallTimer = -1f;

        /// <summary>
        /// Previous frame's paid-out figure. UpdateReelAndSound subtracts it to get this frame's
        /// change, which drives spin and clicks.
        /// </summary>
        private float _lastPaid;
        /// <summary>
        /// Fractional count of ratchet teeth passed since the last click.
        /// </summary>
        private float _ratchetPhase;
        /// <summary>
        /// Keeps ratchet clicks at least 1/28 s apart.
        /// </summary>
        private float _clickCooldown;
        /// <summary>
        /// Set by HideHands. RestoreHands acts only while it is true.
        /// </summary>
        private bool _handsHidden;

        /// <summary>
        /// Kept across logs, because Cleanup does not touch it. OnGlassKey toggles it only while
        /// idle.
        /// </summary>
        private bool _shortGlass;
        /// <summary>
        /// Set when the stray mark passes. Until then the glass is drawn full and the network copy
        /// reports full.
        /// </summary>
        private bool _glassTurned;

        // Anchors kept in ship or player space, so they move with the ship.
        private Vector3 _hullEndLocal;
        /// <summary>
        /// Right hand in player space, recorded each LateUpdateProps. HandPoint prefers it over the
        /// live bone, so the hand point moves with the player's transform.
        /// </summary>
        private Vector3 _handLocal;
        private bool _haveHandLocal;
        /// <summary>
        /// Hand position at touchdown, stored in ship space. MeasurePoint uses it, so later arm
        /// movement does not change the measured run but the ship's motion is followed.
        /// </summary>
        private Vector3 _anchorLocal;
        private bool _haveAnchor;

        /// <summary>
        /// One instance is reused for every frame's FillView call.
        /// </summary>
        private readonly ChipLogView _view = new ChipLogView();

        /// <summary>
        /// Snapshot of the log written to the player's ZDO by WriteNet.
        /// </summary>
        private ChipNet _net;
        /// <summary>
        /// Counts down from 0.1 s between network writes. Call zeroes it to force the next write.
        /// </summary>
        private float _netTimer;
        /// <summary>
        /// Phase sent last. A different phase forces a write before the timer runs out.
        /// </summary>
        private int _lastNetPhase;
        /// <summary>
        /// Increments on every call, so two successive calls with the same id still carry different
        /// sequence numbers.
        /// </summary>
        private int _callSeq;
        /// <summary>
        /// Counts every stray-mark glass turn and is sent in the snapshot. Nothing in this class
        /// resets it.
        /// </summary>
        private int _glassTurns;

        public bool IsActive => _session != null;
        public bool IsShortGlass => _shortGlass;
        public LogPhase Phase => _session == null ? LogPhase.Idle : _session.Phase;
        /// <summary>
        /// While idle this shows the configured mode, which is what the next log would use.
        /// </summary>
        public CountingMode Mode => _session == null ? Cfg.Counting.Value : _session.Settings.Mode;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // Cleanup runs first, so props, sound loops and hidden hands are dealt with before the
            // singleton is released.
            Cleanup();
            if (Instance == this) Instance = null;
        }

        // ---------------------------------------------------------------- input

        /// <summary>Primary click: begins a log, abandons one that is running, and hurries the haul.</summary>
        public void OnUse()
        {
            // With a log running, the click acts by phase. Only when idle does it try to start a
            // new log.
            if (_session != null)
            {
                switch (_session.Phase)
                {
                    // During Timing or Stopped the click abandons the log.
                    case LogPhase.Timing:
                    case LogPhase.Stopped:
                        Message("knotlog_msg_aborted");
                        _session.Abort();
                        return;
                    case LogPhase.Hauling:
                        // Raises haul speed to at least 2.5 times the configured speed. Because of
                        // Max, repeated clicks do not compound: with a config of 10, the first
                        // click gives 25 and later clicks keep 25.
                        _session.Settings.HaulSpeed = Mathf.Max((float)_session.Settings.HaulSpeed, Cfg.HaulSpeed.Value * 2.5f);
                        if (_arms != null) _arms.SetHaulRate(2.4f);
                        return;
                    // Clicks while Throwing or in any other phase are ignored.
                    default:
                        return;
                }
            }
            TryBegin();
        }

        /// <summary>Alternate (0 on the keypad): a knot counted by hand.</summary>
        public void OnCountKey()
        {
            // Works only in manual mode. The sound plays only when CountKnot accepts the knot.
            if (_session == null || _session.Settings.Mode != CountingMode.Manual) return;
            if (_session.CountKnot())
            {
                Sfx.Play2D(SfxId.ManualCount, 0.8f, UnityEngine.Random.Range(0.97f, 1.03f));
            }
        }

        /// <summary>Switch between the long and the short glass. Only before the log is in the water.</summary>
        public void OnGlassKey()
        {
            // Ignored during a log, because the session copied GlassSeconds when it was created.
            if (_session != null) return;
            _shortGlass = !_shortGlass;
            var seconds = CurrentGlassSeconds();
            LogHud.SetGlassChoice(seconds, _shortGlass);
            // Seconds are shown without decimals.
            Message(_shortGlass ? "knotlog_msg_glass_short" : "knotlog_msg_glass_long", seconds.ToString("0"));
            Sfx.Play2D(SfxId.GlassTurn, 0.6f);
        }

        private float CurrentGlassSeconds() =>
            _shortGlass ? Cfg.ShortGlassSeconds.Value : Cfg.GlassSeconds.Value;

        private void TryBegin()
        {
            // Dead, teleporting or cutscene players are refused silently. Players who are
            // attacking, dodging or drawing a bow get a message.
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.InCutscene() || p.IsTeleporting()) return;
            if (p.InAttack() || p.InDodge() || p.IsDrawingBow())
            {
                Message("knotlog_msg_cant");
                return;
            }
            var ship = ShipUtil.GetPlayerShip(p);
            // Requires a ship under the player, and the player must not be swimming off the
            // ground.
            if (ship == null || (p.IsSwimming() && !p.IsOnGround()))
            {
                Message("knotlog_msg_needship");
                return;
            }

            // The log is thrown from the stern.
            var hullEnd = ShipUtil.AftHullEndLocalCached(ship);
            // The player must stand within the stern allowance. After that, the point where the
            // chip would land must be water at least 0.8 deep.
            if (!IsAtStern(p, ship))
            {
                Message("knotlog_msg_goaft");
                return;
            }

            // The chip must land in water deep enough to float.
            if (!ShipUtil.DeepEnough(LandingPoint(ship, p, hullEnd), 0.8f))
            {
                Message("knotlog_msg_nowater");
                return;
            }

            // Records who and what the log belongs to. The anchor flags are cleared, so HandPoint
            // and MeasurePoint fall back to the live hand until they are set again.
            _player = p;
            _ship = ship;
            _hullEndLocal = hullEnd;
            _haveHandLocal = false;
            _haveAnchor = false;
            _arms = ArmPoseDriver.Get(p);

            // Config is copied once here, so config changes mid-log do not affect it. Only OnUse
            // later changes HaulSpeed.
            var settings = new LogSessionSettings
            {
                GlassSeconds = CurrentGlassSeconds(),
                LineMarkedForSeconds = Cfg.LineMarkedForSeconds.Value,
                LineLength = Cfg.LineLength.Value,
                StrayLength = Cfg.StrayLength.Value,
                HaulSpeed = Cfg.HaulSpeed.Value,
                Mode = Cfg.Counting.Value,
            };
            // Handlers are attached before Begin is called.
            _session = new LogSession(settings);
            _session.StrayPassed += OnStrayPassed;
            _session.KnotPassed += OnKnotPassed;
            _session.HalfMarkPassed += OnHalfMarkPassed;
            _session.Stopped += OnStopped;
            _session.HaulStarted += OnHaulStarted;
            _session.Finished += OnFinished;
            _session.Begin();

            // Per-log state is reset. _shortGlass, _callSeq and _glassTurns are kept.
            _released = false;
            _inFlight = false;
            _offShipTimer = 0f;
            _stoppedTimer = 0f;
            _lastPaid = 0f;
            _ratchetPhase = 0f;
            _pendingResult = null;
            _resultTimer = -1f;
            _readingCallTimer = -1f;
            _glassTurned = false;
            // Hides held items before the props appear.
            HideHands(true);

            SpawnProps();

            // The heave call also bumps the call sequence and forces an immediate network write.
            Call(NetCall.Heave, Lang.T("knotlog_call_heave"));
            // With an arm driver, Release is passed to PlayThrow as its callback. Without one,
            // Release runs at once, so the chip still flies.
            if (_arms != null)
            {
                _arms.SetPose(ArmPose.HoldReel, 0.2f);
                _arms.PlayThrow(ThrowSeconds, Release);
            }
            else Release();
        }

        /// <summary>
        /// Whether the player stands near enough to the aft hull end, judged in ship space.
        /// The allowance grows with the length of the ship.
        /// </summary>
        public static bool IsAtStern(Player p, Ship ship)
        {
            // Aft hull end in world space. The dot product below measures how far forward of it
            // the player stands.
            var aft = ship.transform.TransformPoint(ShipUtil.AftHullEndLocalCached(ship));
            // A result of zero or less means the player is at or behind the end. The allowance is
            // 35% of half-length with a floor of 3.5: a half-length of 20 allows 7 m, while a
            // half-length of 6 still allows 3.5 m.
            return Vector3.Dot(p.transform.position - aft, ship.transform.forward)
                   <= Mathf.Max(3.5f, ShipUtil.HalfLength(ship) * 0.35f);
        }

        // ---------------------------------------------------------------- props

        /// <summary>Where the chip goes in, given where the captain is standing.</summary>
        private static Vector3 LandingPoint(Ship ship, Player p, Vector3 hullEndLocal)
        {
            // The player's sideways offset from the ship's centre, in metres along the ship's
            // right axis.
            var t = ship.transform;
            var side = Vector3.Dot(p.transform.position - t.position, t.right);
            var beam = ShipUtil.HalfBeam(ship);
            // Clamped to 80% of the half-beam. For example, with a half-beam of 2 and the player 3
            // m to starboard, the offset becomes 1.6.
            side = Mathf.Clamp(side, -beam * 0.8f, beam * 0.8f);

            // Both directions are flattened, so a pitching or heeling hull does not tilt the
            // landing point up or down.
            var aft = -t.forward; aft.y = 0f; aft.Normalize();
            var outward = t.right; outward.y = 0f; outward.Normalize();

            // The landing point is 3 m aft of the hull end and shifted sideways to match the
            // player's side.
            var p3 = t.TransformPoint(hullEndLocal) + aft * 3f + outward * side;
            // Snaps to the water surface where a height is found. Otherwise it keeps the hull
            // end's height.
            if (ShipUtil.WaterHeight(p3, out var w)) p3.y = w;
            return p3;
        }

        private void SpawnProps()
        {
            _reelGo = Props.CreateReel();
            _reel = _reelGo.GetComponent<ReelVisual>();
            // The reel starts full and empties as line pays out.
            if (_reel != null) _reel.SetLineFill(1f);

            _chipGo = Props.CreateChip();
            _chip = _chipGo.GetComponent<ChipVisual>();
            // The chip starts pinned. OnHaulStarted unpins it.
            if (_chip != null) _chip.SetPinned(true);

            _line = LogLine.Create("KnotLog_LogLine", true);
            _line.SetVisible(true);

            SpawnSandglass();
        }

        private void SpawnSandglass()
        {
            // A little to starboard of the captain and forward, on the deck below.
            var t = _player.transform;
            // The probe starts 1.2 m above the feet, slightly to the right of and ahead of the
            // player.
            var probe = t.position + t.right * 0.55f + t.forward * 0.35f + Vector3.up * 1.2f;
            // With no ship hit there is no sandglass, and the rest of the code runs on the null
            // _glass branches.
            if (!ShipUtil.RaycastShip(_ship, probe, 3f, out var hit)) return;
            // Rejects surfaces steeper than about 45 degrees, where the normal's dot product with
            // up is below 0.7.
            if (Vector3.Dot(hit.normal, Vector3.up) < 0.7f) return;

            _glassGo = Props.CreateSandglass();
            _glass = _glassGo.GetComponent<SandglassVisual>();
            // Parented with its world position kept, so the glass rides with the ship.
            _glassGo.transform.SetParent(_ship.transform, true);
            _glassGo.transform.position = hit.point;
            // The glass faces the player's left, flattened to the horizontal.
            _glassGo.transform.rotation = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(-t.right, Vector3.up), Vector3.up);
            if (_glass != null) _glass.SetProgress(1f, false);

            Sfx.Play(SfxId.GlassEmpty, hit.point, 0.5f, StopToHaulSeconds);
        }

        // ---------------------------------------------------------------- releasing the chip

        private void Release()
        {
            // Guards against a second call and against a callback that arrives after the log has
            // ended.
            if (_session == null || _released) return;
            _released = true;

            var hand = HandPoint();
            // The flight starts from where LateUpdateProps last held the chip, or from the hand if
            // there is no chip.
            _flightFrom = _chipGo != null ? _chipGo.transform.position : hand;
            _chipYaw = _chipGo != null ? _chipGo.transform.eulerAngles.y : _player.transform.eulerAngles.y;

            // Recomputed at release, so the target follows where the player stands now rather than
            // where they stood at TryBegin.
            _flightTo = LandingPoint(_ship, _player, _hullEndLocal);

            // The flight time grows with the length of the throw, within bounds.
            var distance = Vector3.Distance(_flightFrom, _flightTo);
            // At 8 m per second: a 6 m throw takes 0.75 s, a 2 m throw is raised to 0.55 s and a
            // 12 m throw is capped at 1.2 s.
            _flightSeconds = Mathf.Clamp(distance / 8f, 0.55f, 1.2f);
            _flightT = 0f;
            _inFlight = true;

            Sfx.Play(SfxId.Throw, hand, ThrowSeconds);
            Sfx.PlayVanilla("sfx_fishingrod_swing", hand, Quaternion.identity);
        }

        // ---------------------------------------------------------------- session events

        private void OnStrayPassed()
        {
            // The stray mark passing is the moment the glass is turned, so the drawn glass starts
            // draining from here.
            _glassTurned = true;
            var at = HandPoint();
            Sfx.Play(SfxId.StrayMark, at);
            if (_glass != null)
            {
                // The flip animation blocks SetProgress in Update until it finishes.
                _glass.PlayFlip(0.5f);
                Sfx.Play(SfxId.GlassTurn, _glassGo.transform.position);
            }
            else Sfx.Play(SfxId.GlassTurn, at, 0.8f);

            _glassTurns++;
            Call(NetCall.Turn, Lang.T("knotlog_call_turn"));
        }

        /// <summary>
        /// n is the knot count passed by the session. In manual mode no HUD pulse is shown, because
        /// the player counts.
        /// </summary>
        private void OnKnotPassed(int n)
        {
            Sfx.Play(SfxId.KnotTick, HandPoint(), 1f, UnityEngine.Random.Range(0.94f, 1.06f));
            if (_arms != null) _arms.Twitch();
            if (_session.Settings.Mode == CountingMode.Automatic) LogHud.PulseKnot(n, false);
        }

        private void OnHalfMarkPassed()
        {
            Sfx.Play(SfxId.HalfMarkTick, HandPoint(), 0.7f, UnityEngine.Random.Range(0.95f, 1.05f));
            // A half mark pulses the current whole-knot count, flagged as a half.
            if (_session.Settings.Mode == CountingMode.Automatic) LogHud.PulseKnot(_session.KnotsPassed, true);
        }

        private void OnStopped(LogResult result)
        {
            // Stamped here so the logbook entry and the HUD result carry the same time.
            result.Source = LogSource.ChipLog;
            result.Stamp = TimeStamp();
            _stoppedTimer = 0f;

            string callText = null;
            var callId = NetCall.None;
            var hand = HandPoint();

            // Aborted has no case, so it makes no call.
            switch (result.Kind)
            {
                case LogResultKind.Normal:
                    callText = Lang.T("knotlog_call_stop");
                    callId = NetCall.Stop;
                    if (_glass != null) Sfx.Play(SfxId.GlassEmpty, _glassGo.transform.position);
                    else Sfx.Play(SfxId.GlassEmpty, hand);
                    break;
                case LogResultKind.LineRanOut:
                    callText = Lang.T("knotlog_call_lineout");
                    callId = NetCall.LineOut;
                    Sfx.Play(SfxId.LineRunOut, hand);
                    Sfx.PlayVanilla("sfx_fishingrod_linebreak", hand, Quaternion.identity);
                    break;
                case LogResultKind.NoWay:
                    callText = Lang.T("knotlog_call_noway");
                    callId = NetCall.NoWay;
                    break;
            }
            if (callText != null) Call(callId, callText);

            // Aborted logs are neither recorded nor shown.
            if (result.Kind != LogResultKind.Aborted)
            {
                Logbook.Add(new LogbookEntry
                {
                    Stamp = result.Stamp,
                    Knots = result.Knots,
                    Kind = result.Kind,
                    Source = LogSource.ChipLog,
                });
                // Shown after 0.55 s, or earlier if the log finishes first.
                _pendingResult = result;
                _resultTimer = 0.55f;

                // A clean normal log ends with the captain's reading heard aloud.
                _readingCallTimer = result.Kind == LogResultKind.Normal ? 1.3f : -1f;
            }
        }

        private void OnHaulStarted()
        {
            // Unpinning lets the chip be hauled back in.
            if (_chip != null) _chip.SetPinned(false);

            if (_chipGo != null)
            {
                Sfx.Play(SfxId.PinPop, _chipGo.transform.position);
                _skimLoop = Sfx.CreateLoop(SfxId.SkimLoop, _chipGo.transform);
                if (_skimLoop != null) _skimLoop.SetVolume(0.5f);
            }
            if (_reelGo != null)
            {
                _haulLoop = Sfx.CreateLoop(SfxId.HaulLoop, _reelGo.transform);
                if (_haulLoop != null) _haulLoop.SetVolume(0.6f);
            }
            // The arm pose blends to hauling over 0.3 s.
            if (_arms != null) _arms.SetPose(ArmPose.Haul, 0.3f);

            // One tug of the line to pull the pin.
            if (_player != null && _player.m_zanim != null) _player.m_zanim.SetTrigger("interact");
        }

        private void OnFinished()
        {
            // Any result still waiting is shown before the props are removed.
            if (_player != null) Sfx.Play(SfxId.Pickup, HandPoint(), 0.8f);
            if (_pendingResult != null) FlushResult();
            Cleanup();
        }

        private void FlushResult()
        {
            // Cleared before use, so the later FlushResult call from Cleanup finds nothing and the
            // result is not shown twice.
            var r = _pendingResult;
            _pendingResult = null;
            _resultTimer = -1f;
            if (r == null) return;

            LogHud.ShowResult(r);
            LogHud.SetLogbook(Logbook.Entries);

            // The bell rings only for a Normal reading.
            if (r.Kind == LogResultKind.Normal && _player != null)
            {
                Sfx.Play(SfxId.Bell, _player.transform.position + Vector3.up * 1f, 0.45f);
            }
        }

        // ---------------------------------------------------------------- per-frame ticking

        private void Update()
        {
            // The session runs on scaled time. The HUD ticks on unscaled time, so it keeps
            // animating when time scale changes, and it ticks even when no log is active.
            var dt = Time.deltaTime;
            LogHud.Tick(Time.unscaledDeltaTime);
            if (_session == null) return;
            // StillValid has already ended or cleaned up the log when it returns false.
            if (!StillValid(dt)) return;

            var hand = HandPoint();

            UpdateChip(hand, dt);

            // The run is measured, in metres, from the anchor point to the chip's bridle.
            var measure = _chipGo != null ? Vector3.Distance(MeasurePoint(hand), LineAttachPoint()) : 0.0;

            // Taken before Tick, so the frame on which the phase leaves or enters Stopped still
            // adds to the timer.
            var phaseBefore = _session.Phase;
            _session.Tick(dt, measure);
            // Re-checked because Tick can end the log and null _session.
            if (_session == null) return;

            // At 60 fps the 1.1 s wait takes about 66 frames in Stopped before the haul starts.
            if (phaseBefore == LogPhase.Stopped || _session.Phase == LogPhase.Stopped)
            {
                _stoppedTimer += dt;
                if (_session.Phase == LogPhase.Stopped && _stoppedTimer >= StopToHaulSeconds)
                    _session.StartHaul();
                // StartHaul may also end the session.
                if (_session == null) return;
            }

            // When the countdown crosses zero, the result is flushed exactly once.
            if (_resultTimer >= 0f)
            {
                _resultTimer -= dt;
                if (_resultTimer < 0f) FlushResult();
            }

            // After 1.3 s a Normal result's knots are spoken, formatted in quarter knots.
            if (_readingCallTimer >= 0f)
            {
                _readingCallTimer -= dt;
                if (_readingCallTimer < 0f && _session != null && _session.Result != null)
                {
                    var reading = LogMath.FormatQuarterKnots(_session.Result.Knots);
                    Speak(Lang.T("knotlog_call_reading", reading));
                    _callSeq++;
                    // Unlike Call, this puts the knots into CallValue. It does not zero _netTimer,
                    // so it goes out with the next scheduled write.
                    _net.Call = (int)NetCall.Reading;
                    _net.CallValue = (float)_session.Result.Knots;
                    _net.CallSeq = _callSeq;
                }
            }

            UpdateReelAndSound(dt);

            // The glass stays full until it is turned, then shows the elapsed share of the run.
            if (_glass != null && !_glass.IsFlipping)
            {
                // Share of the glass time elapsed. For example, 7 s into a 28 s glass gives 0.25.
                var frac = _glassTurned ? Mathf.Clamp01((float)(_session.GlassElapsed / _session.Settings.GlassSeconds)) : 1f;
                // The second argument marks the sand as running only during Timing.
                _glass.SetProgress(frac, _session.Phase == LogPhase.Timing);
            }

            // Pitch runs from 0.8 at a haul speed of 0 to 1.2 at a speed of 30 or more. A speed of
            // 15 gives 1.0.
            if (_haulLoop != null) _haulLoop.SetPitch(0.8f + 0.4f * Mathf.Clamp01((float)(_session.Settings.HaulSpeed / 30.0)));

            // Called every frame so items that reappear in the hands are hidden again.
            HideHands(false);

            LogHud.UpdateChipLog(_session.FillView(_view));
            WriteNet(dt);
        }

        /// <summary>
        /// Shows and speaks the call, bumps the sequence and zeroes the throttle, so the next
        /// WriteNet sends at once.
        /// </summary>
        private void Call(NetCall call, string text)
        {
            LogHud.ShowCall(text);
            Speak(text);
            _callSeq++;
            _net.Call = (int)call;
            _net.CallValue = 0f;
            _net.CallSeq = _callSeq;
            _netTimer = 0f;
        }

        private void WriteNet(float dt)
        {
            if (_session == null || _player == null) return;
            var phase = (int)_session.Phase;
            // Writes once 0.1 s has passed or the phase has changed, which is about ten writes a
            // second otherwise.
            _netTimer -= dt;
            if (_netTimer > 0f && phase == _lastNetPhase) return;
            _netTimer = 0.1f;
            _lastNetPhase = phase;

            // Idle is reported as Throwing.
            _net.Phase = phase == (int)LogPhase.Idle ? (int)LogPhase.Throwing : phase;
            _net.Released = _released;
            _net.ChipPos = _chipGo != null ? _chipGo.transform.position : Vector3.zero;
            _net.LandPos = _flightTo;
            _net.FlightSeconds = _flightSeconds;
            // Sends the line remaining while hauling and the line paid out otherwise, matching
            // what the reel shows.
            _net.PaidOut = _session.Phase == LogPhase.Hauling ? (float)_session.HaulRemaining : (float)_session.PaidOut;
            _net.TurnPaid = (float)_session.TurnPaid;
            _net.Spacing = (float)_session.Settings.KnotSpacing;
            // Uses the same tension per phase as UpdateLine.
            _net.Tension = _session.Phase == LogPhase.Stopped ? 1f
                        : _session.Phase == LogPhase.Hauling ? 0.85f
                        : _session.Phase == LogPhase.Throwing ? 0.35f : 0.12f;
            _net.HullClear = _line != null ? _line.MinTouchdown : 0f;
            // Reported as pinned except while Hauling. With no chip component it always reports
            // pinned.
            _net.Pinned = _chip == null || _session.Phase != LogPhase.Hauling;
            _net.Ship = NetState.ShipId(_ship);
            // The glass pose is sent in ship space, so the values stay fixed as the ship moves.
            if (_glassGo != null && _ship != null)
            {
                _net.GlassLocal = _ship.transform.InverseTransformPoint(_glassGo.transform.position);
                _net.GlassYaw = (Quaternion.Inverse(_ship.transform.rotation) * _glassGo.transform.rotation).eulerAngles.y;
            }
            else _net.GlassLocal = Vector3.zero;
            _net.GlassProgress = _glassTurned ? Mathf.Clamp01((float)(_session.GlassElapsed / _session.Settings.GlassSeconds)) : 1f;
            _net.GlassRunning = _session.Phase == LogPhase.Timing;
            _net.GlassTurns = _glassTurns;
            _net.Knots = _session.KnotsPassed;
            _net.Halves = _session.HalfMarksPassed;

            // ZDO is the game's networked object data.
            NetState.WriteChip(NetState.OwnZdo(_player), ref _net);
        }

        /// <summary>Facing patch: turn the captain towards the chip while a log is in progress.</summary>
        public bool WantsFacing(out Vector3 direction)
        {
            // Returns false, with a zero direction, when no log is running.
            direction = Vector3.zero;
            if (_session == null || _player == null || _ship == null) return false;

            Vector3 target;
            // Before release the player faces the landing point. Because && binds before ||, the
            // second test reads as (Throwing and in flight) or Stopped or Hauling, and faces the
            // chip. Timing and Throwing after touchdown return false.
            if (_session.Phase == LogPhase.Throwing && !_released) target = LandingPoint(_ship, _player, _hullEndLocal);
            else if (_session.Phase == LogPhase.Throwing && _inFlight || _session.Phase == LogPhase.Stopped || _session.Phase == LogPhase.Hauling)
                target = _chipGo != null ? _chipGo.transform.position : LandingPoint(_ship, _player, _hullEndLocal);
            else return false;

            direction = target - _player.transform.position;
            direction.y = 0f;
            // Targets within 0.5 m horizontally give no facing, which avoids spinning on a
            // near-zero vector.
            if (direction.sqrMagnitude < 0.25f) return false;
            direction.Normalize();
            return true;
        }

        /// <summary>Positions the reel, the held chip and the line after animation.</summary>
        public void LateUpdateProps()
        {
            if (_session == null || _player == null) return;
            // The reel is hidden together with the player's LOD visibility.
            var visible = _player.m_lodVisible;

            // Recorded in player space for HandPoint. If the bone is missing, the last recorded
            // value is kept.
            var hand = _arms != null ? _arms.RightHand : null;
            if (hand != null)
            {
                _handLocal = _player.transform.InverseTransformPoint(hand.position);
                _haveHandLocal = true;
            }

            if (_reelGo != null)
            {
                if (_reelGo.activeSelf != visible) _reelGo.SetActive(visible);
                var lh = _arms != null ? _arms.LeftHand : null;
                var tr = _player.transform;
                // With no left-hand bone, the reel is placed at an estimated spot in front of the
                // chest, slightly to the left.
                var at = lh != null ? lh.position : tr.position + Vector3.up * 1.6f + tr.forward * 0.35f - tr.right * 0.25f;
                var fwd = Vector3.ProjectOnPlane(tr.forward, Vector3.up);
                // Falls back to world forward if the player's forward is vertical.
                if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
                // The reel is pitched -25 degrees while hauling and 12 degrees otherwise.
                var rot = Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(
                    _session.Phase == LogPhase.Hauling ? -25f : 12f, 0f, 0f);
                _reelGo.transform.SetPositionAndRotation(at, rot);
            }

            // Until release the chip rides in the hand, edge-on to the player.
            if (_chipGo != null && !_released)
            {
                _chipGo.transform.position = HandPoint();
                _chipGo.transform.rotation = Quaternion.LookRotation(-_player.transform.right, Vector3.up);
            }

            UpdateLine();
        }

        // ---------------------------------------------------------------- chip flight

        private bool StillValid(float dt)
        {
            var p = Player.m_localPlayer;
            // A change of local player, death or teleport ends the log through Cleanup without
            // forcing a finish.
            if (p == null || p != _player || p.IsDead() || p.IsTeleporting())
            {
                Cleanup();
                return false;
            }
            // A lost ship or chip object also ends the log.
            if (_ship == null || _chipGo == null)
            {
                Cleanup();
                return false;
            }

            var onShip = ShipUtil.GetPlayerShip(p);
            if (onShip != _ship || (p.IsSwimming() && !p.IsOnGround()))
            {
                _offShipTimer += dt;
                // Standing in water or being on another ship is allowed for 1.5 s. Swimming ends
                // the log at once.
                if (_offShipTimer > OffShipGrace || p.IsSwimming())
                {
                    Message("knotlog_msg_leftship");
                    if (_chipGo != null) Sfx.PlayVanilla("fx_float_hitwater", _chipGo.transform.position, Quaternion.identity);
                    // The log is forced to finish, and false is returned so Update does no more
                    // work this frame.
                    _session.ForceFinish();
                    return false;
                }
            }
            else _offShipTimer = 0f;

            return true;
        }

        /// <summary>
        /// Drives the chip transform. Flight is a parabola; in the water it floats, is held
        /// within reach of the line, pointed towards the hand, and — while hauling — lifted
        /// up into the hand that is winding it in.
        /// </summary>
        private void UpdateChip(Vector3 hand, float dt)
        {
            // Nothing to move before release, because LateUpdateProps holds the chip in the hand.
            if (_chipGo == null || !_released) return;
            var t = _chipGo.transform;

            if (_inFlight)
            {
                // Progress is a share of the flight time and may pass 1 on the last frame, so it
                // is clamped below.
                _flightT += dt / _flightSeconds;
                var k = Mathf.Clamp01(_flightT);
                var span = Vector3.Distance(_flightFrom, _flightTo);
                // 4k(1-k) is 1 at mid-flight, so a 6 m throw peaks 1.92 m above the straight line.
                var height = 1.2f + span * 0.12f;
                var arcPos = Vector3.Lerp(_flightFrom, _flightTo, k)
                        + Vector3.up * (height * 4f * k * (1f - k));
                t.position = arcPos;
                // The chip tumbles 1.5 turns in pitch as it flies.
                t.rotation = Quaternion.Euler(k * 540f, _chipYaw + k * 200f, k * 120f);

                // Touchdown records the float position, plays the splash and anchors the
                // measurement.
                if (k >= 1f)
                {
                    _inFlight = false;
                    _chipPos = _flightTo;
                    Sfx.Play(SfxId.Splash, _flightTo);
                    Sfx.PlayVanilla("fx_float_hitwater", _flightTo, Quaternion.identity);

                    // The hand is stored in ship space, so it moves with the ship afterwards.
                    _anchorLocal = _ship.transform.InverseTransformPoint(hand);
                    _haveAnchor = true;

                    // The run starts from the distance between the hand and the bridle at touchdown.
                    var attach = LineAttachPoint();
                    var startDistance = Vector3.Distance(hand, attach);
                    // The session measures the run from this starting distance between hand and
                    // bridle.
                    _session.ChipLanded(startDistance);
                }
                // The landing frame does not run the floating code.
                return;
            }

            var phase = _session.Phase;

            // The chip floats where it lay, held within reach of the line that is out.
            var handFlat = new Vector3(hand.x, 0f, hand.z);
            // Horizontal geometry only. Heights are handled below.
            var chipFlat = new Vector3(_chipPos.x, 0f, _chipPos.z);
            var dir = chipFlat - handFlat;
            var dist = dir.magnitude;
            // When the chip sits under the hand, the direction falls back to straight aft.
            var forward = dist > 0.001f ? dir / dist : -_ship.transform.forward;

            // The height of the hand above the water is used to convert line length into
            // horizontal reach.
            var handHeight = hand.y - _chipPos.y;
            // In Stopped the chip is pulled in to the reach of the paid-out line. For example, 10
            // m of line with the hand 2 m up allows about 9.80 m of horizontal run.
            if (phase == LogPhase.Stopped)
            {
                var maxRun = HorizontalForLength((float)_session.PaidOut, handHeight);
                if (dist > maxRun) chipFlat = handFlat + forward * maxRun;
            }
            else if (phase == LogPhase.Hauling)
            {
                // No farther out than the line still remaining allows.
                var minRun = HorizontalForLength((float)_session.HaulRemaining, handHeight);
                // While hauling, the remaining length limits the reach in the same way, so the
                // chip is drawn in as line comes back.
                if (dist > minRun) chipFlat = handFlat + forward * minRun;
            }

            // The bridle never drifts forward of the hull end.
            if (phase == LogPhase.Stopped || phase == LogPhase.Hauling)
            {
                // Keeps the bridle at least 0.4 m aft of the hull end. A chip 0.1 m aft of it is
                // pushed 0.3 m further aft.
                var aft = AftDir();
                var hullFlat = _ship.transform.TransformPoint(_hullEndLocal);
                var rel = Vector3.Dot(chipFlat - new Vector3(hullFlat.x, 0f, hullFlat.z), aft);
                if (rel < 0.4f) chipFlat += aft * (0.4f - rel);
            }

            _chipPos.x = chipFlat.x;
            _chipPos.z = chipFlat.z;
            var surface = _chipPos.y;
            // Follows the water surface where found. Otherwise it keeps the last height.
            if (ShipUtil.WaterHeight(_chipPos, out var w)) surface = w;

            var pos = new Vector3(_chipPos.x, surface, _chipPos.z);
            if (phase == LogPhase.Hauling)
            {
                var remaining = (float)_session.HaulRemaining;
                // Lift is 0 at 5.2 m of line remaining and 1 at 1.2 m. The first 60% raises the
                // chip to just above the hand and the rest moves it into the hand. For example,
                // 2.4 m remaining gives a lift of 0.7, which is fully raised and 0.156 of the way
                // into the hand.
                var lift = Mathf.Clamp01(1f - (remaining - 1.2f) / 4f);
                if (lift > 0f)
                {
                    var liftY = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(lift / 0.6f));
                    var intoHand = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lift - 0.6f) / 0.4f));
                    pos = Vector3.Lerp(new Vector3(pos.x, Mathf.Lerp(surface, hand.y + 0.15f, liftY), pos.z), hand, intoHand);
                }
            }

            // Stores the water height rather than the lifted height, so lifting does not feed next
            // frame's fallback height.
            _chipPos.y = surface;
            t.position = pos;

            var toHand = hand - pos;
            toHand.y = 0f;
            // Turns the chip to face the hand only while the hand is more than 1 cm away
            // horizontally.
            if (toHand.sqrMagnitude > 1e-4f) _chipYaw = Quaternion.LookRotation(toHand.normalized).eulerAngles.y;
            var pitch = Mathf.Sin(Time.time * 2.1f + _chipPos.x) * 3f;   // gentle bobbing
            // The roll also bobs, on a different frequency from the pitch.
            t.rotation = Quaternion.Euler(pitch, _chipYaw, Mathf.Sin(Time.time * 1.7f + _chipPos.z) * 4f);
        }

        /// <summary>The out-log direction: straight aft along the hull, never up or down it.</summary>
        private Vector3 AftDir()
        {
            // Flattened, falling back to world back if the ship's forward is vertical.
            var aft = -_ship.transform.forward;
            aft.y = 0f;
            return aft.sqrMagnitude > 1e-6f ? aft.normalized : Vector3.back;
        }

        /// <summary>The hand's position at touchdown, held in ship space; the hand itself before that.</summary>
        private Vector3 MeasurePoint(Vector3 hand)
        {
            // Before touchdown, or without a ship, this is the live hand.
            return _haveAnchor && _ship != null ? _ship.transform.TransformPoint(_anchorLocal) : hand;
        }

        /// <summary>Line length needed to clear the hull end, or 0 when the hand is already past it.</summary>
        private float HullClearance(Vector3 hand, Vector3 attach)
        {
            if (_ship == null) return 0f;
            var aft = AftDir();
            var hullEnd = _ship.transform.TransformPoint(_hullEndLocal);
            // A positive value means the hand is forward of the hull end and the line must travel
            // that far aft, plus 0.5 m, to clear it.
            var clear = Vector3.Dot(hullEnd - hand, aft) + 0.5f;   // 0.5 m of air past the hull end
            if (clear <= 0f) return 0f;
            var dir = attach - hand; dir.y = 0f;
            // With the chip directly below the hand, the plain clearance is used.
            if (dir.sqrMagnitude < 1e-4f) return clear;
            var along = Vector3.Dot(dir.normalized, aft);
            // The clearance is divided by how aft-pointing the line is. With the hand 1 m forward,
            // the clearance is 1.5: 1.5 m of line when the line runs straight aft, 3 m at 0.5
            // along, and 7.5 m when 0.2 or less along. The result is capped at 40.
            return Mathf.Min(along > 0.2f ? clear / along : clear * 5f, 40f);
        }

        /// <summary>Horizontal run for a given line length and height above the chip (Pythagoras).</summary>
        private static float HorizontalForLength(float length, float height)
        {
            // A line shorter than the height gives zero run.
            var d2 = length * length - height * height;
            return d2 > 0f ? Mathf.Sqrt(d2) : 0f;
        }

        // ---------------------------------------------------------------- reel + sound

        private void UpdateReelAndSound(float dt)
        {
            // Without a reel component there is no spin and no click.
            if (_reel == null) return;

            var paid = 0f;
            var phase = _session.Phase;
            // Paid figure per phase: remaining line while hauling, live hand-to-bridle distance
            // during the throw after release, and the session's paid-out line otherwise.
            if (phase == LogPhase.Hauling)
                paid = (float)_session.HaulRemaining;
            else if (phase == LogPhase.Throwing && _chipGo != null && _released)
                paid = Vector3.Distance(HandPoint(), LineAttachPoint());
            else
                paid = (float)_session.PaidOut;

            var capacity = (float)_session.Settings.LineLength;
            // The capacity is floored at 1 to avoid dividing by zero. For example, 25 m paid out
            // of 100 m gives a fill of 0.75.
            var fill = 1f - Mathf.Clamp01(paid / Mathf.Max(1f, capacity));
            _reel.SetLineFill(fill);

            // The change is negative while hauling, so the drum spins backward and the
            // positive-only check below gives no clicks.
            var deltaPaid = paid - _lastPaid;
            _lastPaid = paid;

            // A fuller drum has a larger radius, so a metre of line turns it less.
            var coreRadius = Mathf.Lerp(ReelCoreRadius, ReelFullRadius, fill);
            var circumference = 2f * Mathf.PI * coreRadius;
            var turns = deltaPaid / circumference;
            var rate = dt > 0f ? turns / dt : 0f;
            _reel.SetSpin(rate);

            // The pawl catches once for every tenth of a revolution of drum.
            _clickCooldown -= dt;
            if (deltaPaid > 0f)
            {
                // At most one click per frame. For example, 0.15 turns adds 1.5 teeth, one click
                // plays and 0.5 carries over.
                _ratchetPhase += turns * RatchetTeeth;
                if (_ratchetPhase >= 1f)
                {
                    _ratchetPhase -= Mathf.Floor(_ratchetPhase);
                    if (_clickCooldown <= 0f && _reelGo != null)
                    {
                        // Volume and pitch rise with spin rate, reaching their top at 6 turns per
                        // second.
                        var s = Mathf.Clamp01(rate / 6f);
                        Sfx.Play(
                            SfxId.RatchetClick,
                            _reelGo.transform.position,
                            0.35f + 0.25f * s,
                            UnityEngine.Random.Range(0.92f, 1.08f) + 0.15f * s);
                        _clickCooldown = 1f / 28f;
                    }
                }
            }
        }

        private void UpdateLine()
        {
            if (_line == null || _session == null) return;

            // Before release the line collapses to the hand and only the reel-to-hand segment
            // shows.
            if (!_released || _chipGo == null)
            {
                if (_reel != null && _reel.LineExit != null)
                    _line.SetReelSegment(_reel.LineExit.position, HandPoint(), true);
                _line.SetLine(HandPoint(), HandPoint(), 0f, (float)_session.Settings.StrayLength,
                    Cfg.SpacingMeters, 0f);
                return;
            }

            var hand = HandPoint();
            var attach = LineAttachPoint();
            var phase = _session.Phase;

            float paid;
            float tension;
            switch (phase)
            {
                case LogPhase.Throwing: paid = Vector3.Distance(hand, attach); tension = 0.35f; break;
                case LogPhase.Stopped:  paid = (float)_session.PaidOut;        tension = 1f; break;
                case LogPhase.Hauling:  paid = (float)_session.HaulRemaining;  tension = 0.85f; break;
                default:                paid = (float)_session.PaidOut;        tension = 0.12f; break;
            }
            // Paid line is never shorter than the straight hand-to-bridle distance.
            paid = Mathf.Max(paid, Vector3.Distance(hand, attach));

            // Tells the line how much of its length must clear the hull before it may touch the
            // water.
            _line.MinTouchdown = HullClearance(hand, attach);
            _line.SetLine(hand, attach, paid, (float)_session.TurnPaid, (float)_session.Settings.KnotSpacing, tension);

            if (_reel != null && _reel.LineExit != null)
                _line.SetReelSegment(_reel.LineExit.position, hand, true);
        }

        // ---------------------------------------------------------------- arm anchoring

        private Vector3 HandPoint()
        {
            // Priority: the recorded player-space hand, then the live bone, then an estimate in
            // front of the chest on the right.
            if (_haveHandLocal && _player != null) return _player.transform.TransformPoint(_handLocal);

            var rh = _arms != null ? _arms.RightHand : null;
            if (rh != null) return rh.position;
            if (_player == null) return Vector3.zero;
            var t = _player.transform;
            return t.position + Vector3.up * 1.25f + t.forward * 0.45f + t.right * 0.2f;
        }

        private Vector3 LineAttachPoint()
        {
            // Uses the bridle knot if the chip has one, otherwise the chip's origin, and the world
            // origin with no chip.
            if (_chip != null && _chip.BridleKnot != null) return _chip.BridleKnot.position;
            return _chipGo != null ? _chipGo.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Hides the items held in the hands while a log is in progress, so only the props
        /// are shown. RestoreHands() puts them back.
        /// </summary>
        private void HideHands(bool first)
        {
            if (_player == null) return;
            var ve = _player.m_visEquipment;
            var nv = _player.m_nview;
            // Only the owner of the player's network view changes the item state.
            if (ve == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            if (zdo == null) return;

            // The right item is hidden through its visual. The left item is cleared in the ZDO.
            if (zdo.GetInt(ZDOVars.s_rightItem, 0) != 0) ve.SetRightItemVisual(0, 0);
            if (zdo.GetInt(ZDOVars.s_leftItem, 0) != 0) zdo.Set(ZDOVars.s_leftItem, 0);
            _handsHidden = true;
        }

        private void RestoreHands()
        {
            // The flag is cleared first, so a second call does nothing.
            if (!_handsHidden) return;
            _handsHidden = false;
            if (_player == null) return;
            var ve = _player.m_visEquipment;
            var nv = _player.m_nview;
            if (ve == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            if (zdo == null) return;

            // Puts back the items the equipment component still holds.
            ve.SetRightItemVisual(ve.m_rightItem, ve.m_rightItemQuality);
            zdo.Set(ZDOVars.s_leftItem, ve.m_leftItem);
        }

        // ---------------------------------------------------------------- cleanup

        private void Cleanup()
        {
            // Flushes while _player is still set, so the bell can play.
            if (_pendingResult != null) FlushResult();

            // Removes the chip state from the player's ZDO.
            if (_player != null) NetState.ClearChip(NetState.OwnZdo(_player));
            // Resets the phase comparison for the next log.
            _lastNetPhase = (int)LogPhase.Idle;

            // Unsubscribing before nulling stops the old session from calling back into a later
            // log.
            if (_session != null)
            {
                _session.StrayPassed -= OnStrayPassed;
                _session.KnotPassed -= OnKnotPassed;
                _session.HalfMarkPassed -= OnHalfMarkPassed;
                _session.Stopped -= OnStopped;
                _session.HaulStarted -= OnHaulStarted;
                _session.Finished -= OnFinished;
                _session = null;
            }

            // Loops are unparented before stopping, so the Destroy calls below do not take them
            // with the reel and chip.
            if (_haulLoop != null) { _haulLoop.transform.SetParent(null, true); _haulLoop.Stop(); _haulLoop = null; }
            if (_skimLoop != null) { _skimLoop.transform.SetParent(null, true); _skimLoop.Stop(); _skimLoop = null; }

            if (_reelGo != null) UnityEngine.Object.Destroy(_reelGo);
            if (_chipGo != null) UnityEngine.Object.Destroy(_chipGo);
            if (_line != null) UnityEngine.Object.Destroy(_line.gameObject);
            if (_glassGo != null) UnityEngine.Object.Destroy(_glassGo);

            _reelGo = null; _reel = null;
            _chipGo = null; _chip = null;
            _line = null;
            _glassGo = null; _glass = null;

            // Hands are restored only after the props are gone.
            RestoreHands();

            // The arm pose is handed to the patent log's active pose when that controller exists,
            // and to HoldReel otherwise.
            if (_arms != null)
            {
                var pose = PatentLogController.Instance != null ? PatentLogController.Instance.ActivePose : ArmPose.HoldReel;
                _arms.SetPose(pose, 0.35f);
            }
            _arms = null;
            _player = null;
            _ship = null;

            LogHud.UpdateChipLog(null);
        }

        /// <summary>Ends any log in progress and removes its props.</summary>
        public void ForceStop()
        {
            // Cleanup afterwards works even if finishing already cleaned up, because every step
            // checks for null or its flag.
            if (_session != null) _session.ForceFinish();
            Cleanup();
        }

        // ---------------------------------------------------------------- HUD helpers

        internal static void Message(string token, params object[] args)
        {
            // Does nothing without a local player.
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, Lang.T(token, args));
        }

        internal static void Speak(string text)
        {
            // Does nothing when calls are switched off in config or there is no chat.
            if (!Cfg.SpeakCalls.Value) return;
            var p = Player.m_localPlayer;
            if (p == null || Chat.instance == null) return;
            Chat.instance.SetNpcText(p.gameObject, Vector3.up * 2.2f, 20f, 2.2f, "", text, false);
        }

        /// <summary>A "day 12, 14:05" style stamp from the world clock, if there is one.</summary>
        public static string TimeStamp()
        {
            // Returns an empty string when the world clock is not available.
            if (ZNet.instance == null || EnvMan.instance == null) return "";
            var time = ZNet.instance.GetTimeSeconds();
            var day = EnvMan.instance.GetDay(time);
            // Fraction of the current day. For example, with an 1800 s day, time 2700 gives 0.5.
            var frac = (float)(time % EnvMan.instance.m_dayLengthSec / EnvMan.instance.m_dayLengthSec);
            // The rescaled fraction becomes minutes: 0.5 gives 720, which prints as 12 and 00.
            var minutes = Mathf.FloorToInt(EnvMan.instance.RescaleDayFraction(frac) * 24f * 60f);
            return Lang.T("knotlog_stamp", day, (minutes / 60).ToString("00"), (minutes % 60).ToString("00"));
        }
    }
}
