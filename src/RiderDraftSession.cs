/*
 * Rider-slot edits for one RiderBase go to Draft, while Opening keeps a separate clone of the
 * settings as they were. Each edit is checked first: the slot must be in bounds, the unit must be
 * able to ride that slot, and the unit must not form a cycle with the parent. A null unit passes
 * these checks, and Assign then stores the default GUID for that slot.
 */
using Landfall.TABS;
using UnityEngine;
using Unit = Landfall.TABS.Unit;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>An editable copy with the state that was open at decision time.</summary>
    internal sealed class RiderDraftSession
    {
        internal readonly RiderBase Body;
        internal readonly UnitRiderSettings Opening;
        internal readonly UnitRiderSettings Draft;
        private readonly DatabaseID _parent;

        internal RiderDraftSession(RiderBase body, UnitRiderSettings data, DatabaseID parent)
        {
            Body = body;
            Opening = data.Clone();
            Draft = data.Clone();
            _parent = parent;
        }

        internal bool Assign(int slot, UnitBlueprint unit)
        {
            if (slot < 0 || slot >= Body.Slots.Length || !Allowed(unit, slot))
                return false;
            Draft.Put(slot, unit?.Entity?.GUID ?? default);
            return true;
        }

        private bool Allowed(UnitBlueprint unit, int slot)
        {
            return unit == null || (UnitRiderCatalog.CanRide(unit, Body.Slots[slot]) &&
                !UnitFormationData.WouldCreateCycle(unit, _parent));
        }

        internal bool CommitEdit(int slot, UnitRiderSettings opening, UnitBlueprint edited)
        {
            // Rejects the edit if the slot holds the default GUID or if Draft.Same does not match
            // the settings the edit started from. This keeps an edit built on an older state from
            // overwriting later draft changes.
            if (slot < 0 || slot >= Body.Slots.Length || Draft.At(slot) == default ||
                edited == null || !Draft.Same(opening) || !Allowed(edited, slot))
                return false;
            Draft.PutCopy(slot, edited);
            return true;
        }

        internal bool CanSwap(int first, int second)
        {
            if (first == second || first < 0 || second < 0 || first >= Body.Slots.Length ||
                second >= Body.Slots.Length)
                return false;
            // Both directions are checked: each slot's resolved unit must be allowed in the other
            // slot. Where Resolve gives null, that side passes.
            return Allowed(Draft.Resolve(first), second) && Allowed(Draft.Resolve(second), first);
        }

        internal bool Swap(int first, int second)
        {
            if (!CanSwap(first, second))
                return false;
            Draft.Swap(first, second);
            return true;
        }
    }
}
