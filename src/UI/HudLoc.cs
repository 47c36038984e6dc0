/*
 * Turns string keys into HUD text. Get asks the game's localization for the key prefixed with '$',
 * caches real translations, and otherwise returns the English table entry or the key itself.
 * Culture chooses number formatting once per Reset, and Format, Num and Seconds all format through
 * it. Reset clears both the translation cache and the chosen culture, so language-dependent
 * results stay fixed until it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KnotLog.UI
{
    /// <summary>
    /// HUD text support. Keys resolve through Valheim's localization manager, so the mod picks up
    /// whatever language Valheim has loaded. Keys the game does not translate fall back to the
    /// English text of the built-in HudStrings table.
    /// </summary>
    internal static class HudLoc
    {
        /// <summary>
        /// Only game translations are stored here; fallback text is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        /// <summary>
        /// The English table is built on the first fallback and Reset does not clear it.
        /// </summary>
        private static Dictionary<string, string> _english;
        private static CultureInfo _culture;

        public static void Reset()
        {
            Cache.Clear();
            _culture = null;
        }

        /// <summary>German number formatting under a German client, otherwise invariant.</summary>
        public static CultureInfo Culture
        {
            get
            {
                if (_culture == null)
                {
                    // Invariant is set first, so a failure or any language other than German still
                    // leaves a usable culture.
                    _culture = CultureInfo.InvariantCulture;
                    try
                    {
                        Localization loc = Localization.instance;
                        // Only the exact name "German" switches the culture; every other language
                        // formats numbers with a dot as the decimal separator.
                        if (loc != null && loc.GetSelectedLanguage() == "German")
                            _culture = CultureInfo.GetCultureInfo("de-DE");
                    }
                    catch (Exception) { _culture = CultureInfo.InvariantCulture; }
                }
                return _culture;
            }
        }

        /// <summary>Game translation first, English table fallback for untranslated keys; keys
        /// missing from both come back as themselves. Game translations are cached.</summary>
        public static string Get(string key)
        {
            string value;
            if (Cache.TryGetValue(key, out value)) return value;

            value = null;
            try
            {
                Localization loc = Localization.instance;
                // The key is sent as a '$' token: key "foo" is looked up as "$foo".
                if (loc != null) value = loc.Localize("$" + key);
            }
            catch (Exception) { value = null; }

            // A result that still contains the key, such as the token echoed back unchanged, is
            // treated as untranslated.
            if (string.IsNullOrEmpty(value) || value.IndexOf(key, StringComparison.Ordinal) >= 0)
                return English(key); // English stays uncached, so a later language switch is honored

            Cache[key] = value;
            return value;
        }

        public static string Format(string key, object a)
        {
            // If a translation has broken placeholders, string.Format throws FormatException, and
            // the unformatted text is shown instead.
            try { return string.Format(Culture, Get(key), a); }
            catch (FormatException) { return Get(key); }
        }

        public static string Format(string key, object a, object b)
        {
            try { return string.Format(Culture, Get(key), a, b); }
            catch (FormatException) { return Get(key); }
        }

        /// <summary>Fixed-format number for HUD text (one decimal by default).</summary>
        public static string Num(double v, string fmt = "0.0") { return v.ToString(fmt, Culture); }

        /// <summary>Concise game-duration text: 6 -> "6"; 6.5 -> "6.5"; 4.999999 -> "5".</summary>
        public static string Seconds(double s)
        {
            // Values within 0.05 of a whole number print without decimals: 4.96 prints "5", while
            // 4.94 prints "4.9" under the invariant culture.
            return Math.Abs(s - Math.Round(s)) < 0.05 ? Math.Round(s).ToString("0", Culture) : s.ToString("0.0", Culture);
        }

        /// <summary>Short key names: "Alpha7" reads "7", "Keypad7" reads "Num 7".</summary>
        public static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            // The length check of 6 limits this to the digit keys Alpha0 to Alpha9.
            if (s.StartsWith("Alpha", StringComparison.Ordinal) && s.Length == 6) return s.Substring(5);
            // Every Keypad name is shortened this way, so KeypadEnter becomes "Num Enter".
            if (s.StartsWith("Keypad", StringComparison.Ordinal)) return "Num " + s.Substring(6);
            return s;
        }

        private static string English(string key)
        {
            if (_english == null)
            {
                _english = new Dictionary<string, string>();
                foreach (var p in HudStrings.All) _english[p.Key] = p.En;
            }
            string v;
            // A key missing from the English table comes back unchanged.
            return _english.TryGetValue(key, out v) ? v : key;
        }
    }
}
