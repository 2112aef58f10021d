// Helpers for the Creator stats tests: unit bodies in the content database, a unit editor with its
// screen, the mod's buttons and stat cells found by name, the unit saved to its file and read back
// as the game reads it, and spawned units. Dispose removes all of it again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal sealed class CreatorKit : IDisposable
    {
        private static readonly FieldInfo BaseTable = typeof(LandfallContentDatabase).GetField("m_unitBases", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo UnitTable = typeof(LandfallContentDatabase).GetField("m_unitBlueprints", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly List<DatabaseID> _stockUnits = new List<DatabaseID>();
        private readonly List<Object> _objects = new List<Object>();
        private readonly List<DatabaseID> _bases = new List<DatabaseID>();
        private readonly List<DatabaseID> _units = new List<DatabaseID>();
        internal static ContentDatabase Database => ContentDatabase.Instance();
        internal UnitEditorManager Manager;
        /// <summary>The text of the unit file last written by SaveAndLoad.</summary>
        internal string Json;

        internal T Track<T>(T item) where T : Object { _objects.Add(item); return item; }

        private TeamColorPaletteData[] _teamColors;

        /// <summary>Gives the colour palette these team colours until Dispose.</summary>
        internal void TeamColors(params TeamColorPaletteData[] colors)
        {
            _teamColors = _teamColors ?? Database.GetUnitEditorColorPalette().TeamColors;
            Database.GetUnitEditorColorPalette().TeamColors = colors;
        }

        /// <summary>A body prefab: a Unit with a database id, its AI and its data; registered as a base unless told not to.</summary>
        internal GameObject Body(string name, int id, int mod = -1, bool register = true)
        {
            var body = Track(new GameObject(name));
            body.AddComponent<DataHandler>();
            body.AddComponent<Unit>().Entity = new DatabaseEntity(WorkshopContentType.Unit) { GUID = new DatabaseID(mod, id), Name = name };
            body.AddComponent<UnitAPI>();
            if (register)
            {
                Database.LandfallContentDatabase.AddUnitBase(body);
                _bases.Add(new DatabaseID(mod, id));
            }
            return body;
        }

        internal UnitBlueprint Blueprint(GameObject body, string name = null)
        {
            var blueprint = Track(ScriptableObject.CreateInstance<UnitBlueprint>());
            blueprint.name = blueprint.Entity.Name = name ?? body?.name ?? "Unit";
            blueprint.UnitBase = body;
            return blueprint;
        }

        /// <summary>A unit of the game (or of a mod, by its mod id) on the body, in the content database.</summary>
        internal UnitBlueprint StockUnit(GameObject body, string name, int id, int mod = -1)
        {
            var unit = Blueprint(body, name);
            unit.Entity.GUID = new DatabaseID(mod, id);
            Database.LandfallContentDatabase.AddUnitBlueprint(unit);
            _stockUnits.Add(unit.Entity.GUID);
            return unit;
        }

        /// <summary>An editor whose base choices are the given bodies, with its screen on the unit page.</summary>
        internal UnitEditorManager Editor(params GameObject[] bodies)
        {
            var root = Track(new GameObject("Editor"));
            root.SetActive(false);
            Manager = root.AddComponent<UnitEditorManager>();
            Manager.UnitBases = bodies.Select(body => new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = Blueprint(body), BaseDisplayName = body.name }).ToArray();
            root.SetActive(true);
            // A new unit on the first body, with its preview, as the creator opens.
            Manager.ClearUnit();
            EngineLoop.Run(3);
            return Manager;
        }

        internal static Button Button(Component root, string name) =>
            root.GetComponentsInChildren<Button>(true).Last(button => button.gameObject.activeInHierarchy
                && (button.name == name || button.GetComponentInChildren<TMPro.TMP_Text>(true)?.text == name));

        internal static void Click(Component root, string name)
        {
            Button(root, name).onClick.Invoke();
            EngineLoop.Run(1);
        }

        /// <summary>The cells the content grid shows.</summary>
        internal static UnitEditorItemCell[] Cells(UnitEditorManager manager) =>
            manager.UIManager.contentGrid.contentParent.GetComponentsInChildren<UnitEditorItemCell>();

        /// <summary>From the unit page, clicks the tab and the control that open the content grid, then the item's cell.</summary>
        internal static void Pick(UnitEditorManager manager, string tab, string control, CharacterItem item)
        {
            manager.UIManager.EquipedClothing.BackToUnitPage();
            Click(manager.UIManager.UnitPage, tab);
            Click(manager.UIManager.UnitPage, control);
            Cells(manager).Single(cell => cell.Item == item).OnPointerClick(null);
            EngineLoop.Run(1);
        }

        /// <summary>The number field of the mod's row whose name text reads so.</summary>
        internal static TMPro.TMP_InputField Field(Component root, string name) =>
            root.GetComponentsInChildren<TMPro.TMP_Text>().Single(text => text.name == "Name" && text.text == name)
                .transform.parent.GetComponentInChildren<TMPro.TMP_InputField>();

        internal static UnitEditorStatCell Cell(Component root, string stat) =>
            root.GetComponentsInChildren<UnitEditorStatCell>().Single(cell => cell.m_NameText.LocaleID == stat);

        /// <summary>Types the text into the stat's field and ends the edit, as the player does.</summary>
        internal static void Type(Component root, string stat, string text) => Cell(root, stat).m_InputField.onEndEdit.Invoke(text);

        /// <summary>Saves the edited unit under the name among the user's units; returns its file.</summary>
        internal string Save(string name)
        {
            Manager.UIManager.SetUnitName(name);
            Manager.SaveUnit();
            var id = Manager.GetCurrentID();
            _units.Add(id);
            return Database.UserContentDatabase.GetUnitBlueprint(id).FilePath;
        }

        /// <summary>Reads a unit file back as the game loads user units.</summary>
        internal UnitBlueprint Load(string path)
        {
            Json = File.ReadAllText(path);
            var data = (SerializedUnitBlueprint)JsonUtility.FromJson(Json, typeof(SerializedUnitBlueprint));
            return Track(UnitBlueprint.DeserializedUnit(data, Database.AssetLoader, Database.LandfallContentDatabase));
        }

        /// <summary>Spawns the unit for battle and starts its AI.</summary>
        internal Unit Spawn(UnitBlueprint blueprint, Team team = Team.Red)
        {
            var objects = blueprint.Spawn(Vector3.zero, Quaternion.identity, team, out Unit unit);
            foreach (var item in objects) Track(item);
            unit.GetComponent<UnitAPI>().InitializeECSUnit();
            return unit;
        }

        public void Dispose()
        {
            if (_teamColors != null) Database.GetUnitEditorColorPalette().TeamColors = _teamColors;
            for (var index = _objects.Count - 1; index >= 0; index--)
                if (_objects[index] != null) Object.DestroyImmediate(_objects[index]);
            var bases = (Dictionary<DatabaseID, GameObject>)BaseTable.GetValue(Database.LandfallContentDatabase);
            foreach (var id in _bases) bases.Remove(id);
            var units = (Dictionary<DatabaseID, UnitBlueprint>)UnitTable.GetValue(Database.LandfallContentDatabase);
            foreach (var id in _stockUnits) units.Remove(id);
            foreach (var id in _units)
            {
                var path = Database.UserContentDatabase.GetUnitBlueprint(id)?.FilePath;
                Database.UserContentDatabase.RemoveUnitBlueprint(id);
                if (path != null && File.Exists(path)) File.Delete(path);
            }
        }
    }

    /// <summary>A component of this assembly that ModComponentSpecs records describe while it lives.</summary>
    public class SpecProbe : MonoBehaviour
    {
        public float hitInterval = 1f, hitChance = .5f, blastDamage = 10f, spawnCount = 3f, reach = 2f, big = 500f;
        public bool armed;
        public int shots = 2;
        public string title = "x";
    }

    public sealed class DerivedSpecProbe : SpecProbe
    {
        public float extra = 1f;
    }

    /// <summary>Registers records for the probe types (assembly "tests") and removes them again.</summary>
    internal sealed class SpecProbes : IDisposable
    {
        private static readonly FieldInfo Specs = typeof(ModComponentSpecs).GetField("Specs", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo ByType = typeof(ModComponentSpecs).GetField("ByType", BindingFlags.Static | BindingFlags.NonPublic);
        internal readonly DerivedSpecProbe Probe;

        internal SpecProbes()
        {
            ModComponentSpecs.AddSpec("tests", "Tabs.PersistentHealth.Mod.Tests.DerivedSpecProbe", "extra", "Extra", "", WeaponCategory.Handling);
            ModComponentSpecs.AddFields("tests", "SpecProbe", WeaponCategory.Effects, ("hitInterval", "Hit interval"), ("hitChance", "Hit chance"),
                ("blastDamage", "Blast damage"), ("spawnCount", "Spawn count"), ("reach", "Reach distance"));
            ModComponentSpecs.AddSpec("tests", "SpecProbe", "armed", "Armed", "", WeaponCategory.Combat, 0f, 50f);
            ModComponentSpecs.AddSpec("tests", "SpecProbe", "shots", "Shots", "", WeaponCategory.Projectiles, 0f, 10f, .5f);
            ModComponentSpecs.AddSpec("tests", "SpecProbe", "title", "Title", "", WeaponCategory.Combat);
            ModComponentSpecs.AddSpec("tests", "SpecProbe", "missing", "Missing", "", WeaponCategory.Combat);
            ModComponentSpecs.AddSpec("tests", "SpecProbe", "big", "Big", "", WeaponCategory.Combat, 0f, 100f);
            Probe = new GameObject("Spec probe").AddComponent<DerivedSpecProbe>();
        }

        public void Dispose()
        {
            Object.DestroyImmediate(Probe.gameObject);
            var specs = (System.Collections.IList)Specs.GetValue(null);
            for (var index = specs.Count - 1; index >= 0; index--)
                if ((string)specs[index].GetType().GetField("Assembly", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(specs[index]) == "tests") specs.RemoveAt(index);
            var byType = (System.Collections.IDictionary)ByType.GetValue(null);
            byType.Remove(typeof(DerivedSpecProbe));
        }
    }
}
