using System.Collections.Generic;
using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Names for weapon sound paths of the form "category/soundRef", and the picker's faction groups.
    /// </summary>
    internal static class WeaponSoundNames
    {
        private const string Options = "BETTERTRACING_SOUND_OPTIONS";
        private const string Shared = "BETTERTRACING_SHARED_SOUNDS";
        private static readonly string[] Factions = { "FACTION_TRIBAL", "FACTION_FARMER", "FACTION_MEDIEVAL",
            "FACTION_ANCIENT", "FACTION_VIKING", "FACTION_ASIA", "FACTION_RENAISSANCE", "FACTION_PIRATE",
            "FACTION_WESTERN", "FACTION_FANTASYGOOD", "FACTION_FANTASYEVIL", "FACTION_LEGACY", "FACTION_SECRET" };

        /// <summary>
        /// True when the path has a category and a sound ref; segments after these are ignored.
        /// </summary>
        internal static bool ValidPath(string path)
        {
            var parts = path?.Split('/');
            return parts != null && parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[0]) &&
                !string.IsNullOrWhiteSpace(parts[1]);
        }

        /// <summary>
        /// The sound ref of a valid path; the empty path is "No sound".
        /// </summary>
        internal static string Display(string path)
        {
            if (string.IsNullOrEmpty(path)) return "No sound";
            return ValidPath(path) ? path.Split('/')[1] : path;
        }

        /// <summary>
        /// The raw label for the picker's own groups; null for any other category, which keeps its
        /// localized header.
        /// </summary>
        internal static string Header(string categoryName)
        {
            return categoryName == Options ? "SOUND OPTIONS" : categoryName == Shared ? "SHARED SOUNDS" : null;
        }

        /// <summary>
        /// The faction a sound is listed under: among the factions of the weapons that use it, the
        /// one its bank category names, else the first; with no such weapon, the category's own
        /// faction when it names one, else the shared group.
        /// </summary>
        internal static string Faction(string categoryName, IEnumerable<string> attachedFactions)
        {
            var own = "FACTION_" + new string((categoryName ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var used = attachedFactions?.Where(faction => !string.IsNullOrEmpty(faction)).ToList();
            if (used != null && used.Count > 0) return used.Contains(own) ? own : used[0];
            return Factions.Contains(own) ? own : Shared;
        }
    }
}
