/*
 * Repairs the placement screen's faction bar when its buttons go missing, fall out of order or
 * drift. Harmony patches route RedrawFactions, EnterPlacementState, OnOpen and Spawn into a
 * FactionBarRecovery component on the bar. That component records the expected faction order and
 * queues a check two frames later. In LateUpdate it checks each button against that order, resets
 * broken buttons in place, or forces a redraw, up to three attempts before warning. The selected
 * faction and unit are saved before a forced redraw and reselected once the bar passes.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using DM;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod {
    internal sealed class FactionBarRecovery : MonoBehaviour {
        /// <summary>
        /// Reflection handles to private fields of the placement UI, faction bar and button types.
        /// </summary>
        private static readonly FieldInfo Bar=AccessTools.Field(typeof(PlacementUI),"factionBar"),Buttons=AccessTools.Field(typeof(PlacementFactionBar),"factionButtons"),SelectedFaction=AccessTools.Field(typeof(PlacementUI),"m_selectedFaction"),SelectedUnit=AccessTools.Field(typeof(PlacementUI),"m_lastSelectedUnit"),UnitLayout=AccessTools.Field(typeof(PlacementUI),"unitLayoutGroup"),Follow=AccessTools.Field(typeof(FactionButton),"lerpTargetTransform"),Velocity=AccessTools.Field(typeof(FactionButtonPhlerp),"velocity"),SpringTarget=AccessTools.Field(typeof(FactionButtonPhlerp),"target");
        /// <summary>
        /// _repairing marks this component's own RedrawFactions call so the prefix lets it through.
        /// _spawning counts Spawn calls still in progress. _known says whether _expected holds a
        /// real order yet.
        /// </summary>
        private PlacementUI _owner;private PlacementFactionBar _bar;private DatabaseID _selectedFaction,_selectedUnit;private bool _known,_pending,_redraw,_repairing,_restore;private int _frame,_spawning,_attempts;private DatabaseID[] _expected=Array.Empty<DatabaseID>();
        private List<FactionButton> Current{get{return Buttons.GetValue(_bar) as List<FactionButton>;}}
        /// <summary>
        /// One component per bar: it is added and subscribed to OnFactionBarChanged only on first
        /// lookup, and unsubscribed in OnDestroy.
        /// </summary>
        internal static FactionBarRecovery Of(PlacementUI owner){PlacementFactionBar bar=owner==null?null:Bar.GetValue(owner) as PlacementFactionBar;if(bar==null)return null;FactionBarRecovery r=bar.GetComponent<FactionBarRecovery>();if(r!=null)return r;r=bar.gameObject.AddComponent<FactionBarRecovery>();r._owner=owner;r._bar=bar;bar.OnFactionBarChanged+=new Action(r.SelectionChanged);return r;}
        /// <summary>
        /// Finds the owning PlacementUI among the parents by matching its factionBar field against
        /// this bar.
        /// </summary>
        private static FactionBarRecovery Of(PlacementFactionBar bar){if(bar==null)return null;FactionBarRecovery r=bar.GetComponent<FactionBarRecovery>();return r??Of(bar.GetComponentsInParent<PlacementUI>(true).FirstOrDefault(ui=>Bar.GetValue(ui) as PlacementFactionBar==bar));}
        /// <summary>
        /// The result is the Harmony prefix result. When the bar is inactive, the original redraw
        /// is skipped, the selection is saved, and _redraw makes LateUpdate redraw once the bar is
        /// active.
        /// </summary>
        internal static bool BeforeRedraw(PlacementUI owner){var r=Of(owner);if(r==null||r._repairing)return true;r.Queue();if(r._bar.isActiveAndEnabled)return true;r.RememberSelection();r._redraw=true;return false;}
        internal static void CheckAfterReturn(PlacementUI owner){Of(owner)?.Queue();}
        /// <summary>
        /// Online, the expected order comes from the default hotbar without custom or mod factions,
        /// and the argument is left as is. Offline, the argument itself is narrowed to renderable
        /// factions. _spawning is decremented again in the patch's Finalizer.
        /// </summary>
        internal static FactionBarRecovery BeforeSpawn(PlacementFactionBar bar,ref Faction[] factions){var recovery=Of(bar);if(recovery==null)return null;bool online=ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is OnlineMultiplayerGameMode;Faction[] source=online?DM.ContentDatabase.Instance().GetDefaultHotbarFactions().ToArray():factions;source=source??Array.Empty<Faction>();Faction[] local=source.Where(f=>Renderable(f)&&(!online||(!f.IsCustom&&!f.IsModFaction))).ToArray();recovery._expected=local.Select(f=>f.Entity.GUID).ToArray();recovery._known=true;if(!online)factions=local;recovery._spawning++;return recovery;}
        /// <summary>
        /// An empty unit list passes, because All is true on an empty sequence.
        /// </summary>
        private static bool Renderable(Faction faction){return faction!=null&&faction.Entity!=null&&faction.Units!=null&&faction.Units.All(unit=>unit!=null&&!unit.HasMissingComponents);}
        internal void AfterSpawn(){_spawning=Math.Max(0,_spawning-1);if(!_repairing)Queue();}
        /// <summary>
        /// Outside spawning and repair, the bar's current buttons become the expected order.
        /// </summary>
        private void SelectionChanged(){if(_spawning!=0||_repairing)return;_expected=(Current??new List<FactionButton>()).Where(button=>button!=null&&button.faction?.Entity!=null).Select(button=>button.faction.Entity.GUID).ToArray();_known=true;Queue();}
        /// <summary>
        /// Each new trigger restarts the attempt count and waits two frames before checking.
        /// </summary>
        private void Queue(){_pending=true;_frame=Time.frameCount+2;_attempts=0;}
        /// <summary>
        /// Only the first snapshot is kept until it is restored, so repeated redraws cannot
        /// overwrite it with a cleared selection.
        /// </summary>
        private void RememberSelection(){if(_restore)return;_selectedFaction=(SelectedFaction.GetValue(_owner) as Faction)?.Entity?.GUID??default(DatabaseID);_selectedUnit=(DatabaseID)SelectedUnit.GetValue(_owner);_restore=true;}
        private static bool Finite(Vector3 value){return Finite(value.x)&&Finite(value.y)&&Finite(value.z);} private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        /// <summary>
        /// A wrong count, order, parent or follow target returns false and forces a redraw.
        /// Per-button faults are reset in place and still count as repaired: inactive, non-finite,
        /// near-zero scale, more than 64 units (4096 squared) from the follow target, or bad spring
        /// state.
        /// </summary>
        private bool RepairButtons(){List<FactionButton> buttons=Current;if(!_known)return true;if(buttons==null||buttons.Count!=_expected.Length)return false;for(int i=0;i<buttons.Count;i++){FactionButton button=buttons[i];if(button==null||button.faction?.Entity==null||button.faction.Entity.GUID!=_expected[i]||button.transform.parent!=_bar.RealObjectParent)return false;Transform follow=button.GetFollowTransform();if(follow==null||!follow.IsChildOf(_bar.FollowTransformParent)||!Finite(follow.position))return false;BindIcon(button);FactionButtonPhlerp phlerp=button.GetComponent<FactionButtonPhlerp>();if(!button.gameObject.activeSelf||!button.enabled||!Finite(button.transform.position)||!Finite(button.transform.localScale)||button.transform.localScale.sqrMagnitude<0.0001f||(button.transform.position-follow.position).sqrMagnitude>4096f||phlerp==null||!phlerp.enabled||!Finite((Vector3)Velocity.GetValue(phlerp))||SpringTarget.GetValue(phlerp) as Transform!=follow){button.gameObject.SetActive(true);button.enabled=true;button.transform.position=follow.position;button.transform.localScale=_bar.prefab.transform.localScale;Follow.SetValue(button,follow);button.SetupPhlerp();Velocity.SetValue(button.GetComponent<FactionButtonPhlerp>(),Vector3.zero);}}return true;}
        private static void BindIcon(FactionButton button){
            // The icon may arrive later, so the callback checks that the button still exists and
            // still shows this faction.
            var faction=button.faction;faction.Entity.GetSpriteIconAsync(sprite=>{
                if(button==null||button.faction!=faction||button.m_Image==null||sprite==null)return;
                button.m_Image.sprite=sprite;button.m_Image.enabled=true;
            });
        }
        /// <summary>
        /// The faction is reselected only if its button exists and is unlocked, and the unit only
        /// under the same conditions.
        /// </summary>
        private void RestoreSelection(){if(!_restore)return;_restore=false;FactionButton button=Current?.FirstOrDefault(item=>item!=null&&item.faction?.Entity?.GUID==_selectedFaction);if(button==null||!button.Unlocked)return;_owner.SelectFaction(_selectedFaction,button);UnitButton unit=(UnitLayout.GetValue(_owner) as UILayoutGroup)?.GetUnitButton(_selectedUnit);if(unit!=null&&unit.Unlocked)_owner.SelectUnit(_selectedUnit,unit);}
        /// <summary>
        /// Canvases are forced up to date so button positions are current before checking. A failed
        /// check redraws and re-checks two frames later; after three attempts it gives up and keeps
        /// the saved choices. Exceptions use the same retry count.
        /// </summary>
        private void LateUpdate(){if(!_pending||_owner==null||_bar==null||Time.frameCount<_frame||!_owner.IsActive||!_bar.isActiveAndEnabled||ServiceLocator.GetService<GameStateManager>()?.GameState!=GameState.PlacementState)return;try{Canvas.ForceUpdateCanvases();if(_redraw||!RepairButtons()){if(++_attempts>3){_pending=false;BetterTracingPlugin.LogPluginWarning("Faction bar could not finish rebuilding; saved faction choices were preserved.");return;}RememberSelection();_repairing=true;try{_owner.RedrawFactions();_redraw=false;}finally{_repairing=false;}_frame=Time.frameCount+2;return;}RestoreSelection();_pending=false;}catch(Exception ex){_repairing=false;_frame=Time.frameCount+2;if(++_attempts>3){_pending=false;BetterTracingPlugin.LogPluginWarning("Could not restore the faction bar: "+ex.Message);}}}
        private void OnDestroy(){if(_bar!=null)_bar.OnFactionBarChanged-=new Action(SelectionChanged);}
    }

    /// <summary>
    /// Returning false from the prefix skips the game's redraw.
    /// </summary>
    [HarmonyPatch(typeof(PlacementUI),"RedrawFactions")]
    internal static class FactionBarRedrawPatch { private static bool Prefix(PlacementUI __instance){return FactionBarRecovery.BeforeRedraw(__instance);} }
    [HarmonyPatch(typeof(PlacementUI),"EnterPlacementState")]
    internal static class FactionBarReturnPatch { private static void Postfix(PlacementUI __instance){FactionBarRecovery.CheckAfterReturn(__instance);} }
    [HarmonyPatch(typeof(PlacementUI),"OnOpen")]
    internal static class FactionBarOpenPatch { private static void Postfix(PlacementUI __instance){FactionBarRecovery.CheckAfterReturn(__instance);} }
    /// <summary>
    /// The prefix may replace the factions array and hands its component to the Finalizer through
    /// __state.
    /// </summary>
    [HarmonyPatch(typeof(PlacementFactionBar),"Spawn",new Type[]{typeof(Faction[]),typeof(bool)})]
    internal static class FactionBarSpawnPatch {
        private static void Prefix(PlacementFactionBar __instance,ref Faction[] factions,out FactionBarRecovery __state){__state=FactionBarRecovery.BeforeSpawn(__instance,ref factions);}
        // The Finalizer runs even if Spawn throws, so _spawning is always decremented; returning
        // __exception leaves any error unchanged.
        private static System.Exception Finalizer(FactionBarRecovery __state,System.Exception __exception){__state?.AfterSpawn();return __exception;}
    }
}
