/*
 * Keeps formation data beside unit blueprints, editor sessions and serialized blueprints in weak
 * tables, and carries it through the game's save and load with Harmony postfixes. Serializing a
 * blueprint clones its formation onto the serialized object and into a thread-static snapshot. The
 * patched JsonUtility.ToJson then appends that formation as an extra member before the closing
 * brace. On load, the FromJson and FromJsonOverwrite postfixes scan the raw JSON for that member
 * and attach the restored formation to the serialized object, and the DeserializedUnit postfix
 * moves it onto the new blueprint. Every patch also calls the other data classes in a fixed order.
 */
namespace Tabs.PersistentHealth.Mod
{
    using DM;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.UnitEditor;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    internal static class UnitFormationData
    {
        /// <summary>
        /// Member name appended to serialized blueprint JSON; ReadJson and ExtractPayload look for
        /// it wrapped in quotes.
        /// </summary>
        internal const string JsonKey = "betterTracingFormation";
        /// <summary>
        /// Member name under which CreateCopy appends captured stats to a copy's JSON;
        /// ResolveSource reads it back.
        /// </summary>
        private const string CopyStatsKey = "betterTracingCopyStats";
        /// <summary>
        /// Weak tables hold no strong reference to their keys, so an entry lives only as long as
        /// its blueprint, editor or serialized object.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitFormation> Blueprints = new();
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitFormation> Editors = new();
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitFormation> Serialized = new();
        /// <summary>
        /// Fallback for ExtendJson when the object passed to ToJson is not the instance in the
        /// Serialized table but carries the captured id; cleared after one ToJson call.
        /// </summary>
        [ThreadStatic]
        private static UnitFormation s_serializationSnapshot;
        [ThreadStatic]
        private static DatabaseID s_serializationId;

        /// <summary>
        /// Returns the stored instance itself, not a clone, so callers that change it change the
        /// blueprint's data; null for a null blueprint or no entry.
        /// </summary>
        internal static UnitFormation Get(UnitBlueprint blueprint)
        {
            return blueprint != null && Blueprints.TryGetValue(blueprint, out UnitFormation value) ? value : null;
        }

        /// <summary>
        /// Creates an empty formation on first use and keeps it, so editor edits land on this live
        /// instance.
        /// </summary>
        internal static UnitFormation ForEditor(UnitEditorManager manager)
        {
            return Editors.GetValue(manager, _ => new UnitFormation());
        }

        /// <summary>
        /// Stores a clone so later edits to the caller's object do not reach the blueprint. Null
        /// data just removes the entry. The Remove comes first because ConditionalWeakTable.Add
        /// throws on an existing key.
        /// </summary>
        internal static void Set(UnitBlueprint blueprint, UnitFormation data)
        {
            if (blueprint == null)
            {
                return;
            }

            Blueprints.Remove(blueprint);
            if (data != null)
            {
                Blueprints.Add(blueprint, data.Clone());
            }
        }

        /// <summary>
        /// The editor works on a clone, so edits reach the blueprint only when GetBlueprint's
        /// postfix copies them back.
        /// </summary>
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            Editors.Remove(manager);
            Editors.Add(manager, Get(blueprint)?.Clone() ?? new UnitFormation());
            UnitFormationEditor.Find(manager)?.Refresh();
        }

        /// <summary>
        /// Unlike LoadEditor, stores the given instance without cloning.
        /// </summary>
        internal static void RestoreEditor(UnitEditorManager manager, UnitFormation formation)
        {
            Editors.Remove(manager);
            Editors.Add(manager, formation ?? new UnitFormation());
        }

        /// <summary>
        /// Transient UI is cancelled while the old formation is still attached; the second Find
        /// refreshes against the emptied state.
        /// </summary>
        internal static void ClearEditor(UnitEditorManager manager)
        {
            UnitFormationEditor.Find(manager)?.CancelTransientUI();
            Editors.Remove(manager);
            UnitFormationEditor.Find(manager)?.Refresh();
        }

