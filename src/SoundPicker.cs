/*
 * Swaps the unit editor's weapon content grid for a temporary list of sound choices, then puts the
 * grid's previous items back and resumes the weapon editor from a bookmark once a choice is picked
 * or the grid closes. Open saves the editor bookmark and reads the grid's item array and content
 * type by reflection. It then builds, or reuses from a per-manager cache, a set of hidden choice
 * objects and publishes the picker in a static field that the Harmony patches below check. A click
 * reaches Select through the SetWeapon patch; closing the grid reaches Closed and a one-frame
 * coroutine. Both paths end in Cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UIStateManager;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// One picker component lives on each editor manager and is reused, so its cached choices survive
/// between openings.
/// </summary>
internal sealed class UnitWeaponSoundPicker : MonoBehaviour
{
    /// <summary>
    /// The picker currently on screen; Showing also requires that its choice array is set.
    /// </summary>
    private static UnitWeaponSoundPicker _active;
    /// <summary>
    /// Private fields reached by reflection: the grid's item array and content type, and an item's
    /// database entity, which carries its display name and icon.
    /// </summary>
    private static readonly FieldInfo Items = AccessTools.Field(typeof(UnitEditorContentGrid),"itemData");
    private static readonly FieldInfo ContentTypeField = AccessTools.Field(typeof(UnitEditorContentGrid),"currentContenctType");
    private static readonly FieldInfo Entity = AccessTools.Field(typeof(CharacterItem),"m_entity");
    private static Sprite _speaker;
    private UnitEditorManager _manager;
    private UnitWeaponEditor _editor;
    private UnitWeaponEditor.TestBookmark _bookmark;
    private WeaponParameter _parameter;
    private UnitEditorContentGrid _grid;
    /// <summary>
    /// The grid's items and content type from before Open, put back by Cleanup.
    /// </summary>
    private CharacterItem[] _previous;
    private CharacterItem[] _choices;
    private UnitEditorContentGrid.ContentType _previousType;
    /// <summary>
    /// Hidden parent of the choice objects; when it is the cached parent, Cleanup leaves it alive.
    /// </summary>
    private GameObject _owned;
    /// <summary>
    /// Set while a return is in progress, so Open, Select, Closed and ReturnForTest ignore calls
    /// that arrive during it.
    /// </summary>
    private bool _returning;
    private GameObject _cachedOwned;
    private CharacterItem[] _cachedChoices;
    private string _cacheKey;
    internal static bool Showing => _active != null && _active._choices != null;
    internal static bool Open(UnitWeaponEditor editor,UnitEditorManager manager,WeaponParameter parameter,
        string selected)
    {
        // Nothing is changed and false is returned when a picker is already showing, a unit test
        // is running, or there is no grid or sound bank.
        if(Showing || UnitEditorManager.isTestingUnit || manager?.UIManager?.contentGrid == null)return false;
        var bank = ServiceLocator.GetService<SoundPlayer>()?.soundBank;
        if(bank?.Categories == null)return false;
        var picker = manager.GetComponent<UnitWeaponSoundPicker>() ?? manager.gameObject.AddComponent<UnitWeaponSoundPicker>();
        if(picker._returning)return false;
        picker._manager = manager;picker._editor = editor;picker._parameter = parameter;
        // Without a bookmark the editor could not be resumed, so the picker does not open.
        picker._bookmark = editor.CaptureForTest();if(picker._bookmark == null)return false;
        picker._grid = manager.UIManager.contentGrid;
        picker._previous = Items.GetValue(picker._grid) as CharacterItem[] ?? Array.Empty<CharacterItem>();
        picker._previousType = (UnitEditorContentGrid.ContentType)ContentTypeField.GetValue(picker._grid);
        try
        {
            var key = picker.ChoiceKey(bank,selected);
            // Rebuild when the fingerprint changed or any cached choice has been destroyed, since
            // Unity reports destroyed objects as null.
            if(key != picker._cacheKey || picker._cachedOwned == null ||
               picker._cachedChoices == null || picker._cachedChoices.Any(choice => choice == null))
            {
                picker.ReleaseCache();
                // Kept inactive and hidden so the choice objects never appear in the scene or get
                // saved.
                picker._owned = new GameObject("BetterTracingSoundChoices"){hideFlags = HideFlags.HideAndDontSave};
                picker._owned.SetActive(false);
                picker._owned.transform.SetParent(manager.transform,false);
                // ToArray runs the Build iterator now, while _owned is set, because Choice parents
                // every item under it.
                picker._choices = picker.Build(bank,selected).ToArray();
                picker._cachedOwned = picker._owned;
                picker._cachedChoices = picker._choices;
                picker._cacheKey = key;
            }
            else
            {
                picker._owned = picker._cachedOwned;
                picker._choices = picker._cachedChoices;
            }
            // Set before PopulateCells, because the cell and category patches check Showing while
            // the grid builds its cells.
            _active = picker;
            // The content type follows the hand the bookmarked weapon is on.
            picker._grid.PopulateCells(picker._choices,
                picker._bookmark.Right ? UnitEditorContentGrid.ContentType.Right :
                    UnitEditorContentGrid.ContentType.Left,1);
            picker._grid.EnterFilter("");
            if(!manager.UIManager.OpenUIComponent(picker._grid,false))
            {
                // If the UI will not open the grid, Cleanup restores the previous items at once.
                picker.Cleanup();return false;
            }
            foreach(var scroll in picker._grid.GetComponentsInChildren<ScrollRect>())
            {
                // A normalized position of 1 is the top, so the "no sound" entry is visible first.
                scroll.StopMovement();scroll.verticalNormalizedPosition = 1;
            }
            return true;
        }
        catch(Exception failure)
        {
            // Any failure is logged, the grid is restored and false is returned.
            BetterTracingPlugin.LogPluginWarning("Could not open weapon sounds: " + failure.Message);picker.Cleanup();return false;
        }
    }
    /// <summary>
    /// Maps each sound path to the weapons that use it, lists every bank sound once with a faction
    /// and a source weapon for its icon, then yields the "no sound" entry followed by the sorted
    /// sounds.
    /// </summary>
    private IEnumerable<CharacterItem> Build(SoundBank bank,string selected)
    {
        var sources = new Dictionary<string,List<CharacterItem>>(StringComparer.Ordinal);
        foreach(var root in ContentDatabase.Instance().GetAllWeapons())
        {
            var item = root == null ? null : root.GetComponent<CharacterItem>();if(item == null)continue;
            // Sounds from a weapon and from the projectiles its range weapons spawn are all
            // credited to the root weapon item.
            Add(root); foreach(var rangeWeapon in root.GetComponentsInChildren<RangeWeapon>(true))Add(rangeWeapon.ObjectToSpawn);
            void Add(GameObject held)
            {
                if(held == null)return;
                foreach(var component in held.GetComponentsInChildren<Component>(true))
                {
                    string sound = component is RangeWeapon r ? r.SoundRef :
                        component is MeleeWeapon m ? m.SoundRef : component is ProjectileHit h ? h.SoundRef : null;
                    if(!WeaponSoundNames.ValidPath(sound))continue;
                    if(!sources.TryGetValue(sound,out var list))sources[sound] = list = new List<CharacterItem>();
                    if(!list.Contains(item))list.Add(item);
                }
            }
        }
        var entries = new List<(string Path,string Faction,CharacterItem Source)>();
        // Removes duplicate paths across categories, and later adds the selected path only when
        // the bank lacks it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach(var category in bank.Categories)
        {
            if(category?.soundEffects == null)continue;
            foreach(var effect in category.soundEffects)
            {
                var path = category.categoryName + "/" + effect?.soundRef;
                if(effect == null || !WeaponSoundNames.ValidPath(path) || !seen.Add(path))continue;
                sources.TryGetValue(path,out var attached);
                var faction = WeaponSoundNames.Faction(category.categoryName,attached?.Select(Faction));
                // The source weapon is one of the matching faction if any, otherwise the first
                // user of the sound, otherwise null.
                entries.Add((path,faction,attached?.FirstOrDefault(item => Faction(item) == faction) ??
                    attached?.FirstOrDefault()));
            }
        }
        // A selected path missing from the bank is still listed, with no source and a faction
        // taken from its first segment.
        if(WeaponSoundNames.ValidPath(selected) && seen.Add(selected))
            entries.Add((selected,WeaponSoundNames.Faction(selected.Split('/')[0],null),null));
        // The empty path means no sound; it is always the first entry, ahead of the sorting.
        yield return Choice("","BETTERTRACING_SOUND_OPTIONS",null);
        // Sorted by the fixed faction order, then faction name, then display name ignoring case,
        // with the path as a final ordinal tie-break.
        foreach(var entry in entries.OrderBy(entry => Order(entry.Faction))
            .ThenBy(entry => entry.Faction,StringComparer.Ordinal)
            .ThenBy(entry => WeaponSoundNames.Display(entry.Path),StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Path,StringComparer.Ordinal))
        {
            yield return Choice(entry.Path,entry.Faction,entry.Source);
        }
    }
    /// <summary>
    /// Returns null for an item without a faction tag.
    /// </summary>
    private static string Faction(CharacterItem item)
    {
        CharacterItem.Tag tag = default;
        return item.GetTag(CharacterItem.TagType.Faction,ref tag) ? tag.value : null;
    }
    private static int Order(string faction)
    {
        var index = Array.IndexOf(new[]{"FACTION_TRIBAL","FACTION_FARMER","FACTION_MEDIEVAL","FACTION_ANCIENT",
            "FACTION_VIKING","FACTION_ASIA","FACTION_RENAISSANCE","FACTION_PIRATE","FACTION_WESTERN",
            "FACTION_FANTASYGOOD","FACTION_FANTASYEVIL","FACTION_LEGACY","FACTION_SECRET"},faction);
        // Listed factions get their index, for example FACTION_VIKING gives 4. Any other faction
        // gives 90, and BETTERTRACING_SHARED_SOUNDS gives 100, which places it last.
        return index < 0 ? faction == "BETTERTRACING_SHARED_SOUNDS" ? 100 : 90 : index;
    }
    /// <summary>
    /// Each choice is an inactive child of _owned, so it is destroyed together with that parent.
    /// </summary>
    private CharacterItem Choice(string path,string faction,CharacterItem source)
    {
        var go = new GameObject("SoundChoice");go.SetActive(false);
        go.transform.SetParent(_owned.transform,false);
        var choice = go.AddComponent<WeaponSoundChoice>();choice.Path = path;
        // The category is the text before the first slash, for example "A/B" gives "A"; the empty
        // path gets a fixed label.
        choice.Category = path.Length == 0 ? "Disable the weapon sound" : path.Split('/')[0];choice.Owner = this;choice.Source = source;
        choice.tags.Add(new CharacterItem.Tag(CharacterItem.TagType.Faction,faction));
        var entity = new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Weapon){Name = WeaponSoundNames.Display(path)};
        entity.SetSpriteIcon(Speaker());
        // The entity is written through reflection so the grid shows this name and the speaker
        // icon.
        Entity.SetValue(choice,entity);
        return choice;
    }
    internal void Select(WeaponSoundChoice choice)
    {
        // Ignores stale choices from another picker and bookmarks the editor can no longer resume.
        if(_active != this || _returning || choice.Owner != this || !_editor.CanResume(_bookmark))return;
        _editor.PickSound(_parameter,choice.Path,_bookmark);
        ReturnNow();
    }
    private bool ReturnNow()
    {
        _returning = true;
        // The finally block makes sure Cleanup runs and the flag is cleared even if resuming
        // throws.
        try { return _editor != null && _editor.ResumeAfterTest(_bookmark); }
        finally { Cleanup();_returning = false; }
    }
    /// <summary>
    /// Called from the OnClose postfix for every grid, so closes of other grids are ignored.
    /// </summary>
    internal static void Closed(UnitEditorContentGrid grid)
    {
        var picker = _active;
        if(picker == null || picker._grid != grid || picker._returning)return;
        // The flag is set before the coroutine starts, so a second close cannot start another one.
        picker._returning = true;picker.StartCoroutine(picker.ReturnAfterClose());
    }
    private IEnumerator ReturnAfterClose()
    {
        // Waits one frame so the UI state manager has moved to its next state before it is
        // inspected.
        yield return null;
        if(_manager == null || _manager.UIManager == null)
        {
            Cleanup();_returning = false;yield break;
        }
        var current = AccessTools.Field(typeof(InterfaceStateManager),"currentState")
            .GetValue(_manager.UIManager) as UIComponentContainer;
        // Resumes only when the UI is back on the unit page or the equipped-clothing page and the
        // grid still holds this picker's choices; otherwise it only cleans up.
        bool restored = current?.Component is UnitEditorUnitPage || current?.Component is UnitEditorEquipedClothing;
        if(_manager != null && !UnitEditorManager.isTestingUnit && !TABSSceneManager.IsLoading &&
            _editor != null && restored && _editor.CanResume(_bookmark) && Items.GetValue(_grid) == _choices)
        {
            ReturnNow();
        }
        else
        {
            Cleanup();_returning = false;
        }
    }
    /// <summary>
    /// Returns at once when a test starts for the same manager.
    /// </summary>
    internal static void ReturnForTest(UnitEditorManager manager)
    {
        if(_active != null && _active._manager == manager && !_active._returning)
            _active.ReturnNow();
    }
    /// <summary>
    /// Restores the grid only while it still holds this exact array, compared by reference, and
    /// keeps the focused object selected if it is still active.
    /// </summary>
    private void Cleanup()
    {
        if(_active == this)_active = null;
        if(_grid != null && _choices != null && ReferenceEquals(Items.GetValue(_grid),_choices))
        {
            var previous = EventSystem.current?.currentSelectedGameObject;
            _grid.PopulateCells(_previous ?? Array.Empty<CharacterItem>(),_previousType,1);
            _grid.EnterFilter("");
            EventSystem.current?.SetSelectedGameObject(
                previous != null && previous.activeInHierarchy ? previous : null);
        }
        // Choice objects that belong to the cache are kept for the next opening.
        if(_owned != null && _owned != _cachedOwned)Destroy(_owned);
        _owned = null;_choices = null;_previous = null;_bookmark = null;
    }
    /// <summary>
    /// A cheap fingerprint of the bank and weapon list. For example, bank id 1234, 3 categories, 40
    /// effects, 200 weapons and a selection found in the bank give "1234|3|40|200|".
    /// </summary>
    private string ChoiceKey(SoundBank bank,string selected)
    {
        int effects = 0;
        bool includesSelection = WeaponSoundNames.ValidPath(selected);
        foreach(var category in bank.Categories)
        {
            if(category?.soundEffects == null)continue;
            effects += category.soundEffects.Length;
            if(!includesSelection || !selected.StartsWith(category.categoryName + "/",StringComparison.Ordinal))
                continue;
            foreach(var effect in category.soundEffects)
            {
                if(effect != null && category.categoryName + "/" + effect.soundRef == selected)
                {
                    includesSelection = false;break;
                }
            }
        }
        return bank.GetInstanceID() + "|" + bank.Categories.Length + "|" + effects + "|" +
            ContentDatabase.Instance().GetAllWeapons().Count() + "|" +
            (includesSelection ? selected : "");
    }
    private void ReleaseCache()
    {
        if(_cachedOwned != null)Destroy(_cachedOwned);
        _cachedOwned = null;_cachedChoices = null;_cacheKey = null;
    }
    private void OnDestroy()
    {
        if(_active == this)_active = null;
        ReleaseCache();
    }
    /// <summary>
    /// Draws the 64 by 64 speaker icon once and keeps it in a static field: a rectangle body, a
    /// cone that widens to the right, and two arc bands of radius 18 and 27 around (30,32).
    /// </summary>
    private static Sprite Speaker()
    {
        if(_speaker != null)return _speaker;
        var pixels = new Color32[64*64];
        for(int y = 0;y < 64;y++)
        {
            for(int x = 0;x < 64;x++)
            {
                bool body = x >= 10 && x <= 20 && y >= 24 && y <= 40;
                bool cone = x >= 20 && x <= 32 && Math.Abs(y - 32) <= x - 12;
                float radius = Mathf.Sqrt((x - 30) * (x - 30) + (y - 32) * (y - 32));
                bool wave = x > 37 && Math.Abs(y - 32) < x - 26 &&
                    (Math.Abs(radius - 18) < 1.5f || Math.Abs(radius - 27) < 1.5f);
                if(body || cone || wave)pixels[y*64+x] = new Color32(235,237,248,255);
            }
        }
        var texture = new Texture2D(64,64,TextureFormat.RGBA32,false)
            { hideFlags = HideFlags.HideAndDontSave };
        // Apply with its second argument true discards the CPU-side copy of the pixels once they
        // are uploaded.
        texture.SetPixels32(pixels);texture.Apply(false,true);
        return _speaker = Sprite.Create(texture,new Rect(0,0,64,64),Vector2.one * .5f);
    }
}

/// <summary>
/// Clicking a choice cell never runs the original SetWeapon; the picker's Select handles it
/// instead.
/// </summary>
[HarmonyPatch(typeof(UnitEditorWeaponCell),"SetWeapon")] internal static class WeaponSoundSelectPatch
{
    private static bool Prefix(UnitEditorWeaponCell __instance)
    {
        if(__instance.Item is not WeaponSoundChoice choice)return true;
        choice.Owner?.Select(choice);return false;
    }
}
/// <summary>
/// Cells are reused, so earlier changes are undone first and localization is switched off before
/// the original code sets the text.
/// </summary>
[HarmonyPatch(typeof(UnitEditorWeaponCell),"Initialize")] internal static class WeaponSoundCellPatch
{
    private static void Prefix(UnitEditorWeaponCell __instance,CharacterItem item)
    {
        __instance.GetComponent<WeaponSoundCellAppearance>()?.Restore(__instance);
        if(item is WeaponSoundChoice) (__instance.GetComponent<WeaponSoundCellAppearance>()
            ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Prepare(__instance);
    }
    private static void Postfix(UnitEditorWeaponCell __instance,CharacterItem item)
    {
        if(item is WeaponSoundChoice choice)(__instance.GetComponent<WeaponSoundCellAppearance>()
            ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Show(__instance,choice);
    }
}
/// <summary>
/// Search matches the display name, the full path and the category, all lowercased.
/// </summary>
[HarmonyPatch(typeof(UnitEditorItemCell),"get_FilteringName")] internal static class WeaponSoundSearchPatch
{
    private static void Postfix(UnitEditorItemCell __instance,ref string __result)
    {
        if(__instance.Item is WeaponSoundChoice choice)
            __result = (choice.DisplayName + " " + choice.Path + " " + choice.Category).ToLowerInvariant();
    }
}
[HarmonyPatch(typeof(UnitEditorContentGrid),"OnClose")] internal static class WeaponSoundClosePatch
{
    private static void Postfix(UnitEditorContentGrid __instance) => UnitWeaponSoundPicker.Closed(__instance);
}
/// <summary>
/// Category headers are relabelled only while the picker is showing and WeaponSoundNames gives a
/// label.
/// </summary>
[HarmonyPatch(typeof(ContentCatagoryUI),"Initialize")] internal static class WeaponSoundCategoryPatch
{
    private static void Prefix(ContentCatagoryUI __instance,string categoryName)
    {
        __instance.GetComponent<WeaponSoundCategoryAppearance>()?.Restore(__instance);
        if(UnitWeaponSoundPicker.Showing && WeaponSoundNames.Header(categoryName) != null)
            (__instance.GetComponent<WeaponSoundCategoryAppearance>()
            ?? __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Prepare(__instance);
    }
    private static void Postfix(ContentCatagoryUI __instance,string categoryName)
    {
        if(UnitWeaponSoundPicker.Showing)
        {
            var label = WeaponSoundNames.Header(categoryName);
            if(label != null)(__instance.GetComponent<WeaponSoundCategoryAppearance>() ??
                __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Show(__instance,label);
        }
    }
}

/// <summary>
/// Records the cell's original localization flag and type-icon visibility once, so a reused cell
/// can be restored when it later shows a normal item.
/// </summary>
internal sealed class WeaponSoundCellAppearance : MonoBehaviour
{
    private bool _originalLocalized;
    private bool _originalTypeVisible;
    private bool _captured;
    internal void Restore(UnitEditorWeaponCell cell)
    {
        if(!_captured)return;
        cell.nameText.Localized = _originalLocalized;
        if(cell.weaponTypeIcon != null)cell.weaponTypeIcon.gameObject.SetActive(_originalTypeVisible);
    }
    internal void Show(UnitEditorWeaponCell cell,WeaponSoundChoice choice)
    {
        Prepare(cell);
        // The noparse tags make names containing rich-text markup show as literal text.
        cell.nameText.LocaleID = $"<noparse>{choice.DisplayName}</noparse>\n" +
            $"<size=65%><noparse>{choice.Category}</noparse></size>";
        if(cell.weaponTypeIcon != null)cell.weaponTypeIcon.gameObject.SetActive(false);
        // The source weapon's icon loads asynchronously and is applied only if the cell still
        // shows the same choice.
        choice.Source?.Entity?.GetSpriteIconAsync(sprite =>
        {
            if(cell != null && cell.Item == choice && sprite != null)cell.icon.sprite = sprite;});
    }
    internal void Prepare(UnitEditorWeaponCell cell)
    {
        if(!_captured)
        {
            _captured = true;
            _originalLocalized = cell.nameText.Localized;
            _originalTypeVisible = cell.weaponTypeIcon != null && cell.weaponTypeIcon.gameObject.activeSelf;
        }
        cell.nameText.Localized = false;
    }
}
/// <summary>
/// Keeps a category header's original localization flag so Restore can undo the raw label.
/// </summary>
internal sealed class WeaponSoundCategoryAppearance : MonoBehaviour
{
    private bool _localized;
    private bool _captured;
    internal void Restore(ContentCatagoryUI category)
    {
        if(!_captured)return;
        category.text.Localized = _localized;
    }
    internal void Show(ContentCatagoryUI category,string label)
    {
        Prepare(category);
        category.text.LocaleID = label;
    }
    internal void Prepare(ContentCatagoryUI category)
    {
        if(!_captured)
        {
            _captured = true;
            _localized = category.text.Localized;
        }
        category.text.Localized = false;
    }
}
