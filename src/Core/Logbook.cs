/*
 * Keeps the most recent readings, newest first, dropping the oldest once more than Capacity are
 * held.
 */
using System;
using System.Collections.Generic;

namespace KnotLog.Core
{
    /// <summary>
    /// One stamped reading kept in the logbook.
    /// </summary>
    public sealed class LogbookEntry
    {
        public double Knots;
        public LogResultKind Kind;
        public LogSource Source;
        public string Stamp = "";
    }

    public sealed class Logbook
    {
        private readonly List<LogbookEntry> _entries = new List<LogbookEntry>();
        /// <summary>
        /// Lowering this trims nothing until the next Add; at zero or below each Add leaves the
        /// list empty.
        /// </summary>
        public int Capacity { get; set; } = 6;

        /// <summary>
        /// Exposes the live list, so it reflects later Adds.
        /// </summary>
        public IReadOnlyList<LogbookEntry> Entries => _entries;

        public void Add(LogbookEntry e)
        {
            // Newest goes to the front, so removals from the end drop the oldest.
            _entries.Insert(0, e);
            while (_entries.Count > Math.Max(0, Capacity)) _entries.RemoveAt(_entries.Count - 1);
        }

        public void Clear() => _entries.Clear();
    }
}
