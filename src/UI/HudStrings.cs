namespace KnotLog.UI
{
    /// <summary>Every localisable string the mod puts on screen, with its key and English text.</summary>
    public static class HudStrings
    {
        /// <summary>(loc key, English, second language).</summary>
        public static readonly (string Key, string En, string De)[] All = new[]
        {
            // chip log
            ("knotlog_hud_chiplog",        "Chip log",                              "Logge"),
            // patent log
            ("knotlog_hud_patentlog",      "Patent log",                            "Patentlog"),
            // log phases
            ("knotlog_hud_phase_throwing", "Heave!",                                "Logge über!"),
            ("knotlog_hud_phase_stray",    "Stray line running out…",               "Vorlauf läuft aus…"),
            ("knotlog_hud_phase_timing",   "Turn! Counting knots…",                 "Glas! Knoten zählen…"),
            ("knotlog_hud_phase_stopped",  "Stop!",                                 "Stopp!"),
            ("knotlog_hud_phase_hauling",  "Hauling in…",                           "Leine einholen…"),
            ("knotlog_hud_phase_done",     "Line stowed",                           "Leine aufgeschossen"),

            ("knotlog_hud_knot",           "knot",                                  "Knoten"),
            ("knotlog_hud_knots",          "knots",                                 "Knoten"),
            ("knotlog_hud_kn",             "kn",                                    "kn"),
            ("knotlog_hud_counted",        "counted",                               "gezählt"),
            ("knotlog_hud_counthint",      "[{0}] count each knot",                 "[{0}] jeden Knoten zählen"),

            ("knotlog_hud_line",           "Line {0} / {1} m",                      "Leine {0} / {1} m"),
            ("knotlog_hud_line_haul",      "Hauling in · {0} m out",                "Einholen · noch {0} m aus"),
            ("knotlog_hud_line_running",   "Line running out…",                     "Leine läuft aus…"),
            ("knotlog_hud_lineranout",     "line ran out – she is faster still",    "Leine ausgelaufen – sie läuft noch schneller"),

            ("knotlog_hud_exact",          "exact {0} kn",                          "genau {0} kn"),
            ("knotlog_hud_metric",         "{0} m/s · {1} km/h",                    "{0} m/s · {1} km/h"),
            ("knotlog_hud_details",        "{0} s glass · {1} m of line",           "{0}-s-Glas · {1} m Leine"),
            ("knotlog_hud_manual_diff",    "You counted {0} (true {1})",            "Gezählt: {0} (richtig: {1})"),
            ("knotlog_hud_manual_ok",      "You counted {0} – spot on!",            "Gezählt: {0} – genau richtig!"),

            ("knotlog_hud_noway",          "No way on her",                         "Keine Fahrt im Schiff"),
            ("knotlog_hud_noway_sub",      "the ship is hardly moving",             "das Schiff macht kaum Fahrt"),
            ("knotlog_hud_aborted",        "Log aborted",                           "Loggen abgebrochen"),
            ("knotlog_hud_aborted_sub",    "the line was hauled in without a reading", "Leine ohne Messung eingeholt"),

            ("knotlog_hud_logbook",   "Logbook",   "Logbuch"),
            ("knotlog_hud_lb_noway",  "no way",    "keine Fahrt"),
            ("knotlog_hud_lb_aborted","aborted",   "abgebrochen"),

            // single letters standing for each log
            ("knotlog_hud_letter_chip",   "C", "L"),
            ("knotlog_hud_letter_patent", "P", "P"),

            ("knotlog_hud_glass_long",    "Long glass",            "Langes Logglas"),
            ("knotlog_hud_glass_short",   "Short glass",           "Kurzes Logglas"),
            ("knotlog_hud_glass_long_hint",   "for ordinary speeds",       "für gewöhnliche Fahrt"),
            ("knotlog_hud_glass_double",      "every knot counts double",  "jeder Knoten zählt doppelt"),
            ("knotlog_hud_glass_factor",      "every knot counts ×{0}",    "jeder Knoten zählt ×{0}"),

            ("knotlog_hud_patent_streaming",  "streaming the log…",    "Logge wird ausgebracht…"),
            ("knotlog_hud_patent_hauling",    "hauling in…",           "wird eingeholt…"),
            ("knotlog_hud_total",             "total {0} nm",          "gesamt {0} sm"),
        };
    }
}
