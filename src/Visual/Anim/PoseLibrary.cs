/*
 * Produces the arm and spine targets for each fishing pose from fixed stance vectors and keyframe
 * tables, driven by the timing values in a PoseContext. Evaluate dispatches to one evaluator per
 * pose and then layers the twitch onto the right arm. The resulting PoseSample can be cross-faded
 * with Blend and is what ArmRig.Apply consumes. Stances are shared so one pose ends where another
 * begins: the throw's right tracks finish on the hold stance, the throw's left tracks start at the
 * chest stance the haul circles, and the throw's end weights equal the hold's.
 */
using UnityEngine;

namespace KnotLog.Visual.Anim;

// Arm targets, compared and blended by their directions.
internal struct ArmTarget
{
    public Vector3 Upper;   // unit, parent space
    public Vector3 Fore;    // unit, parent space
    public float Weight;    // 1 = full, 0 = releases

    public ArmTarget(Vector3 upper, Vector3 fore, float weight)
    {
        Upper = upper; Fore = fore; Weight = weight;
    }

    // Lerp directions along the sphere; a zero weight lends its partner's
    // directions so a release blend doesn't introduce junk.
    public static ArmTarget Blend(ArmTarget a, ArmTarget b, float t)
    {
        // If both weights are zero, a takes b's directions. Example: a at weight 0 and b at 0.8
        // blended at t = 0.5 keep b's directions with a weight of 0.4.
        if (a.Weight <= 0f) { a.Upper = b.Upper; a.Fore = b.Fore; }
        else if (b.Weight <= 0f) { b.Upper = a.Upper; b.Fore = a.Fore; }

        return new ArmTarget(
            Curve.Norm(Vector3.Slerp(a.Upper, b.Upper, t)),
            Curve.Norm(Vector3.Slerp(a.Fore, b.Fore, t)),
            Mathf.Lerp(a.Weight, b.Weight, t));
    }
}

internal struct PoseSample
{
    public ArmTarget Left;
    public ArmTarget Right;
    public float Yaw;    // spine, degrees ± about chest-local up
    public float Pitch;  // spine, degrees +fwd

    /// <summary>
    /// Yaw and pitch blend linearly and arm targets go through ArmTarget.Blend, so a fade toward a
    /// released arm keeps that arm's directions steady while its weight drops.
    /// </summary>
    public static PoseSample Blend(in PoseSample a, in PoseSample b, float t)
        => new PoseSample
        {
            Left = ArmTarget.Blend(a.Left, b.Left, t),
            Right = ArmTarget.Blend(a.Right, b.Right, t),
            Yaw = Mathf.Lerp(a.Yaw, b.Yaw, t),
            Pitch = Mathf.Lerp(a.Pitch, b.Pitch, t),
        };

    public float MaxWeight => Mathf.Max(Left.Weight, Right.Weight);
}

// Keyframe source tables. Values: unit vectors or yaw/pitch degrees;
// renormalized on evaluation.
internal static class PoseLibrary
{
    const float TwoPi = 2f * Mathf.PI;
    /// <summary>
    /// Matches the time of the 0.50 keys in the throw tables.
    /// </summary>
    public const float ThrowRelease = 0.5f;

    public static PoseSample Evaluate(ArmPose pose, in PoseContext c)
    {
        PoseSample s;
        switch (pose)
        {
            case ArmPose.HoldReel: s = HoldReel(c); break;
            case ArmPose.Throw: s = Throw(c); break;
            case ArmPose.Haul: s = Haul(c); break;
            case ArmPose.Stream: s = Stream(c); break;
            // An unknown pose yields an all-zero sample, and its zero weights and angles make
            // ArmRig.Apply skip the spine and both arms.
            default: return default;
        }

        // Twitch: a pitch impulse on the right forearm, a fraction of it on the upper arm.
        if (c.Twitch != 0f && s.Right.Weight > 0f)
        {
            // Twitch is read as radians and turns about the parent-space right axis; e.g. 0.1
            // gives about 5.7° on the forearm and 2.0° on the upper arm.
            float pitch = c.Twitch * Mathf.Rad2Deg;
            s.Right.Fore = Quaternion.AngleAxis(pitch, Vector3.right) * s.Right.Fore;
            s.Right.Upper = Quaternion.AngleAxis(pitch * 0.35f, Vector3.right) * s.Right.Upper;
        }
        return s;
    }

    // ── keyframe tables ──────────────────────────────────────────────────
    static readonly Vector3 LeftAloftUpper = Curve.Norm(new Vector3(-0.28f, 0.88f, 0.42f));
    static readonly Vector3 LeftAloftFore = Curve.Norm(new Vector3(0.10f, 0.97f, 0.22f));

    /// <summary>
    /// The throw's right tracks end on these, so a finished throw lands on the stance that HoldReel
    /// drifts around.
    /// </summary>
    static readonly Vector3 RightHoldUpper = Curve.Norm(new Vector3(0.15f, -0.60f, 0.55f));
    static readonly Vector3 RightHoldFore = Curve.Norm(new Vector3(-0.15f, 0.10f, 0.95f));

