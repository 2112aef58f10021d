/*
 * Keeps per-unit stat overrides for formation members and applies them. Overrides live on each
 * member as JSON holding parallel field and value arrays. Resolve turns that JSON into a cached
 * copy of the member's source blueprint with the overridden fields written in.
 * FormationStatSession opens editor stat controls as draft wrappers seeded from a unit's current
 * values, and Save or SaveAll turns the edited values back into JSON through Commit, which also
 * drops the cached copy. The Harmony prefix sends value writes on those drafts to the wrapper's
 * backing field and leaves other wrappers to the game's own setter.
 */
using UnityEngine;
using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitFormationStats
    {
        /// <summary>
        /// Returns null for a null wrapper or for a stat with no entry in Names, so callers use
        /// null to filter out unsupported controls.
        /// </summary>
        internal static string FieldName(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper wrapper)
        {
            return wrapper == null || !Names.TryGetValue((int)wrapper.unitStat, out string name)? null : name;
        }

        /// <summary>
        /// Accepts only the eight names in Names and throws on any other, so callers pass names
        /// taken from FieldName or ReadOverrides.
        /// </summary>
        internal static float Read(Landfall.TABS.UnitBlueprint blueprint, string name)
        {
            switch (name)
            {
                case "health": return blueprint.health;
                case "sizeMultiplier": return blueprint.sizeMultiplier;
                case "massMultiplier": return blueprint.massMultiplier;
                case "movementSpeedMuiltiplier": return blueprint.movementSpeedMuiltiplier;
                case "attackSpeedMultiplier": return blueprint.attackSpeedMultiplier;
                case "damageMultiplier": return blueprint.damageMultiplier;
                case "ArmLimitMultiplier": return blueprint.ArmLimitMultiplier;
                case "balanceMultiplier": return blueprint.balanceMultiplier;
                default: throw new System.ArgumentException("Unknown companion stat.", nameof(name));
            }
        }

        /// <summary>
        /// A name outside the switch falls through and leaves the blueprint unchanged.
        /// </summary>
        private static void Write(Landfall.TABS.UnitBlueprint blueprint, string name, float value)
        {
            switch (name)
            {
                case "health": blueprint.health = value; break;
                case "sizeMultiplier": blueprint.sizeMultiplier = value; break;
                case "massMultiplier": blueprint.massMultiplier = value; break;
                case "movementSpeedMuiltiplier": blueprint.movementSpeedMuiltiplier = value; break;
                case "attackSpeedMultiplier": blueprint.attackSpeedMultiplier = value; break;
                case "damageMultiplier": blueprint.damageMultiplier = value; break;
                case "ArmLimitMultiplier": blueprint.ArmLimitMultiplier = value; break;
                case "balanceMultiplier": blueprint.balanceMultiplier = value; break;
            }
        }

        /// <summary>
        /// Never returns null: null or empty input, a version other than 1, a missing array or a
        /// parse error each give an empty dictionary. Pairs are matched by index up to the shorter
        /// array, so with 3 fields and 2 values the third field is dropped. Unknown names and
        /// values that FormationMember.Finite rejects are skipped, and a repeated name keeps its
        /// last value.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, float> ReadOverrides(string json)
        {
            var result = new System.Collections.Generic.Dictionary<string, float>();
            if (string.IsNullOrEmpty(json)) return result;
            try
            {
                var stats = JsonUtility.FromJson<SerializedFormationStats>(json);
                if (stats?.version != 1 || stats.fields == null || stats.values == null) return result;
                for (var i = 0; i < System.Math.Min(stats.fields.Length, stats.values.Length); i++)
                    if (stats.fields[i] != null && StatNames.Contains(stats.fields[i]) && FormationMember.Finite(stats.values[i])) result[stats.fields[i]] = stats.values[i];
            }
            catch (System.Exception error)
            {
                // A parse failure is logged rather than thrown, and the pairs collected before it
                // are returned, normally none.
                BetterTracingPlugin.LogPluginWarning("Could not read companion stats: " + error.Message);
            }
            return result;
        }

        /// <summary>
        /// Keys are sorted ordinally so equal override sets serialize to the same string, which
        /// Resolve compares to decide whether its cache is current. An empty dictionary gives null,
        /// which Resolve and ReadOverrides treat as no overrides.
        /// </summary>
        internal static string WriteOverrides(System.Collections.Generic.Dictionary<string, float> values)
        {
            var fields = values.Keys.OrderBy(name => name, System.StringComparer.Ordinal).ToArray();
            return fields.Length == 0 ? null : JsonUtility.ToJson(new SerializedFormationStats { fields = fields, values = fields.Select(name => values[name]).ToArray() });
        }

        /// <summary>
        /// Clearing all three cache fields makes the next Resolve rebuild the copy, even when json
        /// matches the previous text.
        /// </summary>
        internal static void Commit(FormationMember member, string json)
        {
            member.statsJson = json;
            member.StatsBlueprint = member.StatsSource = null;
            member.ResolvedStatsJson = null;
        }

        /// <summary>
        /// Returns source unchanged when there is nothing to apply or anything fails. Otherwise it
        /// returns a copy cached on the member, reused while both the source reference and the JSON
        /// text match the ones the copy was built from.
        /// </summary>
        internal static Landfall.TABS.UnitBlueprint Resolve(FormationMember member, Landfall.TABS.UnitBlueprint source)
        {
            if (source == null || string.IsNullOrEmpty(member.statsJson)) return source;
            if (member.StatsBlueprint != null && member.StatsSource == source && member.ResolvedStatsJson == member.statsJson) return member.StatsBlueprint;
            var overrides = ReadOverrides(member.statsJson);
            // If every stored pair was rejected, nothing is cached and the source is used as is.
            if (overrides.Count == 0) return source;

            try
            {
                var copy = UnitFormationData.ResolveSource(UnitFormationData.CreateCopy(source, default(Landfall.TABS.DatabaseID)));
                // Formation data, riders and mount are carried from source onto the copy. Riders
                // go through reflection and are skipped when that field was not found.
                UnitFormationData.Set(copy, UnitFormationData.Get(source));
                Riders?.SetValue(copy, source.UnitRiders);
                copy.Mount = source.Mount;
                foreach (var pair in overrides) Write(copy, pair.Key, pair.Value);
                // Animation and step speed follow movement speed at one fifth strength: Lerp(m, 1,
                // 0.8) is 0.2m + 0.8. So m = 2 gives animationMultiplier 1.2 and stepMultiplier
                // 1/1.2, about 0.833.
                if (overrides.ContainsKey("movementSpeedMuiltiplier"))
                {
                    copy.animationMultiplier = Mathf.Lerp(copy.movementSpeedMuiltiplier, 1f, 0.8f);
                    copy.stepMultiplier = 1f / Mathf.Lerp(copy.movementSpeedMuiltiplier, 1f, 0.8f);
                }
                CostCache?.SetValue(copy, false);
                // Cache keys are written only after the copy is fully built, so a build that
                // throws leaves keys that do not match and is tried again on the next call.
                member.StatsSource = source; member.ResolvedStatsJson = member.statsJson;
                return member.StatsBlueprint = copy;
            }
            catch (System.Exception error)
            {
                BetterTracingPlugin.LogPluginWarning("Could not apply companion stats: " + error.Message);
                return source;
            }
        }

        /// <summary>
        /// Copies the template's name, limits and mode, but seeds defaultValue with the unit's own
        /// value.
        /// </summary>
        internal static Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper CreateDraft(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper template, float value)
        {
            // Checked up front because SetDraftValue writes every draft's value through this
            // reflected field.
            if (CurrentValue == null) throw new System.InvalidOperationException("The native stat value field is unavailable.");
            var draft = new Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper
            {
                name = template.name,
                description = template.description,
                unitStat = template.unitStat,
                defaultValue = value,
                minValue = template.minValue,
                maxValue = template.maxValue,
                statsMode = template.statsMode
            };
            draft.Initialize();
            // The weak table marks this wrapper as a draft for SetDraftValue without keeping it
            // alive once the editor drops it.
            Drafts.Add(draft, new object());
            return draft;
        }

        /// <summary>
        /// Returns true for every registered draft, so the prefix skips the original setter even
        /// when Finite rejects the value and nothing is stored. Returns false for other wrappers,
        /// so their setter runs normally.
        /// </summary>
        internal static bool SetDraftValue(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper wrapper, float value)
        {
            if (!Drafts.TryGetValue(wrapper, out _)) return false;
            if (FormationMember.Finite(value)) CurrentValue.SetValue(wrapper, value);
            return true;
        }

        /// <summary>
        /// Maps editor stat enum values to blueprint field names. This table decides which stats
        /// are supported throughout the file.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> Names =
            new System.Collections.Generic.Dictionary<int, string>
            {
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.Health] = "health",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.SizeMultiplier] = "sizeMultiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.MassMultiplier] = "massMultiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.MovementSpeedMultiplier] = "movementSpeedMuiltiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.AttackSpeedMultiplier] = "attackSpeedMultiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.DamageMultiplier] = "damageMultiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.ArmLimitMultiplier] = "ArmLimitMultiplier",
                [(int)Landfall.TABS.UnitEditor.UnitEditorManager.Stat.BalanceMultiplier] = "balanceMultiplier"
            };
        /// <summary>
        /// Used by ReadOverrides to drop stored names that no longer map to a stat.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> StatNames = new System.Collections.Generic.HashSet<string>(Names.Values);
        /// <summary>
        /// AccessTools.Field gives null when a name is not found. Resolve tolerates that through
        /// ?., while CreateDraft refuses to run without CurrentValue.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Riders = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitBlueprint), "Riders");
        private static readonly System.Reflection.FieldInfo CostCache = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitBlueprint), "calculatedCost");
        private static readonly System.Reflection.FieldInfo CurrentValue = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper), "currentValue");
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper, object> Drafts = new System.Runtime.CompilerServices.ConditionalWeakTable<Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper, object>();
    }

    /// <summary>
    /// Edits either one member's stats or one shared set of values for every member of a formation,
    /// using draft wrappers. It remembers the values shown at opening so Save can tell which
    /// controls were changed.
    /// </summary>
    internal sealed class FormationStatSession
    {
        internal readonly FormationMember Member;
        internal readonly Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] Stats;
        private readonly Landfall.TABS.UnitBlueprint _source;
        private readonly FormationMember[] _targets;
        /// <summary>
        /// Only the formation constructor sets _targets, so null means a single-member session.
        /// </summary>
        internal bool AllUnits => _targets != null;
        internal int TargetCount => _targets?.Length ?? 1;
        /// <summary>
        /// Per-field values shown when the controls were created, filled by CreateStats.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, float> _opening=new System.Collections.Generic.Dictionary<string,float>();

        internal FormationStatSession(FormationMember member, Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] templates)
        {
            Member=member;
            // The base blueprint is what Save compares an edited value against to decide whether
            // an override is still needed.
            _source=UnitFormationData.ResolveSource(member)??throw new System.InvalidOperationException("This unit is unavailable.");
            Stats=CreateStats(UnitFormationData.ResolveMember(member),templates);
        }

        internal FormationStatSession(UnitFormation formation, Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] templates)
        {
            _targets = formation?.units?.ToArray() ?? System.Array.Empty<FormationMember>();
            // A single null slot rejects the whole formation. Member is the first target whose
            // blueprint resolves, and its values seed the controls shared by all targets.
            if (_targets.Length == 0 || _targets.Any(member => member == null)) throw new System.InvalidOperationException("Add a unit before opening All stats.");
            Member=_targets.FirstOrDefault(member => UnitFormationData.ResolveMember(member) != null) ?? throw new System.InvalidOperationException("Add an available unit before opening All stats.");
            _source=UnitFormationData.ResolveSource(Member);
            Stats=CreateStats(UnitFormationData.ResolveMember(Member),templates);
        }

        private Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] CreateStats(Landfall.TABS.UnitBlueprint blueprint, Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] templates)
        {
            // Templates for unsupported stats are dropped, and duplicates of one stat keep only
            // the first, so each field gets at most one control and one _opening entry.
            var controls = (templates ?? System.Array.Empty<Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper>()).Where(template => UnitFormationStats.FieldName(template) != null).GroupBy(template => (int)template.unitStat).Select(group => group.First()).Select(template =>
            {
                var field = UnitFormationStats.FieldName(template);
                var opening = UnitFormationStats.Read(blueprint, field);
                if (!FormationMember.Finite(opening)) throw new System.InvalidOperationException("This unit has an invalid stat: " + field);
                _opening[field] = opening;
                return UnitFormationStats.CreateDraft(template, opening);
            }).ToArray();
            if (controls.Length == 0) throw new System.InvalidOperationException("The native stats controls are unavailable.");
            return controls;
        }

        /// <summary>
        /// Returns false without writing when the member is no longer in destination or a control
        /// holds a value that Finite rejects.
        /// </summary>
        internal bool Save(UnitFormation destination)
        {
            if (AllUnits) return SaveAll(destination);
            if (destination?.units == null || !destination.units.Any(member => member == Member)) return false;
            var overrides = UnitFormationStats.ReadOverrides(Member.statsJson);
            foreach (var wrapper in Stats)
            {
                var field = UnitFormationStats.FieldName(wrapper);
                var chosen = wrapper.CurrentValue;
                if (!FormationMember.Finite(chosen)) return false;
                // Only controls moved away from their opening value touch the overrides, so
                // untouched stats keep any override they already had. A changed value exactly
                // equal to the base removes the override: health opened at 150 with base 100 and
                // set back to 100 removes the health entry.
                if (chosen != _opening[field])
                {
                    if (chosen == UnitFormationStats.Read(_source, field)) overrides.Remove(field);
                    else overrides[field] = chosen;
                }
            }
            UnitFormationStats.Commit(Member, UnitFormationStats.WriteOverrides(overrides));
            return true;
        }

        private bool SaveAll(UnitFormation destination)
        {
            // Destination must hold the same member references in the same order as when the
            // session opened. A reordered, grown or shrunk formation makes the save fail.
            if (destination?.units == null || destination.units.Count != _targets.Length || _targets.Where((member, index) => member != destination.units[index]).Any()) return false;
            // Every control's value is applied, changed or not. After saving, all targets share
            // the shown values as overrides, merged over any other overrides they stored.
            var chosen = new System.Collections.Generic.Dictionary<string, float>();
            foreach (var wrapper in Stats)
            {
                if (!FormationMember.Finite(wrapper.CurrentValue)) return false;
                chosen[UnitFormationStats.FieldName(wrapper)] = wrapper.CurrentValue;
            }
            // Each target's new text is built before any Commit, so members are committed together
            // in a final pass.
            var overrides = _targets.Select(member =>
            {
                var values = UnitFormationStats.ReadOverrides(member.statsJson);
                foreach (var pair in chosen) values[pair.Key] = pair.Value;
                return UnitFormationStats.WriteOverrides(values);
            }).ToArray();
            for (var i = 0; i < _targets.Length; i++) UnitFormationStats.Commit(_targets[i], overrides[i]);
            return true;
        }
    }

    /// <summary>
    /// Prefix on the StatsWrapper CurrentValue setter.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper), "set_CurrentValue")]
    internal static class FormationDraftStatValuePatch
    {
        /// <summary>
        /// Returning false skips the original setter for drafts. VeryHigh priority orders it ahead
        /// of lower-priority prefixes on the same setter.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
        private static bool Prefix(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper __instance, float value)
        {
            return !UnitFormationStats.SetDraftValue(__instance, value);
        }
    }
}
