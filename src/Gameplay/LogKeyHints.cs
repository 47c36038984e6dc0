/*
 * Turns the player's current log state into a few lines of coloured key hints and decides each
 * tick whether they stay on screen. Tick calls Build, which composes text into the shared Sb
 * buffer through Line, Key, Slot and Join. Build also sets _sticky as a side effect while the chip
 * log is timing, deploying or hauling. Tick then compares the new text with the last one, restarts
 * or keeps the linger timer, and pushes to LogHud only when the visible text changes. Tooltip
 * reuses Key, Slot and Join, so tooltips and hints format keys the same way.
 */
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using KnotLog.Core;
using KnotLog.UI;
using UnityEngine;

namespace KnotLog.Gameplay
{
    /// Short-lived key cheat-sheet in the HUD's info spot. It covers three cases:
    ///
    /// * While a chip log is out, the cancel, count or haul keys.
    /// * While a patent log is streamed, the key that hauls it in.
    /// * Aboard with a log carried, the keys that heave the chip log, turn the
    ///   glass or stream the patent log. Hotbar positions are shown as "[N]".
    ///
    /// Hints are hidden while the inventory or menu is open. They linger a few
    /// seconds after the text changes, and briefly while the patent log is
    /// looked at.
    public static class LogKeyHints
    {
        /// Matches the key-colour run already used in the tooltips.
        private const string KeyColor = "#FFB75E";
        /// How long a changed reading sits on screen.
        private const float LingerSeconds = 6f;
        /// Shorter beat for looking at the patent log.
        private const float LookLingerSeconds = 1.5f;
        /// The last composed hint text and its line count.
        private static string _last;
        private static int _lastLines;
        /// What is on screen right now.
        internal static string ShownText { get { return _shown; } }
        private static string _shown;
        /// <summary>
        /// Set only by Build during the current tick; while true the hints stay up whatever the
        /// timers say.
        /// </summary>
        private static bool _sticky;
        /// Whether the previous tick held the hints up unconditionally.
        private static bool _wasSticky;
        /// <summary>
        /// Unscaled time after which AboardCached looks up the ship and stern position again.
        /// </summary>
        private static float _nextCheck;
        private static Ship _ship;
        private static bool _aft;
        /// <summary>
        /// Reused by every Build call and cleared at its start, so its contents hold only until the
        /// next Build.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder();
        /// When the hint text last changed.
        private static float _changedAt = -99f;
        /// <summary>
        /// Last time the patent log was looked at; the -99 start puts it far in the past so nothing
        /// lingers on the first ticks.
        /// </summary>
        private static float _lookedAt = -99f;

        public static void Tick(Player p)
        {
            string text = null;
            var lines = 0;
            // Reset before Build because only Build raises it, so it stays false whenever Build is
            // skipped for death, inventory or menu.
            _sticky = false;
            if (p != null && !p.IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible())
                text = Build(p, out lines);
            float now = Time.unscaledTime;
            // True on exactly one tick, the first after the hints stop being held up.
            bool calmed = _wasSticky && !_sticky;
            _wasSticky = _sticky;
            if (text != _last)
            {
                // A change that only drops lines keeps the linger timer going,
                // unless the hints just stopped being held up.
                bool changedInPlace = _last != null && text != null && LinesWithin(text, _last);
                _last = text;
                _lastLines = lines;
                // Going from null to text, or adding any new line, always restarts the six-second
                // linger.
                if (!changedInPlace || calmed) _changedAt = now;
            }
            PatentLogController pl = PatentLogController.Instance;
            // Looking at the patent log keeps the hints up for a short beat.
            if (pl != null && pl.IsLookedAt(p, 10f, 12f)) _lookedAt = now;
            // Null text hides everything, even if the player is still looking at the patent log.
            bool lingering = text != null
                && (_sticky || (now - _changedAt) < LingerSeconds || (now - _lookedAt) < LookLingerSeconds);
            // _last equals text here, since it was updated just above whenever they differed.
            string shown = lingering ? _last : null;
            // The HUD is only touched when the visible text actually changes, not every tick.
            if (shown != _shown)
            {
                _shown = shown;
                LogHud.SetKeyHints(shown, _lastLines);
            }
        }

