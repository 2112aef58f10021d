/*
 * Draws the board's background grid into one mesh: Scale sets the spacing, which is folded into a
 * readable range, and lines are laid out from the local origin outward in both directions. The
 * line through the origin on each axis is brighter than the rest. The static Line helper turns a
 * segment into a thin quad, and other graphics reuse it for their outlines.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;
/// <summary>One procedural mesh draws the board's grid lines instead of
/// separate UI objects.</summary>
internal sealed class FormationGrid : MaskableGraphic {
    /// <summary>
    /// World spacing requested by the editor; only its doubled or halved value within range is
    /// drawn.
    /// </summary>
    internal float Scale = 40f;
    /// <summary>
    /// For example, Scale 10 doubles twice to 40, and Scale 200 halves once to 100 and again to 50.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        var rect = rectTransform.rect;
        // Keep the drawn line spacing within 24...90 units by doubling or
        // halving the scale.
        float step = Scale;
        while (step < 24f) step *= 2f;
        while (step > 90f) step *= .5f;
        var faint = new Color(.68f, .72f, .91f, .075f);
        var anchor = new Color(.68f, .72f, .91f, .23f);
        // Negative lines mirror the positive ones, so they reach left only as far as xMax reaches
        // right.
        for (float x = 0; x < rect.xMax; x += step) {
            Line(vh, new Vector2(x, rect.yMin), new Vector2(x, rect.yMax), .7f, x == 0 ? anchor : faint);
            if (x > 0) Line(vh, new Vector2(-x, rect.yMin), new Vector2(-x, rect.yMax), .7f, faint);
        }
        for (float y = 0; y < rect.yMax; y += step) {
            Line(vh, new Vector2(rect.xMin, y), new Vector2(rect.xMax, y), .7f, y == 0 ? anchor : faint);
            if (y > 0) Line(vh, new Vector2(rect.xMin, -y), new Vector2(rect.xMax, -y), .7f, faint);
        }
    }
    /// <summary>
    /// Offsets both ends by half the width along the segment's perpendicular, then splits the quad
    /// into two triangles. For (0,0)→(0,10) at width .7 the offset is (-.35,0). Indices start at
    /// currentVertCount, so quads already in the helper are left alone.
    /// </summary>
    internal static void Line(VertexHelper vh, Vector2 start, Vector2 end, float width, Color color) {
        var direction = end - start;
        var normal = new Vector2(-direction.y, direction.x).normalized * width * .5f;
        int index = vh.currentVertCount;
        vh.AddVert(start - normal, color, Vector2.zero); vh.AddVert(start + normal, color, Vector2.zero);
        vh.AddVert(end + normal, color, Vector2.zero); vh.AddVert(end - normal, color, Vector2.zero);
        vh.AddTriangle(index, index + 1, index + 2); vh.AddTriangle(index, index + 2, index + 3);
    }
}
