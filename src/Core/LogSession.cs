/*
 * Runs one chip-log throw as a phase machine driven by the caller: Begin, then ChipLanded, then
 * Tick every frame with the current hand-to-chip distance, with CountKnot, StartHaul, Abort or
 * ForceFinish on player input. Ticks turn growing line into marks past the stray, raising an event
 * for each mark and half mark, and end the timing with a LogResult built from the line out when
 * the glass empties. FillView copies the state into a reused ChipLogView for drawing.
 * PatentLogView holds the display values of the other instrument.
 */
using System;

namespace KnotLog.Core
{
    /// <summary>
    /// The session keeps this object by reference and reads its fields on every call, so changing
    /// them during a throw affects later ticks.
    /// </summary>
    public sealed class LogSessionSettings
    {
        public CountingMode Mode;
        public double StrayLength = 10;            // m
        public double GlassSeconds = 28;           // the 28-second glass
        public double LineMarkedForSeconds = 28;   // mark spacing of the line in hand
        /// <summary>
        /// Upper bound on PaidOut; reaching it while timing ends the reading as LineRanOut.
        /// </summary>
        public double LineLength = 250;
        public double StrayTimeout = 25;           // s
        public double HaulSpeed = 12;              // m/s for the haul animation
        public double HaulDoneRemaining = 1.2;     // m left on the reel when it counts as home

        /// <summary>
        /// 28 s gives 28 × 1852 / 3600 ≈ 14.4 m between marks.
        /// </summary>
        public double KnotSpacing => LogMath.KnotSpacing(LineMarkedForSeconds);
    }

    /// <summary>
    /// The state machine for one throw. Knows nothing of Unity: everything is metres and counts,
    /// so it is testable in isolation.
    ///
    /// Phases:
    ///   Idle       -> Throwing : Begin
    ///   Throwing   -> Stray    : the chip lands
    ///   Stray      -> Timing   : stray fully paid out, glass turned this instant
    ///   Stray      -> Stopped  : the stray is not paid out in time (no way on)
    ///   Timing     -> Stopped  : the glass runs out, or the line is all out
    ///   Stopped    -> Hauling  : the player reels in; nothing more is counted
    ///   Hauling    -> Done     : the reel comes home
    /// </summary>
    public sealed class LogSession
    {
        public LogSessionSettings Settings { get; }
        public LogPhase Phase { get; private set; } = LogPhase.Idle;

        /// <summary>
        /// Events are raised synchronously inside the call that changes state; StrayPassed fires
        /// when the glass is turned.
        /// </summary>
        public event Action StrayPassed;
        /// <summary>
        /// Raised once per mark, in order, even when one tick passes several.
        /// </summary>
        public event Action<int> KnotPassed;            // number counted so far
        /// <summary>
        /// Raised at each point half a spacing beyond a mark count, i.e. at 0.5, 1.5, 2.5 spacings
        /// past the stray.
        /// </summary>
        public event Action HalfMarkPassed;
        public event Action<LogResult> Stopped;
        public event Action HaulStarted;
        public event Action Finished;

        // ------------------------------------------------------------ state

        public double PaidOut { get; private set; }

        /// <summary>Seconds run on the glass since it was turned.</summary>
        public double GlassElapsed { get; private set; }
        /// <summary>
        /// Time spent in the Stray phase, compared with StrayTimeout.
        /// </summary>
        public double StrayElapsed { get; private set; }

        /// <summary>Knots past the stray, tallied as marks are passed.</summary>
        public int KnotsPassed { get; private set; }
        /// <summary>
        /// Counts reached by EmitMarks; never decrease within a throw.
        /// </summary>
        public int HalfMarksPassed { get; private set; }
        /// <summary>
        /// Only CountKnot raises this, and only in manual mode while timing.
        /// </summary>
        public int ManualCount { get; private set; }
        public double HaulRemaining { get; private set; }
        public double HaulElapsed { get; private set; }

