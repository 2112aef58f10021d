/*
 * Adds missing unit bases to the unit creator's base picker and makes that picker scroll. Before
 * the editor builds its base buttons, a prefix passes the wrapper array through Expand, which
 * appends a cached preview wrapper for each base reported missing and stores the result back on
 * the manager. A UnitBaseChoices component on the manager owns those previews and any fallback
 * voices, and destroys them along with itself. Before the grid spawns buttons, the old ones are
 * removed. Afterwards Scroll wraps the list in a clipped scroll view once, pads it for cards drawn
 * past their rect, and gives each card a handler that scrolls it into view when selected.
 */
namespace Tabs.PersistentHealth.Mod;

using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// The editor lists every base the mods registered, but the creator only looks
// units up by asset path. Missing mod bases are therefore pure previews and
// nobody can commit them. A selectable preview clone joins the list instead.
internal sealed class UnitBaseChoices : MonoBehaviour
{
    /// <summary>
    /// One wrapper per missing base asset, kept across Expand calls so a rebuilt picker reuses the
    /// same preview and its single icon request.
    /// </summary>
    private readonly Dictionary<GameObject, UnitEditorManager.UnitBaseWrapper> _entries = new();
    /// <summary>
    /// Holds only bundles that ResolveVoice flagged as fallbacks, so OnDestroy frees those and no
    /// other voices.
    /// </summary>
    private readonly List<VoiceBundle> _voices = new();
    private UnitEditorManager _manager;

    internal static UnitEditorManager.UnitBaseWrapper[] Expand(
        UnitEditorManager manager,
        UnitEditorManager.UnitBaseWrapper[] existing)
    {
        // Null or empty input comes back unchanged; otherwise the result keeps the original
        // wrappers first, then one per missing asset in the order Missing yields them.
        if (manager == null || existing == null || existing.Length == 0) return existing;
        // The component lives on the manager's object, so its cache and the previews it owns last
        // as long as the manager.
        var choices = manager.GetComponent<UnitBaseChoices>() ?? manager.gameObject.AddComponent<UnitBaseChoices>();
        choices._manager = manager;

        var database = DM.ContentDatabase.Instance();
        var missing = UnitBaseCatalog.Missing(
            existing.Select(w => w?.UnitBaseBlueprint?.UnitBase),
            LandfallUnitDatabase.GetDatabase().UnitBaseList.Concat(database.GetAllUnitBases()));
        if (missing.Length == 0) return existing;

        var randomUnits = database.GetAllUnitBlueprints().Where(u => u != null && !u.IsCustomUnit).ToArray();
        // Used as the preview body when no non-custom unit uses the missing base.
        var referenceLook = existing[0].UnitBaseBlueprint;
        var voices = database.GetAllVoiceBundles().ToArray();
        var expanded = existing.ToList();

        foreach (var asset in missing)
        {
            if (!choices._entries.TryGetValue(asset, out var wrapper))
            {
                // Unmounted units sort first because false orders before true, then names compare
                // ordinally: between unmounted Knight and archer, Knight wins since 'K' sorts
                // before 'a'.
                var unit = randomUnits
                    .Where(u => u.UnitBase == asset)
                    .OrderBy(u => u.Mount != null)
                    .ThenBy(u => u.name, System.StringComparer.Ordinal)
                    .FirstOrDefault() ?? referenceLook;
                var preview = UnitDefaultsData.CreateEditorBody(unit);
                preview.UnitBase = asset;
                // Dropping the mount shows the base alone in the preview.
                preview.Mount = null;
                preview.voiceBundle = UnitDefaultsControls.ResolveVoice(unit, voices, out var isFallback);
                if (isFallback) choices._voices.Add(preview.voiceBundle);
                // Rider data is copied only when the chosen unit really uses this base, not when
                // the reference look stood in.
                if (unit.UnitBase == asset) UnitRiderData.Set(preview, UnitRiderData.From(unit));

                wrapper = new UnitEditorManager.UnitBaseWrapper
                {
                    UnitBaseBlueprint = preview,
                    BaseDisplayName = UnitBaseNames.For(asset),
                    BaseIcon = existing[0].BaseIcon,
                    UnitBaseRestriction = CharacterItem.UnitBaseRestrictions.NONE,
                };
                choices._entries.Add(asset, wrapper);
                var captured = wrapper;
                unit.Entity.GetSpriteIconAsync(icon =>
                {
                    // The callback can arrive after the editor is gone, so it checks the component
                    // and manager first, then updates the cached wrapper, matching wrappers in the
                    // manager's list, and any already drawn button named after this display name.
                    if (choices == null || choices._manager == null || icon == null) return;
                    captured.BaseIcon = icon;
                    foreach (var sibling in choices._manager.UnitBases.Where(w =>
                        w?.UnitBaseBlueprint?.UnitBase == asset)) sibling.BaseIcon = icon;
                    foreach (var button in choices._manager.UIManager.GetComponentsInChildren<UnitEditorUnitBaseButton>(true))
                    {
                        if (button.name == captured.BaseDisplayName) button.icon.sprite = icon;
                    }
                });
            }
            expanded.Add(wrapper);
        }
        return expanded.ToArray();
    }

