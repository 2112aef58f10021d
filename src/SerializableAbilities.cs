/*
 * Serializes a unit blueprint, and when that throws NullReferenceException retries once without
 * child ability objects lacking a database entity, putting the original array back afterward.
 */
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Linq;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod {
    internal static class SerializableAbilities {
        /// <summary>
        /// Returns the same array instance when nothing is filtered, which lets callers detect no
        /// change by reference; null and empty inputs and null entries pass through.
        /// </summary>
        internal static GameObject[] Usable(
            GameObject[] assets,
            Func<GameObject, bool> unsaveable)
        {
            if (assets == null || assets.Length == 0)
                return assets;
            GameObject[] usable = assets.Where(asset => asset == null
                    || !unsaveable(asset))
                .ToArray();
            return usable.Length == assets.Length ? assets : usable;
        }
        // NullReference is Landfall's quiet sign that none of the three local
        // editor catalogs can resolve a live ability; that capability alone may be omitted.
        internal static bool NoDatabaseEntry(GameObject asset)
        {
            // True for a non-null asset whose SpecialAbility is missing or has no Entity.
            return asset != null
                && asset.GetComponent<SpecialAbility>()?.Entity == null;
        }
        internal static SerializedUnitBlueprint Serialize(UnitBlueprint blueprint)
        {
            try
            {
                return blueprint.SerializedUnit(default(DatabaseID));
            }
            catch (NullReferenceException)
            {
                GameObject[] assets = blueprint.objectsToSpawnAsChildren;
                GameObject[] usable = Usable(assets, NoDatabaseEntry);
                // Nothing was removed, so a retry would fail the same way; the original exception
                // is rethrown.
                if (usable == assets)
                    throw;
                blueprint.objectsToSpawnAsChildren = usable;
                // The finally puts the original array back even if the retry throws.
                try { return blueprint.SerializedUnit(default(DatabaseID)); }
                finally { blueprint.objectsToSpawnAsChildren = assets; }
            }
        }
    }
}
