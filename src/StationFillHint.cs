/*
 * Adds a line to station hover text that names the configured fill-all shortcut together with the
 * use key, when the station preview shows the action would do something. Append decides whether
 * the line applies, FormatLine builds and caches the text, and KeyName renders each key. Reset
 * clears the cache and allows another warning.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFrom
{
    // Appends one short command to vanilla hover text.
    internal static class StationFillHint
    {
        /// <summary>
        /// Inputs of the last built line, used to return it unchanged while none of them differ.
        /// </summary>
        private static BepInEx.Configuration.KeyboardShortcut cachedShortcut;
        private static string cachedUse, cachedLine;
        private static int cachedCompletedSlots, cachedLanguage;
        private static bool warned;

        /// <summary>
        /// The text comes back unchanged unless hover patches are ready and a main key is bound.
        /// </summary>
        internal static string Append(Component station, bool fuel, string original)
        {
            if (string.IsNullOrEmpty(original) || !Plugin.HoverPatchesReady ||
                Plugin.FillAllKey == null || Plugin.FillAllKey.Value.MainKey == KeyCode.None)
                return original;
            try
            {
                StationHoverPreview preview = API.GetStationHoverPreview(
                    station, fuel, API.IsStationFillAllRequested());
                int completed = preview.CompletedSlots;
                // A collect hint applies only to a cooking station's non-fuel hover with at least
                // one completed slot; other statuses besides ready get nothing.
                if (preview.Status == "collect" && (fuel || !(station is CookingStation) || completed == 0))
                    return original;
                if (preview.Status != "ready" && preview.Status != "collect") return original;
                if (preview.Status == "collect")
                    using (ChestAuthority.ReadOnlyQuery())
                        if (!CookingCollection.CanBatch(station as CookingStation, false))
                            return original;
                Localization localization = Localization.instance;
                if (localization == null) return original;
                string line = FormatLine(Plugin.FillAllKey.Value, localization.Localize("$KEY_Use"), completed);
                // Skipping text that already holds the line keeps repeated hover calls from
                // appending it twice.
                if (line.Length == 0 || original.IndexOf(line, StringComparison.Ordinal) >= 0) return original;
                return original + (original.EndsWith("\n", StringComparison.Ordinal) ? "" : "\n") + line;
            }
            catch (Exception exception)
            {
                // Only the first failure is logged until Reset, because hover text is requested
                // continuously.
                if (!warned) { warned = true; Plugin.Log?.LogWarning(
                    "Station shortcut hint could not be displayed: " + exception.GetBaseException().Message); }
                return original;
            }
        }

        internal static string FormatLine(BepInEx.Configuration.KeyboardShortcut shortcut, string useBinding,
            int completedSlots = 0)
        {
            // An unchanged "$KEY_Use" means localization found no binding, so no line is built.
            if (shortcut.MainKey == KeyCode.None || string.IsNullOrEmpty(useBinding) || useBinding == "$KEY_Use")
                return "";
            int language = ModText.Revision;
            if (cachedLine != null && cachedShortcut.Equals(shortcut) && cachedUse == useBinding &&
                cachedLanguage == language && cachedCompletedSlots == completedSlots) return cachedLine;
            List<string> parts = new List<string>();
            // Names are deduplicated, so LeftShift plus RightShift or a main key repeating a
            // modifier is shown once.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (modifier == KeyCode.None) continue;
                string name = KeyName(modifier);
                if (!parts.Contains(name)) parts.Add(name);
            }
            string main = KeyName(shortcut.MainKey);
            if (!parts.Contains(main)) parts.Add(main);
            if (!parts.Contains(useBinding)) parts.Add(useBinding);
            cachedShortcut = shortcut;
            cachedUse = useBinding;
            cachedLanguage = language;
            cachedCompletedSlots = completedSlots;
            // With completed slots the collect text replaces {count}, so 3 slots gives the
            // collect_all text with 3.
            string action = completedSlots > 0
                ? ModText.Get("collect_all").Replace("{count}", completedSlots.ToString())
                : ModText.Get("fill_all");
            return cachedLine = "[<color=yellow><b>" + string.Join(" + ", parts) + "</b></color>] " + action;
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift: return "Shift"; case KeyCode.RightShift: return RightKey("Shift");
                case KeyCode.LeftControl: return "Ctrl"; case KeyCode.RightControl: return RightKey("Ctrl");
                case KeyCode.LeftAlt: return "Alt"; case KeyCode.RightAlt: return RightKey("Alt");
                case KeyCode.LeftApple: return "Command"; case KeyCode.RightApple: return RightKey("Command");
                case KeyCode.LeftWindows: return "Windows"; case KeyCode.RightWindows: return RightKey("Windows");
                // Number-row keys show as their digit, so Alpha3 renders "3".
                default: return key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ?
                    ((int)key - (int)KeyCode.Alpha0).ToString() : key.ToString();
            }
        }

        private static string RightKey(string name)
        {
            return ModText.Get("right_key").Replace("{key}", name);
        }

        /// <summary>
        /// Clearing cachedLine alone forces the next FormatLine call to rebuild.
        /// </summary>
        internal static void Reset() { cachedLine = null; cachedUse = null; warned = false; }
    }
}
