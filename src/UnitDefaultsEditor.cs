/*
 * Turns a blueprint that UnitDefaultsData marks as a copy into an editable draft for the unit
 * editor, and merges the copy's original settings back into the blueprints the editor produces.
 * BeginLoad swaps in a rebuilt baseline and patches the editor's body, movement and targeting
 * lists. FinishLoad selects the imported choices and cost, and Clear restores the saved lists.
 * Selected, Changed and RestoreLabel track which controls the user touched and show imported names
 * on labels, and MergeStats and MergeBlueprint read those flags. All of this state lives in one
 * Draft per editor instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Unity.Mathematics;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

// Editor draft: original choices stay display-only until the selected body is saved.
internal static class UnitDefaultsEditor
{
    /// <summary>
    /// Weak keys mean a draft never keeps a discarded editor alive, and the draft goes away with
    /// it.
    /// </summary>
    private static readonly ConditionalWeakTable<UnitEditorManager, Draft> Drafts = new ConditionalWeakTable<UnitEditorManager, Draft>();

    internal static void Apply(UnitEditorManager manager, UnitBlueprint source, string name)
    {
        UnitDefaultsSelection.Apply(manager, source, name);
    }

    internal static void BeginLoad(UnitEditorManager manager, ref UnitBlueprint source)
    {
        // Blueprints that are not copies load normally, with no draft.
        if (!UnitDefaultsData.IsCopy(source)) return;

        // Clearing first lets the ClearUnit hook restore any earlier draft, so the originals
        // captured below are the editor's own lists.
        manager.ClearUnit();
        var baseline = UnitDefaultsData.CreateEditorRecipe(source);
        baseline.Entity.GUID = source.Entity.GUID;
        var originalBases = manager.UnitBases;
        var draft = new Draft
        {
            Source = baseline,
            OriginalBases = originalBases,
            Loading = true,
            OriginalMovementComponents = manager.MovementTypesComponents,
            OriginalMovementTypes = manager.MovementTypes,
            OriginalTargetingComponents = manager.TargetingTypesComponents,
            OriginalTargetingTypes = manager.TargetingTypes
        };
        // ResolveVoice reports through TemporaryVoice whether the returned bundle was made only
        // for display, which tells Clear to destroy it.
        draft.DisplayVoice = UnitDefaultsControls.ResolveVoice(baseline,
            ContentDatabase.Instance().GetAllVoiceBundles(), out draft.TemporaryVoice);
        var bases = originalBases.ToList();
        // The body entry is matched by UnitBase reference. If found, it is replaced in place and
        // its name, icon, restriction and GUID are kept; otherwise a new entry named after the
        // unit is appended.
        var originalBaseIndex = bases.FindIndex(w => w?.UnitBaseBlueprint?.UnitBase == baseline.UnitBase);
        var originalBase = originalBaseIndex >= 0 ? bases[originalBaseIndex] : null;
        var body = UnitDefaultsData.CreateEditorBody(baseline);
        body.voiceBundle = draft.DisplayVoice;
        if (originalBase?.UnitBaseBlueprint?.Entity != null)
            body.Entity.GUID = originalBase.UnitBaseBlueprint.Entity.GUID;
        var wrapper = new UnitEditorManager.UnitBaseWrapper
        {
            UnitBaseBlueprint = body,
            BaseDisplayName = originalBase?.BaseDisplayName ?? UnitFormationEditor.UnitName(source),
            BaseIcon = originalBase?.BaseIcon,
            UnitBaseRestriction = originalBase?.UnitBaseRestriction ?? default(CharacterItem.UnitBaseRestrictions)
        };
        if (originalBaseIndex >= 0) bases[originalBaseIndex] = wrapper;
        else bases.Add(wrapper);
        // Only an appended entry lacks an icon, and it is filled in whenever the sprite arrives,
        // which may be after this method returns.
        if (originalBase == null)
            source.Entity.GetSpriteIconAsync((Action<Sprite>)(icon => wrapper.BaseIcon = icon));
        // ConditionalWeakTable.Add throws on an existing key, so any stale entry is removed first.
        Drafts.Remove(manager); Drafts.Add(manager, draft);
        manager.UnitBases = bases.ToArray();
        RegisterControlChoices(manager, draft);
        // The Turn stat's minimum is lowered when needed so the baseline's multiplier can be set
        // in FinishLoad, and the old minimum is kept for Clear. For example, a minimum of 0.5 with
        // a multiplier of 0.2 becomes 0.2.
        draft.TurnStat = manager.Stats?.FirstOrDefault(stat =>
            stat.unitStat == UnitEditorManager.StatsWrapper.UnitStat.Turn);
        if (draft.TurnStat != null)
        {
            draft.TurnMinimum = draft.TurnStat.minValue;
            draft.TurnStat.minValue = Math.Min(draft.TurnMinimum, UnitDefaultsControls.TurnSpeedMultiplier(baseline));
        }
        // LoadUnit continues with the baseline instead of the copy.
        source = baseline;
    }

    /// <summary>
    /// Copies the editor's component lists before adding to them, so the saved originals stay
    /// untouched. A movement or targeting component not found in the list is appended, with a
    /// wrapper named by TypeName, and its index is recorded as imported. For example, with five
    /// movement types the new one gets index 5.
    /// </summary>
    private static void RegisterControlChoices(UnitEditorManager manager, Draft draft)
    {
        var movement = draft.Source.MovementComponents.FirstOrDefault();
        manager.MovementTypesComponents = draft.OriginalMovementComponents.ToList();
        draft.MovementIndex = UnitDefaultsControls.IndexOf(manager.MovementTypesComponents, movement);
        // A source without a component leaves the index at -1 and adds nothing.
        if (draft.MovementIndex < 0 && movement != null)
        {
            draft.ImportedMovementIndex = draft.MovementIndex = manager.MovementTypesComponents.Count;
            manager.MovementTypesComponents.Add(movement);
            manager.MovementTypes = draft.OriginalMovementTypes.Concat(new[] {
                new UnitEditorManager.MovementTypeWrapper { DisplayName = UnitDefaultsControls.TypeName(movement) }
            }).ToArray();
        }
        var targeting = draft.Source.TargetingComponent;
        manager.TargetingTypesComponents = draft.OriginalTargetingComponents.ToList();
        draft.TargetingIndex = UnitDefaultsControls.IndexOf(manager.TargetingTypesComponents, targeting);
        if (draft.TargetingIndex < 0 && targeting != null)
        {
            draft.ImportedTargetingIndex = draft.TargetingIndex = manager.TargetingTypesComponents.Count;
            manager.TargetingTypesComponents.Add(targeting);
            manager.TargetingTypes = draft.OriginalTargetingTypes.Concat(new[] {
                new UnitEditorManager.TargetingTypeWrapper { DisplayName = UnitDefaultsControls.TypeName(targeting) }
            }).ToArray();
        }
    }

    internal static void FinishLoad(UnitEditorManager manager)
    {
        // Acts only right after the LoadUnit that created the draft. Loading is still true during
        // the selections below, so Changed ignores them and they do not count as user edits.
        if (!Drafts.TryGetValue(manager, out var draft) || !draft.Loading) return;
        // An index of -1 from a missing component falls back to the first entry.
        manager.SelectMovementType(Math.Max(0, draft.MovementIndex));
        manager.SelectTargetingType(Math.Max(0, draft.TargetingIndex));
        manager.EquipedVoiceBundle(draft.DisplayVoice);
        if (draft.TurnStat != null)
            manager.SetStatValue(draft.TurnStat.unitStat, UnitDefaultsControls.TurnSpeedMultiplier(draft.Source));
        (manager.UIManager ?? manager.unitEditorUIManager)?.SetPitch(draft.Source.VoicePitch);
        // A nonzero forceCost wins over customCost. A negative custom cost becomes 0, and any cost
        // above 65535 is capped, so 70000 becomes 65535.
        if (draft.Source.useCustomCost || draft.Source.forceCost != 0)
        {
            var cost = draft.Source.forceCost != 0 ? (int)draft.Source.forceCost : Math.Max(0, draft.Source.customCost);
            var save = (manager.UIManager ?? manager.unitEditorUIManager)?.UnitEditorSaveScreen;
            if (save != null)
            {
                // With the save screen present, the cost goes through its UI as invariant-culture
                // text. Otherwise the manager's CustomCost property is set by reflection.
                save.SetCustomCost(Math.Min(ushort.MaxValue, cost).ToString(System.Globalization.CultureInfo.InvariantCulture));
                save.SetAutoCost(false);
                save.SelectCostTab();
            }
            else
            {
                AccessTools.Property(typeof(UnitEditorManager), "CustomCost")
                    ?.SetValue(manager, (ushort)Math.Min(ushort.MaxValue, cost), null);
                manager.AutoCost = false;
            }
        }
        // Cleared before respawning, so later selections and stat changes are recorded as edits.
        draft.Loading = false;
        AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit")?.Invoke(manager, null);
        (manager.UIManager ?? manager.unitEditorUIManager)?.UpdateStatUI();
        UnitFormationPreview.RequestRefresh(manager);
    }

    internal static void Clear(UnitEditorManager manager, bool failed = false)
    {
        // A plain ClearUnit during a load leaves the draft alone; only the failed-load path
        // removes it mid-load.
        if (!Drafts.TryGetValue(manager, out var draft) || (!failed && draft.Loading)) return;
        RestoreLabel(manager, "movement"); RestoreLabel(manager, "targeting"); RestoreLabel(manager, "voice");
        // The current indices go back to 0 because an imported entry's index can lie beyond the
        // shorter arrays restored below.
        AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase")?.SetValue(manager, 0);
        AccessTools.Field(typeof(UnitEditorManager), "currentMovementType")?.SetValue(manager, 0);
        AccessTools.Field(typeof(UnitEditorManager), "currentTargetingType")?.SetValue(manager, 0);
        manager.UnitBases = draft.OriginalBases;
        manager.MovementTypesComponents = draft.OriginalMovementComponents;
        manager.MovementTypes = draft.OriginalMovementTypes;
        manager.TargetingTypesComponents = draft.OriginalTargetingComponents;
        manager.TargetingTypes = draft.OriginalTargetingTypes;
        // Only a bundle made for display is destroyed; a bundle taken from the content database is
        // left alone.
        if (draft.TemporaryVoice) UnityEngine.Object.Destroy(draft.DisplayVoice);
        if (draft.TurnStat != null) draft.TurnStat.minValue = draft.TurnMinimum;
        Drafts.Remove(manager);
    }

    /// <summary>
    /// Finds the page label for a control: the bundle name for voice, otherwise a private field
    /// read by reflection. Any control other than movement uses the target-type field. Returns null
    /// when there is no page.
    /// </summary>
    private static LocalizeText ControlLabel(UnitEditorManager manager, string control)
    {
        var page = (manager.UIManager ?? manager.unitEditorUIManager)?.UnitPage;
        if (page == null) return null;
        if (control == "voice") return page.bundleName;
        var field = AccessTools.Field(typeof(UnitEditorUnitPage),
            control == "movement" ? "selectedMovementTypeName" : "selectedTargetTypeName");
        return field?.GetValue(page) as LocalizeText;
    }

    internal static void RestoreLabel(UnitEditorManager manager, string control)
    {
        if (!Drafts.TryGetValue(manager, out var draft)) return;
        var label = ControlLabel(manager, control);
        // With nothing saved, the label is left as is. The saved flag is always cleared, so a
        // second call changes nothing.
        var original = control == "movement" ? draft.MovementLocalization
            : control == "targeting" ? draft.TargetingLocalization : draft.VoiceLocalization;
        if (label != null && original.HasValue) label.Localized = original.Value;
        if (control == "movement") draft.MovementLocalization = null;
        else if (control == "targeting") draft.TargetingLocalization = null;
        else draft.VoiceLocalization = null;
    }

    /// <summary>
    /// Marks the control as changed. If the new choice is the imported movement or targeting entry,
    /// or the temporary voice, it turns off localization on that label and puts the imported name
    /// in its LocaleID, saving the previous Localized flag for RestoreLabel.
    /// </summary>
    internal static void Selected(UnitEditorManager manager, string control, int index = -1)
    {
        Changed(manager, control);
        if (!Drafts.TryGetValue(manager, out var draft)) return;
        string importedName = null;
        if (control == "movement" && index >= 0 && index == draft.ImportedMovementIndex)
            importedName = manager.MovementTypes[index].DisplayName;
        else if (control == "targeting" && index >= 0 && index == draft.ImportedTargetingIndex)
            importedName = manager.TargetingTypes[index].DisplayName;
        else if (control == "voice" && draft.TemporaryVoice && manager.GetVoiceBundle() == draft.DisplayVoice)
            importedName = draft.DisplayVoice.Entity.Name;
        var label = importedName == null ? null : ControlLabel(manager, control);
        if (label == null) return;
        if (control == "movement") draft.MovementLocalization = label.Localized;
        else if (control == "targeting") draft.TargetingLocalization = label.Localized;
        else draft.VoiceLocalization = label.Localized;
        label.Localized = false;
        label.LocaleID = importedName;
    }

    internal static void Changed(UnitEditorManager manager, string control)
    {
        // Ignored during a load, so only choices made after FinishLoad set the flags that
        // MergeBlueprint passes on.
        if (!Drafts.TryGetValue(manager, out var draft) || draft.Loading) return;
        if (control == "movement") draft.MovementChanged = true;
        else if (control == "targeting") draft.TargetingChanged = true;
        else if (control == "rider") draft.RiderChanged = true;
        else if (control == "voice") draft.VoiceChanged = true;
    }

    internal static void MergeStats(UnitEditorManager manager, UnitBlueprint target)
    {
        // Only blueprints for the draft's own body are merged; another body picked in the editor
        // gets none of the copy's hidden stats.
        if (target == null || !Drafts.TryGetValue(manager, out var draft) ||
            target.UnitBase != draft.Source.UnitBase) return;
        // Each flag tells whether the editor exposes that stat. MergeHiddenStats gets them,
        // together with VoiceChanged, to decide which values to take from the source.
        var control = manager.Stats?.Any(s =>
            s.unitStat == UnitEditorManager.StatsWrapper.UnitStat.TeamControl) ?? false;
        var equipment = manager.Stats?.Any(s =>
            s.unitStat == UnitEditorManager.StatsWrapper.UnitStat.Equipment) ?? false;
        var turnControl = manager.Stats?.Any(s =>
            s.unitStat == UnitEditorManager.StatsWrapper.UnitStat.Turn) ?? false;
        var jump = manager.Stats?.Any(s =>
            s.unitStat == UnitEditorManager.StatsWrapper.UnitStat.Jump) ?? false;
        UnitDefaultsData.MergeHiddenStats(draft.Source, target, control, equipment, draft.VoiceChanged, turnControl, jump);
    }

    /// <summary>
    /// Runs on every blueprint GetBlueprint returns. It merges hidden stats only for the same body,
    /// then merges the recipe using the change flags, then sets cost from the editor's own auto or
    /// custom setting, so the copy's forced cost is dropped.
    /// </summary>
    internal static void MergeBlueprint(UnitEditorManager manager, UnitBlueprint target)
    {
        if (target == null || !Drafts.TryGetValue(manager, out var draft)) return;
        var sameBase = target.UnitBase == draft.Source.UnitBase;
        if (sameBase) MergeStats(manager, target);
        UnitDefaultsData.MergeRecipe(draft.Source, target,
            draft.MovementChanged, draft.TargetingChanged, draft.RiderChanged, draft.VoiceChanged, sameBase);
        target.forceCost = 0;
        target.useCustomCost = !manager.AutoCost;
        if (target.useCustomCost) target.customCost = (int)manager.CustomCost;
        UnitBehaviourData.EditorBlueprint(manager, target);
    }

    /// <summary>
    /// Per-editor state: the baseline, the lists to put back on Clear, the imported indices and
    /// temporary voice, the saved label flags and the user-change flags.
    /// </summary>
    private sealed class Draft
    {
        internal UnitBlueprint Source;
        internal UnitEditorManager.UnitBaseWrapper[] OriginalBases;
        internal List<Landfall.TABS.AI.Components.Modifiers.IMovementComponent> OriginalMovementComponents;
        internal UnitEditorManager.MovementTypeWrapper[] OriginalMovementTypes;
        internal List<Landfall.TABS.AI.Components.Tags.ITargetingComponent> OriginalTargetingComponents;
        internal UnitEditorManager.TargetingTypeWrapper[] OriginalTargetingTypes;
        internal int MovementIndex, TargetingIndex;
        /// <summary>
        /// -1 means no entry was appended for that control.
        /// </summary>
        internal int ImportedMovementIndex = -1, ImportedTargetingIndex = -1;
        internal VoiceBundle DisplayVoice;
        internal bool TemporaryVoice;
        /// <summary>
        /// Null while the label is not overridden.
        /// </summary>
        internal bool? MovementLocalization, TargetingLocalization, VoiceLocalization;
        internal bool Loading, MovementChanged, TargetingChanged, RiderChanged, VoiceChanged;
        internal UnitEditorManager.StatsWrapper TurnStat;
        internal float TurnMinimum;
    }
}
