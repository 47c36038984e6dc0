// The rules the jobs rest on: log arithmetic, the logbook, the glass, the net snapshot, the props'
// meshes and moving parts, translations and sounds.
using System.Linq;
using KnotLog.Audio;
using KnotLog.Core;
using KnotLog.Gameplay;
using KnotLog.Net;
using KnotLog.Visual;
using UnityEngine;
using Xunit;

namespace KnotLog.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Run(0f) steps no frames; the call is there to touch World and so run its static
        /// constructor.
        /// </summary>
        public RuleTests() => World.Run(0f); // the settings, the audio manager and the controllers come with the world

        [Fact]
        public void LogMathConvertsLineAndRevolutionsToSpeed()
        {
            // Halving the second argument from 28 to 14 doubles the speed from 5 to 10 knots, and
            // a second argument of zero reads 0.
            Assert.Equal(5.0, LogMath.SpeedKnots(72.0, 28.0, 28.0), 2);
            Assert.Equal(10.0, LogMath.SpeedKnots(72.0, 14.0, 28.0), 2);
            Assert.Equal(0.0, LogMath.SpeedKnots(72.0, 0.0, 28.0));
            // Paying out two spacings passes exactly two knots.
            Assert.Equal(2, LogMath.KnotsPassed(2 * LogMath.KnotSpacing(28.0), LogMath.KnotSpacing(28.0)));
            // 21.6 / 14.4 = 1.5 spacings, so the fraction is 0.5.
            Assert.Equal(0.5, LogMath.FractionToNextKnot(21.6, 14.4), 6);
            // Readings round to the nearest quarter: 6.4 × 4 = 25.6 rounds to 26 and shows as 6 ½,
            // while 0.3 × 4 = 1.2 rounds to 1 and shows as ¼ with no whole part.
            Assert.Equal("6 ½", LogMath.FormatQuarterKnots(6.4));
            Assert.Equal("¼", LogMath.FormatQuarterKnots(0.3));
            Assert.Equal(0.0, LogMath.RegisterMeters(100.0, 0.9, 1.0));
            // The expected 100 equals 96 / (1 − 0.04).
            Assert.Equal(100.0, LogMath.RegisterMeters(96.0, 1.0, 0.04), 6);
            // A slow input of 0.1 gives no rotor revolutions at all.
            Assert.Equal(0.0, LogMath.RotorRevolutionsPerSecond(0.1, 0.9, 0.35, 0.04));
        }

        [Fact]
        public void LogbookSizeSettingKeepsTheNewestEntries()
        {
            var book = ChipLogController.Logbook;
            // Capacity follows the setting at once, with no new logbook needed.
            Cfg.LogbookSize.Value = 2;
            Assert.Equal(2, book.Capacity);
            foreach (double knots in new[] { 1.0, 2.0, 3.0 }) book.Add(new LogbookEntry { Knots = knots });
            // Entries run newest first, and the oldest, 1.0, is dropped when a third entry is
            // added at a capacity of two.
            Assert.Equal(new[] { 3.0, 2.0 }, book.Entries.Select(e => e.Knots));
            Cfg.LogbookSize.Value = 0;
            // A size of 0 is raised to a capacity of 1.
            Assert.Equal(1, book.Capacity);
            // The default 5 is restored for later tests.
            Cfg.LogbookSize.Value = 5;

            // the HUD's book pops up for a changed list only: not for one resent past its twelve
            // rows, nor for one whose entry has no stamp
            bool Shown() => EngineLoop.AllGameObjects().Any(g => g.name == "Logbook" && g.activeInHierarchy);
            // Each list is sent twice: the first send must show the book within 1 s and hide it
            // again within 30 s, and the identical second send must not show it again.
            foreach (int count in new[] { 13, 1 })
            {
                // In the 13-entry list every entry has a stamp, while the single-entry list has
                // none.
                var entries = Enumerable.Range(0, count).Select(i => new LogbookEntry { Knots = i, Stamp = count > 1 ? "Day 0" : null }).ToList();
                UI.LogHud.SetLogbook(entries);
                Assert.True(World.RunUntil(Shown, 1f) && World.RunUntil(() => !Shown(), 30f));
                UI.LogHud.SetLogbook(entries);
                World.Run(1f);
                Assert.False(Shown());
            }
        }

        [Fact]
        public void ShortGlassReadsTheSameSpeedAndSwitchesOnlyWhileIdle()
        {
            var chip = ChipLogController.Instance;
            Assert.True(World.RunUntilIdle());
            // While idle, the glass button switches to the short glass.
            World.Press("KnotLog_Glass");
            Assert.True(chip.IsShortGlass);
            var before = World.Newest;
            World.Press("KnotLog_Heave");
            // Pressed again during the heave, the glass button is ignored and the short glass
            // stays.
            World.Press("KnotLog_Glass");
            Assert.True(chip.IsShortGlass);
            Assert.True(World.RunUntil(() => World.Newest != before, 60f));
            // The short glass must still read the ship's 4 m/s, about 7.8 knots.
            Assert.InRange(World.Newest.Knots, 7.5, 8.1);
            Assert.True(World.RunUntil(() => !chip.IsActive, 60f));
            // Once idle again, the button switches back.
            World.Press("KnotLog_Glass");
            Assert.False(chip.IsShortGlass);
        }

        [Fact]
        public void ManualCountingReadsTheKnotsCountedDuringTheGlass()
        {
            var chip = ChipLogController.Instance;
            Assert.True(World.RunUntilIdle());
            // Manual mode is undone in the finally block, so a failing assert cannot leave later
            // tests counting by hand.
            Cfg.Counting.Value = CountingMode.Manual;
            try
            {
                var before = World.Newest;
                World.Press("KnotLog_Heave");
                World.Press("KnotLog_Count"); // before the glass is turned: not counted
                // Counting starts only once the phase reaches Timing.
                Assert.True(World.RunUntil(() => chip.Phase == LogPhase.Timing, 30f));
                for (int knot = 0; knot < 3; knot++) World.Press("KnotLog_Count");
                Assert.True(World.RunUntil(() => World.Newest != before, 60f));
                // Three presses during the glass must give a reading between 3 and 4 knots.
                Assert.InRange(World.Newest.Knots, 3.0, 4.0);
            }
            finally
            {
                Cfg.Counting.Value = CountingMode.Automatic;
            }
        }

        [Fact]
        public void NetSnapshotsRoundTripQuantizedAndClear()
        {
            var zdo = new ZDO(1L);
            // Position and paid-out line come back on a coarser grid, 1.013 as 1.02 and 12.34 as
            // 12.35, while phase, flags and knots come back exactly as set.
            var chip = new ChipNet { Phase = 3, Released = true, ChipPos = new Vector3(1.013f, 2f, 3f), PaidOut = 12.34f, Pinned = true, Knots = 7, GlassProgress = 0.5f, GlassRunning = true };
            NetState.WriteChip(zdo, ref chip);
            var read = new ChipNet();
            NetState.ReadChip(zdo, ref read);
            Assert.Equal((3, true, true, 7, true), (read.Phase, read.Released, read.Pinned, read.Knots, read.GlassRunning));
            Assert.Equal(1.02f, read.ChipPos.x, 4);
            Assert.Equal(12.35f, read.PaidOut, 4);
            // After clearing, the phase reads 0.
            NetState.ClearChip(zdo);
            Assert.Equal(0, NetState.ReadChipPhase(zdo));

            var patent = new PatentNet { State = (int)Workflow.PatentState.Deployed, Knots = 6.43f, Rps = 2f };
            NetState.WritePatent(zdo, ref patent);
            var back = new PatentNet();
            NetState.ReadPatent(zdo, ref back);
            // Deployed is stored as 2, and 6.43 knots comes back as 6.45.
            Assert.Equal(2, back.State);
            Assert.Equal(6.45f, back.Knots, 4);
            NetState.ClearPatent(zdo);
            Assert.Equal(0, NetState.ReadPatentState(zdo));
        }

        [Fact]
        public void PropsHaveValidMeshesAndMovingParts()
        {
            foreach (GameObject prop in new[] { Props.CreateChip(), Props.CreateReel(), Props.CreateSandglass(), Props.CreateRegister(), Props.CreateRotor() })
            {
                foreach (Mesh mesh in prop.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Where(m => m != null))
                {
                    Vector3[] v = mesh.vertices;
                    int[] t = mesh.triangles;
                    // Each mesh needs whole triangles whose indices fall inside its vertex array;
                    // the message names the prop and mesh that fail.
                    Assert.True(t.Length > 0 && t.Length % 3 == 0, prop.name + "/" + mesh.name);
                    Assert.All(t, i => Assert.InRange(i, 0, v.Length - 1));
                    // This sums the cross-product lengths, twice each triangle's area, so a mesh
                    // made only of degenerate triangles fails the 1e-6 bound.
                    float area = Enumerable.Range(0, t.Length / 3).Sum(k => Vector3.Cross(v[t[3 * k + 1]] - v[t[3 * k]], v[t[3 * k + 2]] - v[t[3 * k]]).magnitude);
                    Assert.True(area > 1e-6f, prop.name + "/" + mesh.name);
                }
                Object.DestroyImmediate(prop);
            }

            var glass = Props.CreateSandglass();
            // Single throws unless exactly one renderer has that name.
            bool Shows(string part) => glass.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == part).enabled;
            // At progress 0 the upper sand shows and the pile is hidden; at 1 it is the other way
            // round.
            glass.GetComponent<SandglassVisual>().SetProgress(0f, true);
            Assert.Equal((true, false), (Shows("SandTopLower"), Shows("SandPile")));
            glass.GetComponent<SandglassVisual>().SetProgress(1f, true);
            Assert.Equal((false, true), (Shows("SandTopLower"), Shows("SandPile")));

            var register = Props.CreateRegister();
            Transform needle = register.GetComponentsInChildren<Transform>(true).First(x => x.name == "Needle");
            // A dial of 5 leaves the needle at 0 degrees and 20 turns it to 135; DeltaAngle makes
            // the check hold across the 360-degree wrap.
            register.GetComponent<RegisterVisual>().SetDial(5f);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, needle.localEulerAngles.y), 2);
            register.GetComponent<RegisterVisual>().SetDial(20f);
            Assert.Equal(135f, Mathf.DeltaAngle(0f, needle.localEulerAngles.y), 2);
            Object.DestroyImmediate(glass);
            Object.DestroyImmediate(register);
        }

        [Fact]
        public void TranslationsResolveInGermanAndFallBackToEnglish()
        {
            try
            {
                // German is set and the cached HUD strings are reset so that lookups use it.
                Localization.instance.SetLanguage("German");
                UI.HudLoc.Reset();
                foreach (var (key, en, _) in UI.HudStrings.All)
                    Assert.False(string.IsNullOrEmpty(UI.HudLoc.Get(key)), key);
                // The no-item message must differ from the English text, which shows a German
                // entry was found.
                Assert.NotEqual("You need a chip log.", Lang.T("knotlog_msg_noitem"));
                // An unknown key comes back unchanged.
                Assert.Equal("knotlog_no_such_key", UI.HudLoc.Get("knotlog_no_such_key"));
            }
            finally
            {
                // English is restored even on failure, since other tests match English messages.
                Localization.instance.SetLanguage("English");
                UI.HudLoc.Reset();
            }
        }

        [Fact]
        public void EverySoundIsSynthesizedAudible()
        {
            Assert.True(Sfx.Available);
            // Every sound id and each of its variants is rendered at 22050, and its loudest sample
            // must exceed 0.01.
            foreach (SfxId id in System.Enum.GetValues(typeof(SfxId)))
                for (int variant = 0; variant < SfxSynth.VariantCount(id); variant++)
                    Assert.True(SfxSynth.Render(id, variant, 22050).Max(System.Math.Abs) > 0.01f, id + " " + variant);
        }
    }
}
