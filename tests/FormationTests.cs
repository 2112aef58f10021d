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
    /// <summary>
    /// Most tests here build a FormationWorld in a using declaration, so the bodies, user units and
    /// editor objects they register are removed when the method ends, even when an assert throws;
    /// the rules tests from UnitRiderSettings onward mostly work on plain objects.
    /// </summary>
    public sealed class FormationTests : GameTest
    {
        /// <summary>
        /// Collects the text of every active TMP_Text named RiderName under the overlay, in
        /// hierarchy order; the tests compare ordered arrays, so seat rows must stay in seat order.
        /// </summary>
        private static string[] RiderNames(Transform overlay) =>
            overlay.GetComponentsInChildren<TMP_Text>().Where(text => text.name == "RiderName").Select(text => text.text).ToArray();

        // Job 24: MULTI RIDER lists each seat; riders chosen for two seats and swapped by a drag are
        // saved with the unit and ride along when it spawns.
        [Fact]
        public void Job24_MultiRiderSeatsAreChosenSwappedAndSpawned()
        {
            // Disposal at the end of the method removes both user units and destroys the tracked
            // bodies and editor.
            using var world = new FormationWorld();
            // Two seats: seat 0 is Sit at local (0.5, 1.5, 1) and seat 1 is Hold at (-0.5, 1.5,
            // 0), from the alternating x and falling z in Body.
            var horse = world.Body("Horse", Sit, Hold);
            var human = world.Body("Human");
            // Both units go into the user's units so the list screen opened by CHOOSE UNIT can
            // offer them.
            world.Unit("Archer", human);
            world.Unit("Knight", human);
            // The first body given, Horse, is the one the new unit starts on, which is why the
            // rider button counts two seats.
            var manager = world.Editor(horse, human);
            // The label reads filled seats over seat count: none of the two seats has a rider yet.
            Assert.Equal("MULTI RIDER\n0 / 2", Ui.Label(Ui.Button(manager, "MULTI RIDER")));
            Ui.Click(manager, "MULTI RIDER");
            var overlay = Ui.Find(manager.UIManager, "MultiRiderOverlay");
            // A Hold seat is shown as CARRY, and an empty seat as EMPTY before its type.
            Assert.Equal(new[] { "EMPTY  ·  SIT", "EMPTY  ·  CARRY" }, RiderNames(overlay));
            foreach (var (slot, unit) in new[] { (0, "Archer"), (1, "Knight") })
            {
                // Selecting the slot first makes CHOOSE UNIT fill that seat rather than another.
                Ui.ClickNamed(overlay, "Slot" + slot);
                Ui.Click(overlay, "CHOOSE UNIT");
                // Pick runs three frames so the list screen has spawned its cells before the named
                // one is clicked.
                Ui.Pick(manager, unit);
            }
            Assert.Equal(new[] { "Archer  ·  SIT", "Knight  ·  CARRY" }, RiderNames(overlay));
            // A drop beside the seats changes nothing; a drop on the other seat swaps the riders.
            Ui.Drag(Ui.Find(overlay, "FixedSlot0"), new Vector3(5000f, 5000f, 0f));
            // The drop point lies far off any seat, so the order must be unchanged.
            Assert.Equal(new[] { "Archer  ·  SIT", "Knight  ·  CARRY" }, RiderNames(overlay));
            // Dropping at FixedSlot1's own position lands on the second seat and swaps the two
            // riders.
            Ui.Drag(Ui.Find(overlay, "FixedSlot0"), Ui.Find(overlay, "FixedSlot1").position);
            Assert.Equal(new[] { "Knight  ·  SIT", "Archer  ·  CARRY" }, RiderNames(overlay));
            Ui.Click(overlay, "SAVE RIDERS");
            // The label on the MULTI RIDER button is only checked after one frame has run.
            EngineLoop.Run(1);
            Assert.Equal("MULTI RIDER\n2 / 2", Ui.Label(Ui.Button(manager, "MULTI RIDER")));

            // The built blueprint is tracked so Dispose destroys it with the units it spawns.
            var spawned = world.Spawn(world.Track(manager.GetBlueprint()));
            // Spawn returns the mount first and then its riders in seat order, so after the swap
            // Knight rides seat 0 and Archer seat 1.
            Assert.Equal(new[] { "Knight", "Archer" }, spawned.Skip(1).Select(unit => unit.unitBlueprint.Name));
            Assert.All(spawned.Skip(1), unit => Assert.True(unit.IsRider));
        }

        // Job 25: a rider seat and an added unit open as private drafts with the mod's Back/Save bar,
        // and Back returns to the parent with the saved draft in its place.
        [Fact]
        public void Job25_RiderSlotAndCompanionAreEditedPrivatelyAndReturnToTheParent()
        {
            // Same horse and human set-up as Job 24, but here the riders are edited rather than
            // only seated.
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit, Hold);
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human);
            world.Unit("Knight", human);
            var manager = world.Editor(horse, human);
            // The unit page carries the native Back and Exit buttons that the draft bar hides and
            // restores.
            var page = manager.UIManager.UnitPage;
            // The native rider Edit with no rider to edit opens nothing.
            Ui.Click(Ui.Find(page, "ContentCheat"), "EDIT UNIT");
            // No rider action bar exists, because the Edit click found no rider to open.
            Assert.Null(page.transform.Find("BetterTracingRiderActions"));
            // The native Back button stays hidden when nothing opened.
            Assert.False(page.backButton.activeSelf);

            // Seat 0 is selected by default here, so CHOOSE UNIT fills it without a slot click.
            Ui.Click(manager, "MULTI RIDER");
            var overlay = Ui.Find(manager.UIManager, "MultiRiderOverlay");
            Ui.Click(overlay, "CHOOSE UNIT");
            Ui.Pick(manager, "Archer");
            Ui.Click(Ui.Find(overlay, "Slot0"), "EDIT UNIT");
            // The editor now shows Archer, with the BACK and SAVE bar up and the native Back
            // button hidden.
            AssertDraftOpen(manager, "Archer");
            Ui.Stat(manager.UIManager.StatsPage, "Health", "321");
            SaveAndGoBack(manager);
            // The overlay's status line reports that the rider changed.
            Assert.Contains("Rider updated", Ui.Find(overlay, "Status").GetComponent<TMP_Text>().text);
            // SAVE RIDERS keeps the edited seat before the added-unit part begins.
            Ui.Click(overlay, "SAVE RIDERS");

            // AddUnit opens the list screen that Pick then chooses from.
            Ui.ClickNamed(manager, "AddUnit");
            Ui.Pick(manager, "Knight");
            // The STATS button of the first added unit opens that companion as a draft.
            Ui.Click(Ui.Find(manager, "AddedUnit0"), "STATS");
            AssertDraftOpen(manager, "Knight");
            Ui.Stat(manager.UIManager.StatsPage, "Health", "222");
            // After BACK the editor is on the parent unit again, which GetBlueprint then reads.
            SaveAndGoBack(manager);

            var parent = world.Track(manager.GetBlueprint());
            // Going back restores the parent's own body, the horse, not the rider's body.
            Assert.Equal(horse, parent.UnitBase);
            Assert.Equal(321f, parent.UnitRiders[0].health);
            // The rider's 321 lives on the parent's seat copy; the shared Archer unit is untouched
            // at 100.
            Assert.Equal(100f, archer.health);
            var member = UnitFormationData.Get(parent).units.Single();
            // The formation's single member resolves to a unit carrying the saved 222 health.
            Assert.Equal(222f, UnitFormationData.ResolveMember(member).health);
            // With every draft closed, the native Exit button is shown again.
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
            // Only the human body is offered, so the edited unit has no seats and only formations
            // apply.
            var manager = world.Editor(human);
            foreach (var unit in new[] { "Archer", "Knight" })
            {
                Ui.ClickNamed(manager, "AddUnit");
                Ui.Pick(manager, unit);
            }
            Assert.Equal("2 ADDED", Ui.Find(manager, "Count").GetComponent<TMP_Text>().text);
            var formation = UnitFormationData.ForEditor(manager);
            // Default slots alternate sides: the first added unit goes 1.8 to the right, the
            // second 1.8 to the left, both on the same row.
            Assert.Equal(new[] { new Vector3(1.8f, 0f, 0f), new Vector3(-1.8f, 0f, 0f) }, formation.units.Select(member => member.LocalPosition));

            Ui.Click(manager, "MOVE UNITS");
            // The board is the formation editor panel that MOVE UNITS opens.
            var board = Ui.Find(manager.UIManager, "BetterTracingFormationEditor");
            // A drag moves the pin with the pointer, at the board's pixels per metre (then it is typed back).
            var pin = (RectTransform)Ui.Find(board, "Companion0");
            // Pixels per metre: the pin's anchored x holds its 1.8 m offset, so dividing by 1.8
            // gives the board scale.
            var scale = pin.anchoredPosition.x / 1.8f;
            // The target is 60 world units to the right of the pin's current position.
            var to = pin.position + new Vector3(60f, 0f, 0f);
            Ui.Drag(pin, to);
            // The pin must follow the pointer to within an eighth of a metre, converted to pixels
            // by the scale.
            Assert.Equal(to.x, pin.position.x, .125f * scale);
            Ui.Type(board, "LeftRight", "1.8");
            // Selects the second added unit, so the next typed values apply to Knight.
            Ui.ClickNamed(board, "Unit1");
            Ui.Type(board, "LeftRight", "-3");
            Ui.Type(board, "Facing", "-90");
            Ui.Click(board, "MOVE PLACEMENT BLOCK");
            Ui.Type(board, "BackFront", "2");
            var view = Ui.Find(board, "Scale").GetComponent<TMP_Text>().text;
            Ui.Click(board, "+");
            // The + button zooms, so the Scale text must differ from before.
            Assert.NotEqual(view, Ui.Find(board, "Scale").GetComponent<TMP_Text>().text);
            Ui.Type(board, "LeftRight", "abc");
            // With "abc" in a field the save is refused and the board stays open.
            Ui.Click(board, "SAVE POSITIONS");
            Assert.True(board.gameObject.activeSelf);
            // A refused save writes nothing: the member still holds -1.8, although -3 was typed
            // for it.
            Assert.Equal(-1.8f, formation.units[1].right);
            // A valid number clears the error so the next save goes through and closes the board.
            Ui.Type(board, "LeftRight", "0");
            Ui.Click(board, "SAVE POSITIONS");
            Assert.False(board.gameObject.activeSelf);

            // Read again because the save is checked on the formation the editor now holds.
            formation = UnitFormationData.ForEditor(manager);
            Assert.Equal((-3f, 270f), (formation.units[1].right, formation.units[1].rotation));
            Assert.Equal((true, 2f), (formation.customPlacement, formation.placementForward));
            // Five frames give the group preview time to spawn the companions.
            EngineLoop.Run(5);
            var preview = UnityEngine.Object.FindObjectsOfType<Unit>().Where(unit => unit.unitBlueprint?.Name is "Archer" or "Knight").ToArray();
            // Sorting by name makes the check independent of preview spawn order: Archer at its
            // restored 1.8, Knight at the saved -3.
            Assert.Equal(new[] { ("Archer", new Vector3(1.8f, 0f, 0f)), ("Knight", new Vector3(-3f, 0f, 0f)) },
                preview.Select(unit => (unit.unitBlueprint.Name, unit.transform.position)).OrderBy(item => item.Name));
        }

        // Job 27: placing a leader spawns its companions in their slots on the ground, its cost includes them,
        // freezing it freezes them, and removing one removes the group; a companion whose unit is
        // gone is skipped with a warning.
        [Fact]
        public void Job27_PlacedLeaderBringsItsGroupAndItsCost()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            // Blueprint, not Unit: the leader is never listed among the user's units.
            var leader = world.Blueprint("Leader", human, 100f);
            // This id is made but never registered, so no unit can be found for it.
            var missing = FormationWorld.NewId();
            // The middle member points at the missing id and must be skipped both in cost and in
            // spawning.
            UnitFormationData.Set(leader, new UnitFormation
            {
                units =
                {
                    new FormationMember { unit = world.Unit("Archer", human, 50f).Entity.GUID, right = 2f, forward = 1f, rotation = 90f },
                    new FormationMember { unit = missing, right = 5f },
                    new FormationMember { unit = world.Unit("Knight", human, 70f).Entity.GUID, right = -2f }
                }
            });
            // The cost covers the leader and its two found companions; the missing member adds
            // nothing.
            Assert.Equal(220u, leader.GetUnitCost());

            // The Archer's slot lies over a step half a metre above the floor.
            world.Track(BattleTestKit.Floor().gameObject);
            // The box is centred at y 0.25 and is 0.5 tall, so its top is at 0.5 over (11, -2).
            world.Track(BattleTestKit.Box("Step", new Vector3(11f, 0.25f, -2f), new Vector3(1f, 0.5f, 1f)).gameObject);
            var brush = new Landfall.TABS.UnitPlacement.UnitPlacementBrush { Team = Team.Blue };
            brush.SetUnitToSpawn(leader);
            // The leader faces 90 degrees, so a slot's right axis points to world -z and its
            // forward axis to world +x.
            var placed = brush.Behaviour.Place(new Vector3(10f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
            var group = placed.spawnedObjects.Select(item => world.Track(item).GetComponent<Unit>()).ToArray();
            // The log must name the missing id when that member is skipped.
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, line => line.Contains("Missing companion " + missing));
            // Leader first, then the companions in member order with the missing one left out.
            Assert.Equal(new[] { "Leader", "Archer", "Knight" }, group.Select(unit => unit.unitBlueprint.Name));
            // Archer's right 2 and forward 1 turn into (1, 0, -2); added to (10, 0, 0) that is
            // (11, 0, -2), and the step raises it to y 0.5.
            Assert.Equal(0f, Vector3.Distance(new Vector3(11f, 0.5f, -2f), group[1].transform.position), 4);
            // Knight's right -2 becomes +2 on z, so it stands at (10, 0, 2) on the floor.
            Assert.Equal(0f, Vector3.Distance(new Vector3(10f, 0f, 2f), group[2].transform.position), 4);
            // The member's 90-degree turn is added to the leader's 90, giving a yaw of 180.
            Assert.Equal(180f, group[1].transform.rotation.eulerAngles.y, 3);
            // Each companion's FormationCompanion points back to the placed leader's object.
            Assert.All(group.Skip(1), unit => Assert.Equal(placed, unit.GetComponent<FormationCompanion>().Owner));
            // One placement box for each unit in the group: leader and two companions.
            Assert.Equal(3, brush.Behaviour.UnitBoxes.Count);
            // Each unit gets a moving Rigidbody so the freeze has something to stop.
            foreach (var unit in group) unit.gameObject.AddComponent<Rigidbody>().velocity = Vector3.up;
            placed.FreezeBody();
            Assert.All(group, unit => Assert.Equal(Vector3.zero, unit.GetComponent<Rigidbody>().velocity));

            // Removing just Knight must take the whole group with it.
            brush.RemoveUnit(group[2]);
            // Destroy takes effect after a frame; Unity's == null then reports the destroyed
            // units.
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
            // With no added unit ALL STATS opens nothing, and no stats page exists.
            Ui.Click(manager, "ALL STATS");
            Assert.Null(manager.UIManager.GetComponentsInChildren<UnitFormationStatsPage>(true).FirstOrDefault());
            foreach (var unit in new[] { "Archer", "Knight" })
            {
                Ui.ClickNamed(manager, "AddUnit");
                Ui.Pick(manager, unit);
            }
            Ui.Click(manager, "ALL STATS");
            // Without includeInactive this finds only an active page, so the page must be open.
            var page = manager.UIManager.GetComponentInChildren<UnitFormationStatsPage>();
            // The heading counts the added units it will apply to.
            Assert.Contains("2 ADDED UNITS", Ui.Find(page, "StatsHeading").GetComponent<TMP_Text>().text);
            Ui.Stat(page, "Health", "250");
            Ui.Stat(page, "Damage", "3");
            Ui.Click(page, "SAVE");
            EngineLoop.Run(1);
            // After SAVE and one frame the page object is destroyed, which Unity's == null
            // reports.
            Assert.True(page == null);

            var spawned = world.Spawn(world.Track(manager.GetBlueprint()));
            // Both companions carry the 250 health and 3 damage chosen once, whatever their own
            // stats were.
            Assert.Equal(new[] { ("Archer", 250f, 3f), ("Knight", 250f, 3f) },
                spawned.Skip(1).Select(unit => (unit.unitBlueprint.Name, unit.unitBlueprint.health, unit.unitBlueprint.damageMultiplier)));
            // The registered Archer keeps its own 50; the override lives on the formation.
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
            // Units spawned from this body carry a HoldingHandler, which the weapon checks below
            // look at.
            human.AddComponent<HoldingHandler>();
            var zombie = world.Blueprint("Zombie", human);
            // The current collector is kept so the finally block can put it back after the test's
            // own one is cleaned up.
            var previous = ServiceLocator.GetService<Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector>();
            var collector = new Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector();
            ServiceLocator.Register(collector);
            try
            {
                // Sword and Bow take the root's weapon; Axe's spawner does not, so its zombie must
                // come out plain.
                foreach (var (weapon, useRoot) in new[] { ("Sword", true), ("Bow", true), ("Axe", false) })
                {
                    var root = world.Blueprint("Root", human);
                    root.RightWeapon = world.Track(new GameObject(weapon));
                    root.RightWeapon.AddComponent<WeaponItem>();
                    root.damageMultiplier = 2f;
                    // A weapon setting of 40 on the right slot, which a converted unit is expected
                    // to inherit along with the 2x damage.
                    UnitWeaponData.Set(root, new UnitWeaponSettings { right = new WeaponSlotSettings { values = { new WeaponSettingValue { key = "w:damage", number = 40f } } } });
                    var rootUnit = world.Spawn(root)[0];
                    var spawner = new GameObject("Spawner").AddComponent<UnitSpawner>();
                    // Parenting the spawner under the spawned root unit makes that unit its root.
                    spawner.transform.SetParent(rootUnit.transform, false);
                    spawner.unitBlueprint = zombie;
                    spawner.useRootWeapon = useRoot;
                    spawner.spawnWithRootScaleAndMass = true;
                    // One frame runs between parenting the spawner and calling Spawn.
                    EngineLoop.Run(1);
                    spawner.Spawn();
                    // Exactly one Zombie exists each round because the previous round's one is
                    // destroyed at the end of the loop.
                    var converted = UnityEngine.Object.FindObjectsOfType<Unit>().Single(unit => unit.unitBlueprint?.Name == "Zombie");
                    world.Track(converted.gameObject);
                    // Only spawners using the root weapon give the zombie a weapon named after the
                    // root's.
                    Assert.Equal(useRoot, converted.GetComponentsInChildren<WeaponItem>().Any(item => item.name.StartsWith(weapon)));
                    Assert.Equal(useRoot ? 40f : (float?)null, UnitWeaponData.Get(converted.unitBlueprint)?.right.values[0].number);
                    // Without the root's weapon the zombie keeps a damage multiplier of 1 rather
                    // than the root's 2.
                    Assert.Equal(useRoot ? 2f : 1f, converted.unitBlueprint.damageMultiplier);
                    // The spawner still points at the shared Zombie blueprint; a converted unit
                    // gets its settings elsewhere.
                    Assert.Same(zombie, spawner.unitBlueprint);
                    UnityEngine.Object.DestroyImmediate(converted.gameObject);
                }
                // After all three rounds the shared blueprint has no right weapon.
                Assert.Null(zombie.RightWeapon);
            }
            finally
            {
                // Runs the test collector's clean-up before the earlier service is registered
                // again.
                collector.CleanUp();
                ServiceLocator.Register(previous);
            }
        }

        // Persistence hub (formations and riders): a unit file keeps the formation, a private
        // copy's captured stats and the rider seats, and reading it back restores them; a
        // formation payload of another version is left out.
        [Fact]
        public void Hub_FormationCopyStatsAndRidersAreSavedWithTheUnitFile()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit, Hold);
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human);
            var knight = world.Unit("Knight", human);
            var leader = world.Unit("Leader", horse);
            // The copy is made while weaponSeparation is 3; setting it back to 1 afterwards must
            // not reach the copy.
            archer.weaponSeparation = 3f;
            var copy = UnitFormationData.CreateCopy(archer);
            archer.weaponSeparation = 1f;
            copy.right = 2f;
            // The second member is a plain reference to Knight 2 behind; the placement block is
            // custom and 1.5 to the right.
            UnitFormationData.Set(leader, new UnitFormation { units = { copy, new FormationMember { unit = knight.Entity.GUID, forward = -2f } }, customPlacement = true, placementRight = 1.5f });
            // Seats start from the leader's current riders and are then filled: Knight in seat 0,
            // Archer in seat 1.
            var seats = UnitRiderData.From(leader);
            seats.Put(0, knight.Entity.GUID);
            seats.Put(1, archer.Entity.GUID);
            UnitRiderData.Set(leader, seats);

            var database = ContentDatabase.Instance();
            // SaveUserUnitBlueprint returns the file path, and the test inspects the written JSON
            // text.
            var json = File.ReadAllText(database.SaveUserUnitBlueprint(leader));
            Assert.Contains("\"betterTracingFormation\":{\"version\":1", json);
            Assert.Contains("\"betterTracingRiders\":", json);
            Assert.Contains("betterTracingCopyStats", json);
            // Rebuilds a blueprint from JSON through the database's loaders, as a saved unit is
            // read, and tracks it for clean-up.
            UnitBlueprint Read(string text) => world.Track(UnitBlueprint.DeserializedUnit(
                (SerializedUnitBlueprint)JsonUtility.FromJson(text, typeof(SerializedUnitBlueprint)), database.AssetLoader, database.LandfallContentDatabase));

            var loaded = Read(json);
            var formation = UnitFormationData.Get(loaded);
            Assert.Equal((true, 1.5f), (formation.customPlacement, formation.placementRight));
            Assert.Equal(new[] { new Vector3(2f, 0f, 0f), new Vector3(0f, 0f, -2f) }, formation.units.Select(member => member.LocalPosition));
            var copied = UnitFormationData.ResolveMember(formation.units[0]);
            // The copy keeps the 3 captured when it was made, not the Archer's later 1.
            Assert.Equal(("Archer", 3f), (copied.Name, copied.weaponSeparation));
            // A plain member resolves to the registered Knight object itself.
            Assert.Same(knight, UnitFormationData.ResolveMember(formation.units[1]));
            // The rider seats come back as the registered units, in seat order.
            Assert.Equal(new[] { knight, archer }, loaded.UnitRiders);
            Assert.Equal(new[] { 0, 1 }.Select(seats.At), new[] { 0, 1 }.Select(UnitRiderData.Get(loaded).At));

            // Only the formation's version number changes in the text.
            var other = Read(json.Replace("\"betterTracingFormation\":{\"version\":1", "\"betterTracingFormation\":{\"version\":2"));
            Assert.Null(UnitFormationData.Get(other));
            // The riders are still read when the formation is left out.
            Assert.NotNull(UnitRiderData.Get(other));
        }

        // ----- Rules -----

        [Fact]
        public void UnitRiderSettings_AtPutSwapSameAndClone()
        {
            // riderMods and riderIds are parallel arrays; copies is shorter than the seats.
            var seats = new UnitRiderSettings { slots = new[] { "0/0", "1/0" }, riderMods = new[] { 1, 2 }, riderIds = new[] { 10, 20 }, copies = new[] { "{copy}" } };
            // Seat 1 pairs riderMods[1] with riderIds[1], giving (2, 20).
            Assert.Equal(new DatabaseID(2, 20), seats.At(1));
            // A seat past the end or below zero gives a default id.
            Assert.Equal(default, seats.At(2));
            Assert.Equal(default, seats.At(-1));
            var clone = seats.Clone();
            Assert.True(seats.Same(clone));
            clone.Swap(0, 1);
            // Swap moves the ids and the copies together, and seat 0's copy reads "" because
            // copies had no second entry.
            Assert.Equal((new DatabaseID(2, 20), "", new DatabaseID(1, 10), "{copy}"), (clone.At(0), clone.CopyAt(0), clone.At(1), clone.CopyAt(1)));
            // The original is unchanged, so the clone's arrays are separate.
            Assert.Equal((new DatabaseID(1, 10), "{copy}"), (seats.At(0), seats.CopyAt(0)));
            Assert.False(seats.Same(clone));
            // Put writes the id and drops the seat's copy; a missing copy equals an empty one.
            seats.Put(0, new DatabaseID(1, 10));
            Assert.Equal("", seats.CopyAt(0));
            // copies null compares equal to the seats whose only copy Put has just emptied.
            Assert.True(seats.Same(new UnitRiderSettings { slots = seats.slots, riderMods = new[] { 1, 2 }, riderIds = new[] { 10, 20 }, copies = null }));
            Assert.False(seats.Same(null));
        }

        /// <summary>
        /// RiderDraftSession holds a seat draft for one mount, checked seat by seat against what
        /// each rider's body allows.
        /// </summary>
        [Fact]
        public void RiderDraftSession_AssignSwapAndCommitEditFollowTheSeats()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit, Hold);
            var archer = world.Unit("Archer", world.Body("Human"));
            var mule = world.Unit("Mule", world.Body("Handless", false));
            var leader = world.Unit("Leader", horse);
            // The session gets the horse's seats, the leader's current riders and the leader's own
            // id.
            var session = new RiderDraftSession(UnitRiderCatalog.For(horse), UnitRiderData.From(leader), leader.Entity.GUID);
            // There is no seat 2: the horse has only two.
            Assert.False(session.Assign(2, archer));
            // Mule's body has no hands, and seat 1 is the Hold seat, so it is refused there.
            Assert.False(session.Assign(1, mule));
            // The leader cannot be seated on itself.
            Assert.False(session.Assign(0, leader));
            Assert.True(session.Assign(0, mule));
            Assert.True(session.Assign(1, archer));
            // A seat cannot swap with itself, with no seat, or with a seat its rider cannot use.
            Assert.False(session.CanSwap(0, 0));
            Assert.False(session.CanSwap(0, 2));
            // Swapping would put Mule in the Hold seat, which it cannot use.
            Assert.False(session.Swap(0, 1));
            Assert.True(session.Assign(0, null));
            // With seat 0 empty the swap moves Archer to seat 0 and leaves seat 1 empty.
            Assert.True(session.Swap(0, 1));
            Assert.Equal((archer.Entity.GUID, default(DatabaseID)), (session.Draft.At(0), session.Draft.At(1)));
            // Opening keeps the seats as the session began, before any Assign.
            Assert.Equal(default, session.Opening.At(0));
            // An edit is taken only into a filled seat whose draft has not changed since it opened.
            Assert.False(session.CommitEdit(0, session.Opening, archer));
            // Seat 1 is empty after the swap, so there is nothing to edit.
            Assert.False(session.CommitEdit(1, session.Draft.Clone(), archer));
            Assert.True(session.CommitEdit(0, session.Draft.Clone(), archer));
            // An accepted edit stores a copy for the seat.
            Assert.NotEqual("", session.Draft.CopyAt(0));
        }

        /// <summary>
        /// A RiderRecipe is built from captured JSON and must rebuild the same mount with its
        /// riders.
        /// </summary>
        [Fact]
        public void RiderRecipe_CapturesAUnitWithItsSeatsAndRebuildsItOnce()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit);
            var knight = world.Unit("Knight", world.Body("Human"), 80f);
            var mount = world.Unit("Warhorse", horse, 300f);
            var seats = UnitRiderData.From(mount);
            seats.Put(0, knight.Entity.GUID);
            UnitRiderData.Set(mount, seats);

            var json = RiderRecipe.Capture(mount);
            var recipe = new RiderRecipe(json);
            var rebuilt = world.Track(recipe.Resolve());
            // The rebuilt unit keeps the captured name, 300 health and horse body.
            Assert.Equal(("Warhorse", 300f, horse), (rebuilt.Name, rebuilt.health, rebuilt.UnitBase));
            Assert.Equal(knight.Entity.GUID, UnitRiderData.Get(rebuilt).At(0));
            // A second Resolve returns the same object, not a new one.
            Assert.Same(rebuilt, recipe.Resolve());
            // Two recipes from the same JSON give the same Hash.
            Assert.Equal(recipe.Hash, new RiderRecipe(json).Hash);
            // An empty recipe text resolves to null.
            Assert.Null(new RiderRecipe("").Resolve());
        }

        /// <summary>
        /// CompanionUnitSession snapshots one formation member and accepts a save only if that
        /// member is unchanged since.
        /// </summary>
        [Fact]
        public void CompanionUnitSession_SavesOnlyWhileItsSnapshotHolds()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human);
            var knight = world.Unit("Knight", human, 90f);
            var parent = FormationWorld.NewId();
            // The member starts with statsJson "{}", which a save must clear.
            var formation = new UnitFormation { units = { new FormationMember { unit = archer.Entity.GUID, statsJson = "{}" } } };
            // Index 1 is past the single member.
            Assert.Throws<ArgumentException>(() => new CompanionUnitSession(formation, 1, parent));
            // A member whose unit id is not registered cannot open a session.
            Assert.Throws<InvalidOperationException>(() => new CompanionUnitSession(new UnitFormation { units = { new FormationMember { unit = FormationWorld.NewId() } } }, 0, parent));
            var session = new CompanionUnitSession(formation, 0, parent);
            Assert.True(session.Save(formation, knight));
            var member = formation.units[0];
            // The save replaces the member's stats and abilities JSON with nulls.
            Assert.Equal((null, (string)null), (member.statsJson, member.abilitiesJson));
            // The member now resolves to a unit with Knight's 90 health.
            Assert.Equal(90f, world.Track(UnitFormationData.ResolveMember(member)).health);
            // Its own save becomes the new snapshot; a change from outside, another formation or a
            // unit that leads back to the parent is refused.
            Assert.True(session.Save(formation, knight));
            // A clone is another formation object and is refused.
            Assert.False(session.Save(formation.Clone(), knight));
            var cycle = world.Unit("Parent", human);
            // Saving the parent unit itself into its own formation would lead back to the parent
            // and is refused.
            Assert.False(new CompanionUnitSession(formation, 0, cycle.Entity.GUID).Save(formation, cycle));
            // A change made outside the session breaks its snapshot.
            member.statsJson = "{}";
            Assert.False(session.Save(formation, knight));
        }

        /// <summary>
        /// Clone cleans members and placement values, and DefaultPosition lays out unplaced
        /// members.
        /// </summary>
        [Fact]
        public void UnitFormation_CloneNormalisesMembersAndDefaultPositionAlternatesSides()
        {
            var id = new DatabaseID(5, 6);
            var member = new FormationMember { unit = id, right = float.PositiveInfinity, forward = 3f, rotation = -90f };
            // The null member and the member with a default id are dropped, leaving one.
            var clone = new UnitFormation { placementRight = float.NaN, placementForward = 2f, units = { null, new FormationMember(), member } }.Clone();
            // A NaN placementRight becomes 0; the finite forward 2 is kept.
            Assert.Equal((0f, 2f), (clone.placementRight, clone.placementForward));
            var copied = Assert.Single(clone.units);
            Assert.NotSame(member, copied);
            // Infinite right becomes 0 and -90 turns into 270, while the id and forward 3 are
            // kept.
            Assert.Equal((id, 0f, 3f, 270f), (copied.unit, copied.right, copied.forward, copied.rotation));
            Assert.False(new UnitFormation().HasData);
            // customPlacement alone counts as data, even with no members.
            Assert.True(new UnitFormation { customPlacement = true }.HasData);
            // Index 3 is the second unit on the left, one row back: with spacing 2.5 it sits at
            // (-2.5, 0, -2.5).
            Assert.Equal(new Vector3(-2.5f, 0f, -2.5f), UnitFormation.DefaultPosition(3, 2.5f));
            // A spacing of 1 still gives 1.8, and index 0 is on the right.
            Assert.Equal(new Vector3(1.8f, 0f, 0f), UnitFormation.DefaultPosition(0, 1f));
            // A NaN spacing also gives 1.8; index 2 goes right, one row back.
            Assert.Equal(new Vector3(1.8f, 0f, -1.8f), UnitFormation.DefaultPosition(2, float.NaN));
        }

        /// <summary>
        /// SerializedFormation stores members as parallel arrays, written with JsonUtility and
        /// restored to a UnitFormation.
        /// </summary>
        [Fact]
        public void SerializedFormation_RoundTripsAndReadsUnevenArrays()
        {
            var formation = new UnitFormation { customPlacement = true, placementForward = 4f, units = { new FormationMember { unit = new DatabaseID(1, 2), right = 1f, rotation = 45f, copyJson = "{c}", equipmentJson = "{e}" }, null } };
            // JsonUtility writes and reads the serialized form; Restore turns it back into a
            // formation.
            var back = JsonUtility.FromJson<SerializedFormation>(JsonUtility.ToJson(SerializedFormation.From(formation))).Restore();
            var member = Assert.Single(back.units);
            // The null member is gone, and a member without stats reads back as "" rather than
            // null.
            Assert.Equal((new DatabaseID(1, 2), 1f, 45f, "{c}", "", "{e}"), (member.unit, member.right, member.rotation, member.copyJson, member.statsJson, member.equipmentJson));
            Assert.Equal((true, 4f), (back.customPlacement, back.placementForward));
            // Members run to the shortest core array, extras may be short, default ids are dropped,
            // and without every core array only the placement is kept.
            var uneven = new SerializedFormation { modIds = new[] { 1, 0, 3 }, unitIds = new[] { 1, 0, 3 }, right = new[] { 1f, 2f, 3f }, forward = new[] { 0f, 0f, 0f }, facing = new[] { 0f, 0f }, stats = new[] { "{s}" } }.Restore();
            // The one-entry stats array still reaches the first member.
            Assert.Equal(new[] { "{s}" }, uneven.units.Select(item => item.statsJson));
            // Only modIds is set, so no member forms, but the placement is still restored.
            Assert.Empty(new SerializedFormation { modIds = new[] { 1 }, placementRight = 2f }.Restore().units);
        }

        [Fact]
        public void UnitFormationCatalog_FingerprintIgnoresIdentityButNotStatsOrRiders()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            var first = world.Blueprint("Archer", human);
            var second = world.Blueprint("Bowman", human);
            // Different names on identical stats give the same fingerprint.
            Assert.Equal(UnitFormationCatalog.Fingerprint(first), UnitFormationCatalog.Fingerprint(second));
            second.health = 101f;
            Assert.NotEqual(UnitFormationCatalog.Fingerprint(first), UnitFormationCatalog.Fingerprint(second));
            second.health = first.health;
            // Adding a custom rider changes the fingerprint even with equal stats.
            second.SetCustomRider(world.Blueprint("Rider", human));
            Assert.NotEqual(UnitFormationCatalog.Fingerprint(first), UnitFormationCatalog.Fingerprint(second));
        }

        [Fact]
        public void UnitFormationMovement_ComposeSlotAndLagPace()
        {
            var entry = new FormationMember { right = 1f, forward = 2f, rotation = 90f };
            // A member with right 1, forward 2 and a 90-degree turn, composed with that vector,
            // must land at (2, 0, 2).
            Assert.Equal(0f, Vector3.Distance(new Vector3(2f, 0f, 2f), UnitFormationMovement.ComposeSlot(entry, new Vector3(0f, 0f, 1f))), 4);
            // The expected paces fall as the first argument grows: 1, then .89, then .78 with a
            // second argument of 2.
            Assert.Equal(1f, UnitFormationMovement.LagPace(1.5f, 1f));
            Assert.Equal(.89f, UnitFormationMovement.LagPace(3.75f, 1f), 4);
            Assert.Equal(.78f, UnitFormationMovement.LagPace(10f, 2f), 4);
        }

        /// <summary>
        /// Cases: no target (infinite distance) gives full weight 1, NaN gives 0, a close target
        /// gives 0, and farther ones go to .5 and 1.
        /// </summary>
        [Theory]
        [InlineData(float.PositiveInfinity, 2f, 1f, false, false, 1f)]
        [InlineData(float.NaN, 2f, 1f, false, false, 0f)]
        [InlineData(2.5f, 2f, 1f, false, false, 0f)]
        [InlineData(4f, 2f, 1f, true, true, 0f)]
        [InlineData(6f, 2f, 1f, false, false, .5f)]
        [InlineData(11.5f, 2f, 1f, true, false, 1f)]
        public void UnitFormationMovement_CombatWeightReleasesNearTargets(float distance, float range, float thickness, bool visible, bool inRange, float weight)
        {
            // Compared to three decimals.
            Assert.Equal(weight, UnitFormationMovement.CombatWeight(distance, range, thickness, visible, inRange), 3);
        }

        [Fact]
        public void UnitFormationMovement_PlanSteersTowardTheSlot()
        {
            var forward = Vector3.forward;
            // Not applied: a slow or broken native plan, or a slot too far away.
            Assert.False(UnitFormationMovement.Plan(forward, .05f, forward, Vector3.zero, 3f, 1f, 1f).Applied);
            Assert.False(UnitFormationMovement.Plan(forward, 1f, new Vector3(float.NaN, 0f, 0f), Vector3.zero, 3f, 1f, 1f).Applied);
            // A slot 24 to the side is too far from the unit to steer toward.
            Assert.False(UnitFormationMovement.Plan(forward, 1f, forward * 3f, new Vector3(24f, 0f, 0f), 3f, 1f, 1f).Applied);
            // A slot to the right turns the heading toward it, never more than 45 degrees.
            var turn = UnitFormationMovement.Plan(forward, 1f, forward * 3f, new Vector3(4f, 0f, 0f), 3f, 1f, 1f);
            Assert.True(turn.Applied);
            // The heading must turn right, but by no more than 45 degrees, whose sine is about
            // .7071.
            Assert.InRange(turn.Direction.x, .01f, .7072f);
            // A slot behind slows the unit rather than turning it round.
            var back = UnitFormationMovement.Plan(forward, 2f, Vector3.zero, new Vector3(0f, 0f, -8f), 3f, 1f, 1f);
            Assert.Equal(forward, back.Direction);
            // The unit keeps its heading and runs at .3625 of its speed, 0.725 here.
            Assert.Equal(2f * .3625f, back.Speed, 4);
        }

        [Fact]
        public void UnitFormationStats_ReadOverridesTakesOnlyKnownFiniteStats()
        {
            var json = UnitFormationStats.WriteOverrides(new System.Collections.Generic.Dictionary<string, float> { ["health"] = 250f, ["damageMultiplier"] = 2f });
            // The fields are written in name order, damageMultiplier before health.
            Assert.Equal(new[] { "damageMultiplier", "health" }, JsonUtility.FromJson<SerializedFormationStats>(json).fields);
            Assert.Equal(250f, UnitFormationStats.ReadOverrides(json)["health"]);
            // No overrides writes null rather than an empty object.
            Assert.Null(UnitFormationStats.WriteOverrides(new System.Collections.Generic.Dictionary<string, float>()));
            // Five names against four values: the null name is skipped, sizeMultiplier's NaN is
            // not finite, and massMultiplier has no value.
            var mixed = JsonUtility.ToJson(new SerializedFormationStats { fields = new[] { "health", "speed", null, "sizeMultiplier", "massMultiplier" }, values = new[] { 5f, 1f, 1f, float.NaN } });
            // Only health survives; speed is not taken either.
            Assert.Equal(new[] { "health" }, UnitFormationStats.ReadOverrides(mixed).Keys);
            // Any version other than the one written gives no overrides.
            Assert.Empty(UnitFormationStats.ReadOverrides(JsonUtility.ToJson(new SerializedFormationStats { version = 2, fields = new[] { "health" }, values = new[] { 5f } })));
            Assert.Empty(UnitFormationStats.ReadOverrides(""));
        }

        [Fact]
        public void SerializedFormationEquipment_ReplacesTheCompanionUntilTheLibraryChanges()
        {
            using var world = new FormationWorld();
            var human = world.Body("Human");
            var archer = world.Unit("Archer", human);
            var armed = world.Blueprint("Archer", human);
            armed.LeftWeapon = world.Track(new GameObject("Bow"));
            var member = new FormationMember { unit = archer.Entity.GUID };
            // A version 2 text and a text without a recipe both leave the member's own unit as it
            // is.
            foreach (var json in new[] { "{\"version\":2,\"recipe\":\"{}\"}", "{\"version\":1}" })
            {
                member.equipmentJson = json;
                Assert.Same(archer, FormationEquipmentData.Resolve(member, archer));
            }
            // Capture records the armed blueprint against the registered Archer.
            member.equipmentJson = FormationEquipmentData.Capture(archer, armed);
            var replaced = world.Track(FormationEquipmentData.Resolve(member, archer));
            // The replacement keeps the human body and records that it is not a full unit.
            Assert.Equal((human, false), (replaced.UnitBase, member.EquipmentFullUnit));
            // Resolving again reuses the cached replacement.
            Assert.Same(replaced, FormationEquipmentData.Resolve(member, archer));
            // Registering another unit changes the library, so the next Resolve builds a new
            // replacement.
            world.Unit("Newcomer", human);
            Assert.NotSame(replaced, world.Track(FormationEquipmentData.Resolve(member, archer)));
            // Switching fullUnit in the text makes the member report a full unit after resolving.
            member.equipmentJson = member.equipmentJson.Replace("\"fullUnit\":false", "\"fullUnit\":true");
            world.Track(FormationEquipmentData.Resolve(member, archer));
            Assert.True(member.EquipmentFullUnit);
        }

        [Fact]
        public void RiderContact_AMissingColliderNeverOverlaps()
        {
            var collider = new GameObject("Body").AddComponent<BoxCollider>();
            // A null collider never overlaps.
            Assert.False(RiderContact.Overlaps(null, collider));
            UnityEngine.Object.DestroyImmediate(collider.gameObject);
            // A destroyed collider never overlaps, even with itself.
            Assert.False(RiderContact.Overlaps(collider, collider));
        }

        // RiderSeatAlignment: a rider that falls off collides with its mount again at once.
        [Fact]
        public void RiderSeatAlignment_FallingOffRestoresTheRidersCollisions()
        {
            using var world = new FormationWorld();
            var horse = world.Body("Horse", Sit);
            var human = world.Body("Human");
            var vehicle = world.Spawn(world.Blueprint("Warhorse", horse))[0];
            var rider = world.Spawn(world.Blueprint("Knight", human))[0];
            // Box colliders on both roots give the mount and the rider a pair whose collision can
            // be ignored.
            var horseBody = vehicle.gameObject.AddComponent<BoxCollider>();
            var riderBody = rider.gameObject.AddComponent<BoxCollider>();
            var mount = rider.gameObject.AddComponent<Mount>();
            // Entering the seat makes physics ignore the rider–mount pair.
            mount.EnterMount(vehicle.data, vehicle.GetComponentInChildren<MountPos>());
            Assert.True(Physics.GetIgnoreCollision(riderBody, horseBody));
            // Falling off makes that pair collide again at once.
            mount.Fall();
            Assert.False(Physics.GetIgnoreCollision(riderBody, horseBody));
        }

        /// <summary>
        /// A draft is open when the editor shows its name, the BACK and SAVE bar is active and the
        /// native Back button is hidden.
        /// </summary>
        private static void AssertDraftOpen(UnitEditorManager manager, string name)
        {
            Assert.Equal(name, manager.UIManager.GetUnitName());
            var bar = manager.UIManager.UnitPage.transform.Find("BetterTracingRiderActions");
            Assert.True(bar.gameObject.activeSelf);
            // Only the two buttons, in this order, must be under the bar.
            Assert.Equal(new[] { "BACK", "SAVE" }, bar.GetComponentsInChildren<UnityEngine.UI.Button>().Select(Ui.Label));
            Assert.False(manager.UIManager.UnitPage.backButton.activeSelf);
        }

        /// <summary>
        /// Saves the open draft, checks the Save button now reads SAVED, then goes back and expects
        /// the bar hidden.
        /// </summary>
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