        /// <summary>
        /// Null from Begin until a reading is taken or the throw is aborted.
        /// </summary>
        public LogResult Result { get; private set; }

        /// <summary>
        /// Fraction of the glass run. Shown while timing, and after a reading was taken;
        /// zero otherwise.
        /// </summary>
        public double GlassProgress =>
            Phase == LogPhase.Timing ? Clamp01(GlassElapsed / Settings.GlassSeconds)
            : (Phase == LogPhase.Stopped || Phase == LogPhase.Hauling || Phase == LogPhase.Done)
              && Result != null && Result.Kind != LogResultKind.NoWay
              && Result.Kind != LogResultKind.Aborted
                ? Clamp01(GlassElapsed / Settings.GlassSeconds) : 0.0;

        /// <summary>
        /// Measured from TurnPaid, so line out before the glass was turned never counts: with
        /// TurnPaid 10 and 40 m out, 30 m is past the stray, two marks at 14.4 m spacing.
        /// </summary>
        public double PastStray => Math.Max(0.0, PaidOut - TurnPaid);

        public double FractionToNext =>
            LogMath.FractionToNextKnot(PastStray, Settings.KnotSpacing);
        /// <summary>Line paid out at the moment the glass was turned.</summary>
        public double TurnPaid { get; private set; }
        /// <summary>
        /// True from Begin until Done, including Stopped and Hauling.
        /// </summary>
        public bool IsActive => Phase != LogPhase.Idle && Phase != LogPhase.Done;

