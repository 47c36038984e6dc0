/*
 * Holds the mod's settings as static config entries that stay null until Bind has run once against
 * a BepInEx ConfigFile, so Bind must come before any entry or SpacingMeters is read. Every entry
 * in the chip log and patent log sections shares one admin-only attributes object, while the
 * client section entries carry no such flag. Recipe and station entries are read only when Items
 * registers the items, which is why their descriptions ask for a restart. After the reading-time
 * entries are bound, a hidden version entry moves one old default forward, and SpacingMeters turns
 * LineMarkedForSeconds into a knot spacing through LogMath.
 */
using BepInEx.Configuration;
using KnotLog.Core;
using UnityEngine;

namespace KnotLog
{
    public static class Cfg
    {
        // ---- speed measurement ----
        public static ConfigEntry<float> GlassSeconds;
        /// <summary>
        /// Its description says every knot counts double; with the defaults of 28 s and 14 s the
        /// ratio is exactly 2, so this holds only while the short glass stays half of GlassSeconds.
        /// </summary>
        public static ConfigEntry<float> ShortGlassSeconds;
        /// <summary>
        /// Knot spacing is the distance covered in this many seconds at one knot, which is 1852 m /
        /// 3600 s ≈ 0.5144 m/s; 28 s × 0.5144 gives 14.40 m. If it differs from GlassSeconds, the
        /// marks no longer equal one knot per glass.
        /// </summary>
        public static ConfigEntry<float> LineMarkedForSeconds;
        /// <summary>
        /// With the default spacing of 14.40 m and 10 m of stray line, 300 m leaves 290 m for
        /// marks, which is about 20 knot marks.
        /// </summary>
        public static ConfigEntry<float> LineLength;
        public static ConfigEntry<float> StrayLength;
        /// <summary>
        /// At the default 14 m/s, a full 300 m reel comes in after about 21 s.
        /// </summary>
        public static ConfigEntry<float> HaulSpeed;

        // ---- recipes ----
        public static ConfigEntry<string> ChipLogRecipe;
        /// <summary>
        /// Station name and level are read together with the recipe only once, when Items.AddItems
        /// builds the item configs.
        /// </summary>
        public static ConfigEntry<string> ChipLogStation;
        public static ConfigEntry<int> ChipLogStationLevel;

        /// <summary>
        /// This uses the same Prefab:Amount format that Items.ParseRecipe splits on commas or
        /// semicolons.
        /// </summary>
        public static ConfigEntry<string> PatentLogRecipe;
        public static ConfigEntry<string> PatentLogStation;
        public static ConfigEntry<int> PatentLogStationLevel;

        // ---- patent log ----
        public static ConfigEntry<float> RotorPitch;
        /// <summary>
        /// Because pitch is metres per revolution, the default 0.9 m at 5 m/s through the water is
        /// 5 / 0.9 ≈ 5.6 revolutions per second before slip.
        /// </summary>
        public static ConfigEntry<float> RotorSlip;
        /// <summary>
        /// The default 0.35 m/s is about 0.68 knots, since 0.35 / 0.5144 ≈ 0.68.
        /// </summary>
        public static ConfigEntry<float> RotorStartSpeed;
        public static ConfigEntry<float> PatentLineLength;

        // ---- input & reading ----
        public static ConfigEntry<CountingMode> Counting;
        /// <summary>
        /// These are Unity KeyCode values, which BepInEx writes to the file by their names.
        /// </summary>
        public static ConfigEntry<KeyCode> LogKey;
        public static ConfigEntry<KeyCode> CountKey;
        public static ConfigEntry<KeyCode> GlassKey;
        public static ConfigEntry<bool> ShowExactReading;
        public static ConfigEntry<bool> ShowMetric;
        /// <summary>
        /// Neither reading-time entry is admin-only, so each player sets them for their own
        /// display.
        /// </summary>
        public static ConfigEntry<float> ResultSeconds;
        public static ConfigEntry<float> ResultRecallSeconds;

        // ---- hud & polish ----
        public static ConfigEntry<float> HudScale;
        /// <summary>
        /// BepInEx converts the Vector2 to and from text in the config file.
        /// </summary>
        public static ConfigEntry<Vector2> HudOffset;
        public static ConfigEntry<bool> ProceduralAnimation;
        public static ConfigEntry<float> SfxVolume;
        public static ConfigEntry<bool> SpeakCalls;
        public static ConfigEntry<int> LogbookSize;

