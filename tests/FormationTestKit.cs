// Shared set-up for the rider and formation tests: bodies with seats, units, a unit editor and its
// controls, and the clean-up of everything a test created.
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal sealed class FormationWorld : IDisposable
    {
        private static int s_next = 1000;
        private readonly List<UnityEngine.Object> _objects = new List<UnityEngine.Object>();
        private readonly List<DatabaseID> _units = new List<DatabaseID>();

        internal static DatabaseID NewId() => new DatabaseID(-77, ++s_next);

        /// <summary>
        /// A body asset: a Unit with its own id, a DataHandler with a hip and (unless handless) hands, and one
        /// MountPos per seat. The asset loader finds it by id, as it finds a saved unit's body.
        /// </summary>
        internal GameObject Body(string name, params MountPos.MountType[] seats) => Body(name, true, seats);

        internal GameObject Body(string name, bool hands, params MountPos.MountType[] seats)
        {
            var body = Track(new GameObject(name));
            body.AddComponent<Unit>().Entity = new DatabaseEntity { GUID = NewId(), Name = name };
            var handler = Child(body, "Data", Vector3.zero).AddComponent<DataHandler>();
            handler.hip = Child(body, "Hip", Vector3.up).transform;
            if (hands) handler.rightHand = Child(body, "RightHand", Vector3.right).transform;
            for (var i = 0; i < seats.Length; i++)
                Child(body, "Seat" + i, new Vector3(i % 2 == 0 ? .5f : -.5f, 1.5f, 1f - i)).AddComponent<MountPos>().mountType = seats[i];
            ContentDatabase.Instance().AssetLoader.AddAsset(body.GetComponent<Unit>().Entity.GUID, body);
            return body;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }

        /// <summary>A user unit on the body, kept among the user's units until the test ends.</summary>
        internal UnitBlueprint Unit(string name, GameObject body, float health = 100f)
        {
            var unit = Blueprint(name, body, health);
            ContentDatabase.Instance().AddUserUnitBlueprint(unit);
            _units.Add(unit.Entity.GUID);
            return unit;
        }

        /// <summary>A blueprint that no database lists.</summary>
        internal UnitBlueprint Blueprint(string name, GameObject body, float health = 100f)
        {
            var unit = Track(ScriptableObject.CreateInstance<UnitBlueprint>());
            unit.name = name;
            unit.Entity.Name = name;
            unit.Entity.GUID = NewId();
            unit.UnitBase = body;
            unit.health = health;
            return unit;
        }

        /// <summary>A unit editor on the given bodies, with its screen started on a new unit of the first body.</summary>
        internal UnitEditorManager Editor(params GameObject[] bodies)
        {
            if (EventSystem.current == null) Track(new GameObject("EventSystem")).AddComponent<EventSystem>();
            var root = Track(new GameObject("UnitEditor"));
            root.SetActive(false);
            var manager = root.AddComponent<UnitEditorManager>();
            manager.UnitBases = bodies.Select(body => new UnitEditorManager.UnitBaseWrapper
            {
                UnitBaseBlueprint = Blueprint(body.name, body),
                BaseDisplayName = body.name
            }).ToArray();
            root.SetActive(true);
            UnityEngine.EngineLoop.Run(3);
            manager.ClearUnit();
            return manager;
        }

        /// <summary>Spawns the unit at the origin and keeps every spawned object for the clean-up.</summary>
        internal Unit[] Spawn(UnitBlueprint blueprint, Vector3 position = default)
        {
            var spawned = blueprint.Spawn(position, Quaternion.identity, Team.Red, out _, 1f, false, true);
            foreach (var item in spawned) Track(item);
            return spawned.Select(item => item.GetComponent<Unit>()).ToArray();
        }

        internal T Track<T>(T item) where T : UnityEngine.Object
        {
            _objects.Add(item);
            return item;
        }

        public void Dispose()
        {
            foreach (var id in _units) ContentDatabase.Instance().UserContentDatabase.RemoveUnitBlueprint(id);
            for (var i = _objects.Count - 1; i >= 0; i--)
                if (_objects[i] != null) UnityEngine.Object.DestroyImmediate(_objects[i]);
            UnitEditorManager.isTestingUnit = false;
            // Lets the objects whose Destroy the clean-up deferred go too.
            UnityEngine.EngineLoop.Run(1);
        }
    }

    /// <summary>What a player does on the editor's screen.</summary>
    internal static class Ui
    {
        internal static string Label(Component control) =>
            control.GetComponentInChildren<TMP_Text>(true)?.text ?? "";

        /// <summary>The active button under root whose label starts with the text.</summary>
        internal static Button Button(Component root, string label) =>
            root.GetComponentsInChildren<Button>().First(button => Label(button).StartsWith(label, StringComparison.Ordinal));

        internal static void Click(Component root, string label) => Button(root, label).onClick.Invoke();

        /// <summary>The active object of that name under root.</summary>
        internal static Transform Find(Component root, string name) =>
            root.GetComponentsInChildren<Transform>().First(child => child.name == name);

        internal static void ClickNamed(Component root, string name) => Find(root, name).GetComponent<Button>().onClick.Invoke();

        /// <summary>Clicks the base page's Movement or Targeting row until it shows the choice.</summary>
        internal static void Choose(UnitEditorManager manager, string row, string choice)
        {
            var content = manager.UIManager.BasePage.contentParent;
            for (var clicks = 0; clicks < 20 && content.Find(row + "Name").GetComponent<LocalizeText>().LocaleID != choice; clicks++)
                content.Find(row + "Type/Button").GetComponent<Button>().onClick.Invoke();
        }

        /// <summary>Types into the field and leaves it.</summary>
        internal static void Type(TMP_InputField input, string text)
        {
            input.text = text;
            input.onEndEdit.Invoke(text);
        }

        /// <summary>Types into the input field whose parent has that name.</summary>
        internal static void Type(Component root, string parent, string text) =>
            Type(root.GetComponentsInChildren<TMP_InputField>().First(input => input.transform.parent.name == parent), text);

        /// <summary>Types the value into the named stat of a stats page.</summary>
        internal static void Stat(Component page, string name, string value) =>
            Type(page.GetComponentsInChildren<UnitEditorStatCell>(true).First(cell => cell.m_NameText.LocaleID == name).m_InputField, value);

        /// <summary>Picks the named unit in the list screen once it has filled.</summary>
        internal static void Pick(UnitEditorManager manager, string unit)
        {
            UnityEngine.EngineLoop.Run(3);
            manager.UIManager.listSelectScreen.SpawnedItems.OfType<UnitEditorRiderSelectCell>()
                .First(cell => cell.m_unitName.text == unit).onClick.Invoke();
        }

        /// <summary>Drags the object with the left button to the point, as the event system would.</summary>
        internal static void Drag(Transform from, Vector3 to)
        {
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerId = 1, position = from.position };
            foreach (var handler in from.GetComponents<IBeginDragHandler>()) handler.OnBeginDrag(data);
            UnityEngine.EngineLoop.Run(1);
            data.position = to;
            foreach (var handler in from.GetComponents<IDragHandler>()) handler.OnDrag(data);
            foreach (var handler in from.GetComponents<IEndDragHandler>()) handler.OnEndDrag(data);
        }
    }
}
