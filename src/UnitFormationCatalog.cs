/*
 * Builds a name-sorted list of unit blueprints with duplicates removed. DistinctUnits walks the
 * source once and drops null or base-less units, repeated GUIDs, and built-in units whose GUID is
 * in the optional templates list. It then groups the rest by trimmed display name, ignoring case.
 * Within a name group, a unit is kept only when its Fingerprint differs from every unit already
 * kept there. Fingerprint joins a serialized JSON copy with identity cleared, the reflected scalar
 * fields, rider and mount identities, and the behavior fields.
 */
using Landfall.TABS;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitFormationCatalog
    {
        internal static UnitBlueprint[] DistinctUnits(
            IEnumerable<UnitBlueprint> source,
            System.Func<UnitBlueprint, string> name,
            IEnumerable<UnitBlueprint> templates = null)
        {
            var distinct = new List<UnitBlueprint>();
            var seen = new HashSet<DatabaseID>();
            var inactiveBuiltInTemplates = new HashSet<DatabaseID>((templates ?? System.Array.Empty<UnitBlueprint>())
                .Where(unit => unit?.Entity != null)
                .Select(unit => unit.Entity.GUID));
            var keys = new Dictionary<UnitBlueprint, string>();
            var displayed = new Dictionary<string, List<UnitBlueprint>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var unit in source)
            {
                // seen.Add returns false for a GUID already met, so the first occurrence of each
                // GUID wins and later ones are skipped.
                if (unit?.Entity == null || unit.UnitBase == null || !seen.Add(unit.Entity.GUID)) continue;
                // Built-in units that are also listed as templates are left out of the catalog.
                if (!unit.IsCustomUnit && inactiveBuiltInTemplates.Contains(unit.Entity.GUID)) continue;
                var displayedName = (name(unit) ?? "").Trim();
                if (!displayed.TryGetValue(displayedName, out var duplicates)) displayed[displayedName] = duplicates = new List<UnitBlueprint>();
                // Fingerprints are cached in keys, so each blueprint is serialized at most once
                // even when it is compared against many units sharing its name.
                string Key(UnitBlueprint candidate) => keys.TryGetValue(candidate, out var key) ? key : (keys[candidate] = Fingerprint(candidate));
                // For example, a second "Archer" whose fingerprint equals that of a kept "Archer"
                // is skipped. If the fingerprint differs, both are kept and the name appears twice
                // in the result.
                if (duplicates.Count > 0 && duplicates.Any(candidate => Key(candidate) == Key(unit))) continue;
                duplicates.Add(unit);
                distinct.Add(unit);
            }
            // OrderBy is a stable sort, so units with equal names keep their source order.
            return distinct.OrderBy(name, System.StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// GetField returns null for names the type lacks, and those are filtered out, so this
        /// array can hold fewer than six fields.
        /// </summary>
        private static readonly FieldInfo[] BehaviorFields = new[]
        {
            // These describe how the unit acts and are intentionally not editor appearance/stat sliders.
            "MovementComponents", "TargetingComponent", "vocalPathData", "deathPathData", "footPathData", "projectMarsData"
        }.Select(name => typeof(UnitBlueprint).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            .Where(field => field != null).ToArray();
        /// <summary>
        /// DeclaredOnly limits this to fields declared on UnitBlueprint itself. The ordinal sort
        /// fixes the order in which fields appear in the fingerprint text, so the same values
        /// always give the same string.
        /// </summary>
        internal static readonly FieldInfo[] ScalarFields = typeof(UnitBlueprint).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(field => field.FieldType.IsPrimitive || field.FieldType.IsEnum || field.FieldType == typeof(string))
            // Identity, cost and editor-state fields are neither fingerprinted nor captured/restored.
            .Where(field => field.Name != "cost" && field.Name != "calculatedCost" &&
                field.Name != "m_isSecret" && field.Name != "excludeFromOnlineMultiplayer" &&
                field.Name != "<FilePath>k__BackingField" &&
                field.Name != "<HasMissingComponents>k__BackingField" &&
                field.Name != "<IsCustomUnit>k__BackingField" &&
                field.Name != "<LocalClientOwnedCustomContent>k__BackingField" &&
                field.Name != "<ModID>k__BackingField" &&
                field.Name != "Name")
            .OrderBy(field => field.Name, System.StringComparer.Ordinal).ToArray();

        /// <summary>
        /// If any step throws, the result is built from the GUID instead. Because GUIDs are already
        /// unique in DistinctUnits, such a unit never matches another one and is always kept.
        /// </summary>
        internal static string Fingerprint(UnitBlueprint unit)
        {
            // Internal identity is ignored: built-ins can have
            // many different keys while still presenting one identical user-facing unit.
            try
            {
                // Clearing id, name, icon and rider here lets two blueprints that differ only in
                // those values produce the same JSON.
                var copy = unit.SerializedUnit(default); copy.m_id = default; copy.m_name = ""; copy.m_icon = ""; copy.m_hasRider = false; copy.m_rider = default;
                UnitDefaultsData.OmitCatalogMetadata(copy);
                UnitRiderData.OmitCatalog(copy);
                var values = new System.Text.StringBuilder(UnityEngine.JsonUtility.ToJson(copy));
                // Also fingerprint every primitive, string, and enum scalar field of the blueprint.
            foreach (var field in ScalarFields)
            {
                // Skipped because riders are fingerprinted below through their identities.
                if (field.Name == "m_hasCustomRider") continue;
                var value = field.GetValue(unit);
                values.Append('\n').Append(field.Name).Append('=').Append(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
            // Riders and mount contribute only their mod and ID numbers, for example "rider=3:17".
            // A null mount gives "mount=" with empty text.
            foreach (var rider in unit.UnitRiders ?? System.Array.Empty<UnitBlueprint>()) values.Append("\nrider=").Append(Identity(rider));
            values.Append("\nmount=").Append(Identity(unit.Mount));
            // Include the unit-behavior fields.
                foreach (var field in BehaviorFields)
                {
                    var value = field.GetValue(unit);
                    values.Append('\n').Append(field.Name).Append('=');
                    // Strings are enumerable too, so they are excluded here. Each element of a
                    // collection is written as its type name and JSON, with null elements written
                    // as "null".
                    if (value is System.Collections.IEnumerable items && !(value is string))
                        foreach (var item in items) values.Append(item?.GetType().FullName).Append(':').Append(item == null ? "null" : UnityEngine.JsonUtility.ToJson(item)).Append(';');
                    else values.Append(value?.GetType().FullName).Append(':').Append(value == null ? "null" : UnityEngine.JsonUtility.ToJson(value));
                }
                return values.ToString();
            }
            catch { return "unserialized:" + unit.Entity.GUID; }
        }

        private static string Identity(UnitBlueprint unit) { return unit?.Entity == null ? "" : unit.Entity.GUID.m_modID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + unit.Entity.GUID.m_ID.ToString(System.Globalization.CultureInfo.InvariantCulture); }

    }
}