    /// <summary>
    /// Start of the throw's left tracks and centre of the haul's left-hand circle.
    /// </summary>
    static readonly Vector3 LeftChestUpper = Curve.Norm(new Vector3(-0.25f, -0.80f, 0.45f));
    static readonly Vector3 LeftChestFore = Curve.Norm(new Vector3(0.45f, 0.25f, 0.85f));

    // throw: the right hand reaches back, swings through the release and
    // settles back into the hold; the left hand waits at the chest, then
    // rises aloft.
    static readonly Key[] ThrowRightUpper =
    {
        Key.Dir(0.00f, 0.18f, -0.80f, 0.45f),
        Key.Dir(0.35f, 0.22f, -0.75f, -0.60f, 0.35f),
        Key.Dir(0.44f, 0.15f, -0.97f, 0.05f),
        Key.Dir(0.50f, 0.08f, -0.25f, 0.96f),
        Key.Dir(0.62f, 0.05f, 0.25f, 0.97f),
        new Key(1.00f, RightHoldUpper),
    };

    /// <summary>
    /// The Tan of 0.35 on the 0.35 key, here and in the upper-arm track, softens the tangent at the
    /// end of the reach back.
    /// </summary>
    static readonly Key[] ThrowRightFore =
    {
        Key.Dir(0.00f, -0.10f, 0.00f, 1.00f),
        Key.Dir(0.35f, 0.05f, -0.97f, -0.20f, 0.35f),
        Key.Dir(0.44f, 0.00f, -0.75f, 0.66f),
        Key.Dir(0.50f, -0.02f, 0.20f, 0.98f),
        Key.Dir(0.62f, -0.05f, 0.55f, 0.83f),
        new Key(1.00f, RightHoldFore),
    };

    /// <summary>
    /// With Tan 0 at 0.12, the hand leaves the chest flat and rises until 0.48, and Eval then holds
    /// the aloft stance until the end.
    /// </summary>
    static readonly Key[] ThrowLeftUpper =
    {
        new Key(0.00f, LeftChestUpper),
        new Key(0.12f, LeftChestUpper, 0f),
        new Key(0.48f, LeftAloftUpper),
    };

    static readonly Key[] ThrowLeftFore =
    {
        new Key(0.00f, LeftChestFore),
        new Key(0.12f, LeftChestFore, 0f),
        new Key(0.48f, LeftAloftFore),
    };

    // lean back and wind up as the hand reaches back, snap forward
    // through the release, then settle.
    static readonly Key[] ThrowSpine =
    {
        Key.Pair(0.00f, 0f, 2f),
        Key.Pair(0.35f, 16f, 7f, 0.4f),
        Key.Pair(0.50f, -8f, 3f),
        Key.Pair(0.65f, -10f, 0f),
        Key.Pair(1.00f, 0f, -1.5f),
    };

    // haul: the reel hand sweeps a small looping arc in front of the
    // chest while the spine rocks along with it.
    static readonly Key[] HaulRightUpper =
    {
        Key.Dir(0.0f, 0.12f, -0.70f, 0.70f),
        Key.Dir(0.55f, 0.30f, -0.92f, -0.20f),
        Key.Dir(0.78f, 0.22f, -0.50f, 0.45f),
    };

    /// <summary>
    /// Haul tracks are sampled with EvalLoop, so the key at 0.78 flows back into the key at 0 over
    /// the rest of each cycle.
    /// </summary>
    static readonly Key[] HaulRightFore =
    {
        Key.Dir(0.0f, -0.05f, -0.40f, 0.92f),
        Key.Dir(0.55f, -0.30f, 0.35f, 0.88f),
        Key.Dir(0.78f, -0.05f, 0.40f, 0.92f),
    };

    static readonly Key[] HaulSpine =
    {
        Key.Pair(0.0f, -3f, 5f),
        Key.Pair(0.55f, 7f, -4f),
        Key.Pair(0.78f, 2f, 0f),
    };

    // stream: both hands held low at the chest
    static readonly Vector3 StreamRightUpper = Curve.Norm(new Vector3(0.12f, -0.85f, 0.50f));
    static readonly Vector3 StreamRightFore = Curve.Norm(new Vector3(-0.10f, -0.30f, 0.95f));
    /// <summary>
    /// The left stances mirror the right ones in x.
    /// </summary>
    static readonly Vector3 StreamLeftUpper = Curve.Norm(new Vector3(-0.12f, -0.85f, 0.50f));
    static readonly Vector3 StreamLeftFore = Curve.Norm(new Vector3(0.10f, -0.30f, 0.95f));

