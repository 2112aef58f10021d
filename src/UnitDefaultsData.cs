/*
 * Tracks which unit blueprints are copies of another unit and the DatabaseID each came from,
 * builds such copies, merges unedited parts back from a source, and carries copy data through
 * serialization. Duplicate and the editor factories produce copies and Mark them in a weak table
 * keyed by blueprint. MergeHiddenStats and MergeRecipe copy back what the user did not edit, and
 * Inherit passes the origin on. On save, CaptureSerialized builds a SerializedUnitDefaults for a
 * marked blueprint and ExtendJson appends it to that blueprint's JSON under JsonKey. On load,
 * ReadJson attaches the payload to the serialized object, and RestoreSerialized applies it to the
 * rebuilt blueprint and marks it again.
 */
using HarmonyLib;
using InControl;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.LevelEditor;
using Landfall.TABS.Workshop;
using Landfall.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitDefaultsData
    {
        private sealed class Origin
        {
            internal DatabaseID Id;
        }

        internal const string JsonKey = "betterTracingDefaults";
        /// <summary>
        /// Weak-keyed, so an entry goes away once its blueprint is collected; having an entry is
        /// exactly what IsCopy tests.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, Origin> Origins = new ConditionalWeakTable<UnitBlueprint, Origin>();
        /// <summary>
        /// Per-thread fallback for ExtendJson when the table lookup fails; CaptureSerialized,
        /// OmitCatalogMetadata and ExtendJson each clear or replace it, so it serves at most one
        /// following ExtendJson.
        /// </summary>
        [ThreadStatic] private static SerializedUnitDefaults s_snapshot;
        /// <summary>
        /// Id of the serialized blueprint the snapshot belongs to; ExtendJson uses the snapshot
        /// only when the ids match.
        /// </summary>
        [ThreadStatic] private static DatabaseID s_snapshotId;
        /// <summary>
        /// Copy data attached to serialized blueprints, filled by CaptureSerialized or ReadJson and
        /// read by ExtendJson and RestoreSerialized.
        /// </summary>
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, SerializedUnitDefaults> Serialized =
            new ConditionalWeakTable<SerializedUnitBlueprint, SerializedUnitDefaults>();
        /// <summary>
        /// AccessTools.Field yields null when a field name is absent, which is why Riders and
        /// PlacementMesh are used through ?. below.
        /// </summary>
        private static readonly FieldInfo Riders = AccessTools.Field(typeof(UnitBlueprint), "Riders");
        private static readonly FieldInfo Entity = AccessTools.Field(typeof(UnitBlueprint), "m_entity");
        private static readonly FieldInfo PlacementMesh = AccessTools.Field(typeof(UnitBlueprint), "m_placementMesh");
        private static readonly FieldInfo RightWeaponId = AccessTools.Field(typeof(UnitBlueprint), "m_rightWeaponDatabaseId");
        private static readonly FieldInfo LeftWeaponId = AccessTools.Field(typeof(UnitBlueprint), "m_leftWeaponDatabaseId");

        /// <summary>
        /// Only fields that exist on UnitBlueprint are kept, so these arrays can be shorter than
        /// the name lists.
        /// </summary>
        private static readonly FieldInfo[] VoiceFields = new[] { "vocalRef", "deathRef" }
            .Select(name => AccessTools.Field(typeof(UnitBlueprint), name))
            .Where(field => field != null)
            .ToArray();

        /// <summary>
        /// These values are cloned, merged and serialized as JSON with a copy; RestoreSerialized
        /// matches them back by field name.
        /// </summary>
        private static readonly FieldInfo[] ExtraFields = new[] {
            "vocalPathData", "deathPathData", "footPathData", "projectMarsData"
        }.Select(name => AccessTools.Field(typeof(UnitBlueprint), name))
            .Where(field => field != null)
            .ToArray();

        internal static void Mark(UnitBlueprint blueprint, DatabaseID source)
        {
            if (blueprint == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first; marking a blueprint again just replaces its id.
            Origins.Remove(blueprint);
            Origins.Add(blueprint, new Origin { Id = source });
        }

        internal static bool IsCopy(UnitBlueprint blueprint)
        {
            return blueprint != null && Origins.TryGetValue(blueprint, out _);
        }

        internal static void Inherit(UnitBlueprint blueprint, UnitBlueprint source)
        {
            if (blueprint == null) return;
            Origin origin = null;
            // The target takes the source's origin when the source is a copy; otherwise the
            // target's own mark is dropped, so after merging from an unmarked unit IsCopy(target)
            // is false.
            bool inherited = source != null && Origins.TryGetValue(source, out origin);
            DatabaseID id = inherited ? origin.Id : default;
            Origins.Remove(blueprint);
            if (inherited) Mark(blueprint, id);
        }

        /// <summary>
        /// Throws ArgumentException when the source lacks an entity or UnitBase, and
        /// InvalidOperationException when the recipe copy comes back null. The copy gets a fresh
        /// entity with a new ID and an empty unlock key, behaviors and extra data cloned through
        /// JSON, and its own rider, prop and spawn arrays.
        /// </summary>
        internal static UnitBlueprint Duplicate(UnitBlueprint source)
        {
            if (source?.Entity == null || source.UnitBase == null) throw new ArgumentException("This unit has no usable body.");
            UnitBlueprint copy = UnitFormationData.ResolveSource(UnitFormationData.CreateCopy(source, default));
            if (copy == null) throw new InvalidOperationException("Could not read the unit recipe.");
            DatabaseEntity entity = source.Entity.ShallowCopy();
            entity.GenerateNewID();
            entity.SetUnlockKey("");
            Entity.SetValue(copy, entity);
            copy.name = source.name;
            // A null list becomes an empty one; each component is cloned, so tuning the copy's
            // movement does not change the source's.
            copy.MovementComponents = (source.MovementComponents ?? new List<IMovementComponent>()).Select(CloneBehavior).ToList();
            copy.TargetingComponent = CloneBehavior(source.TargetingComponent);
            copy.VoicePitch = UnitDefaultsControls.EffectivePitch(source.VoicePitch);
            foreach (FieldInfo field in ExtraFields) field.SetValue(copy, CloneObject(field.GetValue(source)));
            PlacementMesh?.SetValue(copy, PlacementMesh.GetValue(source));
            copy.SetNoCustomRider();
            // The custom rider is cleared and the source's riders are placed in a new array, so
            // both list the same rider blueprints without sharing the array.
            Riders?.SetValue(copy, (source.UnitRiders ?? Array.Empty<UnitBlueprint>()).ToArray());
            copy.Mount = source.Mount;
            copy.m_props = (copy.m_props ?? Array.Empty<GameObject>()).ToArray();
            copy.m_propData = (copy.m_propData ?? Array.Empty<PropItemData>()).Select(ClonePropData).ToArray();
            copy.RightWeaponData = ClonePropData(copy.RightWeaponData);
            copy.LeftWeaponData = ClonePropData(copy.LeftWeaponData);
            copy.objectsToSpawnAsChildren = (copy.objectsToSpawnAsChildren ?? Array.Empty<GameObject>()).ToArray();
            UnitFormationData.Set(copy, UnitFormationData.Get(source));
            // Copies of copies keep the first origin: duplicating B, itself marked with original
            // A's GUID, marks the new copy with A's GUID rather than B's.
            Mark(copy, Origins.TryGetValue(source, out var origin) ? origin.Id : source.Entity.GUID);
            return copy;
        }

        /// <summary>
        /// A null input yields a default PropItemData rather than null; the colour and team-colour
        /// arrays are copied so the clone can be edited on its own.
        /// </summary>
        internal static PropItemData ClonePropData(PropItemData data)
        {
            return data == null ? new PropItemData() : new PropItemData
            {
                m_positionOffset = data.m_positionOffset, m_scale = data.m_scale, m_equip = data.m_equip,
                m_colors = (data.m_colors ?? Array.Empty<int>()).ToArray(), m_isTeamColor = (data.m_isTeamColor ?? Array.Empty<bool>()).ToArray()
            };
        }

        /// <summary>
        /// Stored weapon IDs are reset to an empty DatabaseID, the weapon and projectile references
        /// from edited are shared, and prop data is cloned.
        /// </summary>
        internal static void ReplaceWeapons(UnitBlueprint target, UnitBlueprint edited)
        {
            RightWeaponId.SetValue(target, new DatabaseID());
            LeftWeaponId.SetValue(target, new DatabaseID());
            target.RightWeapon = edited.RightWeapon;
            target.LeftWeapon = edited.LeftWeapon;
            target.RightWeaponData = ClonePropData(edited.RightWeaponData);
            target.LeftWeaponData = ClonePropData(edited.LeftWeaponData);
            target.rightProjectile = edited.rightProjectile;
            target.leftProjectile = edited.leftProjectile;
        }

        internal static UnitBlueprint CreateEditorRecipe(UnitBlueprint source)
        {
            UnitBlueprint copy = Duplicate(source);
            // Two-handed holding survives only without a left weapon; a two-handed source with a
            // left weapon yields a copy where it is false.
            copy.holdinigWithTwoHands = source.holdinigWithTwoHands && source.LeftWeapon == null;
            return copy;
        }

        /// <summary>
        /// Starts from Duplicate, then removes weapons, props, spawned children and riders, turns
        /// off custom cost and clears each per-unit data set, leaving only the body.
        /// </summary>
        internal static UnitBlueprint CreateEditorBody(UnitBlueprint source)
        {
            UnitBlueprint copy = Duplicate(source); copy.RightWeapon = copy.LeftWeapon = null;
            RightWeaponId.SetValue(copy, new DatabaseID()); LeftWeaponId.SetValue(copy, new DatabaseID());
            copy.RightWeaponData = copy.LeftWeaponData = null; copy.m_props = Array.Empty<GameObject>();
            copy.m_propData = Array.Empty<PropItemData>(); copy.objectsToSpawnAsChildren = Array.Empty<GameObject>();
            copy.SetNoCustomRider(); Riders?.SetValue(copy, Array.Empty<UnitBlueprint>());
            copy.useCustomCost = false; copy.forceCost = 0; UnitFormationData.Set(copy, null); UnitWeaponData.Set(copy, null);
            UnitAbilityData.Set(copy, null); FleeDistanceData.Set(copy, null); UnitBehaviourData.Set(copy, null);
            UnitBaseData.Set(copy, null); UnitRiderData.Set(copy, null); return copy;
        }

        private static T CloneBehavior<T>(T component)
        {
            return component == null ? default : (T)CloneObject(component);
        }

        private static object CloneObject(object value)
        {
            // Deep copy by a JsonUtility round trip under the runtime type; only what JsonUtility
            // serializes reaches the new object.
            return value == null ? null : JsonUtility.FromJson(JsonUtility.ToJson(value), value.GetType());
        }

        /// <summary>
        /// Copies each scalar stat from source to target except the ones the user controls, so
        /// hidden stats follow the source while edited ones stay.
        /// </summary>
        internal static void MergeHiddenStats(UnitBlueprint source, UnitBlueprint target, bool armControl, bool balanceControl, bool voiceChanged,
            bool turnControl = false, bool extendedControls = false)
        {
            foreach (FieldInfo field in UnitFormationCatalog.ScalarFields)
            {
                string name = field.Name;
                // Health, mass, size, speed, attack and damage multipliers, pitch, cost, rider,
                // random size, description and the two-hand flag always stay on target; the flags
                // add turn speed, arm limit, balance, targeting, animation and step values and
                // voice refs. Animation and step multipliers also stay when movement speed
                // differs, e.g. source 1 and target 1.5.
                if (name == "health" || name == "massMultiplier" || name == "sizeMultiplier" ||
                    name == "movementSpeedMuiltiplier" || name == "_attackSpeedMultiplier" || name == "_damageMultiplaier" ||
                    name == "voicePitch" || name == "useCustomCost" || name == "<customCost>k__BackingField" || name == "customCost" ||
                    name == "forceCost" || name == "m_hasCustomRider" || name == "forceNoRandomSize" || name == "unitDescription" ||
                    name == "holdinigWithTwoHands" || (name == "turnSpeed" && turnControl) ||
                    (extendedControls && (name == "targetingPriorityMultiplier" || name == "animationMultiplier" || name == "stepMultiplier")) ||
                    (name == "ArmLimitMultiplier" && armControl) || (name == "balanceMultiplier" && balanceControl) ||
                    ((name == "animationMultiplier" || name == "stepMultiplier") && target.movementSpeedMuiltiplier != source.movementSpeedMuiltiplier) ||
                    (voiceChanged && (name == "vocalRef" || name == "deathRef" || name == "footRef")))
                    continue;
                field.SetValue(target, field.GetValue(source));
            }
            UnitDefaultsNavigation.MergeTurning(source, target, turnControl);
        }

        /// <summary>
        /// Each flag marks a part the user changed; unchanged parts come back from source. sameBody
        /// governs the mount, placement mesh, random-size flag and the foot and projectMars data.
        /// </summary>
        internal static void MergeRecipe(UnitBlueprint source, UnitBlueprint target,
            bool movementChanged, bool targetingChanged, bool riderChanged,
            bool voiceChanged, bool sameBody = true)
        {
            // Assigned by reference, unlike in Duplicate, so target then shares the source's list
            // and component object.
            if (!movementChanged) target.MovementComponents = source.MovementComponents;
            if (!targetingChanged) target.TargetingComponent = source.TargetingComponent;
            if (!riderChanged)
            {
                target.SetNoCustomRider();
                Riders?.SetValue(target, (source.UnitRiders ?? Array.Empty<UnitBlueprint>()).ToArray());
            }
            if (sameBody) target.Mount = source.Mount;
            if (!voiceChanged)
            {
                target.voiceBundle = source.voiceBundle;
                foreach (FieldInfo field in VoiceFields) field.SetValue(target, field.GetValue(source));
            }
            foreach (FieldInfo field in ExtraFields)
                if (field.Name == "projectMarsData" || field.Name == "footPathData" ? sameBody : !voiceChanged)
                    field.SetValue(target, field.GetValue(source));
            if (sameBody)
            {
                PlacementMesh?.SetValue(target, PlacementMesh.GetValue(source));
                target.forceNoRandomSize = source.forceNoRandomSize;
            }
            // Runs last, so target ends up with the source's origin, or with no mark when the
            // source is not a copy.
            Inherit(target, source);
        }

        internal static void CaptureSerialized(UnitBlueprint blueprint, SerializedUnitBlueprint serialized)
        {
            // Unmarked blueprints only lose any stale entry and leave the snapshot null.
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            if (blueprint == null || !Origins.TryGetValue(blueprint, out Origin origin)) return;
            var copyStats = SerializedCopyStats.Capture(blueprint);
            var riders = blueprint.UnitRiders ?? Array.Empty<UnitBlueprint>();
            var data = new SerializedUnitDefaults
            {
                sourceMod = origin.Id.m_modID, sourceUnit = origin.Id.m_ID,
                fields = copyStats.fields, values = copyStats.values,
                riderMods = riders.Select(unit => unit?.Entity?.GUID.m_modID ?? 0).ToArray(),
                riderUnits = riders.Select(unit => unit?.Entity?.GUID.m_ID ?? 0).ToArray(), mountMod = blueprint.Mount?.Entity?.GUID.m_modID ?? 0,
                mountUnit = blueprint.Mount?.Entity?.GUID.m_ID ?? 0,
                movementJson = blueprint.MovementComponents?.Select(component => component == null ? "" : JsonUtility.ToJson(component)).ToArray(),
                targetingJson = blueprint.TargetingComponent == null ? "" : JsonUtility.ToJson(blueprint.TargetingComponent),
                extraFields = ExtraFields.Select(field => field.Name).ToArray(),
                extraJson = ExtraFields.Select(field =>
                {
                    object value = field.GetValue(blueprint);
                    return value == null ? "" : JsonUtility.ToJson(value);
                }).ToArray()
            };
            Serialized.Add(serialized, data);
            // Lets ExtendJson find the data when it gets a different serialized instance with the
            // same m_id.
            s_snapshotId = serialized.m_id;
            s_snapshot = data;
        }

        internal static void OmitCatalogMetadata(SerializedUnitBlueprint serialized)
        {
            // Drops any copy data for this object and the pending snapshot, so its next ExtendJson
            // adds nothing.
            if (serialized != null) Serialized.Remove(serialized);
            s_snapshot = null;
        }

        /// <summary>
        /// Inserts the copy data as one more top-level member before the last brace: {"name":"X"}
        /// becomes {"name":"X",\n"betterTracingDefaults":{...}\n}. Empty JSON, JSON without a
        /// closing brace, a non-blueprint value or no data leaves the text as it is.
        /// </summary>
        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            if (!Serialized.TryGetValue(serialized, out SerializedUnitDefaults data) && serialized.m_id == s_snapshotId)
                data = s_snapshot;
            // Cleared whether or not it was used, so a snapshot never carries over to a later
            // object.
            s_snapshot = null;
            if (data == null) return;
            int end = json.LastIndexOf('}');
            if (end < 0) return;
            json = json.Substring(0, end).TrimEnd() + ",\n\"" +
                   JsonKey + "\":" + JsonUtility.ToJson(data) + "\n}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            // The old entry is removed first, so JSON without a payload, or one that fails to
            // parse, leaves no copy data behind.
            Serialized.Remove(serialized);
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                string payload = UnitFormationData.ExtractPayload(json, JsonKey);
                if (payload == null) return;
                SerializedUnitDefaults data = JsonUtility.FromJson<SerializedUnitDefaults>(payload);
                // Only a version 1 payload is attached; parse errors are logged as warnings rather
                // than thrown.
                if (data != null && data.version == 1) Serialized.Add(serialized, data);
            }
            catch (Exception ex) { BetterTracingPlugin.LogPluginWarning("Could not read Defaults recipe: " + ex.Message); }
        }

        /// <summary>
        /// Stats are restored, riders and mount resolved from the stored ids, behaviors and extra
        /// fields overwritten from JSON, navigation repaired against the source, and the blueprint
        /// marked again.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint blueprint)
        {
            if (blueprint == null || serialized == null || !Serialized.TryGetValue(serialized, out SerializedUnitDefaults data)) return;
            new SerializedCopyStats { fields = data.fields, values = data.values }.Restore(blueprint);
            var riders = new List<UnitBlueprint>();
            // Pairs are read up to the shorter array, so when the lengths differ the trailing ids
            // are dropped.
            for (int index = 0; index < Math.Min(data.riderMods?.Length ?? 0, data.riderUnits?.Length ?? 0); index++)
                riders.Add(UnitFormationData.Resolve(new DatabaseID(data.riderMods[index], data.riderUnits[index])));
            blueprint.SetNoCustomRider(); Riders?.SetValue(blueprint, riders.ToArray());
            blueprint.Mount = UnitFormationData.Resolve(new DatabaseID(data.mountMod, data.mountUnit));
            // Components are matched by position, and each keeps its current runtime type; JSON
            // for a slot beyond the current list, or an empty string, is ignored.
            for (int index = 0; index < Math.Min(blueprint.MovementComponents?.Count ?? 0, data.movementJson?.Length ?? 0); index++)
            {
                object component = blueprint.MovementComponents[index];
                if (component != null && !string.IsNullOrEmpty(data.movementJson[index]))
                    TryRestore(data.movementJson[index], component.GetType(), value => blueprint.MovementComponents[index] = (IMovementComponent)value);
            }
            if (blueprint.TargetingComponent != null && !string.IsNullOrEmpty(data.targetingJson))
                TryRestore(data.targetingJson, blueprint.TargetingComponent.GetType(), value => blueprint.TargetingComponent = (ITargetingComponent)value);
            for (int index = 0; index < Math.Min(data.extraFields?.Length ?? 0, data.extraJson?.Length ?? 0); index++)
            {
                // Stored names no longer present in ExtraFields are skipped.
                FieldInfo field = ExtraFields.FirstOrDefault(candidate => candidate.Name == data.extraFields[index]);
                if (field != null && !string.IsNullOrEmpty(data.extraJson[index]))
                    TryRestore(data.extraJson[index], field.FieldType, value => field.SetValue(blueprint, value));
            }
            DatabaseID id = new DatabaseID(data.sourceMod, data.sourceUnit);
            UnitBlueprint source = UnitFormationData.Resolve(id);
            UnitDefaultsNavigation.Repair(blueprint, source);
            // The placement mesh is taken from the source only when both share the same UnitBase.
            if (source?.UnitBase == blueprint.UnitBase)
                PlacementMesh?.SetValue(blueprint, PlacementMesh.GetValue(source));
            // Marked with the stored id whether or not the source was found, so the blueprint is
            // serialized again with the same origin.
            Mark(blueprint, id);
        }

        private static void TryRestore(string json, Type type, Action<object> apply)
        {
            // Deserializes into the given type and hands the result to apply; a failure is logged
            // and the current value stays.
            try { apply(JsonUtility.FromJson(json, type)); }
            catch (Exception ex) { BetterTracingPlugin.LogPluginWarning("Could not restore Defaults behavior: " + ex.Message); }
        }
    }
}