        private static string Build(Player p, out int lines)
        {
            lines = 0;
            Sb.Length = 0;
            ChipLogController chip = ChipLogController.Instance;
            PatentLogController pl = PatentLogController.Instance;
            bool chipActive = chip != null && chip.IsActive;
            bool plDeployed = pl != null && pl.IsDeployed;
            ItemDrop.ItemData chipItem = Items.Find(p, Items.ChipLogToken);
            ItemDrop.ItemData patentItem = Items.Find(p, Items.PatentLogToken);

            // While a result is fading, offer the key that keeps it.
            if (LogHud.ResultFading && Key(Cfg.CountKey) != null)
                Line(ref lines, Key(Cfg.CountKey),
                    Lang.T("knotlog_hint_result_keep"));

            if (chipActive)
            {
                switch (chip.Phase)
                {
                    case LogPhase.Timing:
                    case LogPhase.Stray:
                        _sticky = true;
                        Line(ref lines, Key(Cfg.LogKey), Lang.T("knotlog_hint_cancel"));
                        // In manual counting mode the count key is offered while timing.
                        if (chip.Phase == LogPhase.Timing
                            && chip.Mode == CountingMode.Manual
                            && Key(Cfg.CountKey) != null)
                            Line(ref lines, Key(Cfg.CountKey), Lang.T("knotlog_hint_count"));
                        break;
                    case LogPhase.Hauling:
                        _sticky = true;
                        Line(ref lines, Key(Cfg.LogKey), Lang.T("knotlog_hint_hurry"));
                        break;
                }
            }

            if (plDeployed)
            {
                // While the chip log is active the log key is already listed for cancelling or
                // hurrying, so only the hotbar slot is offered for hauling the patent log.
                string toggle = chipActive ? Slot(patentItem) : Join(Key(Cfg.LogKey), Slot(patentItem));
                Line(ref lines, toggle, Lang.T("knotlog_hint_patent_haul"));
            }
            // AboardCached comes last in the condition, so the ship lookup only runs when a deploy
            // hint could be shown.
            if (!chipActive && (chipItem != null || (patentItem != null && !plDeployed))
                && AboardCached(p) != null)
            {
                // Only aboard a ship are the deploy hints shown.
                if (chipItem != null)
                {
                    if (_aft)
                    {
                        // With the patent log streamed, the log key is already listed for hauling
                        // it, so heaving shows only the chip log's slot.
                        string toggle = plDeployed
                            ? Slot(chipItem)
                            : Join(Key(Cfg.LogKey), Slot(chipItem));
                        Line(ref lines, toggle, Lang.T("knotlog_hint_heave"));
                        // The short or normal glass time is rounded for display; for example 14.4
                        // seconds shows as "14".
                        float glassSeconds = (chip != null && chip.IsShortGlass)
                            ? Cfg.ShortGlassSeconds.Value : Cfg.GlassSeconds.Value;
                        Line(ref lines, Key(Cfg.GlassKey),
                            Lang.T("knotlog_hint_glass", glassSeconds.ToString("0")));
                    }
                    else
                    {
                        // Not at the stern: tell the player to go aft.
                        Line(ref lines, null,
                            "<color=#FFFFFF99>" + Lang.T("knotlog_hint_goaft") + "</color>");
                    }
                }
                if (patentItem != null && !plDeployed)
                {
                    // When a chip log is also carried, the log key stays with heaving and
                    // streaming gets only the slot.
                    string toggle = chipItem != null ? Slot(patentItem) : Join(Key(Cfg.LogKey), Slot(patentItem));
                    Line(ref lines, toggle, Lang.T("knotlog_hint_patent_stream"));
                }
            }

            // Null tells Tick there is nothing to show.
            if (lines <= 0) return null;
            return Sb.ToString();
        }

        // True when every line of text also appears in the other text.
        private static bool LinesWithin(string text, string of)
        {
            // Lines are compared as exact strings, colour markup included, so a changed key colour
            // or label counts as a new line.
            string[] manyLines = text.Split('\n');
            string[] oldLines = of.Split('\n');
            foreach (string line in manyLines)
                if (System.Array.IndexOf(oldLines, line) < 0) return false;
            return true;
        }

        private static Ship AboardCached(Player p)
        {
            // Refreshes at most every 0.3 seconds; _aft is updated together with _ship, so both
            // come from the same check.
            if (Time.unscaledTime < _nextCheck) return _ship;
            _nextCheck = Time.unscaledTime + 0.3f;
            _ship = ShipUtil.GetPlayerShip(p);
            // Whether the player stands at the ship's stern.
            _aft = _ship != null && ChipLogController.IsAtStern(p, _ship);
            return _ship;
        }