        public LogSession(LogSessionSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Throws while a throw is running; from Idle or Done it clears every counter so a new
        /// throw starts clean.
        /// </summary>
        public void Begin()
        {
            if (IsActive) throw new InvalidOperationException("session already running");
            Phase = LogPhase.Throwing;
            PaidOut = 0; GlassElapsed = 0; StrayElapsed = 0;
            KnotsPassed = 0; HalfMarksPassed = 0; ManualCount = 0;
            HaulRemaining = 0; HaulElapsed = 0;
            Result = null;
            TurnPaid = Settings.StrayLength;
        }

        /// <summary>Called when the chip touches the water. This is the moment the stray has to be holding.</summary>
        public void ChipLanded(double distanceHandToChip)
        {
            // Calls outside Throwing are ignored, so a second landing report changes nothing.
            if (Phase != LogPhase.Throwing) return;
            Phase = LogPhase.Stray;
            // The landing distance becomes the first line out, clamped to the line's length.
            PaidOut = Clamp(distanceHandToChip, 0, Settings.LineLength);

            // A boat faster than the chip can pay the whole stray out in one breath.
            if (PaidOut >= Settings.StrayLength)
            {
                // The glass is turned at the landing distance, so line that went out with the
                // throw is not counted as knots.
                TurnPaid = PaidOut;
                TurnGlass(0);
            }
        }

        public void Tick(double dt, double distanceHandToChip)
        {
            // Non-positive steps are ignored; Throwing, Stopped, Idle and Done ignore ticks, so
            // only the three listed phases move.
            if (dt <= 0) return;
            switch (Phase)
            {
                case LogPhase.Stray: TickStray(dt, distanceHandToChip); break;
                case LogPhase.Timing: TickTiming(dt, distanceHandToChip); break;
                case LogPhase.Hauling: TickHaul(dt); break;
            }
        }

        /// <summary>One knot, counted by hand. Manual mode only.</summary>
        public bool CountKnot()
        {
            // Returns false outside manual timing so the caller can tell whether the press
            // counted.
            if (Phase != LogPhase.Timing || Settings.Mode != CountingMode.Manual) return false;
            ManualCount++;
            return true;
        }

        public void StartHaul()
        {
            // Hauling starts only from Stopped, and reels in exactly what is out.
            if (Phase != LogPhase.Stopped) return;
            Phase = LogPhase.Hauling;
            HaulRemaining = PaidOut;
            HaulElapsed = 0;
            HaulStarted?.Invoke();
        }

        /// <summary>
        /// Abandons the throw and hauls the line in. Without a reading yet the result is Aborted;
        /// a reading already taken is kept.
        /// </summary>
        public void Abort()
        {
            // Does nothing when idle, done or already hauling.
            if (!IsActive || Phase == LogPhase.Hauling) return;
            if (Result == null)
            {
                // Without a reading the throw ends as Aborted and raises Stopped, like a normal
                // stop.
                Result = new LogResult { Kind = LogResultKind.Aborted, Mode = Settings.Mode, GlassSeconds = Settings.GlassSeconds };
                Phase = LogPhase.Stopped;
                Stopped?.Invoke(Result);
            }
            if (Phase == LogPhase.Throwing) Phase = LogPhase.Stopped;
            // Phase is Stopped by now, so hauling always begins here.
            StartHaul();
        }

        /// <summary>Ends the session at once, without hauling; nothing more is counted.</summary>
        public void ForceFinish()
        {
            // Goes straight to Done from any active phase, Hauling included; Stopped is not raised
            // for the Aborted result made here, only Finished.
            if (Phase == LogPhase.Idle || Phase == LogPhase.Done) return;
            if (Result == null)
                Result = new LogResult { Kind = LogResultKind.Aborted, Mode = Settings.Mode, GlassSeconds = Settings.GlassSeconds };
            Phase = LogPhase.Done;
            HaulRemaining = 0;
            Finished?.Invoke();
        }

        // ------------------------------------------------------------ phases

        private void TickStray(double dt, double dist)
        {
            double before = PaidOut;
            // Taking the maximum keeps the line from coming back in while the stray pays out.
            double paid = Math.Max(before, Clamp(dist, 0, Settings.LineLength));

            StrayElapsed += dt;

            if (paid >= Settings.StrayLength)
            {
                // Work out when the last stray metre was paid out this tick, so the
                // glass starts then.
                double moved = paid - before;
                double needed = Settings.StrayLength - before;
                // Fraction of this tick at which the stray was used up: before 8, paid 12, stray
                // 10 gives 2 / 4 = 0.5.
                double frac = moved > 0 ? needed / moved : 1.0;
                frac = Clamp01(frac);

                // With dt 0.1 and frac 0.5, the last 0.05 s of the tick is spent timing.
                double spare = dt * (1.0 - frac);
                PaidOut = Settings.StrayLength;
                TurnPaid = Settings.StrayLength;
                TurnGlass(0);
                // Feeds the rest of the tick and the full distance to timing, so line paid past
                // the stray in the same tick is counted.
                if (spare > 0) TickTiming(spare, paid);
                return;
            }

            PaidOut = paid;

            // StrayElapsed runs from the landing; running out before the stray is paid gives
            // NoWay, which keeps GlassProgress at zero.
            if (StrayElapsed >= Settings.StrayTimeout)
                Finish(new LogResult { Kind = LogResultKind.NoWay, Mode = Settings.Mode, GlassSeconds = Settings.GlassSeconds });
        }

        private void TurnGlass(double elapsed)
        {
            Phase = LogPhase.Timing;
            GlassElapsed = elapsed;
            StrayPassed?.Invoke();
        }

        /// <summary>
        /// The line is clamped only by lineRanOut below; PaidOut still never decreases.
        /// </summary>
        private void TickTiming(double dt, double dist)
        {
            double before = PaidOut;
            double paid = Math.Max(before, dist);
            bool lineRanOut = paid >= Settings.LineLength;
            if (lineRanOut) paid = Settings.LineLength;

            double elapsed = GlassElapsed + dt;
            double backAtHand = paid;

            bool glassOut = elapsed >= Settings.GlassSeconds;
            if (glassOut)
            {
                // The glass ran out part way through the tick. Take back what the
                // line ran out at this tick's rate after that instant.
                double overshoot = Settings.GlassSeconds - GlassElapsed;
                double rate = (paid - before) / dt;
                backAtHand = Math.Min(paid, before + rate * overshoot);
                elapsed = Settings.GlassSeconds;

                // If the line was not yet out when the glass ran out, the glass ends the reading.
                if (backAtHand < Settings.LineLength) lineRanOut = false;
            }
            else if (lineRanOut)
            {
                // The line ran out part way through the tick: credit the time up to then.
                double rate = (paid - before) / dt;
                double covered = rate > 1e-9 ? (Settings.LineLength - before) / rate : dt;
                elapsed = GlassElapsed + Math.Min(dt, covered);
            }

            // PaidOut now holds the line at the instant the glass emptied, so marks and the
            // reading use that length.
            PaidOut = backAtHand;
            GlassElapsed = elapsed;
            // Marks are emitted before Finish, so their events always precede Stopped.
            EmitMarks();

            // An empty glass takes precedence, so a tick where both happen gives a Normal reading.
            if (glassOut) Finish(BuildReading(LogResultKind.Normal));
            else if (lineRanOut) Finish(BuildReading(LogResultKind.LineRanOut));
        }

        private void EmitMarks()
        {
            double spacing = Settings.KnotSpacing;
            int mark = LogMath.KnotsPassed(PastStray, spacing);
            // Shifting by half a spacing counts half marks with the same rule: at 14.4 m spacing
            // they fall at 7.2, 21.6, 36 m.
            int half = LogMath.KnotsPassed(PastStray + spacing * 0.5, spacing);

            // Loops catch up when a fast tick passes several marks at once.
            while (KnotsPassed < mark) { KnotsPassed++; KnotPassed?.Invoke(KnotsPassed); }
            while (HalfMarksPassed < half) { HalfMarksPassed++; HalfMarkPassed?.Invoke(); }
        }

        private LogResult BuildReading(LogResultKind kind)
        {
            var s = Settings;
            double past = PastStray;
            double counted = past / s.KnotSpacing;

            // Scale for a line marked for a different glass than the one timed.
            double glassScale = s.LineMarkedForSeconds / s.GlassSeconds;
            int trueCounted = LogMath.KnotsPassed(past, s.KnotSpacing);

            // With 36 m past the stray at 14.4 m spacing, counted is 2.5, trueCounted 2 and frac
            // 0.5.
            double frac = LogMath.FractionToNextKnot(past, s.KnotSpacing);
            var r = new LogResult
            {
                Kind = kind,
                Mode = s.Mode,
                GlassSeconds = s.GlassSeconds,
                MeasuredLineMeters = past,
                TrueKnotsCounted = trueCounted,
                Fraction = frac,
            };

            if (kind == LogResultKind.LineRanOut)
            {
                // The entry keeps the player's tally in manual mode, but Knots below comes from
                // the measured line in either mode.
                r.KnotsCounted = s.Mode == CountingMode.Manual ? ManualCount : trueCounted;
                r.Knots = counted * glassScale;
                return r;
            }

            if (s.Mode == CountingMode.Manual)
            {
                r.KnotsCounted = ManualCount;
                // The player's whole count plus the measured fraction: a tally of 3 with frac 0.5
                // gives 3.5 knots before scaling.
                r.Knots = (ManualCount + frac) * glassScale;
            }
            else
            {
                r.KnotsCounted = trueCounted;
                // Automatic mode uses the exact line length, 2.5 knots in the 36 m case.
                r.Knots = counted * glassScale;
            }
            return r;
        }

        private void Finish(LogResult result)
        {
            // The line stays out; hauling waits for StartHaul or Abort.
            Result = result;
            Phase = LogPhase.Stopped;
            Stopped?.Invoke(result);
        }

        private void TickHaul(double dt)
        {
            HaulElapsed += dt;
            // Speed ramps from a quarter of HaulSpeed to the full rate over the first 1.5 s: 3 m/s
            // at the start and 12 m/s from 1.5 s with the default 12.
            double ramp = Clamp01(HaulElapsed / 1.5);
            double speed = Settings.HaulSpeed * (0.25 + 0.75 * ramp);
            HaulRemaining = Math.Max(0.0, HaulRemaining - speed * dt);
            // Ends once no more than HaulDoneRemaining is left, then snaps the reel to zero and
            // raises Finished.
            if (HaulRemaining <= Settings.HaulDoneRemaining)
            {
                HaulRemaining = 0;
                Phase = LogPhase.Done;
                Finished?.Invoke();
            }
        }

        // ------------------------------------------------------------ view

        /// <summary>
        /// One frame's state for the rendering layer, written into the caller's view so a
        /// per-frame Update allocates nothing. Pass the same instance back every frame; a new
        /// one is made only when null is passed.
        /// </summary>
        public ChipLogView FillView(ChipLogView v)
        {
            if (v == null) v = new ChipLogView();
            v.Phase = Phase;
            v.GlassProgress = (float)GlassProgress;
            v.GlassSeconds = (float)Settings.GlassSeconds;
            v.LineMarkedForSeconds = (float)Settings.LineMarkedForSeconds;
            v.KnotsPassed = KnotsPassed;
            v.FractionToNext = (float)FractionToNext;
            v.ManualCount = ManualCount;
            v.Mode = Settings.Mode;
            v.PaidOutMeters = (float)PaidOut;
            v.LineLengthMeters = (float)Settings.LineLength;
            v.StrayLengthMeters = (float)Settings.StrayLength;
            // Outside Hauling this reports PaidOut, which equals HaulRemaining when hauling
            // begins.
            v.HaulRemainingMeters = (float)(Phase == LogPhase.Hauling ? HaulRemaining : PaidOut);
            v.Result = Result;
            return v;
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        private static double Clamp01(double v) => Clamp(v, 0, 1);
    }

    /// <summary>
    /// What the renderer needs, and nothing else. One view is reused every frame.
    /// </summary>
    public sealed class ChipLogView
    {
        public LogPhase Phase;
        public float GlassProgress;      // 0..1 across the glass
        public float GlassSeconds;       // the period the log is set to time
        public float LineMarkedForSeconds; // the mark spacing of the line actually in the water
        public int KnotsPassed;
        public float FractionToNext;
        public int ManualCount;
        public CountingMode Mode;
        public float PaidOutMeters;
        public float LineLengthMeters;
        public float StrayLengthMeters;
        public float HaulRemainingMeters;    // how much line is still to come in
        /// <summary>
        /// The session's own Result object, null until a reading or abort.
        /// </summary>
        public LogResult Result;
    }

    /// <summary>
    /// The reading from one throw. A line that ran out before the glass credits the time
    /// elapsed up to then.
    /// </summary>
    public sealed class LogResult
    {
        public LogResultKind Kind;
        public LogSource Source;
        public double Knots;
        /// <summary>
        /// In manual mode the player's tally; TrueKnotsCounted holds the whole marks actually past
        /// the stray, and in automatic mode the two match.
        /// </summary>
        public int KnotsCounted;        // what the player counted, for the log entry
        public double Fraction;         // to the next whole knot
        /// <summary>
        /// The configured glass period, not the time actually run.
        /// </summary>
        public double GlassSeconds;
        public double MeasuredLineMeters; // line paid out past the stray
        public CountingMode Mode;
        public int TrueKnotsCounted;

        /// <summary>Metres per second: <see cref="Knots"/> converted.</summary>
        public double MetersPerSecond => LogMath.KnotsToMetersPerSecond(Knots);

        /// <summary>
        /// Knots × 1.852: 6 knots is 11.112 km/h.
        /// </summary>
        public double Kmh => LogMath.KnotsToKmh(Knots);

        public string Stamp = "";
    }

    /// <summary>
    /// What the patent log instrument shows while it is in the water.
    /// </summary>
    public sealed class PatentLogView
    {
        public float Knots;
        public double TripMiles;
        public double TotalMiles;
        public float RotorRevolutionsPerSecond;
        public float Deployment;
    }
}
