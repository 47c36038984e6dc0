/*
 * Evaluates keyframe tracks of Vector3 values with a cubic Hermite spline, either once across the
 * keys' time range or as a loop with a period of 1. Both paths find the segment around t, take
 * each end's tangent from the slope between its neighbouring keys scaled by that key's Tan, and
 * pass the result to the shared Hermite step. Values are blended per component, and callers
 * renormalize direction results with Norm.
 */
using UnityEngine;

namespace KnotLog.Visual.Anim;

internal readonly struct Key
{
    public readonly float T;
    public readonly Vector3 V;
    /// <summary>
    /// Multiplies the tangent at this key; 0 makes the track arrive at and leave this key flat.
    /// </summary>
    public readonly float Tan;

    public Key(float t, Vector3 v, float tan = 1f)
    {
        T = t; V = v; Tan = tan;
    }

    // A direction key from raw components — renormalized, so a table transcribed
    // loosely still interpolates along the sphere.
    public static Key Dir(float t, float x, float y, float z, float tan = 1f)
        => new Key(t, Curve.Norm(new Vector3(x, y, z)), tan);

    // A spine key: x = yaw, y = pitch (degrees).
    public static Key Pair(float t, float a, float b, float tan = 1f)
        => new Key(t, new Vector3(a, b, 0f), tan);
}

// Keyframe evaluator: cubic Hermite through Vector3 directions or yaw/pitch pairs.
internal static class Curve
{
    // Sample at time t. Keys need not be authored at t = 0/1: the track holds its
    // first key's value before it and its last key's value after it.
    public static Vector3 Eval(Key[] keys, float t)
    {
        int n = keys.Length;
        if (n == 0) return Vector3.zero;
        if (n == 1 || t <= keys[0].T) return keys[0].V;
        if (t >= keys[n - 1].T) return keys[n - 1].V;

        int i = 0;
        while (i < n - 2 && t >= keys[i + 1].T) i++;

        var k0 = keys[i];
        var k1 = keys[i + 1];
        // Tangents are slopes across the neighbouring keys. The first and last keys get zero
        // tangents, so the track eases in and out at its ends and their Tan is ignored.
        var m0 = i == 0 ? Vector3.zero : Slope(keys[i - 1].V, keys[i - 1].T, k1.V, k1.T) * k0.Tan;
        var m1 = i + 1 == n - 1 ? Vector3.zero : Slope(k0.V, k0.T, keys[i + 2].V, keys[i + 2].T) * k1.Tan;
        return Hermite(k0.V, m0, k1.V, m1, k0.T, k1.T, t);
    }

    // Sample a looping track with a period of 1 at any t, wrapping whole loops.
    public static Vector3 EvalLoop(Key[] keys, float t)
    {
        int n = keys.Length;
        if (n == 0) return Vector3.zero;
        if (n == 1) return keys[0].V;

        // Only the fractional part is kept, so t = 2.3 and t = -0.7 both sample at 0.3.
        t -= Mathf.Floor(t);

        // segment: last key at or before t. Indices may run one outside
        // [0, n - 1]; At() reduces modulo n.
        int seg = n - 1;
        // If t lies before the first key, seg becomes -1, and the segment starts at the last key
        // of the previous loop.
        for (int i = 0; i < n; i++)
        {
            if (keys[i].T > t) { seg = i - 1; break; }
        }

        At(keys, seg - 1, out float t0, out var v0, out _);
        At(keys, seg, out float t1, out var v1, out var tan1);
        // Example with keys at 0, 0.55 and 0.78 and t = 0.9: seg is 2, and index 3 unrolls to key
        // 0 at time 1.0, so the track blends from the last key back to the first.
        At(keys, seg + 1, out float t2, out var v2, out var tan2);
        At(keys, seg + 2, out float t3, out var v3, out _);

        var m0 = Slope(v0, t0, v2, t2) * tan1;
        var m1 = Slope(v1, t1, v3, t3) * tan2;
        return Hermite(v1, m0, v2, m1, t1, t2, t);
    }

    public static Vector3 Norm(Vector3 v)
    {
        float m = v.magnitude;
        // A near-zero vector falls back to forward, so the division here never runs on a zero
        // length.
        return m > 1e-5f ? v / m : Vector3.forward;
    }

    // Smoothstep ease-in/out on a blend factor or weight.
    public static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    // Unrolled key at a possibly out-of-range index: the loop count is rounded
    // down, so negative indices land on the previous loop.
    static void At(Key[] keys, int index, out float t, out Vector3 v, out float tan)
    {
        int n = keys.Length;
        // Floor division: with n = 3, index -1 gives loops -1 and key 2 shifted to T - 1; index 4
        // gives loops 1 and key 1 shifted to T + 1.
        int loops = index >= 0 ? index / n : (index - n + 1) / n;
        var k = keys[index - loops * n];
        t = k.T + loops;
        v = k.V;
        tan = k.Tan;
    }

    static Vector3 Slope(Vector3 a, float ta, Vector3 b, float tb)
    {
        float dt = tb - ta;
        // Keys sharing a time give a zero slope instead of a division by zero.
        return dt > 1e-5f ? (b - a) / dt : Vector3.zero;
    }

    static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1,
                           float t0, float t1, float t)
    {
        float dt = t1 - t0;
        if (dt <= 1e-6f) return p1;

        float s = (t - t0) / dt;
        float s2 = s * s;
        float s3 = s2 * s;
        float h00 = 2f * s3 - 3f * s2 + 1f;
        float h10 = s3 - 2f * s2 + s;
        float h01 = -2f * s3 + 3f * s2;
        float h11 = s3 - s2;
        // Tangents are per unit time, so they are scaled by the segment length; s = 0 returns p0
        // and s = 1 returns p1.
        return h00 * p0 + h10 * dt * m0 + h01 * p1 + h11 * dt * m1;
    }
}