        internal static UnitBlueprint Resolve(DatabaseID id)
        {
            try
            {
                // A default id returns null without touching the database; any lookup exception is
                // logged and also yields null.
                return id == default(DatabaseID) ? null :
                    ContentDatabase.Instance()?.GetUnitBlueprint(id);
            }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning($"Could not resolve formation unit {id}: {error.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a member whose copyJson holds the whole serialized blueprint plus its captured
        /// stats, so the copy can be rebuilt without the original.
        /// </summary>
        internal static FormationMember CreateCopy(UnitBlueprint blueprint, DatabaseID original = default)
        {
            SerializedUnitBlueprint serialized = blueprint.SerializedUnit();
            // SerializedUnit's postfix has just attached the blueprint's own formation. Replacing
            // it and the snapshot with empty formations keeps that formation out of the copy's
            // JSON.
            Serialized.Remove(serialized);
            Serialized.Add(serialized, new UnitFormation());
            s_serializationSnapshot = new UnitFormation();
            string json = JsonUtility.ToJson(serialized);
            // The stats member replaces the final brace: {"a":1} becomes
            // {"a":1,\n"betterTracingCopyStats":{...}\n}.
            int end = json.LastIndexOf('}');
            string stats = JsonUtility.ToJson(SerializedCopyStats.Capture(blueprint));
            var member = new FormationMember
            {
                unit = original != default ? original : blueprint.Entity.GUID,
                copyJson = json.Substring(0, end).TrimEnd() +
                    $",\n\"{CopyStatsKey}\":{stats}\n}}"
            };

            // Resolving at once proves the JSON rebuilds, and caches the blueprint in
            // CopyBlueprint; failure throws instead of returning an unusable member.
            UnitBlueprint copy = ResolveMember(member);
            if (copy == null)
            {
                throw new InvalidOperationException("Could not create a copy of this unit.");
            }

            CopyIcon(blueprint, copy);
            return member;
        }

        /// <summary>
        /// Each layer takes the previous result: source blueprint, then equipment data, then
        /// ability overrides, then stats.
        /// </summary>
        internal static UnitBlueprint ResolveMember(FormationMember member)
        {
            UnitBlueprint blueprint = FormationEquipmentData.Resolve(
                member, ResolveSource(member));
            return UnitFormationStats.Resolve(
                member, FormationAbilityOverrides.Resolve(member, blueprint));
        }

        /// <summary>
        /// Plain members resolve through the content database each time. Copies are deserialized
        /// from copyJson once, then served from CopyBlueprint.
        /// </summary>
        internal static UnitBlueprint ResolveSource(FormationMember member)
        {
            if (member == null)
            {
                return null;
            }

            if (!member.IsCopy)
            {
                return Resolve(member.unit);
            }

            if (member.CopyBlueprint != null)
            {
                return member.CopyBlueprint;
            }

            try
            {
                ContentDatabase content = ContentDatabase.Instance();
                SerializedUnitBlueprint serialized = JsonUtility.FromJson<
                    SerializedUnitBlueprint>(member.copyJson);
                if (serialized == null)
                {
                    return null;
                }

                UnitBlueprint copy = UnitBlueprint.DeserializedUnit(
                    serialized, content.AssetLoader,
                    content.LandfallContentDatabase);
                // Missing stats leave the copy with the values deserialized from the blueprint
                // JSON.
                string stats = ExtractPayload(member.copyJson, CopyStatsKey);
                if (stats != null)
                {
                    JsonUtility.FromJson<SerializedCopyStats>(stats)
                        ?.Restore(copy);
                }

                // Another companion with the same original must begin from its own JSON.
                Set(copy, null);
                // The icon comes from the original only if it still resolves; otherwise the copy
                // keeps its deserialized icon.
                UnitBlueprint original = Resolve(member.unit);
                if (original?.Entity != null)
                {
                    CopyIcon(original, copy);
                }
                // The assignment caches the copy, so later calls skip deserializing.
                return member.CopyBlueprint = copy;
            }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning(
                    $"Could not read companion copy: {error.Message}");
                return null;
            }
        }

        /// <summary>
        /// The icon arrives through a callback that may run later, so the target is checked at that
        /// time; a missing sprite leaves the target's icon as it was.
        /// </summary>
        internal static void CopyIcon(UnitBlueprint source, UnitBlueprint target)
        {
            source.Entity.GetSpriteIconAsync(sprite =>
            {
                if (target?.Entity != null && sprite != null)
                {
                    target.Entity.SetSpriteIcon(sprite);
                }
            });
        }

        /// <summary>
        /// Depth-first walk over everything the candidate can spawn: formation members, riders and
        /// mount. Returns true if the walk reaches parent. Example: A's formation contains B;
        /// adding A under B walks A, then B, matches B and returns true. A default parent never
        /// matches.
        /// </summary>
        internal static bool WouldCreateCycle(UnitBlueprint candidate, DatabaseID parent)
        {
            if (candidate == null)
            {
                return false;
            }

            var pending = new Stack<UnitBlueprint>();
            var seen = new HashSet<DatabaseID>();
            pending.Push(candidate);
            while (pending.Count > 0)
            {
                UnitBlueprint current = pending.Pop();
                if (current?.Entity == null)
                {
                    continue;
                }

                DatabaseID id = current.Entity.GUID;
                // The parent test comes before the seen check, so a match is reported even if that
                // id was visited earlier.
                if (parent != default && id == parent)
                {
                    return true;
                }

                // Skipping ids already visited ends the walk when existing units refer to each
                // other in a loop.
                if (!seen.Add(id))
                {
                    continue;
                }

                foreach (FormationMember member in Get(current)?.units ??
                    Enumerable.Empty<FormationMember>())
                {
                    // ResolveMember runs for every member, which can deserialize and cache copies
                    // even when they are not followed.
                    UnitBlueprint child = ResolveMember(member);
                    // A copy is followed only when it takes its equipment from the full unit;
                    // other copies end the walk there.
                    if (!member.IsCopy || member.EquipmentFullUnit)
                    {
                        if (child != null)
                        {
                            pending.Push(child);
                        }
                    }
                }
                foreach (UnitBlueprint rider in current.UnitRiders ?? Array.Empty<UnitBlueprint>())
                {
                    if (rider != null)
                    {
                        pending.Push(rider);
                    }
                }
                if (current.Mount != null)
                {
                    pending.Push(current.Mount);
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the clone at serialize time and records it under both the serialized object and
        /// the thread-static id and snapshot, for ExtendJson to find.
        /// </summary>
        internal static void CaptureSerialized(UnitBlueprint blueprint, SerializedUnitBlueprint serialized)
        {
            if (serialized == null)
            {
                return;
            }
            UnitFormation formation = Get(blueprint)?.Clone() ?? new UnitFormation();
            Serialized.Remove(serialized);
            Serialized.Add(serialized, formation);
            s_serializationId = serialized.m_id;
            s_serializationSnapshot = formation;
        }

        internal static void ExtendJson(object value, ref string json)
        {
            // Every ToJson result passes through here; other value types and empty JSON are left
            // alone.
            if (value is not SerializedUnitBlueprint serialized || string.IsNullOrEmpty(json))
            {
                return;
            }
            if (!Serialized.TryGetValue(serialized, out UnitFormation data) &&
                serialized.m_id == s_serializationId)
            {
                data = s_serializationSnapshot;
            }
            // Cleared whether used or not, so a snapshot serves at most one serialized blueprint.
            s_serializationSnapshot = null;
            // An empty formation adds nothing, so blueprints without formations save exactly as
            // before.
            if (data == null || !data.HasData)
            {
                return;
            }
            int end = json.LastIndexOf('}');
            if (end < 0)
            {
                return;
            }

            string payload = JsonUtility.ToJson(SerializedFormation.From(data));
            // {"m_id":...} becomes {"m_id":...,\n"betterTracingFormation":{...}\n}; later
            // ExtendJson calls append after this member the same way.
            json = json.Substring(0, end).TrimEnd() + $",\n\"{JsonKey}\":{payload}\n}}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (value is not SerializedUnitBlueprint serialized)
            {
                return;
            }

            // Removing first means an object reused by FromJsonOverwrite drops its old formation
            // when the new JSON has none.
            Serialized.Remove(serialized);
            // A plain substring test avoids running the scanner on JSON that cannot contain the
            // member.
            if (string.IsNullOrEmpty(json) || json.IndexOf($"\"{JsonKey}\"", StringComparison.Ordinal) < 0)
            {
                return;
            }

            try
            {
                string payload = ExtractPayload(json);
                if (payload == null)
                {
                    return;
                }
                SerializedFormation data = JsonUtility.FromJson<SerializedFormation>(payload);
                // Only version 1 payloads are restored; any other version is silently ignored.
                if (data?.version == 1)
                {
                    Serialized.Add(serialized, data.Restore());
                }
            }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning(
                    $"Could not read saved unit formation: {error.Message}");
            }
        }

        /// <summary>
        /// A small scanner that tracks brace depth and string state, so a key matches only as a
        /// member of the outermost object. Example: in {"a":{"k":{}},"k":{"v":1}}, the first "k" is
        /// at depth 2 and skipped; the second returns {"v":1}.
        /// </summary>
        internal static string ExtractPayload(string json, string keyName = JsonKey)
        {
            string jsonKey = $"\"{keyName}\"";
            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escape)
                    {
                        escape = false;
                    }
                    else if (c == '\\')
                    {
                        escape = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                }
                else if (c == '"')
                {
                    // Member names do not embed the serialized object's braces.
                    if (depth == 1 &&
                        string.CompareOrdinal(json, i, jsonKey, 0, jsonKey.Length) == 0)
                    {
                        // A key whose value is not an object gives null, and scanning goes on for
                        // a later match.
                        string result = ExtractObject(json, i + jsonKey.Length);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    // A non-matching quote still opens a string, so braces and quotes inside names
                    // or values are not counted.
                    inString = true;
                }
            }
            return null;
        }

        /// <summary>
        /// After the key, skips whitespace, requires a colon and an opening brace, then returns the
        /// balanced object with its braces. Returns null if the value is not an object or never
        /// closes.
        /// </summary>
        private static string ExtractObject(string json, int start)
        {
            while (start < json.Length && char.IsWhiteSpace(json[start]))
            {
                start++;
            }
            if (start >= json.Length || json[start++] != ':')
            {
                return null;
            }
            while (start < json.Length && char.IsWhiteSpace(json[start]))
            {
                start++;
            }
            if (start >= json.Length || json[start] != '{')
            {
                return null;
            }

            // Depth starts at 0, and the first brace raises it to 1, so the matching close brings
            // it back to 0.
            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escape)
                    {
                        escape = false;
                    }
                    else if (c == '\\')
                    {
                        escape = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    return json.Substring(start, i - start + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Null data or no restored entry clears the blueprint's formation instead of leaving an
        /// earlier one.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint data, UnitBlueprint blueprint)
        {
            Set(blueprint, data != null && Serialized.TryGetValue(
                data, out UnitFormation formation) ? formation : null);
        }
    }

    /// <summary>
    /// Every blueprint the editor builds gets a clone of the editor's current formation, followed
    /// by the other data classes' editor state.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
    internal static class FormationEditorBlueprintPatch
    {
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            UnitFormationData.Set(__result, UnitFormationData.ForEditor(__instance));
            UnitWeaponData.EditorBlueprint(__instance, __result);
            UnitAbilityData.EditorBlueprint(__instance, __result);
            FleeDistanceData.EditorBlueprint(__instance, __result);
            UnitBehaviourData.EditorBlueprint(__instance, __result);
            UnitBaseData.EditorBlueprint(__instance, __result);
        }
    }

    /// <summary>
    /// After loading, each data class swaps in the unit's data. The unit is respawned through the
    /// private RespawnUnit only when some other data class has values and the unit is not a copy;
    /// formation data alone does not trigger it.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), typeof(UnitBlueprint))]
    internal static class FormationEditorLoadPatch
    {
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        {
            UnitFormationData.LoadEditor(__instance, blueprint);
            UnitWeaponData.LoadEditor(__instance, blueprint);
            UnitAbilityData.LoadEditor(__instance, blueprint);
            FleeDistanceData.LoadEditor(__instance, blueprint);
            UnitBehaviourData.LoadEditor(__instance, blueprint);
            UnitBaseData.LoadEditor(__instance, blueprint);
            if ((UnitWeaponData.Get(blueprint)?.HasValues ?? false) ||
                (UnitAbilityData.Get(blueprint)?.HasValues ?? false) ||
                FleeDistanceData.Get(blueprint) != null ||
                UnitBehaviourData.Get(blueprint) != null ||
                (UnitBaseData.Get(blueprint)?.HasValues ?? false))
            {
                if (!UnitDefaultsData.IsCopy(blueprint))
                {
                    AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(__instance, null);
                }
            }
        }
    }

    /// <summary>
    /// A prefix, so editors cancel and data is dropped before ClearUnit runs.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.ClearUnit))]
    internal static class FormationEditorClearPatch
    {
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitFormationData.ClearEditor(__instance);
            UnitWeaponData.ClearEditor(__instance);
            UnitAbilityData.ClearEditor(__instance);
            FleeDistanceEditor.Of(__instance)?.Cancel();
            FleeDistanceData.ClearEditor(__instance);
            UnitBehaviourEditor.Of(__instance)?.Cancel();
            UnitBehaviourData.ClearEditor(__instance);
            UnitBaseEditor.Of(__instance)?.Cancel();
            UnitBaseData.ClearEditor(__instance);
        }
    }

    /// <summary>
    /// Postfix on blueprint copying: every data class copies from the source. Set with null from
    /// Get removes any formation the target held.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetValues), typeof(UnitBlueprint))]
    internal static class FormationBlueprintCopyPatch
    {
        private static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint)
        {
            // SetValues is also a reset path; never carry the old blueprint's
            // compositions across levels or respawns.
            UnitFormationData.Set(__instance, UnitFormationData.Get(blueprint));
            UnitDefaultsData.Inherit(__instance, blueprint);
            UnitWeaponData.Copy(__instance, blueprint);
            UnitAbilityData.Copy(__instance, blueprint);
            FleeDistanceData.Copy(__instance, blueprint);
            UnitBehaviourData.Copy(__instance, blueprint);
            UnitBaseData.Copy(__instance, blueprint);
            UnitRiderData.Copy(__instance, blueprint);
            // SetValues omits the balance multiplier.
            __instance.balanceMultiplier = blueprint.balanceMultiplier;
        }
    }

