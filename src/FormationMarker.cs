using UnityEngine;
using UnityEngine.EventSystems;

namespace Tabs.PersistentHealth.Mod;
/// <summary>Drag source for a formation handle. Dragging with the left button
/// selects and moves the member.</summary>
internal sealed class FormationMarker : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler {
    internal UnitFormationEditor Editor;
    internal int Index;
    public void OnBeginDrag(PointerEventData e) {
        if (e.button == PointerEventData.InputButton.Left) Editor.SelectMember(Index);
    }
    public void OnDrag(PointerEventData e) {
        if (e.button == PointerEventData.InputButton.Left) Editor.DragMember(Index, e);
    }
    /// <summary>
    /// EndDrag is called for any button, so a drag that ends is always closed.
    /// </summary>
    public void OnEndDrag(PointerEventData e) => Editor.EndDrag();
}

/// <summary>Board-wide wheel zoom, and left-button dragging of the placement
/// block while it is being moved.</summary>
internal sealed class FormationBoardInput : MonoBehaviour,
    IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    internal UnitFormationEditor Editor;
    /// <summary>
    /// A wheel scroll up passes 0.8 and a scroll down passes 1.25. Since these are reciprocals, one
    /// step each way returns to the start.
    /// </summary>
    public void OnScroll(PointerEventData e) => Editor.Zoom(e.scrollDelta.y > 0 ? .8f : 1.25f);
    public void OnBeginDrag(PointerEventData e) {
        // Index -1 marks the placement block rather than a member.
        if (Editor.IsMovingPlacement && e.button == PointerEventData.InputButton.Left) Editor.DragMember(-1, e);
    }
    public void OnDrag(PointerEventData e) {
        if (Editor.IsMovingPlacement && e.button == PointerEventData.InputButton.Left) Editor.DragMember(-1, e);
    }
    public void OnEndDrag(PointerEventData e) => Editor.EndDrag();
}
