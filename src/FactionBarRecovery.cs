/*
 * Keeps the placement screen's faction bar matching the factions it should show. Harmony patches
 * on redraw, open, return and Spawn call static entry points that find or attach one
 * FactionBarRecovery per bar and queue a check. The Spawn prefix records the expected faction IDs
 * and filters the list Spawn receives, while the bar's change event records the buttons actually
 * shown. LateUpdate then repairs stale buttons or, on a mismatch, redraws through RedrawFactions
 * and finally restores the remembered faction and unit. Reflected fields give access to private
 * state of the game's UI classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    // Watches the placement faction bar: stale buttons are re-anchored, a bar
    // whose buttons do not match the expected factions is redrawn, and the
    // previous selection is restored afterwards. Checks run two frames after
    // being queued, with at most three attempts.
    internal sealed class FactionBarRecovery : MonoBehaviour
    {
        /// <summary>
        /// 4096 is 64 squared, so a button farther than 64 units from its follow target counts as
        /// stale.
        /// </summary>
        const float StaleDistanceSquared = 4096f;
        static readonly FieldInfo Bar = AccessTools.Field(typeof(PlacementUI), "factionBar");
        static readonly FieldInfo Buttons = AccessTools.Field(typeof(PlacementFactionBar), "factionButtons");
        static readonly FieldInfo SelectedFaction = AccessTools.Field(typeof(PlacementUI), "m_selectedFaction");
        static readonly FieldInfo SelectedUnit = AccessTools.Field(typeof(PlacementUI), "m_lastSelectedUnit");
        static readonly FieldInfo UnitLayout = AccessTools.Field(typeof(PlacementUI), "unitLayoutGroup");
        static readonly FieldInfo Follow = AccessTools.Field(typeof(FactionButton), "lerpTargetTransform");
        static readonly FieldInfo Velocity = AccessTools.Field(typeof(FactionButtonPhlerp), "velocity");
        static readonly FieldInfo SpringTarget = AccessTools.Field(typeof(FactionButtonPhlerp), "target");

        PlacementUI _owner;
        PlacementFactionBar _bar;
        DatabaseID _selectedFaction;
        DatabaseID _selectedUnit;
        /// <summary>
        /// _known separates "nothing recorded yet" from "expect zero buttons", since both leave
        /// this array empty.
        /// </summary>
        DatabaseID[] _expected = Array.Empty<DatabaseID>();
        /// <summary>
        /// _repairing is set while our own RedrawFactions runs, so re-entrant prefix, spawn and
        /// change-event calls do not queue or reset attempts; _restore marks a saved selection
        /// awaiting restore.
        /// </summary>
        bool _known, _pending, _redraw, _repairing, _restore;
        /// <summary>
        /// _frame is the earliest frame a check may run; _spawning counts Spawn calls still in
        /// progress.
        /// </summary>
        int _frame, _spawning, _attempts;

        /// <summary>
        /// Read on every access, so it sees a list the bar has replaced.
        /// </summary>
        List<FactionButton> Current => Buttons.GetValue(_bar) as List<FactionButton>;

        /// <summary>
        /// Subscribes only when the component is first created, so the handler is attached once per
        /// bar.
        /// </summary>
        internal static FactionBarRecovery Of(PlacementUI owner)
        {
            var bar = owner == null ? null : Bar.GetValue(owner) as PlacementFactionBar;
            if (bar == null) return null;
            var component = bar.GetComponent<FactionBarRecovery>();
            if (component != null) return component;

            component = bar.gameObject.AddComponent<FactionBarRecovery>();
            component._owner = owner;
            component._bar = bar;
            bar.OnFactionBarChanged += component.SelectionChanged;
            return component;
        }

        /// <summary>
        /// Falls back to the PlacementUI ancestor, inactive ones included, whose bar field holds
        /// this bar; if none does, Of(null) returns null.
        /// </summary>
        static FactionBarRecovery Of(PlacementFactionBar bar)
        {
            if (bar == null) return null;
            var component = bar.GetComponent<FactionBarRecovery>();
            return component != null
                ? component
                : Of(bar.GetComponentsInParent<PlacementUI>(true).FirstOrDefault(
                    ui => Bar.GetValue(ui) as PlacementFactionBar == bar));
        }

        /// <summary>
        /// Return value is the Harmony prefix result: true lets the native RedrawFactions run.
        /// </summary>
        internal static bool BeforeRedraw(PlacementUI owner)
        {
            var component = Of(owner);
            if (component == null || component._repairing) return true;
            component.Queue();
            if (component._bar.isActiveAndEnabled) return true;

            // The bar is inactive: remember the open selection, skip the native
            // redraw, and redraw through the same path once the bar is active.
            component.RememberSelection();
            component._redraw = true;
            return false;
        }

        internal static void CheckAfterReturn(PlacementUI owner) => Of(owner)?.Queue();

        /// <summary>
        /// Offline, Spawn receives the filtered array: five factions with one missing a unit
        /// component become four, and _expected holds those four GUIDs. Online, the expected list
        /// comes from the default hotbar and the argument is left as it was.
        /// </summary>
        internal static FactionBarRecovery BeforeSpawn(PlacementFactionBar bar, ref Faction[] factions)
        {
            var component = Of(bar);
            if (component == null) return null;

            bool online = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is OnlineMultiplayerGameMode;
            var source = online
                ? ContentDatabase.Instance().GetDefaultHotbarFactions().ToArray()
                : factions;
            if (source == null) source = Array.Empty<Faction>();
            var displayed = source.Where(faction =>
                Renderable(faction) && (!online || (!faction.IsCustom && !faction.IsModFaction))).ToArray();
            // Record which factions the bar should show; online games use the
            // default hotbar without custom or mod factions.
            component._expected = displayed.Select(faction => faction.Entity.GUID).ToArray();
            component._known = true;
            if (!online) factions = displayed;
            // Balanced by AfterSpawn from the finalizer; with no component the state is null and
            // nothing is decremented.
            component._spawning++;
            return component;
        }

        /// <summary>
        /// All is true for an empty unit array, so a faction with no units counts as renderable.
        /// </summary>
        static bool Renderable(Faction faction) =>
            faction != null && faction.Entity != null && faction.Units != null &&
            faction.Units.All(unit => unit != null && !unit.HasMissingComponents);

        internal void AfterSpawn()
        {
            // Math.Max keeps the counter from going below zero.
            _spawning = Math.Max(0, _spawning - 1);
            if (!_repairing) Queue();
        }

        void SelectionChanged()
        {
            // Construction is repaired after the whole synchronous loop; this also
            // prevents our own redraw from re-entering this handler.
            if (_spawning != 0 || _repairing) return;
            // The buttons now shown become the expected order, skipping null buttons and buttons
            // without a faction entity.
            _expected = Current?.Where(button => button != null && button.faction?.Entity != null)
                .Select(button => button.faction.Entity.GUID).ToArray() ?? Array.Empty<DatabaseID>();
            _known = true;
            Queue();
        }

        void Queue()
        {
            _pending = true;
            // Resets attempts, so each new trigger gets the full three tries.
            _frame = Time.frameCount + 2;
            _attempts = 0;
        }

        void RememberSelection()
        {
            // The earliest snapshot is kept until RestoreSelection consumes it, so repeated
            // redraws do not overwrite it.
            if (_restore) return;
            _selectedFaction = (SelectedFaction.GetValue(_owner) as Faction)?.Entity?.GUID ?? default;
            _selectedUnit = (DatabaseID)SelectedUnit.GetValue(_owner);
            _restore = true;
        }

        static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// False means the bar must be redrawn: button count, order, parent or follow target differ
        /// from what is expected. True means the buttons match, or that nothing is recorded yet,
        /// and stale buttons have been fixed in place.
        /// </summary>
        bool RepairButtons()
        {
            var buttons = Current;
            if (!_known) return true;
            if (buttons == null || buttons.Count != _expected.Length) return false;
            for (int index = 0; index < buttons.Count; index++)
            {
                var button = buttons[index];
                if (button == null || button.faction?.Entity == null ||
                    button.faction.Entity.GUID != _expected[index] ||
                    button.transform.parent != _bar.RealObjectParent) return false;
                var target = button.GetFollowTransform();
                if (target == null || !target.IsChildOf(_bar.FollowTransformParent) || !Finite(target.position)) return false;
                // Reapplied for every matching button, stale or not.
                BindIcon(button);
                var drift = button.GetComponent<FactionButtonPhlerp>();
                bool stale = !button.gameObject.activeSelf || !button.enabled ||
                    !Finite(button.transform.position) || !Finite(button.transform.localScale) ||
                    button.transform.localScale.sqrMagnitude < .0001f ||
                    (button.transform.position - target.position).sqrMagnitude > StaleDistanceSquared ||
                    drift == null || !drift.enabled ||
                    !Finite((Vector3)Velocity.GetValue(drift)) || SpringTarget.GetValue(drift) as Transform != target;
                if (!stale) continue;
                // Reactivates the button, snaps it onto its target at the prefab's scale and
                // rebinds its follow target; velocity is zeroed last so the spring starts at rest.
                button.gameObject.SetActive(true);
                button.enabled = true;
                button.transform.position = target.position;
                button.transform.localScale = _bar.prefab.transform.localScale;
                Follow.SetValue(button, target);
                button.SetupPhlerp();
                Velocity.SetValue(button.GetComponent<FactionButtonPhlerp>(), Vector3.zero);
            }
            return true;
        }

        static void BindIcon(FactionButton button)
        {
            var faction = button.faction;
            // The callback may arrive after a rebuild, so it checks the button still exists and
            // still shows the same faction.
            faction.Entity.GetSpriteIconAsync(sprite =>
            {
                if (button == null || button.faction != faction || button.m_Image == null || sprite == null) return;
                button.m_Image.sprite = sprite;
                button.m_Image.enabled = true;
            });
        }

        void RestoreSelection()
        {
            if (!_restore) return;
            // Cleared before the lookup, so a snapshot is used at most once even when its button
            // is gone.
            _restore = false;
            var button = Current?.FirstOrDefault(item =>
                item != null && item.faction?.Entity?.GUID == _selectedFaction);
            // Only a present, unlocked button is selected again; nothing is
            // synthesized for a faction that is no longer on the bar.
            if (button == null || !button.Unlocked) return;
            _owner.SelectFaction(_selectedFaction, button);
            // The unit is looked up and reselected only after its faction has been selected.
            var unit = (UnitLayout.GetValue(_owner) as UILayoutGroup)?.GetUnitButton(_selectedUnit);
            if (unit != null && unit.Unlocked) _owner.SelectUnit(_selectedUnit, unit);
        }

        void LateUpdate()
        {
            // Until all conditions hold the check stays pending and is retried on a later frame.
            if (!_pending || _owner == null || _bar == null || Time.frameCount < _frame ||
                !_owner.IsActive || !_bar.isActiveAndEnabled ||
                ServiceLocator.GetService<GameStateManager>()?.GameState != GameState.PlacementState) return;
            try
            {
                Canvas.ForceUpdateCanvases();
                // _redraw forces a redraw even when the buttons would pass.
                if (_redraw || !RepairButtons())
                {
                    // Each redraw counts as an attempt: the fourth failure makes the count 4,
                    // above 3, so the check is dropped after three redraws.
                    if (++_attempts > 3) { _pending = false; BetterTracingPlugin.LogPluginWarning("Faction bar could not finish rebuilding; saved faction choices were preserved."); return; }
                    RememberSelection();
                    _repairing = true;
                    try { _owner.RedrawFactions(); _redraw = false; }
                    finally { _repairing = false; }
                    // The redraw's result is checked again two frames later.
                    _frame = Time.frameCount + 2;
                    return;
                }
                RestoreSelection();
                _pending = false;
            }
            catch (Exception error)
            {
                // Clears the repair flag, reschedules, and counts this failure toward the same
                // limit.
                _repairing = false;
                _frame = Time.frameCount + 2;
                if (++_attempts > 3) { _pending = false; BetterTracingPlugin.LogPluginWarning("Could not restore the faction bar: " + error.Message); }
            }
        }

        /// <summary>
        /// Detaches the handler added in Of so the bar no longer calls into a destroyed component.
        /// </summary>
        void OnDestroy() { if (_bar != null) _bar.OnFactionBarChanged -= SelectionChanged; }
    }

    [HarmonyPatch(typeof(PlacementUI), "RedrawFactions")]
    internal static class FactionBarRedrawPatch
    {
        /// <summary>
        /// Returning false skips the native redraw while the bar is inactive.
        /// </summary>
        static bool Prefix(PlacementUI __instance) => FactionBarRecovery.BeforeRedraw(__instance);
    }

    // Returning to placement does not always recreate the bar's children,
    // so the bar is checked again.
    [HarmonyPatch(typeof(PlacementUI), "EnterPlacementState")]
    internal static class FactionBarReturnPatch
    {
        static void Postfix(PlacementUI __instance) => FactionBarRecovery.CheckAfterReturn(__instance);
    }

    [HarmonyPatch(typeof(PlacementUI), "OnOpen")]
    internal static class FactionBarOpenPatch
    {
        static void Postfix(PlacementUI __instance) => FactionBarRecovery.CheckAfterReturn(__instance);
    }

    [HarmonyPatch(typeof(PlacementFactionBar), nameof(PlacementFactionBar.Spawn),
        typeof(Faction[]), typeof(bool))]
    internal static class FactionBarSpawnPatch
    {
        /// <summary>
        /// __state passes the component, or null, to the finalizer.
        /// </summary>
        static void Prefix(PlacementFactionBar __instance, ref Faction[] factions,
            out FactionBarRecovery __state) => __state = FactionBarRecovery.BeforeSpawn(__instance, ref factions);

        // Runs even when Spawn throws, so the spawn counter is always released
        // and a check is queued.
        static Exception Finalizer(FactionBarRecovery __state, Exception __exception)
        {
            __state?.AfterSpawn();
            // Returning __exception lets any exception from Spawn propagate unchanged.
            return __exception;
        }
    }
}
