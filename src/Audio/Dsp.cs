/*
 * Small signal helpers shared by SfxSynth: envelopes, curve shapes, buffer mixing, normalising,
 * DC blocking, fades, seamless loop folding and the modal knock that most impacts are made of.
 * Every helper works on mono float buffers in place or returns a new one; none keeps state.
 */
using System;

namespace KnotLog.Audio
{
    internal static class Dsp
    {
        public const float Pi = (float)Math.PI;
        public const float Tau = (float)(Math.PI * 2.0);

        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Exp(float x) => (float)Math.Exp(x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>Smoothstep of t clamped to 0..1.</summary>
        public static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Rises smoothly to 1 at peak (0..1 of the sound), then falls to 0 at the end with the given power.</summary>
        public static float Swell(float p, float peak, float power)
        {
            if (p < peak) return Smooth(p / peak);
            return (float)Math.Pow(Math.Max(0f, 1f - (p - peak) / (1f - peak)), power);
        }

        /// <summary>Attack/decay envelope: linear rise over attack seconds, then exponential fall with the decay time constant.</summary>
        public static float AD(float t, float attack, float decay)
        {
            if (t < 0f) return 0f;
            if (t < attack) return t / attack;
            return Exp(-(t - attack) / decay);
        }

        /// <summary>Adds src × gain into dst from index at; what runs past the end is dropped.</summary>
        public static void Mix(float[] dst, float[] src, int at, float gain)
        {
            for (int i = 0; i < src.Length; i++)
            {
                int j = at + i;
                if (j >= 0 && j < dst.Length) dst[j] += src[i] * gain;
            }
        }

        /// <summary>Like Mix, but what runs past the end wraps to the start, for loops.</summary>
        public static void MixWrapped(float[] dst, float[] src, int at, float gain)
        {
            int n = dst.Length;
            for (int i = 0; i < src.Length; i++)
                dst[((at + i) % n + n) % n] += src[i] * gain;
        }

        /// <summary>Scales b in place so its peak is the given level; returns b.</summary>
        public static float[] Normalize(float[] b, float peak)
        {
            float max = 0f;
            for (int i = 0; i < b.Length; i++) max = Math.Max(max, Math.Abs(b[i]));
            float g = max > 1e-9f ? peak / max : 0f;
            for (int i = 0; i < b.Length; i++) b[i] *= g;
            return b;
        }

        /// <summary>One-pole high-pass at hz, in place.</summary>
        public static void DcBlock(float[] b, int sr, float hz)
        {
            var hp = new OnePole(hz, sr);
            for (int i = 0; i < b.Length; i++) b[i] = hp.HP(b[i]);
        }

        /// <summary>DC block for a loop: one pass warms the filter on the cycle, so the seam carries no start-up.</summary>
        public static void DcBlockLoop(float[] b, int sr, float hz)
        {
            var hp = new OnePole(hz, sr);
            for (int i = 0; i < b.Length; i++) hp.HP(b[i]);
            for (int i = 0; i < b.Length; i++) b[i] = hp.HP(b[i]);
        }

        /// <summary>Linear fade-in and fade-out, lengths in milliseconds.</summary>
        public static void Fades(float[] b, int sr, float inMs, float outMs)
        {
            int fi = Math.Min(b.Length, (int)(inMs * 0.001f * sr));
            int fo = Math.Min(b.Length, (int)(outMs * 0.001f * sr));
            for (int i = 0; i < fi; i++) b[i] *= i / (float)fi;
            for (int i = 0; i < fo; i++) b[b.Length - 1 - i] *= i / (float)fo;
        }

        /// <summary>
        /// Folds a buffer of n samples plus a tail into a seamless n-sample cycle: the tail is
        /// crossfaded (equal power) over the start, so sample n-1 runs on into sample 0.
        /// </summary>
        public static float[] FoldLoop(float[] raw, int n)
        {
            var o = new float[n];
            Array.Copy(raw, o, Math.Min(n, raw.Length));
            int fade = Math.Min(raw.Length - n, n);
            for (int i = 0; i < fade; i++)
            {
                float w = (i + 0.5f) / fade * Pi * 0.5f;
                o[i] = raw[i] * (float)Math.Sin(w) + raw[n + i] * (float)Math.Cos(w);
            }
            return o;
        }

        /// <summary>Copies modes with frequencies scaled by scale and each jittered by ±amount.</summary>
        public static Mode[] Detune(Mode[] modes, float scale, float amount, ref Rng rng)
        {
            var o = new Mode[modes.Length];
            for (int i = 0; i < modes.Length; i++)
            {
                o[i] = modes[i];
                o[i].F = modes[i].F * scale * rng.Vary(amount);
            }
            return o;
        }

        /// <summary>
        /// Modal impact: a half-sine contact pulse of contactMs plus a low-passed noise burst of
        /// the given level excite one resonator per mode.
        /// </summary>
        public static float[] Knock(int sr, float seconds, float contactMs, Mode[] modes, float noise, ref Rng rng, float noiseLp)
        {
            int n = Math.Max(1, (int)(seconds * sr));
            int contact = Math.Max(1, (int)(contactMs * 0.001f * sr));
            var exc = new float[n];
            var lp = new Biquad(); lp.Lowpass(noiseLp, 0.7f, sr);
            for (int i = 0; i < n; i++)
            {
                float pulse = i < contact ? Sin(Pi * i / contact) : 0f;
                exc[i] = pulse + noise * lp.Process(rng.Signed()) * AD(i / (float)sr, contactMs * 0.001f, 0.004f);
            }
            var o = new float[n];
            foreach (var m in modes)
            {
                var r = new Resonator();
                r.Set(m.F, m.Tau, m.Amp, sr);
                for (int i = 0; i < n; i++) o[i] += r.Process(exc[i]);
            }
            return o;
        }
    }
}
