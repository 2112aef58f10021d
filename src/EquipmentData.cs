/*
 * Stores, caches and restores custom equipment for formation companions as nested JSON recipes,
 * and tracks when cached results go stale. Resolve rebuilds a member's blueprint from its
 * equipment JSON and caches it on the member under that JSON and the global LibraryRevision. A
 * session records a member's JSON fields at open and writes Capture output back only if none
 * changed meanwhile. Preview recipes keep one copy per source across a Begin, Get, End cycle, and
 * Harmony postfixes bump LibraryRevision when a watched blueprint or the user library changes,
 * which drops both member caches and preview copies.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.AI.Components;

namespace Tabs.PersistentHealth.Mod
{
    internal static class FormationEquipmentData
    {
        internal static UnitBlueprint Resolve(FormationMember member, UnitBlueprint source)
        {
            // A null member or empty equipment JSON means no override, so the source comes back
            // unchanged.
            if (member == null || string.IsNullOrEmpty(member.equipmentJson)) return source;
            // The cache is reused only when all three hold; after LibraryChanged moves the
            // revision from 3 to 4, the blueprint is rebuilt even though the JSON is the same.
            if (member.EquipmentBlueprint != null &&
                member.ResolvedEquipmentJson == member.equipmentJson &&
                member.EquipmentRevision == FormationPreviewRecipes.LibraryRevision)
                return member.EquipmentBlueprint;
            // Cleared first so every early return below reports no full unit; only a successful
            // rebuild sets it again.
            member.EquipmentFullUnit = false;
            try
            {
                var data = UnityEngine.JsonUtility.FromJson<SerializedFormationEquipment>(member.equipmentJson);
                // Only version 1 is accepted; any other version falls back to the source
                // blueprint.
                if (data == null || data.version != 1 || string.IsNullOrEmpty(data.recipe)) return source;
                // The recipe is a second JSON document stored as a string inside the outer one.
                var recipe = UnityEngine.JsonUtility.FromJson<SerializedUnitBlueprint>(data.recipe);
                if (recipe == null) return source;
                var database = DM.ContentDatabase.Instance();
                var result = UnitBlueprint.DeserializedUnit(recipe, database.AssetLoader, database.LandfallContentDatabase);
                // A rebuilt blueprint without a UnitBase counts as a failure.
                if (result?.UnitBase == null) return source;
                // A partial recipe takes the source's icon, while a full-unit recipe keeps its
                // own.
                if (source != null && !data.fullUnit) UnitFormationData.CopyIcon(source, result);
                // The cache fields are written only after a successful rebuild, so failed reads
                // are retried on the next call.
                member.EquipmentBlueprint = result;
                member.ResolvedEquipmentJson = member.equipmentJson;
                member.EquipmentRevision = FormationPreviewRecipes.LibraryRevision;
                member.EquipmentFullUnit = data.fullUnit;
                return result;
            }
            catch (Exception error)
            {
                // Any exception is logged and falls back to the source, with nothing cached.
                BetterTracingPlugin.LogPluginWarning("Could not read companion equipment: " + error.Message);
                return source;
            }
        }

        /// <summary>
        /// Builds a recipe from a duplicate of source, takes weapons, grip, child objects, weapon,
        /// ability, spawner and formation settings from edited, and wraps its JSON inside an outer
        /// JSON object.
        /// </summary>
        internal static string Capture(UnitBlueprint source, UnitBlueprint edited)
        {
            if (source == null || edited == null) throw new ArgumentException("The companion's equipment is unavailable.");
            var recipe = UnitDefaultsData.Duplicate(source);
            UnitDefaultsData.ReplaceWeapons(recipe, edited);
            recipe.holdinigWithTwoHands = edited.holdinigWithTwoHands;
            // The array is cloned so the recipe does not share edited's array, and null becomes an
            // empty array.
            recipe.objectsToSpawnAsChildren = edited.objectsToSpawnAsChildren?.Clone() as UnityEngine.GameObject[] ?? Array.Empty<UnityEngine.GameObject>();
            UnitWeaponData.Copy(recipe, edited);
            UnitAbilityData.Copy(recipe, edited);
            SpawnerAbilityData.Copy(recipe, edited);
            UnitFormationData.Set(recipe, UnitFormationData.Get(edited));
            return UnityEngine.JsonUtility.ToJson(new SerializedFormationEquipment
            {
                recipe = UnityEngine.JsonUtility.ToJson(recipe.SerializedUnit(default))
            });
        }

        /// <summary>
        /// Clears the member's cache so the next Resolve reparses; -1 differs from LibraryRevision,
        /// which starts at 0 and only counts up. It also drops ability overrides and commits
        /// statsJson again.
        /// </summary>
        internal static void Invalidate(FormationMember member)
        {
            member.EquipmentBlueprint = null;
            member.ResolvedEquipmentJson = null;
            member.EquipmentRevision = -1;
            member.EquipmentFullUnit = false;
            FormationAbilityOverrides.Invalidate(member);
            UnitFormationStats.Commit(member, member.statsJson);
        }
    }

    /// <summary>
    /// Ties one edit of a companion's equipment to the formation and member state seen when it
    /// opened.
    /// </summary>
    internal sealed class FormationEquipmentSession
    {
        internal readonly FormationMember Member;
        internal readonly UnitBlueprint Source;
        private readonly UnitFormation _formation;
        private readonly DatabaseID _unit;
        /// <summary>
        /// The copy, equipment and ability JSON are recorded so Save can tell if another edit got
        /// there first.
        /// </summary>
        private readonly string _copy;
        private readonly string _equipment;
        private readonly string _abilities;

        internal FormationEquipmentSession(UnitFormation formation, FormationMember member)
        {
            if (formation == null || formation.units?.Contains(member) != true)
                throw new ArgumentException("This companion is no longer available.");
            _formation = formation;
            Member = member;
            _unit = member.unit;
            _copy = member.copyJson;
            _equipment = member.equipmentJson;
            _abilities = member.abilitiesJson;
            // The blueprint is built in layers: the formation source, then saved equipment, then
            // ability overrides on top.
            Source = FormationAbilityOverrides.Resolve(member, FormationEquipmentData.Resolve(
                member, UnitFormationData.ResolveSource(member)));
            if (Source == null) throw new InvalidOperationException("This companion's unit is unavailable.");
        }

        internal bool Save(UnitFormation current, UnitBlueprint edited)
        {
            // Save writes nothing and returns false if the formation was swapped, the member
            // removed, or its unit or any recorded JSON changed.
            if (!ReferenceEquals(current, _formation) || current?.units?.Contains(Member) != true ||
                edited == null || Member.unit != _unit || Member.copyJson != _copy ||
                Member.equipmentJson != _equipment || Member.abilitiesJson != _abilities) return false;
            Member.equipmentJson = FormationEquipmentData.Capture(Source, edited);
            // Ability overrides are dropped because the captured recipe already carries the edited
            // unit's abilities.
            Member.abilitiesJson = null;
            FormationEquipmentData.Invalidate(Member);
            return true;
        }
    }

    /// <summary>
    /// Keeps preview copies of source blueprints, made and released through the given delegates,
    /// and reuses them while the library revision is unchanged.
    /// </summary>
    internal sealed class FormationPreviewRecipes : IDisposable
    {
        internal static int LibraryRevision { get; private set; }

        internal static void LibraryChanged() => LibraryRevision++;

        internal static void SourceChanged(UnitBlueprint source)
        {
            // Only sources that went through Get bump the revision; SetValues on other blueprints
            // is ignored.
            if (source != null && Sources.TryGetValue(source, out _)) LibraryChanged();
        }

        /// <summary>
        /// A weak table, so marking a source as watched does not keep the blueprint alive; the
        /// value is an empty marker.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnitBlueprint, WatchedSource> Sources =
            new System.Runtime.CompilerServices.ConditionalWeakTable<UnitBlueprint, WatchedSource>();

        private sealed class WatchedSource
        {
        }

        private readonly System.Func<UnitBlueprint, UnitBlueprint> _copy;
        private readonly System.Action<UnitBlueprint> _release;
        private readonly System.Collections.Generic.Dictionary<UnitBlueprint, UnitBlueprint> _copies =
            new System.Collections.Generic.Dictionary<UnitBlueprint, UnitBlueprint>();
        private readonly System.Collections.Generic.HashSet<UnitBlueprint> _used =
            new System.Collections.Generic.HashSet<UnitBlueprint>();
        /// <summary>
        /// Starts at -1 so the first Begin records the caller's revision; Dispose on the empty
        /// cache does nothing.
        /// </summary>
        private int _revision = -1;

        internal FormationPreviewRecipes(System.Func<UnitBlueprint, UnitBlueprint> copy, System.Action<UnitBlueprint> release)
        {
            _copy = copy;
            _release = release;
        }

        internal void Begin(int revision)
        {
            // A new revision releases every copy so sources are copied again from their current
            // values.
            if (_revision != revision) Dispose();
            _revision = revision;
            _used.Clear();
        }

        internal UnitBlueprint Get(UnitBlueprint source)
        {
            if (source == null) return null;
            Sources.GetValue(source, _ => new WatchedSource());
            _used.Add(source);
            // Copies are made lazily, and a null cached copy is made again.
            if (!_copies.TryGetValue(source, out var copy) || copy == null) _copies[source] = copy = _copy(source);
            return copy;
        }

        /// <summary>
        /// Releases copies whose source was not requested since Begin; after Begin, Get(A), End, a
        /// cached copy of B is released and A's stays.
        /// </summary>
        internal void End()
        {
            // Stale keys are collected first because removing entries while enumerating Keys would
            // throw.
            var stale = new System.Collections.Generic.List<UnitBlueprint>();
            foreach (var source in _copies.Keys) if (!_used.Contains(source)) stale.Add(source);
            foreach (var source in stale)
            {
                _release(_copies[source]);
                _copies.Remove(source);
            }
            _used.Clear();
        }

        /// <summary>
        /// Leaves _revision as is, so a later Begin with the same revision starts empty and
        /// rebuilds copies through Get.
        /// </summary>
        public void Dispose()
        {
            foreach (var copy in _copies.Values) if (copy != null) _release(copy);
            _copies.Clear();
            _used.Clear();
        }
    }

    internal sealed class FormationPreviewSnapshot
    {
        internal readonly UnitFormation Formation;
        private readonly int _revision;

        internal FormationPreviewSnapshot(UnitFormation formation, int revision)
        {
            // Keeps its own clone of the formation so later edits to the live one can be compared
            // against it.
            Formation = formation.Clone();
            _revision = revision;
        }

        internal bool Matches(UnitFormation formation, int revision)
        {
            // A different revision or member count is a mismatch at once.
            if (_revision != revision || formation?.units == null || Formation.units.Count != formation.units.Count) return false;
            for (var index = 0; index < Formation.units.Count; index++)
            {
                var expected = Formation.units[index];
                var actual = formation.units[index];
                // Members are compared by index, so reordering counts as a change; the cached
                // blueprint fields are not compared.
                if (actual == null || expected.unit != actual.unit || expected.right != actual.right ||
                    expected.forward != actual.forward || expected.rotation != actual.rotation ||
                    expected.copyJson != actual.copyJson || expected.statsJson != actual.statsJson ||
                    expected.abilitiesJson != actual.abilitiesJson || expected.equipmentJson != actual.equipmentJson) return false;
            }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetValues))]
    internal static class FormationPreviewLibraryChangePatch
    {
        /// <summary>
        /// Runs after SetValues so a change to a watched source invalidates cached equipment and
        /// preview copies.
        /// </summary>
        private static void Postfix(UnitBlueprint __instance) => FormationPreviewRecipes.SourceChanged(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(DM.ContentDatabase), nameof(DM.ContentDatabase.AddUserUnitBlueprint), new[] { typeof(UnitBlueprint) })]
    internal static class FormationPreviewRegistrationPatch
    {
        // Registering a user blueprint bumps the revision unconditionally.
        private static void Postfix() => FormationPreviewRecipes.LibraryChanged();
    }

    internal static class FormationReplacement
    {
        internal static bool Apply(UnitFormation current, UnitFormation expected, int index, FormationMember original, FormationMember chosen)
        {
            // Refuses if the formation was swapped, the slot moved or no longer holds original, or
            // chosen has no unit.
            if (!ReferenceEquals(current, expected) || current?.units == null || chosen == null ||
                chosen.unit == default || index < 0 || index >= current.units.Count ||
                !ReferenceEquals(current.units[index], original)) return false;
            // The clone keeps the original's position and rotation, but its stats, abilities and
            // equipment are cleared so it starts as a plain copy of the chosen unit.
            var replacement = chosen.Clone();
            replacement.right = original.right;
            replacement.forward = original.forward;
            replacement.rotation = original.rotation;
            replacement.statsJson = null;
            replacement.StatsBlueprint = replacement.StatsSource = null;
            replacement.ResolvedStatsJson = null;
            replacement.abilitiesJson = null;
            FormationAbilityOverrides.Invalidate(replacement);
            replacement.equipmentJson = null;
            FormationEquipmentData.Invalidate(replacement);
            current.units[index] = replacement;
            return true;
        }
    }
}