        /// <summary>
        /// The section and key strings are the identity of each entry in the file. Renaming one
        /// starts a fresh entry at its default, and the user's old value is lost.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // A single attributes instance is reused for all admin-only entries. Changing it
            // changes every entry that shares it.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a GlassSeconds of
            // 200 in the file is read as 120.
            GlassSeconds = c.Bind("1 - Chip log", "GlassSeconds", 28f, new ConfigDescription(
                "Running time of the (long) sandglass in seconds. Historical: 28 s.",
                new AcceptableValueRange<float>(5f, 120f), admin));
            ShortGlassSeconds = c.Bind("1 - Chip log", "ShortGlassSeconds", 14f, new ConfigDescription(
                "Running time of the short glass, used at high speed (every knot then counts double). Historical: 14 s.",
                new AcceptableValueRange<float>(3f, 60f), admin));
            LineMarkedForSeconds = c.Bind("1 - Chip log", "LineMarkedForSeconds", 28f, new ConfigDescription(
                "The glass the knots on the line are spaced for. Knot spacing = this × 1852 m / 3600 s (28 s → 14.40 m, the historical 47 ft 3 in). " +
                "Leave it equal to GlassSeconds for the real thing.",
                new AcceptableValueRange<float>(5f, 120f), admin));
            LineLength = c.Bind("1 - Chip log", "LineLength", 300f, new ConfigDescription(
                "Meters of line on the reel. Historical reels held about 150 fathoms (≈ 275 m).",
                new AcceptableValueRange<float>(50f, 1000f), admin));
            StrayLength = c.Bind("1 - Chip log", "StrayLength", 10f, new ConfigDescription(
                "Unmarked stray line (meters) that lets the chip clear the wake before the glass is turned.",
                new AcceptableValueRange<float>(0f, 50f), admin));
            HaulSpeed = c.Bind("1 - Chip log", "HaulSpeed", 14f, new ConfigDescription(
                "How fast the line is reeled back in (m/s). Pure quality of life.",
                new AcceptableValueRange<float>(2f, 60f), admin));

            // Recipe and station strings have no acceptable-value list, so BepInEx accepts any
            // text. Bad recipe entries are caught only later by ParseRecipe, which logs and skips
            // them.
            ChipLogRecipe = c.Bind("1 - Chip log", "Recipe", "Wood:6,LeatherScraps:4,Resin:4", new ConfigDescription(
                "Crafting cost, comma separated Prefab:Amount pairs. Needs a restart.", null, admin));
            ChipLogStation = c.Bind("1 - Chip log", "CraftingStation", "piece_workbench", new ConfigDescription(
                "Internal name of the crafting station. Needs a restart.", null, admin));
            // The level is limited to 1–10 here, and AddItem also floors it at 1.
            ChipLogStationLevel = c.Bind("1 - Chip log", "CraftingStationLevel", 1, new ConfigDescription(
                "Required station level. Needs a restart.", new AcceptableValueRange<int>(1, 10), admin));

            PatentLogRecipe = c.Bind("2 - Patent log", "Recipe", "Bronze:4,BronzeNails:10,FineWood:2,LeatherScraps:6", new ConfigDescription(
                "Crafting cost of the patent (taffrail) log. Needs a restart.", null, admin));
            PatentLogStation = c.Bind("2 - Patent log", "CraftingStation", "forge", new ConfigDescription(
                "Internal name of the crafting station. Needs a restart.", null, admin));
            PatentLogStationLevel = c.Bind("2 - Patent log", "CraftingStationLevel", 2, new ConfigDescription(
                "Required station level. Needs a restart.", new AcceptableValueRange<int>(1, 10), admin));

            RotorPitch = c.Bind("2 - Patent log", "RotorPitch", 0.9f, new ConfigDescription(
                "Meters the rotor travels through the water per revolution.",
                new AcceptableValueRange<float>(0.2f, 5f), admin));
            RotorSlip = c.Bind("2 - Patent log", "RotorSlip", 0.04f, new ConfigDescription(
                "Fraction the rotor slips in the water (the register is calibrated for it).",
                new AcceptableValueRange<float>(0f, 0.3f), admin));
            RotorStartSpeed = c.Bind("2 - Patent log", "RotorStartSpeed", 0.35f, new ConfigDescription(
                "Below this speed (m/s) the rotor does not turn at all, like a real patent log.",
                new AcceptableValueRange<float>(0f, 3f), admin));
            PatentLineLength = c.Bind("2 - Patent log", "LineLength", 22f, new ConfigDescription(
                "Length of the towing line of the rotor (meters).",
                new AcceptableValueRange<float>(5f, 60f), admin));

