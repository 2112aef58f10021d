/*
 * Keeps a formation of companion units attached to unit blueprints and carries it through editing,
 * copying and JSON saving. UnitFormationData holds formations in weak tables keyed by blueprint,
 * by editor and by serialized blueprint. The editor works on its own clone, which the GetBlueprint
 * postfix writes back and the LoadUnit and ClearUnit patches replace. On save, CaptureSerialized
 * pairs a serialized blueprint with a clone, and ExtendJson appends that clone to the JSON under
 * JsonKey; on load, ReadJson parses the payload and RestoreSerialized attaches it to the rebuilt
 * blueprint. Independent copies embed a whole serialized blueprint plus captured scalar stats as
 * text, and are rebuilt and cached on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// In-memory formation: the companion members plus an optional placement offset. Instances are
    /// shared by reference through Get and ForEditor, so code that must not alias them goes through
    /// Clone.
    /// </summary>
    [Serializable]
    public sealed class UnitFormation
    {
        public int version = 1;
        public List<FormationMember> units = new List<FormationMember>();
        public bool customPlacement;
        public float placementRight;
        public float placementForward;
        /// <summary>
        /// True when there is at least one member or the placement was set by hand; ExtendJson
        /// writes nothing for a formation without data.
        /// </summary>
        internal bool HasData => (units?.Count ?? 0) > 0 || customPlacement;

        /// <summary>
        /// Produces a normalised copy: null members and members whose unit is the default
        /// DatabaseID are dropped, and a placement value that fails FormationMember.Finite becomes
        /// 0. Every load, store and serialize path passes through here, so these rules hold for
        /// every stored formation.
        /// </summary>
        internal UnitFormation Clone() => new UnitFormation
        {
            customPlacement = customPlacement,
            placementRight = FormationMember.Finite(placementRight) ? placementRight : 0,
            placementForward = FormationMember.Finite(placementForward) ? placementForward : 0,
            units = (units ?? new List<FormationMember>())
                .Where(member => member != null && member.unit != default(DatabaseID))
                .Select(member => member.Clone()).ToList()
        };

        /// <summary>
        /// Alternates members to the right and left and moves one row back every two members. For
        /// example, index 3 with spacing 2.5 gives x = -2.5 (odd index) and z = -(3/2)*2.5 = -2.5.
        /// </summary>
        internal static Vector3 DefaultPosition(int index, float spacing)
        {
            // Spacing is clamped to at least 1.8, and a non-finite spacing falls back to 1.8, so a
            // spacing of 1 places members 1.8 apart.
            spacing = FormationMember.Finite(spacing) ? Mathf.Max(1.8f, spacing) : 1.8f;
            return new Vector3(index % 2 == 0 ? spacing : -spacing, 0, -(index / 2) * spacing);
        }
    }

    /// <summary>
    /// Save form of a formation, with each member field stored in its own array indexed by member
    /// position.
    /// </summary>
    [Serializable]
    public sealed class SerializedFormation
    {
        public int version = 1;
        public int[] modIds;
        public int[] unitIds;
        public float[] right;
        public float[] forward;
        public float[] facing;
        public string[] copies;
        public string[] stats;
        public string[] abilities;
        public string[] equipment;
        public bool customPlacement;
        public float placementRight;
        public float placementForward;

        /// <summary>
        /// Serializes a clone, so dropped members never reach the arrays and all arrays have the
        /// same length.
        /// </summary>
        internal static SerializedFormation From(UnitFormation formation)
        {
            var clone = formation.Clone();
            var members = clone.units;
            return new SerializedFormation
            {
                customPlacement = clone.customPlacement,
                placementRight = clone.placementRight,
                placementForward = clone.placementForward,
                modIds = members.Select(member => member.unit.m_modID).ToArray(),
                unitIds = members.Select(member => member.unit.m_ID).ToArray(),
                right = members.Select(member => member.right).ToArray(),
                forward = members.Select(member => member.forward).ToArray(),
                facing = members.Select(member => member.rotation).ToArray(),
                copies = members.Select(member => member.copyJson ?? "").ToArray(),
                stats = members.Select(member => member.statsJson ?? "").ToArray(),
                abilities = members.Select(member => member.abilitiesJson ?? "").ToArray(),
                equipment = members.Select(member => member.equipmentJson ?? "").ToArray()
            };
        }

        /// <summary>
        /// Rebuilds a formation from the parallel arrays and tolerates arrays of different lengths.
        /// </summary>
        internal UnitFormation Restore()
        {
            var result = new UnitFormation
            {
                customPlacement = customPlacement,
                placementRight = placementRight,
                placementForward = placementForward
            };
            // Without all five core arrays no member can be built, so only the placement survives.
            if (modIds == null || unitIds == null || right == null || forward == null || facing == null) return result.Clone();
            // Members are read only up to the shortest core array: for example, three modIds but
            // two facing values give two members.
            int count = new[] { modIds.Length, unitIds.Length, right.Length, forward.Length, facing.Length }.Min();
            for (int i = 0; i < count; i++)
                result.units.Add(new FormationMember
                {
                    unit = new DatabaseID(modIds[i], unitIds[i]),
                    right = right[i], forward = forward[i], rotation = facing[i],
                    copyJson = copies != null && i < copies.Length ? copies[i] : null,
                    statsJson = stats != null && i < stats.Length ? stats[i] : null,
                    abilitiesJson = abilities != null && i < abilities.Length ? abilities[i] : null,
                    equipmentJson = equipment != null && i < equipment.Length ? equipment[i] : null
                });
            // Cloning again drops members whose saved ids form the default DatabaseID and zeroes a
            // non-finite placement.
            return result.Clone();
        }
    }

    // Independent copies retain the blueprint values from the moment the copy is
    // created.
    [Serializable]
    public sealed class SerializedCopyStats
    {
        public string[] fields;
        public string[] values;

        /// <summary>
        /// Records every field listed in UnitFormationCatalog.ScalarFields as a name/value string
        /// pair. Floats use the "R" format with the invariant culture, so parsing the text returns
        /// the same float on any machine locale.
        /// </summary>
        internal static SerializedCopyStats Capture(UnitBlueprint blueprint) => new SerializedCopyStats
        {
            fields = UnitFormationCatalog.ScalarFields.Select(field => field.Name).ToArray(),
            values = UnitFormationCatalog.ScalarFields.Select(field =>
            {
                var value = field.GetValue(blueprint);
                return value is float number ? number.ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }).ToArray()
        };

        /// <summary>
        /// Applies saved values by field name, not by position, so values still apply if the field
        /// list changes order; names that no longer exist are skipped.
        /// </summary>
        internal void Restore(UnitBlueprint blueprint)
        {
            if (fields == null || values == null) return;
            for (int i = 0; i < Math.Min(fields.Length, values.Length); i++)
            {
                var field = UnitFormationCatalog.ScalarFields.FirstOrDefault(candidate => candidate.Name == fields[i]);
                if (field == null) continue;
                try
                {
                    // Enums are parsed from their names and other types are converted with the
                    // invariant culture, matching how Capture wrote them.
                    field.SetValue(blueprint, field.FieldType.IsEnum
                        ? Enum.Parse(field.FieldType, values[i])
                        : Convert.ChangeType(values[i], field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception error)
                {
                    // A value that fails to convert is logged and skipped, and the remaining
                    // fields are still restored.
                    BetterTracingPlugin.LogPluginWarning("Could not restore copy stat " + fields[i] + ": " + error.Message);
                }
            }
        }
    }

    /// <summary>
    /// Formation state is kept beside game objects in ConditionalWeakTables, keyed by object
    /// identity, so an entry does not keep its key alive.
    /// </summary>
    internal static class UnitFormationData
    {
        internal const string JsonKey = "betterTracingFormation", CopyStatsKey = "betterTracingCopyStats";
        /// <summary>
        /// Formation attached to each blueprint; Set stores a clone here.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitFormation> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitFormation>();
        /// <summary>
        /// Each editor's working formation, which the editor UI changes in place.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitFormation> Editors =
            new ConditionalWeakTable<UnitEditorManager, UnitFormation>();
        /// <summary>
        /// Formation paired with a serialized blueprint, between capture and writing, or between
        /// reading and restoring.
        /// </summary>
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitFormation> Serialized =
            new ConditionalWeakTable<SerializedUnitBlueprint, UnitFormation>();
        /// <summary>
        /// Cached icon sprites, each valid only while the icon file keeps the recorded path, length
        /// and write time.
        /// </summary>
        private static readonly ConditionalWeakTable<DatabaseEntity, IconMemo> IconMemos = new ConditionalWeakTable<DatabaseEntity, IconMemo>();
        /// <summary>
        /// Reflection handles that are null when the field is absent; IconFile then returns null
        /// and no icon file is used.
        /// </summary>
        private static readonly FieldInfo IconPathField = typeof(DatabaseEntity).GetField("m_spriteIconPath",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo StoredIconField = typeof(DatabaseEntity).GetField("m_spriteIcon",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Fallback hand-off from CaptureSerialized to the next ExtendJson call on the same thread,
        /// matched by serialized id when the identity lookup misses.
        /// </summary>
        [ThreadStatic] private static UnitFormation s_serializationSnapshot;
        [ThreadStatic] private static DatabaseID s_serializationId;

        private sealed class IconMemo
        {
            internal string Path;
            internal long Length;
            internal DateTime Written;
            internal Sprite Sprite;
        }

        /// <summary>
        /// Returns the stored instance itself, so a caller that changes it changes the blueprint's
        /// formation.
        /// </summary>
        internal static UnitFormation Get(UnitBlueprint blueprint) =>
            blueprint != null && Blueprints.TryGetValue(blueprint, out var formation) ? formation : null;
        /// <summary>
        /// Creates an empty formation on first access and returns the live instance the editor
        /// edits.
        /// </summary>
        internal static UnitFormation ForEditor(UnitEditorManager manager) =>
            Editors.GetValue(manager, _ => new UnitFormation());
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first.
        /// Passing null only clears, and storing a clone keeps later edits to data from reaching
        /// the blueprint.
        /// </summary>
        internal static void Set(UnitBlueprint blueprint, UnitFormation data)
        {
            if (blueprint == null) return;
            Blueprints.Remove(blueprint);
            if (data != null) Blueprints.Add(blueprint, data.Clone());
        }
        /// <summary>
        /// The editor gets a clone, so edits reach the blueprint only when GetBlueprint writes them
        /// back; the UI is refreshed after the swap so it shows the new unit's members.
        /// </summary>
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint blueprint)
        {
            Editors.Remove(manager);
            Editors.Add(manager, Get(blueprint)?.Clone() ?? new UnitFormation());
            UnitFormationEditor.Find(manager)?.Refresh();
        }

        /// <summary>
        /// Stores the given instance without cloning, so the caller and the editor share it
        /// afterwards.
        /// </summary>
        internal static void RestoreEditor(UnitEditorManager manager, UnitFormation formation)
        {
            Editors.Remove(manager);
            Editors.Add(manager, formation ?? new UnitFormation());
        }

        /// <summary>
        /// Transient UI is cancelled while the old state still exists. After removal, the refresh
        /// lets ForEditor create a fresh empty formation, so nothing from the previous unit carries
        /// over.
        /// </summary>
        internal static void ClearEditor(UnitEditorManager manager)
        {
            UnitFormationEditor.Find(manager)?.CancelTransientUI();
            Editors.Remove(manager);
            UnitFormationEditor.Find(manager)?.Refresh();
        }

        /// <summary>
        /// A default id gives null without a lookup, and a lookup failure is logged and also gives
        /// null.
        /// </summary>
        internal static UnitBlueprint Resolve(DatabaseID id)
        {
            try { return id == default(DatabaseID) ? null : ContentDatabase.Instance()?.GetUnitBlueprint(id); }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not resolve formation unit " + id + ": " + error.Message); return null; }
        }

        /// <summary>
        /// Builds an independent copy member: the blueprint's serialized JSON with the captured
        /// scalar stats appended under CopyStatsKey, tagged with the original id or the blueprint's
        /// own GUID.
        /// </summary>
        internal static FormationMember CreateCopy(UnitBlueprint blueprint, DatabaseID original = default)
        {
            var serialized = SerializableAbilities.Serialize(blueprint);
            // Both the table entry and the snapshot are set to an empty formation, so if
            // ExtendJson runs during this ToJson it finds no data and adds no nested formation to
            // the copy.
            Serialized.Remove(serialized);
            Serialized.Add(serialized, new UnitFormation());
            s_serializationSnapshot = new UnitFormation();
            string json = JsonUtility.ToJson(serialized);
            int close = json.LastIndexOf('}');
            string stats = JsonUtility.ToJson(SerializedCopyStats.Capture(blueprint));
            var member = new FormationMember
            {
                unit = original != default(DatabaseID) ? original : blueprint.Entity.GUID,
                copyJson = json.Substring(0, close).TrimEnd() + ",\n\"" + CopyStatsKey + "\":" + stats + "\n}"
            };
            // Resolving straight away proves the text can be rebuilt, and a copy that cannot be
            // rebuilt is refused with an exception instead of being returned.
            var copy = ResolveMember(member);
            if (copy == null) throw new InvalidOperationException("Could not create a copy of this unit.");
            CopyIcon(blueprint, copy);
            return member;
        }

        /// <summary>
        /// Resolution runs in a fixed order: the source blueprint first, then equipment, then
        /// ability overrides, then stats, each step taking the previous result.
        /// </summary>
        internal static UnitBlueprint ResolveMember(FormationMember member)
        {
            var source = FormationEquipmentData.Resolve(member, ResolveSource(member));
            return UnitFormationStats.Resolve(member, FormationAbilityOverrides.Resolve(member, source));
        }

        /// <summary>
        /// A plain member is looked up by id. A copy is rebuilt from its JSON once and then served
        /// from member.CopyBlueprint; a failed rebuild is not cached and is tried again next time.
        /// </summary>
        internal static UnitBlueprint ResolveSource(FormationMember member)
        {
            if (member == null) return null;
            if (!member.IsCopy) return Resolve(member.unit);
            if (member.CopyBlueprint != null) return member.CopyBlueprint;
            try
            {
                var database = ContentDatabase.Instance();
                var saved = JsonUtility.FromJson<SerializedUnitBlueprint>(member.copyJson);
                if (saved == null) return null;
                var blueprint = UnitBlueprint.DeserializedUnit(saved, database.AssetLoader, database.LandfallContentDatabase);
                string stats = ExtractPayload(member.copyJson, CopyStatsKey);
                // The captured stats are applied after deserialization, so they overwrite whatever
                // values deserialization produced for those fields.
                if (stats != null) JsonUtility.FromJson<SerializedCopyStats>(stats)?.Restore(blueprint);
                // Clears any formation that deserialization attached, so a rebuilt copy never
                // carries companions of its own.
                Set(blueprint, null);
                var original = Resolve(member.unit);
                if (original?.Entity != null) CopyIcon(original, blueprint);
                return member.CopyBlueprint = blueprint;
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read companion copy: " + error.Message); return null; }
        }
        /// <summary>
        /// Returns the icon file's path, length and UTC write time, but only when the entity has no
        /// sprite set directly and its icon path names an existing file; any error gives null.
        /// </summary>
        private static IconMemo IconFile(DatabaseEntity entity)
        {
            try
            {
                if (entity == null || IconPathField == null || StoredIconField == null || (StoredIconField.GetValue(entity) as Sprite) != null) return null;
                string path = IconPathField.GetValue(entity) as string;
                if (string.IsNullOrEmpty(path)) return null;
                var info = new System.IO.FileInfo(path);
                return info.Exists ? new IconMemo { Path = path, Length = info.Length, Written = info.LastWriteTimeUtc } : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Points the target at the same icon file, then reuses a cached sprite at once if the file
        /// is unchanged; otherwise it loads the icon asynchronously.
        /// </summary>
        internal static void CopyIcon(UnitBlueprint source, UnitBlueprint target)
        {
            if (source?.Entity == null || target?.Entity == null) return;
            var entity = source.Entity;
            var file = IconFile(entity);
            if (file != null) IconPathField.SetValue(target.Entity, file.Path);
            if (file != null &&
                IconMemos.TryGetValue(entity, out var memo) && memo.Path == file.Path && memo.Length == file.Length &&
                memo.Written == file.Written && memo.Sprite != null && memo.Sprite.texture != null)
            {
                if (target?.Entity != null) target.Entity.SetSpriteIcon(memo.Sprite);
                return;
            }
            CopyIconNative(source, target, file);
        }

        /// <summary>
        /// A cache hit needs the same path, length and write time and a sprite and texture that
        /// still exist, since Unity objects compare equal to null once destroyed.
        /// </summary>
        internal static bool TryGetIcon(DatabaseEntity entity, out Sprite sprite)
        {
            sprite = null;
            if (entity == null || !IconMemos.TryGetValue(entity, out var memo)) return false;
            var file = IconFile(entity);
            if (file == null || memo.Path != file.Path || memo.Length != file.Length || memo.Written != file.Written ||
                memo.Sprite == null || memo.Sprite.texture == null) return false;
            sprite = memo.Sprite;
            return true;
        }

        /// <summary>
        /// The file fingerprint is taken before the asynchronous load starts, and a sprite is
        /// cached only when a fingerprint exists. The done callback always runs, and may receive
        /// null.
        /// </summary>
        internal static void LoadIcon(DatabaseEntity entity, Action<Sprite> done)
        {
            if (TryGetIcon(entity, out var cached)) { done(cached); return; }
            var file = IconFile(entity);
            entity.GetSpriteIconAsync(sprite =>
            {
                if (file != null && sprite != null)
                {
                    file.Sprite = sprite;
                    IconMemos.Remove(entity);
                    IconMemos.Add(entity, file);
                }
                done(sprite);
            });
        }

        private static void CopyIconNative(UnitBlueprint source, UnitBlueprint target, IconMemo file)
        {
            LoadIcon(source.Entity, sprite =>
            {
                if (target?.Entity != null && sprite != null) target.Entity.SetSpriteIcon(sprite);
            });
        }


        /// <summary>
        /// Depth-first walk from the candidate through formation members, riders and mounts,
        /// returning true if it reaches parent. For example, when B's formation contains A and B is
        /// added to A, the walk pops B, pushes A and matches. A default parent never matches.
        /// </summary>
        internal static bool WouldCreateCycle(UnitBlueprint candidate, DatabaseID parent)
        {
            if (candidate == null) return false;
            var stack = new Stack<UnitBlueprint>();
            var seen = new HashSet<DatabaseID>();
            stack.Push(candidate);
            while (stack.Count > 0)
            {
                var blueprint = stack.Pop();
                if (blueprint?.Entity == null) continue;
                var id = blueprint.Entity.GUID;
                if (parent != default(DatabaseID) && id == parent) return true;
                // The seen set stops the walk from looping through formations that already contain
                // a cycle.
                if (!seen.Add(id)) continue;
                foreach (var member in Get(blueprint)?.units ?? Enumerable.Empty<FormationMember>())
                {
                    var child = ResolveMember(member);
                    // Copies are followed only when EquipmentFullUnit is set; otherwise their
                    // contents are not walked.
                    if (!member.IsCopy || member.EquipmentFullUnit)
                        if (child != null) stack.Push(child);
                }
                foreach (var rider in blueprint.UnitRiders ?? Array.Empty<UnitBlueprint>())
                    if (rider != null) stack.Push(rider);
                if (blueprint.Mount != null) stack.Push(blueprint.Mount);
            }
            return false;
        }

        /// <summary>
        /// Pairs the serialized blueprint with a clone of the blueprint's formation (empty when it
        /// has none), and also stores the clone with the id for the thread-local fallback.
        /// </summary>
        internal static void CaptureSerialized(UnitBlueprint blueprint, SerializedUnitBlueprint serialized)
        {
            if (serialized == null) return;
            var formation = Get(blueprint)?.Clone() ?? new UnitFormation();
            Serialized.Remove(serialized);
            Serialized.Add(serialized, formation);
            s_serializationId = serialized.m_id;
            s_serializationSnapshot = formation;
        }

        /// <summary>
        /// Adds the formation to the serialized unit's JSON, looking it up first by object identity
        /// and then through the thread snapshot when the ids match.
        /// </summary>
        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            UnitFormation formation;
            if (!Serialized.TryGetValue(serialized, out formation) && serialized.m_id == s_serializationId)
                formation = s_serializationSnapshot;
            // The snapshot is cleared after every call, so it serves at most one ExtendJson call.
            s_serializationSnapshot = null;
            if (formation == null || !formation.HasData) return;
            int close = json.LastIndexOf('}');
            if (close < 0) return;
            string payload = JsonUtility.ToJson(SerializedFormation.From(formation));
            // Replaces the final brace with the payload and a new brace, e.g. {"a":1} becomes
            // {"a":1,\n"betterTracingFormation":{...}\n}.
            json = json.Substring(0, close).TrimEnd() + ",\n\"" + JsonKey + "\":" + payload + "\n}";
        }

        /// <summary>
        /// Reads a saved formation for a serialized blueprint from its JSON into the Serialized
        /// table.
        /// </summary>
        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            // The stale entry is removed before any early return, so a reused object that is
            // loaded without a payload ends up with no formation.
            Serialized.Remove(serialized);
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"" + JsonKey + "\"", StringComparison.Ordinal) < 0) return;
            try
            {
                var payload = ExtractPayload(json);
                if (payload == null) return;
                var saved = JsonUtility.FromJson<SerializedFormation>(payload);
                // Only version 1 payloads are accepted; any other version leaves the unit with no
                // formation.
                if (saved != null && saved.version == 1) Serialized.Add(serialized, saved.Restore());
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read saved unit formation: " + error.Message); }
        }

        private const string PayloadPrefix = "betterTracing";
        /// <summary>
        /// The last JSON string indexed on this thread and its payloads; ExtractPayload matches the
        /// string by reference, so repeated lookups on one string scan it only once.
        /// </summary>
        [ThreadStatic] private static string s_indexedJson;
        [ThreadStatic] private static Dictionary<string, string> s_payloads;
        /// <summary>
        /// One pass that collects every top-level member whose name starts with PayloadPrefix and
        /// whose value is an object. Text inside strings is skipped using the escape state, and for
        /// duplicate names the first one wins.
        /// </summary>
        private static Dictionary<string, string> IndexPayloads(string json)
        {
            if (json.IndexOf("\"" + PayloadPrefix, StringComparison.Ordinal) < 0) return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int depth = 0; bool text = false, escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (text) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') text = false; continue; }
                if (c == '{') depth++;
                else if (c == '}') depth--;
                else if (c == '"')
                {
                    // Member names of this one object only: never match stage data
                    // or another object that merely contains the same text.
                    if (depth == 1 && string.CompareOrdinal(json, i, "\"" + PayloadPrefix, 0, PayloadPrefix.Length + 1) == 0)
                    {
                        // Names that contain an escape stop the scan at the backslash and give a
                        // null key, so they are ignored.
                        int q = i + 1;
                        while (q < json.Length && json[q] != '"' && json[q] != '\\') q++;
                        string key = q < json.Length && json[q] == '"' ? json.Substring(i + 1, q - i - 1) : null;
                        string value = key == null || result.ContainsKey(key) ? null : ExtractObject(json, q + 1);
                        if (value != null) result.Add(key, value);
                    }
                    // The loop then treats the name as a string and skips it, so later quotes are
                    // tested only at real string starts.
                    text = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds one top-level member by exact name and returns its object text. If that member's
        /// value is not an object, scanning goes on to a later member with the same name.
        /// </summary>
        internal static string ScanPayload(string json, string keyName)
        {
            string key = "\"" + keyName + "\"";
            if (json.IndexOf(key, StringComparison.Ordinal) < 0) return null;
            int depth = 0; bool text = false, escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (text) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') text = false; continue; }
                if (c == '{') depth++;
                else if (c == '}') depth--;
                else if (c == '"')
                {
                    // Only object member names matter here.  This prevents a text
                    // field whose value happens to contain the key from matching.
                    if (depth == 1 && string.CompareOrdinal(json, i, key, 0, key.Length) == 0)
                    {
                        var object_ = ExtractObject(json, i + key.Length);
                        if (object_ != null) return object_;
                    }
                    text = true;
                }
            }
            return null;
        }

        /// <summary>
        /// Expects optional whitespace, a colon, optional whitespace and then an object, and
        /// returns the object text by balancing braces outside strings. For example, : {"a":"}"}
        /// gives {"a":"}"}, and unbalanced input gives null.
        /// </summary>
        private static string ExtractObject(string json, int start)
        {
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            if (start >= json.Length || json[start++] != ':') return null;
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            if (start >= json.Length || json[start] != '{') return null;
            int depth = 0; bool text = false, escaped = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (text) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') text = false; continue; }
                if (c == '"') text = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return json.Substring(start, i - start + 1);
            }
            return null;
        }

        /// <summary>
        /// Names with the prefix go through the cached index, while any other name is scanned again
        /// on every call.
        /// </summary>
        internal static string ExtractPayload(string json, string keyName = JsonKey)
        {
            if (json == null || keyName == null) return null;
            if (!keyName.StartsWith(PayloadPrefix, StringComparison.Ordinal)) return ScanPayload(json, keyName);

            if (!ReferenceEquals(json, s_indexedJson)) { s_payloads = IndexPayloads(json); s_indexedJson = json; }
            return s_payloads != null && s_payloads.TryGetValue(keyName, out string value) ? value : null;
        }

        /// <summary>
        /// Moves the formation read for this serialized data onto the rebuilt blueprint, or clears
        /// it when none was read.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint data, UnitBlueprint blueprint)
        {
            Set(blueprint, data != null && Serialized.TryGetValue(data, out var formation) ? formation : null);
        }
    }

    /// <summary>
    /// The blueprint built by the editor takes the editor's working formation and each extension's
    /// editor state; Set clones the formation, so the editor keeps its own instance.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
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
    /// After the game loads a unit, each extension replaces its editor state with that unit's data.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", new[] { typeof(UnitBlueprint) })]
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
            // When any extension holds values, the preview unit is respawned so it reflects them;
            // copies are not respawned.
            if ((UnitWeaponData.Get(blueprint)?.HasValues ?? false) || (UnitAbilityData.Get(blueprint)?.HasValues ?? false) ||
                FleeDistanceData.Get(blueprint) != null || UnitBehaviourData.Get(blueprint) != null ||
                (UnitBaseData.Get(blueprint)?.HasValues ?? false))
            {
                if (!UnitDefaultsData.IsCopy(blueprint)) AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(__instance, null);
            }
        }
    }

    // The editor UI persists between units.  Give each unit its own editing
    // state or a shared component can save its member into the next unit.
    [HarmonyPatch(typeof(UnitEditorManager), "ClearUnit")]
    internal static class FormationEditorClearPatch
    {
        /// <summary>
        /// Runs before the game clears the unit. Each editor is cancelled before its data is
        /// cleared, so nothing pending is saved into the next unit.
        /// </summary>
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

    [HarmonyPatch(typeof(UnitBlueprint), "SetValues", new[] { typeof(UnitBlueprint) })]
    internal static class FormationBlueprintCopyPatch
    {
        // After SetValues copies one blueprint into another, the extension data and
        // balanceMultiplier are copied as well. A source without a formation clears the target's
        // formation, and a source that has one gives the target a clone.
        private static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint)
        {
            UnitFormationData.Set(__instance, UnitFormationData.Get(blueprint));
            UnitDefaultsData.Inherit(__instance, blueprint);
            UnitWeaponData.Copy(__instance, blueprint);
            UnitAbilityData.Copy(__instance, blueprint);
            FleeDistanceData.Copy(__instance, blueprint);
            UnitBehaviourData.Copy(__instance, blueprint);
            UnitBaseData.Copy(__instance, blueprint);
            UnitRiderData.Copy(__instance, blueprint);
            __instance.balanceMultiplier = blueprint.balanceMultiplier;
        }
    }
}
