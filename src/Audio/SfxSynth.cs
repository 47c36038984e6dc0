/*
 * Renders each sound effect as a mono float buffer from code alone: Render seeds a fresh
 * synthesiser from the sound id and variant, dispatches to one builder, then post-processes and
 * peak-normalises the result. Builders combine modal knocks from Dsp, filtered noise, bubbles and
 * creaks, all drawing from the one random stream held in _rng, so the order of draws fixes the
 * output. Render DC-blocks and fades the one-shots. The three loops render an extra tail, fold it
 * into a seamless cycle, mix their events with wrap-around and DC-block in loop mode themselves.
 */
using System;

namespace KnotLog.Audio
{
    /// Procedural sound design for every SfxId. Each sound is an impact bank (physical-modeling modes,
    /// contact transients, layered noise resonances) or a resonant noise band; looped sounds crossfade
    /// their own seam. Variants re-roll the modal detune, velocity balance and micro-timing from a
    /// fixed per-(id, variant) seed, so a given variant always renders the same way while no two
    /// variants are identical.
    internal sealed class SfxSynth
    {
        /// <summary>
        /// Sample rate in Hz; every duration is converted through N or T, and every filter is tuned
        /// against it.
        /// </summary>
        private readonly int _sr;
        /// <summary>
        /// Not readonly because it is passed by ref into Dsp.Knock and Dsp.Detune; each draw
        /// advances it, so inserting, removing or reordering any draw changes every later random
        /// value in that render.
        /// </summary>
        private Rng _rng;

        /// <summary>
        /// Seconds of extra tail each loop renders past its cycle length before FoldLoop reduces it
        /// to the cycle.
        /// </summary>
        private const float LoopCrossfade = 0.18f;

        /// <summary>
        /// Private: Render creates one instance per render, so no random state carries over from
        /// one sound to the next.
        /// </summary>
        private SfxSynth(int sampleRate, int seed) { _sr = sampleRate; _rng = new Rng(seed); }

