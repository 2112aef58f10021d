// Jobs 24-29 (riders and formations) and their share of the persistence hub, tested through the
// unit editor's stand-in, unit spawning, costs and unit files; then the rules those jobs rest on.
using System;
using System.IO;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using Xunit;
using static Landfall.TABS.MountPos.MountType;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class FormationTests : GameTest
    {
        private static string[] RiderNames(Transform overlay) =>
            overlay.GetComponentsInChildren<TMP_Text>().Where(text => text.name == "RiderName").Select(text => text.text).ToArray();

        // Job 24: MULTI RIDER lists each seat; riders chosen for two seats and swapped by a drag are
        // saved with the unit and ride along when it spawns.
        [Fact]
        public void Job24_MultiRiderSeatsAreChosenSwappedAndSpawned()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit, Hold);
            var human = world.Body("Human");
            world.Unit("Archer", human);
            world.Unit("Knight", human);
            var manager = world.Editor(horse, human);
            Assert.Equal("MULTI RIDER\n0 / 2", Ui.Label(Ui.Button(manager, "MULTI RIDER")));
            Ui.Click(manager, "MULTI RIDER");
            var overlay = Ui.Find(manager.UIManager, "MultiRiderOverlay");
            Assert.Equal(new[] { "EMPTY  ·  SIT", "EMPTY  ·  CARRY" }, RiderNames(overlay));
            foreach (var (slot, unit) in new[] { (0, "Archer"), (1, "Knight") })
            {
                Ui.ClickNamed(overlay, "Slot" + slot);
                Ui.Click(overlay, "CHOOSE UNIT");
                Ui.Pick(manager, unit);
            }
            Assert.Equal(new[] { "Archer  ·  SIT", "Knight  ·  CARRY" }, RiderNames(overlay));
            // A drop beside the seats changes nothing; a drop on the other seat swaps the riders.
            Ui.Drag(Ui.Find(overlay, "FixedSlot0"), new Vector3(5000f, 5000f, 0f));
            Assert.Equal(new[] { "Archer  ·  SIT", "Knight  ·  CARRY" }, RiderNames(overlay));
            Ui.Drag(Ui.Find(overlay, "FixedSlot0"), Ui.Find(overlay, "FixedSlot1").position);
            Assert.Equal(new[] { "Knight  ·  SIT", "Archer  ·  CARRY" }, RiderNames(overlay));
            Ui.Click(overlay, "SAVE RIDERS");
            EngineLoop.Run(1);
            Assert.Equal("MULTI RIDER\n2 / 2", Ui.Label(Ui.Button(manager, "MULTI RIDER")));

            var spawned = world.Spawn(world.Track(manager.GetBlueprint()));
            Assert.Equal(new[] { "Knight", "Archer" }, spawned.Skip(1).Select(unit => unit.unitBlueprint.Name));
            Assert.All(spawned.Skip(1), unit => Assert.True(unit.IsRider));
        }

        // Job 25: a rider seat and an added unit open as private drafts with the mod's Back/Save bar,
        // and Back returns to the parent with the saved draft in its place.
        [Fact]
        public void Job25_RiderSlotAndCompanionAreEditedPrivatelyAndReturnToTheParent()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit, Hold);
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human);
            world.Unit("Knight", human);
            var manager = world.Editor(horse, human);
            var page = manager.UIManager.UnitPage;
            // The native rider Edit with no rider to edit opens nothing.
            Ui.Click(Ui.Find(page, "ContentCheat"), "EDIT UNIT");
            Assert.Null(page.transform.Find("BetterTracingRiderActions"));

            Ui.Click(manager, "MULTI RIDER");
            var overlay = Ui.Find(manager.UIManager, "MultiRiderOverlay");
            Ui.Click(overlay, "CHOOSE UNIT");
            Ui.Pick(manager, "Archer");
            Ui.Click(Ui.Find(overlay, "Slot0"), "EDIT UNIT");
            AssertDraftOpen(manager, "Archer");
            Ui.Stat(manager.UIManager.StatsPage, "Health", "321");
            SaveAndGoBack(manager);
            Assert.Contains("Rider updated", Ui.Find(overlay, "Status").GetComponent<TMP_Text>().text);
            Ui.Click(overlay, "SAVE RIDERS");

            Ui.ClickNamed(manager, "AddUnit");
            Ui.Pick(manager, "Knight");
            Ui.Click(Ui.Find(manager, "AddedUnit0"), "STATS");
            AssertDraftOpen(manager, "Knight");
            Ui.Stat(manager.UIManager.StatsPage, "Health", "222");
            SaveAndGoBack(manager);

            var parent = world.Track(manager.GetBlueprint());
            Assert.Equal(horse, parent.UnitBase);
            Assert.Equal(321f, parent.UnitRiders[0].health);
            Assert.Equal(100f, archer.health);
            var member = UnitFormationData.Get(parent).units.Single();
            Assert.Equal(222f, UnitFormationData.ResolveMember(member).health);
            Assert.True(page.exitButton.activeSelf);
        }

        // Job 26: UNIT FORMATION adds two units in default slots; the board moves one, turns it and
        // moves the placement block, a bad number keeps the board open, and SAVE POSITIONS keeps the
        // layout, which the group preview then shows around the edited unit.
        [Fact]
        public void Job26_FormationEditorAddsUnitsAndSavesTheirPositions()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            world.Unit("Archer", human);
            world.Unit("Knight", human);
            var manager = world.Editor(human);
            foreach (var unit in new[] { "Archer", "Knight" })
            {
                Ui.ClickNamed(manager, "AddUnit");
                Ui.Pick(manager, unit);
            }
            Assert.Equal("2 ADDED", Ui.Find(manager, "Count").GetComponent<TMP_Text>().text);
            var formation = UnitFormationData.ForEditor(manager);
            Assert.Equal(new[] { new Vector3(1.8f, 0f, 0f), new Vector3(-1.8f, 0f, 0f) }, formation.units.Select(member => member.LocalPosition));

            Ui.Click(manager, "MOVE UNITS");
            var board = Ui.Find(manager.UIManager, "BetterTracingFormationEditor");
            Ui.ClickNamed(board, "Unit1");
            Ui.Type(board, "LeftRight", "-3");
            Ui.Type(board, "Facing", "-90");
            Ui.Click(board, "MOVE PLACEMENT BLOCK");
            Ui.Type(board, "BackFront", "2");
            Ui.Click(board, "+");
            Ui.Type(board, "LeftRight", "abc");
            Ui.Click(board, "SAVE POSITIONS");
            Assert.True(board.gameObject.activeSelf);
            Assert.Equal(-1.8f, formation.units[1].right);
            Ui.Type(board, "LeftRight", "0");
            Ui.Click(board, "SAVE POSITIONS");
            Assert.False(board.gameObject.activeSelf);

            formation = UnitFormationData.ForEditor(manager);
            Assert.Equal((-3f, 270f), (formation.units[1].right, formation.units[1].rotation));
            Assert.Equal((true, 2f), (formation.customPlacement, formation.placementForward));
            EngineLoop.Run(5);
            var preview = UnityEngine.Object.FindObjectsOfType<Unit>().Where(unit => unit.IsFrozen).ToArray();
            Assert.Equal(new[] { ("Archer", new Vector3(1.8f, 0f, 0f)), ("Knight", new Vector3(-3f, 0f, 0f)) },
                preview.Select(unit => (unit.unitBlueprint.Name, unit.transform.position)).OrderBy(item => item.Name));
        }

        // Job 27: placing a leader spawns its companions in their slots, its cost includes them,
        // freezing it freezes them, and removing one removes the group; a companion whose unit is
        // gone is skipped with a warning.
        [Fact]
        public void Job27_PlacedLeaderBringsItsGroupAndItsCost()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            var leader = world.Blueprint("Leader", human, 100f);
            var missing = FormationWorld.NewId();
            UnitFormationData.Set(leader, new UnitFormation
            {
                units =
                {
                    new FormationMember { unit = world.Unit("Archer", human, 50f).Entity.GUID, right = 2f, forward = 1f, rotation = 90f },
                    new FormationMember { unit = missing, right = 5f },
                    new FormationMember { unit = world.Unit("Knight", human, 70f).Entity.GUID, right = -2f }
                }
            });
            Assert.Equal(220u, leader.GetUnitCost());

            var brush = new Landfall.TABS.UnitPlacement.UnitPlacementBrush { Team = Team.Blue };
            brush.SetUnitToSpawn(leader);
            var placed = brush.Behaviour.Place(new Vector3(10f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            var group = placed.spawnedObjects.Select(item => world.Track(item).GetComponent<Unit>()).ToArray();
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Missing companion " + missing));
            Assert.Equal(new[] { "Leader", "Archer", "Knight" }, group.Select(unit => unit.unitBlueprint.Name));
            Assert.Equal(0f, Vector3.Distance(new Vector3(11f, 0f, -2f), group[1].transform.position), 4);
            Assert.Equal(0f, Vector3.Distance(new Vector3(10f, 0f, 2f), group[2].transform.position), 4);
            Assert.Equal(180f, group[1].transform.rotation.eulerAngles.y, 3);
            Assert.All(group.Skip(1), unit => Assert.Equal(placed, unit.GetComponent<FormationCompanion>().Owner));
            Assert.Equal(3, brush.Behaviour.UnitBoxes.Count);
            placed.FreezeBody();
            Assert.All(group, unit => Assert.True(unit.IsFrozen));

            brush.RemoveUnit(group[2]);
            EngineLoop.Run(1);
            Assert.All(group, unit => Assert.True(unit == null));
        }

        // Job 28: ALL STATS gives every added unit the stats chosen once, and their spawned units
        // carry them; with no added unit it opens nothing.
        [Fact]
        public void Job28_AllStatsOverrideEveryCompanion()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human, 50f);
            world.Unit("Knight", human, 70f);
            var manager = world.Editor(human);
            Ui.Click(manager, "ALL STATS");
            Assert.Null(manager.UIManager.GetComponentsInChildren<UnitFormationStatsPage>(true).FirstOrDefault());
            foreach (var unit in new[] { "Archer", "Knight" })
            {
                Ui.ClickNamed(manager, "AddUnit");
                Ui.Pick(manager, unit);
            }
            Ui.Click(manager, "ALL STATS");
            var page = manager.UIManager.GetComponentInChildren<UnitFormationStatsPage>();
            Assert.Contains("2 ADDED UNITS", Ui.Find(page, "StatsHeading").GetComponent<TMP_Text>().text);
            Ui.Stat(page, "Health", "250");
            Ui.Stat(page, "Damage", "3");
            Ui.Click(page, "SAVE");
            EngineLoop.Run(1);
            Assert.True(page == null);

            var spawned = world.Spawn(world.Track(manager.GetBlueprint()));
            Assert.Equal(new[] { ("Archer", 250f, 3f), ("Knight", 250f, 3f) },
                spawned.Skip(1).Select(unit => (unit.unitBlueprint.Name, unit.unitBlueprint.health, unit.unitBlueprint.damageMultiplier)));
            Assert.Equal(50f, archer.health);
        }

        // Job 29: a spawner that uses its root's weapon gives each converted unit the weapon and
        // weapon settings of the unit it came from and keeps its own blueprint; one that does not
        // use the root's weapon spawns the plain unit.
        [Fact]
        public void Job29_ConvertedSpawnsCarryTheirRootsWeapons()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            human.AddComponent<HoldingHandler>();
            var zombie = world.Blueprint("Zombie", human);
            var previous = ServiceLocator.GetService<Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector>();
            var collector = new Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector();
            ServiceLocator.Register(collector);
            try
            {
                foreach (var (weapon, useRoot) in new[] { ("Sword", true), ("Bow", true), ("Axe", false) })
                {
                    var root = world.Blueprint("Root", human);
                    root.RightWeapon = world.Track(new GameObject(weapon));
                    root.RightWeapon.AddComponent<WeaponItem>();
                    root.damageMultiplier = 2f;
                    UnitWeaponData.Set(root, new UnitWeaponSettings { right = new WeaponSlotSettings { values = { new WeaponSettingValue { key = "w:damage", number = 40f } } } });
                    var rootUnit = world.Spawn(root)[0];
                    var spawner = new GameObject("Spawner").AddComponent<UnitSpawner>();
                    spawner.transform.SetParent(rootUnit.transform, false);
                    spawner.unitBlueprint = zombie;
                    spawner.useRootWeapon = useRoot;
                    spawner.spawnWithRootScaleAndMass = true;
                    EngineLoop.Run(1);
                    spawner.Spawn();
                    var converted = UnityEngine.Object.FindObjectsOfType<Unit>().Single(unit => unit.unitBlueprint?.Name == "Zombie");
                    world.Track(converted.gameObject);
                    Assert.Equal(useRoot, converted.GetComponentsInChildren<WeaponItem>().Any(item => item.name.StartsWith(weapon)));
                    Assert.Equal(useRoot ? 40f : (float?)null, UnitWeaponData.Get(converted.unitBlueprint)?.right.values[0].number);
                    Assert.Equal(useRoot ? 2f : 1f, converted.unitBlueprint.damageMultiplier);
                    Assert.Same(zombie, spawner.unitBlueprint);
                    UnityEngine.Object.DestroyImmediate(converted.gameObject);
                }
                Assert.Null(zombie.RightWeapon);
            }
            finally
            {
                collector.CleanUp();
                ServiceLocator.Register(previous);
            }
        }

        private static void AssertDraftOpen(UnitEditorManager manager, string name)
        {
            Assert.Equal(name, manager.UIManager.GetUnitName());
            var bar = manager.UIManager.UnitPage.transform.Find("BetterTracingRiderActions");
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal(new[] { "BACK", "SAVE" }, bar.GetComponentsInChildren<UnityEngine.UI.Button>().Select(Ui.Label));
            Assert.False(manager.UIManager.UnitPage.backButton.activeSelf);
        }

        private static void SaveAndGoBack(UnitEditorManager manager)
        {
            var bar = Ui.Find(manager.UIManager.UnitPage, "BetterTracingRiderActions");
            Ui.Click(bar, "SAVE");
            Assert.Equal("SAVED", Ui.Label(Ui.Find(bar, "Save")));
            Ui.Click(bar, "BACK");
            Assert.False(bar.gameObject.activeSelf);
        }
    }
}
