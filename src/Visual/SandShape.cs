/*
 * Shape of the sandglass bulbs and of the sand inside them. Heights are measured from the waist
 * out to the end plate (0 to Depth); the glass is the same above and below the waist. Props lathes
 * the glass from OuterR/InnerR and the sand from FillProfile; SandglassVisual refills the sand.
 */
using UnityEngine;

namespace KnotLog.Visual
{
    internal static class SandShape
    {
        /// <summary>Depth of one bulb from the waist to the plate.</summary>
        public const float Depth = 0.1244f;
        private const float WaistR = 0.0045f, BulbR = 0.0405f, Wall = 0.0014f;

        /// <summary>Outer glass radius at distance y from the waist.</summary>
        public static float OuterR(float y)
        {
            float u = Mathf.Clamp01(Mathf.Abs(y) / 0.126f);
            return WaistR + BulbR * Mathf.Pow(Mathf.Sin(u * Mathf.PI * 0.6f), 0.6f);
        }

        /// <summary>Inner glass radius at distance y from the waist.</summary>
        public static float InnerR(float y) => Mathf.Max(0.0012f, OuterR(y) - Wall);

        /// <summary>
        /// Writes a closed (radius, height) lathe profile, in the lower bulb below the waist, of the
        /// sand lying between the fractions bottom..top of the bulb's depth, 0 being the plate and 1
        /// the waist. Returns false when that band holds no sand.
        /// </summary>
        public static bool FillProfile(Vector2[] profile, float top, float bottom)
        {
            top = Mathf.Clamp01(top);
            bottom = Mathf.Clamp01(bottom);
            if (top - bottom < 0.002f || profile.Length < 4) return false;
            float yb = -Depth * (1f - bottom), yt = -Depth * (1f - top);
            int wall = profile.Length - 2;
            profile[0] = new Vector2(0f, yb);
            for (int i = 0; i < wall; i++)
            {
                float y = Mathf.Lerp(yb, yt, i / (float)(wall - 1));
                profile[i + 1] = new Vector2(InnerR(-y), y);
            }
            profile[profile.Length - 1] = new Vector2(0f, yt);
            return true;
        }
    }
}
