/*
 * Holds per-unit flee tuning and per-member weapon slot overrides for formations.
 * FleeDistanceSettings stores nine indexed tuning values. Their order matches
 * FleeDistanceParameters.All, which gives each value a label, hint, group and clamp range, and
 * Clone uses that table to build a bounded copy. FleeRetreatPolicy turns a nearest-enemy distance
 * and a clock into decisions to flee, to block attacks and to recover from a stall.
 * FormationAbilityOverrides keeps slot settings as versioned JSON on each member, counts matching
 * ability assets through nested formations, and builds a blueprint copy with those slots applied,
 * cached on the member.
 */
namespace Tabs.PersistentHealth.Mod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using Landfall.TABS;
    using Unity.Entities;

    [Serializable]
    public sealed class FleeDistanceSettings
    {
        public int version = 1;
        public float distance = 10f;
        public float exitBuffer = 0.5f;
        public float speed = 1f;
        public float minPath = 12f;
        public float maxPath = 15f;
        public float threatRadius = 4f;
        public float stallDelay = 0.5f;
        public float recoveryCooldown = 2f;
        public float attackDelay = 1f;

        /// <summary>
        /// Index order 0 to 8 must stay in step with FleeDistanceParameters.All and with Write. Any
        /// other index throws ArgumentOutOfRangeException.
        /// </summary>
        internal float Read(int field) => field switch
        {
            0 => distance,
            1 => exitBuffer,
            2 => speed,
            3 => minPath,
            4 => maxPath,
            5 => threatRadius,
            6 => stallDelay,
            7 => recoveryCooldown,
            8 => attackDelay,
            _ => throw new ArgumentOutOfRangeException(nameof(field)),
        };

        /// <summary>
        /// Uses the same index order as Read. An unknown index throws before any field changes.
        /// </summary>
        internal void Write(int field, float value)
        {
            switch (field)
            {
                case 0: distance = value; break;
                case 1: exitBuffer = value; break;
                case 2: speed = value; break;
                case 3: minPath = value; break;
                case 4: maxPath = value; break;
                case 5: threatRadius = value; break;
                case 6: stallDelay = value; break;
                case 7: recoveryCooldown = value; break;
                case 8: attackDelay = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(field));
            }
        }

        /// <summary>
        /// Builds a copy in which each tuning value lies within its parameter's Min and Max. A
        /// finite value is clamped, so speed 0 becomes 0.1 and distance 5000 becomes 1000. NaN or
        /// infinity is replaced by the new instance's default, so a NaN distance becomes 10. The
        /// version field is not copied and keeps the new instance's default.
        /// </summary>
        internal FleeDistanceSettings Clone()
        {
            var clone = new FleeDistanceSettings();
            for (var i = 0; i < FleeDistanceParameters.All.Length; i++)
            {
                var metadata = FleeDistanceParameters.All[i];
                var value = Read(i);
                clone.Write(i, FormationMember.Finite(value)
                    ? Math.Max(metadata.Min, Math.Min(metadata.Max, value))
                    : clone.Read(i));
            }

            // Clamping each value on its own can leave minPath above maxPath. Raising maxPath
            // restores the order, so minPath 50 with maxPath 20 yields a range of 50 to 50.
            clone.maxPath = Math.Max(clone.minPath, clone.maxPath);
            return clone;
        }

        internal bool ValidPaths => minPath <= maxPath;
        /// <summary>
        /// Midpoint of the preferred path range: (12 + 15) * 0.5 = 13.5 with the defaults.
        /// FleeDistanceRuntime.Constant returns it for field 9.
        /// </summary>
        internal float RouteDistance => (minPath + maxPath) * 0.5f;

        /// <summary>
        /// The condition groups as (Finite(length) &amp;&amp; relaxed). A relaxed check keeps only
        /// a lower bound of half minPath, so 6 or more passes with minPath 12 and there is no upper
        /// limit. A strict check needs minPath &lt;= length &lt;= maxPath. A non-finite length
        /// takes the strict branch, where NaN and both infinities fail.
        /// </summary>
        internal bool AcceptsPath(float length, bool relaxed = false)
        {
            return FormationMember.Finite(length) && relaxed
                ? length >= minPath * 0.5f
                : length >= minPath && length <= maxPath;
        }
    }

    /// <summary>
    /// Display and range data for one tuning value. Group indexes FleeDistanceParameters.Groups,
    /// and Min and Max are the bounds Clone clamps to.
    /// </summary>
    internal sealed class FleeDistanceParameter
    {
        internal readonly string Name;
        internal readonly string Hint;
        internal readonly int Group;
        internal readonly float Min;
        internal readonly float Max;
        internal FleeDistanceParameter(string name, string hint, int group, float min, float max)
        {
            Name = name;
            Hint = hint;
            Group = group;
            Min = min;
            Max = max;
        }
    }

    internal static class FleeDistanceParameters
    {
        internal static readonly string[] Groups =
            { "BEHAVIOUR", "PATHS", "RECOVERY" };

        /// <summary>
        /// Entry i describes field i of FleeDistanceSettings.Read and Write, so entries can't be
        /// reordered, added or removed without changing those switches. Clone walks exactly this
        /// array's length.
        /// </summary>
        internal static readonly FleeDistanceParameter[] All =
        {
            new FleeDistanceParameter("Flee distance",
                "Enemy distance that starts a retreat, in metres. Zero only triggers at contact.", 0, 0f, 1000f),
            new FleeDistanceParameter("Safe distance buffer",
                "Extra distance to gain before leaving flee mode, in metres.", 0, 0f, 100f),
            new FleeDistanceParameter("Retreat speed",
                "Movement-speed multiplier while fleeing. Normal movement keeps its own speed.", 0, 0.1f, 5f),
            new FleeDistanceParameter("Minimum path length",
                "Preferred escape-route minimum, in metres. Shorter safe routes remain a fallback.", 1, 1f, 200f),
            new FleeDistanceParameter("Maximum path length",
                "Preferred escape-route maximum, in metres. Must be at least the minimum.", 1, 1f, 200f),
            new FleeDistanceParameter("Nearby threat radius",
                "Enemy radius used for corner escape and combined escape direction, in metres.", 1, 0.1f, 100f),
            new FleeDistanceParameter("Stuck recovery delay",
                "Seconds without path progress before checking for a corner escape.", 2, 0.05f, 30f),
            new FleeDistanceParameter("Recovery cooldown",
                "Minimum seconds between attempts to recover from a stalled retreat.", 2, 0f, 30f),
            new FleeDistanceParameter("Attack recovery delay",
                "Seconds after a retreat ends before the unit may attack again. Zero removes the delay.", 2, 0f, 30f),
        };
    }

    /// <summary>
    /// Per-unit flee state. Update decides whether to flee, BlocksAttack reads the resulting flag
    /// and timer, and Progress and Recover track whether the remaining route is shrinking.
    /// </summary>
    internal sealed class FleeRetreatPolicy
    {
        /// <summary>
        /// Smallest remaining distance since the last reset. Infinity means no measurement yet, so
        /// the next finite value counts as progress.
        /// </summary>
        private float _bestRemaining = float.PositiveInfinity;
        private float _progressAt;
        /// <summary>
        /// Time of the last recovery. Negative infinity lets the first recovery ignore the
        /// cooldown.
        /// </summary>
        private float _recoverAt = float.NegativeInfinity;
        internal bool Fleeing { get; private set; }
        internal float AttackAfter { get; private set; }

        /// <summary>
        /// Returns whether the unit should flee now. When not automated, the flee flag and the
        /// attack delay are cleared and false is returned, while progress tracking is left as it
        /// was.
        /// </summary>
        internal bool Update(bool automated, float nearest, float now, FleeDistanceSettings settings)
        {
            if (!automated)
            {
                Fleeing = false;
                AttackAfter = 0f;
                return false;
            }

            // Hysteresis: starting to flee needs nearest <= distance, and staying in flee mode
            // needs nearest <= distance + exitBuffer. With 10 and 0.5, a unit starts fleeing at 10
            // and stops only beyond 10.5. A non-finite nearest value ends fleeing.
            var shouldFlee = FormationMember.Finite(nearest) &&
                nearest <= settings.distance + (Fleeing ? settings.exitBuffer : 0f);
            // Leaving flee mode starts the attack delay. Entering it resets progress tracking, so
            // stall time counts from the start of this retreat.
            if (Fleeing && !shouldFlee) AttackAfter = now + settings.attackDelay;
            if (!Fleeing && shouldFlee) Progress(float.PositiveInfinity, now);
            Fleeing = shouldFlee;
            return shouldFlee;
        }

        /// <summary>
        /// With attackDelay 1, a retreat that ends at time 5 blocks attacks until time 6.
        /// </summary>
        internal bool BlocksAttack(float now) => Fleeing || now < AttackAfter;

        internal void Progress(float remaining, float now)
        {
            _bestRemaining = remaining;
            _progressAt = now;
        }

        /// <summary>
        /// Returns true when the route has stalled and a recovery attempt is allowed. A drop counts
        /// as progress only when it is more than 0.15 below the best so far, so small fluctuations
        /// don't restart the stall timer.
        /// </summary>
        internal bool Recover(float remaining, float now, FleeDistanceSettings settings)
        {
            if (remaining < _bestRemaining - 0.15f) Progress(remaining, now);
            // Both waits must have passed: stallDelay since the last progress and recoveryCooldown
            // since the last recovery. With 0.5 and 2, progress at time 3 followed by none allows
            // recovery at 3.5, and the next recovery no earlier than 5.5.
            if (now - _progressAt < settings.stallDelay ||
                now - _recoverAt < settings.recoveryCooldown) return false;
            _recoverAt = now;
            // Resetting restarts the stall timer and makes the next measured distance the new
            // baseline.
            Progress(float.PositiveInfinity, now);
            return true;
        }
    }

    /// <summary>
    /// Versioned serialized form of an equipment choice: a recipe string and a full-unit flag.
    /// </summary>
    [Serializable]
    public sealed class SerializedFormationEquipment
    {
        public int version = 1;
        public string recipe;
        public bool fullUnit;
    }

    /// <summary>
    /// Per-member weapon slot overrides stored as JSON in abilitiesJson. A blueprint copy built
    /// from them stays cached on the member until its JSON, its source blueprint or the library
    /// revision changes.
    /// </summary>
    internal static class FormationAbilityOverrides
    {
        /// <summary>
        /// Private UnitBlueprint fields looked up by name. Either may be null, which is why they
        /// are used with ?. below.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Riders =
            AccessTools.Field(typeof(UnitBlueprint), "Riders");
        private static readonly System.Reflection.FieldInfo CostCache =
            AccessTools.Field(typeof(UnitBlueprint), "calculatedCost");

        /// <summary>
        /// Parses member JSON into settings. Empty input, a null parse, a version other than 1 or
        /// any exception yields an empty settings object. Null slots and slots matching the default
        /// id are dropped.
        /// </summary>
        internal static UnitAbilitySettings Read(string json)
        {
            if (string.IsNullOrEmpty(json)) return new UnitAbilitySettings();
            try
            {
                var saved = UnityEngine.JsonUtility.FromJson<SerializedUnitAbilities>(json);
                if (saved == null || saved.version != 1) return new UnitAbilitySettings();
                var settings = saved.Restore();
                settings.slots.RemoveAll(slot => slot == null || slot.Matches(default));
                return settings;
            }
            catch (Exception exception)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not read companion ability settings: " + exception.Message);
                return new UnitAbilitySettings();
            }
        }

        /// <summary>
        /// Returns new JSON in which slot replaces any slot for the same weapon id. The list is
        /// capped at 256 by dropping the oldest entry before appending. The new slot goes last,
        /// which lets Resolve's LastOrDefault prefer it.
        /// </summary>
        internal static string WithSlot(string json, WeaponSlotSettings slot)
        {
            var settings = Read(json);
            var id = new DatabaseID(slot.weaponMod, slot.weaponId);
            settings.slots.RemoveAll(existing => existing.Matches(id));
            if (settings.slots.Count >= 256) settings.slots.RemoveAt(0);
            settings.slots.Add(slot.Clone());
            return UnityEngine.JsonUtility.ToJson(SerializedUnitAbilities.From(settings));
        }

        internal static void Invalidate(FormationMember member)
        {
            // Clearing the cached blueprint and its keys forces the next Resolve to rebuild.
            member.AbilityBlueprint = member.AbilitySource = null;
            member.ResolvedAbilitiesJson = null;
        }

        private static void Commit(FormationMember member, string json)
        {
            // Identical JSON keeps the cached blueprint.
            if (member.abilitiesJson == json) return;
            member.abilitiesJson = json;
            Invalidate(member);
        }

        /// <summary>
        /// Counts assets whose ability id equals ability on the member's resolved blueprint, then
        /// recursively through its formation children. units receives how many members had at least
        /// one match. path holds only the keys of the current chain, and depth stops at 64, so a
        /// cycle or very deep nesting contributes 0. For example, a member with two matching assets
        /// and one child with one match returns 3 with units 2.
        /// </summary>
        private static int CountMatches(FormationMember member, DatabaseID ability,
            HashSet<DatabaseID> path, int depth, out int units)
        {
            units = 0;
            if (member == null || depth >= 64) return 0;
            var blueprint = FormationEquipmentData.Resolve(member,
                UnitFormationData.ResolveSource(member));
            // A copy that is not a full unit counts only its own assets: it neither recurses nor
            // enters the path.
            var partialCopy = member.IsCopy && !member.EquipmentFullUnit;
            var cycle = blueprint?.Entity?.GUID ?? member.unit;
            // When the key is already on the chain, this returns before the try block, so the
            // finally block does not remove the ancestor's entry.
            if (blueprint == null || (!partialCopy && !path.Add(cycle))) return 0;
            // The finally block removes this key once the subtree is done, so sibling branches may
            // visit the same blueprint again.
            try
            {
                // Only the first 256 child assets are examined, the same limit Resolve uses.
                var count = (blueprint.objectsToSpawnAsChildren ?? Array.Empty<UnityEngine.GameObject>())
                    .Take(256).Count(asset => UnitAbilityData.Id(asset) == ability);
                if (count > 0) units++;
                if (!partialCopy)
                    foreach (var child in UnitFormationData.Get(blueprint)?.units ?? Enumerable.Empty<FormationMember>())
                    {
                        count += CountMatches(child, ability, path, depth + 1, out var nested);
                        units += nested;
                    }
                return count;
            }
            finally { if (!partialCopy) path.Remove(cycle); }
        }

        /// <summary>
        /// Adds draft to each top-level member whose tree holds a matching ability and reports
        /// member and asset counts. Null or default input returns false. A formation with no
        /// matches still returns true with zero counts.
        /// </summary>
        internal static bool TrySave(UnitFormation formation, WeaponSlotSettings draft,
            out int units, out int abilities)
        {
            units = abilities = 0;
            if (formation?.units == null || draft == null || draft.Matches(default)) return false;
            var id = new DatabaseID(draft.weaponMod, draft.weaponId);
            // New JSON for all members is built first and committed afterwards. An exception while
            // building therefore leaves every member unchanged and resets the counts to zero.
            var pending = new List<KeyValuePair<FormationMember, string>>();
            try
            {
                foreach (var member in formation.units)
                {
                    var count = CountMatches(member, id, new HashSet<DatabaseID>(), 0, out var total);
                    if (count == 0) continue;
                    pending.Add(new KeyValuePair<FormationMember, string>(
                        member, WithSlot(member.abilitiesJson, draft)));
                    units += total;
                    abilities += count;
                }
                foreach (var save in pending) Commit(save.Key, save.Value);
                return true;
            }
            catch (Exception exception)
            {
                units = abilities = 0;
                BetterTracingPlugin.LogPluginWarning(
                    "Could not save companion ability settings: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the member's blueprint with its saved slots applied. Source itself comes back
        /// when there is nothing to apply or when an exception occurs.
        /// </summary>
        internal static UnitBlueprint Resolve(FormationMember member, UnitBlueprint source)
        {
            if (source == null || string.IsNullOrEmpty(member.abilitiesJson)) return source;
            // A cache hit needs the same source, JSON and library revision as when the copy was
            // built.
            if (member.AbilityBlueprint != null && member.AbilitySource == source &&
                member.ResolvedAbilitiesJson == member.abilitiesJson &&
                member.AbilityRevision == FormationPreviewRecipes.LibraryRevision)
                return member.AbilityBlueprint;

            var slots = Read(member.abilitiesJson).slots;
            // Results that return source are not cached, so these members are re-read on every
            // call.
            if (slots.Count == 0) return source;

            try
            {
                var assets = source.objectsToSpawnAsChildren ?? Array.Empty<UnityEngine.GameObject>();
                // Starts from the source's ability settings, or empty ones, and puts the newest
                // matching slot at each asset index.
                var settings = UnitAbilityData.Get(source)?.Clone() ?? new UnitAbilitySettings();
                var changed = false;
                for (var index = 0; index < Math.Min(256, assets.Length); index++)
                {
                    var slot = slots.LastOrDefault(candidate =>
                        candidate.Matches(UnitAbilityData.Id(assets[index])));
                    if (slot == null) continue;
                    settings.Put(index, slot);
                    changed = true;
                }

                // Each child of the source formation gets the slots that match something in its
                // own tree. Each path starts with the source GUID, so recursion back into the
                // source stops.
                var formation = UnitFormationData.Get(source)?.Clone();
                if (formation != null)
                    foreach (var child in formation.units)
                        foreach (var slot in slots)
                        {
                            var id = new DatabaseID(slot.weaponMod, slot.weaponId);
                            var path = new HashSet<DatabaseID> { source.Entity.GUID };
                            if (CountMatches(child, id, path, 0, out _) == 0) continue;
                            Commit(child, WithSlot(child.abilitiesJson, slot));
                            changed = true;
                        }
                // When no asset or child was affected, the source is returned unchanged.
                if (!changed) return source;

                // The copy receives the changed formation, the source's riders and mount, the new
                // ability settings and a false calculatedCost. The cache keys are recorded last.
                var copy = UnitFormationData.ResolveSource(
                    UnitFormationData.CreateCopy(source, default));
                UnitFormationData.Set(copy, formation);
                Riders?.SetValue(copy, source.UnitRiders);
                copy.Mount = source.Mount;
                UnitAbilityData.Set(copy, settings);
                CostCache?.SetValue(copy, false);
                member.AbilitySource = source;
                member.ResolvedAbilitiesJson = member.abilitiesJson;
                member.AbilityRevision = FormationPreviewRecipes.LibraryRevision;
                return member.AbilityBlueprint = copy;
            }
            catch (Exception exception)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not apply companion ability settings: " + exception.Message);
                return source;
            }
        }
    }
}
