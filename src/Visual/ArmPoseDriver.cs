/*
 * Drives a per-player procedural right-arm pose for log handling. Callers choose a pose, start a
 * throw with a release callback, set a haul speed or add a forearm twitch. Each frame a driver
 * advances its clock, phases and twitch spring, samples the pose from PoseLibrary, and cross-fades
 * it from the last output. It then writes the result to the arm bones through an ArmRig, scaled by
 * a global weight that fades with the setting and the player's death. The tick runs once per
 * frame, from a MonoUpdaters.LateUpdate postfix or, when that pass did not run, from the driver's
 * own LateUpdate.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using KnotLog.Visual.Anim;

namespace KnotLog.Visual
{
    /// <summary>
    /// Owns the overrides on the HUMANOID's right arm while one of KnotLog's log-handling animations
    /// is wanted (<see cref="ArmPose"/>). One per player; the first pose request creates it.
    /// The pose is written after MonoUpdaters.LateUpdate, so the arm bones carry it for the
    /// current frame.
    /// </summary>
    public class ArmPoseDriver : MonoBehaviour
    {
        /// <summary>
        /// Default rotor speed in laps per second, also used when SetHaulRate gets NaN.
        /// </summary>
        private const float DefaultHaulRate = 1.2f;
        private const float GlobalFadeSeconds = 0.3f;
        private const float AfterThrowBlend = 0.35f;  // throw → hold: deliberate, let the result show
        private const float StreamRate = 0.45f;       // patent line rig — deliberately slow
        /// <summary>
        /// Seconds after which the pose clock wraps back by this amount.
        /// </summary>
        private const float TimeWrap = 100f;          // keeps Mathf.* phases exact at any session age
        /// <summary>
        /// Exceptions in one driver's tick are counted; at this count the driver stops writing the
        /// arm.
        /// </summary>
        private const int MaxErrors = 5;

        private const float MaxThrowSeconds = 6f;    // clamp so NaN/garbage can never stall the pair

        // Live drivers: ApplyAll ticks them in one pass; a driver's own LateUpdate ticks it when
        // that pass did not run.
        private static readonly List<ArmPoseDriver> s_active = new List<ArmPoseDriver>();
        /// <summary>
        /// Frame of the last ApplyAll pass; -1 means none has run, so every driver's LateUpdate
        /// ticks it until one does.
        /// </summary>
        private static int s_lastApplyAllFrame = -1;

        private Player _player;
        private VisEquipment _visEquipment;
        private ArmRig _rig;
        private bool _rigFailed;
        private int _errorCount;
        /// <summary>
        /// Guards against ticking twice in one frame when both the patch pass and the LateUpdate
        /// fallback run.
        /// </summary>
        private int _lastAppliedFrame = -1;

        private ArmPose _pose;
        /// <summary>
        /// Output at the moment of the last pose switch; the blend starts from it.
        /// </summary>
        private PoseSample _from;
        private PoseSample _out;
        private float _fade = 1f;     // seconds passed since SwitchPose
        private float _fadeSeconds;
        private float _global;        // 0..1 — faded out while animation is off or the player is dead

        private PoseContext _ctx;
        private float _haulRate = DefaultHaulRate;
        private float _haulRateTarget = DefaultHaulRate;
        private float _twitchVel;

        private float _throwSeconds = 1f;
        /// <summary>
        /// True when no throw payload is pending; FireRelease checks it so each callback runs at
        /// most once.
        /// </summary>
        private bool _released = true;
        private Action _onRelease;

        /// <summary>
        /// Returns the player's driver, adding one on first request; null player gives null.
        /// </summary>
        public static ArmPoseDriver Get(Player player)
        {
            if (player == null)
            {
                return null;
            }

            ArmPoseDriver d = player.GetComponent<ArmPoseDriver>();
            if (d == null)
            {
                d = player.gameObject.AddComponent<ArmPoseDriver>();
            }

            return d;
        }

        // ------------------------------------------------------------------ hands (hand-ring anchor)
        public Transform RightHand
        {
            get { VisEquipment ve = Vis(); return ve != null ? ve.m_rightHand : null; }
        }

        public Transform LeftHand
        {
            get { VisEquipment ve = Vis(); return ve != null ? ve.m_leftHand : null; }
        }

        // ------------------------------------------------------------------ API
        public ArmPose Pose
        {
            get { return _pose; }
        }

        /// <summary>A throw is playing.</summary>
        public bool IsThrowing
        {
            get { return _pose == ArmPose.Throw; }
        }

        /// <summary>
        /// Sets the desired pose and cross-fades to it — or, while a throw plays, keeps the throw
        /// when the hold pose is asked for (the throw settles into it by itself).
        /// Fires the pending throw release first whenever the caller actually changes the pose,
        /// so a throw that aborts still carries its payload.
        /// </summary>
        public void SetPose(ArmPose pose, float blendSeconds = 0.25f)
        {
            // A bare Throw request plays a 1.1 s throw with no payload.
            if (pose == ArmPose.Throw)
            {
                PlayThrow(1.1f, null);
                return;
            }

            if (_pose == ArmPose.Throw)
            {
                // The throw ends in HoldReel by itself, so this request changes nothing.
                if (pose == ArmPose.HoldReel)
                {
                    return;               // already holding
                }

                FireRelease();
            }

            // Asking for the current pose again does not restart the cross-fade.
            if (pose == _pose)
            {
                return;
            }

            SwitchPose(pose, blendSeconds);
        }

        /// <summary>
        /// Plays the throw for `seconds` and fires `onRelease` once when the arm reaches the
        /// throw's peak. Afterwards the pose settles into HoldReel. When animation is off or the
        /// driver is inactive, the throw collapses to immediate: release fires now and the hold
        /// pose is entered — the pair never stalls.
        /// </summary>
        public void PlayThrow(float seconds, Action onRelease)
        {
            // Any payload still pending from an earlier throw fires before it is replaced.
            FireRelease();
            _onRelease = onRelease;
            _released = false;

            if (!AnimationEnabled || !isActiveAndEnabled)
            {
                FireRelease();
                SwitchPose(ArmPose.HoldReel, 0.25f);
                return;
            }

            // NaN becomes 1.1 s and the rest is clamped to 0.3–6 s; infinity ends up at 6 s.
            _throwSeconds = Mathf.Clamp(float.IsNaN(seconds) ? 1.1f : seconds, 0.3f, MaxThrowSeconds);
            _ctx.ThrowT = 0f;
            // Records whether the left arm is already raised at the start of the throw, for
            // PoseLibrary to use.
            _ctx.ThrowLeftAloft = _out.Left.Weight > 0.5f && _out.Left.Upper.y > 0.5f;
            // Example: a 1.1 s throw blends in over min(0.25, 0.22) = 0.22 s.
            SwitchPose(ArmPose.Throw, Mathf.Min(0.25f, _throwSeconds * 0.2f));
        }

        /// <summary>Haul rotor speed target (laps/s), eased by the tick.</summary>
        public void SetHaulRate(float rate)
        {
            // Only the target is set; Tick moves the actual rate towards it at 2 laps/s per
            // second.
            _haulRateTarget = float.IsNaN(rate) ? DefaultHaulRate : Mathf.Clamp(rate, 0f, 4f);
        }

        /// <summary>Extra forearm jolt (overshoot-and-settle).</summary>
        public void Twitch(float strength = 1f)
        {
            if (float.IsNaN(strength))
            {
                return;
            }

            // Adds to the spring's velocity instead of setting it, so quick twitches stack.
            // Example: strength 1 adds 3.
            _twitchVel += 3f * Mathf.Clamp(strength, 0f, 3f);
        }

        // ------------------------------------------------------------------ LateUpdate path
        /// <summary>
        /// Ticks every live driver; called by ArmPoseLateUpdatePatch. Also stamps the frame so
        /// the drivers' own LateUpdate fallback knows the pass ran.
        /// </summary>
        public static void ApplyAll()
        {
            s_lastApplyAllFrame = Time.frameCount;
            // Runs backwards, and rechecks the count, because a release callback fired during a
            // tick may add or remove drivers.
            for (int i = s_active.Count - 1; i >= 0; i--)
            {
                if (i >= s_active.Count)
                {
                    continue;
                }

                ArmPoseDriver d = s_active[i];
                // Unity's == null is also true for a destroyed component, which gets dropped here.
                if (d == null)
                {
                    s_active.RemoveAt(i);     // destroyed without OnDestroy running (defensive)
                    continue;
                }

                d.SafeApply();
            }
        }

        private static bool AnimationEnabled
        {
            // With no config bound yet, animation counts as enabled.
            get { return Cfg.ProceduralAnimation == null || Cfg.ProceduralAnimation.Value; }
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void OnEnable()
        {
            if (!s_active.Contains(this))
            {
                s_active.Add(this);
            }
        }

        private void OnDisable()
        {
            s_active.Remove(this);
            // A throw cut short by disabling still delivers its payload.
            FireRelease();
        }

        private void OnDestroy()
        {
            s_active.Remove(this);
            FireRelease();
        }

        private void LateUpdate()
        {
            // Ticks only when no ApplyAll pass ran in this frame or the previous one. Example:
            // last pass at frame 100 skips here at 101 and ticks at 102.
            if (Time.frameCount - s_lastApplyAllFrame > 1)
            {
                SafeApply();
            }
        }

        /// <summary>The player's VisEquipment.</summary>
        private VisEquipment Vis()
        {
            // Resolved once and cached: the player's m_visEquipment first, otherwise a
            // VisEquipment on this object.
            if (_visEquipment == null)
            {
                if (_player == null)
                {
                    _player = GetComponent<Player>();
                }

                if (_player != null)
                {
                    _visEquipment = _player.m_visEquipment;
                }

                if (_visEquipment == null)
                {
                    _visEquipment = GetComponent<VisEquipment>();
                }
            }

            return _visEquipment;
        }

        /// <summary>
        /// Ticks the clock and the blend, then writes the right arm — never lets an exception
        /// escape into the game loop. Runs at most once per frame.
        /// </summary>
        private void SafeApply()
        {
            // Second call in a frame does nothing, whichever path came first.
            if (_lastAppliedFrame == Time.frameCount)
            {
                return;
            }

            _lastAppliedFrame = Time.frameCount;

            try
            {
                // Long frames are capped at 0.1 s so a hitch does not jump the spring, fades or
                // throw.
                float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                Tick(dt);
                Write(dt);
            }
            catch (Exception e)
            {
                // Dropping the rig makes Write rebuild it on the next frame. The first and the
                // fifth error are logged, and from the fifth on the driver stops.
                _rig = null;
                if (++_errorCount >= MaxErrors)
                {
                    _rigFailed = true;          // give up for this player while the session runs
                }

                if (_errorCount == 1 || _errorCount == MaxErrors)
                {
                    KnotLogPlugin.Log?.LogWarning("ArmPoseDriver: " +
                        (_errorCount == MaxErrors ? "disabled after repeated errors: " : "") + e);
                }
            }
        }

        // ------------------------------------------------------------------ internals
        private void SwitchPose(ArmPose pose, float blendSeconds)
        {
            // Starting from the current output, not the old target, so switching mid-fade does not
            // jump.
            _from = _out;               // cross-fade from what the hand actually shows now
            _fade = 0f;
            _fadeSeconds = float.IsNaN(blendSeconds) ? 0f : Mathf.Max(0f, blendSeconds);
            if (pose == ArmPose.Haul && _pose != ArmPose.Haul)
            {
                // Entering Haul from another pose restarts the rotor phase at 0.1; staying in Haul
                // keeps it.
                _ctx.HaulPhase = 0.1f;
            }

            _pose = pose;
        }

        private void FireRelease()
        {
            if (_released)
            {
                return;
            }

            // State is cleared before the call, so a callback that reaches FireRelease again does
            // nothing.
            _released = true;
            Action cb = _onRelease;
            _onRelease = null;

            if (cb == null)
            {
                return;
            }

            try
            {
                cb();
            }
            catch (Exception e)
            {
                KnotLogPlugin.Log?.LogWarning("ArmPoseDriver: throw release callback failed: " + e);
            }
        }

        private void Tick(float dt)
        {
            // Clock — wrapped so Mathf.Sin stays accurate for multi-hour sessions.
            _ctx.Time += dt;
            if (_ctx.Time >= TimeWrap)
            {
                _ctx.Time -= TimeWrap;
            }

            // Rotor phase — independent of the pose, so swapping poses never jumps the hands.
            _haulRate = Mathf.MoveTowards(_haulRate, _haulRateTarget, 2f * dt);
            _ctx.HaulPhase += _haulRate * dt;
            // Phases are kept in [0, 1) by subtracting the whole laps.
            _ctx.HaulPhase -= Mathf.Floor(_ctx.HaulPhase);
            _ctx.StreamPhase += StreamRate * dt;
            _ctx.StreamPhase -= Mathf.Floor(_ctx.StreamPhase);

            // Forearm twitch spring — a semi-implicit Euler oscillator,
            // sub-stepped so steep frames stay smooth.
            if (_ctx.Twitch != 0f || _twitchVel != 0f)
            {
                // About 10 ms sub-steps, capped at 10. Example: dt 0.1 gives 10 steps of 0.01 s;
                // dt 0.016 gives 2 steps of 0.008 s.
                int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.010f), 1, 10);
                float s = dt / steps;
                for (int i = 0; i < steps; i++)
                {
                    // Stiffness 400 and damping 20 give a natural frequency of 20 rad/s at damping
                    // ratio 0.5, so a kick overshoots once and settles.
                    _twitchVel += (-400f * _ctx.Twitch - 20f * _twitchVel) * s;
                    _ctx.Twitch += _twitchVel * s;
                }

                // Below these bounds the spring is zeroed, so it stops being stepped.
                if (Mathf.Abs(_ctx.Twitch) < 0.0001f && Mathf.Abs(_twitchVel) < 0.001f)
                {
                    _ctx.Twitch = 0f;
                    _twitchVel = 0f;
                }
            }

            // Throw phase + the rig blend.
            bool throwEnded = false;
            if (_pose == ArmPose.Throw)
            {
                // Example: a 1.1 s throw reaches 0.5, and releases, after 0.55 s and ends after
                // 1.1 s.
                _ctx.ThrowT += dt / _throwSeconds;
                if (!_released)
                {
                    // Payload leaves at the throw's peak (t≈0.5), or at once when animation is off.
                    if (_ctx.ThrowT >= PoseLibrary.ThrowRelease || !AnimationEnabled)
                    {
                        FireRelease();
                    }
                }

                if (_ctx.ThrowT >= 1f)
                {
                    _ctx.ThrowT = 1f;
                    throwEnded = true;
                }
            }

            PoseSample target = PoseLibrary.Evaluate(_pose, in _ctx);
            _fade += dt;
            // A zero blend time shows the target at once.
            float f = _fadeSeconds <= 0f ? 1f : Curve.Smooth(_fade / _fadeSeconds);
            _out = f >= 1f ? target : PoseSample.Blend(in _from, in target, f);

            // Switched after this frame's output is computed, so the final throw sample is shown
            // and then becomes the start of the 0.35 s blend into the hold.
            if (throwEnded && _pose == ArmPose.Throw)
            {
                // The logger keeps the object in the hand after the toss — settle into the reel hold.
                SwitchPose(ArmPose.HoldReel, AfterThrowBlend);
            }
        }

        private void Write(float dt)
        {
            if (_player == null)
            {
                return;
            }

            bool wanted = AnimationEnabled && !IsDeadSafe(_player);
            // Reaches full weight or zero within 0.3 s of the setting changing or the player dying
            // or reviving.
            _global = Mathf.MoveTowards(_global, wanted ? 1f : 0f, dt / GlobalFadeSeconds);
            // Nothing is written while the combined weight is negligible, which leaves the game's
            // own animation on the bones.
            if (_global * _out.MaxWeight <= 0.001f)
            {
                return;
            }

            // LOD-hidden visuals are left alone.
            if (!_player.m_lodVisible)
            {
                return;
            }

            if (_rig == null && !_rigFailed)
            {
                // Built lazily on the first frame that needs it; an invalid result disables the
                // driver for this player.
                _rig = ArmRig.Build(_player.m_animator);
                if (!_rig.Valid)
                {
                    _rigFailed = true;
                    KnotLogPlugin.Log?.LogWarning("ArmPoseDriver: arm bones not found, procedural arm animation disabled for this player.");
                }
            }

            if (_rigFailed || _rig == null)
            {
                return;
            }

            _rig.Apply(in _out, BodyFrame(_player.transform), _global);
        }

        /// <summary>True only when the player has a valid network view and is dead.</summary>
        private static bool IsDeadSafe(Player p)
        {
            // A player with no valid network view counts as not dead.
            ZNetView z = p.m_nview;
            return z != null && z.IsValid() && p.IsDead();
        }

        /// <summary>Body frame: horizontal forward (falls back to -up, then world forward), Y-up.</summary>
        private static Quaternion BodyFrame(Transform t)
        {
            // Forward is flattened onto the horizontal plane. Example: with forward pointing
            // straight down, -up flattened is used instead, and world forward when that is flat
            // too.
            Vector3 f = t.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.0001f)
            {
                f = -t.up;
                f.y = 0f;
                if (f.sqrMagnitude < 0.0001f)
                {
                    f = Vector3.forward;
                }
            }

            return Quaternion.LookRotation(f.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// Ticks the drivers after MonoUpdaters.LateUpdate, so the items ride this frame's arm pose.
    /// A pass that did not run is covered by the drivers' own LateUpdate.
    /// </summary>
    [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
    internal static class ArmPoseLateUpdatePatch
    {
        /// <summary>
        /// 800 is Harmony's First priority, so this postfix runs before postfixes of lower priority
        /// on the same method.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Postfix()
        {
            ArmPoseDriver.ApplyAll();
        }
    }
}
