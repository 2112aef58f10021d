using UnityEngine;
using UnityEngine.EventSystems;

namespace Tabs.PersistentHealth.Mod
{
    // Forwards left-button drags on a rider slot's row or pin to its editor.
    internal sealed class RiderSlotDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal UnitRiderEditor Editor;
        internal int Slot;
        private static bool Left(PointerEventData data) => data.button == PointerEventData.InputButton.Left;

        public void OnBeginDrag(PointerEventData data) { if (Left(data)) { Editor.BeginSlotDrag(this, data); } }
        public void OnDrag(PointerEventData data) { if (Left(data)) { Editor.DragSlot(this, data); } }
        public void OnEndDrag(PointerEventData data) { if (Left(data)) { Editor.EndSlotDrag(this, data); } }
        /// <summary>
        /// Editor is only assigned after AddComponent, so it can still be null here.
        /// </summary>
        private void OnDestroy() { if (Editor != null) { Editor.CancelSlotDrag(this); } }
    }

    // Marks a slot's list zone or board pin as a drop target; found with GetComponentInParent.
    internal sealed class RiderSlotTarget : MonoBehaviour
    {
        internal UnitRiderEditor Editor;
        internal int Slot;
    }
}
