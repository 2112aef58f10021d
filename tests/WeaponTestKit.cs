// Helpers for the weapon tests: weapon and projectile assets kept under an inactive holder (as
// prefabs are), a unit editor with one body, the mod's panel controls found by their labels, and
// clean-up of everything made.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    /// <summary>A target that counts the damage it takes.</summary>
    public sealed class Dummy : Damagable
    {
        public float Taken;

        public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType) => Taken += damage;
    }

    internal sealed class WeaponKit : IDisposable
    {
        private static int s_next = 910000;
        private readonly List<Object> _made = new List<Object>();
        private readonly GameObject _assets;
        /// <summary>The database a loaded unit finds its weapons in.</summary>
        internal readonly DM.LandfallContentDatabase Database = new DM.LandfallContentDatabase();

        internal WeaponKit()
        {
            _assets = Keep(new GameObject("Weapon test assets"));
            _assets.SetActive(false);
        }

        internal T Keep<T>(T item) where T : Object
        {
            _made.Add(item);
            return item;
        }

        internal GameObject Asset(string name)
        {
            var asset = new GameObject(name);
            asset.transform.SetParent(_assets.transform, false);
            return asset;
        }

        internal GameObject Projectile(string name = "Arrow")
        {
            var asset = Asset(name);
            asset.AddComponent<ProjectileEntity>().Entity = new DatabaseEntity { GUID = new DatabaseID(-1, s_next++), Name = name };
            var hit = asset.AddComponent<ProjectileHit>();
            hit.allowedHits = 10;
            hit.stopOnMapHit = false;
            hit.destroyOnHit = false;
            Database.AddProjectile(asset);
            return asset;
        }

        internal GameObject Weapon<T>(string name, GameObject projectile = null) where T : Weapon
        {
            var asset = Asset(name);
            var item = asset.AddComponent<WeaponItem>();
            item.Entity.GUID = new DatabaseID(-1, s_next++);
            item.Entity.Name = name;
            var weapon = asset.AddComponent<T>();
            if (weapon is RangeWeapon range) range.ObjectToSpawn = projectile;
            Database.AddWeapon(asset);
            // The Creator's hand grids list the game's weapons.
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddWeapon(asset);
            return asset;
        }

        /// <summary>A unit editor with one body and an empty unit on show.</summary>
        internal UnitEditorManager Editor()
        {
            var body = Keep(ScriptableObject.CreateInstance<UnitBlueprint>());
            var manager = Keep(new GameObject("Weapon test editor")).AddComponent<UnitEditorManager>();
            manager.UnitBases = new[] { new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = body } };
            UnityEngine.EngineLoop.Run(1);
            manager.ClearUnit();
            return manager;
        }

        /// <summary>Spawns the unit in battle and returns its root.</summary>
        internal GameObject Spawn(UnitBlueprint unit, Team team = Team.Red)
        {
            foreach (var part in unit.Spawn(Vector3.zero, Quaternion.identity, team, out _)) Keep(part);
            return _made.OfType<GameObject>().Last(part => part.GetComponent<Unit>()?.unitBlueprint == unit);
        }

        /// <summary>The weapon of that kind on the unit whose item has the asset's id.</summary>
        internal static T Held<T>(GameObject unit, GameObject asset) where T : Component =>
            unit.GetComponentsInChildren<WeaponItem>().Single(item => item.Entity.GUID == asset.GetComponent<WeaponItem>().Entity.GUID)
                .GetComponent<T>();

        internal static Button Button(Component root, string label) =>
            root.GetComponentsInChildren<Button>(true).First(button => button.GetComponentInChildren<TMP_Text>(true)?.text == label);

        /// <summary>The input of the panel's row with that title; rows of later pages are built a frame at a time.</summary>
        internal static TMP_InputField Field(Component root, string row, string input = "Value")
        {
            for (int frame = 0; frame < 20; frame++)
            {
                var found = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(part => part.name == row)?.Find(input);
                if (found != null) return found.GetComponent<TMP_InputField>();
                UnityEngine.EngineLoop.Run(1);
            }
            throw new InvalidOperationException("No row " + row);
        }

        /// <summary>A unit with these weapons, as a saved unit file carrying a betterTracingWeapons payload.</summary>
        internal UnitBlueprint Unit(GameObject right, GameObject left, float damage = 1f)
        {
            var unit = Keep(ScriptableObject.CreateInstance<UnitBlueprint>());
            unit.Entity.GUID = new DatabaseID(-1, s_next++);
            unit.RightWeapon = right;
            unit.LeftWeapon = left;
            unit.damageMultiplier = damage;
            return unit;
        }

        /// <summary>The unit's file with the payload spliced in before its last brace, as the mod writes it.</summary>
        internal static string File(UnitBlueprint unit, string payload)
        {
            string json = JsonUtility.ToJson(unit.SerializedUnit());
            return payload == null ? json : json.Substring(0, json.LastIndexOf('}')) + ",\"betterTracingWeapons\":" + payload + "}";
        }

        /// <summary>A payload for the two hands' weapons (and their shots); each value is (hand, key, number).</summary>
        internal static string Payload(int version, GameObject right, GameObject left, params (int Hand, string Key, float Number)[] values)
        {
            string Ids(Func<GameObject, DatabaseID> id, Func<DatabaseID, int> part) =>
                "[" + part(id(right)) + "," + part(id(left)) + "]";
            DatabaseID Weapon(GameObject asset) => asset.GetComponent<WeaponItem>().Entity.GUID;
            DatabaseID Shot(GameObject asset) => asset.GetComponent<RangeWeapon>()?.ObjectToSpawn?.GetComponent<ProjectileEntity>()?.Entity.GUID ?? default;
            string List<T>(Func<(int Hand, string Key, float Number), T> part) => "[" + string.Join(",", values.Select(value => part(value))) + "]";
            return "{\"version\":" + version + ",\"weaponMods\":" + Ids(Weapon, id => id.m_modID) + ",\"weaponIds\":" + Ids(Weapon, id => id.m_ID) +
                ",\"projectileMods\":" + Ids(Shot, id => id.m_modID) + ",\"projectileIds\":" + Ids(Shot, id => id.m_ID) +
                ",\"hands\":" + List(value => value.Hand) + ",\"keys\":" + List(value => "\"" + value.Key + "\"") +
                ",\"numbers\":" + List(value => value.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "}";
        }

        /// <summary>Reads a unit file as the game does: the record from JSON, then the unit from the record.</summary>
        internal UnitBlueprint Load(string file) =>
            Keep(UnitBlueprint.DeserializedUnit(JsonUtility.FromJson<SerializedUnitBlueprint>(file), null, Database));

        /// <summary>What a physics query reports when a shot reaches the collider.</summary>
        internal static RaycastHit HitOn(Collider collider)
        {
            object hit = new RaycastHit { point = collider.transform.position };
            typeof(RaycastHit).GetField("m_Collider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(hit, collider);
            return (RaycastHit)hit;
        }

        internal static void Type(TMP_InputField field, string text)
        {
            field.text = text;
            field.onEndEdit.Invoke(text);
        }

        public void Dispose()
        {
            for (int index = _made.Count - 1; index >= 0; index--)
                if (_made[index] != null) Object.DestroyImmediate(_made[index]);
        }
    }
}