            // This uses the plain-description overload, so it has no admin flag and no range;
            // BepInEx lists the enum's values in the file.
            Counting = c.Bind("3 - Client", "CountingMode", CountingMode.Automatic,
                "Automatic: knots are counted for you as they run through your hand. Manual: press the count key for every knot you feel – the reading uses YOUR count.");
            LogKey = c.Bind("3 - Client", "HeaveKey", KeyCode.L,
                "Heave the chip log (or stream/haul the patent log) while aboard. Using the item from the hotbar does the same.");
            CountKey = c.Bind("3 - Client", "CountKey", KeyCode.K,
                "Manual counting mode: press for every knot running through your hand. Otherwise it shows the last reading again (see ResultRecallSeconds).");
            GlassKey = c.Bind("3 - Client", "SwitchGlassKey", KeyCode.J,
                "Switch between the long (28 s) and the short (14 s) glass before heaving.");
            ShowExactReading = c.Bind("3 - Client", "ShowExactReading", true,
                "Also show the exact reading (one decimal) next to the called quarter-knot reading.");
            ShowMetric = c.Bind("3 - Client", "ShowMetric", true,
                "Show m/s and km/h next to knots.");
            ResultSeconds = c.Bind("3 - Client", "ResultSeconds", 15f, new ConfigDescription(
                "How long the reading stays on screen before it slowly fades.",
                new AcceptableValueRange<float>(2f, 120f)));
            ResultRecallSeconds = c.Bind("3 - Client", "ResultRecallSeconds", 5f, new ConfigDescription(
                "Pressing the count key while the reading fades (or later, while no measurement runs) brings it back for this long.",
                new AcceptableValueRange<float>(2f, 120f)));

            // Make sure the default changes above apply to existing configs too.
            var cv = c.Bind("9 - Internal", "ConfigVersion", 1,
                new ConfigDescription("Used by the mod to update old defaults. Do not change.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // This must follow the ResultSeconds bind. A fresh file binds version 1 and is raised
            // to 2 at once with nothing to change, because ResultSeconds already defaults to 15.
            // Only an old value still at 12 is moved to 15; a value the user chose, such as 20, is
            // kept.
            if (cv.Value < 2)
            {
                // Mathf.Approximately is used because the stored float may not equal 12 exactly
                // after a round trip through text.
                if (Mathf.Approximately(ResultSeconds.Value, 12f)) ResultSeconds.Value = 15f;
                // Setting the value saves the file while BepInEx's save-on-set is on, so the
                // migration runs only once for each file.
                cv.Value = 2;
            }
            HudScale = c.Bind("3 - Client", "HudScale", 1f, new ConfigDescription(
                "Scale of the log panel and the patent log dial.",
                new AcceptableValueRange<float>(0.5f, 2f)));
            // The description names the right side of the screen as the default place, and (0, 0)
            // leaves the panel there.
            HudOffset = c.Bind("3 - Client", "HudOffset", new Vector2(0f, 0f),
                "Offset (pixels) of the log panel from its default place on the right side of the screen.");
            ProceduralAnimation = c.Bind("3 - Client", "ArmAnimation", true,
                "Animate the arms while throwing, holding and hauling the line.");
            // The range allows up to 2, so the mod's sounds can be set to twice their normal
            // volume.
            SfxVolume = c.Bind("3 - Client", "SoundVolume", 1f, new ConfigDescription(
                "Volume of the mod's sounds (on top of the game's SFX volume).",
                new AcceptableValueRange<float>(0f, 2f)));
            SpeakCalls = c.Bind("3 - Client", "SpeakCalls", true,
                "Show the logger's calls (\"Turn!\", \"Stop!\") as a speech bubble above your head.");
            // The range allows 0 readings.
            LogbookSize = c.Bind("3 - Client", "LogbookSize", 5, new ConfigDescription(
                "Number of readings shown in the logbook.",
                new AcceptableValueRange<int>(0, 12)));
        }

        /// <summary>Knot spacing in meters from the configured reference.</summary>
        public static float SpacingMeters => (float)LogMath.KnotSpacing(LineMarkedForSeconds.Value);
    }
}
