/*
 * Extends the unit creator's base picker in two stages. Before the stock button setup runs, a
 * Harmony prefix replaces the wrapper array with one from Expand, which appends a wrapper for each
 * missing base and stores it on a UnitBaseChoices component on the manager. That component owns
 * the created blueprints and voice bundles and destroys them with itself. When the grid spawns its
 * buttons, a prefix first destroys the old ones. A postfix then removes the buttons of bases that
 * are not offered, wraps the list in a fixed-height scrolling viewport, attaches selection
 * scrolling to each card and places the back button beside the viewport.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.AI;
using DM;
using I2.Loc;

namespace Tabs.PersistentHealth.Mod
{
    // Adds the offered unit bases that the editor's base picker leaves out.
    internal sealed class UnitBaseChoices : MonoBehaviour
    {
        /// <summary>
        /// One wrapper per base asset, built once and reused by later Expand calls on the same
        /// manager, so repeated picker setups do not create new blueprints.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<GameObject, UnitEditorManager.UnitBaseWrapper> _entries
            = new System.Collections.Generic.Dictionary<GameObject, UnitEditorManager.UnitBaseWrapper>();
        /// <summary>
        /// Voice bundles that ResolveVoice flagged as extra, kept so that OnDestroy can destroy
        /// them.
        /// </summary>
        private readonly System.Collections.Generic.List<VoiceBundle> _voices
            = new System.Collections.Generic.List<VoiceBundle>();
        /// <summary>
        /// Set on every Expand call; the icon callback checks it before touching the manager's list
        /// or UI.
        /// </summary>
        private UnitEditorManager _manager;

        // Appends a choice for every missing base, built from a stock unit that uses it.
        internal static UnitEditorManager.UnitBaseWrapper[] Expand(
            UnitEditorManager manager,
            UnitEditorManager.UnitBaseWrapper[] existing)
        {
            // An empty array is returned unchanged because existing[0] is needed later as the
            // fallback donor and as the placeholder icon.
            if (manager == null || existing == null || existing.Length == 0)
                return existing;

            // Reusing the component that is already on the manager keeps the _entries cache across
            // calls.
            UnitBaseChoices choices = manager.GetComponent<UnitBaseChoices>()
                ?? manager.gameObject.AddComponent<UnitBaseChoices>();
            choices._manager = manager;

            var database = ContentDatabase.Instance();

            // These reserved blueprints are added to the candidate bases and also passed to
            // Offered, which filters the combined list.
            var reserved = database.GetAllUnitBlueprints()
                .UsedByModUnits()
                .ToArray();
            var offered = LandfallUnitDatabase.GetDatabase().UnitBaseList
                .Concat(database.GetAllUnitBases())
                .Concat(reserved)
                .Offered(reserved);
            // Null wrappers or blueprints give null bases here, so Missing receives them instead
            // of the code throwing.
            var missing = existing.Select(w => w?.UnitBaseBlueprint?.UnitBase).Missing(offered);

            if (missing.Length == 0)
                return existing;

            // Only non-null, non-custom blueprints can serve as donors for a missing base.
            UnitBlueprint[] bodies = database.GetAllUnitBlueprints()
                .Where(u => u != null && !u.IsCustomUnit)
                .ToArray();
            UnitBlueprint fallback = existing[0].UnitBaseBlueprint;
            VoiceBundle[] voices = database.GetAllVoiceBundles().ToArray();
            // The result is a copy of the input, so the existing order is kept and the new bases
            // come after it.
            var result = existing.ToList();

            foreach (GameObject asset in missing) {
            UnitEditorManager.UnitBaseWrapper captured = null;
            // The icon can arrive after the picker was rebuilt or destroyed, so this callback
            // checks that the component and manager still exist. It then updates the stored
            // wrapper, every wrapper in the manager's current list with the same base, and every
            // button whose GameObject name equals the display name.
            Action<Sprite> setBaseIcon = icon => {
                if (choices == null ||
                    choices._manager == null ||
                    icon == null)
                    return;

                captured.BaseIcon = icon;

                foreach (UnitEditorManager.UnitBaseWrapper wrapper in
                    choices._manager.UnitBases.Where(w => w?.UnitBaseBlueprint?.UnitBase == asset))
                    wrapper.BaseIcon = icon;

                foreach (UnitEditorUnitBaseButton button in choices._manager.UIManager
                    .GetComponentsInChildren<UnitEditorUnitBaseButton>(true)
                    .Where(button => button.name == captured.BaseDisplayName))
                    button.icon.sprite = icon;
            };
            UnitBlueprint body = null;
            try {
                // On a cache hit nothing is built and the stored wrapper is appended again.
                if (!choices._entries.TryGetValue(asset, out UnitEditorManager.UnitBaseWrapper wrapper)) {
                    // Donors that use this base are sorted with unmounted ones first, because
                    // false sorts before true, and then by ordinal name. This keeps the choice
                    // stable: with an unmounted "B" and a mounted "A", "B" wins. If no donor uses
                    // the base, the first existing blueprint is used instead.
                    UnitBlueprint donor = bodies.Where(u => u.UnitBase == asset)
                        .OrderBy(u => u.Mount != null)
                        .ThenBy(u => u.name, System.StringComparer.Ordinal)
                        .FirstOrDefault() ?? fallback;
                    body = UnitDefaultsData.CreateEditorBody(donor);
                    body.UnitBase = asset;
                    body.Mount = null;
                    // When extraVoice is set, the bundle belongs to this component and is
                    // destroyed in OnDestroy.
                    body.voiceBundle = UnitDefaultsControls.ResolveVoice(donor, voices, out bool extraVoice);
                    if (extraVoice)
                        choices._voices.Add(body.voiceBundle);
                    // Rider data is copied only from a donor that really uses this base, never
                    // from the fallback.
                    if (donor.UnitBase == asset)
                        UnitRiderData.Set(body, UnitRiderData.From(donor));

                    // The first existing icon stands in until the asynchronous icon request
                    // finishes.
                    wrapper = new UnitEditorManager.UnitBaseWrapper {
                        UnitBaseBlueprint = body,
                        BaseDisplayName = UnitBaseNames.For(asset),
                        BaseIcon = existing[0].BaseIcon,
                        UnitBaseRestriction = CharacterItem.UnitBaseRestrictions.Any
                    };
                    // Storing the wrapper before the icon request means a later exception does not
                    // destroy this body, because ContainsKey is then true.
                    choices._entries.Add(asset, wrapper);
                    // captured must be set before the request, because the callback reads it
                    // whenever it runs.
                    captured = wrapper;

                    try {
                        // An icon failure is only logged; the wrapper keeps its placeholder icon
                        // and is still added.
                        donor.Entity.GetSpriteIconAsync(setBaseIcon);
                    } catch (Exception error) {
                        BetterTracingPlugin.LogPluginWarning(
                            "Could not load the " + wrapper.BaseDisplayName + " base icon: " + error.Message);
                    }
                }

                result.Add(wrapper);
            } catch (Exception error) {
                // A body that was not stored would never be destroyed, so destroy it here.
                if (body != null && !choices._entries.ContainsKey(asset))
                    UnityEngine.Object.Destroy(body);

                // A base that fails is skipped with a warning, and the loop goes on with the
                // others.
                BetterTracingPlugin.LogPluginWarning(
                    "Could not add unit base " + asset.name + ": " + error.Message);
            }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Runs when this component or the manager's GameObject is destroyed, and releases
        /// everything Expand created.
        /// </summary>
        private void OnDestroy()
        {
            foreach (UnitEditorManager.UnitBaseWrapper wrapper in this._entries.Values)
                if (wrapper.UnitBaseBlueprint != null)
                    UnityEngine.Object.Destroy(wrapper.UnitBaseBlueprint);

            foreach (VoiceBundle voice in this._voices)
                if (voice != null)
                    UnityEngine.Object.Destroy(voice);
        }

        // Removes the buttons of bases that are not offered.
        internal static void HideModBases(UnitEditorUnitBaseGrid grid, UnitEditorManager.UnitBaseWrapper[] wrappers)
        {
            // listContainer and unitBaseIndex are private fields, so they are read by reflection;
            // if either is missing the grid is left as it is.
            Transform container = HarmonyLib.AccessTools.Field(typeof(UnitEditorUnitBaseGrid), "listContainer").GetValue(grid) as Transform;
            System.Reflection.FieldInfo indexField = HarmonyLib.AccessTools.Field(typeof(UnitEditorUnitBaseButton), "unitBaseIndex");
            if (container == null || wrappers == null || indexField == null)
                return;

            System.Collections.Generic.HashSet<GameObject> offered = new System.Collections.Generic.HashSet<GameObject>(
                wrappers.Select(wrapper => wrapper?.UnitBaseBlueprint?.UnitBase)
                    .Offered(ContentDatabase.Instance().GetAllUnitBlueprints().UsedByModUnits()));
            foreach (UnitEditorUnitBaseButton button in container.GetComponentsInChildren<UnitEditorUnitBaseButton>(true)) {
                // The template button is never removed, since later spawns clone it.
                if (button.gameObject == grid.unitBaseButton)
                    continue;

                // The button's index points into wrappers; buttons with out-of-range indices are
                // left alone.
                int index = (int)indexField.GetValue(button);
                if (index >= 0 && index < wrappers.Length && !offered.Contains(wrappers[index]?.UnitBaseBlueprint?.UnitBase)) {
                    // Destroy only takes effect at the end of the frame, so the button is
                    // deactivated first. This hides it at once and keeps it out of Scroll's
                    // activeSelf filter, which runs right after.
                    button.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(button.gameObject);
                }
            }
        }

        // Puts the grid into a scrolling viewport of fixed height.
        internal static void Scroll(UnitEditorUnitBaseGrid grid)
        {
            RectTransform container = HarmonyLib.AccessTools.Field(typeof(UnitEditorUnitBaseGrid), "listContainer")
                .GetValue(grid) as RectTransform;
            if (container == null) return;

            // The viewport is built only once and is recognised by its parent's name; later calls
            // skip this step and rerun only the padding, selection and back-button steps.
            if (container.parent.name != "BetterTracingBasePickerViewport") {
                const float capHeight = 600f;

                // The viewport copies the container's anchors, size and position, so it takes the
                // list's old place.
                RectTransform viewport = FormationUI.Rect("BetterTracingBasePickerViewport", container.parent);
                viewport.anchorMin = container.anchorMin;
                viewport.anchorMax = container.anchorMax;
                viewport.pivot = container.pivot;
                viewport.sizeDelta = container.sizeDelta;
                viewport.anchoredPosition = container.anchoredPosition;
                // The LayoutElement holds the viewport at 600 units in the parent layout, whatever
                // the number of rows.
                LayoutElement element = viewport.gameObject.AddComponent<LayoutElement>();
                element.minHeight = element.preferredHeight = capHeight;
                element.flexibleHeight = 0f;
                // RectMask2D clips cards that are scrolled outside the viewport.
                viewport.gameObject.AddComponent<RectMask2D>();

                ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
                scroll.viewport = viewport;
                scroll.content = container;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.scrollSensitivity = 40f;
                scroll.movementType = ScrollRect.MovementType.Clamped;

                // The track is an 8-unit strip on the viewport's right edge, inset 8 units at the
                // top and bottom.
                RectTransform track = FormationUI.Rect("Scrollbar", viewport);
                track.anchorMin = new Vector2(1f, 0f);
                track.anchorMax = Vector2.one;
                track.pivot = new Vector2(1f, .5f);
                track.offsetMin = new Vector2(-8f, 8f);
                track.offsetMax = new Vector2(0f, -8f);
                track.gameObject.AddComponent<Image>().color = new Color(.08f, .08f, .12f);
                RectTransform handle = FormationUI.Rect("Handle", track);
                FormationUI.Stretch(handle, default, default);
                Image handleImage = handle.gameObject.AddComponent<Image>();
                handleImage.color = new Color(.5f, .53f, .7f);
                Scrollbar vertical = track.gameObject.AddComponent<Scrollbar>();
                vertical.handleRect = handle;
                vertical.targetGraphic = handleImage;
                vertical.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = vertical;

                // The container is anchored to the viewport's top and stretched across its width.
                // The fitter sets its height to the preferred height of the rows, which gives the
                // ScrollRect a range to scroll.
                container.SetParent(viewport, false);
                container.anchorMin = new Vector2(0f, 1f);
                container.anchorMax = Vector2.one;
                container.pivot = new Vector2(.5f, 1f);
                container.anchoredPosition = Vector2.zero;
                container.sizeDelta = Vector2.zero;
                ContentSizeFitter fitter = container.GetComponent<ContentSizeFitter>() ?? container.gameObject.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            // Only active, non-template buttons count, so those HideModBases deactivated are
            // ignored.
            UnitEditorUnitBaseButton[] buttons = container.GetComponentsInChildren<UnitEditorUnitBaseButton>(true)
                .Where(button => button.gameObject != grid.unitBaseButton && button.gameObject.activeSelf)
                .ToArray();

            GridLayoutGroup layout = container.GetComponent<GridLayoutGroup>();
            if (layout != null) {
                // Cards may overhang their rows, so the bottom padding grows to the deepest overhang.
                float overhang = 0f;
                foreach (RectTransform card in buttons
                             .Select(button => (RectTransform)button.transform)
                             .Concat(new RectTransform[] { grid.unitBaseButton?.transform as RectTransform })
                             .Where(item => item != null))
                {
                    Bounds bounds = CardBounds(card, card);
                    overhang = Mathf.Max(overhang, card.rect.yMin - bounds.min.y);
                }
                layout.padding.bottom = Math.Max(layout.padding.bottom,
                    Mathf.CeilToInt(overhang) + 8);
                LayoutRebuilder.MarkLayoutForRebuild(container);
            }
            foreach (UnitEditorUnitBaseButton button in buttons) {
                // The check keeps one selection handler per card across repeated calls.
                if (button.GetComponent<UnitBaseScrollSelection>() == null)
                    button.gameObject.AddComponent<UnitBaseScrollSelection>();
            }

            // container.parent is now the viewport, whether it was just built or already there.
            UnitBasePickerBack.Ensure(grid, container.parent as RectTransform);
        }

        /// <summary>
        /// A shared buffer, so GetWorldCorners does not allocate for every rect.
        /// </summary>
        private static readonly Vector3[] CardCorners = new Vector3[4];

        /// <summary>
        /// Returns the axis-aligned box, in relativeTo's local space, around the corners of every
        /// RectTransform under card. This includes card itself and inactive children. It returns
        /// empty default bounds if there is none.
        /// </summary>
        internal static Bounds CardBounds(Transform relativeTo, Transform card)
        {
            Matrix4x4 worldToRelative = relativeTo.worldToLocalMatrix;
            Bounds bounds = default;
            bool first = true;
            foreach (RectTransform rect in card.GetComponentsInChildren<RectTransform>(true)) {
                rect.GetWorldCorners(CardCorners);
                for (int corner = 0; corner < CardCorners.Length; corner++) {
                    Vector3 point = worldToRelative.MultiplyPoint3x4(CardCorners[corner]);
                    if (first) {
                        bounds = new Bounds(point, Vector3.zero);
                        first = false;
                    } else {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return bounds;
        }
    }

    // Places the picker's back button to the left of the list's top row.
    internal sealed class UnitBasePickerBack : MonoBehaviour
    {
        /// <summary>
        /// The back button, the scrolling viewport and the grid's own rect that the button is
        /// positioned in.
        /// </summary>
        private RectTransform _button, _viewport, _page;
        /// <summary>
        /// The template card's height, or 130 if there is no template; it centres the button on the
        /// first row.
        /// </summary>
        private float _rowHeight;

        internal static void Ensure(UnitEditorUnitBaseGrid grid, RectTransform viewport)
        {
            if (grid == null || viewport == null)
                return;

            // Only a direct child of the grid whose name starts with "Back", ignoring case, is
            // moved; if there is none, nothing changes.
            Button back = grid.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(button => button.transform.parent == grid.transform &&
                    button.name.StartsWith("Back", StringComparison.OrdinalIgnoreCase));
            if (back == null)
                return;

            UnitBasePickerBack script = grid.GetComponent<UnitBasePickerBack>()
                ?? grid.gameObject.AddComponent<UnitBasePickerBack>();
            // This is true on the first takeover or when a different button is found, so repeated
            // calls do not multiply fontSizeMax by 1.4 again.
            bool takingOver = script._button != back.transform;
            script._button = (RectTransform)back.transform;
            script._viewport = viewport;
            script._page = (RectTransform)grid.transform;
            script._rowHeight = (grid.unitBaseButton?.transform as RectTransform)?.rect.height ?? 130f;

            // Draw the button above the rest of the root canvas.
            Canvas rootCanvas = grid.GetComponentInParent<Canvas>().rootCanvas;
            // A nested canvas with override sorting at the root order plus one draws the button
            // above its siblings. It also needs its own GraphicRaycaster to keep receiving clicks.
            Canvas canvas = back.GetComponent<Canvas>() ?? back.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingLayerID = rootCanvas.sortingLayerID;
            canvas.worldCamera = rootCanvas.worldCamera;
            canvas.sortingOrder = rootCanvas.sortingOrder + 1;
            if (back.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null)
                back.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            foreach (TMPro.TMP_Text label in back.GetComponentsInChildren<TMPro.TMP_Text>(true)) {
                label.enableAutoSizing = true;
                // The text autosizes between 16.8 and its maximum without wrapping.
                label.fontSizeMin = 16.8f;
                // Grow the text only when the button is newly taken over.
                if (takingOver) label.fontSizeMax = label.fontSize * 1.4f;
                label.enableWordWrapping = false;
            }
            script.Position();
        }

        private void LateUpdate()
        {
            // The viewport's layout may change after Ensure, so place the button every frame.
            Position();
        }

        /// <summary>
        /// The viewport's top-left corner is converted into page space, and the gutter is the width
        /// between the page's left edge and the viewport. With a gutter of 200, the width is
        /// clamp(176, 60, 140) * 1.4 = 196 and the centre x is 200 - 12 - 98 = 90. That leaves the
        /// button's right edge 12 units left of the viewport.
        /// </summary>
        private void Position()
        {
            if (this._button == null ||
                this._viewport == null ||
                this._page == null) return;

            Vector3 corner = this._page.InverseTransformPoint(
                this._viewport.TransformPoint(new Vector3(this._viewport.rect.xMin, this._viewport.rect.yMax)));
            float gutter = corner.x - this._page.rect.xMin;
            float width = Mathf.Clamp(gutter - 24f, 60f, 140f) * 1.4f;
            Vector2 anchor = new Vector2(0f, 1f);
            Vector2 pivot = new Vector2(.5f, .5f);
            Vector2 size = new Vector2(width, 64.4f);
            // Centred on the first row, to the left of the viewport.
            Vector2 position = new Vector2(gutter - 12f - width * .5f, corner.y - this._page.rect.yMax - this._rowHeight * .5f);
            // Each value is written only when it differs, so running every frame does not dirty
            // the layout.
            if (this._button.anchorMin != anchor) this._button.anchorMin = anchor;
            if (this._button.anchorMax != anchor) this._button.anchorMax = anchor;
            if (this._button.pivot != pivot) this._button.pivot = pivot;
            if (this._button.sizeDelta != size) this._button.sizeDelta = size;
            if (this._button.anchoredPosition != position) this._button.anchoredPosition = position;
        }
    }

    // A card is bigger than its row, so move the list to keep the selected one on screen.
    internal sealed class UnitBaseScrollSelection : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler
    {
        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // The handler works only inside a ScrollRect with content; the content's top pivot and
            // anchor come from Scroll.
            ScrollRect scroll = this.GetComponentInParent<ScrollRect>();
            if (scroll?.content == null) return;
            // The layout is flushed first, so the card bounds and content size are current.
            Canvas.ForceUpdateCanvases();
            RectTransform content = scroll.content;
            Bounds bounds = UnitBaseChoices.CardBounds(content, this.transform);
            // topBelow and bottomBelow are the distances from the content's top down to the card's
            // top and bottom, and y is how far the content is scrolled. If the card starts above
            // the window, it scrolls to the card's top. If it ends below the window, it scrolls so
            // the card's bottom meets the window's bottom. Example: window 600, y 0, card from 550
            // to 720 gives 720 - 600 = 120.
            float topBelow = content.rect.yMax - bounds.max.y;
            float bottomBelow = content.rect.yMax - bounds.min.y;
            float height = scroll.viewport.rect.height;
            float y = content.anchoredPosition.y;
            float target = topBelow < y ? topBelow
                : bottomBelow > y + height ? bottomBelow - height
                : y;
            // The result is clamped between 0 and the scrollable range, which is 0 when the
            // content is shorter than the viewport.
            content.anchoredPosition = new Vector2(
                content.anchoredPosition.x,
                Mathf.Clamp(target, 0f, Mathf.Max(0f, content.rect.height - height)));
        }
    }

    [HarmonyPatch(typeof(UnitEditorUIManager), "InitlizeUnitBaseButtons")]
    internal static class CreatorAllBasesPatch
    {
        // Runs before the stock body, so the changed array is what fills the grid.
        private static void Prefix(UnitEditorUIManager __instance, ref UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
        {
            try {
                // The manager's UnitBases is replaced with the same array, so button indices and
                // the icon callback's lookup match the grid. On an exception the original array
                // stays in use.
                unitBaseWrappers = UnitBaseChoices.Expand(__instance.unitEditorManager, unitBaseWrappers);
                __instance.unitEditorManager.UnitBases = unitBaseWrappers;
            } catch (Exception error) {
                BetterTracingPlugin.LogPluginWarning("Could not expand the unit base picker: " + error);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorUnitBaseGrid), "SpawnUnitBaseButtons")]
    internal static class CreatorBaseGridPatch
    {
        // Clears the previous buttons, all but the template, before new ones are spawned.
        private static void Prefix(UnitEditorUnitBaseGrid __instance)
        {
            // The same private listContainer field as in HideModBases is read here.
            Transform container = HarmonyLib.AccessTools.Field(typeof(UnitEditorUnitBaseGrid), "listContainer").GetValue(__instance) as Transform;
            if (container == null) return;
            foreach (UnitEditorUnitBaseButton button in container.GetComponentsInChildren<UnitEditorUnitBaseButton>(true)) {
                if (button.gameObject == __instance.unitBaseButton) continue;
                button.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(button.gameObject);
            }
        }

        /// <summary>
        /// HideModBases must run before Scroll, so that the buttons it deactivates get no padding
        /// or selection handler.
        /// </summary>
        private static void Postfix(UnitEditorUnitBaseGrid __instance, UnitEditorManager.UnitBaseWrapper[] unitBaseWrappers)
        {
            UnitBaseChoices.HideModBases(__instance, unitBaseWrappers);
            UnitBaseChoices.Scroll(__instance);
        }
    }
}
