using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Lets the player drag and sort the units in the faction creator's pool.
    ///
    /// The pool keeps its own list of spawned buttons, so the editor follows it:
    /// while a faction is loaded, while a unit is added or removed, and while the
    /// faction is built and saved.
    /// </summary>
    [HarmonyPatch(typeof(FactionCreatorManager), "Init")]
    internal static class FactionCreatorOrderInitPatch
    {
        // Every fresh open of the creator starts without a faction.
        private static void Postfix(FactionCreatorManager __instance)
            => FactionCreatorOrderEditor.Begin(__instance, null);
    }

    [HarmonyPatch(typeof(FactionCreatorManager), "LoadFaction")]
    internal static class FactionCreatorOrderLoadPatch
    {
        private static void Postfix(FactionCreatorManager __instance, Faction faction)
            => FactionCreatorOrderEditor.Begin(__instance, faction);
    }

    [HarmonyPatch(typeof(FactionCreatorManager), "AddNewUnit")]
    internal static class FactionCreatorOrderAddPatch
    {
        private static void Postfix(FactionCreatorManager __instance, UnitBlueprint unit)
            => FactionCreatorOrderEditor.UnitAdded(__instance, unit);
    }

    [HarmonyPatch(typeof(FactionCreatorManager), "RemoveUnit")]
    internal static class FactionCreatorOrderRemovePatch
    {
        /// <summary>
        /// A prefix, so the index still points at the unit about to be removed and its id can be
        /// read before the manager drops it.
        /// </summary>
        private static void Prefix(FactionCreatorManager __instance, int index)
            => FactionCreatorOrderEditor.UnitRemoving(__instance, index);
    }

    [HarmonyPatch(typeof(FactionCreatorManager), "GetFaction")]
    internal static class FactionCreatorOrderBuildPatch
    {
        /// <summary>
        /// Remembers the built faction and the arranged order as they are at build time. No editor
        /// is created here, so a creator that never had one writes nothing.
        /// </summary>
        private static void Postfix(FactionCreatorManager __instance, Faction __result)
            => FactionCreatorOrderEditor.Building(__instance, __result);
    }

    [HarmonyPatch(typeof(CustomFactionHandler), "SaveFaction")]
    internal static class FactionCreatorOrderSavePatch
    {
        /// <summary>
        /// Only the faction from the most recent build is matched, by reference, so other faction
        /// saves pass through untouched.
        /// </summary>
        private static void Postfix(Faction customFaction)
            => FactionCreatorOrderEditor.Saving(customFaction);
    }

    internal sealed class FactionCreatorOrderEditor : UnitOrderEditor
    {
        // The manager keeps its units inside a private nested class, so the list
        // is reached through reflection. Only `unit` and `spawnedButton` are needed
        // to move things around — every other member is the manager's business.
        private static readonly FieldInfo AddedUnits = AccessTools.Field(typeof(FactionCreatorManager), "addedUnits");
        /// <summary>
        /// The wrapper type and its two fields are looked up once, when this class is first used.
        /// </summary>
        private static readonly System.Type Wrapper = AccessTools.Inner(typeof(FactionCreatorManager), "SpawnedWrapper");
        private static readonly FieldInfo WrapperUnit = AccessTools.Field(Wrapper, "unit");
        private static readonly FieldInfo WrapperButton = AccessTools.Field(Wrapper, "spawnedButton");

        private FactionCreatorManager _creator;

        // The ids of the units in the pool, in the order the player arranged them.
        private readonly List<DatabaseID> _added = new List<DatabaseID>();

        /// <summary>
        /// There is one editor per manager. It is created on first use, and only then are the sort
        /// controls built.
        /// </summary>
        private static FactionCreatorOrderEditor Of(FactionCreatorManager creator)
        {
            if (creator == null) return null;
            var editor = creator.GetComponent<FactionCreatorOrderEditor>();
            if (editor != null) return editor;

            editor = creator.gameObject.AddComponent<FactionCreatorOrderEditor>();
            editor._creator = creator;
            // The sort controls borrow their look from the creator itself: the
            // first of its buttons that shows a sprite.
            var spriteSource = creator.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(item => (item.targetGraphic as Image)?.sprite != null);
            editor.BuildSort(creator.GetComponentInChildren<TMP_Text>(true),
                (spriteSource?.targetGraphic as Image)?.sprite,
                creator.GetComponentInChildren<UISounds>(true),
                creator.FactionListParent.parent);
            return editor;
        }

        // Starts over on a fresh pool: the order the faction remembered comes
        // first, then every other unit in the pool, and every button gets its
        // handles.
        internal static void Begin(FactionCreatorManager creator, Faction faction)
        {
            var editor = Of(creator);
            if (editor == null) return;

            // Any drag or menu is dropped before the order is rebuilt, so neither acts on the pool
            // that was there before.
            editor.CancelDrag();
            editor.CloseMenu();
            editor._added.Clear();

            // With no faction, Reconcile gets null and keeps the pool's order. For example,
            // remembered [B, X, A] and pool [A, B, C] give [B, A, C].
            var current = editor.Units.Select(UnitOrderEditor.Id);
            editor._added.AddRange(FactionUnitOrder.Reconcile(
                faction != null ? ReadAdded(faction.Entity.GUID) : null, current));

            // Entries without a spawned button are skipped.
            foreach (var button in editor.Buttons)
                if (button != null) editor.Attach(button.gameObject);
        }

        internal static void UnitAdded(FactionCreatorManager creator, UnitBlueprint unit)
        {
            var editor = Of(creator);
            if (editor == null || unit == null) return;

            // The new unit goes last in the arranged order, and its button is taken to be the last
            // one in the pool.
            editor._added.Add(UnitOrderEditor.Id(unit));
            var button = editor.Buttons.LastOrDefault();
            if (button != null) editor.Attach(button.gameObject);
        }

        internal static void UnitRemoving(FactionCreatorManager creator, int index)
        {
            var editor = Of(creator);
            // An index outside the pool is ignored, and the manager's own removal still runs.
            if (editor == null || index < 0 || index >= editor.Entries.Count) return;

            // The drag is cancelled because the pool's indices shift after the removal.
            editor.CancelDrag();
            // List.Remove drops only the first matching id, so removing one of two identical units
            // leaves the other in place.
            editor._added.Remove(UnitOrderEditor.Id((UnitBlueprint)WrapperUnit.GetValue(editor.Entries[index])));
        }

        // Set while the manager builds its faction, so the order can be written
        // once the built faction is saved.
        private static Faction s_saving;
        private static DatabaseID[] s_savingAdded;

        internal static void Building(FactionCreatorManager creator, Faction faction)
        {
            // GetComponent rather than Of, so building a faction never creates an editor.
            var editor = creator != null ? creator.GetComponent<FactionCreatorOrderEditor>() : null;
            s_saving = editor != null ? faction : null;
            s_savingAdded = editor?.Added();
        }

        // Writes the remembered order once the built faction is saved, when it
        // differs from the faction's own or an order was written for it before.
        internal static void Saving(Faction faction)
        {
            // Both statics are cleared on the first matching save, so saving the same faction
            // again writes nothing until the next build.
            if (faction == null || faction != s_saving) return;

            var remembered = s_savingAdded;
            s_saving = null;
            s_savingAdded = null;

            // remembered is never null here, because s_saving is only set together with an
            // editor's Added().
            var resulting = faction.Units.Select(UnitOrderEditor.Id);
            // An existing order file is rewritten even when the order matches the faction's own,
            // so a stale order from an earlier save doesn't outlive it.
            if (!resulting.SequenceEqual(remembered) || File.Exists(path: UnitOrderEditor.OrderPath(faction.Entity.GUID)))
                UnitOrderEditor.WriteAdded(faction.Entity.GUID, remembered);
        }

        // The arranged ids first, then any unit of the pool they don't mention.
        protected override DatabaseID[] Added()
            => FactionUnitOrder.Reconcile(_added, Units.Select(UnitOrderEditor.Id)).ToArray();

        protected override void Commit(UnitBlueprint[] order)
        {
            // The manager's own list is rewritten in the new order.
            var list = Entries;
            // The manager's wrapper objects are moved, not rebuilt, so each unit stays paired with
            // its button.
            var pinned = FactionUnitOrder.Follow(list.Cast<object>().ToList(), order, entry => (UnitBlueprint)WrapperUnit.GetValue(entry));
            list.Clear();
            foreach (var entry in pinned) list.Add(entry);
            Arrange(order);
        }

        // --- The manager's own pool --------------------------------------------

        private System.Collections.IList Entries
            => AddedUnits.GetValue(_creator) as System.Collections.IList;

        /// <summary>
        /// False when the reflected list can't be read, for example when the field is missing or
        /// isn't an IList.
        /// </summary>
        protected override bool Editing => _creator != null && Entries != null;

        protected override Transform Grid => _creator.FactionListParent;

        protected override Transform DragLayer
        {
            get
            {
                // Falls back to the grid's parent when the grid isn't in a scroll view or the
                // scroll view has no parent.
                var scroll = Grid.GetComponentInParent<ScrollRect>();
                if (scroll == null || scroll.transform.parent == null) return Grid.parent;
                return scroll.transform.parent;
            }
        }

        // The units in the pool's order.
        protected override UnitBlueprint[] Units
            => Entries.Cast<object>().Select(entry => (UnitBlueprint)WrapperUnit.GetValue(entry)).ToArray();

        protected override IEnumerable<UnitButtonBase> Buttons
            => Entries.Cast<object>().Select(entry => WrapperButton.GetValue(entry) as UnitButtonBase);
    }

    /// <summary>
    /// The ordering of a faction's units, kept in one place because it is plain
    /// data.
    /// </summary>
    internal static class FactionUnitOrder
    {
        /// <summary>
        /// The current ids with every remembered one first, in the remembered
        /// order, followed by the rest in their current order. Remembered ids no
        /// longer present are dropped.
        /// </summary>
        internal static List<TKey> Reconcile<TKey>(
            IEnumerable<TKey> remembered, IEnumerable<TKey> current)
        {
            // Each remembered id takes one matching current id out of the pool. A repeated id is
            // placed again only as often as it occurs in current. For example, remembered [C, A,
            // Z] and current [A, B, C] give [C, A, B].
            var pool = current.ToList();  // the current ids not yet placed
            var order = new List<TKey>();
            foreach (var id in remembered ?? Enumerable.Empty<TKey>())
                if (pool.Remove(id)) order.Add(id);
            order.AddRange(pool);
            return order;
        }

        internal enum Sort { Gold, Alphabetical, Added }

        /// <summary>
        /// Units in the order a sort wants. `Added` returns them in the saved
        /// order; the other sorts are stable, so units that tie keep the saved
        /// order among themselves.
        /// </summary>
        internal static T[] Sorted<T, TKey>(IEnumerable<T> units, IEnumerable<TKey> added,
            System.Func<T, TKey> id, System.Func<T, uint> gold, System.Func<T, string> name, Sort sort)
        {
            var inAddedOrder = InAddedOrder(units, added, id);
            switch (sort)
            {
                // Enumerable.OrderBy is stable, so units of equal cost keep the saved order.
                case Sort.Gold: return inAddedOrder.OrderBy(gold).ToArray();
                // Names compare case-insensitively under the invariant culture, so the result
                // doesn't change with the player's locale.
                case Sort.Alphabetical: return inAddedOrder.OrderBy(name, System.StringComparer.InvariantCultureIgnoreCase).ToArray();
                default: return inAddedOrder;
            }
        }

        /// <summary>
        /// The units with every known one moved into the saved order, and any the
        /// saved order doesn't mention left where they were.
        /// </summary>
        internal static T[] InAddedOrder<T, TKey>(IEnumerable<T> units, IEnumerable<TKey> added, System.Func<T, TKey> id)
        {
            var rest = units.ToList();
            var newOrder = new List<T>(rest.Count);
            foreach (var key in added)
            {
                // Each key claims the first remaining unit with that id, so duplicate units are
                // placed one per repeated key.
                var index = rest.FindIndex(unit => EqualityComparer<TKey>.Default.Equals(id(unit), key));
                if (index < 0) continue;
                newOrder.Add(rest[index]);
                rest.RemoveAt(index);
            }
            newOrder.AddRange(rest);
            return newOrder.ToArray();
        }

        /// <summary>
        /// The items with every one whose unit appears in `order` re-placed in that
        /// order: the first item matching an entry fills its slot, which keeps tied
        /// units in the items' order.
        /// </summary>
        internal static List<TItem> Follow<TItem, T>(IEnumerable<TItem> items, IEnumerable<T> order, System.Func<TItem, T> unit)
        {
            // Like InAddedOrder, but over arbitrary items keyed by unit. Order entries with no
            // remaining match are skipped.
            var rest = items.ToList();
            var filled = new List<TItem>(rest.Count);
            foreach (var wanted in order)
            {
                var index = rest.FindIndex(item => EqualityComparer<T>.Default.Equals(unit(item), wanted));
                if (index < 0) continue;
                filled.Add(rest[index]);  // items the order doesn't mention stay behind
                rest.RemoveAt(index);
            }
            filled.AddRange(rest);
            return filled;
        }

        // The index of the smallest distance, or -1 when there is none.
        internal static int Nearest(IReadOnlyList<float> squaredDistances)
        {
            // A strict comparison keeps the earliest index on a tie. For example, [4, 1, 1] gives
            // 1, and an empty list gives -1.
            var nearest = -1;
            for (var i = 0; i < squaredDistances.Count; i++)
                if (nearest < 0 || squaredDistances[i] < squaredDistances[nearest]) nearest = i;
            return nearest;
        }
    }
}
