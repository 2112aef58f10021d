using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

// Chooses audible weapon sounds from the game's normal catalog/card surface.
// It only changes the identity and presentation of ordinary editor cells for
// its own overlay.
internal sealed class UnitWeaponSoundPicker : MonoBehaviour
{
    /// <summary>
    /// Private members are reached by reflection: the grid's current item array and content type,
    /// and the item's database entity, which carries the card's name and icon.
    /// </summary>
    private static readonly FieldInfo Items = AccessTools.Field(typeof(UnitEditorContentGrid), "itemData");
    private static readonly FieldInfo ContentTypeField = AccessTools.Field(typeof(UnitEditorContentGrid), "currentContenctType");
    private static readonly FieldInfo Entity = AccessTools.Field(typeof(CharacterItem), "m_entity");
    /// <summary>
    /// Showing also requires the choice array, which Cleanup clears, so a picker being torn down no
    /// longer counts as showing.
    /// </summary>
    private static UnitWeaponSoundPicker _active;
    private static Sprite _speaker;

    internal static bool Showing => _active != null && _active._choices != null;
    private UnitEditorManager _manager;
    private UnitWeaponEditor _editor;
    private UnitWeaponEditor.TestBookmark _bookmark;
    private WeaponParameter _parameter;
    private UnitEditorContentGrid _grid;
    private CharacterItem[] _previous;
    private CharacterItem[] _choices;
    private UnitEditorContentGrid.ContentType _previousType;
    private GameObject _owned;
    /// <summary>
    /// Set while the editor is being resumed or a deferred close is pending; Open, Select, Closed
    /// and ReturnForTest all do nothing while it is set.
    /// </summary>
    private bool _returning;

    /// <summary>
    /// Returns false early when a picker is already showing, a unit is being tested, the grid or
    /// sound bank is missing, or the editor gives no bookmark. Once the grid's state is saved, any
    /// later failure runs Cleanup so the previous items come back.
    /// </summary>
    internal static bool Open(UnitWeaponEditor editor, UnitEditorManager manager, WeaponParameter parameter, string selected)
    {
        if (Showing || UnitEditorManager.isTestingUnit || manager?.UIManager?.contentGrid == null)
            return false;
        var bank = ServiceLocator.GetService<SoundPlayer>()?.soundBank;
        if (bank?.Categories == null)
            return false;
        // Reuses the component on the manager, so repeated openings share one picker instance.
        var picker = manager.GetComponent<UnitWeaponSoundPicker>() ?? manager.gameObject.AddComponent<UnitWeaponSoundPicker>();
        if (picker._returning)
            return false;
        picker._manager = manager;
        picker._editor = editor;
        picker._parameter = parameter;
        picker._bookmark = editor.CaptureForTest();
        if (picker._bookmark == null)
            return false;
        picker._grid = manager.UIManager.contentGrid;
        // A null item array is saved as empty, so Cleanup always has something to repopulate with.
        picker._previous = Items.GetValue(picker._grid) as CharacterItem[] ?? Array.Empty<CharacterItem>();
        picker._previousType = (UnitEditorContentGrid.ContentType)ContentTypeField.GetValue(picker._grid);
        try
        {
            // The hidden, inactive owner parents every choice object, so destroying it in Cleanup
            // removes them all at once.
            picker._owned = new GameObject("BetterTracingSoundChoices") { hideFlags = HideFlags.HideAndDontSave };
            picker._owned.SetActive(false);
            picker._owned.transform.SetParent(manager.transform, false);
            picker._choices = picker.Build(bank, selected).ToArray();
            // Set before PopulateCells, so any cell or header patch that runs during population
            // already sees Showing as true.
            _active = picker;
            picker._grid.PopulateCells(picker._choices,
                picker._bookmark.Right ? UnitEditorContentGrid.ContentType.RightWeapon : UnitEditorContentGrid.ContentType.LeftWeapon, 1);
            picker._grid.EnterFilter("");
            if (!manager.UIManager.OpenUIComponent(picker._grid, false))
            {
                picker.Cleanup();
                return false;
            }
            // Scrolling is stopped and reset to the top, so the list does not open at the old
            // grid's scroll position.
            foreach (var scrollRect in picker._grid.GetComponentsInChildren<ScrollRect>())
            {
                scrollRect.StopMovement();
                scrollRect.verticalNormalizedPosition = 1f;
            }
            return true;
        }
        catch (Exception ex)
        {
            BetterTracingPlugin.LogPluginWarning($"Could not open weapon sounds: {ex.Message}");
            picker.Cleanup();
            return false;
        }
    }

