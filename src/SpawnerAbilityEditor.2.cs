/*
 * Runs a unit-picking session that reuses the editor's list select screen so a spawner ability can
 * be given the unit it summons. TryOpen captures a test bookmark from the weapon editor and starts
 * the Populate coroutine, which fills the list and then opens the list page. TrySelect or
 * CancelAndReturn end the session through ReturnToStats. All session state sits in static fields,
 * so there is one session at a time and a new one cancels the last; a generation counter lets
 * CancelIfOpen invalidate a running Populate.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
    internal static class SpawnerAbilityEditor {
        private static UnitEditorManager _manager;
        private static UnitWeaponEditor _editor;
        private static UnitWeaponEditor.TestBookmark _bookmark;
        private static WeaponParameter _parameter;
        private static UnitEditorListSelectScreen _screen;
        private static CustomContentPageLoadingRefreshIcon _loading;
        private static Coroutine _routine;
        /// <summary>
        /// TryOpen and CancelIfOpen both bump this; Populate compares its captured value against it
        /// after each step and stops when they differ.
        /// </summary>
        private static int _generation;
        private static string _header;
        private static bool _localized;
        /// <summary>
        /// Set only once the header has been overwritten, so CancelIfOpen restores the saved header
        /// values only when there are some.
        /// </summary>
        private static bool _headerChanged;

        internal static bool TryOpen(UnitWeaponEditor editor,UnitEditorManager manager,WeaponParameter parameter){
            // Returns false with no side effects when there is no list screen or a unit test is
            // running.
            if(manager?.UIManager?.listSelectScreen==null||UnitEditorManager.isTestingUnit)return false;
            var bookmark=editor.CaptureForTest();
            if(bookmark == null ||
               !bookmark.Ability ||
               !SpawnerAbilityRegistry.IsSpawner(bookmark.AbilityWrapper?.prop))return false;
            // Ends any earlier session before its fields are overwritten, which also invalidates
            // its coroutine through the generation.
            CancelIfOpen();
            _manager=manager;
            _editor=editor;
            _bookmark=bookmark;
            _parameter=parameter;
            _screen=manager.UIManager.listSelectScreen;
            // Bumps the generation again and passes the new value to Populate, so only this
            // coroutine matches it.
            _routine=manager.StartCoroutine(Populate(_generation=_generation + 1));
            return true;
        }

        private static IEnumerator Populate(int generation){
            var manager=_manager;
            var screen=_screen;
            // The loading icon is a private field of the UI manager, read by reflection; if it is
            // not found, the icon calls are skipped.
            _loading=AccessTools.Field(typeof(UnitEditorUIManager),"_loadingIcon")
                ?.GetValue(manager.UIManager) as CustomContentPageLoadingRefreshIcon;
            _loading?.UpdateLoadingScreenState(
                CustomContentPageLoadingRefreshIcon.LoadingIconState.
                    Loading);
            var current=manager.GetCurrentID();
            // Takes every unit blueprint with an entity except the unit being edited; when the
            // current ID is default, nothing is excluded.
            var units=DM.ContentDatabase.Instance().GetAllUnitBlueprints().Where(unit => unit?.Entity!=null && (current==default(DatabaseID) || unit.Entity.GUID!=current));
            var bases=(manager.UnitBases ?? Array.Empty<UnitEditorManager.UnitBaseWrapper>()) .Select(wrapper => wrapper==null ? null : wrapper.UnitBaseBlueprint);
            var selectable=UnitFormationCatalog.DistinctUnits(units,UnitFormationEditor.UnitName,bases);
            var setup=CreatorUnitPicker.Setup(screen,selectable);
            var batch=0;
            // Drives the picker setup one step at a time and waits a frame on every eighth step,
            // so 20 steps cost two frame waits; a cancelled session stops it at once.
            while(setup.MoveNext()){
                if(generation!=_generation)yield break;
                if((++batch)%8==0)yield return null;
            }
            // Checks again after the last step, since the session may have been cancelled or
            // replaced during the final frame.
            if(generation!=_generation || _manager!=manager)yield break;
            if(screen.header!=null){
                _header=screen.header.LocaleID;
                _localized=screen.header.Localized;
                _headerChanged=true;
                screen.header.Localized=false;
                screen.header.LocaleID="SELECT SPAWN UNIT";
                if(screen.header.Text!=null)screen.header.Text.text="SELECT SPAWN UNIT";
            }
            // The list select screen is shown under this page name, and CancelWhenNavigatingAway
            // treats it as the session's own page.
            manager.UIManager.NavigateToPage("VOICESELECT");
            _loading?.UpdateLoadingScreenState(
                CustomContentPageLoadingRefreshIcon.LoadingIconState.
                    Loaded);
            _loading=null;
            _routine=null;
        }

        internal static bool TrySelect(UnitEditorRiderSelectCell cell){
            // Claims only cells under this session's screen; any other cell returns false, so
            // normal handling runs.
            if(_manager==null||_screen==null||cell==null||!cell.transform.IsChildOf(_screen.transform))return false;
            var unit=AccessTools.Field(typeof(UnitEditorRiderSelectCell),"m_unit")?.GetValue(cell)
                as UnitBlueprint;
            // A cell without a unit is consumed but leaves the session open.
            if(unit==null)return true;
            // The pick is applied only while the editor can still resume the captured bookmark.
            if(_editor!=null && _editor.CanResume(_bookmark))
                _editor.PickSpawnUnit(_parameter,unit.Entity.GUID,_bookmark);
            ReturnToStats();
            return true;
        }

        internal static bool CancelAndReturn(){
            if(_manager==null)return false;
            ReturnToStats();
            return true;
        }

        private static void ReturnToStats(){
            // Captured before CancelIfOpen clears the static fields.
            var editor=_editor;var bookmark=_bookmark;var manager=_manager;
            CancelIfOpen();
            // Falls back to the unit page when there is no editor or resuming the bookmark fails.
            if(editor==null || !editor.ResumeAfterTest(bookmark))
                manager?.UIManager?.NavigateToPage("UNIT");
        }

        internal static void CancelWhenNavigatingAway(string pageName){
            if(_manager!=null && pageName!="VOICESELECT")CancelIfOpen();
        }

        /// <summary>
        /// Can be called with no session open; it still bumps the generation, and each later step
        /// checks its field first.
        /// </summary>
        internal static void CancelIfOpen(){
            _generation++;
            if(_routine!=null && _manager!=null)_manager.StopCoroutine(_routine);
            _loading?.UpdateLoadingScreenState(
                CustomContentPageLoadingRefreshIcon.LoadingIconState.
                    Loaded);
            if(_headerChanged){
                if(_screen?.header!=null){
                    _screen.header.Localized=_localized;
                    _screen.header.LocaleID=_header;
                }
            }
            // After this reset, TrySelect, CancelAndReturn and CancelWhenNavigatingAway do nothing
            // until the next TryOpen.
            _manager=null;_editor=null;_bookmark=null;_parameter=null;_screen=null;_routine=null;_loading=null;_header=null;_headerChanged=false;
        }
    }
}