    // ── evaluation ───────────────────────────────────────────────────────
    static PoseSample HoldReel(in PoseContext c)
    {
        // slow hover drift on both arms
        float t = c.Time;
        // Each offset is a sine of at most 2.5°, with periods from about 2.9 (0.34) to 4.3 (0.23)
        // units of Time.
        var leftOffset = Quaternion.Euler(
            2f * Mathf.Sin(0.31f * TwoPi * t + 1.3f),
            2.5f * Mathf.Sin(0.23f * TwoPi * t), 0f);
        var rightUpperOffset = Quaternion.Euler(
            1.5f * Mathf.Sin(0.27f * TwoPi * t + 2.4f), 0f, 0f);
        var rightForeOffset = Quaternion.Euler(
            1.5f * Mathf.Sin(0.34f * TwoPi * t + 0.4f),
            1.5f * Mathf.Sin(0.27f * TwoPi * t + 2.1f), 0f);

        // ± 1° sway on the spine pitch.
        return new PoseSample
        {
            Left = new ArmTarget(leftOffset * LeftAloftUpper,
                                 leftOffset * LeftAloftFore, 0.85f),
            Right = new ArmTarget(rightUpperOffset * RightHoldUpper,
                                  rightForeOffset * RightHoldFore, 0.75f),
            Yaw = 0,
            Pitch = -1.5f + 1f * Mathf.Sin((Mathf.PI / 2f) * c.Time),
        };
    }

    static PoseSample Throw(in PoseContext c)
    {
        // Progress is clamped, so values past 1 hold the end of the throw and negative values hold
        // its start.
        float t = Mathf.Clamp01(c.ThrowT);
        var spine = Curve.Eval(ThrowSpine, t);

        // the left hand either stays aloft or follows its track
        var leftArm = c.ThrowLeftAloft
            ? new ArmTarget(LeftAloftUpper, LeftAloftFore, 0.85f)
            : new ArmTarget(Curve.Norm(Curve.Eval(ThrowLeftUpper, t)),
                            Curve.Norm(Curve.Eval(ThrowLeftFore, t)), 0.85f);

        // right weight eases from 0.9 to 0.75 over 0.6→1
        var rightUpper = Curve.Norm(Curve.Eval(ThrowRightUpper, t));
        var rightFore = Curve.Norm(Curve.Eval(ThrowRightFore, t));
        // Example: up to t = 0.6 the weight is 0.9; at t = 0.8 smoothstep of 0.5 gives 0.825; at t
        // = 1 it reaches 0.75, the hold's right weight.
        float w = Mathf.Lerp(0.9f, 0.75f, Curve.Smooth(Mathf.InverseLerp(0.6f, 1f, t)));

        return new PoseSample
        {
            Left = leftArm,
            Right = new ArmTarget(rightUpper, rightFore, w),
            Yaw = spine.x,
            Pitch = spine.y,
        };
    }

    static PoseSample Haul(in PoseContext c)
    {
        float t = c.HaulPhase;
        var spine = Curve.EvalLoop(HaulSpine, t);

        // The left hand circles around its chest stance; the circle's axes
        // are derived from the stance's forearm direction.
        var up = Curve.Norm(Vector3.Cross(LeftChestFore, Vector3.up));
        // up is horizontal and perpendicular to the forearm, and lateral is perpendicular to both,
        // so both are unit vectors and the offset traces a circle around the forearm direction.
        var lateral = Vector3.Cross(up, LeftChestFore);
        float phase = TwoPi * t;
        var leftFore = Curve.Norm(LeftChestFore + 0.17f * (Mathf.Cos(phase) * up + Mathf.Sin(phase) * lateral));
        // The upper arm traces a smaller circle (0.06 against 0.17) and lags 0.6 rad behind the
        // forearm.
        var leftUpper = Curve.Norm(LeftChestUpper + 0.06f * (Mathf.Cos(phase - 0.6f) * up + Mathf.Sin(phase - 0.6f) * lateral));

        return new PoseSample
        {
            Left = new ArmTarget(leftUpper, leftFore, 0.8f),
            Right = new ArmTarget(Curve.Norm(Curve.EvalLoop(HaulRightUpper, t)),
                                  Curve.Norm(Curve.EvalLoop(HaulRightFore, t)), 0.8f),
            Yaw = spine.x,
            Pitch = spine.y,
        };
    }

    static PoseSample Stream(in PoseContext c)
    {
        // the two hands bob in opposite phase.
        float phase = TwoPi * c.StreamPhase;
        float sy = Mathf.Sin(phase), sz = Mathf.Sin(phase + Mathf.PI);

        // Yaw sways ±2° with the right hand's bob, and pitch leans forward between 3° and 5° on
        // the same 4-unit cycle that HoldReel uses.
        return new PoseSample
        {
            Left = new ArmTarget(
                Quaternion.AngleAxis(3f * sz, Vector3.right) * StreamLeftUpper,
                Quaternion.AngleAxis(8f * sz, Vector3.right) * StreamLeftFore, 0.75f),
            Right = new ArmTarget(
                Quaternion.AngleAxis(3f * sy, Vector3.right) * StreamRightUpper,
                Quaternion.AngleAxis(8f * sy, Vector3.right) * StreamRightFore, 0.75f),
            Yaw = -2f * sy,
            Pitch = 4f + 1f * Mathf.Sin((Mathf.PI / 2f) * c.Time),
        };
    }
}
