// One test a job, through the plug-in as the example host loads and drives it.
using System.IO;
using System.Linq;
using HarmonyLib;
using KnotLog.Core;
using KnotLog.Gameplay;
using KnotLog.Net;
using UnityEngine;
using Xunit;

namespace KnotLog.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Both properties read the controllers' shared instances, so whatever one test leaves
        /// behind, such as a deployed log or a changed speed, is what the next test starts from.
        /// </summary>
        private static PatentLogController Patent => PatentLogController.Instance;
        private static ChipLogController Chip => ChipLogController.Instance;

        [Fact]
        public void PluginStartBindsSettingsButtonsItemsAndPatches()
        {
            // The settings file sits in the config folder under the world's directory and is named
            // after the plug-in's id; the asserts read the defaults written there on the first
            // start.
            string cfg = File.ReadAllText(Path.Combine(World.Dir, "config", KnotLogPlugin.PluginGuid + ".cfg"));
            Assert.Contains("HeaveKey = L", cfg);
            Assert.Contains("LogbookSize = 5", cfg);
            // Heave, count and glass must be bound to L, K and J, in that order.
            Assert.Equal(new[] { KeyCode.L, KeyCode.K, KeyCode.J },
                new[] { "KnotLog_Heave", "KnotLog_Count", "KnotLog_Glass" }.Select(ZInput.GetButtonKey));
            // Each item must have a recipe with at least one resource and exactly one icon, since
            // Single throws on none or on several.
            foreach (string prefab in new[] { Items.ChipLogPrefab, Items.PatentLogPrefab })
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
                Assert.NotEmpty(ObjectDB.instance.GetRecipe(item).m_resources);
                Assert.NotNull(item.m_shared.m_icons.Single());
            }
            // Patched methods are matched only by Type.Method name, so a patch on any overload of
            // these methods passes the check.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Humanoid.UseItem", patched);
            Assert.Contains("Game.SavePlayerProfile", patched);
            Assert.Contains("Player.OnDeath", patched);
        }

        [Fact]
        public void ChipLogReadingsFollowTheShipsSpeed()
        {
            var played = new System.Collections.Generic.List<string>();
            // Every played clip's name is collected while the handler is attached; tick counts are
            // taken as differences from a count read before each heave.
            System.Action<AudioSource, AudioClip> heard = (source, clip) => played.Add(clip.name);
            AudioSource.Played += heard;
            foreach (float speed in new[] { 4f, 6f })
            {
                World.Ship.velocity = World.Ship.transform.forward * speed;
                // Waiting for idle first keeps a log still out from the previous speed from
                // landing in this reading.
                Assert.True(World.RunUntilIdle());
                var before = World.Newest;
                int halves = played.Count(name => name.StartsWith("KnotLog_HalfMarkTick"));
                World.Press("KnotLog_Heave");
                World.Run(3f);
                Transform arm = World.Player.GetComponentsInChildren<Transform>().First(t => t.name == "RightArm");
                Assert.NotEqual(Quaternion.identity, arm.localRotation); // the arms hold the reel
                // Single fails when no line or more than one line is active, so this also checks
                // that one throw draws exactly one line and one chip.
                var line = EngineLoop.AllGameObjects().Select(g => g.GetComponent<Visual.LogLine>()).Single(l => l != null && l.gameObject.activeInHierarchy).GetComponent<LineRenderer>();
                var knot = EngineLoop.AllGameObjects().Select(g => g.GetComponent<Visual.ChipVisual>()).Single(c => c != null && c.gameObject.activeInHierarchy).BridleKnot;
                Assert.InRange(Vector3.Distance(line.GetPosition(line.positionCount - 1), knot.position), 0f, 0.3f); // the line ends at the chip
                // The wait ends once the head of the logbook differs from the entry saved before
                // the heave.
                Assert.True(World.RunUntil(() => World.Newest != before, 60f));
                Assert.Equal(LogSource.ChipLog, World.Newest.Source);
                // At 4 m/s the reading must lie within 0.3 knots of the converted speed, about 7.8
                // knots; at 6 m/s it must lie near 11.7.
                Assert.InRange(World.Newest.Knots, LogMath.MetersPerSecondToKnots(speed) - 0.3, LogMath.MetersPerSecondToKnots(speed) + 0.3);
                // a half mark ticks at 0.5, 1.5, 2.5 … spacings past the stray
                Assert.Equal((int)(World.Newest.Knots + 0.5), played.Count(name => name.StartsWith("KnotLog_HalfMarkTick")) - halves);
            }
            // The ship goes back to 4 m/s because later tests, such as the patent log's distance
            // check, work from that speed.
            World.Ship.velocity = World.Ship.transform.forward * 4f;
            // Detaching the handler keeps later tests' sounds out of this list.
            AudioSource.Played -= heard;
            Assert.Contains(played, name => name.StartsWith("KnotLog_Throw"));
        }

        [Fact]
        public void HeaveWithoutTheItemsSaysSo()
        {
            Assert.True(World.RunUntilIdle());
            var inventory = World.Player.GetInventory();
            // Both items are taken away so the heave has nothing to use; they are added back
            // before any assert, so a failing assert still leaves them for later tests.
            inventory.RemoveItem(World.Chip);
            inventory.RemoveItem(World.Patent);
            // Clearing first means only the messages from this press are checked.
            World.Messages.Clear();
            World.Press("KnotLog_Heave");
            inventory.AddItem(World.Chip);
            inventory.AddItem(World.Patent);
            Assert.Contains("You need a chip log.", World.Messages);
            Assert.False(Chip.IsActive);
        }

        [Fact]
        public void PatentLogRegistersTheDistanceAndKeepsItsTotal()
        {
            Assert.True(World.RunUntilIdle());
            // The running total is kept on the item as an invariant-culture string under
            // knotlog_total_nm, and a missing key counts as 0.
            double TotalNm() => double.Parse(World.Patent.m_customData.TryGetValue("knotlog_total_nm", out string s) ? s : "0", System.Globalization.CultureInfo.InvariantCulture);
            double before = TotalNm();
            // Using the stowed item deploys it; the second use further down hauls it in.
            World.Player.UseItem(null, World.Patent, false);
            Assert.True(Patent.IsDeployed);
            World.Run(60f);
            // The total is read only after a profile save, which is the step the
            // Game.SavePlayerProfile patch hooks.
            Game.instance.SavePlayerProfile(false);
            // 60 s at 4 m/s is 240 m, about 0.13 nm; the register may read up to 15% under or 5%
            // over that.
            double sailedNm = 60f * 4f / 1852f;
            Assert.InRange(TotalNm() - before, sailedNm * 0.85, sailedNm * 1.05);
            World.Player.UseItem(null, World.Patent, false);
            Assert.True(World.RunUntil(() => !Patent.IsDeployed, 60f));
            Assert.Equal(LogSource.PatentLog, World.Newest.Source);
            // Hauling in logs a patent reading, which must bracket the ship's 4 m/s, about 7.8
            // knots.
            Assert.InRange(World.Newest.Knots, 6.5, 8.2);
            string tooltip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(World.Patent, 1, false, 0f, -1, true));
            // The tooltip has to show the saved total rounded to one decimal place in the same
            // format.
            Assert.Contains("Distance registered: " + TotalNm().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " nm", tooltip);
        }

        [Fact]
        public void SecondPlayersStreamedLogIsDrawnAndRemoved()
        {
            Assert.True(World.RunUntilIdle());
            // A second player with id 2 stands beside the first; Sync copies the first player's
            // net object into the mate's, which replaces a network round trip.
            Player mate = Program.Board("Mate", 2L, new Vector3(1f, 0.5f, -4.2f));
            void Sync() => mate.m_nview.GetZDO().Receive(World.Player.m_nview.GetZDO());
            World.Player.UseItem(null, World.Patent, false);
            Assert.True(World.RunUntil(() => { Sync(); return mate.GetComponent<RemoteLogView>() != null; }, 5f));
            // The mate reads the streamed patent state from its own copy and not from the
            // controller.
            Assert.Equal((int)Workflow.PatentState.Streaming, NetState.ReadPatentState(mate.m_nview.GetZDO()));
            World.Player.UseItem(null, World.Patent, false);
            // The remote view must go once the log is hauled in and the cleared state has been
            // copied across.
            Assert.True(World.RunUntil(() => { Sync(); return mate.GetComponent<RemoteLogView>() == null; }, 60f));
            // The mate is destroyed so that later tests see one player only.
            Object.DestroyImmediate(mate.gameObject);
        }
    }
}