    /// <summary>
    /// First maps each valid sound path to the weapons that use it. Then it yields one card per
    /// distinct valid bank path, with the path built as category name, slash, sound ref. The
    /// selected path is added without a source weapon when the bank lacks it.
    /// </summary>
    private IEnumerable<CharacterItem> Build(SoundBank bank, string selected)
    {
        var sources = new Dictionary<string, List<CharacterItem>>(StringComparer.Ordinal);
        static void Add(Dictionary<string, List<CharacterItem>> sources, GameObject root, CharacterItem item)
        {
            if (root == null)
                return;
            // Prefabs may store the sound on the root or a fired/child object.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                var path = (component as RangeWeapon)?.SoundRef ??
                           (component as MeleeWeapon)?.SoundRef ??
                           (component as ProjectileHit)?.SoundRef;
                if (!WeaponSoundNames.ValidPath(path))
                    continue;
                if (!sources.TryGetValue(path, out var originals))
                    sources[path] = originals = new List<CharacterItem>();
                // Prevents duplicate weapons when one prefab uses the same path on several
                // components, or on both the weapon and its projectile.
                if (!originals.Contains(item))
                    originals.Add(item);
            }
        }
        foreach (var prefab in DM.ContentDatabase.Instance().GetAllWeapons())
        {
            var item = prefab?.GetComponent<CharacterItem>();
            if (item == null)
                continue;
            Add(sources, prefab, item);
            // Projectiles spawned by ranged weapons are scanned too, and their sounds are credited
            // to the firing weapon.
            foreach (var emitter in prefab.GetComponentsInChildren<RangeWeapon>(true))
                Add(sources, emitter.ObjectToSpawn, item);
        }
        var entries = new List<(string Path, string Faction, CharacterItem Source)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in bank.Categories)
        {
            foreach (var effect in category?.soundEffects ?? Enumerable.Empty<SoundEffectInstance>())
            {
                var path = $"{category.categoryName}/{effect?.soundRef}";
                // seen keeps only the first occurrence of a path across categories. A null effect
                // still yields a path string, so it is rejected here.
                if (effect == null || !WeaponSoundNames.ValidPath(path) || !seen.Add(path))
                    continue;
                sources.TryGetValue(path, out var originals);
                var faction = WeaponSoundNames.Faction(category.categoryName, originals?.Select(Faction));
                // A weapon's sound-bank category and equipment faction do not
                // always agree; choose one of its actual points-of-sale.
                entries.Add((path, faction, originals?.FirstOrDefault(item => Faction(item) == faction) ?? originals?.FirstOrDefault()));
            }
        }
        // Split('/')[0] takes the category part, so a path "A/B" is grouped under the faction
        // derived from "A" alone.
        if (WeaponSoundNames.ValidPath(selected) && seen.Add(selected))
            entries.Add((selected, WeaponSoundNames.Faction(selected.Split('/')[0], null), null));
        // Yielded before the sorted entries, so the disable card always stays first whatever Order
        // would give its key.
        yield return Choice("", "BETTERTRACING_SOUND_OPTIONS", null);
        // Sorts by faction rank, then faction name, then display name ignoring case, then path.
        // For example, two factions missing from Order's list both rank 90 and are then separated
        // alphabetically.
        foreach (var entry in entries.OrderBy(entry => Order(entry.Faction))
                                     .ThenBy(entry => entry.Faction, StringComparer.Ordinal)
                                     .ThenBy(entry => WeaponSoundNames.Display(entry.Path), StringComparer.OrdinalIgnoreCase)
                                     .ThenBy(entry => entry.Path, StringComparer.Ordinal))
            yield return Choice(entry.Path, entry.Faction, entry.Source);
    }

    /// <summary>
    /// Returns the faction tag's value, or null when the item has no faction tag.
    /// </summary>
    private static string Faction(CharacterItem item) => item.GetTag(CharacterItem.TagType.Faction, out var tag) ? tag.value : null;
    /// <summary>
    /// Known factions rank by list position, 0 to 12. Shared sounds rank 100, so they come last.
    /// Any other value, including null, ranks 90.
    /// </summary>
    private static int Order(string faction)
    {
        var index = Array.IndexOf(new[]
        {
            "FACTION_TRIBAL", "FACTION_FARMER", "FACTION_MEDIEVAL", "FACTION_ANCIENT",
            "FACTION_VIKING", "FACTION_ASIA", "FACTION_RENAISSANCE", "FACTION_PIRATE",
            "FACTION_WESTERN", "FACTION_FANTASYGOOD", "FACTION_FANTASYEVIL", "FACTION_LEGACY",
            "FACTION_SECRET"
        }, faction);
        return index >= 0 ? index : faction == "BETTERTRACING_SHARED_SOUNDS" ? 100 : 90;
    }

    /// <summary>
    /// Each card is an inactive GameObject under the owner. Its Category is the first path segment,
    /// or fixed text for the empty path. Its faction tag carries the group key, and its reflected
    /// entity supplies the display name and the speaker icon.
    /// </summary>
    private CharacterItem Choice(string path, string faction, CharacterItem source)
    {
        var go = new GameObject("SoundChoice");
        go.SetActive(false);
        go.transform.SetParent(_owned.transform, false);
        var choice = go.AddComponent<WeaponSoundChoice>();
        choice.Path = path;
        choice.Category = path.Length == 0 ? "Disable the weapon sound" : path.Split('/')[0];
        choice.Owner = this;
        choice.Source = source;
        choice.tags.Add(new CharacterItem.Tag(CharacterItem.TagType.Faction, faction));
        var entity = new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Sound)
        {
            Name = WeaponSoundNames.Display(path)
        };
        entity.SetSpriteIcon(Speaker());
        Entity.SetValue(choice, entity);
        return choice;
    }

    /// <summary>
    /// Ignores cards from another picker, re-entry, or an editor that can no longer resume.
    /// Otherwise it writes the path into the parameter before resuming the editor.
    /// </summary>
    internal void Select(WeaponSoundChoice choice)
    {
        if (_active != this || _returning || choice.Owner != this || !_editor.CanResume(_bookmark))
            return;
        _editor.PickSound(_parameter, choice.Path, _bookmark);
        ReturnNow();
    }

    /// <summary>
    /// _returning stays set during the resume, so a grid close it triggers is ignored by Closed.
    /// finally runs Cleanup and clears the flag even if resuming throws.
    /// </summary>
    private bool ReturnNow()
    {
        _returning = true;
        try { return _editor != null && _editor.ResumeAfterTest(_bookmark); }
        finally
        {
            Cleanup();
            _returning = false;
        }
    }

    /// <summary>
    /// Reacts only to the active picker's own grid. It sets _returning at once, so a second close
    /// or a Select is ignored until the coroutine finishes.
    /// </summary>
    internal static void Closed(UnitEditorContentGrid grid)
    {
        var picker = _active;
        if (picker == null || picker._grid != grid || picker._returning)
            return;
        picker._returning = true;
        picker.StartCoroutine(picker.ReturnAfterClose());
    }

    private System.Collections.IEnumerator ReturnAfterClose()
    {
        // Waits one frame, so the UI state is read after the close has finished.
        yield return null;
        if (_manager == null || _manager.UIManager == null)
        {
            Cleanup();
            _returning = false;
            yield break;
        }
        // The current state is read by reflection. Resuming needs the screen under the grid to be
        // the unit page or the equipped clothing menu.
        var state = AccessTools.Field(typeof(UIStateManager.InterfaceStateManager), "currentState")
                               .GetValue(_manager.UIManager) as UIComponentContainer;
        var underMenu = state?.Component is UnitEditorUnitPage ||
                        state?.Component is UnitEditorEquipedClothing;
        // Also requires that the grid still holds this picker's exact choice array; if other
        // content replaced it, the picker only cleans up.
        if (_manager != null && !UnitEditorManager.isTestingUnit && !TABSSceneManager.IsLoading &&
            _editor != null && underMenu && _editor.CanResume(_bookmark) && Items.GetValue(_grid) == _choices)
            ReturnNow();
        else
        {
            Cleanup();
            _returning = false;
        }
    }

    /// <summary>
    /// Resumes the active picker only when it belongs to the given manager and is not already
    /// returning.
    /// </summary>
    internal static void ReturnForTest(UnitEditorManager manager)
    {
        if (_active != null && _active._manager == manager && !_active._returning)
            _active.ReturnNow();
    }

    /// <summary>
    /// Restores the saved items only if the grid still shows this picker's array, so a grid already
    /// reused for other content is left alone. The UI selection is kept if it is still active,
    /// otherwise cleared. _returning is not reset here; callers do that.
    /// </summary>
    private void Cleanup()
    {
        if (_active == this)
            _active = null;
        if (_grid != null && _choices != null && Items.GetValue(_grid) == _choices)
        {
            var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            _grid.PopulateCells(_previous ?? Array.Empty<CharacterItem>(), _previousType, 1);
            _grid.EnterFilter("");
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(
                selected != null && selected.activeInHierarchy ? selected : null);
        }
        if (_owned != null)
            UnityEngine.Object.Destroy(_owned);
        _owned = null;
        _choices = null;
        _previous = null;
        _bookmark = null;
    }
    /// <summary>
    /// Clears the static reference so a destroyed picker is never left as the active one.
    /// </summary>
    private void OnDestroy()
    {
        if (_active == this)
            _active = null;
    }

    /// <summary>
    /// Draws the icon once and caches it: a body rectangle at x 10–20, y 24–40, and a cone whose
    /// half-height grows from 8 at x=20 to 20 at x=32. Two arcs of radius 18 and 27 around (30,32)
    /// are kept only where x&gt;37 and |y−32|&lt;x−26. All other pixels stay transparent.
    /// </summary>
    private static Sprite Speaker()
    {
        if (_speaker != null)
            return _speaker;
        // 64px for the HD card.
        var pixels = new Color32[64 * 64];
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var body = x >= 10 && x <= 20 && y >= 24 && y <= 40;
                var cone = x >= 20 && x <= 32 && Math.Abs(y - 32) <= x - 12;
                float dx = x - 30, dy = y - 32;
                var radius = Mathf.Sqrt(dx * dx + dy * dy);
                var wave = x > 37 && Math.Abs(y - 32) < x - 26 &&
                           (Math.Abs(radius - 18) < 1.5f || Math.Abs(radius - 27) < 1.5f);
                if (body || cone || wave)
                    pixels[y * 64 + x] = new Color32(235, 237, 248, 255);
            }
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixels32(pixels);
        // The second argument frees the CPU-side pixel copy once the texture is uploaded.
        texture.Apply(false, true);
        return _speaker = Sprite.Create(texture, new Rect(0, 0, 64, 64), Vector2.one * .5f);
    }
}

