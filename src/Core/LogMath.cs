/*
 * Converts between knots, metres per second and km/h, and turns line paid out during a sand glass
 * into a speed. KnotSpacing underlies the line arithmetic: on a line knotted for an N-second glass
 * the marks are N × 0.5144 m apart. SpeedKnots, KnotsPassed and FractionToNextKnot all measure
 * line in those spacings. Two rotor functions relate a patent log's turning rate and counter
 * through one shared pitch-and-slip rule.
 */
using System;

namespace KnotLog.Core
{
    public static class LogMath
    {
        public const double MetersPerNauticalMile = 1852.0;
        public const double SecondsPerHour = 3600.0;

        /// <summary>Metres per second in one knot.</summary>
        public const double MetersPerSecondPerKnot = MetersPerNauticalMile / SecondsPerHour;

        /// <summary>meters between knots for a sand glass of the given period.</summary>
        public static double KnotSpacing(double glassSeconds) => glassSeconds * MetersPerSecondPerKnot;

        public static double KnotsToMetersPerSecond(double knots) => knots * MetersPerSecondPerKnot;
        public static double MetersPerSecondToKnots(double mps) => mps / MetersPerSecondPerKnot;
        public static double KnotsToKmh(double knots) => knots * MetersPerNauticalMile / 1000.0;

        /// <summary>
        /// Speed in knots from the line length paid out during a glass, timed on a line with the
        /// given mark spacing.
        /// </summary>
        public static double SpeedKnots(double paidOutMeters, double glassSeconds, double lineMarkedForSeconds)
        {
            // A non-positive period would divide by zero below, so it yields 0 instead.
            if (glassSeconds <= 0.0 || lineMarkedForSeconds <= 0.0) return 0.0;
            // Counts knots as the line in hand would show them, then rescales by the ratio of
            // periods: 72 m on a 28 s line is 72 / 14.4 = 5 knots, and timed with a 14 s glass
            // that becomes 5 × 28 / 14 = 10.
            double knotsOnGivenLine = paidOutMeters / KnotSpacing(lineMarkedForSeconds);
            return knotsOnGivenLine * (lineMarkedForSeconds / glassSeconds);
        }

        /// <summary>
        /// Knot marks passed by a given length paid out past the stray, on a line with the
        /// given mark spacing.
        /// </summary>
        public static int KnotsPassed(double paidOutPastStray, double spacing)
        {
            if (spacing <= 0.0 || paidOutPastStray <= 0.0) return 0;
            // The 1e-9 stops a length meant to land exactly on a mark from flooring one short
            // through rounding error.
            return (int)Math.Floor(paidOutPastStray / spacing + 1e-9);
        }

        public static double FractionToNextKnot(double paidOutPastStray, double spacing)
        {
            if (spacing <= 0.0 || paidOutPastStray <= 0.0) return 0.0;
            double counted = paidOutPastStray / spacing;
            // Uses the same tolerance as KnotsPassed so both agree on the whole part; 21.6 m at
            // 14.4 m spacing counts 1.5 and returns 0.5.
            return counted - Math.Floor(counted + 1e-9);
        }

        /// <summary>
        /// Rounds to quarters by scaling by four: 6.4 becomes 25.6, rounds to 26, giving 6.5.
        /// </summary>
        public static double RoundToQuarter(double knots) =>
            Math.Round(knots * 4.0, MidpointRounding.AwayFromZero) / 4.0;

        /// <summary>
        /// A count of knots rounded to the nearest quarter: a whole number, a fraction ("½"),
        /// or both ("6 ½").
        /// </summary>
        public static string FormatQuarterKnots(double knots)
        {
            // Negative input counts as zero; 0.3 rounds to 0.25 and prints "¼", 6.4 prints "6 ½",
            // anything under an eighth prints "0".
            double q = RoundToQuarter(Math.Max(0d, knots));
            int whole = (int)Math.Floor(q);
            int quarters = (int)Math.Round((q - whole) * 4.0);
            string frac = quarters switch { 1 => "¼", 2 => "½", 3 => "¾", _ => "" };
            if (whole == 0 && frac.Length > 0) return frac;
            if (frac.Length == 0) return whole.ToString();
            return whole + " " + frac;
        }

        /// <summary>
        /// Revolutions per second of a patent log's rotor towed through the water. Below the start
        /// speed the rotor does not turn. One revolution advances `pitchMeters / (1 - slip)`.
        /// </summary>
        public static double RotorRevolutionsPerSecond(double speedThroughWaterMps,
            double pitchMeters, double startSpeedMps, double slip)
        {
            if (pitchMeters <= 0.0) return 0.0;
            // The sign is dropped, so the rotor turns the same either way; 3 m/s with 0.6 m pitch
            // and 0.1 slip gives 3 × 0.9 / 0.6 = 4.5 rev/s.
            double v = Math.Abs(speedThroughWaterMps);
            if (v < startSpeedMps) return 0.0;
            return v * (1.0 - slip) / pitchMeters;
        }

        /// <summary>
        /// What the revolution counter displays when the rotor has turned this many times.
        /// Inverse of the same relation.
        /// </summary>
        public static double RegisterMeters(double revolutions, double pitchMeters, double slip) =>
            slip >= 1.0 ? 0.0 : revolutions * pitchMeters / (1.0 - slip);
    }
}