    private void OnDestroy()
    {
        foreach (var wrapper in _entries.Values)
        {
            if (wrapper.UnitBaseBlueprint != null) Object.Destroy(wrapper.UnitBaseBlueprint);
        }
        foreach (var bundle in _voices)
        {
            if (bundle != null) Object.Destroy(bundle);
        }
    }

    // A clipped, scrollable viewport with its own scrollbar wraps the card list.
    // The cards are laid out and measured afterwards so the final card's drawn
    // bounds stay inside the scrollable area.
    internal static void Scroll(UnitEditorUnitBaseGrid grid)
    {
        // listContainer is private and read by reflection; without a RectTransform list the grid
        // is left unscrolled.
        if (!(AccessTools.Field(typeof(UnitEditorUnitBaseGrid), "listContainer")
            .GetValue(grid) is RectTransform list)) return;

        // The viewport's name marks the list as already wrapped, so repeated calls only redo
        // measuring and handler setup.
        if (list.parent.name != "BetterTracingBasePickerViewport")
        {
            var viewport = FormationUI.Rect("BetterTracingBasePickerViewport", list.parent);
            viewport.anchorMin = list.anchorMin;
            viewport.anchorMax = list.anchorMax;
            viewport.pivot = list.pivot;
            viewport.sizeDelta = list.sizeDelta;
            viewport.anchoredPosition = list.anchoredPosition;
            var layout = viewport.gameObject.AddComponent<LayoutElement>();
            // The fixed 600-unit height caps the picker; taller content scrolls.
            layout.minHeight = layout.preferredHeight = 600f;
            layout.flexibleHeight = 0f;
            viewport.gameObject.AddComponent<RectMask2D>();
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = list;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.scrollSensitivity = 40f; scroll.movementType = ScrollRect.MovementType.Clamped;

            var bar = FormationUI.Rect("Scrollbar", viewport);
            bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = Vector2.one;
            // The bar hugs the right edge, eight units wide and inset eight units top and bottom.
            bar.pivot = new Vector2(1f, 0.5f); bar.offsetMin = new Vector2(-8f, 8f); bar.offsetMax = new Vector2(0f, -8f);
            bar.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.12f);
            var handle = FormationUI.Rect("Handle", bar);
            FormationUI.Stretch(handle);
            var handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.50f, 0.53f, 0.70f);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = handleImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar;

            list.SetParent(viewport, false);
            // Pinned to the top and sized to its preferred height, the list grows downward, and
            // scroll offset zero shows its first row.
            list.anchorMin = new Vector2(0f, 1f); list.anchorMax = Vector2.one;
            list.pivot = new Vector2(0.5f, 1f); list.anchoredPosition = Vector2.zero; list.sizeDelta = Vector2.zero;
            var fitter = list.GetComponent<ContentSizeFitter>() ?? list.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        var entries = list.GetComponentsInChildren<UnitEditorUnitBaseButton>(true)
            .Where(button => button.gameObject != grid.unitBaseButton && button.gameObject.activeSelf).ToArray();
        if (list.GetComponent<GridLayoutGroup>() is { } grouped)
        {
            var overflow = 0f;
            foreach (var item in entries.Select(button => (RectTransform)button.transform)
                .Concat(new[] { grid.unitBaseButton?.transform as RectTransform })
                .Where(item => item != null))
            {
                var bounds = CardBounds(item, item);
                // Overflow is how far drawn content reaches below a card's rect: a rect bottom at
                // -50 with a child drawn to -62 gives 12, so the padding becomes at least 12 plus
                // 8, that is 20.
                overflow = Mathf.Max(overflow, item.rect.yMin - bounds.min.y);
            }
            // Max only grows the padding, so later calls never shrink it.
            grouped.padding.bottom = System.Math.Max(grouped.padding.bottom, Mathf.CeilToInt(overflow) + 8);
            LayoutRebuilder.MarkLayoutForRebuild(list);
        }

