// A unit editor on a body of its own, with items made for the test; Dispose removes all of it.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal sealed class Creator : IDisposable
    {
        private static int s_nextId = 76_000_000;
        private readonly List<Object> _made = new List<Object>();
        private readonly GameObject _root;
        internal readonly UnitEditorManager Manager;
        internal readonly GameObject Body;

        internal UnitEditorUIManager UI => Manager.UIManager;

        /// <summary>A folder for the test's own files, deleted on Dispose.</summary>
        internal readonly string Folder = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Game.Folder, Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The editor as its scene holds it: one body to build on.</summary>
        internal Creator(Action<GameObject> shapeBody = null)
        {
            Body = Keep(new GameObject("T6 Body"));
            Body.AddComponent<Unit>().Entity = new DatabaseEntity { GUID = new DatabaseID(-1, ++s_nextId), Name = "T6 Body" };
            shapeBody?.Invoke(Body);
            var body = Keep(ScriptableObject.CreateInstance<UnitBlueprint>());
            body.UnitBase = Body;
            _root = new GameObject("T6 Editor");
            _root.SetActive(false);
            Manager = _root.AddComponent<UnitEditorManager>();
            Manager.UnitBases = new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = body, BaseDisplayName = "T6 Body" } };
            _root.SetActive(true);
            EngineLoop.Run(2);
            Manager.RespawnUnit();
        }

        internal T Keep<T>(T made) where T : Object
        {
            _made.Add(made);
            return made;
        }

        /// <summary>An item prefab of the content database's kind T, with a database id of its own.</summary>
        internal T Item<T>(string name) where T : CharacterItem
        {
            var item = Keep(new GameObject(name)).AddComponent<T>();
            item.Entity.GUID = new DatabaseID(-1, ++s_nextId);
            item.Entity.Name = name;
            return item;
        }

        /// <summary>A unit in the user's units, named as given; removed again on Dispose.</summary>
        internal UnitBlueprint Unit(string name)
        {
            var unit = Keep(ScriptableObject.CreateInstance<UnitBlueprint>());
            unit.name = unit.Entity.Name = name;
            unit.Entity.GUID = new DatabaseID(-1, ++s_nextId);
            unit.UnitBase = Body;
            DM.ContentDatabase.Instance().AddUserUnitBlueprint(unit);
            _saved.Add(unit.Entity.GUID);
            return unit;
        }

        private readonly List<DatabaseID> _saved = new List<DatabaseID>();
        private readonly List<string> _files = new List<string>();

        /// <summary>Saves the unit as edited, as the save screen does; the saved unit is removed on Dispose.</summary>
        internal UnitBlueprint Save(string name)
        {
            UI.SetUnitName(name);
            Manager.SaveUnit();
            _saved.Add(Manager.GetCurrentID());
            UnitBlueprint saved = DM.ContentDatabase.Instance().GetUnitBlueprint(Manager.GetCurrentID());
            _files.Add(saved.FilePath);
            return saved;
        }

        /// <summary>An item the asset loader can find by its id, as saved units name it.</summary>
        internal T Loadable<T>(T item) where T : CharacterItem
        {
            DM.ContentDatabase.Instance().AssetLoader.AddAsset(item.Entity.GUID, item.gameObject);
            _loadable.Add(item.Entity.GUID);
            return item;
        }

        private readonly List<DatabaseID> _loadable = new List<DatabaseID>();

        internal List<UnitEditorManager.EquipedClothingWrapper> Clothes =>
            (List<UnitEditorManager.EquipedClothingWrapper>)HarmonyLib.AccessTools.Field(typeof(UnitEditorManager), "equipedClothes").GetValue(Manager);

        internal List<UnitEditorManager.EquipedSpecialAbility> Abilities =>
            (List<UnitEditorManager.EquipedSpecialAbility>)HarmonyLib.AccessTools.Field(typeof(UnitEditorManager), "equipedAbilities").GetValue(Manager);

        internal static Button Button(Component root, string name) =>
            root.GetComponentsInChildren<Button>(true).First(button => button.name == name);

        /// <summary>Goes back to the unit page and clicks the tab, then the control on it, as the player does.</summary>
        internal void Click(string tab, string control)
        {
            UI.EquipedClothing.BackToUnitPage();
            CreatorKit.Click(UI.UnitPage, tab);
            CreatorKit.Click(UI.UnitPage, control);
        }

        public void Dispose()
        {
            if (UnitEditorManager.isTestingUnit) Manager.StopTestingUnit();
            Object.DestroyImmediate(_root);
            UnitEditorManager.isTestingUnit = false;
            foreach (DatabaseID id in _saved) DM.ContentDatabase.Instance().UserContentDatabase.RemoveUnitBlueprint(id);
            foreach (DatabaseID id in _loadable) DM.ContentDatabase.Instance().AssetLoader.AddAsset(id, null);
            foreach (Object made in _made) if (made != null) Object.DestroyImmediate(made);
            foreach (string file in _files) System.IO.File.Delete(file);
            System.IO.Directory.Delete(Folder, true);
        }
    }
}