        private static void Line(ref int lines, string keys, string action)
        {
            // The newline goes between lines only, never after the last one.
            if (lines > 0) Sb.Append('\n');
            // Two spaces separate the keys from the action; with null or empty keys the action
            // stands alone.
            if (!string.IsNullOrEmpty(keys)) Sb.Append(keys).Append("  ");
            Sb.Append(action);
            lines++;
        }

        private static string Join(string a, string b)
        {
            // If both parts are null or empty, the result is b unchanged, so callers can get null
            // back.
            if (string.IsNullOrEmpty(a)) return b;
            if (string.IsNullOrEmpty(b)) return a;
            return a + " / " + b;
        }

        /// Rich-text colour run of an entry's bound key, or null when unbound.
        public static string Key(ConfigEntry<KeyCode> entry)
        {
            // KeyCode.None counts as unbound, so callers drop the key part of the hint.
            if (entry == null || entry.Value == KeyCode.None) return null;
            return "<color=" + KeyColor + ">[" + KeyName(entry.Value) + "]</color>";
        }

        /// "[N]" for an item in the first inventory row (hotbar slots 1-8), else null.
        public static string Slot(ItemDrop.ItemData item)
        {
            // Only the first row, columns 0 to 7, counts; for example gridPos (2, 0) gives "[3]".
            if (item == null || item.m_gridPos.y != 0
                || item.m_gridPos.x < 0 || item.m_gridPos.x > 7) return null;
            return "<color=" + KeyColor + ">[" + (item.m_gridPos.x + 1) + "]</color>";
        }

        private static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            // "Alpha5" becomes "5" and "Keypad7" becomes "Num 7"; longer names such as
            // "KeypadEnter" fail the length check and stay as they are.
            if (s.StartsWith("Alpha") && s.Length == 6) return s.Substring(5);
            if (s.StartsWith("Keypad") && s.Length == 7) return "Num " + s.Substring(6);
            return s;
        }

        /// Item tooltip text listing the bound controls. Empty key labels
        /// collapse, so an unbound key leaves a clean tooltip.
        public static string Tooltip(ItemDrop.ItemData item)
        {
            // Without a bound log key entry no controls section is added and the tooltip gets
            // nothing extra.
            if (Cfg.LogKey == null) return "";
            var sb = new StringBuilder();
            sb.Append("\n\n<color=orange>").Append(Lang.T("knotlog_tip_controls")).Append("</color>");
            string slot = Slot(item);
            string heave = Join(Key(Cfg.LogKey),
                slot ?? Lang.T("knotlog_hint_hotbar", "").Trim());
            if (Items.IsChipLog(item))
            {
                sb.Append('\n').Append(Lang.T("knotlog_tip_chip_heave", heave));
                sb.Append('\n').Append(Lang.T("knotlog_tip_chip_glass",
                    Key(Cfg.GlassKey), Cfg.GlassSeconds.Value.ToString("0"),
                    Cfg.ShortGlassSeconds.Value.ToString("0")));
                sb.Append('\n').Append(Lang.T("knotlog_tip_chip_running", Key(Cfg.LogKey)));
                // The count lines appear only when the count key is bound.
                if (Key(Cfg.CountKey) != null)
                {
                    sb.Append('\n').Append(Lang.T("knotlog_tip_chip_count", Key(Cfg.CountKey)));
                    sb.Append('\n').Append(Lang.T("knotlog_tip_chip_recall", Key(Cfg.CountKey)));
                }
            }
            else if (Items.IsPatentLog(item))
            {
                sb.Append('\n').Append(Lang.T("knotlog_tip_patent_use", slot ?? Lang.T("knotlog_hint_hotbar", "").Trim()));
                sb.Append('\n').Append(Lang.T("knotlog_tip_patent_key", Key(Cfg.LogKey)));
                // The stored total is parsed with the invariant culture and shown to one decimal,
                // so "12.34" shows as "12.3"; a missing or unparsable value leaves the line out.
                if (item.m_customData != null
                    && item.m_customData.TryGetValue(PatentLogController.TotalKey, out string totalText)
                    && double.TryParse(totalText, NumberStyles.Float, CultureInfo.InvariantCulture, out double total))
                    sb.Append('\n').Append(Lang.T("knotlog_tip_patent_total", total.ToString("0.0")));
            }
            return sb.ToString();
        }
    }
}
