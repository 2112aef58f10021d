// Helpers for the ability, spawner and flee tests: unit bodies, an editor with a body, controls found by label.
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal static class AbilityTestKit
    {
        /// <summary>An ability prefab with a database id and a DelayEvent of the given delay.</summary>
        internal static GameObject Ability(string name, int id, float delay)
        {
            var ability = new GameObject(name);
            ability.AddComponent<SpecialAbility>().Entity.GUID = new DatabaseID(-1, id);
            ability.AddComponent<DelayEvent>().delay = delay;
            return ability;
        }

        /// <summary>A unit body prefab: an API, input, data with a main rig, hands, and the Unit.</summary>
        internal static GameObject Body(string name)
        {
            var body = new GameObject(name);
            body.AddComponent<UnitAPI>();
            body.AddComponent<GeneralInput>();
            var data = new GameObject("Data");
            data.transform.SetParent(body.transform);
            new GameObject("Hip").AddComponent<Rigidbody>().transform.SetParent(data.transform);
            data.AddComponent<DataHandler>();
            new GameObject("Hands").AddComponent<WeaponHandler>().transform.SetParent(body.transform);
            body.AddComponent<Unit>();
            return body;
        }

        /// <summary>A user unit with its own body, in the content database.</summary>
        internal static UnitBlueprint Unit(string name, int id)
        {
            var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.name = unit.Entity.Name = name;
            unit.Entity.GUID = new DatabaseID(-1, id);
            unit.UnitBase = Body(name + " body");
            DM.ContentDatabase.Instance().AddUserUnitBlueprint(unit);
            return unit;
        }

        /// <summary>A unit editor on a plain body, started, so the preview unit and its abilities spawn.</summary>
        internal static UnitEditorManager Editor()
        {
            var manager = new GameObject("Editor").AddComponent<UnitEditorManager>();
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.UnitBase = Body("Editor body");
            manager.UnitBases = new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = blueprint } };
            manager.SwitchUnitBase(0);
            EngineLoop.Run(1);
            return manager;
        }

        /// <summary>Opens the page of an equipped ability as the player does: back to the unit page, its CLOTHES tab, the ability's cell.</summary>
        internal static UnitEditorEquipedClothing OpenAbility(UnitEditorManager manager, int index)
        {
            manager.UIManager.EquipedClothing.BackToUnitPage();
            Button(manager.UIManager.UnitPage, "CLOTHES").onClick.Invoke();
            EngineLoop.Run(1);
            manager.UIManager.EquipedAbilityGrid.GetComponentsInChildren<UnitEditorEquipedAbilityCell>()[index].OnPointerClick(null);
            return manager.UIManager.EquipedClothing;
        }

        internal static Button Button(Component root, string label) =>
            root.GetComponentsInChildren<Button>().First(button => button.GetComponentInChildren<TMP_Text>()?.text == label);

        internal static TMP_InputField Input(Component root, string row) =>
            root.GetComponentsInChildren<TMP_InputField>().First(input => input.transform.parent.name == row);

        internal static string Text(Component root, string name) =>
            root.GetComponentsInChildren<TMP_Text>().First(text => text.name == name).text;

        internal static void Destroy(params Object[] objects)
        {
            foreach (Object item in objects)
                if (item != null) Object.DestroyImmediate(item);
        }

        /// <summary>Destroys the editor with its body, and a user unit with its body, leaving the database as it was.</summary>
        internal static void Close(UnitEditorManager manager)
        {
            UnitBlueprint body = manager.UnitBases[0].UnitBaseBlueprint;
            Destroy(manager.gameObject, body.UnitBase, body);
            // The editor's preview is destroyed at the end of a frame, so it goes before the next test.
            EngineLoop.Run(1);
        }

        internal static void Remove(UnitBlueprint unit)
        {
            DM.ContentDatabase.Instance().UserContentDatabase.RemoveUnitBlueprint(unit.Entity.GUID);
            Destroy(unit.UnitBase, unit);
        }
    }
}
