/*
 * Keeps the row selected by keyboard navigation inside the scroll viewport. It watches the event
 * system's selection each frame. When the selection moves to a row under the content, it shifts
 * the content just enough to show that row.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;
/// <summary>Scrolls the row selected by keyboard navigation into the visible
/// viewport.</summary>
internal sealed class FormationScrollFocus : MonoBehaviour {
    internal ScrollRect Scroll;
    private GameObject _previous;

    /// <summary>
    /// Works only when the selection changes, so the user can still scroll away from a selected
    /// row.
    /// </summary>
    private void LateUpdate() {
        var current = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        if (current == _previous) return;
        _previous = current;
        if (Scroll == null || current == null || !current.transform.IsChildOf(Scroll.content)) return;
        if (!(current.transform is RectTransform row)) return;
        var rowBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(Scroll.viewport, row);
        var viewport = Scroll.viewport.rect;
        // Row top above the viewport gives a negative delta, which lowers the content. For
        // viewport yMax 0 and row top 30, delta is -30.
        float delta = rowBounds.max.y > viewport.yMax ? viewport.yMax - rowBounds.max.y
            : rowBounds.min.y < viewport.yMin ? viewport.yMin - rowBounds.min.y : 0f;
        if (Mathf.Abs(delta) > .1f) {
            var position = Scroll.content.anchoredPosition.y + delta;
            Scroll.content.anchoredPosition = new Vector2(Scroll.content.anchoredPosition.x,
                Mathf.Clamp(position, 0f, Mathf.Max(0f, Scroll.content.rect.height - viewport.height)));
        }
    }
}
