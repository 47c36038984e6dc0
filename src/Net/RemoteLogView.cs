/*
 * Mirrors another player's synced log gear onto local props, so everyone nearby sees their chip
 * log, sand-glass and patent log. The static Scan adds this component to streamed players whose
 * ZDO shows an active chip phase or patent state. Each instance joins a shared static list while
 * enabled, and LateAll uses that list to place the hand-held props late in the frame. Update reads
 * the chip and patent snapshots from the ZDO each frame, keeps the previous chip snapshot to
 * detect changes, and drives the chip and patent props separately. The view destroys itself when
 * its source is gone, the player dies, or both gears stay idle for more than three seconds;
 * OnDestroy then removes every prop it made.
 */
using System;
using System.Collections.Generic;
using KnotLog.Audio;
using KnotLog.Core;
using KnotLog.Gameplay;
using KnotLog.Visual;
using KnotLog.Workflow;
using UnityEngine;

namespace KnotLog.Net
{
    public class RemoteLogView : MonoBehaviour
    {
        /// <summary>
        /// Countdown shared by all views, so scanning runs once per half-second interval rather
        /// than once per instance.
        /// </summary>
        private static float s_scan;
        /// <summary>
        /// Registry of live views, filled in OnEnable and emptied in OnDisable and OnDestroy;
        /// LateAll walks it backwards so removing an entry never skips one it has not yet visited.
        /// </summary>
        private static readonly List<RemoteLogView> Views = new List<RemoteLogView>();
        /// <summary>
        /// Indexed by the synced call number. Slot 0 is null, so call 0 means no call, and ShowCall
        /// rejects it along with any out-of-range number. Slot 6 is the speed reading, which takes
        /// a formatted value.
        /// </summary>
        private static readonly string[] CallTokens =
        {
            null, "knotlog_call_heave", "knotlog_call_turn", "knotlog_call_stop",
            "knotlog_call_lineout", "knotlog_call_noway", "knotlog_call_reading"
        };