        /// Variant counts: ratchet ×5; knot, half-mark, register and manual ticks ×4;
        /// throw, splash, pin pop and pickup ×2; everything else is single-take.
        public static int VariantCount(SfxId id)
        {
            // Render does not check variant against this count, since any integer still gives a
            // valid seed; RegisterTick also reads the variant's low bit, so variants 1 and 3 are
            // the lower tock.
            switch (id)
            {
                case SfxId.KnotTick: case SfxId.HalfMarkTick: case SfxId.RegisterTick: case SfxId.ManualCount: return 4;
                case SfxId.RatchetClick: return 5;
                case SfxId.Throw: case SfxId.Splash: case SfxId.PinPop: case SfxId.Pickup: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Render returns these three ids before the one-shot DC block and fades.
        /// </summary>
        public static bool IsLoop(SfxId id) =>
            id == SfxId.HaulLoop || id == SfxId.SkimLoop || id == SfxId.RotorLoop;

        public static float[] Render(SfxId id, int variant, int sampleRate)
        {
            // The seed is linear in id and variant, e.g. id value 2 with variant 1 gives 1000 +
            // 15838 + 104729 = 121567, so the same pair always reproduces the same buffer.
            var s = new SfxSynth(sampleRate, 1000 + (int)id * 7919 + variant * 104729);
            float[] b;
            float normalize;
            // Each case pairs a builder with its target peak, and these peaks set the loudness of
            // one effect against another.
            switch (id)
            {
                case SfxId.Throw: b = s.Throw(); normalize = 0.70f; break;
                case SfxId.Splash: b = s.Splash(1f); normalize = 0.75f; break;
                case SfxId.KnotTick: b = s.KnotThump(1f, 1f, 0.07f); normalize = 0.75f; break;
                case SfxId.HalfMarkTick: b = s.KnotThump(1.30f, 0.6f, 0.045f); normalize = 0.50f; break;
                case SfxId.StrayMark: b = s.StrayMark(); normalize = 0.75f; break;
                case SfxId.GlassTurn: b = s.GlassTurn(); normalize = 0.70f; break;
                case SfxId.GlassEmpty: b = s.GlassEmpty(); normalize = 0.75f; break;
                case SfxId.RatchetClick: b = s.Ratchet(); normalize = 0.55f; break;
                case SfxId.PinPop: b = s.PinPop(); normalize = 0.70f; break;
                case SfxId.Bell: b = s.Bell(); normalize = 0.60f; break;
                // Odd variants select the tock.
                case SfxId.RegisterTick: b = s.RegisterTick((variant & 1) == 1); normalize = 0.45f; break;
                case SfxId.Deploy: b = s.Deploy(); normalize = 0.75f; break;
                case SfxId.LineRunOut: b = s.LineRunOut(); normalize = 0.75f; break;
                case SfxId.Pickup: b = s.Pickup(); normalize = 0.70f; break;
                case SfxId.ManualCount: b = s.Tap(); normalize = 0.55f; break;
                // Loops return here, skipping the DC block and fades below; each loop builder runs
                // its own wrap-aware DC block and keeps full level at both ends of its cycle.
                case SfxId.HaulLoop: return Dsp.Normalize(s.HaulLoop(), 0.60f);
                case SfxId.SkimLoop: return Dsp.Normalize(s.SkimLoop(), 0.55f);
                case SfxId.RotorLoop: return Dsp.Normalize(s.RotorLoop(), 0.50f);
                // An unlisted id yields 64 silent samples with a target peak of 0.
                default: b = new float[64]; normalize = 0f; break;
            }
            // Every one-shot leaves clean at both ends regardless of programme.
            Dsp.DcBlock(b, sampleRate, 30f);
            // The fade-out length in milliseconds is a fifth of the sound's duration, capped at
            // 25: the 70 ms knot tick gets 14 ms and the 2.9 s bell gets 25 ms.
            Dsp.Fades(b, sampleRate, 0.30f, Math.Min(25f, b.Length * 1000f / sampleRate * 0.20f));
            // Normalising last means the DC block and fades cannot move the final peak off its
            // target.
            return Dsp.Normalize(b, normalize);
        }

        // -------------------------------------------------------------------- helpers

        private int N(float seconds) => Math.Max(1, (int)(seconds * _sr));
        /// <summary>
        /// Sample index to seconds without rounding, used as envelope time within one event.
        /// </summary>
        private float T(int i) => i / (float)_sr;

        /// <summary>
        /// Forwards to Dsp.Knock with this synth's rate and its random stream by ref, so every
        /// knock consumes draws from the shared sequence.
        /// </summary>
        private float[] Knock(float seconds, float contactMs, Mode[] modes, float noise,
            float noiseLp = 6000f) =>
            Dsp.Knock(_sr, seconds, contactMs, modes, noise, ref _rng, noiseLp);

        /// One wet bubble: a decaying sine with a 1.2 ms attack and a quick pitch rise
        /// (it's compressed gas expanding).
        private void AddBubble(float[] b, float t0, float f0, float tau, float amp, float rise, bool wrap = false)
        {
            // The sine lasts six decay constants, e.g. tau 35 ms gives 210 ms; without wrap, a
            // start past the buffer end writes nothing.
            int start = N(t0), len = N(tau * 6f);
            // A random start phase keeps stacked bubbles from starting in step.
            float ph = _rng.Value() * Dsp.Tau;
            for (int i = 0; i < len; i++)
            {
                float t = T(i);
                // Frequency rises linearly with time: with rise 0.6 it reaches 1.6 × f0 after one
                // tau.
                float f = f0 * (1f + rise * t / tau);
                // Phase is accumulated rather than computed from f·t, so the glide has no phase
                // jumps.
                ph += Dsp.Tau * f / _sr;
                // The attack factor starts at zero and rises with a 1.2 ms time constant while the
                // tau decay runs, so the bubble starts without a click.
                float env = (1f - Dsp.Exp(-t / 0.0012f)) * Dsp.Exp(-t / tau);
                int j = start + i;
                // A wrapped write folds the tail onto the buffer start, which keeps looped buffers
                // seamless; otherwise the bubble is cut off at the buffer end.
                if (wrap) j %= b.Length; else if (j >= b.Length) break;
                b[j] += amp * env * Dsp.Sin(ph);
            }
        }

        /// A train of wood stress events: excitation pulses whose rate swells from rateFrom towards
        /// rateTo and back, rung through a resonator bank.
        private float[] Creak(float seconds, float rateFrom, float rateTo, Mode[] body)
        {
            int n = N(seconds);
            var o = new float[n];
            var banks = new Resonator[body.Length];
            // One resonator per mode, all fed the same pulse train and summed.
            for (int i = 0; i < body.Length; i++) banks[i].Set(body[i].F, body[i].Tau, body[i].Amp, _sr);
            // Sample index of the next pulse, kept fractional and compared against i.
            float next = 0f;
            for (int i = 0; i < n; i++)
            {
                // p runs 0..1 through the creak; sin(p·π) is 0 at both ends and 1 in the middle,
                // and it shapes both the pulse rate and the pulse strength.
                float p = i / (float)n;
                float exc = 0f;
                if (i >= next)
                {
                    // The rate reaches rateTo mid-creak and returns to rateFrom, jittered per
                    // pulse; LineRunOut's 70→110 Hz creak peaks near 110 Hz.
                    float rate = Dsp.Lerp(rateFrom, rateTo, Dsp.Sin(p * Dsp.Pi)) * _rng.Vary(0.12f);
                    // The 10 Hz floor caps the gap at a tenth of a second of samples, so a low
                    // rate cannot stall the train.
                    next = i + _sr / Math.Max(10f, rate);
                    // The same sine weight makes pulses near the ends nearly silent.
                    exc = Dsp.Sin(p * Dsp.Pi) * _rng.Range(0.45f, 1f);
                }
                float s = 0f;
                for (int k = 0; k < banks.Length; k++) s += banks[k].Process(exc);
                o[i] = s;
            }
            // Peak 1, so callers set the level through their Mix gain.
            return Dsp.Normalize(o, 1f);
        }

        private float[] BandNoise(int n, float f, float q, int warm = 2048)
        {
            var z = new Biquad();
            z.Bandpass(f, q, _sr);
            // Drops the first warm outputs so the filter's start-up transient never reaches the
            // buffer, where it would sit at a loop's seam.
            for (int i = 0; i < warm; i++) z.Process(_rng.Signed());
            var o = new float[n];
            for (int i = 0; i < n; i++) o[i] = z.Process(_rng.Signed());
            return o;
        }

        /// Smooth 0..1 breath for looped noise: low-passed white noise windowed into its own range.
        private float[] SlowNoise(int n, float rateHz)
        {
            // Two cascaded one-poles at the same corner give a steeper roll-off than one, leaving
            // a curve that drifts at about rateHz.
            var l1 = new OnePole(rateHz, _sr); var l2 = new OnePole(rateHz, _sr);
            // 4096 samples settle both filters before any output is kept.
            for (int i = 0; i < 4096; i++) l2.LP(l1.LP(_rng.Signed()));
            var o = new float[n]; float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n; i++) { o[i] = l2.LP(l1.LP(_rng.Signed())); if (o[i] < lo) lo = o[i]; if (o[i] > hi) hi = o[i]; }
            // The floor avoids a division by zero when the output is constant.
            float span = Math.Max(1e-6f, hi - lo);
            // Min-max rescale: the lowest sample becomes exactly 0 and the highest exactly 1, so
            // callers use it directly as a gain range.
            for (int i = 0; i < n; i++) o[i] = (o[i] - lo) / span;
            return o;
        }

        // ------------------------------------------------- one-shots

        /// Rope whipping out: a fast upward band sweep (the throw) settling into a falling roar with
        /// a flutter on it, plus a low-passed wind layer that follows the roar's swell.
        private float[] Throw()
        {
            float dur = 0.38f;
            int n = N(dur);
            var o = new float[n];
            var body = new Biquad(); var hot = new Biquad(); var wind = new Biquad();
            wind.Lowpass(260f, 0.7f, _sr);
            // The peak band and the flutter rate are re-rolled per variant.
            float swell1 = 1900f * _rng.Vary(0.08f), mod = 13f * _rng.Vary(0.15f);
            for (int i = 0; i < n; i++)
            {
                float p = i / (float)n;
                // The band centre rises from 450 Hz to swell1 over the first 40% of the sound,
                // then falls to 650 Hz over the rest, both on smoothed ramps.
                float f = p < 0.4f ? Dsp.Lerp(450f, swell1, Dsp.Smooth(p / 0.4f))
                                   : Dsp.Lerp(swell1, 650f, Dsp.Smooth((p - 0.4f) / 0.6f));
                // Retunes both band-passes every 16 samples instead of every sample; filter state
                // is kept across retunes.
                if ((i & 15) == 0) { body.Bandpass(f, 1.4f, _sr); hot.Bandpass(f * 2.1f, 2.0f, _sr); }
                // One noise sample feeds all three filters, so the layers stay correlated.
                float nz = _rng.Signed();
                float roar = Dsp.Swell(p, 0.4f, 3f);
                float flutter = 1f + 0.22f * Dsp.Sin(Dsp.Tau * mod * T(i));
                // The wind layer is weighted by roar twice, against once for the band layers.
                o[i] = (body.Process(nz) + 0.25f * hot.Process(nz)) * roar * flutter
                       + 1.6f * wind.Process(nz) * roar * roar;
            }
            return o;
        }

        /// <summary>
        /// size divides the mid band centre and the main bubble pitch and multiplies the mid decay;
        /// Deploy passes 1.1 for a lower, longer splash.
        /// </summary>
        private float[] Splash(float size)
        {
            float dur = 0.6f;
            int n = N(dur);
            var o = new float[n];
            // Slap: a low-passed cushion of air, a mid body and a high crack, each with its own
            // attack/decay shape.
            var spray = new Biquad(); var mid = new Biquad(); var crack = new Biquad();
            spray.Lowpass(2200f * _rng.Vary(0.1f), 0.7f, _sr);
            mid.Bandpass(420f * _rng.Vary(0.1f) / size, 0.9f, _sr);
            crack.Highpass(2600f, 0.7f, _sr);
            for (int i = 0; i < n; i++)
            {
                float t = T(i);
                float nz = _rng.Signed();
                // Shifting the crack envelope's time by 6 ms delays the crack behind the slap.
                float body = spray.Process(nz) * Dsp.AD(t, 0.0015f, 0.045f) * 1.00f
                           + mid.Process(nz) * Dsp.AD(t, 0.003f, 0.110f * size) * 1.60f
                           + crack.Process(nz) * Dsp.AD(t - 0.006f, 0.010f, 0.160f) * 0.22f;
                o[i] = body;
            }
            // Main bubble at 22 ms with a 35 ms decay, gliding up to 1.6 × its start pitch.
            AddBubble(o, 0.022f, 230 * _rng.Vary(0.1f) / size, 0.035f, 0.55f, 0.6f); // main air bubble
            // A boil of smaller bubbles over the first ~300 ms, each a little quieter.
            {
                int boils = 5;
                for (int i = 0; i < boils; i++)
                {
                    // Each of the five bubbles gets its own 52 ms slot between 40 ms and 300 ms
                    // and lands at a random point inside it: bubble 0 falls at 40–92 ms.
                    float t0 = 0.04f + 0.26f * (i + _rng.Value()) / boils;
                    // Level drops 12% per bubble, from 0.32 to about 0.17 for the fifth.
                    AddBubble(o, t0, _rng.Range(600f, 1500f), _rng.Range(0.012f, 0.030f),
                        0.32f * (1f - 0.12f * i), 0.35f);
                }
            }
            // Surface ticks: quiet high pops riding just above the water the whole time, so it reads as
            // a surface rather than a noise burst.
            var tick = new Biquad(); tick.Bandpass(3500f, 1.2f, _sr);
            {
                // The tick filter is shared, so each tick starts from the filter state the
                // previous tick left.
                int ticks = 22;
                for (int i = 0; i < ticks; i++)
                {
                    // Squaring a uniform value bunches ticks early: a tick starts at 30 ms plus
                    // 420 ms × t0², so half of them land before 135 ms.
                    float t0 = _rng.Value(), t0s = t0 * t0; // earlier ticks are stronger
                    int at = N(0.03f + 0.42f * t0s);
                    // Later ticks are also quieter, down to 40% of their drawn level at t0 = 1.
                    float amp = _rng.Range(0.05f, 0.16f) * (1f - t0 * 0.6f);
                    int dur2 = N(0.004f);
                    // Each tick is 4 ms of band-passed noise decaying over about a third of that
                    // span; the at + j < n guard stops it at the buffer end.
                    for (int j = 0; j < dur2 && at + j < n; j++)
                        o[at + j] += amp * tick.Process(_rng.Signed()) * Dsp.Exp(-j / (float)(dur2 / 3 + 1)) * 4f;
                    // About 35% of ticks carry a tiny high bubble starting at the same sample.
                    if (_rng.Value() < 0.35f) AddBubble(o, at / (float)_sr, _rng.Range(1400f, 2600f), 0.006f, amp * 0.8f, 0.3f);
                }
            }
            return o;
        }

        /// A knot passing: a woody four-mode body (230 Hz drum body up to a short 1.6 kHz contact
        /// glint), a band-passed contact buzz in the first milliseconds, and a 3.5 kHz low-pass over all.
        private float[] KnotThump(float pitch, float decay, float seconds)
        {
            // Every mode is scaled by pitch times a per-variant jitter, plus a small detune per
            // mode; decay scales every mode's time constant.
            var modes = Dsp.Detune(new[]
            {
                new Mode(230f, 16f * decay, 1f),  // drum body of the bank
                new Mode(540f, 10f * decay, .9f),
                new Mode(980f, 6f * decay, .7f),
                new Mode(1600f, 3.5f * decay, .45f),  // short contact glint
            }, pitch * _rng.Vary(0.06f), 0.04f, ref _rng);
            // pitch 1 gives a 1 ms contact; HalfMarkTick's 1.3 gives about 0.77 ms.
            float contactMs = 1f / pitch; // small knot in a big block → ms-scale contact burst
            var b = Knock(seconds, contactMs, modes, 0.45f, 3500f);
            int n = b.Length;
            // Contact buzz: bandpassed noise inside the first few ms.
            var thwack = new Biquad(); thwack.Bandpass(2000f * _rng.Vary(0.1f), 1.0f, _sr);
            // The buzz envelope decays over 6 ms × decay, so half-mark ticks (decay 0.6) get a 3.6
            // ms buzz.
            for (int i = 0; i < n; i++) b[i] += 1.2f * thwack.Process(_rng.Signed()) * Dsp.AD(T(i), 0.0006f, 0.006f * decay);
            var lp = new Biquad(); lp.Lowpass(3500f, 0.7f, _sr);
            // This 3.5 kHz low-pass covers the knock and the buzz together.
            for (int i = 0; i < n; i++) b[i] = lp.Process(b[i]);
            return b;
        }

        private float[] StrayMark()
        {
            int n = N(0.16f);
            var o = new float[n];
            // Three placement ticks at falling level (100/65/35%) over ~40 ms, then a knot thump.
            var at = new[] { 0f, 0.021f, 0.038f };
            var lv = new[] { 1f, 0.65f, 0.35f };
            // Both filters are shared by the three ticks and see the same noise sample.
            var hp = new Biquad(); hp.Bandpass(2300f, 0.8f, _sr);
            var lp = new Biquad(); lp.Lowpass(650f, 0.7f, _sr);
            for (int k = 0; k < at.Length; k++)
            {
                // Tick starts are jittered per variant; the plain cast, unlike N, lets the first
                // tick start at sample 0.
                int start = (int)(at[k] * _rng.Vary(0.1f) * _sr);
                int len = N(0.020f);
                for (int i = 0; i < len && start + i < n; i++)
                {
                    float t = T(i), n2 = _rng.Signed();
                    float env = Dsp.AD(t, 0.0004f, 0.005f);
                    o[start + i] += lv[k] * env * (2.4f * hp.Process(n2) + 2.2f * lp.Process(n2));
                }
            }
            // The thump draws from the same stream, so it also differs per variant; it lands at 58
            // ms, 20 ms after the last tick's nominal start, and its 70 ms fit inside the 160 ms
            // buffer.
            var drop = KnotThump(1f, 1f, 0.07f);
            Dsp.Mix(o, drop, N(0.058f), 0.9f);
            return o;
        }

        private float[] GlassTurn()
        {
            int n = N(0.62f);
            var o = new float[n];
            // Grain ticks: 160 tiny high-passed clicks scattered over 20–260 ms, level cresting
            // mid-roll, each about 1.2 ms long.
            var ck = new Biquad(); ck.Highpass(4000f, 0.7f, _sr);
            for (int k = 0; k < 160; k++)
            {
                // u sets both the time and the level of a click: sin(u·π) peaks for clicks near
                // 140 ms, the middle of the 20–260 ms span.
                float u = _rng.Value();
                int at = N(0.02f + 0.24f * u);
                float amp = 0.05f * Dsp.Sin(u * Dsp.Pi) * _rng.Value();
                int m = N(0.0012f);
                for (int i = 0; i < m && at + i < n; i++)
                    o[at + i] += amp * ck.Process(_rng.Signed()) * Dsp.Sin(Dsp.Pi * i / m);
            }
            var modes = new[] { new Mode(880f, 30f, 1f), new Mode(2030f, 14f, 0.55f), new Mode(3600f, 8f, 0.3f), new Mode(5200f, 4f, 0.15f) };
            // A small high strike at 35 ms, before the main strike.
            Dsp.Mix(o, Knock(0.15f, 0.5f, Dsp.Detune(modes, 1f, 0.03f, ref _rng), 0.4f, 6000f), N(0.035f), 0.6f);
            var modes2 = new[] { new Mode(260f, 45f, 1f), new Mode(600f, 25f, 0.8f), new Mode(1060f, 15f, 0.6f), new Mode(1750f, 9f, 0.45f), new Mode(880f, 30f, 0.5f), new Mode(2030f, 14f, 0.35f) };
            // The main strike at 290 ms combines the low modes with the two modes of the first
            // strike.
            Dsp.Mix(o, Knock(0.30f, 0.8f, Dsp.Detune(modes2, 1f, 0.03f, ref _rng), 0.35f, 6000f), N(0.290f), 1.0f);
            // shock echo: a quieter, slightly higher repeat of the strike
            Dsp.Mix(o, Knock(0.2f, 0.6f, Dsp.Detune(modes2, 1.05f, 0.03f, ref _rng), 0.30f, 6000f), N(0.306f), 0.22f);
            // Bead hiss: grain static after the strike, bandpassed high and modulated by a
            // low-passed grain flow.
            var hiss = new Biquad(); hiss.Bandpass(6000f, 0.7f, _sr);
            var flow = new OnePole(90f, _sr);
            // Hiss begins at 300 ms; lift eases from 0 up to 0.10 over 90 ms.
            for (int i = N(0.300f); i < n; i++)
            {
                float lift = Dsp.Smooth((T(i) - 0.300f) / 0.09f) * 0.10f;
                // The absolute value of low-passed noise gives positive bursts that modulate the
                // hiss level.
                float grain = System.Math.Abs(flow.LP(_rng.Signed())) * 6f;
                o[i] += lift * (0.5f + grain) * hiss.Process(_rng.Signed());
            }
            return o;
        }

        private float[] GlassEmpty()
        {
            var modes = new[] { new Mode(260f, 45f, 1f), new Mode(600f, 25f, 0.8f), new Mode(1065f, 16f, 0.6f), new Mode(1660f, 10f, 0.45f), new Mode(2550f, 6f, 0.3f) };
            return Knock(0.22f, 0.5f, Dsp.Detune(modes, 1f, 0.02f, ref _rng), 0.45f, 6000f);
        }

        private float[] Ratchet()
        {
            var modes = Dsp.Detune(new[] { new Mode(2600f, 2.2f, 1f), new Mode(4300f, 1.6f, 0.6f), new Mode(6100f, 1.0f, 0.3f), new Mode(1250f, 3.5f, 0.45f) }, _rng.Vary(0.05f), 0.04f, ref _rng);
            // A 16 ms knock with a 0.12 ms contact; the mode scale is re-rolled for each of the
            // five variants.
            var b = Knock(0.016f, 0.12f, modes, 0.4f, 7000f);
            // slight high-end softness so it doesn't pierce the hum
            var lp = new Biquad(); lp.Lowpass(7500f, 0.7f, _sr);
            for (int i = 0; i < b.Length; i++) b[i] = lp.Process(b[i]);
            return b;
        }

        private float[] PinPop()
        {
            int n = N(0.11f);
            var o = new float[n];
            // Clasp yielding: a brief elastic crack (the retainer taking load), then the clasp opens.
            int cl = N(0.014f);
            var crk = new Biquad(); crk.Bandpass(1700f * _rng.Vary(0.10f), 6.0f, _sr);
            // The crack ramps in over its 14 ms rather than fading out, so it ends at full level
            // where the yield takes over.
            for (int i = 0; i < cl; i++) o[i] += 0.5f * crk.Process(_rng.Signed()) * Dsp.Smooth(i / (float)cl);
            // the yield: a short rising note as the clasp gives up its load
            float yp = 0f, yf = 380f * _rng.Vary(0.08f);
            for (int i = cl; i < n; i++)
            {
                float t = T(i - cl);
                // Frequency glides from yf toward 1.9 × yf with a 12 ms time constant, e.g. from
                // 380 Hz toward about 722 Hz.
                float fr = yf * (1f + 0.9f * (1f - Dsp.Exp(-t / 0.012f)));
                yp += Dsp.Tau * fr / _sr;
                o[i] += Dsp.AD(t, 0.0008f, 0.018f) * Dsp.Sin(yp);
            }
            // Clasp ring: a mid-high metallic strike.
            var modes = new[] { new Mode(760f, 18f, 1f), new Mode(1750f, 9f, 0.6f), new Mode(3100f, 5f, 0.3f) };
            // The ring starts where the crack ends, 14 ms in.
            Dsp.Mix(o, Knock(0.09f, 0.4f, Dsp.Detune(modes, 1f, 0.05f, ref _rng), 0.3f, 6000f), cl, 0.55f);
            return o;
        }

        /// A nine-partial bell, each partial a slightly detuned pair with its own decay so the
        /// beats open up over the tail. Struck twice (the second strike at 82 % level), with a soft
        /// clapper click for the first ms of each strike and a 400 ms fade to silence at the end.
        private float[] Bell()
        {
            float f0 = 860f;
            // The second strike falls at 0.30 s, and the buffer is 2.9 s long.
            float attack = 0.30f, dur = attack + 2.6f;
            int n = N(dur);
            var o = new float[n];
            // Partials: ratio, amplitude, decay τ in seconds.
            var r = new[] {
                new[] { 0.5f, .30f, 2.2f },
                new[] { 1f, 1f, 1.5f }, new[] { 1.183f, .55f, 1.1f }, new[] { 1.506f, .35f, 0.8f },
                new[] { 2f, .42f, .65f }, new[] { 2.51f, .20f, .4f }, new[] { 2.66f, .12f, .35f },
                new[] { 3.01f, .14f, .28f }, new[] { 4.10f, .06f, .15f } };
            int m = r.Length * 2; // ± detune pair per partial
            var re = new double[m]; var im = new double[m]; var cs = new double[m]; var sn = new double[m];
            for (int p = 0; p < m; p++)
            {
                // Even members shift down and odd members up, each by half of its own 0.6–1.8
                // draw, so every pair beats at between 0.6 and 1.8 Hz.
                float mis = _rng.Range(0.6f, 1.8f) * ((p & 1) == 0 ? -0.5f : 0.5f);
                // a is the per-sample decay, so a partial falls to 1/e after its tau: the 860 Hz
                // fundamental after 1.5 s, the 430 Hz hum at ratio 0.5 after 2.2 s.
                double f = f0 * r[p / 2][0] + mis, a = Math.Exp(-1.0 / (r[p / 2][2] * _sr));
                // cs and sn hold a times the cosine and sine of the per-sample angle; multiplying
                // the phasor by them rotates and shrinks it every sample.
                cs[p] = a * Math.Cos(2.0 * Math.PI * f / _sr); sn[p] = a * Math.Sin(2.0 * Math.PI * f / _sr);
            }
            var click = new Biquad(); click.Bandpass(4200f, 1.5f, _sr);
            var onsets = new[] { 0f, attack };
            var lv = new[] { 1f, 0.82f };
            for (int k = 0; k < onsets.Length; k++)
            {
            for (int p = 0; p < m; p++) // per-onset re-scatter: the echo's initial conditions differ only in the rng state
            {
                // Each member starts at half the table amplitude, so a pair peaks at the table
                // value. Resetting the phasors for the second strike overwrites the first strike's
                // state, but the first strike has already been written out to the end of the
                // buffer.
                double ph = _rng.Value() * 2.0 * Math.PI; double amplitude = r[p / 2][1] * 0.5;
                re[p] = amplitude * Math.Cos(ph); im[p] = amplitude * Math.Sin(ph);
            }
            int onset = N(onsets[k]);
            for (int i = onset; i < n; i++)
            {
                float t = T(i - onset);
                double sum = 0;
                for (int p = 0; p < m; p++)
                {
                    // Complex multiply (re + i·im)·(cs + i·sn); the imaginary part is the output
                    // sine.
                    double a2 = re[p] * cs[p] - im[p] * sn[p]; im[p] = re[p] * sn[p] + im[p] * cs[p]; re[p] = a2;
                    sum += im[p];
                }
                float c = t < 0.010f ? click.Process(_rng.Signed()) * Dsp.AD(t, 0.0002f, 0.003f) * 0.6f : 0f;
                o[i] += lv[k] * ((float)sum * Math.Min(1f, t / 0.0008f) + c); // 0.8 ms attack ramp: no step discontinuity
            }
            }
            var lp = new Biquad(); lp.Lowpass(7000f, 0.7f, _sr);
            for (int i = 0; i < n; i++) o[i] = lp.Process(o[i]);
            // Fade the last 0.4 s down to exact silence, so there is no abrupt cut.
            {
                int fade = N(0.4f);
                // i = 0 is the last sample, so the gain is 0 there and rises back toward the start
                // of the fade.
                for (int i = 0; i < fade; i++) o[n - 1 - i] *= Dsp.Smooth(i / (float)fade);
            }
            return o;
        }

        /// Register clock: a very short high metallic tick (11 ms, four modes up to 7.6 kHz).
        /// Odd variants are the "tock", pitched 10 % lower.
        private float[] RegisterTick(bool tock)
        {
            var modes = Dsp.Detune(new[]
            {
                new Mode(3300f, 1.4f, 1f), new Mode(5150f, 0.9f, 0.6f), new Mode(7600f, 0.6f, 0.3f), new Mode(1900f, 2.4f, 0.35f),
            }, (tock ? 0.9f : 1f) * _rng.Vary(0.02f), 0.03f, ref _rng);
            // An 11 ms knock with a 0.08 ms contact and noise low-passed at 8 kHz.
            return Knock(0.011f, 0.08f, modes, 0.3f, 8000f);
        }

        private float[] Deploy()
        {
            float dur = 0.90f;
            int n = N(dur);
            var o = new float[n];
            // Rope uncoiling: bandpassed noise flicker (the rope over itself over and over) while a
            // low barrel wobble rides it. Modest level; the catch thump carries the weight.
            int flick = N(0.42f);
            var dry = new Biquad(); var body = new Biquad(); body.Lowpass(300f, 0.7f, _sr);
            float ph = 0f;
            for (int i = 0; i < flick; i++)
            {
                float t = i / (float)flick;
                // The band centre falls from 1300 to 700 Hz, retuned every 16 samples.
                if ((i & 15) == 0) dry.Bandpass(Dsp.Lerp(1300f, 700f, t), 2f, _sr);
                // The wobble rate slides from 42 to 26 Hz; accumulating the phase keeps it
                // continuous.
                ph += Dsp.Tau * Dsp.Lerp(42f, 26f, t) / _sr;
                // The wobble gain swings between 0.45 and 1.
                float wobble = 1f - 0.55f * (0.5f + 0.5f * Dsp.Sin(ph));
                // Fades in over the first 7% of the flicker (about 29 ms) and out over its last
                // 30%.
                float fade = Dsp.Smooth(t / 0.07f) * (1f - Dsp.Smooth((t - 0.7f) / 0.3f));
                float n2 = _rng.Signed();
                o[i] = fade * (1.1f * wobble * dry.Process(n2) + 1.8f * body.Process(n2));
            }
            // catch thump: a normalized splash
            var thump = Splash(1.1f);
            // Normalising to peak 1 lets the 0.9 mix gain set the thump's level whatever Splash's
            // raw peak is.
            var thumpN = Dsp.Normalize(thump, 1f);
            // Starting at 300 ms, the 0.6 s splash ends exactly at the 0.9 s buffer end.
            Dsp.Mix(o, thumpN, N(0.30f), 0.9f);
            return o;
        }

        /// Line running out: a low knock, a 118 Hz harmonic bark with a noisy roughness, and a
        /// wooden creak on top.
        private float[] LineRunOut()
        {
            int n = N(0.42f);
            // Mooring knock: a low bark of rope under tension.
            var body = Knock(0.42f, 3.0f, new[] { new Mode(110f, 60f, 1f), new Mode(250f, 34f, 0.75f), new Mode(460f, 18f, 0.55f), new Mode(820f, 10f, 0.35f) }, 0.3f, 2000f);
            var o = new float[n];
            // Copies the knock into the buffer at full level.
            Dsp.Mix(o, body, 0, 1f);
            var lp = new Biquad(); lp.Lowpass(1500f, 0.7f, _sr);
            var soft = new OnePole(60f, _sr);
            // The bark pitch varies per variant around 118 Hz.
            float rp = 118f * _rng.Vary(0.05f);
            // The bark starts 3 ms after the knock.
            int k = N(0.003f);
            for (int i = k; i < n; i++)
            {
                float t = T(i - k), val = 0f;
                // Six harmonics at 1/h level, with higher harmonics decaying faster: 90 ms for the
                // fundamental, 45 ms for the fourth.
                for (int h = 1; h <= 6; h++) val += Dsp.Sin(Dsp.Tau * rp * h * t) / h * Dsp.Exp(-t / (0.09f / (float)Math.Sqrt(h)));
                // Multiplying by 1 + 2 × slow noise roughens the bark before the 1.5 kHz low-pass.
                o[i] += 0.5f * lp.Process(val * (1f + 2.0f * soft.LP(_rng.Signed())));
            }
            var creak = Creak(0.27f, 70f, 110f, new[] {
                new Mode(620f, 8f, 1f), new Mode(1430f, 5f, 0.6f), new Mode(2450f, 3f, 0.3f) });
            // The 270 ms creak starts at 50 ms and ends at 320 ms, inside the 420 ms buffer.
            Dsp.Mix(o, creak, N(0.05f), 0.45f);
            return o;
        }

        private float[] Pickup()
        {
            float dur = 0.32f;
            int n = N(dur);
            var o = new float[n];
            // A soft low knock under a stream of five small high taps that spread out and fade.
            var body = Knock(0.32f, 1f, Dsp.Detune(new[] { new Mode(220f, 40f, 1f), new Mode(500f, 24f, 0.8f), new Mode(880f, 14f, 0.55f), new Mode(1450f, 8f, 0.4f) }, 1f, 0.04f, ref _rng), 0.3f, 6000f);
            Dsp.Mix(o, body, 0, 1f);
            // until is the next tap's start in seconds; gap is the tap's mix gain, not a time.
            float until = 0.03f, gap = 0.42f;
            for (int k = 0; k < 5; k++)
            {
                float f = _rng.Range(1400f, 2600f);
                var u = Knock(0.03f, 0.3f, new[] { new Mode(f, 6f, 1f), new Mode(f * 2.3f, 3f, 0.4f), new Mode(f * .55f, 8f, 0.5f) }, 0.4f, 6000f);
                Dsp.Mix(o, u, N(until), gap);
                // Spacing grows 25% per tap: 25–45 ms after the first tap, up to 50–90 ms after
                // the fifth, where it is no longer used.
                until += _rng.Range(0.025f, 0.045f) * (1f + 0.25f * k);
                // Tap gains run 0.42, about 0.30, 0.22, 0.16 and 0.11.
                gap *= 0.72f;
            }
            return o;
        }

        private float[] Tap()
        {
            var modes = Dsp.Detune(new[] { new Mode(420f, 11f, 1f), new Mode(970f, 6f, 0.6f), new Mode(1720f, 3.5f, 0.35f) }, _rng.Vary(0.04f), 0.03f, ref _rng);
            // A 45 ms knock with a long 1.8 ms contact and noise low-passed at 3 kHz, then
            // low-passed again at 4 kHz.
            var b = Knock(0.045f, 1.8f, modes, 0.15f, 3000f);
            var lp = new Biquad(); lp.Lowpass(4000f, 0.7f, _sr);
            for (int i = 0; i < b.Length; i++) b[i] = lp.Process(b[i]);
            return b;
        }

        // ------------------------------------------------- seamless loops

        /// Haul: heavy rope working on a capstan — band-passed noise carrying the rope's rough
        /// character with a slow sway, a low grumble, short high fibre puffs, and four tension
        /// creaks spread over the loop. 1.6 s with its own seam, crossfaded.
        private float[] HaulLoop()
        {
            // Renders 1.6 s plus the 0.18 s tail, giving FoldLoop material past the cycle end for
            // the seam.
            int n = N(1.6f), fade = N(LoopCrossfade), total = n + fade;
            var rope = BandNoise(total, 1100f, 0.9f);        // bulk: low rope doing work
            var surface = BandNoise(total, 2600f, 1.2f);     // grain: fibre hiss, faintly there
            // Gain curve in 0..1 drifting at about 6 Hz; below it becomes a sway between 0.35 and
            // 1.
            var yaw = SlowNoise(total, 6f);
            var lpNoise = new Biquad(); lpNoise.Lowpass(180f, 0.7f, _sr);
            var raw = new float[total];
            for (int i = 0; i < total; i++)
                raw[i] = (0.55f * rope[i] + 0.30f * surface[i])
                         * (0.35f + 0.65f * yaw[i])              // taper sway
                         + 0.8f * lpNoise.Process(_rng.Signed()); // low grumble
            // FoldLoop returns n samples; after this, every event is mixed with MixWrapped so
            // nothing breaks the seam.
            var o = Dsp.FoldLoop(raw, n);
            // Exactly four cycles per n samples, so this 0.85–1.15 gain is continuous across the
            // wrap.
            for (int i = 0; i < n; i++) o[i] *= 1f - 0.15f * Dsp.Sin(Dsp.Tau * 4 * i / n); // breath, 4/phase
            // Fibre puffs: short high-passed noise bursts scattered over the loop.
            {
                var inhale = new Biquad(); inhale.Highpass(2000f, 0.7f, _sr);
                int puffs = 64, pl = N(0.002f);
                // One puff buffer is overwritten for each burst, and the high-pass state carries
                // from puff to puff.
                var puff = new float[pl];
                for (int i = 0; i < puffs; i++)
                {
                    for (int j = 0; j < pl; j++) puff[j] = inhale.Process(_rng.Signed())
                        * (1f - j / (float)pl);
                    // Each 2 ms puff lands at a random point with a random gain up to 0.35,
                    // wrapping past the end.
                    Dsp.MixWrapped(o, puff, (int)(_rng.Value() * n), _rng.Range(0f, 0.35f));
                }
            }
            // tension creaks, one per quarter of the loop
            var creakBody = new[] {
                new Mode(540f, 9f, 1f), new Mode(1260f, 6f, 0.6f), new Mode(2300f, 3f, 0.3f) };
            for (int c = 0; c < 4; c++)
            {
                // Each creak is 90–160 ms long, its rate rising from 50–65 Hz toward 70–90 Hz and
                // back.
                var cr = Creak(_rng.Range(0.09f, 0.16f), _rng.Range(50f, 65f), _rng.Range(70f, 90f),
                    Dsp.Detune(creakBody, 1f, 0.05f, ref _rng));
                // Each creak starts at its quarter of the loop plus up to 40 ms; the last can wrap
                // into the start.
                Dsp.MixWrapped(o, cr, n * c / 4 + N(_rng.Range(0f, 0.04f)), 0.5f * _rng.Range(0.6f, 1f));
            }
            Dsp.DcBlockLoop(o, _sr, 30f);
            return o;
        }

        /// Skim rig: a low-passed laminar sigh breathing slowly, a thin high-band layer on a faster
        /// breath, scattered bubbles and three soft low glints. 1.5 s with its own seam, crossfaded.
        private float[] SkimLoop()
        {
            int n = N(1.5f), fade = N(LoopCrossfade), total = n + fade;
            var sigh = new Biquad(); sigh.Lowpass(900f, 0.7f, _sr);     // laminar sigh
            var thin = new Biquad(); var sallow = new Biquad();
            thin.Highpass(2500f, 0.7f, _sr); sallow.Lowpass(7000f, 0.7f, _sr);
            // Two independent breaths, at about 4 Hz and 9 Hz.
            var air = SlowNoise(total, 4f); var inhale = SlowNoise(total, 9f);
            // Warms all three filters so their start-up transient stays out of raw.
            for (int k = 0; k < 2048; k++) { sigh.Process(_rng.Signed()); sallow.Process(thin.Process(_rng.Signed())); }
            var raw = new float[total];
            for (int i = 0; i < total; i++)
            {
                // The sigh's gain follows air between 0.4 and 1.
                float a = sigh.Process(_rng.Signed()) * (0.4f + 0.6f * air[i]);
                float s = sallow.Process(thin.Process(_rng.Signed())) * inhale[i];
                raw[i] = 1.2f * a + 0.3f * s;
            }
            var o = Dsp.FoldLoop(raw, n);
            // 18 bubbles anywhere in the 1.5 s cycle; wrap: true folds any tail past the end onto
            // the start.
            for (int k = 0; k < 18; k++)
                AddBubble(o, _rng.Range(0f, 1.5f), _rng.Range(350f, 1100f), _rng.Range(0.008f, 0.025f),
                    _rng.Range(0.05f, 0.18f), 0.4f, wrap: true);
            var lp = new Biquad(); lp.Lowpass(1200f, 0.7f, _sr);
            var glint = new float[N(0.08f)];
            for (int g = 0; g < 3; g++)
            {
                // The glint buffer is reused and the low-pass is shared, so each glint starts from
                // the previous glint's filter state.
                for (int j = 0; j < glint.Length; j++) glint[j] = lp.Process(_rng.Signed()) * Dsp.AD(T(j), 0.001f, 0.02f);
                // Glint g starts at 0.5·g s plus 50–350 ms, one in each third of the loop.
                Dsp.MixWrapped(o, glint, N(0.5f * g + _rng.Range(0.05f, 0.35f)), 0.5f);
            }
            Dsp.DcBlockLoop(o, _sr, 30f);
            return o;
        }

        private float[] RotorLoop()
        {
            int n = N(1.5f), fade = N(LoopCrossfade), total = n + fade;
            // Return splash: a bubbling surface tide plus a bow-wave slap, low-passed — satisfying,
            // not wide (mono-compat).
            var w1 = BandNoise(total, 320f, 1.2f);   // low — bubbling (reads mono fine)
            var w2 = BandNoise(total, 900f, 0.8f);   // mid — murmuring
            // Each noise band is folded on its own before modulation, so both are seamless before
            // they are mixed.
            var c1 = Dsp.FoldLoop(w1, n);
            var c2 = Dsp.FoldLoop(w2, n);
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                // 18 and 6 cycles per loop: whole-number counts keep both modulators continuous
                // across the wrap.
                float wU = 0.5f + 0.5f * Dsp.Sin(Dsp.Tau * 18 * i / n);   // 18 waves/loop
                float wV = 0.5f + 0.5f * Dsp.Sin(Dsp.Tau * 6 * i / n + 1f); // slower murmuring undulation
                // Squaring wU sharpens each wave crest.
                o[i] = c1[i] * (0.4f + 0.6f * wU * wU) + 0.45f * c2[i] * (0.5f + 0.5f * wV);
            }
            // bow-wave slap (mid) under the bubbles
            {
                var bow = new[] { new Mode(1150f, 4f, 1f), new Mode(2600f, 2f, 0.4f) };
                for (int k = 0; k < 6; k++)
                {
                    var bw = Knock(0.020f, 0.3f, Dsp.Detune(bow, 1f, 0.02f, ref _rng), 0.2f, 2000f);
                    // Six slaps at n·k/6, one every quarter second of the 1.5 s loop.
                    Dsp.MixWrapped(o, bw, n * k / 6, 0.3f * _rng.Range(0.8f, 1f));
                }
            }
            // low-pass the whole loop, warmed up on one pass so the seam carries no filter start-up
            var th = new Biquad(); th.Lowpass(1800f, 0.7f, _sr);
            // This pass's output is discarded; it leaves the filter in the state of the loop's
            // end, so the real pass starts as if continuing from the previous cycle.
            for (int i = 0; i < n; i++) th.Process(o[i]);
            for (int i = 0; i < n; i++) o[i] = th.Process(o[i]);
            Dsp.DcBlockLoop(o, _sr, 30f);
            return o;
        }
    }
}