        foreach (var entry in entries)
            if (entry.GetComponent<UnitBaseScrollSelection>() == null)
                entry.gameObject.AddComponent<UnitBaseScrollSelection>();
    }

    // A card may extend outside its layout element, so the clipped scroll
    // region uses the full drawn bounds rather than layout bounds.
    private static readonly Vector3[] CardCorners = new Vector3[4];

    /// <summary>
    /// Returns the box around the corners of the card and all its RectTransform children, inactive
    /// ones included, in relativeTo's local space; starting from the first corner keeps the origin
    /// out of it, and with no RectTransforms the default box at zero comes back.
    /// </summary>
    internal static Bounds CardBounds(Transform relativeTo, Transform card)
    {
        Matrix4x4 worldToLocal = relativeTo.worldToLocalMatrix;
        var bounds = new Bounds();
        var first = true;
        foreach (var rect in card.GetComponentsInChildren<RectTransform>(true))
        {
            rect.GetWorldCorners(CardCorners);
            foreach (var corner in CardCorners)
            {
                var local = worldToLocal.MultiplyPoint3x4(corner);
                if (first) { bounds = new Bounds(local, Vector3.zero); first = false; }
                else bounds.Encapsulate(local);
            }
        }
        return bounds;
    }
}

// Scrolls only when the selected card's drawn bounds are not fully visible.
internal sealed class UnitBaseScrollSelection : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler
{
    public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
    {
        var scroll = GetComponentInParent<ScrollRect>();
        if (scroll?.content == null) return;
        // Forcing the canvas update makes layout sizes current before measuring.
        Canvas.ForceUpdateCanvases();
        var content = scroll.content;
        var cardBounds = UnitBaseChoices.CardBounds(content, transform);
        // With content pinned at its top, anchoredPosition.y is how far it has scrolled, and top
        // and bottom are the card's distances below the content's top edge.
        var top = content.rect.yMax - cardBounds.max.y;
        var bottom = content.rect.yMax - cardBounds.min.y;
        var viewportHeight = scroll.viewport.rect.height;
        var y = content.anchoredPosition.y;
        // A card above the window aligns its top, one below aligns its bottom, otherwise nothing
        // moves: with y 100 and a 600-unit viewport, a card spanning 650 to 770 gives 170.
        var desired = top < y ? top : bottom > y + viewportHeight ? bottom - viewportHeight : y;
        content.anchoredPosition = new Vector2(content.anchoredPosition.x,
            Mathf.Clamp(desired, 0f, Mathf.Max(0f, content.rect.height - viewportHeight)));
    }
}

[HarmonyPatch(typeof(UnitEditorUIManager), "InitlizeUnitBaseButtons")]
internal static class CreatorAllBasesPatch
{
    /// <summary>
    /// Swaps in the expanded array before the editor builds buttons and stores it on the manager,
    /// whose list the icon callbacks search; if Expand throws, the argument keeps its original
    /// value.
    /// </summary>
    private static void Prefix(UnitEditorUIManager __instance, ref UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
    {
        try
        {
            unitBaseWrappers = UnitBaseChoices.Expand(__instance.unitEditorManager, unitBaseWrappers);
            __instance.unitEditorManager.UnitBases = unitBaseWrappers;
        }
        catch (System.Exception e) { BetterTracingPlugin.LogPluginWarning("Could not expand the unit base picker: " + e.Message); }
    }
}

[HarmonyPatch(typeof(UnitEditorUnitBaseGrid), "SpawnUnitBaseButtons")]
internal static class CreatorBaseGridPatch
{
    private static void Prefix(UnitEditorUnitBaseGrid __instance)
    {
        if (!(AccessTools.Field(typeof(UnitEditorUnitBaseGrid), "listContainer").GetValue(__instance) is Transform list)) return;
        foreach (var old in list.GetComponentsInChildren<UnitEditorUnitBaseButton>(true))
        {
            if (old.gameObject == __instance.unitBaseButton) continue;
            // Destroy only acts at the end of the frame, so deactivating first keeps these buttons
            // out of the activeSelf filter in Scroll, which runs right after spawning.
            old.gameObject.SetActive(false);
            Object.Destroy(old.gameObject);
        }
    }

    /// <summary>
    /// Runs once the new buttons exist so they can be measured and given selection handlers.
    /// </summary>
    private static void Postfix(UnitEditorUnitBaseGrid __instance) => UnitBaseChoices.Scroll(__instance);
}