/// <summary>
/// Records a cell's original localization flag and type-icon visibility the first time it shows a
/// sound card, so Restore can undo the styling when the cell later shows a normal item.
/// </summary>
internal sealed class WeaponSoundCellAppearance : MonoBehaviour
{
    private bool _originalLocalized;
    private bool _originalTypeVisible;
    private bool _captured;
    internal void Restore(UnitEditorWeaponCell cell)
    {
        if (!_captured) return;
        cell.nameText.Localized = _originalLocalized;
        if (cell.weaponTypeIcon != null) cell.weaponTypeIcon.gameObject.SetActive(_originalTypeVisible);
    }
    internal void Show(UnitEditorWeaponCell cell, WeaponSoundChoice choice)
    {
        Prepare(cell);
        // Prepare turned localization off first, so this text goes where a locale key would
        // normally go. noparse keeps rich-text tags in names from being interpreted.
        cell.nameText.LocaleID = $"<noparse>{choice.DisplayName}</noparse>\n<size=65%><noparse>{choice.Category}</noparse></size>";
        if (cell.weaponTypeIcon != null) cell.weaponTypeIcon.gameObject.SetActive(false);
        // The sprite arrives asynchronously, so the callback checks that the cell still shows this
        // same choice before setting it.
        choice.Source?.Entity?.GetSpriteIconAsync(sprite =>
        {
            if (cell != null && cell.Item == choice && sprite != null) cell.icon.sprite = sprite;
        });
    }
    /// <summary>
    /// Captures only once, so later calls cannot overwrite the originals with values that are
    /// already changed.
    /// </summary>
    internal void Prepare(UnitEditorWeaponCell cell)
    {
        if (!_captured)
        {
            _captured = true;
            _originalLocalized = cell.nameText.Localized;
            _originalTypeVisible = cell.weaponTypeIcon != null && cell.weaponTypeIcon.gameObject.activeSelf;
        }
        cell.nameText.Localized = false;
    }
}

