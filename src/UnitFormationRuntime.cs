/*
 * Spawns a blueprint's formation members beside its leader at spawn time and keeps them tied to
 * that leader for cost, freezing, placement and removal. A Harmony patch on UnitBlueprint.Spawn
 * adds the blueprint's GUID to a per-thread spawn path before the call and spawns members in its
 * postfix; a Spawn call whose GUID is already on the path spawns no members. SpawnMembers gives
 * the leader a FormationSpawnGroup that lists the members, and gives each member a
 * FormationCompanion that points back to the leader, plus a travel controller. Cost patches add
 * member costs, using a cost path and a counter so nested and auto-cost calls don't count them
 * twice. The freeze, brush placement and removal patches pass actions on from the leader to its
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class FormationSpawnGroup : MonoBehaviour
{
    /// <summary>
    /// Units spawned for this leader, including members of nested formations returned by their own
    /// Spawn calls.
    /// </summary>
    internal readonly List<Unit> Members = new();
    /// <summary>
    /// Set by the first PrepareRemoval call, so members are unregistered only once.
    /// </summary>
    internal bool RemovalRequested;
    internal Unit Leader;
    internal Quaternion TravelFacing;
    internal int FacingFrame = -1;
    internal float Pace = 1f;
    internal float NextPaceAt;
}

/// Non-authoritative visual metadata. The leader retains the canonical group and a member can temporarily follow another active leader.
internal sealed class FormationCompanion : MonoBehaviour
{
    /// <summary>
    /// Owner is the leader whose group last adopted this member; TravelGroup is the group it
    /// follows; LocalSlot is its composed offset.
    /// </summary>
    internal Unit Owner;
    internal FormationSpawnGroup TravelGroup;
    internal Vector3 LocalSlot;
}

internal static class UnitFormationRuntime
{
    // Independent mutual-formation branches can reference the same blueprint without being a cycle.
    [ThreadStatic] private static HashSet<DatabaseID> s_spawnPath;
    /// <summary>
    /// ThreadStatic fields start null on each thread, which is why Enter and AddMemberCost create
    /// them lazily.
    /// </summary>
    [ThreadStatic] private static HashSet<DatabaseID> s_costPath;

    /// <summary>
    /// Returns false when the GUID is already on the path; the caller passes this result to Exit,
    /// so only the call that added the GUID removes it.
    /// </summary>
    internal static bool Enter(UnitBlueprint blueprint)
    {
        s_spawnPath ??= new HashSet<DatabaseID>();
        return s_spawnPath.Add(blueprint.Entity.GUID);
    }

    internal static void Exit(UnitBlueprint blueprint, bool entered)
    {
        if (entered) s_spawnPath?.Remove(blueprint.Entity.GUID);
    }

    /// <summary>
    /// Example: origin (10,0,0), a facing of 90° yaw and LocalPosition (0,0,2) give (12,0,0).
    /// </summary>
    internal static Vector3 WorldPosition(Vector3 origin, Quaternion facing, FormationMember member) => origin + facing * member.LocalPosition;

    /// Choose the nearest upward-facing static, non-unit surface under the requested point, or keep the point when none is hit.
    internal static Vector3 GroundPosition(Vector3 desired, float originalHeight)
    {
        // The ray starts 5 units above the original height and runs 40 units down, so it finds
        // surfaces from 5 above to 35 below that height, on all layers, skipping triggers.
        var hits = Physics.RaycastAll(new Vector3(desired.x, originalHeight + 5f, desired.z), Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
        var best = float.PositiveInfinity; var result = desired;
        foreach (var hit in hits)
        {
            // Skips near-vertical or downward faces (normal.y ≤ 0.05), rigidbody colliders, unit
            // parts and any hit farther than the best so far; for example, a unit's head at
            // distance 5 is passed over for ground at 7.
            if (hit.normal.y <= 0.05f || hit.collider.attachedRigidbody != null || hit.collider.GetComponentInParent<Unit>() != null || hit.distance >= best) continue;
            best = hit.distance; result = hit.point;
        }
        return result;
    }

    internal static void SpawnMembers(UnitBlueprint blueprint, Vector3 origin, Quaternion facing, Team team, Unit parent, bool campaignUnit, ref GameObject[] objects)
    {
        // With no parent unit or an empty formation, the returned objects are left unchanged.
        var formation = UnitFormationData.Get(blueprint); if (parent == null || formation == null || formation.units.Count == 0) return;
        // Starts from the leader's own objects; the merged list replaces both the Spawn result and
        // parent.spawnedObjects.
        var combined = new List<GameObject>(objects ?? Array.Empty<GameObject>());
        var group = parent.gameObject.AddComponent<FormationSpawnGroup>(); group.Leader = parent; group.TravelFacing = facing;
        foreach (var member in formation.units)
        {
            var unit = UnitFormationData.ResolveMember(member); if (unit?.UnitBase == null) { BetterTracingPlugin.LogPluginWarning($"Missing companion {member.unit} for {blueprint.Name}."); continue; }
            // A copy member is spawned even when its blueprint is already on the spawn path; any other repeat is skipped.
            if (member.IsCopy && !member.EquipmentFullUnit || !s_spawnPath.Contains(unit.Entity.GUID))
            {
                try
                {
                    var position = GroundPosition(WorldPosition(origin, facing, member), origin.y);
                    var memberFacing = facing * Quaternion.Euler(0f, member.rotation, 0f);
                    var spawned = unit.Spawn(position, memberFacing, team, out _, 1f, campaignUnit, true);
                    foreach (var item in spawned ?? Array.Empty<GameObject>())
                    {
                        if (item == null || combined.Contains(item)) continue;
                        combined.Add(item); var component = item.GetComponent<Unit>(); if (component == null) continue;
                        group.Members.Add(component);
                        var companion = component.GetComponent<FormationCompanion>() ?? component.gameObject.AddComponent<FormationCompanion>();
                        // A unit that already belongs to a travel group, such as a nested
                        // formation's member returned by an inner Spawn, has its previous slot
                        // folded into the new one and is then taken over by this leader, so nested
                        // members end up owned by the outermost leader.
                        companion.LocalSlot = UnitFormationMovement.ComposeSlot(member, companion.TravelGroup != null ? companion.LocalSlot : Vector3.zero); companion.TravelGroup = group; companion.Owner = parent;
                        (component.GetComponent<FormationTravelController>() ?? component.gameObject.AddComponent<FormationTravelController>()).Initialize(component, companion);
                    }
                }
                catch (Exception ex) { BetterTracingPlugin.LogPluginWarning($"Could not spawn companion {unit.Name}: {ex.Message}"); }
            }
        }
        objects = combined.ToArray(); parent.spawnedObjects = objects;
    }

    /// <summary>
    /// Example: original 100 and two members costing 50 and 30 give 180. While this GUID is being
    /// priced, a nested member with the same GUID adds nothing unless it is a copy without
    /// EquipmentFullUnit.
    /// </summary>
    internal static uint AddMemberCost(UnitBlueprint blueprint, uint original)
    {
        var formation = UnitFormationData.Get(blueprint); if (formation == null || formation.units.Count == 0) return original;
        s_costPath ??= new HashSet<DatabaseID>();
        var guid = blueprint.Entity.GUID;
        if (!s_costPath.Add(guid)) return original;
        try
        {
            // The sum is kept as ulong so many uint costs cannot wrap before being clamped to
            // int.MaxValue.
            ulong total = original;
            foreach (var member in formation.units)
            {
                var unit = UnitFormationData.ResolveMember(member);
                if (unit != null && member.IsCopy && !member.EquipmentFullUnit || (unit != null && !s_costPath.Contains(unit.Entity.GUID))) total += unit.GetUnitCost(true);
            }
            return (uint)Math.Min((ulong)int.MaxValue, total);
        }
        finally { s_costPath.Remove(guid); }
    }

    internal static void FreezeMembers(Unit parent)
    {
        // A member is itself nested in a FormationSpawnGroup; do not freeze siblings through that nested parent.
        if (parent.GetComponent<FormationCompanion>()?.Owner != null) return;
        var group = parent.GetComponent<FormationSpawnGroup>(); if (group == null) return;
        // Each member's own FreezeBody runs this method again and returns early, because the
        // member has an Owner.
        foreach (var member in group.Members) if (member != null) member.FreezeBody();
    }

    /// Register the formation's members with the game mode when the leader is placed, including a runtime reference and
    /// the placement box for non-riders, and unregister them from the team system and game mode when it is removed.
    internal static void RegisterMembers(Unit root, bool spawned, BrushBehaviourBase brush = null)
    {
        var group = root?.GetComponent<FormationSpawnGroup>(); if (group == null) return;
        var mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
        var references = ServiceLocator.GetService<RuntimeReferenceService>();
        foreach (var member in group.Members)
        {
            if (member == null) continue;
            if (spawned)
            {
                // A runtime reference is created only when the member has none.
                if (member.RuntimeReference == null) member.RuntimeReference = references?.CreateReference(member);
                // Non-riders have the brush's placement box placed for them through reflection.
                if (!member.IsRider && brush != null) AccessTools.Method(typeof(BrushBehaviourBase), "PlaceUnitBox")?.Invoke(brush, new object[] { member });
                mode?.OnUnitSpawned(member, root.Team);
            }
            else
            {
                var entity = member.GetComponent<GameObjectEntity>();
                // The member is removed from TeamSystem only when an ECS world is active and the
                // member's entity has a manager.
                if (World.Active != null && entity?.EntityManager != null) World.Active.GetExistingManager<TeamSystem>()?.RemoveEntity(entity.Entity, member.Team, member);
                mode?.OnUnitRemoved(member, root.Team);
            }
        }
    }

    /// <summary>
    /// Removing any member is redirected to its leader. The first call unregisters the group and
    /// returns true; later calls return false, which as a Harmony prefix skips RemoveUnitInternal.
    /// Units without a group are removed as usual.
    /// </summary>
    internal static bool PrepareRemoval(ref Unit unit)
    {
        var owner = unit?.GetComponent<FormationCompanion>()?.Owner; if (owner != null) unit = owner;
        var group = unit?.GetComponent<FormationSpawnGroup>(); if (group == null) return true;
        if (group.RemovalRequested) return false;
        group.RemovalRequested = true; RegisterMembers(unit, false);
        return true;
    }
}

[HarmonyLib.HarmonyPatch]
internal static class FormationSpawnPatch
{
    /// <summary>
    /// Picks the one Spawn overload that takes a Unit by reference; Single throws unless exactly
    /// one matches.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(method => method.Name == "Spawn" && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Unit).MakeByRefType()));
    private static void Prefix(UnitBlueprint __instance, out bool __state) => __state = UnitFormationRuntime.Enter(__instance);
    /// <summary>
    /// Members are spawned only when this call is the one that added the GUID to the path.
    /// </summary>
    private static void Postfix(UnitBlueprint __instance, Vector3 posistion, Quaternion rotation, Team team, Unit unitToSpawn, bool isCampaignUnit, bool __state, ref GameObject[] __result)
    { if (__state) UnitFormationRuntime.SpawnMembers(__instance, posistion, rotation, team, unitToSpawn, isCampaignUnit, ref __result); }
    /// <summary>
    /// Runs even when Spawn or the postfix throws, so the path entry is always removed; returning
    /// the exception rethrows it.
    /// </summary>
    private static Exception Finalizer(UnitBlueprint __instance, bool __state, Exception __exception) { UnitFormationRuntime.Exit(__instance, __state); return __exception; }
}

/// Adds the member costs unless the blueprint uses a custom or forced cost.
[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.GetUnitCost), new Type[] { typeof(bool) })]
internal static class FormationCostPatch
{
    // Leaves custom and forced costs as they are.
    private static void Postfix(UnitBlueprint __instance, ref uint __result) { if (!__instance.useCustomCost && __instance.forceCost == 0u) __result = UnitFormationRuntime.AddMemberCost(__instance, __result); }
}
[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "GetAutoCost", new Type[] { typeof(bool) })]
internal static class FormationAutoCostPatch
{
    [ThreadStatic] internal static int InUnitCost;
    // GetAutoCost called on its own, outside GetUnitCost, adds the member costs itself.
    private static void Postfix(UnitBlueprint __instance, ref uint __result) { if (InUnitCost == 0) __result = UnitFormationRuntime.AddMemberCost(__instance, __result); }
}

/// While GetUnitCost runs, the auto-cost patch adds nothing, so member costs are counted only once.
[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.GetUnitCost), new Type[] { typeof(bool) })]
internal static class FormationCostScopePatch
{
    private static void Prefix() => FormationAutoCostPatch.InUnitCost++;
    // The counter is decremented even when GetUnitCost throws, so it stays balanced.
    private static Exception Finalizer(Exception __exception) { FormationAutoCostPatch.InUnitCost--; return __exception; }
}

[HarmonyLib.HarmonyPatch(typeof(Unit), nameof(Unit.FreezeBody))]
internal static class FormationFreezePatch
{
    private static void Postfix(Unit __instance) => UnitFormationRuntime.FreezeMembers(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(BrushBehaviourBase), nameof(BrushBehaviourBase.Place))]
internal static class FormationBrushPlacePatch
{
    /// <summary>
    /// Registers the placed leader's members with the game mode and the brush.
    /// </summary>
    private static void Postfix(BrushBehaviourBase __instance, Unit __result) => UnitFormationRuntime.RegisterMembers(__result, true, __instance);
}
[HarmonyLib.HarmonyPatch(typeof(UnitPlacementBrush), "RemoveUnitInternal")]
internal static class FormationRemovePatch
{
    private static bool Prefix(ref Unit unit) => UnitFormationRuntime.PrepareRemoval(ref unit);
}
