// Jobs 13-16: the ability settings editor, the Spawner ability, Technical Items ability settings and flee distance settings.
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Kit = Tabs.PersistentHealth.Mod.Tests.AbilityTestKit;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod.Tests
{
    /// <summary>
    /// Each test undoes what it creates in its finally block, including service registrations and
    /// database entries, so later tests start from the same scene. Kit.Destroy skips nulls, so
    /// cleanup also works when an assert fails before a variable is assigned.
    /// </summary>
    public sealed class AbilityTests : GameTest
    {
        // Job 13: special abilities picked with ADD ABILITY; each opens on ABILITY SETTINGS; SAVE ABILITY keeps each slot's values and the
        // abilities spawned with the unit use them.
        [Fact]
        public void Job13_AbilitySettingsSavedPerSlotReachTheSpawnedAbilities()
        {
            // The prefab delays of 1 and 2 differ from the 3 and 4 typed later, so the final
            // assertion can only pass if the saved slot values reach the spawned copies.
            GameObject first = Kit.Ability("Ability A", 9101, 1f), second = Kit.Ability("Ability B", 9102, 2f);
            UnitEditorManager manager = Kit.Editor();
            // Null and an empty array let the finally block run safely when the test fails early;
            // an empty params array makes Destroy loop zero times.
            UnitBlueprint blueprint = null;
            GameObject[] spawned = Array.Empty<GameObject>();
            try
            {
                // Both prefabs must be in the Landfall combat moves before the picks, or the ADD
                // ABILITY list cannot offer them.
                DM.ContentDatabase.Instance().LandfallContentDatabase.AddCombatMove(first);
                DM.ContentDatabase.Instance().LandfallContentDatabase.AddCombatMove(second);
                // The picks run in this order, so the first prefab fills slot 0 and the second
                // fills slot 1, which are the indices that OpenAbility uses below.
                CreatorKit.Pick(manager, "CLOTHES", "ADD ABILITY", first.GetComponent<CharacterItem>());
                CreatorKit.Pick(manager, "CLOTHES", "ADD ABILITY", second.GetComponent<CharacterItem>());
                UnitEditorEquipedClothing page = Kit.OpenAbility(manager, 0);
                Assert.Equal("ABILITY SETTINGS", Kit.Text(page, "WeaponHeading"));
                // A typo is refused with a message.
                Kit.Input(page, "Activation delay").onEndEdit.Invoke("abc");
                Assert.StartsWith("Enter a valid number", Kit.Text(page, "Status"));
                // A valid entry replaces the refused one. Only SAVE ABILITY commits it to slot 0.
                Kit.Input(page, "Activation delay").onEndEdit.Invoke("3");
                Kit.Button(page, "SAVE ABILITY").onClick.Invoke();
                // OpenAbility goes back to the unit page before opening slot 1, so this page is
                // reached the same way a player would reach it.
                page = Kit.OpenAbility(manager, 1);
                Kit.Input(page, "Activation delay").onEndEdit.Invoke("4");
                Kit.Button(page, "SAVE ABILITY").onClick.Invoke();

                blueprint = manager.GetBlueprint();
                spawned = blueprint.Spawn(Vector3.zero, Quaternion.identity, Team.Red, out Unit unit);
                // The DelayEvents in the spawned unit come out in slot order: 3 from slot 0, then
                // 4 from slot 1.
                Assert.Equal(new[] { 3f, 4f }, unit.GetComponentsInChildren<DelayEvent>().Select(delay => delay.delay));
                // The shared prefab keeps its own delay of 2. The saved value was applied to the
                // spawned copy, not written into the prefab.
                Assert.Equal(2f, second.GetComponent<DelayEvent>().delay);
            }
            finally
            {
                // Spawned objects go first, then the blueprint and prefabs, and the editor last,
                // because Close runs a frame to let its preview go.
                Kit.Destroy(spawned);
                Kit.Destroy(blueprint, first, second);
                Kit.Close(manager);
            }
        }

        // Job 14: the Spawner registered at start summons the unit picked with SELECT SPAWN UNIT, wave after
        // wave in battle, onto the ground; a spawner whose unit has gone summons nothing and says so; one with no unit
        // chosen stays idle.
        [Fact]
        public void Job14_SpawnerSummonsThePickedUnitEveryInterval()
        {
            // Summon B is removed from the user database after the blueprint is built, which gives
            // the spawner that cannot resolve its unit.
            UnitBlueprint summonA = Kit.Unit("Summon A", 9201), summonB = Kit.Unit("Summon B", 9202);
            // Looking the spawner up by the registry id confirms that registration at start put it
            // among the Landfall combat moves.
            GameObject spawner = DM.ContentDatabase.Instance().LandfallContentDatabase.GetCombatMove(SpawnerAbilityRegistry.AbilityId);
            UnitEditorManager manager = Kit.Editor();
            // The previous GameStateManager is kept so the finally block can register it again.
            // The fresh manager gives this test its own battle state.
            var previous = ServiceLocator.GetService<GameStateManager>();
            var state = new GameStateManager();
            UnitBlueprint blueprint = null;
            GameObject[] spawned = Array.Empty<GameObject>();
            // This raised floor is the one that the expected heights of 0.54 are measured against.
            BoxCollider floor = BattleTestKit.Floor(0.5f);
            try
            {
                // MOD ONLY: registered as a combat move, hidden from the Creator's list.
                Assert.Equal("Spawner", spawner.GetComponent<SpecialAbility>().DisplayName);
                CreatorKit.Click(manager.UIManager.UnitPage, "CLOTHES");
                CreatorKit.Click(manager.UIManager.UnitPage, "ADD ABILITY");
                // The list must hold some cells, or the DoesNotContain check below would pass
                // trivially.
                Assert.NotEmpty(CreatorKit.Cells(manager));
                Assert.DoesNotContain(CreatorKit.Cells(manager), cell => cell.Item == spawner.GetComponent<CharacterItem>());
                manager.UIManager.GoBack();
                // The spawner is hidden from the list, so it is equipped directly. The three slots
                // become A, B and an unchosen third slot, which must stay idle.
                manager.EquipNewAbility(spawner.GetComponent<CharacterItem>());
                manager.EquipNewAbility(spawner.GetComponent<CharacterItem>());
                manager.EquipNewAbility(spawner.GetComponent<CharacterItem>());
                Pick(manager, 0, "Summon A");
                Pick(manager, 1, "Summon B");
                // The blueprint is built before Summon B leaves the database, so slot 1 still
                // stores B's id.
                blueprint = manager.GetBlueprint();
                DM.ContentDatabase.Instance().UserContentDatabase.RemoveUnitBlueprint(summonB.Entity.GUID);

                // The state is registered before the spawn so the spawner can find it.
                ServiceLocator.Register(state);
                spawned = blueprint.Spawn(Vector3.zero, Quaternion.identity, Team.Red, out Unit _);
                // Battle starts after the spawn. The schedule tests show that Advance returns 0
                // while its first flag is false.
                state.EnterBattleState();
                // Eleven seconds of frames at sixty per second cover waves at 5 s and 10 s but not
                // a third wave at 15 s. That gives two A units: one from slot 0 per wave.
                EngineLoop.Run(60 * 11);
                // The first wave comes after 5 s, the next 5 s later.
                // They stand on the raised floor, 4 cm above it.
                Assert.Equal(new[] { 0.54f, 0.54f }, Object.FindObjectsOfType<Unit>().Where(unit => unit.unitBlueprint == summonA && unit.Team == Team.Red)
                    .Select(unit => (float)Math.Round(unit.transform.position.y, 4)));
                // The message names B in mod:id form, as EncodeUnit writes it. Assert.Single
                // checks that it is logged exactly once, even though two waves passed.
                Assert.DoesNotContain(Object.FindObjectsOfType<Unit>(), unit => unit.unitBlueprint == summonB);
                Assert.Single(ManualLogSource.Lines, line => line.Contains("could not resolve unit -1:9202"));
            }
            finally
            {
                // The previous manager is restored first so that cleanup and later tests do not
                // see this test's battle state.
                ServiceLocator.Register(previous);
                // Summoned units are not in the spawned array, so they are found by their
                // blueprint and destroyed one by one.
                foreach (Unit unit in Object.FindObjectsOfType<Unit>().Where(unit => unit.unitBlueprint == summonA))
                    Kit.Destroy(unit.gameObject);
                Kit.Destroy(spawned);
                Kit.Destroy(blueprint, floor.gameObject);
                Kit.Close(manager);
                Kit.Remove(summonA);
                Kit.Remove(summonB);
            }
        }

        /// <summary>
        /// Opens the ability in the given slot, chooses the named unit on the SELECT SPAWN UNIT
        /// list, and saves the slot.
        /// </summary>
        private static void Pick(UnitEditorManager manager, int ability, string unit)
        {
            UnitEditorEquipedClothing page = Kit.OpenAbility(manager, ability);
            // The label, with its two spaces around the dot, is what the choose button shows while
            // no unit is picked.
            Kit.Button(page, "NONE  ·  CHOOSE UNIT").onClick.Invoke();
            // Three frames let the list screen open and fill with unit cells.
            EngineLoop.Run(3);
            UnitEditorListSelectScreen list = manager.UIManager.listSelectScreen;
            Assert.Equal("SELECT SPAWN UNIT", list.header.LocaleID);
            // The cell is matched by its displayed name, so unit names in a test must be unique.
            list.GetComponentsInChildren<UnitEditorRiderSelectCell>().First(cell => cell.m_unitName.text == unit).SelectUnit();
            // After the choice, the ChooseSpawnUnit button shows the unit's name, which proves the
            // pick reached the page before it is saved.
            Assert.Equal("ChooseSpawnUnit", Kit.Button(page, unit).name);
            Kit.Button(page, "SAVE ABILITY").onClick.Invoke();
        }

        // Job 15: without the Technical Items pack, Install patches nothing; hand weapons assigned after the
        // spawn still take the blueprint's range, attack-speed and damage multipliers, once.
        [Fact]
        public void Job15_WithoutTechnicalItemsHandWeaponsStillTakeTheMultipliers()
        {
            // The start ran Install: the game's effects it would gate stay unpatched, and a later call patches nothing.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(BlinkDagger), nameof(BlinkDagger.DoEffect))));
            // GetPatchInfo returns null for a method that has no Harmony patches at all.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(MeleeWeaponDissarm), nameof(MeleeWeaponDissarm.DoEffect))));
            // A new Harmony id means GetPatchedMethods lists only the patches made by this Install
            // call.
            var harmony = new Harmony("tests.technical-items");
            TechnicalAbilityRuntime.Install(harmony);
            Assert.Empty(harmony.GetPatchedMethods());
            Assert.DoesNotContain(ManualLogSource.Lines, line => line.Contains("Technical Items ability settings enabled"));

            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.UnitBase = Kit.Body("Unarmed body");
            // Range ×2, attack speed ×4, damage ×3; each is checked after the weapons are
            // assigned.
            blueprint.rangeMultiplier = 2f;
            blueprint.attackSpeedMultiplier = 4f;
            blueprint.damageMultiplier = 3f;
            GameObject[] spawned = blueprint.Spawn(Vector3.zero, Quaternion.identity, Team.Blue, out Unit unit);
            Weapon right = new GameObject("Right").AddComponent<Weapon>(), left = new GameObject("Left").AddComponent<Weapon>();
            // Left starts at 1 and should end at 2. A second application would make it 4.
            left.maxRange = 1f;
            try
            {
                unit.WeaponHandler.UseHands(right, left);
                // Assigning the same hands twice checks that the multipliers are applied once, not
                // once per call.
                unit.WeaponHandler.UseHands(right, left);
                Assert.Equal(new[] { 4f, 2f }, new[] { right.maxRange, left.maxRange });
                // 0.25 is an interval of 1 shortened by the attack-speed multiplier of 4.
                Assert.Equal(0.25f, right.internalCooldown);
                Assert.Equal(3f, right.GetComponent<Level>().levelMultiplier);
                // The unit's attack distance follows the right weapon's range of 4. The preferred
                // distance is compared to three decimal places.
                Assert.Equal(4f, unit.m_AttackDistance);
                Assert.Equal(3.7f, unit.m_PreferedDistance, 3);
                // A missing weapon is not added to a multiple-weapon handler.
                var multiple = unit.gameObject.AddComponent<MultipleWeaponHandler>();
                // Passing a null weapon must leave rightWeapons empty, so only the right weapon
                // added next is in the list.
                multiple.SetWeapon(null, HoldingHandler.HandType.Right);
                multiple.SetWeapon(right.gameObject, HoldingHandler.HandType.Right);
                Assert.Equal(new[] { right.gameObject }, multiple.rightWeapons);
            }
            finally
            {
                Kit.Destroy(spawned);
                Kit.Destroy(right.gameObject, left.gameObject, blueprint.UnitBase, blueprint);
            }
        }

        // Job 16: the FLEE DISTANCE SETTINGS page of a Flee unit saves its values (not a path range whose
        // maximum is below its minimum), and the flee AI holds attacks and walks away while an enemy is inside that distance.
        [Fact]
        public void Job16_FleePageSavesTheDistanceThatTheFleeAiKeeps()
        {
            UnitEditorManager manager = Kit.Editor();
            var previous = ServiceLocator.GetService<GameStateManager>();
            var state = new GameStateManager();
            // Stock and enemy share the editor's body. Stock carries a FleeDistance of 10 with no
            // saved settings, which makes it the baseline for the saved 25.
            UnitBlueprint fleeing = null, stock = ScriptableObject.CreateInstance<UnitBlueprint>(), enemy = ScriptableObject.CreateInstance<UnitBlueprint>();
            stock.UnitBase = enemy.UnitBase = manager.UnitBases[0].UnitBaseBlueprint.UnitBase;
            stock.MovementComponents.Add(new FleeDistance { Value = 10f });
            GameObject[] spawned = Array.Empty<GameObject>();
            BoxCollider floor = BattleTestKit.Floor();
            try
            {
                // One frame lets the Flee Distance stats button appear after the movement is
                // chosen.
                Ui.Choose(manager, "Movement", "Flee Distance");
                EngineLoop.Run(1);
                manager.UIManager.GetComponentsInChildren<UnityEngine.UI.Button>().First(button => button.name == "Flee Distance stats").onClick.Invoke();
                FleeDistanceStatsPage page = manager.UIManager.GetComponentInChildren<FleeDistanceStatsPage>();
                Assert.Equal("FLEE DISTANCE SETTINGS", Kit.Text(page, "Title"));
                Cell(page, "Flee distance").m_InputField.onEndEdit.Invoke("25");
                // The path rows sit behind the PATHS tab, so the tab is opened before the maximum
                // path length is typed.
                Kit.Button(page, "PATHS").onClick.Invoke();
                Cell(page, "Maximum path length").m_InputField.onEndEdit.Invoke("5");
                Kit.Button(page, "SAVE MOVEMENT").onClick.Invoke();
                // A maximum of 5 below the minimum is refused with a note, and no settings are
                // stored.
                Assert.Equal("Maximum path length must be at least the minimum.", Kit.Text(page, "SaveNote"));
                Assert.Null(FleeDistanceData.ForEditor(manager).Settings);
                // 30 lies above the minimum, so this save succeeds and GetBlueprint carries the
                // settings.
                Cell(page, "Maximum path length").m_InputField.onEndEdit.Invoke("30");
                Kit.Button(page, "SAVE MOVEMENT").onClick.Invoke();
                fleeing = manager.GetBlueprint();

                ServiceLocator.Register(state);
                state.SetState(GameState.SandboxGame);
                // Fleeing and stock stand at x = 0 for Red, and the enemy stands at x = 20 for
                // Blue. Indices 0 and 1 of units are the two Red units in that order.
                spawned = new[] { (fleeing, Team.Red, 0f), (stock, Team.Red, 0f), (enemy, Team.Blue, 20f) }
                    .SelectMany(entry => entry.Item1.Spawn(new Vector3(entry.Item3, 0f, 0f), Quaternion.identity, entry.Item2, out Unit _)).ToArray();
                Unit[] units = spawned.Select(item => item.GetComponent<Unit>()).ToArray();
                // InitializeECSUnit creates each unit's entity, and the FleeDistance data is then
                // read through the GameObjectEntity bridge: 25 from the saved page, 10 from stock.
                foreach (Unit unit in units) unit.api.InitializeECSUnit();
                Assert.Equal(new[] { 25f, 10f }, units.Take(2).Select(unit => Bridge(unit).EntityManager.GetComponentData<FleeDistance>(Bridge(unit).Entity).Value));
                EngineLoop.Run(2);
                // Both Red units are given a null attack target before m_attacking is read, so
                // only the flee distance decides the result.
                foreach (Unit unit in units.Take(2)) unit.api.SetAttackTarget(TargetData.Null, true);
                // The enemy 20 m away is inside the saved 25 m but outside the stock 10 m.
                Assert.Equal(new[] { false, true }, units.Take(2).Select(unit => (bool)AccessTools.Field(typeof(UnitAPI), "m_attacking").GetValue(unit.api)));
                // On the floor, the fleeing unit walks away from the enemy (+x).
                EngineLoop.Run(2);
                // The fleeing unit's world-space input must point almost fully along −x, which is
                // away from the enemy at +20.
                Assert.True(units[0].Input.Direction.TransformDirection(units[0].Input.inputDirection).x < -0.9f);
            }
            finally
            {
                ServiceLocator.Register(previous);
                Kit.Destroy(spawned);
                Kit.Destroy(fleeing, stock, enemy, floor.gameObject);
                Kit.Close(manager);
            }
        }

        /// <summary>
        /// Cells are matched by the LocaleID of their name text, not by the shown text.
        /// </summary>
        private static UnitEditorStatCell Cell(Component page, string name) =>
            page.GetComponentsInChildren<UnitEditorStatCell>().First(cell => cell.m_NameText.LocaleID == name);

        /// <summary>
        /// GameObjectEntity supplies the entity and the EntityManager that hold the unit's ECS
        /// components.
        /// </summary>
        private static GameObjectEntity Bridge(Unit unit) => unit.GetComponent<GameObjectEntity>();

        // ----- Job 13: slots, their saved form and the spec table -----

        [Fact]
        public void AbilitySlotsAreKeptByIndexAndAbilityId()
        {
            var id = new DatabaseID(-1, 7);
            // The slot belongs to ability −1:7 and holds one number, 2, under key a:k.
            var slot = new WeaponSlotSettings { weaponMod = -1, weaponId = 7, values = { new WeaponSettingValue { key = "a:k", number = 2f } } };
            var settings = new UnitAbilitySettings();
            settings.Put(2, slot);
            // Changing the original after Put leaves the stored value at 2, so Put keeps its own
            // copy.
            slot.values[0].number = 9f;
            // Putting at index 2 pads slots 0 and 1 with nulls.
            Assert.Equal(new WeaponSlotSettings[] { null, null }, settings.slots.Take(2));
            Assert.Equal(2f, settings.At(2, id).values[0].number);
            // At returns null for an ability id that does not match, for an index past the end,
            // and for a negative index.
            Assert.Null(settings.At(2, new DatabaseID(-1, 8)));
            Assert.Null(settings.At(3, id));
            Assert.Null(settings.At(-1, id));
            // Index 256 and index −1 are both ignored: the count stays 3.
            settings.Put(256, slot);
            settings.Put(-1, slot);
            Assert.Equal(3, settings.slots.Count);
            // A slot holding only a name counts; Clone keeps at most 256 slots.
            Assert.True(new UnitAbilitySettings { slots = { null, new WeaponSlotSettings { customName = "Fire" } } }.HasValues);
            Assert.False(new UnitAbilitySettings { slots = { null, new WeaponSlotSettings() } }.HasValues);
            Assert.Equal(256, new UnitAbilitySettings { slots = Enumerable.Repeat(slot, 300).ToList() }.Clone().slots.Count);
        }

        [Fact]
        public void SerializedAbilitiesRoundTripAndSkipBrokenArrays()
        {
            DatabaseID fire = new DatabaseID(-1, 7), ice = new DatabaseID(-1, 8);
            var settings = new UnitAbilitySettings();
            settings.Put(0, new WeaponSlotSettings { weaponMod = -1, weaponId = 7, customName = "Fire", values = { new WeaponSettingValue { key = "a:x", number = 3f }, new WeaponSettingValue { key = "a:s", text = "1:2" } } });
            settings.Put(2, new WeaponSlotSettings { weaponMod = -1, weaponId = 8, values = { new WeaponSettingValue { key = "a:y", number = 4f } } });
            // From flattens the slots into parallel arrays that JsonUtility can serialise, and
            // Restore rebuilds the slots from them.
            UnitAbilitySettings back = JsonUtility.FromJson<SerializedUnitAbilities>(JsonUtility.ToJson(SerializedUnitAbilities.From(settings))).Restore();
            Assert.Equal(3, back.slots.Count);
            Assert.True(back.At(0, fire).SameValues(settings.At(0, fire)));
            // The gap at index 1 comes back as a slot with no values rather than as null.
            Assert.False(back.slots[1].HasValues);
            Assert.True(back.At(2, ice).SameValues(settings.At(2, ice)));
            // Id arrays of different lengths give nothing; a value pointing at a missing slot is skipped.
            Assert.Empty(new SerializedUnitAbilities { abilityMods = new[] { -1 }, abilityIds = new int[0], indices = new int[0], keys = new string[0], numbers = new float[0] }.Restore().slots);
            // Index 5 points past the single slot and is dropped; index 0 keeps a:y.
            UnitAbilitySettings stray = new SerializedUnitAbilities { abilityMods = new[] { -1 }, abilityIds = new[] { 7 }, indices = new[] { 5, 0 }, keys = new[] { "a:x", "a:y" }, numbers = new[] { 1f, 2f } }.Restore();
            Assert.Equal("a:y", stray.slots.Single().values.Single().key);
        }

        [Fact]
        public void CatalogMergesMatchingPartsAndNumbersDifferentOnes()
        {
            var root = new GameObject("Ability");
            try
            {
                // Delays 1, 1 and 2 give two parts that match and one part that differs.
                foreach (float delay in new[] { 1f, 1f, 2f })
                {
                    var part = new GameObject("Part");
                    part.transform.SetParent(root.transform);
                    part.AddComponent<DelayEvent>().delay = delay;
                }
                var rows = UnitAbilityCatalog.Build(root).Where(row => row.Label.StartsWith("Activation delay")).ToList();
                // The two matching parts merge into row (1) with two linked keys, and the part
                // with delay 2 becomes row (2) with one key.
                Assert.Equal(new[] { "Activation delay (1)", "Activation delay (2)" }, rows.Select(row => row.Label));
                Assert.Equal(2, rows[0].LinkedKeys.Length);
                Assert.EndsWith("Shared by 2 matching parts.", rows[0].Hint);
                Assert.Single(rows[1].LinkedKeys);
                Assert.Equal("TIMING", UnitAbilityCatalog.CategoryName(rows[0].Category));
            }
            finally { Kit.Destroy(root); }
        }

        [Fact]
        public void CatalogShowsHealingAsPositiveAndWidensToTheCurrentValue()
        {
            var root = new GameObject("Ability");
            try
            {
                var blast = root.AddComponent<Explosion>();
                // Negative damage is healing: the catalog shows −40 as a Healing amount of 40, and
                // writing 30 stores −30.
                blast.damage = -40f;
                blast.radius = 5000f;
                var rows = UnitAbilityCatalog.Build(root);
                WeaponParameter heal = rows.Single(row => row.Label == "Healing amount");
                Assert.Equal(40f, heal.Read());
                heal.Write(30f);
                Assert.Equal(-30f, blast.damage);
                // The radius of 5000 widens the row's Max to the current value.
                Assert.Equal(5000f, rows.Single(row => row.Label == "Effect radius").Max);
                // A repeating event shows the random pair or the fixed interval, never both.
                root.AddComponent<CountEvent>().useRandom = true;
                var labels = UnitAbilityCatalog.Build(root).Select(row => row.Label).ToList();
                Assert.Contains("Minimum repeat interval", labels);
                Assert.DoesNotContain("Repeat interval", labels);
            }
            finally { Kit.Destroy(root); }
        }

        // ----- Job 14: spawner settings, schedule, lease and legacy lines -----

        [Fact]
        public void SpawnerSettingsCloneClampsEveryValue()
        {
            SpawnerAbilitySettings wild = new SpawnerAbilitySettings
            {
                Interval = 0.1f, FirstSpawnDelay = float.NaN, UnitsPerWave = 99, MaxAlive = -3, Facing = 500f,
                SpawnLevel = (SpawnerSpawnLevel)7, HealthMultiplier = 0f, SpawnEffect = (SpawnerSpawnEffect)42
            }.Clone();
            // Interval 0.1 rises to 0.25, NaN first delay becomes 5, Facing 500 falls to 180, and
            // health 0 rises to 0.01.
            Assert.Equal(new[] { 0.25f, 5f, 180f, 0.01f }, new[] { wild.Interval, wild.FirstSpawnDelay, wild.Facing, wild.HealthMultiplier });
            // 99 units per wave fall to 50, and MaxAlive −3 rises to 0.
            Assert.Equal(new[] { 50, 0 }, new[] { wild.UnitsPerWave, wild.MaxAlive });
            // Enum values outside the defined members fall back to Base and Off.
            Assert.Equal(SpawnerSpawnLevel.Base, wild.SpawnLevel);
            Assert.Equal(SpawnerSpawnEffect.Off, wild.SpawnEffect);
            // 100 is capped at 60, infinity becomes 5 rather than the cap, and 2.5 is kept.
            Assert.Equal(new[] { 60f, 5f, 2.5f }, new[] { 100f, float.PositiveInfinity, 2.5f }.Select(SpawnerAbilitySettings.NormalizeInterval));
        }

        [Fact]
        public void SpawnerUnitIsWrittenAsModColonId()
        {
            // The unit id is written as mod:id, and a default id is written as an empty string.
            Assert.Equal("3:42", SpawnerAbilitySettings.EncodeUnit(new DatabaseID(3, 42)));
            Assert.Equal("", SpawnerAbilitySettings.EncodeUnit(default));
            Assert.Equal(SpawnerAbilityRegistry.AbilityId, SpawnerAbilitySettings.DecodeUnit("-2:1847012604"));
            // Null, empty, a missing colon, a non-number and an extra part all decode to the
            // default id.
            foreach (string broken in new[] { null, "", "3", "a:1", "1:2:3" })
                Assert.Equal(default(DatabaseID), SpawnerAbilitySettings.DecodeUnit(broken));
        }

        [Fact]
        public void SpawnerSlotsHoldOnlyChangedValues()
        {
            var settings = new SpawnerAbilitySettings { UnitId = new DatabaseID(-1, 5), Interval = 2f, UnitsPerWave = 3 };
            WeaponSlotSettings slot = settings.ToSlot(SpawnerAbilityRegistry.AbilityId);
            Assert.True(slot.Matches(SpawnerAbilityRegistry.AbilityId));
            // Only the values set above are written, in the order unit, interval, count.
            // FirstSpawnDelay is left out and reads back as 5.
            Assert.Equal(new[] { "a:spawner/unit", "a:spawner/interval", "a:spawner/count" }, slot.values.Select(value => value.key));
            SpawnerAbilitySettings back = SpawnerAbilitySettings.FromSlot(slot);
            Assert.Equal((settings.UnitId, 2f, 3, 5f), (back.UnitId, back.Interval, back.UnitsPerWave, back.FirstSpawnDelay));
            // Counts are rounded; a slot without the unit entry falls back to the legacy settings.
            slot.values.Single(value => value.key == "a:spawner/count").number = 2.6f;
            Assert.Equal(3, SpawnerAbilitySettings.FromSlot(slot).UnitsPerWave);
            // Removing the unit entry makes FromSlot use the legacy settings it is given, or the
            // defaults when none are given.
            slot.values.RemoveAt(0);
            Assert.Equal(7f, SpawnerAbilitySettings.FromSlot(slot, new SpawnerAbilitySettings { Interval = 7f }).Interval);
            Assert.Equal(SpawnerAbilitySettings.DefaultInterval, SpawnerAbilitySettings.FromSlot(slot).Interval);
        }

        [Fact]
        public void SpawnerScheduleWaitsTheFirstDelayThenEachInterval()
        {
            var schedule = new SpawnerSchedule(new SpawnerAbilitySettings { FirstSpawnDelay = 1f, Interval = 2f, UnitsPerWave = 3 });
            // A false value in either flag gives 0 and does not advance the clock.
            Assert.Equal(0, schedule.Advance(false, true, 5f, 0));
            Assert.Equal(0, schedule.Advance(true, false, 5f, 0));
            // 0.5 + 0.5 reaches the first delay of 1 and gives a wave of 3. 1.5 stays short of the
            // interval of 2. NaN adds no time. The last 0.5 completes 2 seconds and gives the next
            // wave.
            Assert.Equal(new[] { 0, 3, 0, 0, 3 }, new[] { 0.5f, 0.5f, 1.5f, float.NaN, 0.5f }.Select(delta => schedule.Advance(true, true, delta, 0)));
            // Leaving the battle starts the count again from the first delay.
            schedule.Advance(false, true, 0f, 0);
            Assert.Equal(new[] { 0, 3 }, new[] { 0.5f, 0.5f }.Select(delta => schedule.Advance(true, true, delta, 0)));
        }

        [Fact]
        public void SpawnerScheduleStaggersGroupedWavesAndKeepsToTheLimits()
        {
            // With FirstSpawnDelay 0 and a step of 0.5 s, the wave starts at step 0. Its three
            // units come half a second apart, and the next wave starts eight steps (4 s) later.
            var schedule = new SpawnerSchedule(new SpawnerAbilitySettings { FirstSpawnDelay = 0f, Interval = 4f, UnitsPerWave = 3, MultiUnitInterval = 0.5f, MaxTotal = 4 });
            int[] spawned = Enumerable.Range(0, 18).Select(_ =>
            {
                int count = schedule.Advance(true, true, 0.5f, 0);
                // RecordSpawn counts each unit toward MaxTotal, so after 4 units no wave gives
                // more.
                for (int i = 0; i < count; i++) schedule.RecordSpawn();
                return count;
            }).ToArray();
            // Three units half a second apart, then one (the total limit) at the next wave, then none.
            Assert.Equal(new[] { 1, 1, 1, 0, 0, 0, 0, 0, 1 }, spawned.Take(9));
            Assert.All(spawned.Skip(9), count => Assert.Equal(0, count));
            var alive = new SpawnerSchedule(new SpawnerAbilitySettings { FirstSpawnDelay = 0f, UnitsPerWave = 5, MaxAlive = 2 });
            // With one unit alive and MaxAlive 2, only one of the five is allowed.
            Assert.Equal(1, alive.Advance(true, true, 0.5f, 1));
        }

        [Fact]
        public void SpawnerLeaseDestroysTheBlueprintWithTheLastHolder()
        {
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            var lease = new SpawnerBlueprintLease(blueprint);
            // Retain adds a second holder, so the first Release leaves the blueprint alive.
            lease.Retain();
            lease.Release();
            EngineLoop.Run(1);
            Assert.True(blueprint != null);
            lease.Release();
            // A frame runs before each check because the destroy takes effect only at the end of a
            // frame.
            EngineLoop.Run(1);
            Assert.True(blueprint == null);
            // One more Release after the blueprint is gone must not throw.
            lease.Release();
        }

        [Fact]
        public void LegacySpawnerLinesNeedFourParts()
        {
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            try
            {
                // The three-part line and the line with a non-numeric first field are dropped. In
                // 3|4|100|7, 100 comes back as 60 and 7 comes back as 0.
                SpawnerAbilityData.ImportLegacy(blueprint, new[] { "0|42|2.5|1", "0|43|2.5", "x|1|2|0", "3|4|100|7" });
                Assert.Equal(new[] { "0|42|2.5|1", "3|4|60|0" }, SpawnerAbilityData.ExportLegacy(blueprint));
                // When no line parses, the earlier settings stay.
                SpawnerAbilityData.ImportLegacy(blueprint, new[] { "broken" });
                Assert.Equal(2, SpawnerAbilityData.ExportLegacy(blueprint).Length);
            }
            finally { Kit.Destroy(blueprint); }
        }

        // ----- Job 16: flee settings, parameters, policy, editor data and the tuned constants -----

        [Fact]
        public void FleeSettingsCloneClampsToTheParameterTable()
        {
            // Distance 5000 falls to 1000, speed 0 rises to 0.1, maxPath 20 rises to minPath 50,
            // and NaN stallDelay becomes 0.5.
            FleeDistanceSettings wild = new FleeDistanceSettings { distance = 5000f, speed = 0f, minPath = 50f, maxPath = 20f, stallDelay = float.NaN }.Clone();
            Assert.Equal(new[] { 1000f, 0.1f, 50f, 0.5f }, new[] { wild.distance, wild.speed, wild.maxPath, wild.stallDelay });
            // Read and Write follow the order of FleeDistanceParameters.All.
            Assert.Equal(FleeDistanceParameters.All.Select(parameter => parameter.Max), FleeDistanceParameters.All.Select((parameter, index) =>
            {
                var settings = new FleeDistanceSettings();
                // Writing a huge value at each index and reading back that parameter's Max proves
                // that index i of Read and Write is entry i of All.
                settings.Write(index, 1e9f);
                return settings.Clone().Read(index);
            }));
            Assert.All(FleeDistanceParameters.All, parameter => Assert.InRange(parameter.Group, 0, FleeDistanceParameters.Groups.Length - 1));
            // Read throws for index 9.
            Assert.Throws<ArgumentOutOfRangeException>(() => new FleeDistanceSettings().Read(9));
        }

        [Fact]
        public void FleePathsFitTheRangeOrHalfTheMinimumWhenRelaxed()
        {
            var paths = new FleeDistanceSettings { minPath = 10f, maxPath = 20f };
            // 15 lies inside 10 to 20; 25 is too long; 6 is too short.
            Assert.Equal(new[] { true, false, false }, new[] { 15f, 25f, 6f }.Select(length => paths.AcceptsPath(length)));
            // Relaxed, 6 passes because it is at least half the minimum of 10, while NaN still
            // fails.
            Assert.True(paths.AcceptsPath(6f, true));
            Assert.False(paths.AcceptsPath(float.NaN, true));
            // RouteDistance is the midpoint of 10 and 20.
            Assert.Equal(15f, paths.RouteDistance);
        }

        [Fact]
        public void FleePolicyKeepsFleeingInsideTheBufferThenHoldsAttacks()
        {
            var settings = new FleeDistanceSettings { distance = 10f, exitBuffer = 1f, attackDelay = 2f };
            var policy = new FleeRetreatPolicy();
            // At times 0 to 3: 10.5 is outside the distance of 10, so the unit does not flee. 10
            // starts the flight. 10.8 stays within the buffer, 10 + 1. 11.5 leaves it and ends the
            // flight.
            Assert.Equal(new[] { false, true, true, false }, new[] { 10.5f, 10f, 10.8f, 11.5f }.Select((nearest, time) => policy.Update(true, nearest, time, settings)));
            // Ending the flight at time 3 blocks attacks for the attack delay of 2, up to but not
            // including 5.
            Assert.True(policy.BlocksAttack(4.9f));
            Assert.False(policy.BlocksAttack(5f));
            Assert.False(policy.Update(true, float.NaN, 6f, settings));
            // Under player control the state is dropped.
            policy.Update(true, 1f, 7f, settings);
            // A false first argument stops the flight even with an enemy at 1, and clears the
            // attack block.
            Assert.False(policy.Update(false, 1f, 8f, settings));
            Assert.False(policy.BlocksAttack(8f));
        }

        [Fact]
        public void FleePolicyRecoversOnlyAfterAStallAndTheCooldown()
        {
            var settings = new FleeDistanceSettings { stallDelay = 1f, recoveryCooldown = 3f };
            var policy = new FleeRetreatPolicy();
            // Progress sets the starting distance of 10 at time 0.
            policy.Progress(10f, 0f);
            // 9 is progress; 8.9 after it is not (less than 0.15 better).
            Assert.Equal(new[] { false, false, true, false, false, true },
                new[] { (9f, 0.9f), (8.9f, 1.5f), (8.9f, 2f), (8.9f, 3.5f), (8.9f, 4.6f), (8.9f, 5f) }.Select(step => policy.Recover(step.Item1, step.Item2, settings)));
        }

        [Fact]
        public void FleeEditorDataGivesCopiesOfTheSavedOrDefaultSettings()
        {
            var data = new FleeDistanceEditorData { DefaultDistance = 7f };
            Assert.Equal(7f, data.Effective.distance);
            data.Settings = new FleeDistanceSettings { distance = 30f, maxPath = 5f };
            FleeDistanceSettings effective = data.Effective;
            // Effective is a copy, so changing it leaves the saved settings at 30.
            effective.distance = 1f;
            Assert.Equal(30f, data.Settings.distance);
            // The saved maxPath of 5 comes back as 12 in the effective copy.
            Assert.Equal(12f, effective.maxPath);
            Assert.Equal(7f, data.Defaults.distance);
        }

        /// <summary>
        /// These private types carry the type and method names that the transpiler's specifications
        /// look up, so Transpile accepts their MethodBase values.
        /// </summary>
        private static class FleeDistancePathHelper
        {
            /// <summary>
            /// The entity is argument 1 of this static method, which the Ldarg operand of 1
            /// confirms.
            /// </summary>
            internal static void AdvanceSearchCandidate(int step, Entity entity) { }
        }

        private sealed class FleeDistanceAiState
        {
            internal void IsPathProgressStalled(Entity entity) { }
        }

        [Fact]
        public void FleeTranspilerReplacesEachListedLiteralExactlyOnce()
        {
            MethodBase search = AccessTools.Method(typeof(FleeDistancePathHelper), nameof(FleeDistancePathHelper.AdvanceSearchCandidate));
            CodeInstruction Literal(float value) => new CodeInstruction(OpCodes.Ldc_R4, value);
            var output = FleeDistanceRuntime.Transpile(new[] { Literal(13.5f), Literal(2f), new CodeInstruction(OpCodes.Ret) }, search).ToList();
            // The 13.5 load stays and is followed by the entity argument, the index 9 and a call.
            // The 2f literal passes through unchanged.
            Assert.Equal(new[] { OpCodes.Ldc_R4, OpCodes.Ldarg, OpCodes.Ldc_I4, OpCodes.Call, OpCodes.Ldc_R4, OpCodes.Ret }, output.Select(instruction => instruction.opcode));
            Assert.Equal(new object[] { 1, 9 }, new[] { output[1].operand, output[2].operand });
            // A listed literal that appears twice or is missing makes Transpile throw, and so does
            // a method whose listed literal is absent.
            Assert.Throws<InvalidOperationException>(() => FleeDistanceRuntime.Transpile(new[] { Literal(13.5f), Literal(13.5f) }, search));
            Assert.Throws<InvalidOperationException>(() => FleeDistanceRuntime.Transpile(new[] { Literal(2f) }, search));
            Assert.Throws<InvalidOperationException>(() => FleeDistanceRuntime.Transpile(new[] { Literal(0.5f) },
                AccessTools.Method(typeof(FleeDistanceAiState), nameof(FleeDistanceAiState.IsPathProgressStalled))));
            // An entity without settings keeps the original constant; each method is listed once.
            Assert.Equal(13.5f, FleeDistanceRuntime.Constant(13.5f, Entity.Null, 9));
            // Type.Method pairs are all distinct, so each method appears once among the
            // specifications.
            Assert.Equal(FleeDistanceRuntime.Specifications.Length, FleeDistanceRuntime.Specifications.Select(spec => spec.Type + "." + spec.Method).Distinct().Count());
        }
    }
}
