/*
 * Time-based motion for HUD items. Anim holds easing curves that clamp their input to 0..1, plus a
 * damping step. Spring moves a position and velocity toward a target in bounded substeps. HudItem
 * controls each panel's visibility: StepFade moves V toward Show at separate fade-in and fade-out
 * rates, toggles the root's active state, and turns V into group alpha and body scale. CreateRoot
 * must run before FinishBuild, SetHeight or StepFade, since all three use the objects it creates.
 */
using UnityEngine;

namespace KnotLog.UI
{
    /// <summary>Motion helpers: frame-rate independent damping and easing curves.</summary>
    internal static class Anim
    {
        public static float Damp(float cur, float target, float speed, float dt)
        {
            // Closes the same fraction of the gap per unit of time at any frame rate: with speed 5
            // and dt 0.1, 1 − e^−0.5 ≈ 0.39 of the remaining gap is closed.
            return Mathf.Lerp(cur, target, 1f - Mathf.Exp(-speed * dt));
        }

        public static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: 0.5 maps to 0.5, and 0.25 maps to 0.0625·2.5 = 0.156.
            return t * t * (3f - 2f * t);
        }

        public static float OutCubic(float t)
        {
            t = 1f - Mathf.Clamp01(t);
            // Starts fast and finishes slowly: 0.5 gives 1 − 0.5³ = 0.875.
            return 1f - t * t * t;
        }

        /// <summary>Accelerate-then-brake flight curve for a travelling figure (t 0..1).</summary>
        public static float InOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            // Two mirrored cubic halves meet at 0.5: 0.25 gives 4·0.015625 = 0.0625, and 0.75
            // gives 1 − 0.5³·0.5 = 0.9375.
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) * 0.5f;
        }

        public static float OutBack(float t, float s = 1.70158f)
        {
            t = Mathf.Clamp01(t) - 1f;
            // Overshoots above 1 before settling at 1: with the default s, t = 0.5 gives 1 +
            // 0.25·(−1.351 + 1.702) ≈ 1.088.
            return 1f + t * t * ((s + 1f) * t + s);
        }

        /// <summary>Quadratic decay from 1 at age 0 to 0 at dur.</summary>
        public static float Decay(float age, float dur)
        {
            // A zero or negative duration returns 0 before dividing; half the duration gives 0.25.
            if (age >= dur || dur <= 0f) return 0f;
            float u = 1f - age / dur;
            return u * u;
        }
    }

    /// <summary>Critically/under damped spring integrated in bounded substeps (frame-rate safe; the
    /// substep cap keeps a long frame from overshooting into a violent jump).</summary>
    internal struct Spring
    {
        /// <summary>
        /// Because Spring is a struct, calling Step on a copy leaves the stored spring unchanged.
        /// </summary>
        public float X, V;

        public void Step(float target, float omega, float zeta, float dt)
        {
            if (dt <= 0f) return;
            // Each substep is at most 1/120 s and there are at most 16, so frames longer than
            // about 0.133 s use larger steps; dt 0.04 gives 5 steps of 0.008 s.
            int n = Mathf.Clamp(Mathf.CeilToInt(dt / (1f / 120f)), 1, 16);
            float h = dt / n;
            for (int i = 0; i < n; i++)
            {
                // Damped spring acceleration: zeta 1 settles without overshoot and values below 1
                // oscillate. Velocity is updated before position.
                float a = -2f * zeta * omega * V - omega * omega * (X - target);
                V += a * h;
                X += V * h;
            }
        }
    }

    /// <summary>Shared show/hide fade and transform plumbing for HUD items.</summary>
    internal abstract class HudItem
    {
        public RectTransform Rt;
        protected RectTransform Body;
        protected CanvasGroup Group;
        public bool Show;
        /// <summary>
        /// Visibility progress from 0 to 1, driven by StepFade; Ease gives its smoothed value.
        /// </summary>
        public float V;
        public float Height;
        public float Width;
        /// <summary>
        /// Rates are in units of V per second, so a full fade-in takes 0.2 s and a full fade-out
        /// about 0.36 s.
        /// </summary>
        protected float FadeInRate = 5f;
        protected float FadeOutRate = 2.8f;
        /// <summary>
        /// −1 lies outside V's range, so the first StepFade always writes alpha and scale.
        /// </summary>
        private float _lastV = -1f;

        public float Ease { get { return Anim.Smooth(V); } }

        protected void CreateRoot(Transform parent, string name, float w, float h)
        {
            Rt = Ui.Rect(name, parent);
            Rt.anchorMin = Rt.anchorMax = new Vector2(1f, 0f);
            Rt.pivot = new Vector2(1f, 0f); // anchored at the bottom-right
            Rt.sizeDelta = new Vector2(w, h);
            Width = w;
            Height = h;
            Group = Ui.Group(Rt.gameObject);
            // Alpha starts at 0, so the root is invisible until StepFade raises it.
            Group.alpha = 0;
            Body = Ui.Stretch(Ui.Rect("Body", Rt), 0, 0, 0, 0);
        }

        protected void FinishBuild()
        {
            V = 0f; // always start hidden
            _lastV = -1f;
            // The root stays inactive until Show is set and StepFade switches it on.
            Rt.gameObject.SetActive(false);
        }

        protected void SetHeight(float h)
        {
            Height = h;
            // The stored width is kept; only the height changes.
            Rt.sizeDelta = new Vector2(Width, h);
        }

        /// <summary>Fade advance and active toggle; returns whether the item should render this frame.</summary>
        public bool StepFade(float dt)
        {
            float target = Show ? 1f : 0f;
            // MoveTowards never passes the target, so V lands exactly on 0 or 1 and the equality
            // checks settle.
            if (V != target) V = Mathf.MoveTowards(V, target, (Show ? FadeInRate : FadeOutRate) * dt);

            // The item stays active while it is shown or still fading out.
            bool on = V > 0f || Show;
            if (Rt.gameObject.activeSelf != on) Rt.gameObject.SetActive(on);

            // Smoothed opacity + 94->100% scale; skipped once settled so we do not dirty the canvas for nothing.
            if (V != _lastV)
            {
                _lastV = V;
                Group.alpha = Anim.Smooth(V);
                // Scale grows from 0.94 to 1; at V = 0.5, OutCubic gives 0.875, so s = 0.9925.
                float s = 0.94f + 0.06f * Anim.OutCubic(V);
                Body.localScale = new Vector3(s, s, 1f);
            }
            return on;
        }
    }
}
