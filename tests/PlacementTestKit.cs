// Helpers for the placement, faction and persistence tests: units and factions, taking them back out of
// the content database, code-built buttons, and a unit record in the shape a StayCombatFix build saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal static class PlacementKit
    {
        internal const int ModId = 7007;

        internal static ContentDatabase Db => ContentDatabase.Instance();

        internal static DatabaseID Id(int id) => new DatabaseID(ModId, id);

        internal static UnitBlueprint Unit(string name, int id, GameObject body = null, float health = 100f)
        {
            var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.name = unit.Entity.Name = name;
            unit.Entity.GUID = Id(id);
            unit.UnitBase = body;
            unit.health = health;
            return unit;
        }

        internal static Faction Faction(string name, int id, params UnitBlueprint[] units)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = faction.Entity.Name = name;
            faction.Entity.GUID = Id(id);
            faction.Units = units;
            faction.IsCustom = true;
            return faction;
        }

        /// <summary>The unit the game builds from a saved record.</summary>
        internal static UnitBlueprint Load(SerializedUnitBlueprint record) =>
            UnitBlueprint.DeserializedUnit(record, Db.AssetLoader, Db.LandfallContentDatabase);

        /// <summary>Takes an entry out of one of the database's id tables (they have no public remove).</summary>
        internal static void Forget(object database, string table, DatabaseID id) =>
            ((IDictionary)AccessTools.Field(database.GetType(), table).GetValue(database)).Remove(id);

        internal static void Click(Component root, string name) =>
            root.GetComponentsInChildren<Button>(true).Single(button => button.name == name).onClick.Invoke();
    }
}

namespace StayCombatFix.UnitMarker
{
    /// <summary>A unit record as a StayCombatFix build kept it: the game's fields plus named extra fields.</summary>
    [Serializable]
    public class ExtraSerializedUnit : SerializedUnitBlueprint
    {
        public List<string> extraFieldNames = new List<string>();
        public List<string> extraFieldValues = new List<string>();

        public void AddData(string name, string value)
        {
            extraFieldNames.Add(name);
            extraFieldValues.Add(value);
        }
    }
}
