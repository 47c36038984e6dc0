// One game world for the tests in this process, loaded by the example host as a user starts it:
// the engine stand-in and the plug-in are process-wide, so the job tests share it and run in turn.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KnotLog.Tests
{
    internal static class World
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "knotlog-tests-" + System.Guid.NewGuid().ToString("N"));
        public static readonly List<string> Messages = new List<string>();
        public static readonly Player Player;
        public static readonly Rigidbody Ship;
        public static readonly ItemDrop.ItemData Chip, Patent;

        static World()
        {
            MessageHud.Shown += (type, text) => Messages.Add(text);
            Program.Load(Dir, "English");
            Player = Program.SetSail(4f, out Ship);
            Chip = Player.GetInventory().AddItem(Items.ChipLogPrefab, 1, 1, 0, 0L, "");
            Patent = Player.GetInventory().AddItem(Items.PatentLogPrefab, 1, 1, 0, 0L, "");
            Run(1f);
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Program.Frame) Program.Step();
        }

        /// <summary>Steps frames until the condition holds, at most the given seconds; returns whether it held.</summary>
        public static bool RunUntil(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += Program.Frame)
            {
                if (done()) return true;
                Program.Step();
            }
            return done();
        }

        /// <summary>Steps frames until neither log is out; returns whether that happened within a minute.</summary>
        public static bool RunUntilIdle() =>
            RunUntil(() => !Gameplay.ChipLogController.Instance.IsActive && !Gameplay.PatentLogController.Instance.IsDeployed, 60f);

        public static void Press(string button)
        {
            ZInput.PressButton(button);
            Program.Step();
        }

        public static Core.LogbookEntry Newest => Gameplay.ChipLogController.Logbook.Entries.FirstOrDefault();
    }
}
