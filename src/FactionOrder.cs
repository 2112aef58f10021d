using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Lets the units of the player's own factions be arranged in the side panel:
    /// dragging a unit's portrait moves it, and the new order is saved with the
    /// faction.
    ///
    /// Only the factions the player built can be arranged this way.
    /// </summary>
    [HarmonyPatch(typeof(CustomContentSideBar), "ShowFaction")]
    internal static class FactionOrderSideBarPatch
    {
        /// <summary>
        /// Runs on every ShowFaction, so an editor already attached is rebound to the faction now
        /// shown.
        /// </summary>
        private static void Postfix(CustomContentSideBar __instance, Faction faction)
            => FactionOrderEditor.Show(__instance, faction);
    }

    internal sealed class FactionOrderEditor : UnitOrderEditor
    {
        // The side bar keeps its per-unit portraits in a private list of objects,
        // so the unit behind each is read off its unit button.
        private static readonly FieldInfo SpawnedButtons = AccessTools.Field(typeof(CustomContentSideBar), "objectsToClear");
        private CustomContentSideBar _sidebar;
        private Faction _faction;
        private UnitBlueprint[] _saved;
        private bool _saving;
        private readonly Queue<Faction> _saves = new Queue<Faction>();

        /// <summary>
        /// Custom factions that come from a mod are excluded.
        /// </summary>
        internal static bool Owned(Faction faction)
            => faction != null && faction.IsCustom && !faction.IsModFaction;

        protected override bool Editing => _faction != null;
        protected override Transform Grid => _sidebar.unitsGrid;
        protected override Transform DragLayer => _sidebar.factionParent.transform;
        protected override UnitBlueprint[] Units => _faction.Units;
        /// <summary>
        /// A missing list yields no buttons, and destroyed or null portraits are skipped.
        /// </summary>
        protected override IEnumerable<UnitButtonBase> Buttons
            => (SpawnedButtons.GetValue(_sidebar) as List<GameObject> ?? new List<GameObject>())
                .Where(item => item != null)
                .Select(item => item.GetComponent<UnitButtonBase>());

        internal static void Show(CustomContentSideBar sidebar, Faction faction)
        {
            // An editor is only created for an owned faction. Once one exists it is rebound for
            // every faction, so a non-owned faction hides the controls.
            var editor = sidebar.GetComponent<FactionOrderEditor>();
            if (editor == null)
            {
                if (!Owned(faction)) return;
                editor = sidebar.gameObject.AddComponent<FactionOrderEditor>();
            }
            editor.Bind(sidebar, faction);
        }

        private void Bind(CustomContentSideBar sidebar, Faction faction)
        {
            // Drag and menu are dropped before switching factions so they don't act on the new
            // one.
            CancelDrag();
            CloseMenu();
            _sidebar = sidebar;
            _faction = Owned(faction) ? faction : null;
            // The baseline that a failed save restores.
            _saved = _faction?.Units;

            // A faction that isn't the player's own gets no sort controls; the
            // controls borrow their look and sounds from the panel's edit button.
            if (_faction == null) { ShowSort(false); return; }

            BuildSort(_sidebar.FactionName, _sidebar.editButton?.GetComponent<Image>()?.sprite, _sidebar.editButton?.GetComponent<UISounds>(), _sidebar.factionParent.transform);
            ShowSort(true);

            foreach (var button in Buttons) Attach(button.gameObject);
        }

        protected override DatabaseID[] Added()
            => FactionUnitOrder.Reconcile(ReadAdded(_faction.Entity.GUID), _faction.Units.Select(UnitOrderEditor.Id)).ToArray();

        protected override void Commit(UnitBlueprint[] order)
        {
            // The remembered order and the faction change together.
            WriteAdded(_faction.Entity.GUID, Added());
            _faction.Units = order;

            // The database's copy of the faction takes the new order too when it
            // is a separate instance.
            var activeCopy = DM.ContentDatabase.Instance().GetFaction(_faction.Entity.GUID);
            // Leaves the database entry alone when it is the same instance, since that one already
            // has the new order.
            if (activeCopy != null && activeCopy != _faction) activeCopy.Units = order;

            // A faction already waiting to be saved is written once, with its
            // latest order.
            if (!_saves.Contains(_faction)) _saves.Enqueue(_faction);
            // Does nothing while a write is in flight, because Saved starts the next one.
            SaveNext();
        }

        // One write at a time, waiting for each write to report, so the last edit
        // is written last.
        private void SaveNext()
        {
            // _saving serialises the writes. It is cleared only in Saved.
            if (_saving || _saves.Count == 0) return;
            _saving = true;
            var faction = _saves.Dequeue();
            var files = ServiceLocator.GetService<FileIOWrapper>();

            // The write's completion routes into Saved with this faction, so each result is
            // matched to the faction that was written.
            void Written(System.Exception error) => Saved(faction, error);
            try
            {
                // Serialised before the asynchronous path lookup, so the file gets the order as it
                // was when this write started.
                var json = JsonUtility.ToJson(faction.Serialize(), true);
                Faction.GetCustomFactionPathAsync(faction, delegate(string path)
                {
                    // A faction with no path counts as a failed write and goes through the same
                    // revert.
                    if (path == null)
                    {
                        Saved(faction, new IOException("The faction has no saved path."));
                        return;
                    }

                    // Only a faction file that already exists is overwritten.
                    files.FileExists(path, FileHandlingFileType.CustomContent, delegate(bool exists)
                    {
                        // A file that doesn't exist is reported as a failure, so no new file is
                        // created here.
                        if (exists) files.WriteAllText(path, json, FileHandlingFileType.CustomContent, Written);
                        else Saved(faction, new FileNotFoundException("The faction has no saved file.", path));
                    });
                });
            }
            catch (System.Exception error) { Saved(faction, error); }
        }

        private void Saved(Faction faction, System.Exception error)
        {
            // Cleared before SaveNext so the queue can continue.
            _saving = false;
            if (error == null)
            {
                // Only the orderer whose faction is open may move the baseline, or
                // an edit of another faction would make this one look unchanged.
                if (faction == _faction) _saved = faction.Units;
            }
            else
            {
                // A failure of one write doesn't stop the queue, because SaveNext still runs
                // below.
                BetterTracingPlugin.LogPluginWarning($"Could not save the faction's unit order: {error.Message}");
                // Put the open faction and its display back to the last saved
                // order.
                if (faction == _faction)
                {
                    // Only the open faction is reverted. A failed write for a faction no longer
                    // shown is only logged.
                    faction.Units = _saved;
                    Arrange(_saved);
                }
            }
            SaveNext();
        }
    }
}
