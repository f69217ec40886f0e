/*
 * Binds every setting of the mod to the BepInEx config file: store prices, per-gear speed,
 * acceleration and slope lists, vehicle health, chain length, seat offset and five driving keys.
 * The constructor first binds all entries, then resets entries that still hold listed superseded
 * values, then removes unbound entries from the saved file. That last step must follow every Bind.
 * Gear lists are stored as comma-separated text and turned into numbers by ParseFloats, which
 * falls back to a given array on bad input. KeyBinding wraps a text entry and re-parses it
 * whenever its text changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LethalBikesAndCarts
{
    /// <summary>
    /// Holds the bound entries. Each field is assigned once, in the constructor.
    /// </summary>
    public class PluginConfig
    {
        // Store prices in credits.
        public readonly ConfigEntry<int> MotorbikePrice;
        public readonly ConfigEntry<int> GolfCartPrice;
        public readonly ConfigEntry<int> ChainsPrice;
        public readonly ConfigEntry<int> PaintCanPrice;
        public readonly ConfigEntry<int> DetonatorPrice;
        public readonly ConfigEntry<string> MotorbikeGearSpeeds;
        public readonly ConfigEntry<string> MotorbikeGearAccelerations;
        public readonly ConfigEntry<string> MotorbikeGearSlopes;
        public readonly ConfigEntry<string> GolfCartGearSpeeds;
        public readonly ConfigEntry<string> GolfCartGearAccelerations;
        public readonly ConfigEntry<string> GolfCartGearSlopes;
        public readonly ConfigEntry<int> MotorbikeHealth;
        public readonly ConfigEntry<int> GolfCartHealth;
        public readonly ConfigEntry<float> ChainLength;           // metres from the cart to a towed item
        public readonly ConfigEntry<float> SeatHeightOffset;      // player root raised on every seat while seated
        public readonly KeyBinding ShiftUp;
        public readonly KeyBinding ShiftDown;
        public readonly KeyBinding LowBeams;
        public readonly KeyBinding HighBeams;
        public readonly KeyBinding Horn;

        public PluginConfig(ConfigFile cfg)
        {
            // Bind keeps the value already saved in the file when there is one, and writes the
            // default otherwise.
            MotorbikePrice = cfg.Bind("Store", "Motorbike keys price", 275,
                "Credits the motorbike keys cost.");
            GolfCartPrice = cfg.Bind("Store", "Golf cart keys price", 400,
                "Credits the golf cart keys cost.");
            ChainsPrice = cfg.Bind("Store", "Tow chains price", 200,
                "Credits the golf cart's tow chains cost. One set stays on the cart for good.");
            PaintCanPrice = cfg.Bind("Store", "Cart and bike paint price", 100,
                "Credits the can of cart and bike paint costs. It never runs out.");
            DetonatorPrice = cfg.Bind("Store", "Remote detonator price", 60,
                "Credits the remote detonator costs.");
            MotorbikeGearSpeeds = cfg.Bind("Motorbike", "Top speed per gear in kmh", "40,80,120",
                "Top speed of 1st, 2nd and 3rd gear in km/h, separated by commas.");
            MotorbikeGearAccelerations = cfg.Bind("Motorbike", "Acceleration per gear in ms2",
                Join(MotorbikeAccelerationDefaults),
                "Acceleration of 1st, 2nd and 3rd gear on flat ground in metres per second squared, separated by commas. 1st pulls hardest; 3rd pulls least. Reverse pulls like 1st gear.");
            MotorbikeGearSlopes = cfg.Bind("Motorbike", "Steepest slope per gear in degrees",
                Join(MotorbikeSlopeDefaults),
                "Steepest slope, in degrees, that 1st, 2nd and 3rd gear can still climb, separated by commas. On anything steeper the vehicle slides back. Reverse climbs like 1st gear. At most 75.");
            GolfCartGearSpeeds = cfg.Bind("Golf cart", "Top speed per gear in kmh", "40,80,120",
                "Top speed of 1st, 2nd and 3rd gear in km/h, separated by commas.");
            GolfCartGearAccelerations = cfg.Bind("Golf cart", "Acceleration per gear in ms2",
                Join(GolfCartAccelerationDefaults),
                "Acceleration of 1st, 2nd and 3rd gear on flat ground in metres per second squared, separated by commas. 1st pulls hardest; 3rd pulls least. Reverse pulls like 1st gear.");
            GolfCartGearSlopes = cfg.Bind("Golf cart", "Steepest slope per gear in degrees",
                Join(GolfCartSlopeDefaults),
                "Steepest slope, in degrees, that 1st, 2nd and 3rd gear can still climb, separated by commas. On anything steeper the vehicle slides back. Reverse climbs like 1st gear. At most 75.");
            MotorbikeHealth = cfg.Bind("Damage", "Motorbike health", 12,
                "How much damage the motorbike takes before it catches fire and explodes. A hard crash takes 2 to 6; a fall from about 30 m wrecks it at once. Damage stays with the keys until the end of the day: putting the vehicle away does not repair it.");
            GolfCartHealth = cfg.Bind("Damage", "Golf cart health", 16,
                "Same for the golf cart.");
            ChainLength = cfg.Bind("Golf cart", "Chain length", 3f,
                "Longest distance in metres between the cart and a towed item.");
            SeatHeightOffset = cfg.Bind("Seats", "Seat height offset", 0f,
                "Raises (positive) or lowers (negative) seated players, in metres, if they sink into the seat or float above it.");
            // Each binding falls back to its default key when the file holds an unknown key name.
            ShiftUp = new KeyBinding(cfg.Bind("Controls", "Shift up", "UpArrow",
                "Driver: next gear. A key name from Unity's Input System, for example UpArrow, M, F5, Numpad8 or LeftBracket."), Key.UpArrow);
            ShiftDown = new KeyBinding(cfg.Bind("Controls", "Shift down", "DownArrow",
                "Driver: previous gear. A key name from Unity's Input System, for example UpArrow, M, F5, Numpad8 or LeftBracket."), Key.DownArrow);
            LowBeams = new KeyBinding(cfg.Bind("Controls", "Low beams", "LeftArrow",
                "Driver: low beams on or off. A key name from Unity's Input System, for example UpArrow, M, F5, Numpad8 or LeftBracket."), Key.LeftArrow);
            HighBeams = new KeyBinding(cfg.Bind("Controls", "High beams", "RightArrow",
                "Driver: high beams on or off. A key name from Unity's Input System, for example UpArrow, M, F5, Numpad8 or LeftBracket."), Key.RightArrow);
            Horn = new KeyBinding(cfg.Bind("Controls", "Horn", "H",
                "Driver: hold to sound the horn. A key name from Unity's Input System, for example UpArrow, M, F5, Numpad8 or LeftBracket."), Key.H);

            // Values shipped in earlier versions: saved as-is, so they would win over
            // this version's balance. Only these exact old defaults are replaced; a
            // value the player typed themselves is never touched.
            ReplaceOldDefault(MotorbikePrice, 200);
            // Each call resets the entry only if it holds exactly the given value. For example, a
            // motorbike price of 200 becomes 275, while 210 is kept.
            ReplaceOldDefault(GolfCartPrice, 350);
            ReplaceOldDefault(ChainsPrice, 100);
            ReplaceOldDefault(PaintCanPrice, 60);
            ReplaceOldDefault(DetonatorPrice, 80);
            // Strings must match character for character: "16,10,6" is reset to the current
            // default, but "16, 10, 6" with spaces is kept.
            ReplaceOldDefault(MotorbikeGearAccelerations, "16,10,6");
            ReplaceOldDefault(GolfCartGearAccelerations, "14,9,5.5");
            // Runs last because entries not yet bound would still count as orphans and be removed
            // from the file.
            DropOldEntries(cfg);
        }

        /// <summary>The numbers written with invariant culture, separated by commas.</summary>
        private static string Join(float[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Invariant culture writes 7.5 rather than 7,5. A comma decimal would split into
                // extra parts in ParseFloats and make the list the wrong length.
                parts[i] = values[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Accelerations in m/s² for 1st, 2nd and 3rd gear; Join turns { 20, 13, 8 } into the
        /// default text "20,13,8".
        /// </summary>
        public static readonly float[] MotorbikeAccelerationDefaults = { 20, 13, 8 };
        public static readonly float[] GolfCartAccelerationDefaults = { 18, 12, 7.5f };
        /// <summary>
        /// Slope limits in degrees for 1st, 2nd and 3rd gear, written to the file the same way.
        /// </summary>
        public static readonly float[] MotorbikeSlopeDefaults = { 60, 38, 24 };
        public static readonly float[] GolfCartSlopeDefaults = { 58, 36, 22 };

        // Resets the entry to its default when it still holds one of the given old defaults.
        private static void ReplaceOldDefault<T>(ConfigEntry<T> entry, params T[] oldDefaults)
        {
            // Equals compares through object, so a boxed 200 matches 200, and strings match only
            // when identical.
            foreach (T old in oldDefaults)
            {
                if (Equals(entry.Value, old))
                {
                    // DefaultValue is typed object, hence the cast. The first matching old value
                    // resets the entry and ends the search.
                    entry.Value = (T)entry.DefaultValue;
                    return;
                }
            }
        }

        // Entries no longer bound by the mod are dropped from the saved file.
        private static void DropOldEntries(ConfigFile cfg)
        {
            try
            {
                // Looks up OrphanedEntries by reflection and reads it as a dictionary of
                // definitions to raw text. If the property is absent or of another type, nothing
                // happens.
                PropertyInfo property = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var orphans = property?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
                if (orphans != null && orphans.Count > 0)
                {
                    orphans.Clear();
                    // Saves only when something was removed, so an already tidy file is not
                    // rewritten.
                    cfg.Save();
                }
            }
            catch (Exception e)
            {
                // Any reflection or save failure is logged as a warning, and loading the rest of
                // the settings goes on.
                Plugin.Logger.LogWarning($"Could not tidy old settings out of the config file: {e.Message}");
            }
        }

        public static float[] ParseFloats(string text, float[] fallback)
        {
            // The count must match the fallback's. With a three-entry fallback, both "40,80" and
            // "40,80,120,160" are rejected whole.
            string[] parts = text.Split(',');
            if (parts.Length != fallback.Length)
            {
                Plugin.Logger.LogWarning($"Expected {fallback.Length} numbers separated by commas in '{text}'; using the defaults.");
                return fallback;
            }
            float[] values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Spaces around each part are trimmed. Any part that fails to parse discards the
                // whole list, so "40, x, 120" returns the fallback array itself, not a copy.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    Plugin.Logger.LogWarning($"'{parts[i].Trim()}' in '{text}' is not a number; using the defaults.");
                    return fallback;
                }
                // Every value is raised to at least 0.5, so "0,80,120" becomes 0.5, 80, 120, and
                // negative values also become 0.5.
                values[i] = Mathf.Max(0.5f, values[i]);
            }
            return values;
        }
    }

    /// <summary>A configurable key: the file holds a key name understood by Unity's Input System, read anew each frame so edits apply in-game.</summary>
    public sealed class KeyBinding
    {
        private readonly ConfigEntry<string> entry;
        private readonly Key fallback;
        private Key key;
        /// <summary>
        /// Starts as a one-character string that no normal setting holds, so the first Key read
        /// always parses the entry.
        /// </summary>
        private string parsedText = "\0";

        public KeyBinding(ConfigEntry<string> entry, Key fallback)
        {
            this.entry = entry;
            this.fallback = fallback;
        }

        public Key Key
        {
            get
            {
                // Re-parses only when the entry's text differs from the last parsed text.
                // Otherwise, reading every frame costs just a string comparison.
                if (entry.Value != parsedText)
                {
                    parsedText = entry.Value;
                    // Case is ignored, so "numpad8" gives Numpad8. An unknown name, a number or None
                    // falls back to the default key, and the warning is logged once per changed
                    // text rather than every frame.
                    if (!Enum.TryParse(parsedText.Trim(), true, out key) || key == Key.None || !char.IsLetter(parsedText.Trim()[0]))
                    {
                        Plugin.Logger.LogWarning($"Unknown key '{parsedText}' for '{entry.Definition.Key}'; using {fallback}.");
                        key = fallback;
                    }
                }
                return key;
            }
        }

        /// <summary>
        /// Null when no keyboard is present, which makes WasPressed and IsHeld false.
        /// </summary>
        private KeyControl Control => Keyboard.current?[Key];
        public bool WasPressed => Control?.wasPressedThisFrame == true;
        public bool IsHeld => Control?.isPressed == true;

        /// <summary>The key as the dashboard writes it, e.g. [Up].</summary>
        public string Label => "[" + Name(Key) + "]";

        private static string Name(Key key)
        {
            switch (key)
            {
                case Key.Digit1: case Key.Digit2: case Key.Digit3: case Key.Digit4: case Key.Digit5:
                case Key.Digit6: case Key.Digit7: case Key.Digit8: case Key.Digit9:
                    // Counts up from Digit1, so Digit3 becomes "3".
                    return (key - Key.Digit1 + 1).ToString();
                case Key.Digit0: return "0";
                case Key.UpArrow: return "Up";
                case Key.DownArrow: return "Down";
                case Key.LeftArrow: return "Left";
                case Key.RightArrow: return "Right";
                // Other keys print their enum name, so F5 shows as [F5].
                default: return key.ToString();
            }
        }
    }
}
