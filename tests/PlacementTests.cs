// Tests of the shared persistence hub and jobs 37-41: saved custom units, the placement faction bar,
// faction unit order, the old Assassin Poof id and StayCombatFix-era extra fields.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using StayCombatFix.UnitMarker;
using TFBGames;
using UnityEngine;
using Xunit;
using static Tabs.PersistentHealth.Mod.Tests.PlacementKit;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class PlacementTests : GameTest
    {
        // The vanilla Assassin ability the mod found once; cleared so job 40 finds the one it adds.
        static readonly System.Reflection.FieldInfo PoofCache = AccessTools.Field(typeof(AssassinPoofCompatibility), "s_nativeAbility");

        static WeaponSlotSettings Slot(string key, float number, int id = 0) =>
            new WeaponSlotSettings { weaponMod = id == 0 ? 0 : ModId, weaponId = id, values = { new WeaponSettingValue { key = key, number = number } } };

        // Shared persistence hub: the data classes ride in the unit JSON (ToJson → FromJson → DeserializedUnit).
        [Fact]
        public void Hub_ModDataSurvivesTheUnitJson()
        {
            var unit = Unit("Hub", 1);
            UnitWeaponData.Set(unit, new UnitWeaponSettings { right = Slot("damage", 5f) });
            var abilities = new UnitAbilitySettings();
            abilities.Put(1, Slot("a:cooldown", 3f, 11));
            UnitAbilityData.Set(unit, abilities);

            string json = JsonUtility.ToJson(unit.SerializedUnit(), true);
            Assert.Contains("\"betterTracingWeapons\":", json);
            Assert.Contains("\"betterTracingAbilities\":", json);
            var record = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            UnitBlueprint loaded = Load(record);
            Assert.Equal(5f, UnitWeaponData.Get(loaded).right.values.Single().number);
            Assert.Equal(3f, UnitAbilityData.Get(loaded).At(1, Id(11)).values.Single().number);
            Assert.True(JsonHookTracking.ReadByHooks(loaded));

            // JSON without any mod key, read over the same record, leaves the next unit without mod data.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(Unit("Plain", 2).SerializedUnit()), record);
            loaded = Load(record);
            Assert.Null(UnitWeaponData.Get(loaded));
            Assert.Null(UnitAbilityData.Get(loaded));
            // A record the JSON hooks never saw does not count as read by them.
            Assert.False(JsonHookTracking.ReadByHooks(Load(new SerializedUnitBlueprint())));
        }

        // Job 37: lookups, user factions and the placement brush use the saved copy; SetCustomUnit re-reads the file.
        [Fact]
        public void Job37_LatestSavedCustomUnitIsUsedEverywhere()
        {
            var body = new GameObject("Body");
            var stale = Unit("Knight", 37, body);
            stale.SetCustomUnit(ModId, null);
            var archer = Unit("Archer", 38, body);
            archer.SetCustomUnit(ModId, null);
            var faction = Faction("Mine", 39, stale, archer);
            Db.AddUserFaction(faction);
            Db.LandfallContentDatabase.AddUnitBlueprint(stale);
            var saved = Unit("Knight", 37, body);
            UnitWeaponData.Set(saved, new UnitWeaponSettings { right = Slot("damage", 7f) });
            string path = null;
            try
            {
                path = Db.SaveUserUnitBlueprint(saved);
                Assert.Equal(new[] { saved, archer }, faction.Units);
                Assert.Same(saved, Db.GetUnitBlueprint(Id(37)));
                var brush = new UnitPlacementBrush();
                brush.SetUnitToSpawn(stale);
                Assert.Same(saved, brush.UnitToSpawn);

                // A unit built without the JSON hooks gets the mod's settings from its file once it is custom.
                var fresh = Unit("Knight", 37, body);
                fresh.SetCustomUnit(ModId, path);
                Assert.Equal(7f, UnitWeaponData.Get(fresh).right.values.Single().number);

                // A saved copy without a body is not used.
                Db.AddUserUnitBlueprint(Unit("Archer", 38));
                brush.SetUnitToSpawn(archer);
                Assert.Same(archer, brush.UnitToSpawn);
                Assert.Same(archer, faction.Units[1]);
            }
            finally
            {
                Forget(Db.LandfallContentDatabase, "m_unitBlueprints", Id(37));
                Forget(Db.UserContentDatabase, "m_factions", Id(39));
                Db.UserContentDatabase.RemoveUnitBlueprint(Id(37));
                Db.UserContentDatabase.RemoveUnitBlueprint(Id(38));
                if (path != null) File.Delete(path);
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        // Job 37 rule: a custom unit is swapped for its saved copy only when that copy has the same id and a body.
        [Fact]
        public void SavedUnitSelection_CurrentAndRefreshFaction()
        {
            var body = new GameObject("Body");
            try
            {
                var custom = Unit("A", 1, body);
                custom.SetCustomUnit(ModId, null);
                var copy = Unit("A", 1, body);
                Assert.Same(copy, SavedUnitSelection.Current(custom, id => copy));
                Assert.Same(custom, SavedUnitSelection.Current(custom, null));
                Assert.Same(custom, SavedUnitSelection.Current(custom, id => null));
                Assert.Same(custom, SavedUnitSelection.Current(custom, id => Unit("B", 2, body)));
                Assert.Same(custom, SavedUnitSelection.Current(custom, id => Unit("A", 1)));
                var stock = Unit("A", 1, body);
                Assert.Same(stock, SavedUnitSelection.Current(stock, id => copy));
                Assert.Null(SavedUnitSelection.Current(null, id => copy));

                var other = Unit("C", 3, body);
                other.SetCustomUnit(ModId, null);
                var otherCopy = Unit("C", 3, body);
                Func<DatabaseID, UnitBlueprint> saved = id => id == Id(1) ? copy : otherCopy;
                var faction = Faction("F", 4, custom, null, other);
                SavedUnitSelection.RefreshFaction(faction, Id(1), saved);
                Assert.Equal(new[] { copy, null, other }, faction.Units);
                SavedUnitSelection.RefreshFaction(faction, saved);
                Assert.Equal(new[] { copy, null, otherCopy }, faction.Units);
                SavedUnitSelection.RefreshFaction(null, saved);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        static FactionButton ButtonOf(PlacementUI ui, Faction faction) =>
            ui.FactionBar.FactionButtons.FirstOrDefault(button => button != null && button.faction == faction);

        // Job 38: a drifted button is re-anchored; a redraw asked for while the bar was hidden is done once it
        // shows, and the faction and unit chosen before are selected again.
        [Fact]
        public void Job38_FactionBarIsRepairedAndKeepsTheSelection()
        {
            var body = new GameObject("Body");
            UnitBlueprint a1 = Unit("A1", 381, body), b1 = Unit("B1", 382, body), b2 = Unit("B2", 383, body);
            var broken = Unit("Broken", 384, body);
            broken.HasMissingComponents = true;
            Faction a = Faction("A", 385, a1), b = Faction("B", 386, b1, b2), c = Faction("C", 387, broken);
            foreach (Faction faction in new[] { a, b, c }) Db.AddUserFaction(faction);
            var previous = ServiceLocator.GetService<GameStateManager>();
            var states = new GameStateManager();
            ServiceLocator.Register(states);
            var ui = new GameObject("Placement").AddComponent<PlacementUI>();
            try
            {
                ui.OnOpen();
                ui.EnterPlacementState();
                Assert.Null(ButtonOf(ui, c));
                ButtonOf(ui, b).Click();
                ui.SelectUnit(b2.Entity.GUID, ui.UnitLayoutGroup.GetUnitButton(b2.Entity.GUID));

                // Back from battle with A's button flung away and its spring stopped.
                FactionButton buttonA = ButtonOf(ui, a);
                buttonA.GetComponent<FactionButtonPhlerp>().enabled = false;
                buttonA.transform.position += new Vector3(5000f, 0f, 0f);
                states.EnterBattleState();
                ui.EnterPlacementState();
                EngineLoop.Run(5);
                Assert.Same(buttonA, ButtonOf(ui, a));
                Assert.Equal(buttonA.GetFollowTransform().position, buttonA.transform.position);
                Assert.True(buttonA.GetComponent<FactionButtonPhlerp>().enabled);

                // A redraw while the bar is hidden waits; meanwhile the selection moves to A.
                ui.FactionBar.gameObject.SetActive(false);
                ui.RedrawFactions();
                ui.SelectFaction(a.Entity.GUID, null);
                ui.SelectUnit(a1.Entity.GUID, null);
                Assert.Same(buttonA, ButtonOf(ui, a));
                ui.FactionBar.gameObject.SetActive(true);
                EngineLoop.Run(10);
                Assert.NotSame(buttonA, ButtonOf(ui, a));
                Assert.Same(b, ui.SelectedFaction);
                Assert.Same(b2, ui.brush.UnitToSpawn);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(ui.gameObject);
                foreach (int id in new[] { 385, 386, 387 }) Forget(Db.UserContentDatabase, "m_factions", Id(id));
                ServiceLocator.Register(previous);
                UnityEngine.Object.DestroyImmediate(body);
            }
        }

        // Job 39: the creator's pool is sorted and dragged, the faction saves that order, and the order the units were
        // added is kept beside it in <faction>/<id>/<id>.BetterTracingOrder.json; the grids lay their cells out again.
        [Fact]
        public void Job39_FactionCreatorSortsAndRemembersTheAddedOrder()
        {
            UnitBlueprint zed = Unit("Zed", 391, health: 300f), alpha = Unit("alpha", 392, health: 100f);
            var creator = new GameObject("Creator").AddComponent<FactionCreatorManager>();
            var files = ServiceLocator.GetService<FileIOWrapper>();
            CustomContentSideBar side = null;
            Faction faction = null;
            try
            {
                creator.Init();
                creator.AddNewUnit(zed);
                creator.AddNewUnit(alpha);
                Click(creator, "Alphabetical");
                Assert.Equal(new[] { alpha, zed }, creator.Units);
                AssertLaidOut(creator.FactionListParent);
                faction = creator.GetFaction();
                new CustomFactionHandler().SaveFaction(faction);
                string folder = Path.Combine(CustomContentFilePaths.FilePathFaction, faction.Entity.GUID.ToString());
                var file = JsonUtility.FromJson<SerializedFaction>(File.ReadAllText(Path.Combine(folder, faction.Entity.GUID + ".json")));
                Assert.Equal(new[] { alpha.Entity.GUID, zed.Entity.GUID }, file.m_units);
                string orderPath = Path.Combine(folder, faction.Entity.GUID + ".BetterTracingOrder.json");
                Assert.Equal(new[] { zed.Entity.GUID, alpha.Entity.GUID }, JsonUtility.FromJson<FactionAddedOrder>(File.ReadAllText(orderPath)).added);

                creator.LoadFaction(faction);
                Click(creator, "Order added");
                Assert.Equal(new[] { zed, alpha }, creator.Units);
                Click(creator, "Gold value");
                Assert.Equal(new[] { alpha, zed }, creator.Units);
                // Dragging the second unit onto the first cell puts it first.
                EngineLoop.Run(1);
                Ui.Drag(creator.FactionListParent.GetChild(1), creator.FactionListParent.GetChild(0).position);
                Assert.Equal(new[] { zed, alpha }, creator.Units);
                AssertLaidOut(creator.FactionListParent);

                // The side panel sorts the saved faction and writes its file.
                ServiceLocator.Register(new FileIOWrapper());
                side = new GameObject("Side").AddComponent<CustomContentSideBar>();
                side.ShowFaction(faction);
                Click(side, "Order added");
                Assert.Equal(new[] { zed, alpha }, faction.Units);
                AssertLaidOut(side.unitsGrid);
                file = JsonUtility.FromJson<SerializedFaction>(File.ReadAllText(Path.Combine(folder, faction.Entity.GUID + ".json")));
                Assert.Equal(new[] { zed.Entity.GUID, alpha.Entity.GUID }, file.m_units);

                // An order file naming a unit the faction no longer has skips that unit.
                var remembered = new FactionAddedOrder { added = new[] { Id(999), alpha.Entity.GUID, zed.Entity.GUID } };
                File.WriteAllText(orderPath, JsonUtility.ToJson(remembered));
                creator.LoadFaction(faction);
                Click(creator, "Order added");
                Assert.Equal(new[] { alpha, zed }, creator.Units);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(creator.gameObject);
                if (side != null) UnityEngine.Object.DestroyImmediate(side.gameObject);
                ServiceLocator.Register(files);
                if (faction != null)
                {
                    Forget(Db.UserContentDatabase, "m_factions", faction.Entity.GUID);
                    Directory.Delete(Path.Combine(CustomContentFilePaths.FilePathFaction, faction.Entity.GUID.ToString()), true);
                }
            }
        }

        // The grid's shown cells after the next frame: each on its own spot, in reading order by sibling index.
        private static void AssertLaidOut(Transform grid)
        {
            EngineLoop.Run(1);
            var spots = grid.Cast<RectTransform>().Where(cell => cell.gameObject.activeSelf).Select(cell => cell.anchoredPosition).ToArray();
            Assert.Equal(spots.Distinct().OrderByDescending(spot => spot.y).ThenBy(spot => spot.x), spots);
        }

        // Job 39 rule: remembered ids first (each as often as it is present), then the rest in their order.
        [Fact]
        public void FactionUnitOrder_ReconcileKeepsRememberedIdsThatArePresent()
        {
            Assert.Equal(new[] { "C", "A", "B" }, FactionUnitOrder.Reconcile(new[] { "C", "A", "Z" }, new[] { "A", "B", "C" }));
            Assert.Equal(new[] { "A", "B" }, FactionUnitOrder.Reconcile(null, new[] { "A", "B" }));
            Assert.Equal(new[] { "A", "B" }, FactionUnitOrder.Reconcile(new[] { "A", "A" }, new[] { "A", "B" }));
            Assert.Equal(new[] { "B", "B", "A" }, FactionUnitOrder.Reconcile(new[] { "B", "B" }, new[] { "B", "A", "B" }));
        }

        // Job 39 rule: each sort starts from the added order (units it doesn't name go last) and is stable.
        [Theory]
        [InlineData("Gold", "d,b,c,a")]
        [InlineData("Alphabetical", "c,b,a,d")]
        [InlineData("Added", "c,a,b,d")]
        public void FactionUnitOrder_Sorted(string sort, string expected)
        {
            var units = new[] { ("a", 200u, "beta"), ("b", 100u, "Alpha"), ("c", 200u, "alpha"), ("d", 50u, "delta") };
            var sorted = FactionUnitOrder.Sorted(units, new[] { "c", "a", "b", "x" }, u => u.Item1, u => u.Item2, u => u.Item3,
                (FactionUnitOrder.Sort)Enum.Parse(typeof(FactionUnitOrder.Sort), sort));
            Assert.Equal(expected, string.Join(",", sorted.Select(u => u.Item1)));
        }

        // Job 40: the old modded Assassin Poof id becomes the vanilla Assassin ability on load and on save.
        [Fact]
        public void Job40_OldAssassinPoofBecomesTheVanillaAbility()
        {
            PoofCache.SetValue(null, null);
            var legacy = AssassinPoofCompatibility.LegacyAbilityId;
            var poof = new GameObject("Assassin");
            poof.SetActive(false);
            var ability = poof.AddComponent<SpecialAbility>();
            poof.AddComponent<AssassinPoofEffect>();
            ability.Entity.GUID = new DatabaseID(DatabaseID._LANDFALL_CONTENT, 7007040);
            ability.Entity.Name = "Assassin";
            var oldPoof = new GameObject("Old poof");
            oldPoof.SetActive(false);
            oldPoof.AddComponent<SpecialAbility>().Entity.GUID = legacy;
            try
            {
                Db.LandfallContentDatabase.AddCombatMove(poof);
                var record = new SerializedUnitBlueprint { m_combatMoves = new[] { legacy, Id(400) } };
                UnitBlueprint loaded = Load(record);
                Assert.Equal(new[] { ability.Entity.GUID, Id(400) }, record.m_combatMoves);
                Assert.Same(poof, loaded.objectsToSpawnAsChildren[0]);
                // A record without an ability list loads as before.
                Assert.Empty(Load(new SerializedUnitBlueprint { m_combatMoves = null }).objectsToSpawnAsChildren);

                var unit = Unit("Assassin unit", 40);
                unit.objectsToSpawnAsChildren = new[] { oldPoof, poof };
                Assert.Equal(new[] { ability.Entity.GUID, ability.Entity.GUID }, unit.SerializedUnit().m_combatMoves);
            }
            finally
            {
                Forget(Db.LandfallContentDatabase, "m_combatMoves", ability.Entity.GUID);
                UnityEngine.Object.DestroyImmediate(poof);
                UnityEngine.Object.DestroyImmediate(oldPoof);
                PoofCache.SetValue(null, null);
            }
        }

        // Job 40 rule: every old id is replaced, unless the replacement is no real id.
        [Fact]
        public void ReplaceLegacyAbilityIds_ReplacesEveryOldIdWithAValidOne()
        {
            var legacy = AssassinPoofCompatibility.LegacyAbilityId;
            var data = new SerializedUnitBlueprint { m_combatMoves = new[] { legacy, Id(1), legacy } };
            AssassinPoofCompatibility.ReplaceLegacyAbilityIds(data, default);
            AssassinPoofCompatibility.ReplaceLegacyAbilityIds(data, legacy);
            Assert.Equal(new[] { legacy, Id(1), legacy }, data.m_combatMoves);
            AssassinPoofCompatibility.ReplaceLegacyAbilityIds(data, Id(2));
            Assert.Equal(new[] { Id(2), Id(1), Id(2) }, data.m_combatMoves);
            AssassinPoofCompatibility.ReplaceLegacyAbilityIds(new SerializedUnitBlueprint { m_combatMoves = null }, Id(2));
            AssassinPoofCompatibility.ReplaceLegacyAbilityIds(null, Id(2));
        }

        // Job 41: balance and spawners from the old extra fields, in a StayCombatFix record (found by its
        // type name) and in the unit file's JSON read into the game's own record; a StayCombatFix record
        // read from a newer file keeps its spawners; the legacy plug-in keeps its id, after the main one.
        [Fact]
        public void Job41_OldExtraFieldsGiveBalanceAndSpawners()
        {
            var record = new ExtraSerializedUnit { m_id = Id(41) };
            record.AddData("MoreStats.BalanceMultiplier", "2.5");
            record.AddData("MoreStats.Spawner.1", ModId + "|2|3|1");
            record.AddData("MoreStats.Spawner.0", ModId + "|1|2|0");
            record.AddData("MoreStats.Spawner.7", ModId + "|9|1|0");
            record.AddData("MoreStats.Spawner.2", "not a spawner");
            UnitBlueprint unit = Load(record);
            Assert.Equal(2.5f, unit.balanceMultiplier);
            Assert.Equal(new[] { ModId + "|1|2|0", ModId + "|2|3|1" }, SpawnerAbilityData.ExportLegacy(unit));

            string json = "{\"m_id\":{\"m_modID\":7007,\"m_ID\":42},\"extraFieldNames\":[\"BetterTracing.BalanceMultiplier\"," +
                "\"MoreStats.Spawner.0\"],\"extraFieldValues\":[\"500\",\"7007|5|4|1\"]}";
            unit = Load(JsonUtility.FromJson<SerializedUnitBlueprint>(json));
            Assert.Equal(100f, unit.balanceMultiplier);
            Assert.Equal(new[] { ModId + "|5|4|1" }, SpawnerAbilityData.ExportLegacy(unit));

            json = "{\"m_id\":{\"m_modID\":7007,\"m_ID\":43},\"betterTracingUnitStats\":{\"version\":1,\"spawners\":[\"7007|6|4|1\"]}}";
            unit = Load(JsonUtility.FromJson<ExtraSerializedUnit>(json));
            Assert.Equal(new[] { ModId + "|6|4|1" }, SpawnerAbilityData.ExportLegacy(unit));

            var ids = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.ToList();
            Assert.True(ids.IndexOf("ixmeren.tabs.better_tracing") < ids.IndexOf("ixmeren.tabs.more_stats"));
            Assert.IsType<MoreStatsPlugin>(BepInEx.Bootstrap.Chainloader.PluginInfos["ixmeren.tabs.more_stats"].Instance);
        }
    }
}