        /// <summary>Seeker side: every half-second, attach a view to the nearest streamed player holding a way.</summary>
        public static void Scan(float dt)
        {
            // The timer counts down by the frame time, and a pass runs once it reaches zero; at 50
            // fps (dt 0.02) that is one pass every 25 frames.
            s_scan -= dt;
            if (s_scan > 0f)
            {
                return;
            }
            s_scan = 0.5f;
            Player local = Player.m_localPlayer;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == local)
                {
                    continue;
                }
                // Players with no ZDO yet have no synced state to read, so they are passed over
                // until a later scan.
                ZDO zdo = NetState.AnyZdo(other);
                if (zdo == null)
                {
                    continue;
                }
                // Only players with a nonzero chip phase or patent state get a view; the
                // GetComponent check below stops a second view being added to the same player.
                if (NetState.ReadChipPhase(zdo) == (int)LogPhase.Idle && NetState.ReadPatentState(zdo) == (int)PatentState.None)
                {
                    continue;
                }
                if (other.GetComponent<RemoteLogView>() == null)
                {
                    other.gameObject.AddComponent<RemoteLogView>();
                }
            }
        }

        public static void LateAll()
        {
            // Destroyed views compare equal to null in Unity and are dropped here. An exception in
            // one view logs a warning and destroys only that view, whose OnDestroy then removes
            // its props, so the other views keep running.
            for (int i = Views.Count - 1; i >= 0; i--)
            {
                RemoteLogView view = Views[i];
                if (view == null)
                {
                    Views.RemoveAt(i);
                    continue;
                }
                try
                {
                    view.LateProps();
                }
                catch (Exception ex)
                {
                    KnotLogPlugin.Log.LogWarning($"Remote log view failed: {ex.Message}");
                    Destroy(view);
                }
            }
        }

        private Player _player;
        private ArmPoseDriver _arms;
        /// <summary>
        /// When set, Update reads this ZDO instead of the player's own and skips the death check.
        /// </summary>
        internal ZDO SourceOverride;
        /// <summary>
        /// Seconds for which both the chip phase and the patent state have been 0; once past 3 the
        /// view removes itself.
        /// </summary>
        private float _idleTime;

        private ChipNet _c;
        /// <summary>
        /// Last frame's chip snapshot, compared field by field in UpdateChip to fire sounds and
        /// poses only on changes.
        /// </summary>
        private ChipNet _prev;
        /// <summary>
        /// True from BeginChip until ClearChip. LateProps and the patent pose logic both defer to
        /// the chip while it is set.
        /// </summary>
        private bool _chipActive;
        private GameObject _reelGo;
        private ReelVisual _reel;
        private GameObject _chipGo;
        private ChipVisual _chip;
        private LogLine _line;
        private GameObject _glassGo;
        private SandglassVisual _glass;
        private Ship _glassShip;

        /// <summary>
        /// Smoothed chip position that follows the synced ChipPos, so network jumps become glides.
        /// </summary>
        private Vector3 _chipPos;
        private bool _inFlight;
        private Vector3 _flightFrom;
        private float _flightT;
        /// <summary>
        /// Paid-out length seen last frame; its difference drives reel spin and ratchet clicks.
        /// BeginChip seeds it so the first frame shows no spin.
        /// </summary>
        private float _lastPaid;
        /// <summary>
        /// Fraction of a ratchet click built up from line paid out.
        /// </summary>
        private float _ratchet;
        private float _clickCooldown;

        private PatentNet _p;
        private int _prevPatentState;
        private GameObject _registerGo;
        private RegisterVisual _register;
        private Ship _registerShip;
        private GameObject _rotorGo;
        private RotorVisual _rotor;
        private LogLine _towLine;
        private Vector3 _rotorPos;
        /// <summary>
        /// Rotor revolutions accumulated locally from the synced Rps; register ticks fire when the
        /// whole part changes.
        /// </summary>
        private double _revs;
        /// <summary>
        /// False until one chip frame has run after BeginChip, so the first snapshot seen sets up
        /// state without firing transition sounds.
        /// </summary>
        private bool _prevValid;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void OnEnable()
        {
            Views.Add(this);
        }

        private void OnDisable()
        {
            Views.Remove(this);
        }

        private void OnDestroy()
        {
            Views.Remove(this);
            ClearChip(false);
            ClearPatent();
        }

        private void Update()
        {
            // A missing ZDO or a dead player without an override ends the view at once.
            ZDO zdo = SourceOverride ?? NetState.AnyZdo(_player);
            if (zdo == null || (SourceOverride == null && _player.IsDead()))
            {
                Destroy(this);
                return;
            }
            // Copied before the reads below, so _prev holds last frame's values for the change
            // checks.
            _prev = _c;
            NetState.ReadChip(zdo, ref _c);
            NetState.ReadPatent(zdo, ref _p);

            // Chip first: it sets or clears _chipActive this frame, and UpdatePatent reads that
            // flag to decide who owns the arm pose.
            UpdateChip(Time.deltaTime);
            UpdatePatent(Time.deltaTime);

            if (_c.Phase == (int)LogPhase.Idle && _p.State == (int)PatentState.None)
            {
                _idleTime += Time.deltaTime;
                if (_idleTime > 3f)
                {
                    Destroy(this);
                }
            }
            else
            {
                _idleTime = 0f;
            }
        }

        // ----------------------------------------------------------- chip

        private void UpdateChip(float dt)
        {
            // Phase 0 means the chip gear is put away; its props are removed and the pickup sound
            // plays.
            if (_c.Phase == (int)LogPhase.Idle)
            {
                if (_chipActive)
                {
                    ClearChip(true);
                }
                return;
            }
            if (!_chipActive)
            {
                BeginChip();
            }

            // transitions (not the initial snapshot)
            if (_c.Released && !_prev.Released && _prevValid && _chipGo != null)
            {
                // On the release edge the flight starts from where the chip sat in the hand, which
                // LateProps last placed.
                _inFlight = true;
                _flightT = 0f;
                _flightFrom = _chipGo.transform.position;
                Sfx.Play(SfxId.Throw, _flightFrom, 0.8f);
            }
            // A change in the glass turn count plays the flip animation and marks the stray at the
            // hand.
            if (_c.GlassTurns != _prev.GlassTurns && _prevValid)
            {
                if (_glass != null)
                {
                    _glass.PlayFlip(0.5f);
                }
                Sfx.Play(SfxId.StrayMark, HandPoint());
                if (_glassGo != null)
                {
                    Sfx.Play(SfxId.GlassTurn, _glassGo.transform.position);
                }
            }
            // Ticks only when the count rises, so a drop when a new run resets it stays silent.
            if (_c.Knots > _prev.Knots && _prevValid)
            {
                Sfx.Play(SfxId.KnotTick, HandPoint(), 0.9f, UnityEngine.Random.Range(0.94f, 1.06f));
                if (_arms != null)
                {
                    _arms.Twitch(1f);
                }
            }
            if (_c.Halves > _prev.Halves && _prevValid)
            {
                Sfx.Play(SfxId.HalfMarkTick, HandPoint(), 0.6f);
            }
            if (_c.Phase != _prev.Phase && _prevValid)
            {
                OnPhase((LogPhase)_c.Phase, (LogPhase)_prev.Phase);
            }
            // Only the pinned-to-unpinned edge plays a sound; being pinned again is not animated
            // here.
            if (!_c.Pinned && _prev.Pinned && _prevValid && _chip != null)
            {
                _chip.SetPinned(false);
                Sfx.Play(SfxId.PinPop, _chipGo.transform.position);
            }
            // Keyed on the sequence number rather than the call itself, so the same call spoken
            // twice in a row still shows twice.
            if (_c.CallSeq != _prev.CallSeq && _prevValid)
            {
                ShowCall();
            }
            _prevValid = true;

            // Body, reel and glass update every frame, including the first after BeginChip.
            UpdateChipBody(dt);
            UpdateReel(dt);
            UpdateGlass();
        }

        /// <summary>
        /// Creates the reel, chip and line, then picks the arm pose from the current snapshot. A
        /// throw not yet released plays the throw animation; otherwise the arms go to the haul or
        /// hold pose at once, so a view that starts mid-run looks right.
        /// </summary>
        private void BeginChip()
        {
            _chipActive = true;
            _prevValid = false;
            _arms = ArmPoseDriver.Get(_player);

            _reelGo = Props.CreateReel();
            _reel = _reelGo.GetComponent<ReelVisual>();
            _chipGo = Props.CreateChip();
            _chip = _chipGo.GetComponent<ChipVisual>();
            if (_chip != null)
            {
                _chip.SetPinned(_c.Pinned, true);
            }
            _line = LogLine.Create("KnotLog_RemoteLine", true);
            _line.SetVisible(true);
            // Seeded from the snapshot so a chip already in the water appears in place without a
            // flight.
            _chipPos = _c.ChipPos;
            _inFlight = false;
            _lastPaid = _c.PaidOut;

            if (_arms != null)
            {
                if (_c.Phase == (int)LogPhase.Throwing && !_c.Released)
                {
                    _arms.PlayThrow(0.9f, null);
                }
                else
                {
                    _arms.SetPose(_c.Phase == (int)LogPhase.Hauling ? ArmPose.Haul : ArmPose.HoldReel, 0.25f);
                }
            }
        }

        /// <summary>
        /// With no arm driver this returns before the phase pose and sound logic below.
        /// </summary>
        private void OnPhase(LogPhase now, LogPhase before)
        {
            if (_arms == null)
            {
                return;
            }
            if (now == LogPhase.Hauling)
            {
                _arms.SetPose(ArmPose.Haul, 0.3f);
            }
            else if (now == LogPhase.Stray || now == LogPhase.Timing)
            {
                _arms.SetPose(ArmPose.HoldReel, 0.25f);
            }
            if (now == LogPhase.Stopped && _glassGo != null)
            {
                Sfx.Play(SfxId.GlassEmpty, _glassGo.transform.position, 0.8f);
            }
        }

        /// <summary>
        /// Shows the call as floating text above the player. Call 6 adds the speed formatted in
        /// quarter knots; a missing SpeakCalls setting counts as enabled.
        /// </summary>
        private void ShowCall()
        {
            int call = _c.Call;
            if (call <= 0 || call >= CallTokens.Length || Chat.instance == null)
            {
                return;
            }
            if (Cfg.SpeakCalls != null && !Cfg.SpeakCalls.Value)
            {
                return;
            }
            string text = call == (int)NetCall.Reading
                ? Lang.T(CallTokens[call], LogMath.FormatQuarterKnots(_c.CallValue))
                : Lang.T(CallTokens[call]);
            Chat.instance.SetNpcText(_player.gameObject, Vector3.up * 2.2f, 30f, 2.2f, "", text, false);
        }

        private void UpdateChipBody(float dt)
        {
            if (_chipGo == null)
            {
                return;
            }
            Transform t = _chipGo.transform;

            // A chip not yet released is placed in the hand by LateProps instead.
            if (!_c.Released)
            {
                return;
            }

            if (_inFlight)
            {
                // Flight time is normalised by the synced duration, with a floor of 0.3 s so a
                // very short or zero value cannot finish the arc in one frame.
                _flightT += dt / Mathf.Max(0.3f, _c.FlightSeconds);
                float k = Mathf.Clamp01(_flightT);
                float arc = Vector3.Distance(_flightFrom, _c.LandPos);
                // Arc height is (1.2 + 0.12 × distance) × 4k(1 − k), which peaks at k = 0.5. A 20
                // m throw rises 1.2 + 2.4 = 3.6 m above the straight path at mid-flight.
                Vector3 p = Vector3.Lerp(_flightFrom, _c.LandPos, k)
                    + Vector3.up * ((1.2f + arc * 0.12f) * 4f * k * (1f - k));
                t.position = p;
                // Tumbles one and a half turns in pitch over the whole flight.
                t.rotation = Quaternion.Euler(k * 540f, k * 200f, k * 120f);
                if (k >= 1f)
                {
                    _inFlight = false;
                    _chipPos = _c.LandPos;
                    Sfx.Play(SfxId.Splash, _c.LandPos);
                    Sfx.PlayVanilla("fx_float_hitwater", _c.LandPos, Quaternion.identity);
                }
                return;
            }

            // Frame-rate independent smoothing: at 60 fps, 1 − exp(−8/60) ≈ 0.125 of the gap is
            // closed each frame.
            _chipPos = Vector3.Lerp(_chipPos, _c.ChipPos, 1f - Mathf.Exp(-dt * 8f));
            Vector3 pos = _chipPos;
            if (_c.Phase != (int)LogPhase.Hauling || _c.PaidOut > 5f)
            {
                // snap to the water; only the last of the line while hauling lifts it clear
                if (ShipUtil.WaterHeight(pos, out float level))
                {
                    pos.y = level;
                }
            }
            t.position = pos;
            // Yaw turns the chip to face the hands on the horizontal plane; when it sits almost
            // under them it keeps its current yaw. The sine terms add a small bob.
            Vector3 toHands = HandPoint() - pos;
            toHands.y = 0f;
            float yaw = toHands.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toHands.normalized).eulerAngles.y : t.eulerAngles.y;
            t.rotation = Quaternion.Euler(Mathf.Sin(Time.time * 2.1f + pos.x) * 3f, yaw, Mathf.Sin(Time.time * 1.7f + pos.z) * 4f);
        }

        private void UpdateReel(float dt)
        {
            if (_reel == null)
            {
                return;
            }
            float paid = _c.PaidOut;
            // Fill runs from 1 (nothing paid out) to 0 (the full configured length). The divisor
            // has a floor of 1 to guard against a zero or tiny setting.
            _reel.SetLineFill(1f - Mathf.Clamp01(paid / Mathf.Max(1f, Cfg.LineLength.Value)));
            float delta = paid - _lastPaid;
            _lastPaid = paid;
            // Treats the drum as 0.14 m across, about 0.44 m of line per turn, so paying out 0.88
            // m is two revolutions. The result is negative while line comes in.
            float rev = delta / (Mathf.PI * 0.14f);
            _reel.SetSpin(dt > 0f ? rev / dt : 0f);

            _clickCooldown -= dt;
            if (delta > 0f)
            {
                // Ten clicks per revolution while paying out. Only the fraction is kept, so at
                // most one click sounds per frame, and the 0.05 s cooldown caps clicks at 20 per
                // second.
                _ratchet += rev * 10f;
                if (_ratchet >= 1f)
                {
                    _ratchet -= Mathf.Floor(_ratchet);
                    if (_clickCooldown <= 0f)
                    {
                        Sfx.Play(SfxId.RatchetClick, _reelGo.transform.position, 0.3f, UnityEngine.Random.Range(0.92f, 1.08f));
                        _clickCooldown = 0.05f;
                    }
                }
            }
        }

        /// <summary>The casting half of the sand-glass, parented to the ship it is tilted to.</summary>
        private void UpdateGlass()
        {
            Ship ship = NetState.FindShip(_c.Ship);
            // A zero local position is taken to mean no glass is placed.
            bool wanted = ship != null && _c.GlassLocal != Vector3.zero;
            if (!wanted)
            {
                if (_glassGo != null)
                {
                    Destroy(_glassGo);
                    _glassGo = null;
                    _glass = null;
                }
                return;
            }
            // The glass is parented to the ship, so it is rebuilt when the synced ship changes;
            // its local pose is then reapplied from the snapshot every frame.
            if (_glassGo == null || _glassShip != ship)
            {
                if (_glassGo != null)
                {
                    Destroy(_glassGo);
                }
                _glassGo = Props.CreateSandglass();
                _glass = _glassGo.GetComponent<SandglassVisual>();
                _glassShip = ship;
                _glassGo.transform.SetParent(ship.transform, false);
            }
            _glassGo.transform.localPosition = _c.GlassLocal;
            _glassGo.transform.localRotation = Quaternion.Euler(0f, _c.GlassYaw, 0f);
            // Progress is not pushed while the flip animation runs.
            if (_glass != null && !_glass.IsFlipping)
            {
                _glass.SetProgress(_c.GlassProgress, _c.GlassRunning);
            }
        }

        /// <summary>
        /// Only UpdateChip passes true; OnDestroy passes false, so tearing down the view plays no
        /// pickup sound.
        /// </summary>
        private void ClearChip(bool finished)
        {
            if (finished && _chipActive && _player != null)
            {
                Sfx.Play(SfxId.Pickup, HandPoint(), 0.7f);
            }
            _chipActive = false;
            if (_reelGo != null) { Destroy(_reelGo); }
            if (_chipGo != null) { Destroy(_chipGo); }
            if (_line != null) { Destroy(_line.gameObject); }
            if (_glassGo != null) { Destroy(_glassGo); }
            _reelGo = null; _reel = null; _chipGo = null; _chip = null; _line = null; _glassGo = null; _glass = null;
            // The arms are left alone while the patent gear is streaming or recovering, since that
            // gear sets its own pose.
            if (_arms != null && _p.State != (int)PatentState.Streaming && _p.State != (int)PatentState.Recovering)
            {
                _arms.SetPose(ArmPose.None, 0.35f);
            }
        }

        // --------------------------------------------------------- patent gear

        private void UpdatePatent(float dt)
        {
            // When the gear is stowed its props are removed and the previous state is reset, so
            // the next deployment is seen as a change.
            if (_p.State == (int)PatentState.None)
            {
                if (_registerGo != null)
                {
                    ClearPatent();
                }
                _prevPatentState = (int)PatentState.None;
                return;
            }
            Ship ship = NetState.FindShip(_p.Ship);
            if (ship == null)
            {
                ClearPatent();
                return;
            }
            // Built on first use and rebuilt on a ship change. ClearPatent runs first so the old
            // props do not linger, and the rotor starts at its synced position instead of gliding
            // in.
            if (_registerGo == null || _registerShip != ship)
            {
                ClearPatent();
                _registerGo = Props.CreateRegister();
                _register = _registerGo.GetComponent<RegisterVisual>();
                _registerShip = ship;
                _registerGo.transform.SetParent(ship.transform, false);
                _rotorGo = Props.CreateRotor();
                _rotor = _rotorGo.GetComponent<RotorVisual>();
                _towLine = LogLine.Create("KnotLog_RemoteTowLine", false);
                _towLine.SetVisible(true);
                _rotorPos = _p.RotorPos;
                Sfx.Play(SfxId.Deploy, ship.transform.TransformPoint(_p.RegisterLocal), 0.8f);
            }

            _registerGo.transform.localPosition = _p.RegisterLocal;
            _registerGo.transform.localRotation = Quaternion.identity;

            // Poses change only on a state change and only while the chip is inactive, because the
            // chip gear controls the arms while it runs.
            if (_p.State != _prevPatentState && !_chipActive)
            {
                if (_arms == null)
                {
                    _arms = ArmPoseDriver.Get(_player);
                }
                if (_arms != null)
                {
                    _arms.SetPose(_p.State == (int)PatentState.Streaming ? ArmPose.Stream
                        : _p.State == (int)PatentState.Recovering ? ArmPose.Haul
                        : ArmPose.None, 0.3f);
                }
            }
            _prevPatentState = _p.State;

            _rotorPos = Vector3.Lerp(_rotorPos, _p.RotorPos, 1f - Mathf.Exp(-dt * 8f));
            // Falls back to the register's own position when its visual has no line exit point.
            Vector3 exit = _register != null && _register.LineExit != null ? _register.LineExit.position : _registerGo.transform.position;
            Transform rt = _rotorGo.transform;
            rt.position = _rotorPos;
            Vector3 aimDir = exit - _rotorPos;
            if (aimDir.sqrMagnitude > 0.0001f)
            {
                rt.rotation = Quaternion.LookRotation(aimDir.normalized, Vector3.up);
            }
            if (_rotor != null)
            {
                _rotor.SetSpin(_p.Rps);
            }
            if (_register != null)
            {
                _register.SetFlywheel(_p.Rps);
                _register.SetDial(_p.Knots);
            }

            // The tow line runs from the register exit to the rotor's attach point, or to the
            // rotor centre if it has none.
            Vector3 attach = _rotor != null && _rotor.LineAttach != null ? _rotor.LineAttach.position : _rotorPos;
            _towLine.SetLine(exit, attach, Vector3.Distance(exit, attach), 0f, 0f, 0.75f);

            double prevRevs = _revs;
            _revs += _p.Rps * dt;
            // One tick per whole revolution while Deployed: at 2.5 rps, the floor crosses an
            // integer about two or three times a second.
            if (_p.State == (int)PatentState.Deployed && Math.Floor(_revs) > Math.Floor(prevRevs))
            {
                Sfx.Play(SfxId.RegisterTick, exit, 0.2f, UnityEngine.Random.Range(0.97f, 1.03f));
            }
        }

        private void ClearPatent()
        {
            if (_registerGo != null) { Destroy(_registerGo); }
            if (_rotorGo != null) { Destroy(_rotorGo); }
            if (_towLine != null) { Destroy(_towLine.gameObject); }
            _registerGo = null; _register = null; _rotorGo = null; _rotor = null; _towLine = null; _registerShip = null;
        }

        // ------------------------------------------------------------ helpers

        private Vector3 HandPoint()
        {
            Transform hand = _arms != null ? _arms.RightHand : null;
            if (hand != null)
            {
                return hand.position;
            }
            Transform t = _player.transform;
            return t.position + Vector3.up * 1.25f + t.forward * 0.45f + t.right * 0.2f;
        }

        /// <summary>
        /// Runs from LateAll after Update, and only while the chip gear is active.
        /// </summary>
        private void LateProps()
        {
            if (!_chipActive || _player == null)
            {
                return;
            }
            bool lodVisible = _player.m_lodVisible;
            Transform t = _player.transform;

            if (_reelGo != null)
            {
                // The reel is shown and hidden with the player's LOD visibility.
                if (_reelGo.activeSelf != lodVisible)
                {
                    _reelGo.SetActive(lodVisible);
                }
                Transform hand = _arms != null ? _arms.LeftHand : null;
                Vector3 pos = hand != null ? hand.position : t.position + Vector3.up * 1.6f + t.forward * 0.35f - t.right * 0.25f;
                // The player's forward on the horizontal plane gives the reel heading. The
                // fallback to world forward keeps LookRotation from receiving a zero vector.
                Vector3 flat = Vector3.ProjectOnPlane(t.forward, Vector3.up);
                if (flat.sqrMagnitude < 0.0001f)
                {
                    flat = Vector3.forward;
                }
                // The reel tips back while hauling and slightly forward otherwise.
                float tilt = _c.Phase == (int)LogPhase.Hauling ? -25f : 12f;
                _reelGo.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(flat.normalized, Vector3.up) * Quaternion.Euler(tilt, 0f, 0f));
            }

            Vector3 handPoint = HandPoint();
            if (_chipGo != null && !_c.Released)
            {
                _chipGo.transform.position = handPoint;
                _chipGo.transform.rotation = Quaternion.LookRotation(-t.right, Vector3.up);
            }
            if (_line == null)
            {
                return;
            }
            if (_reel != null && _reel.LineExit != null)
            {
                _line.SetReelSegment(_reel.LineExit.position, handPoint, true);
            }
            // Before release the line is a zero-length span at the hand, still carrying the turn
            // and spacing values from the snapshot.
            if (!_c.Released || _chipGo == null)
            {
                _line.SetLine(handPoint, handPoint, 0f, _c.TurnPaid, _c.Spacing, 0f);
                return;
            }
            Vector3 attach = _chip != null && _chip.BridleKnot != null ? _chip.BridleKnot.position : _chipGo.transform.position;
            // The drawn length is never shorter than the straight distance from hand to chip, so
            // the line is not drawn tighter than the gap.
            float measure = Mathf.Max(_c.PaidOut, Vector3.Distance(handPoint, attach));
            _line.MinTouchdown = _c.HullClear;
            _line.SetLine(handPoint, attach, measure, _c.TurnPaid, _c.Spacing, _c.Tension);
        }
    }
}