    /// <summary>
    /// Captures every data class onto the serialized object right after it is built, ready for the
    /// ToJson postfix.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit),
        typeof(DatabaseID))]
    internal static class FormationSerializePatch
    {
        private static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result)
        {
            UnitFormationData.CaptureSerialized(__instance, __result);
            UnitDefaultsData.CaptureSerialized(__instance, __result);
            UnitWeaponData.CaptureSerialized(__instance, __result);
            UnitAbilityData.CaptureSerialized(__instance, __result);
            FleeDistanceData.CaptureSerialized(__instance, __result);
            UnitBehaviourData.CaptureSerialized(__instance, __result);
            UnitBaseData.CaptureSerialized(__instance, __result);
            UnitRiderData.Capture(__instance, __result);
            StandaloneUnitData.Capture(__instance, __result);
        }
    }

    /// <summary>
    /// Patches only the (object, bool) overload. Each call appends before the last brace, so the
    /// call order fixes the order of the added members.
    /// </summary>
    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.ToJson),
        typeof(object), typeof(bool))]
    internal static class FormationJsonSavePatch
    {
        private static void Postfix(object obj, ref string __result)
        {
            UnitFormationData.ExtendJson(obj, ref __result);
            UnitDefaultsData.ExtendJson(obj, ref __result);
            UnitWeaponData.ExtendJson(obj, ref __result);
            UnitAbilityData.ExtendJson(obj, ref __result);
            FleeDistanceData.ExtendJson(obj, ref __result);
            UnitBehaviourData.ExtendJson(obj, ref __result);
            UnitBaseData.ExtendJson(obj, ref __result);
            UnitRiderData.Extend(obj, ref __result);
            StandaloneUnitData.Extend(obj, ref __result);
        }
    }

    /// <summary>
    /// Runs on the freshly created object, so each data class can attach what it finds in the raw
    /// JSON.
    /// </summary>
    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.FromJson),
        typeof(string), typeof(Type))]
    internal static class FormationJsonLoadPatch
    {
        private static void Postfix(string json, object __result)
        {
            UnitFormationData.ReadJson(json, __result);
            UnitDefaultsData.ReadJson(json, __result);
            UnitWeaponData.ReadJson(json, __result);
            UnitAbilityData.ReadJson(json, __result);
            FleeDistanceData.ReadJson(json, __result);
            UnitBehaviourData.ReadJson(json, __result);
            UnitBaseData.ReadJson(json, __result);
            UnitRiderData.Read(json, __result);
            StandaloneUnitData.Read(json, __result);
        }
    }

    /// <summary>
    /// Overwrite loads reuse an existing object, which is why ReadJson removes stale entries before
    /// reading.
    /// </summary>
    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.FromJsonOverwrite),
        typeof(string), typeof(object))]
    internal static class FormationJsonOverwritePatch
    {
        private static void Postfix(string json, object objectToOverwrite)
        {
            UnitFormationData.ReadJson(json, objectToOverwrite);
            UnitDefaultsData.ReadJson(json, objectToOverwrite);
            UnitWeaponData.ReadJson(json, objectToOverwrite);
            UnitAbilityData.ReadJson(json, objectToOverwrite);
            FleeDistanceData.ReadJson(json, objectToOverwrite);
            UnitBehaviourData.ReadJson(json, objectToOverwrite);
            UnitBaseData.ReadJson(json, objectToOverwrite);
            UnitRiderData.Read(json, objectToOverwrite);
            StandaloneUnitData.Read(json, objectToOverwrite);
        }
    }

    /// <summary>
    /// Moves what the JSON postfixes attached to the serialized object onto the blueprint built
    /// from it.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit),
        typeof(SerializedUnitBlueprint), typeof(DM.AssetLoader),
        typeof(DM.LandfallContentDatabase))]
    internal static class FormationDeserializePatch
    {
        private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        {
            UnitFormationData.RestoreSerialized(data, __result);
            UnitDefaultsData.RestoreSerialized(data, __result);
            UnitWeaponData.RestoreSerialized(data, __result);
            UnitAbilityData.RestoreSerialized(data, __result);
            FleeDistanceData.RestoreSerialized(data, __result);
            UnitBehaviourData.RestoreSerialized(data, __result);
            UnitBaseData.RestoreSerialized(data, __result);
            UnitRiderData.Restore(data, __result);
            StandaloneUnitData.Restore(data, __result);
        }
    }
}
