/*
 * Draws the placement block in one mesh. A translucent fill covers the whole rect, an outline runs
 * along its edges, and a small cross sits at the local origin. Selected makes the fill and outline
 * stronger and the outline thicker.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;
/// <summary>The placement block, drawn in one mesh as a tinted field with an
/// outline and a small centre cross.</summary>
internal sealed class FormationPlacementBlock : MaskableGraphic {
    /// <summary>
    /// Read only when the mesh is rebuilt, so a change shows after the next repopulate.
    /// </summary>
    internal bool Selected;
    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        var rect = rectTransform.rect;
        // The graphic's own colour tints the shared placement blue.
        var blue = FormationUI.Placement * color;
        var field = new Color(blue.r, blue.g, blue.b, Selected ? .14f : .05f);
        // The fill is added first, right after Clear, because its triangles use the fixed indices
        // 0 to 3.
        vh.AddVert(new Vector2(rect.xMin, rect.yMin), field, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMin, rect.yMax), field, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMax), field, Vector2.zero);
        vh.AddVert(new Vector2(rect.xMax, rect.yMin), field, Vector2.zero);
        vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        var line = new Color(blue.r, blue.g, blue.b, Selected ? 1f : .55f);
        float width = Selected ? 2f : 1f;
        var a = new Vector2(rect.xMin, rect.yMin); var b = new Vector2(rect.xMin, rect.yMax);
        var c = new Vector2(rect.xMax, rect.yMax); var d = new Vector2(rect.xMax, rect.yMin);
        FormationGrid.Line(vh, a, b, width, line); FormationGrid.Line(vh, b, c, width, line);
        FormationGrid.Line(vh, c, d, width, line); FormationGrid.Line(vh, d, a, width, line);
        // Arm length is the smallest of 7 units and a fifth of either side. A 20×100 rect gives
        // min(7, 4, 20) = 4.
        float reach = Mathf.Min(new[] { 7f, rect.width * .2f, rect.height * .2f });
        FormationGrid.Line(vh, new Vector2(-reach, 0), new Vector2(reach, 0), 1.5f, line);
        FormationGrid.Line(vh, new Vector2(0, -reach), new Vector2(0, reach), 1.5f, line);
    }
}
