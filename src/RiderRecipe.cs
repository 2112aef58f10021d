/*
 * Stores a rider unit blueprint as JSON and rebuilds a blueprint from it on demand, caching the
 * first successful result. Capture builds that JSON from a temporary duplicate of a blueprint.
 */
using DM;
using Landfall.TABS;
using UnityEngine;

#nullable disable
namespace Tabs.PersistentHealth.Mod;

internal sealed class RiderRecipe
{
    internal readonly string Json;
    internal readonly int Hash;
    private UnitBlueprint _blueprint;

    internal RiderRecipe(string json)
    {
        // The hash is computed once from the JSON string, so equal JSON gives equal hashes.
        Json = json; Hash = json.GetHashCode();
    }

    internal UnitBlueprint Resolve()
    {
        // Failures and null deserializations are not cached, so each later call tries again.
        if (_blueprint != null) return _blueprint;
        try
        {
            var database = ContentDatabase.Instance();
            SerializedUnitBlueprint serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(Json);
            return serialized == null ? null : _blueprint = UnitBlueprint.DeserializedUnit(serialized, database.AssetLoader, database.LandfallContentDatabase);
        }
        catch (System.Exception ex) { BetterTracingPlugin.LogPluginWarning("Could not read this parent's rider copy: " + ex.Message); return null; }
    }

    internal static string Capture(UnitBlueprint source)
    {
        UnitBlueprint clone = UnitDefaultsData.Duplicate(source);
        // Rider data read from the source is set on the duplicate before serializing; the finally
        // block destroys the duplicate even if serializing throws.
        try { UnitRiderData.Set(clone, UnitRiderData.From(source)); return JsonUtility.ToJson(clone.SerializedUnit()); }
        finally { Object.Destroy(clone); }
    }
}
