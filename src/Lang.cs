/*
 * Builds English and German translation maps from two string tables and registers them with
 * Jotunn's localization. The tables are this file's core table and KnotLog.UI.HudStrings.All. T
 * then resolves a token through the game's active localization and fills in any arguments. Tokens
 * are stored without the "$" prefix; T adds it on lookup. Register has to run before T can return
 * anything but the bare token.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx.Logging;

namespace KnotLog
{
    /// <summary>
    /// All user-facing strings. English is the build-in fallback; German is registered as a
    /// second translation and chosen automatically by Valheim from the player's language.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Fills both language maps from the tables, then hands each map to Jotunn under its
        /// language name. Calling it again registers the same maps a second time.
        /// </summary>
        public static void Register()
        {
            // One merged map per language: the core strings plus every sailing HUD string.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

            // Both maps are filled in step from the same rows, so each token present in one map is
            // also present in the other.
            Dictionary<string, string> en = new Dictionary<string, string>();
            Dictionary<string, string> de = new Dictionary<string, string>();

            // Order matters: rows are written by indexer assignment, so a token that also appears
            // in the HUD table takes the HUD table's text.
            Add(Core, en, de);
            // A null HUD table is skipped inside Add, leaving only the core strings.
            Add(KnotLog.UI.HudStrings.All, en, de);

            // The name is passed by ref because AddTranslation takes it that way, so it is held in
            // a local rather than given as a literal.
            string englishKey = "English";
            loc.AddTranslation(ref englishKey, en);

            // German rows carry their own placeholders, which may differ from the English ones; T
            // handles a mismatch at format time.
            string germanKey = "German";
            loc.AddTranslation(ref germanKey, de);
        }

        /// <summary>Merges one string table into the two language maps.</summary>
        private static void Add((string Token, string En, string De)[] src,
                                Dictionary<string, string> en, Dictionary<string, string> de)
        {
            // A null table adds nothing and leaves the maps as they were.
            if (src == null)
            {
                return;
            }

            // Each row is a (Token, En, De) triple; the same token goes into both maps with its
            // own text.
            foreach ((string Token, string En, string De) row in src)
            {
                // Assignment rather than Add, so a duplicate token overwrites the earlier text
                // instead of throwing.
                en[row.Token] = row.En;
                de[row.Token] = row.De;
            }
        }

        /// <summary>Returns the localized string for a token ("$" added automatically).</summary>
        public static string T(string token, params object[] args)
        {
            // Without a localization instance the bare token comes back, without "$". Example:
            // T("knotlog_call_reading", 8) looks up "$knotlog_call_reading", gets "{0} knots!" in
            // English and returns "8 knots!".
            string s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // Null or empty args skip string.Format, so literal braces in a text without arguments
            // are returned as they are.
            if (args == null || args.Length == 0)
            {
                return s;
            }

            // Some translations lack placeholders the caller still passes (or the reverse) — a
            // localized message must never be able to throw, so fall back to the unformatted text.
            try
            {
                return string.Format(s, args);
            }
            catch (System.FormatException)
            {
                // Example: a text with "{1}" given only one argument throws FormatException here,
                // and the raw text with its placeholders is shown instead.
                return s;
            }
        }

        // ------------------------------------------------------------------ string tables
        private static readonly (string Token, string En, string De)[] Core =
        {
            // Items:
            ("item_knotlog_chiplog", "Chip Log", "Logge"),
            ("item_knotlog_chiplog_desc",
             "A wooden log-chip on a knotted line, a hand reel and a 28-second sandglass – the " +
             "sailor's way to measure speed. Go aft and heave it over the stern: when the red " +
             "rag runs through your hand the glass is turned, and every knot that runs out " +
             "before the sand does is one knot of speed.",
             "Ein hölzernes Logscheit an einer geknoteten Logleine, eine Handrolle und ein " +
             "28-Sekunden-Logglas – so misst der Seemann die Fahrt. Geh achtern und wirf die Logge " +
             "über das Heck: Läuft der rote Lappen durch die Hand, wird das Glas gedreht, und " +
             "jeder Knoten, der ausläuft, bevor der Sand durch ist, ist ein Knoten Fahrt."),

            ("item_knotlog_patentlog", "Patent Log", "Patentlog"),
            ("item_knotlog_patentlog_desc",
             "A bronze taffrail log. Clamped on the stern rail, its rotor is towed astern and " +
             "spins with every fathom the ship sails; the register counts the turns and shows " +
             "the speed and the distance run.",
             "Ein bronzenes Patentlog. Am Heckbord festgeklemmt, wird sein Propeller " +
             "nachgeschleppt und dreht sich mit jedem Faden, den das Schiff segelt; das Zählwerk " +
             "zählt die Umdrehungen und zeigt Fahrt und gesegelte Strecke."),

            // Call-outs (big text):
            ("knotlog_call_heave", "Heave!", "Logge über!"),
            ("knotlog_call_turn", "Turn!", "Glas!"),
            ("knotlog_call_stop", "Stop!", "Stopp!"),
            ("knotlog_call_lineout", "Line's out!", "Leine aus!"),
            ("knotlog_call_noway", "No way on her!", "Keine Fahrt!"),
            // Line reading (one number, e.g. 8 knots):
            ("knotlog_call_reading", "{0} knots!", "{0} Knoten!"),

            // Toast messages:
            ("knotlog_msg_needship", "You must be aboard a ship to heave the log.",
                "Du musst an Bord eines Schiffes sein, um zu loggen."),
            ("knotlog_msg_goaft", "Go aft – the log is heaved over the stern.",
                "Geh nach achtern – die Logge wird über das Heck geworfen."),
            ("knotlog_msg_nowater", "There is not enough water astern.",
                "Achtern ist nicht genug Wasser."),
            ("knotlog_msg_noitem", "You need a chip log.",
                "Du brauchst eine Logge."),
            ("knotlog_msg_cant", "You can't do that right now.",
                "Das geht gerade nicht."),
            ("knotlog_msg_leftship", "The log line slipped from your hands.",
                "Die Logleine ist dir aus der Hand gerutscht."),
            ("knotlog_msg_aborted", "You haul the log in.",
                "Du holst die Logge ein."),
            ("knotlog_msg_glass_long", "Long glass ({0} s) ready.", "Langes Glas ({0} s) bereit."),
            ("knotlog_msg_glass_short", "Short glass ({0} s) ready – every knot counts double.",
                "Kurzes Glas ({0} s) bereit – jeder Knoten zählt doppelt."),
            ("knotlog_msg_patent_needship", "Clamp the patent log on a ship's stern rail.",
                "Das Patentlog wird am Heckbord eines Schiffes festgeklemmt."),
            ("knotlog_msg_patent_streamed", "Patent log streamed astern.",
                "Patentlog ausgebracht."),
            ("knotlog_msg_patent_hauled", "Patent log hauled in.",
                "Patentlog eingeholt."),
            ("knotlog_msg_patent_busy", "Another patent log is already streamed from this ship.",
                "Von diesem Schiff ist schon ein Patentlog ausgebracht."),
            ("knotlog_msg_patent_left", "You unclamp the patent log and take it with you.",
                "Du nimmst das Patentlog vom Heckbord mit."),

            // Logbook / stamp:
            ("knotlog_stamp", "Day {0}, {1}:{2}", "Tag {0}, {1}:{2}"),

            // HUD hint lines:
            ("knotlog_hint_heave", "Heave the log", "Logge werfen"),
            ("knotlog_hint_goaft", "Go aft to the stern to heave the log", "Zum Loggen ans Heck gehen"),
            ("knotlog_hint_glass", "Glass: {0} s", "Glas: {0} s"),
            ("knotlog_hint_cancel", "Cancel", "Abbrechen"),
            ("knotlog_hint_count", "Count a knot", "Knoten zählen"),
            ("knotlog_hint_hurry", "Haul in faster", "Schneller einholen"),
            ("knotlog_hint_patent_stream", "Stream the patent log", "Patentlog ausbringen"),
            ("knotlog_hint_patent_haul", "Haul in the patent log", "Patentlog einholen"),
            ("knotlog_hint_hotbar", "Hotbar {0}", "Leiste {0}"),
            ("knotlog_hint_result_keep", "Keep the reading up", "Messung länger anzeigen"),

            // Inventory detail panel (Tooltip):
            ("knotlog_tip_controls", "Controls", "Bedienung"),
            ("knotlog_tip_chip_heave", "{0}: heave the log (stand at the stern)", "{0}: Logge werfen (am Heck stehen)"),
            ("knotlog_tip_chip_glass", "{0}: switch long / short glass ({1} s / {2} s)", "{0}: langes / kurzes Glas ({1} s / {2} s)"),
            ("knotlog_tip_chip_running", "{0} while the line runs: cancel · while hauling: haul faster", "{0} während die Leine läuft: abbrechen · beim Einholen: schneller"),
            ("knotlog_tip_chip_count", "{0}: count a knot (counting mode Manual)", "{0}: Knoten zählen (Zählmodus Manuell)"),
            ("knotlog_tip_chip_recall", "{0} afterwards: show the last reading again", "{0} danach: letzte Messung nochmal anzeigen"),
            ("knotlog_tip_patent_use", "{0}: stream / haul in (aboard a ship)", "{0}: ausbringen / einholen (an Bord)"),
            ("knotlog_tip_patent_key", "{0}: haul it in while it is out", "{0}: einholen, solange es ausgebracht ist"),
            ("knotlog_tip_patent_total", "Distance registered: {0} nm", "Gesamt gesegelt: {0} sm"),

            // Jotunn key hints:
            ("knotlog_key_heave", "Heave log", "Logge werfen"),
            ("knotlog_key_count", "Count knot", "Knoten zählen"),
            ("knotlog_key_glass", "Switch glass", "Glas wechseln"),
        };
    }
}
