/*
 * Runs the towed patent log for the local player. OnUse checks for a ship and deep enough water,
 * then spawns the register on the stern, the rotor and the line, and sets the state to Streaming;
 * Update moves it to Out, and a second use starts Hauling until the line is back in. On each
 * non-Idle frame, StillValid checks the player, ship and item, UpdateRotor places the rotor and
 * adds revolutions, and UpdateRegister turns them into a smoothed knots reading for the view, HUD
 * and network. The lifetime total is stored as a string in the item's custom data: it is read at
 * start, written by Flush every 20 ticks and by SaveTotal when the log stops. Cleanup clears the
 * network entry, destroys the props and returns to Idle.
 */
using System;
using System.Globalization;
using KnotLog.Audio;
using KnotLog.Core;
using KnotLog.Net;
using KnotLog.UI;
using KnotLog.Visual;
using KnotLog.Workflow;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace KnotLog.Gameplay
{
    /// <summary>
    /// The brass patent log registrar when it's over the stern: a register
    /// mounted at the stern and a rotor towed on the log line.
    /// </summary>
    public class PatentLogController : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the newest instance. OnDestroy clears it only if it still points at
        /// that instance.
        /// </summary>
        public static PatentLogController Instance { get; private set; }
        public bool IsDeployed => _state != State.Idle;

        /// <summary>
        /// Stream while paying out, Haul while hauling in, and no pose when Idle or Out.
        /// </summary>
        public ArmPose ActivePose
        {
            get
            {
                switch (_state)
                {
                    case State.Streaming: return ArmPose.Stream;
                    case State.Hauling: return ArmPose.Haul;
                    default: return ArmPose.None;
                }
            }
        }

        /// <summary>Whether the crosshair is on the register - the rotor is
        /// not tested.</summary>
        public bool IsLookedAt(Player p, float maxDistance = 10, float maxAngle = 12)
        {
            // Three tests run in order: the player's body must be within maxDistance of a point
            // 0.1 above the register; the point must lie within a loose 45-degree cone from the
            // eye along the look direction; and it must lie within the tighter maxAngle cone of
            // the main camera.
            if (_state == State.Idle || _registerGo == null || p == null) return false;
            var c = _registerGo.transform.position + Vector3.up * 0.1f;
            if ((c - p.transform.position).sqrMagnitude > maxDistance * maxDistance) return false;
            // Without an eye transform, the eye is taken 1.6 above the player's position.
            var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            if (Vector3.Angle(p.GetLookDir(), c - eye) > 45f) return false;
            var cam = Utils.GetMainCamera();
            if (cam == null) return false;
            var toReg = c - cam.transform.position;
            // If the camera is under 0.01 from the point, the angle is undefined, so this counts
            // as looked at.
            return toReg.sqrMagnitude < 1e-4f || Vector3.Angle(cam.transform.forward, toReg) <= maxAngle;
        }

        internal float ShownKnots => _knotsShown;

        /// <summary>Nautical miles the register shows for this trip.</summary>
        private double TripNm => LogMath.RegisterMeters(_revolutions, Cfg.RotorPitch.Value, Cfg.RotorSlip.Value) / LogMath.MetersPerNauticalMile;

        /// <summary>
        /// Idle has no props, Streaming pays the line out, Out counts revolutions, and Hauling
        /// reels in. Only Out adds to the distance.
        /// </summary>
        private enum State { Idle, Streaming, Out, Hauling }

        internal const string TotalKey = "knotlog_total_nm";
        /// <summary>
        /// _deploy takes this many seconds to run between 0 and 1, and the paid-out length is
        /// PatentLineLength times _deploy.
        /// </summary>
        private const float StreamSeconds = 2.6f;
        /// <summary>
        /// Seconds the player may spend off the ship before the log is given up. Swimming ends it
        /// at once.
        /// </summary>
        private const float OffShipGrace = 4f;
        private const float SpeedWindow = 4f;

        private State _state;
        private Player _player;
        private Ship _ship;
        private ItemDrop.ItemData _item;

        private GameObject _registerGo;
        private RegisterVisual _register;
        private GameObject _rotorGo;
        private RotorVisual _rotor;
        private LogLine _line;
        private SfxLoop _rotorLoop;

        /// <summary>
        /// 0 means the line is fully in, 1 means it is fully streamed.
        /// </summary>
        private float _deploy;
        private Vector3 _rotorPos;
        private Vector3 _lastRotorPos;
        private bool _haveLast;
        /// <summary>
        /// _revolutions is the distance count for this trip; SaveTotal folds it into _totalAtStart
        /// and zeroes it. _revFraction only drives the tick sound.
        /// </summary>
        private double _revolutions;
        private double _revFraction;
        private double _totalAtStart;
        private float _offShipTimer;
        /// <summary>
        /// Seconds spent Out since the last logbook entry. AddLogbookEntry averages over it and
        /// then resets it.
        /// </summary>
        private float _elapsedOut;
        private Vector3 _hullEndLocal;
        /// <summary>
        /// Ring buffers holding the cumulative revolution count and the clock time, sampled every
        /// 0.25 s. The 64 slots hold 16 s, but the speed uses only the last 4 s.
        /// </summary>
        private readonly float[] _histRevs = new float[64];
        private readonly float[] _histTime = new float[64];
        /// <summary>
        /// Counts register ticks since the last Flush; at 20 the total is written to the item.
        /// </summary>
        private int _revsSinceFlush;
        private bool _splashed;
        private int _histHead;
        private int _histCount;
        private float _histClock;
        private float _histSample;
        private float _knotsShown;
        private float _rps;
        private readonly PatentLogView _view = new PatentLogView();
        /// <summary>
        /// Passed by ref to NetState. Its State field also remembers the last sent state code, so a
        /// change can be detected.
        /// </summary>
        private PatentNet _net;
        private float _netTimer;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            // A log still out keeps its distance. Arms are not released here.
            ForceStop();
            if (Instance == this) Instance = null;
        }

        public void OnUse(ItemDrop.ItemData item)
        {
            // A use while Streaming or Out starts hauling and a use while Hauling does nothing, so
            // only an Idle log can be deployed.
            if (_state == State.Out || _state == State.Streaming) { StartHaul(); return; }
            if (_state == State.Hauling) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var ship = ShipUtil.GetPlayerShip(p);
            // Swimming with no ground under the feet counts as having no ship, even when a ship
            // was found.
            if (ship == null || (p.IsSwimming() && !p.IsOnGround()))
            {
                ChipLogController.Message("knotlog_msg_patent_needship"); return;
            }
            // The water is tested 4 units aft of the stern point and must be at least 0.8 deep.
            if (!ShipUtil.DeepEnough(ShipUtil.SternPoint(ship) - ship.transform.forward * 4f, 0.8f))
            {
                ChipLogController.Message("knotlog_msg_nowater"); return;
            }
            _player = p;
            _ship = ship;
            // With no item passed, the inventory is searched. _item may still be null, and then no
            // total is read or saved.
            _item = item ?? Items.Find(p, Items.PatentLogToken);
            _totalAtStart = ReadTotal(_item);
            // Every per-trip counter is reset so nothing carries over from an earlier deployment.
            _revolutions = 0; _revFraction = 0; _deploy = 0; _offShipTimer = 0;
            _elapsedOut = 0; _haveLast = false;
            _revsSinceFlush = 0; _splashed = false;
            _histCount = 0; _histHead = 0; _histClock = 0; _histSample = 0;
            _knotsShown = 0; _rps = 0;
            // If spawning fails, the partly built props are torn down and the log stays Idle.
            if (!SpawnProps()) { Cleanup(false); return; }
            _state = State.Streaming;
            Sfx.Play(SfxId.Deploy, _registerGo.transform.position, 1f, 1f);
            // The pose is set only when no chip log is active; ReleaseArms follows the same rule.
            if (ChipLogController.Instance == null || !ChipLogController.Instance.IsActive)
            {
                var drv = ArmPoseDriver.Get(p);
                if (drv != null) drv.SetPose(ArmPose.Stream, 0.25f);
            }
        }

        private bool SpawnProps()
        {
            // The hull end is probed once per ship and then cached. The mount search starts from
            // it at a height 1.3 above the player's feet, or 2 above the stern point when there is
            // no player.
            _hullEndLocal = ShipUtil.AftHullEndLocalCached(_ship);
            var runnerH = _player != null ? _player.transform.position.y + 1.3f : ShipUtil.SternPoint(_ship).y + 2f;
            // FindSternMount sets mount even when it finds no surface, falling back to the stern
            // top, so its return value is not needed here.
            ShipUtil.FindSternMount(_ship, _hullEndLocal, runnerH, out var mount);
            _registerGo = Props.CreateRegister();
            _register = _registerGo.GetComponent<RegisterVisual>();
            // The register is parented to the ship so it rides along, and its world position and
            // rotation are set after parenting.
            _registerGo.transform.SetParent(_ship.transform, false);
            _registerGo.transform.position = mount;
            _registerGo.transform.rotation = _ship.transform.rotation;
            // The rotor is not parented. It starts at the line exit and UpdateRotor moves it every
            // frame.
            _rotorGo = Props.CreateRotor();
            _rotor = _rotorGo.GetComponent<RotorVisual>();
            _line = LogLine.Create("KnotLog_PatentLine", false);
            _line.SetVisible(true);
            _rotorPos = LineExit();
            _rotorGo.transform.position = _rotorPos;
            return true;
        }

        private void StartHaul()
        {
            if (_state == State.Idle || _state == State.Hauling) return;
            _state = State.Hauling;
            Sfx.Play(SfxId.Pickup, LineExit(), 0.6f, 0.9f);
            // The logbook entry is taken as hauling begins, from distance and time gathered while
            // Out. No revolutions are added afterwards, because counting needs State.Out.
            AddLogbookEntry();
            if (ChipLogController.Instance == null || !ChipLogController.Instance.IsActive)
            {
                var drv = ArmPoseDriver.Get(_player);
                if (drv != null) drv.SetPose(ArmPose.Haul, 0.25f);
            }
        }

        private void Update()
        {
            if (_state == State.Idle) return;
            float dt = Time.deltaTime;
            // StillValid may already have cleaned up and gone Idle, and then nothing else runs
            // this frame.
            if (!StillValid(dt)) return;

            switch (_state)
            {
                case State.Streaming:
                    _deploy = Mathf.MoveTowards(_deploy, 1f, dt / StreamSeconds);
                    // At full deployment the state becomes Out, the rotor loop starts on the
                    // register, and the streaming arm pose is dropped.
                    if (_deploy >= 1f)
                    {
                        _state = State.Out;
                        ChipLogController.Message("knotlog_msg_patent_streamed");
                        _rotorLoop = Sfx.CreateLoop(SfxId.RotorLoop, _registerGo.transform);
                        ReleaseArms();
                    }
                    break;
                case State.Hauling:
                    _deploy = Mathf.MoveTowards(_deploy, 0f, dt / StreamSeconds);
                    if (_deploy <= 0f)
                    {
                        // The total must be saved before Cleanup nulls _item.
                        SaveTotal();
                        Sfx.Play(SfxId.Pickup, LineExit(), 0.8f, 1f);
                        ChipLogController.Message("knotlog_msg_patent_hauled");
                        Cleanup(true);
                        return;
                    }
                    break;
            }

            // The rotor updates first, so the count the register samples includes this frame's
            // revolutions.
            UpdateRotor(dt);
            UpdateRegister(dt);
            FillView();
            LogHud.UpdatePatentLog(_view);
            WriteNet(dt);
        }

        private void UpdateRotor(float dt)
        {
            var exit = LineExit();
            // For a line length of 30 and _deploy 0.5, 15 is paid out.
            float lineLength = Cfg.PatentLineLength.Value * _deploy;

            // Horizontal direction from the line exit to the rotor.
            var runner = _rotorPos - exit;
            runner.y = 0f;
            float runnerDist = runner.magnitude;
            // If the rotor sits on the exit the direction is undefined, so it falls back to
            // straight aft at a minimum distance of 0.05.
            if (runnerDist < 0.05f)
            {
                runner = -_ship.transform.forward;
                runner.y = 0f; runner.Normalize();
                runnerDist = 0.05f;
            }
            else runner /= runnerDist;
            var aft = -_ship.transform.forward; aft.y = 0f;
            aft = aft.sqrMagnitude > 1e-6f ? aft.normalized : Vector3.back;
            var hullEnd = _ship.transform.TransformPoint(_hullEndLocal);
            // This is the horizontal distance from the exit to 0.6 past the hull end, never under
            // 0.3, so the rotor clears the stern.
            float alongAft = Mathf.Max(0.3f, Vector3.Dot(hullEnd - exit, aft) + 0.6f);
            // A direction more than about 72 degrees off aft (a cosine under 0.3) is turned
            // halfway toward aft, which keeps the rotor behind the ship.
            if (Vector3.Dot(runner, aft) < 0.3f)
                runner = Vector3.Slerp(runner, aft, 0.5f).normalized;

            // Depth from the line exit to the water, and the horizontal reach
            // the paid-out line allows.
            float depth = Mathf.Max(0.05f, exit.y - WaterAt(exit + runner * alongAft));
            // By Pythagoras this is the horizontal reach of the line at that drop. For example, 10
            // of line and a drop of 6 give 8.
            float horizCircle = Mathf.Sqrt(Mathf.Max(0f, lineLength * lineLength - depth * depth));
            if (runnerDist > horizCircle) runnerDist = horizCircle;

            // Once the line reaches past the hull the rotor sits in the water;
            // before that it hangs along the line towards the water.
            Vector3 rotor;
            bool settled;
            // When the line reaches past the hull, the rotor sits 0.25 under the surface, between
            // alongAft and horizCircle behind the exit.
            if (horizCircle >= alongAft)
            {
                runnerDist = Mathf.Max(runnerDist, alongAft);
                rotor = exit + runner * runnerDist;
                rotor.y = WaterAt(rotor) - 0.25f;
                settled = true;
            }
            else
            {
                // Otherwise the rotor is placed on the straight chord toward the water point past
                // the hull, as far as the line reaches. For example, 3 of line on a 6-long chord
                // puts it halfway.
                var dragged = exit + runner * alongAft;
                dragged.y = WaterAt(dragged) - 0.25f;
                float chord = Vector3.Distance(exit, dragged);
                rotor = Vector3.Lerp(
                    exit,
                    dragged,
                    chord > 0.001f ? Mathf.Clamp01(lineLength / chord) : 1f);
                settled = false;
            }

            // The splash plays once per deployment, on the first frame the rotor settles.
            if (settled && !_splashed)
            {
                _splashed = true;
                Sfx.Play(SfxId.Splash, rotor, 0.6f, 1.2f);
            }
            _rotorPos = rotor;

            // Rotor spin follows its horizontal speed through the water.
            if (_haveLast && settled && dt > 0f)
            {
                var move = _rotorPos - _lastRotorPos; move.y = 0f;
                float surfaceSpeed = move.magnitude / dt;
                float targetRps = (float)LogMath.RotorRevolutionsPerSecond(
                    surfaceSpeed, Cfg.RotorPitch.Value, Cfg.RotorStartSpeed.Value, Cfg.RotorSlip.Value);
                // The easing factor 1 - e^(-3 dt) does not depend on frame rate; at 60 fps it is
                // about 5% per frame.
                _rps = Mathf.Lerp(_rps, targetRps, 1f - Mathf.Exp(-dt * 3f));
                double revsThisFrame = _rps * dt;
                // Revolutions count only while Out, so paying out and hauling add no distance.
                if (_state == State.Out)
                {
                    _revolutions += revsThisFrame;
                    _revFraction += revsThisFrame;
                    if (_revFraction >= 1d)
                    {
                        // Only the fractional part is kept, so one tick plays per whole revolution
                        // crossed. A frame covering 2.3 revolutions still ticks once and leaves
                        // 0.3.
                        _revFraction -= Math.Floor(_revFraction);
                        Sfx.Play(SfxId.RegisterTick, LineExit(), 0.25f, Random.Range(0.97f, 1.03f));
                        if (++_revsSinceFlush >= 20) Flush();
                    }
                }
            }
            else _rps = Mathf.Lerp(_rps, 0f, 1f - Mathf.Exp(-dt * 3f));
            // The position is stored every frame, settled or not, so the next frame measures
            // movement from here.
            _lastRotorPos = _rotorPos;
            _haveLast = true;

            var t = _rotorGo.transform;
            t.position = _rotorPos;
            var toExit = exit - _rotorPos;
            // The rotor faces back along the line toward the exit.
            if (toExit.sqrMagnitude > 1e-4f) t.rotation = Quaternion.LookRotation(toExit.normalized, Vector3.up);
            if (_rotor != null) _rotor.SetSpin(_rps);
            if (_rotorLoop != null)
            {
                // Volume reaches its 0.5 cap at 8 revolutions per second. Pitch rises from 0.8 to
                // 1.4 by 12 revolutions per second.
                _rotorLoop.SetVolume(Mathf.Clamp01(_rps / 8f) * 0.5f);
                _rotorLoop.SetPitch(0.8f + Mathf.Clamp01(_rps / 12f) * 0.6f);
            }

            var lineEnd = _rotor != null && _rotor.LineAttach != null ? _rotor.LineAttach.position : _rotorPos;
            _line.SetLine(exit, lineEnd, Mathf.Max(lineLength, Vector3.Distance(exit, lineEnd)), 0f, 0f, 0.75f);
        }

        private void UpdateRegister(float dt)
        {
            // _elapsedOut grows only while Out, the same interval in which revolutions are
            // counted, so the logbook average covers matching time and distance.
            if (_state == State.Out) _elapsedOut += dt;
            _histClock += dt;
            _histSample -= dt;
            // Every 0.25 s the cumulative count and clock are stored. Once 64 samples are held,
            // the oldest is overwritten.
            if (_histSample <= 0f)
            {
                _histSample = 0.25f;
                _histRevs[_histHead] = (float)_revolutions;
                _histTime[_histHead] = _histClock;
                _histHead = (_histHead + 1) % _histRevs.Length;
                if (_histCount < _histRevs.Length) _histCount++;
            }
            float targetKnots = 0f;
            if (_histCount >= 2)
            {
                // The loop walks back from the newest sample while within 4 s of it, so oldest
                // ends on the earliest sample in that window, up to 16 samples back at 0.25 s
                // spacing.
                int newest = (_histHead - 1 + _histRevs.Length) % _histRevs.Length;
                int oldest = newest;
                for (int i = 1; i < _histCount; i++)
                {
                    int idx = (newest - i + _histRevs.Length) % _histRevs.Length;
                    if (_histTime[newest] - _histTime[idx] > SpeedWindow) break;
                    oldest = idx;
                }
                float span = _histTime[newest] - _histTime[oldest];
                // A span over 0.2 s is needed. The revolution difference becomes meters through
                // pitch and slip, which is divided by the span and converted to knots.
                if (span > 0.2f)
                {
                    double revs = _histRevs[newest] - _histRevs[oldest];
                    targetKnots = (float)LogMath.MetersPerSecondToKnots(
                        LogMath.RegisterMeters(revs, Cfg.RotorPitch.Value, Cfg.RotorSlip.Value) / span);
                }
            }
            // The needle eases toward the window speed with a time constant of half a second.
            _knotsShown = Mathf.Lerp(_knotsShown, targetKnots, 1f - Mathf.Exp(-dt * 2f));
            if (_register != null)
            {
                _register.SetFlywheel(_rps);
                _register.SetDial(_knotsShown);
            }
        }

        private void FillView()
        {
            // Trip miles are register meters divided by 1852. The total adds the miles saved
            // before this trip.
            double tripNm = TripNm;
            _view.Knots = _knotsShown;
            _view.TripMiles = tripNm;
            _view.TotalMiles = _totalAtStart + tripNm;
            _view.RotorRevolutionsPerSecond = _rps;
            // The reading is 1 only when Out and at most 0.999 otherwise, so a full reading marks
            // the Out state.
            _view.Deployment = _state == State.Out ? 1f : _deploy * 0.999f;
        }

        private bool StillValid(float dt)
        {
            var p = Player.m_localPlayer;
            // A lost player, a death, or a destroyed ship or register ends the log. Arms are
            // released only if the same living player is still there.
            if (p == null || p != _player || p.IsDead() || _ship == null || _registerGo == null)
            {
                SaveTotal();
                Cleanup(p != null && p == _player && !p.IsDead());
                return false;
            }
            // Off the ship, a grace timer runs; it resets whenever the player is back aboard.
            if (ShipUtil.GetPlayerShip(p) != _ship)
            {
                _offShipTimer += dt;
                if (_offShipTimer > OffShipGrace || p.IsSwimming())
                {
                    // Only an Out log records an average. A Hauling log was already recorded in
                    // StartHaul.
                    if (_state == State.Out) AddLogbookEntry();
                    SaveTotal();
                    ChipLogController.Message("knotlog_msg_patent_left");
                    Cleanup(true);
                    return false;
                }
            }
            else _offShipTimer = 0f;
            // If the item is no longer in the inventory, the log is ended as if hauled.
            if (_item != null && p.GetInventory() != null && !p.GetInventory().ContainsItem(_item))
            {
                if (_state == State.Out) AddLogbookEntry();
                SaveTotal();
                ChipLogController.Message("knotlog_msg_patent_hauled");
                Cleanup(true);
                return false;
            }
            return true;
        }

        private void AddLogbookEntry()
        {
            // A trip under 5 s Out is not logged. The average is register meters over the time
            // Out; for example, 1000 m in 200 s gives 5 m/s before the knots conversion.
            if (_elapsedOut < 5f) return;
            double knots = LogMath.MetersPerSecondToKnots(
                LogMath.RegisterMeters(_revolutions, Cfg.RotorPitch.Value, Cfg.RotorSlip.Value) / _elapsedOut);
            ChipLogController.Logbook.Add(new LogbookEntry
            {
                Stamp = ChipLogController.TimeStamp(),
                Knots = knots,
                Kind = LogResultKind.Normal,
                Source = LogSource.PatentLog
            });
            LogHud.SetLogbook(ChipLogController.Logbook.Entries);
            // The timer is reset so the same time is not averaged into a later entry.
            _elapsedOut = 0f;
        }

        private void WriteNet(float dt)
        {
            _netTimer -= dt;
            int state = _state == State.Streaming ? (int)PatentState.Streaming
                : _state == State.Out ? (int)PatentState.Deployed
                : _state == State.Hauling ? (int)PatentState.Recovering : (int)PatentState.None;
            // The state is written at most every 0.1 s, but at once when the state code changes.
            if (_netTimer > 0f && state == _net.State) return;
            _netTimer = 0.1f;
            _net.State = state;
            _net.Ship = NetState.ShipId(_ship);
            // The register is sent in the ship's local space and the rotor in world space.
            _net.RegisterLocal = _registerGo != null && _ship != null
                ? _ship.transform.InverseTransformPoint(_registerGo.transform.position) : Vector3.zero;
            _net.RotorPos = _rotorPos;
            _net.Rps = _rps;
            _net.Knots = _knotsShown;
            NetState.WritePatent(NetState.OwnZdo(_player), ref _net);
        }

        private Vector3 LineExit()
        {
            // The lookup falls back from the register's line-exit child, to the register itself,
            // to the top of the stern, and finally to the origin.
            if (_register != null && _register.LineExit != null) return _register.LineExit.position;
            if (_registerGo != null) return _registerGo.transform.position;
            return _ship != null ? ShipUtil.SternPoint(_ship, 1f) : Vector3.zero;
        }

        private static float WaterAt(Vector3 p)
        {
            // Where no water surface is found, the point's own height is used.
            return ShipUtil.WaterHeight(p, out float h) ? h : p.y;
        }

        private void ReleaseArms()
        {
            if (ChipLogController.Instance != null && ChipLogController.Instance.IsActive) return;
            if (_player == null) return;
            var drv = ArmPoseDriver.Get(_player);
            // Only Stream or Haul poses are cleared, so any other pose is left as it is.
            if (drv != null && (drv.Pose == ArmPose.Stream || drv.Pose == ArmPose.Haul))
                drv.SetPose(ArmPose.None, 0.4f);
        }

        private static double ReadTotal(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return 0;
            // The value is parsed with invariant culture to match how Flush and SaveTotal write
            // it. A missing or unparsable value reads as 0.
            if (item.m_customData.TryGetValue(TotalKey, out string s) &&
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            return 0;
        }

        internal void Flush()
        {
            // The tick counter resets even when nothing is written.
            _revsSinceFlush = 0;
            if (_state == State.Idle || _item == null || _item.m_customData == null) return;
            // The trip is not folded into _totalAtStart here, so repeated flushes don't count it
            // twice. The number is written with at most three decimals.
            _item.m_customData[TotalKey] = (_totalAtStart + TripNm).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void SaveTotal()
        {
            if (_item == null || _item.m_customData == null) return;
            double tripNm = TripNm;
            _item.m_customData[TotalKey] = (_totalAtStart + tripNm).ToString("0.###", CultureInfo.InvariantCulture);
            // The trip is folded into the start total and the revolutions are zeroed, so a later
            // save or view does not count the same distance again.
            _totalAtStart += tripNm;
            _revolutions = 0;
        }

        private void Cleanup(bool releaseArms)
        {
            // _net.State is zeroed so that the next deployment's first WriteNet sends at once.
            if (_player != null) NetState.ClearPatent(NetState.OwnZdo(_player));
            _net.State = (int)PatentState.None;
            if (releaseArms) ReleaseArms();
            // The loop is detached from the register before the register is destroyed below.
            if (_rotorLoop != null) { _rotorLoop.transform.SetParent(null, true); _rotorLoop.Stop(); _rotorLoop = null; }
            if (_registerGo != null) Destroy(_registerGo);
            if (_rotorGo != null) Destroy(_rotorGo);
            if (_line != null) Destroy(_line.gameObject);
            _registerGo = null;
            _register = null;
            _rotorGo = null;
            _rotor = null;
            _line = null;
            _state = State.Idle;
            _player = null;
            _ship = null;
            _item = null;
            LogHud.UpdatePatentLog(null);
        }

        public void ForceStop()
        {
            // The total is saved only if a log is out. Cleanup runs either way and leaves arm
            // poses alone.
            if (_state != State.Idle) SaveTotal();
            Cleanup(false);
        }
    }
}