/// <summary>
/// Applies the same capture-once, restore-later pattern to category header text.
/// </summary>
internal sealed class WeaponSoundCategoryAppearance : MonoBehaviour
{
    private bool _localized;
    private bool _captured;
    internal void Restore(ContentCatagoryUI category)
    {
        if (_captured) category.text.Localized = _localized;
    }
    internal void Show(ContentCatagoryUI category, string label)
    {
        Prepare(category);
        category.text.LocaleID = label;
    }
    internal void Prepare(ContentCatagoryUI category)
    {
        if (!_captured)
        {
            _captured = true;
            _localized = category.text.Localized;
        }
        category.text.Localized = false;
    }
}

[HarmonyPatch(typeof(UnitEditorWeaponCell), nameof(UnitEditorWeaponCell.SetWeapon))]
internal static class WeaponSoundSelectPatch
{
    /// <summary>
    /// Returning false skips the original SetWeapon, so clicking a sound card never equips it;
    /// ordinary items pass through.
    /// </summary>
    private static bool Prefix(UnitEditorWeaponCell __instance)
    {
        if (__instance.Item is not WeaponSoundChoice choice)
            return true;
        choice.Owner?.Select(choice);
        return false;
    }
}

[HarmonyPatch(typeof(UnitEditorWeaponCell), nameof(UnitEditorWeaponCell.Initialize))]
internal static class WeaponSoundCellPatch
{
    private static void Prefix(UnitEditorWeaponCell __instance, CharacterItem item)
    {
        // Restores first, because the cell may have shown a sound card before. Then it prepares
        // again only if the new item is one.
        __instance.GetComponent<WeaponSoundCellAppearance>()?.Restore(__instance);
        if (item is WeaponSoundChoice)
            (__instance.GetComponent<WeaponSoundCellAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Prepare(__instance);
    }
    /// <summary>
    /// Runs after the original Initialize has filled in normal values, so Show's text and icon
    /// overwrite them.
    /// </summary>
    private static void Postfix(UnitEditorWeaponCell __instance, CharacterItem item)
    {
        if (item is WeaponSoundChoice choice)
            (__instance.GetComponent<WeaponSoundCellAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Show(__instance, choice);
    }
}

[HarmonyPatch(typeof(UnitEditorItemCell), nameof(UnitEditorItemCell.FilteringName), MethodType.Getter)]
internal static class WeaponSoundSearchPatch
{
    private static void Postfix(UnitEditorItemCell __instance, ref string __result)
    {
        // Searching then matches the display name, full path or category, all lowercased.
        if (__instance.Item is WeaponSoundChoice choice)
            __result = $"{choice.DisplayName} {choice.Path} {choice.Category}".ToLowerInvariant();
    }
}

[HarmonyPatch(typeof(ContentCatagoryUI), nameof(ContentCatagoryUI.Initialize))]
internal static class WeaponSoundCategoryPatch
{
    private static void Prefix(ContentCatagoryUI __instance, string categoryName)
    {
        __instance.GetComponent<WeaponSoundCategoryAppearance>()?.Restore(__instance);
        // Only headers for which Header returns a label are restyled, and only while the picker is
        // showing.
        if (UnitWeaponSoundPicker.Showing && WeaponSoundNames.Header(categoryName) != null)
            (__instance.GetComponent<WeaponSoundCategoryAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Prepare(__instance);
    }
    private static void Postfix(ContentCatagoryUI __instance, string categoryName)
    {
        if (UnitWeaponSoundPicker.Showing && WeaponSoundNames.Header(categoryName) is { } label)
            (__instance.GetComponent<WeaponSoundCategoryAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Show(__instance, label);
    }
}

[HarmonyPatch(typeof(UnitEditorContentGrid), nameof(UnitEditorContentGrid.OnClose))]
internal static class WeaponSoundClosePatch
{
    /// <summary>
    /// Every grid close is forwarded; Closed ignores grids that are not the active picker's.
    /// </summary>
    private static void Postfix(UnitEditorContentGrid __instance) => UnitWeaponSoundPicker.Closed(__instance);
}
