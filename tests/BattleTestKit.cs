// Helpers for the battle tests: a small unit body, blueprints that spawn it, the On/Off setting and engine messages.
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal static class BattleTestKit
    {
        /// <summary>
        /// A unit: Unit, UnitAPI, input, data and handlers on the root, a hip (the main rig) and a head,
        /// each a rigidbody with a collider. It stands one metre above its ground.
        /// </summary>
        internal static Unit Body(string name, Vector3 position, Team team = Team.Red)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            root.transform.position = position;
            Rigidbody hip = Part(root, "Hip", 1f), head = Part(root, "Head", 1.6f);
            root.AddComponent<RigidbodyHolder>();
            var data = root.AddComponent<DataHandler>();
            data.mainRig = hip;
            data.torso = data.hip = hip.transform;
            data.head = head.transform;
            data.isGrounded = true;
            data.distanceToGround = 1f;
            root.AddComponent<GeneralInput>();
            root.AddComponent<HealthHandler>();
            root.AddComponent<MovementHandler>();
            root.AddComponent<RotationHandler>();
            root.AddComponent<StandingHandler>();
            root.AddComponent<WeaponHandler>();
            root.AddComponent<Unit>().Team = team;
            root.AddComponent<Landfall.TABS.AI.UnitAPI>();
            root.SetActive(true);
            return root.GetComponent<Unit>();
        }

        private static Rigidbody Part(GameObject root, string name, float height)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = Vector3.up * height;
            part.AddComponent<CapsuleCollider>();
            return part.AddComponent<Rigidbody>();
        }

        /// <summary>A box collider of that size centred there: a floor (top at y = 0 by default) or a wall.</summary>
        internal static BoxCollider Box(string name, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
            return box;
        }

        internal static BoxCollider Floor(float top = 0f) => Box("Floor", new Vector3(0f, top - 0.5f, 0f), new Vector3(60f, 1f, 60f));

        internal static UnitBlueprint Blueprint(GameObject unitBase)
        {
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.UnitBase = unitBase;
            return blueprint;
        }

        internal static Unit Spawn(UnitBlueprint blueprint, Vector3 position, Team team = Team.Red, float scale = 1f)
        {
            blueprint.Spawn(position, Quaternion.identity, team, out Unit unit, scale);
            return unit;
        }

        /// <summary>Points the source's entity and data at the target, as the targeting and sight systems do.</summary>
        internal static void Aim(Unit source, Unit target)
        {
            var entity = source.GetComponent<GameObjectEntity>();
            entity.EntityManager.SetComponentData(entity.Entity, new HasTargetTag { Target = target.GetComponent<GameObjectEntity>().Entity });
            source.data.targetData = target.data;
            source.data.targetMainRig = target.data.mainRig;
        }

        /// <summary>The Settings › Gameplay row's value (0 = On, 1 = Off).</summary>
        internal static void Enable(bool on) =>
            BetterTracingPlugin.OnSettingChanged(new SettingsInstance { m_settingsKey = "Better Tracing", currentValue = on ? 0 : 1 });

        /// <summary>Sends an engine message (OnCollisionEnter, OnCollisionStay...) to a component.</summary>
        internal static object Send(object target, string message, params object[] arguments) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, arguments);

        internal static Collision Touch(Collider other, Vector3 point, Vector3 normal, float impulse = 0f) =>
            new Collision(other, Vector3.zero, normal * impulse, new ContactPoint(point, normal, null, other, 0f));

        internal static void Destroy(params Object[] objects)
        {
            foreach (Object item in objects)
                if (item != null) Object.DestroyImmediate(item is Component component ? component.gameObject : item);
        }
    }
}
