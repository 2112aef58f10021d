/*
 * Drives the unit creator's extra pages through CreatorKit and checks the rule classes behind them
 * with edge-case numbers. The editor facts share one path: register bodies, open an editor on
 * them, click and type into its pages, save the unit to its user file, read that file back the way
 * the game loads user units, then spawn it and inspect what the battle unit received. Each kit is
 * disposed when its fact ends, which puts the palette back, destroys tracked objects and removes
 * the bases, stock units and saved files it registered. Each editor fact uses its own id range.
 * The rule facts need no editor and pin down clamping, fallbacks, ordering and the saved JSON
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Unity.Entities;
using Xunit;
using Object = UnityEngine.Object;
using AiRange = Landfall.TABS.AI.Components.Range;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class CreatorStatsTests : GameTest
    {
        // Job 17: the movement and targeting pages beside the rows, saved with the unit, steer it in battle.
        [Fact]
        public void Job17_BehaviourPagesSaveWithTheUnitAndSteerItInBattle()
        {
            // A using declaration disposes the kit when the method leaves, even after a failed
            // assertion, so the body under 1700001 and the saved unit file are removed.
            using var kit = new CreatorKit();
            // Editor makes a new unit on this single body and runs three frames, so the screen and
            // its preview exist before the first click.
            var manager = kit.Editor(kit.Body("Job17 body", 1700001));
            // Click invokes the last active button whose object name or label text matches, then
            // runs one frame, so the behaviour page is built by the time Of reads it.
            CreatorKit.Click(manager.UIManager, "Movement stats");
            var page = UnitBehaviourEditor.Of(manager).Page;
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "MELEE SETTINGS");
            CreatorKit.Click(page, "DISTANCE");
            // Type raises the stat cell's end-edit event as a player's entry would; this
            // multiplier of 2 is what later turns a preferred distance of 1.5 into 3.
            CreatorKit.Type(page, "Preferred distance multiplier", "2");
            CreatorKit.Type(page, "Preferred distance offset", "far"); // not a number: stays 0
            CreatorKit.Click(page, "SaveMovement");
            CreatorKit.Click(page, "Back");
            // After Back the editor reports no open page, so the targeting page below is opened
            // fresh.
            Assert.Null(UnitBehaviourEditor.Of(manager).Page);
            CreatorKit.Click(manager.UIManager, "Targeting stats");
            page = UnitBehaviourEditor.Of(manager).Page;
            // A search radius of 5 decides the two attack targets at the end: 8 metres lies
            // outside it and 4 metres inside.
            CreatorKit.Type(page, "Target search radius", "5");
            CreatorKit.Click(page, "SAVE TARGETING");
            CreatorKit.Click(page, "Back");

            // The chain saves the unit among the user's units, reads the file back through the
            // game's deserializer with its text kept in kit.Json, and spawns the result with its
            // ECS unit started.
            var unit = kit.Spawn(kit.Load(kit.Save("Job17 unit")));
            Assert.Contains("\"betterTracingBehaviourStats\"", kit.Json);
            // Set on the spawned unit, 1.5 comes back as 3: 1.5 times the saved multiplier 2, plus
            // the offset 0 left by the rejected text.
            unit.m_PreferedDistance = 1.5f;
            Assert.Equal(3f, unit.api.GetPrefferedRange());
            // A target at 8 metres is beyond the radius of 5 and must not become the unit's
            // distance to target; the one at 4 metres must.
            unit.api.SetAttackTarget(new TargetData { DistanceToTarget = 8f }, true);
            Assert.NotEqual(8f, unit.data.distanceToTarget);
            unit.api.SetAttackTarget(new TargetData { DistanceToTarget = 4f }, true);
            Assert.Equal(4f, unit.data.distanceToTarget);
        }

        // Job 18: the "Melee distance" movement type, saved by name and held at 1.2 m in battle.
        [Fact]
        public void Job18_MeleeDistanceTypeIsSavedAndHoldsItsDistance()
        {
            using var kit = new CreatorKit();
            var manager = kit.Editor(kit.Body("Job18 body", 1800001));
            // The editor's Awake and its screen's Start both add the type, once.
            Assert.Single(manager.MovementTypes, type => type.DisplayName == "Melee distance");
            // The movement type is chosen from the editor's list by the name it shows.
            Ui.Choose(manager, "Movement", "Melee distance");
            // The label keeps the raw type name and is not passed through localisation, which the
            // two asserts below check.
            var label = manager.UIManager.GetComponentsInChildren<LocalizeText>(true).Single(text => text.name == "MovementName");
            Assert.False(label.Localized);
            Assert.Equal("Melee distance", label.LocaleID);

            // The saved file is rewritten before it is read, so loading has to cope with the older
            // assembly name.
            var path = kit.Save("Job18 unit");
            // A file written by an older build names the type with that build's assembly.
            File.WriteAllText(path, File.ReadAllText(path).Replace(typeof(MeleeDistanceMovement).AssemblyQualifiedName,
                typeof(MeleeDistanceMovement).FullName + ", MoreStats, Version=1.0.0.0"));
            // Loading must map the older assembly-qualified name onto the current
            // MeleeDistanceMovement type, or the movement list would not hold it.
            var blueprint = kit.Load(path);
            Assert.IsType<MeleeDistanceMovement>(blueprint.MovementComponents.Single());
            var unit = kit.Spawn(blueprint);
            // GameObjectEntity exposes the unit's ECS entity, where the marker must have become a
            // KeepPreferredDistance component with a preferred range of 1.2.
            var entity = unit.GetComponent<GameObjectEntity>();
            Assert.True(entity.EntityManager.HasComponent<KeepPreferredDistance>(entity.Entity));
            Assert.Equal(1.2f, entity.EntityManager.GetComponentData<AiRange>(entity.Entity).PreferredRange);
            Assert.Equal(1.2f, unit.api.GetPrefferedRange());
            // Checked again after spawning: the blueprint still lists the marker type, whatever
            // the battle entity was given.
            Assert.IsType<MeleeDistanceMovement>(blueprint.MovementComponents.Single());
        }

        // Job 19: Target Priority, Turn Speed, Arm Movement and Balance on the stats page, saved and loaded back.
        [Fact]
        public void Job19_ExtraCreatorStatsSaveAndLoadBack()
        {
            using var kit = new CreatorKit();
            var manager = kit.Editor(kit.Body("Job19 body", 1900001));
            // STATS opens the page that holds the four extra stat cells; Type finds each cell by
            // its locale id.
            CreatorKit.Click(manager.UIManager, "STATS");
            var stats = manager.UIManager.StatsPage;
            CreatorKit.Type(stats, "Target Priority", "0");
            CreatorKit.Type(stats, "Turn Speed", "1.5");
            CreatorKit.Type(stats, "Arm Movement", "3");
            CreatorKit.Type(stats, "Balance", "250"); // beyond the range: kept at 100

            // A target priority of 0 is stored as NaN and a turn speed of 1.5 as 150, the same
            // encoding that StandaloneCreatorStats_WriteEncodesPriorityAndTurnSpeedAndReadReverses
            // checks directly.
            var blueprint = kit.Load(kit.Save("Job19 unit"));
            Assert.True(float.IsNaN(blueprint.targetingPriorityMultiplier));
            Assert.Equal(150f, blueprint.turnSpeed);
            Assert.Equal(3f, blueprint.ArmLimitMultiplier);
            Assert.Equal(100f, blueprint.balanceMultiplier);
            // The saved block for these stats carries version 1, a hasBalance flag and the clamped
            // balance.
            Assert.Contains("\"betterTracingUnitStats\":{\"version\":1,\"hasBalance\":true,\"balance\":100.0", kit.Json);

            // Loaded back into the editor, stats 6 to 11 must read 0, 1, 1, 1.5, 3 and 100: NaN
            // priority turns back into 0, 150 back into 1.5, and the two stats left alone read 1.
            manager.LoadUnit(blueprint);
            Assert.Equal(new[] { 0f, 1f, 1f, 1.5f, 3f, 100f }, Enumerable.Range(6, 6)
                .Select(id => manager.GetStatValue((UnitEditorManager.StatsWrapper.UnitStat)id)));
        }

        // Job 20: BASE STATS lists the body's tunable fields; SAVE BASE keeps them with the unit and the spawned body uses them.
        [Fact]
        public void Job20_BaseStatsPageSavesFieldsThatTheSpawnedBodyUses()
        {
            using var kit = new CreatorKit();
            var body = kit.Body("Job20 body", 2000001);
            // The legs carry the MovementHandler and Balance whose fields the BASE STATS page
            // lists and whose values the spawned copy must take.
            var legs = Child(body, "Legs");
            legs.AddComponent<MovementHandler>();
            legs.AddComponent<Balance>();
            var manager = kit.Editor(body);
            CreatorKit.Click(manager.UIManager, "BASE STATS");
            // Dialog is the open base page; Field finds a row by its "Name" text and returns the
            // number field in the same row.
            var page = UnitBaseEditor.Of(manager).Dialog;
            CreatorKit.Field(page, "MOVEMENT FORCE").onEndEdit.Invoke("2.5");
            // A value that is not a number marks its row, and the first save is refused with the
            // message checked next.
            CreatorKit.Field(page, "BALANCE FORCE").onEndEdit.Invoke("strong");
            CreatorKit.Click(page, "SaveBase");
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "Correct the highlighted stat values before saving.");
            // Once the value is corrected, the second save goes through and Back closes the page.
            CreatorKit.Field(page, "BALANCE FORCE").onEndEdit.Invoke("3");
            CreatorKit.Click(page, "SaveBase");
            CreatorKit.Click(page, "Back");
            Assert.Null(UnitBaseEditor.Of(manager).Dialog);

            var unit = kit.Spawn(kit.Load(kit.Save("Job20 unit")));
            Assert.Contains("\"betterTracingBase\"", kit.Json);
            // The spawned unit is a copy of the body, so its handler takes 2.5 and its balance 3,
            // while the registered body's own legs keep the default 1.
            Assert.Equal(2.5f, unit.GetComponentInChildren<MovementHandler>().multiplier);
            Assert.Equal(3f, unit.GetComponentInChildren<Balance>().forceMultiplier);
            Assert.Equal(1f, legs.GetComponent<MovementHandler>().multiplier);
        }

        // Job 21: BASE COLORS recolours each body part by hex, live on the preview; saved, the spawned body wears them.
        [Fact]
        public void Job21_BaseColorsRecolourPartsOnThePreviewAndInBattle()
        {
            using var kit = new CreatorKit();
            var body = kit.Body("Job21 body", 2100001);
            foreach (var part in new[] { "Head", "Torso" })
                Child(body, part).AddComponent<MeshRenderer>().sharedMaterial = kit.Track(new Material(Shader.Find("Standard")) { name = "MAT_" + part, color = Color.white });
            // The torso wears the team colour; the palette's entry for its material is green on the blue side.
            var team = body.transform.Find("Torso").gameObject.AddComponent<TeamColor>();
            // The red side uses the torso's own material and the blue side a separate copy, which
            // the palette entry below maps to green.
            team.redMaterial = team.GetComponent<MeshRenderer>().sharedMaterial;
            team.blueMaterial = kit.Track(new Material(team.redMaterial) { name = "MAT_Blue" });
            // TeamColors swaps the editor palette for this one entry and remembers the old array,
            // which Dispose puts back.
            kit.TeamColors(new TeamColorPaletteData { m_materialRed = team.redMaterial, m_materialBlue = team.blueMaterial, m_colorBlue = Color.green });
            var manager = kit.Editor(body);
            CreatorKit.Click(manager.UIManager, "BASE COLORS");
            var page = UnitBaseEditor.Of(manager).Dialog;
            // One hex field serves every body part; the BodyPart buttons choose which part it
            // edits.
            var hex = page.GetComponentsInChildren<TMPro.TMP_InputField>().Single(field => field.name == "HexColor");
            CreatorKit.Click(page, "BodyPart0");
            // A leading # is accepted here, and 0000FF below shows that six bare hex digits are
            // accepted too.
            hex.onEndEdit.Invoke("#FF0000");
            CreatorKit.Click(page, "BodyPart1");
            hex.onEndEdit.Invoke("blue"); // not six hex digits: ignored
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "Use a six-digit hex color, such as FF6633.");
            hex.onEndEdit.Invoke("0000FF");
            // One frame lets the preview renderers take the new colours before they are read.
            EngineLoop.Run(1);
            var preview = UnitBaseEditor.Of(manager).PreviewRoot.GetComponentsInChildren<MeshRenderer>();
            // Preview renderers come in child order, head then torso, so red belongs to BodyPart0
            // and blue to BodyPart1.
            Assert.Equal(new[] { Color.red, Color.blue }, preview.Select(renderer => renderer.sharedMaterial.color));
            CreatorKit.Click(page, "SaveBase");
            CreatorKit.Click(page, "Back");

            // A blue unit keeps its colours when the game writes its team colours again.
            var unit = kit.Spawn(kit.Load(kit.Save("Job21 unit")), Team.Blue);
            // SetTeamColor writes the team material again as the game does; the head keeps its red
            // while the torso shows the palette's green, not the 0000FF picked in the editor.
            unit.GetComponentInChildren<TeamColor>().SetTeamColor(Team.Blue);
            Assert.Equal(new[] { Color.red, Color.green }, unit.GetComponentsInChildren<MeshRenderer>().Select(renderer => renderer.sharedMaterial.color));
            // The registered body's head material is still white, so recolouring touched only the
            // preview and the spawned copy.
            Assert.Equal(Color.white, body.GetComponentInChildren<MeshRenderer>().sharedMaterial.color);
        }

        // Job 22: the base picker adds the stock bodies and the bodies mod units use, once each, in a scrolling grid.
        [Fact]
        public void Job22_BasePickerOffersEveryStockAndModUnitBody()
        {
            using var kit = new CreatorKit();
            var own = kit.Body("Job22 Own", 2200001);
            var stock = kit.Body("Job22 Stock", 2200002);
            // This mod body is used by the mod unit registered two lines down, while the unused
            // mod body has no such unit and must not be offered.
            var modded = kit.Body("Job22 Modded", 2200003, mod: 77);
            kit.Body("Job22 Unused", 2200004, mod: 77);
            kit.StockUnit(modded, "Job22 mod unit", 2200005, mod: 77);
            // Another object with the own body's id is no new base.
            var copy = kit.Body("Job22 Own copy", 2200001, register: false);
            // The copy goes into the unit base list by hand, so the kit does not track it; the
            // finally block removes it again.
            DM.LandfallUnitDatabase.GetDatabase().UnitBaseList.Add(copy);
            try
            {
                var manager = kit.Editor(own);
                var bases = manager.UnitBases.Select(wrapper => wrapper.UnitBaseBlueprint.UnitBase).ToList();
                // Other registered bases are filtered out by prefix; the expected order is own,
                // stock, modded, with neither the unused body nor the copy sharing 2200001.
                Assert.Equal(new[] { own, stock, modded }, bases.Where(body => body.name.StartsWith("Job22")));
                CreatorKit.Click(manager.UIManager, "UNIT BASE");
                var grid = manager.UIManager.unitBaseGrid;
                // A ScrollRect under the grid means the base buttons scroll instead of
                // overflowing.
                Assert.NotNull(grid.GetComponentInChildren<UnityEngine.UI.ScrollRect>());
                var buttons = grid.GetComponentsInChildren<UnitEditorUnitBaseButton>().Where(button => button.name.StartsWith("Job22")).ToList();
                Assert.Equal(new[] { "Job22 Own", "Job22 Stock", "Job22 Modded" }, buttons.Select(button => button.name));
                // Clicking the third button, the modded body, must make that body the one the
                // edited unit stands on.
                buttons[2].onClick.Invoke();
                Assert.Same(modded, UnitRiderRuntime.Body(manager).UnitBase);
            }
            finally
            {
                DM.LandfallUnitDatabase.GetDatabase().UnitBaseList.Remove(copy);
            }
        }

        // Job 23: DEFAULTS loads a copy of another unit, hidden stats included, and later edits merge into it.
        [Fact]
        public void Job23_DefaultsCopyAUnitAndMergeLaterEdits()
        {
            using var kit = new CreatorKit();
            var knightBody = kit.Body("Job23 Knight body", 2300001);
            // The knight's id 2300002 is what the saved JSON later names as the copy's source.
            var knight = kit.StockUnit(knightBody, "Job23 Knight", 2300002);
            knight.health = 300f;
            knight.rangeMultiplier = 2f;
            knight.VoicePitch = -3f; // no usable pitch: the copy speaks at 1
            // The movement list is one of the hidden settings the copy must carry into the saved
            // file.
            knight.MovementComponents = new List<IMovementComponent> { new NeverStopRunning() };
            kit.StockUnit(null, "Job23 Bodiless", 2300003); // no body: not offered
            var manager = kit.Editor(kit.Body("Job23 own body", 2300004));
            CreatorKit.Click(manager.UIManager, "Defaults");
            // Thirty frames give the unit list time to fill before its cells are read.
            EngineLoop.Run(30);
            var list = manager.UIManager.listSelectScreen;
            var cells = list.GetComponentsInChildren<UnitEditorRiderSelectCell>();
            Assert.DoesNotContain(cells, cell => cell.m_unitName.text.StartsWith("Job23 Bodiless"));
            // Clicking the knight's cell loads a copy of it; two frames let the editor take it in.
            cells.Single(cell => cell.m_unitName.text == "Job23 Knight").onClick.Invoke();
            EngineLoop.Run(2);

            Assert.Same(knightBody, UnitRiderRuntime.Body(manager).UnitBase);
            Assert.Equal(300f, manager.GetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Health));
            // The knight's pitch of -3 is not usable, so the copy's pitch reads 1.
            Assert.Equal(1f, manager.UIManager.GetPitch());
            // An edit after the copy is loaded must merge with the copied stats, not replace them.
            manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.Health, 350f);
            var saved = kit.Load(kit.Save("Job23 copy"));
            Assert.Equal(350f, saved.health);
            Assert.Equal(2f, saved.rangeMultiplier);
            Assert.IsType<NeverStopRunning>(saved.MovementComponents.Single());
            // The saved file records where the defaults came from: mod -1 and unit 2300002.
            Assert.Contains("\"betterTracingDefaults\":{\"sourceMod\":-1,\"sourceUnit\":2300002", kit.Json);
            // The knight's own health is unchanged, so the editor worked on a copy of the
            // blueprint.
            Assert.Equal(300f, knight.health);
        }

        // ----- Job 17 rules -----

        private const string Melee = "Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance";
        /// <summary>
        /// Its parameters 6 and 7 are the circle's minimum and maximum distance, as the Clone and
        /// Valid facts show.
        /// </summary>
        private const string Circle = "TGCore.Library.CircleTargetUnitEditor";

        /// <summary>
        /// Profile builds a profile from parallel arrays: fields holds parameter ids and values
        /// holds the number for the id at the same index.
        /// </summary>
        private static BehaviourProfile Profile(string type, bool targeting, int[] fields, float[] values) =>
            new BehaviourProfile { type = type, targeting = targeting, fields = fields, values = values };

        [Fact]
        public void BehaviourRules_ScaleDistanceAndSpeedAndLimitTargets()
        {
            // A null profile leaves the preferred distance as it is.
            Assert.Equal(4f, BehaviourRules.Preferred(4f, null));
            // Multiplier 1.5 and offset -10 give 4 times 1.5 minus 10, which is -4; the expected 0
            // shows the result does not go below zero.
            Assert.Equal(0f, BehaviourRules.Preferred(4f, Profile(Melee, false, new[] { 3, 4 }, new[] { 1.5f, -10f })));
            // Here 4 times 2 plus 1 gives the expected 9.
            Assert.Equal(9f, BehaviourRules.Preferred(4f, Profile(Melee, false, new[] { 3, 4 }, new[] { 2f, 1f })));
            // Parameter 0 scales forward speed by 2 and parameter 1 backward speed by .5, so 3
            // becomes 6 and -3 becomes -1.5.
            var speeds = Profile(Melee, false, new[] { 0, 1 }, new[] { 2f, .5f });
            Assert.Equal(6f, BehaviourRules.Speed(3f, speeds));
            Assert.Equal(-1.5f, BehaviourRules.Speed(-3f, speeds));
            // Parameter 20 is the search radius, 5 here; parameter 21, set to 2, feeds the score
            // below.
            var radius = Profile(BehaviourCatalog.Enemy, true, new[] { 20, 21 }, new[] { 5f, 2f });
            // A radius of 0 sets no limit, so even an infinite distance is inside.
            Assert.True(BehaviourRules.InRadius(float.PositiveInfinity, Profile(BehaviourCatalog.Enemy, true, new[] { 20 }, new[] { 0f })));
            Assert.True(BehaviourRules.InRadius(5f, radius));
            Assert.False(BehaviourRules.InRadius(6f, radius));
            // A NaN distance never counts as inside the radius.
            Assert.False(BehaviourRules.InRadius(float.NaN, radius));
            // Inside the radius the expected score is 2 instead of the base 10; outside it is
            // float.MinValue so that target cannot win; with no profile the score stays 10.
            Assert.Equal(2f, BehaviourRules.Score(10f, 4f, radius));
            Assert.Equal(float.MinValue, BehaviourRules.Score(10f, 6f, radius));
            Assert.Equal(10f, BehaviourRules.Score(10f, 6f, null));
        }

        [Fact]
        public void BehaviourProfile_ReadTakesTheLastFiniteEntryWithinBounds()
        {
            // Values is one shorter than fields, so the last entry, field 3, has no number, and
            // field 0 appears three times with 2, 9 and NaN.
            var profile = Profile(Melee, false, new[] { 0, 2, 0, 0, 3 }, new[] { 2f, 3f, 9f, float.NaN });
            Assert.Equal(5f, profile.Read(0, 1f)); // 9 is the last finite advance speed, kept within 0 to 5
            // Field 2 has a single value, 3, which lies within its bounds.
            Assert.Equal(3f, profile.Read(2, 1f));
            Assert.Equal(1f, profile.Read(3, 1f)); // no value for the fifth field
            Assert.Equal(7f, profile.Read(4, 7f));
        }

        [Fact]
        public void BehaviourProfile_CloneKeepsTheTypesParametersInOrder()
        {
            // Field 99 is unknown and 20 belongs to targeting, so both go; of the field-0 entries
            // the later 3 wins, and -500 for the offset is clamped to -100, leaving fields 0 and
            // 4.
            var copy = Profile(Melee, false, new[] { 99, 4, 20, 0, 0 }, new[] { 1f, -500f, 5f, 2f, 3f }).Clone();
            Assert.Equal(new[] { 0, 4 }, copy.fields);
            Assert.Equal(new[] { 3f, -100f }, copy.values);
            // A circle's maximum distance is raised to its minimum.
            var circle = Profile(Circle, false, new[] { 6, 7 }, new[] { 8f, 3f }).Clone();
            // The minimum 8 stays and the maximum 3 is raised to match it.
            Assert.Equal(new[] { 8f, 8f }, circle.values);
        }

        /// <summary>
        /// Ids are expected in the catalog's order for each type, not sorted, as the nearest-friend
        /// list ending 28 then 27 shows; a null targeting type and FleeDistance offer nothing, an
        /// unknown targeting type only parameter 20.
        /// </summary>
        [Theory]
        [InlineData(Melee, false, new[] { 0, 1, 2, 3, 4 })]
        [InlineData("Landfall.TABS.AI.Components.Modifiers.NeverStopRunning", false, new[] { 0, 2 })]
        [InlineData("Landfall.TABS.AI.Components.Modifiers.KeepRangedDistance", false, new[] { 0, 1, 2, 3, 4, 5 })]
        [InlineData(Circle, false, new[] { 0, 1, 2, 6, 7 })]
        [InlineData("Landfall.TABS.AI.Components.Modifiers.FleeDistance", false, new int[0])]
        [InlineData(null, true, new int[0])]
        [InlineData("Some.OtherTargeting", true, new[] { 20 })]
        [InlineData(BehaviourCatalog.Enemy, true, new[] { 20, 21, 22 })]
        [InlineData(BehaviourCatalog.Health, true, new[] { 20, 21, 23, 24 })]
        [InlineData(BehaviourCatalog.Nearest, true, new[] { 20, 21, 24, 25, 26, 28, 27 })]
        [InlineData(BehaviourCatalog.Price, true, new[] { 20, 21, 24, 26 })]
        public void BehaviourCatalog_ParametersFollowTheType(string type, bool targeting, int[] ids)
        {
            // Only each parameter's Id is compared, and in order.
            Assert.Equal(ids, BehaviourCatalog.Parameters(type, targeting).Select(parameter => parameter.Id));
        }

        [Fact]
        public void BehaviourCatalog_LiveComponentSuppliesNativeDefaults()
        {
            // A live component's settings become the defaults: its minimum of 1500 is expected as
            // 1000, and its NaN maximum leaves parameter 7 out altogether.
            var circle = new TGCore.Library.CircleTargetUnitEditor { minCircleDistance = 1500f, maxCircleDistance = float.NaN };
            var parameters = BehaviourCatalog.Parameters(Circle, false, circle);
            Assert.Equal(1000f, parameters.Single(parameter => parameter.Id == 6).Default);
            Assert.DoesNotContain(parameters, parameter => parameter.Id == 7);
            // PrioritizeMount set on the component gives parameter 28 a default of 1.
            var nearest = new FindNearestFriendTargeting { PrioritizeMount = true };
            Assert.Equal(1f, BehaviourCatalog.Parameters(BehaviourCatalog.Nearest, true, nearest).Single(parameter => parameter.Id == 28).Default);
        }

        [Fact]
        public void BehaviourCatalog_NormalizeClampsRoundsAndResets()
        {
            // An unknown id gives 0, NaN falls back to the health urgency default 3, 5000 is
            // clamped to 1000, -500 to -100, and a toggle's .6 rounds to 1.
            Assert.Equal(0f, BehaviourCatalog.Normalize(99, 5f));
            Assert.Equal(3f, BehaviourCatalog.Normalize(BehaviourCatalog.HealthUrgency, float.NaN));
            Assert.Equal(1000f, BehaviourCatalog.Normalize(BehaviourCatalog.SearchRadius, 5000f));
            Assert.Equal(-100f, BehaviourCatalog.Normalize(BehaviourCatalog.DistanceOffset, -500f));
            Assert.Equal(1f, BehaviourCatalog.Normalize(BehaviourCatalog.PrioritizeMount, .6f));
        }

        [Fact]
        public void BehaviourCatalog_ValidNeedsACircleMinimumNoAboveItsMaximum()
        {
            // A null profile is valid, and a melee profile ignores fields 6 and 7 even when 8 is
            // above 3.
            Assert.True(BehaviourCatalog.Valid(null));
            Assert.True(BehaviourCatalog.Valid(Profile(Melee, false, new[] { 6, 7 }, new[] { 8f, 3f })));
            // For a circle, a lone minimum of 10 passes while 11 fails.
            Assert.True(BehaviourCatalog.Valid(Profile(Circle, false, new[] { 6 }, new[] { 10f })));
            Assert.False(BehaviourCatalog.Valid(Profile(Circle, false, new[] { 6 }, new[] { 11f })));
            // A minimum of 8 above a maximum of 3 is invalid here, even though Clone would raise
            // the maximum to 8.
            Assert.False(BehaviourCatalog.Valid(Profile(Circle, false, new[] { 6, 7 }, new[] { 8f, 3f })));
        }

        [Fact]
        public void BehaviourCatalog_NameKnowsTheStockTypesAndSpellsOutOthers()
        {
            // Stock types map to fixed names, and an unknown type is expected spelt out from its
            // last dotted part in capitals with spaces.
            Assert.Equal("MELEE DISTANCE", BehaviourCatalog.Name(typeof(MeleeDistanceMovement).FullName));
            Assert.Equal("CLOSEST FRIEND", BehaviourCatalog.Name(BehaviourCatalog.Nearest));
            Assert.Equal("HOLD THE LINE", BehaviourCatalog.Name("Mod.Ai.HoldTheLine"));
        }

        [Fact]
        public void UnitBehaviourSettings_KeepOneCopyPerTypeAndRole()
        {
            var first = Profile(Melee, false, new[] { 0 }, new[] { 2f });
            var last = Profile(Melee, false, new[] { 0 }, new[] { 3f });
            var targeting = Profile(BehaviourCatalog.Enemy, true, new[] { 20 }, new[] { 5f });
            // Besides the duplicate melee pair, the list holds a null entry and one with an empty
            // type name.
            var settings = new UnitBehaviourSettings { profiles = new[] { first, null, Profile("", false, new[] { 0 }, new[] { 1f }), last, targeting } };
            // Find returns the last profile of the type, and the targeting flag must match too.
            Assert.Same(last, settings.Find(Melee, false));
            Assert.Null(settings.Find(Melee, true));
            // Clone drops the null entry, the empty type and the earlier duplicate, leaving copies
            // of last and targeting with values 3 and 5.
            var copy = settings.Clone();
            Assert.Equal(new[] { 3f, 5f }, copy.profiles.Select(profile => profile.values[0]));
            Assert.DoesNotContain(copy.profiles, profile => ReferenceEquals(profile, last));
            var put = Profile(Melee, false, new[] { 0 }, new[] { 4f });
            // Put replaces the melee profile, places it after the targeting one and stores a copy
            // of what it was given.
            copy.Put(put);
            Assert.Equal(new[] { 5f, 4f }, copy.profiles.Select(profile => profile.values[0]));
            Assert.NotSame(put, copy.Find(Melee, false));
        }

        [Fact]
        public void SerializedUnitBehaviour_RoundTripsThroughJson()
        {
            var settings = new UnitBehaviourSettings { profiles = new[] {
                Profile(Melee, false, new[] { 3, 0 }, new[] { 2f, 1.5f }),
                Profile(BehaviourCatalog.Enemy, true, new[] { 20 }, new[] { 5f }) } };
            // The settings pass through their flat serialized form and JsonUtility in both
            // directions.
            var json = JsonUtility.ToJson(SerializedUnitBehaviour.From(settings));
            var restored = JsonUtility.FromJson<SerializedUnitBehaviour>(json).Restore();
            // Fields saved as 3 then 0 come back in catalog order, 0 then 3, with each value still
            // beside its field.
            Assert.Equal(new[] { 0, 3 }, restored.Find(Melee, false).fields);
            Assert.Equal(new[] { 1.5f, 2f }, restored.Find(Melee, false).values);
            Assert.Equal(new[] { 5f }, restored.Find(BehaviourCatalog.Enemy, true).values);
        }

        [Fact]
        public void SerializedUnitBehaviour_RestoreSkipsBadEntriesAndUnknownVersions()
        {
            // The flat form keeps one type and targeting flag per profile, then per entry an index
            // into those, a field id and a number.
            var saved = new SerializedUnitBehaviour
            {
                types = new[] { Melee }, targeting = new[] { false },
                indices = new[] { 0, 5, -1, 0 }, fields = new[] { 3, 3, 3, 4 }, numbers = new[] { 2f, 9f, 9f, float.NaN }
            };
            // Indices 5 and -1 name no profile and the NaN number is dropped, leaving only field 3
            // with 2.
            var profile = saved.Restore().profiles.Single();
            Assert.Equal(new[] { 3 }, profile.fields);
            Assert.Equal(new[] { 2f }, profile.values);
            // An unknown version restores no profiles at all.
            saved.version = 2;
            Assert.Empty(saved.Restore().profiles);
            // A type with no entries restores nothing, so profiles without values are not kept.
            Assert.Empty(new SerializedUnitBehaviour { types = new[] { Melee }, targeting = new[] { false } }.Restore().profiles);
        }

        // ----- Job 18 rules -----

        [Fact]
        public void MeleeDistanceRules_AttackRangeAndHolding()
        {
            // Recognition goes by type: a default MeleeDistanceMovement counts, a default
            // KeepPreferredDistance and null do not.
            Assert.True(MeleeDistanceRules.IsMarker(default(MeleeDistanceMovement)));
            Assert.False(MeleeDistanceRules.IsMarker(default(KeepPreferredDistance)));
            Assert.False(MeleeDistanceRules.IsMarker(null));
            // Each expected range is the largest finite positive argument, or .1 when there is
            // none.
            Assert.Equal(2.5f, MeleeDistanceRules.AttackRange(-1f, 2.5f, null));
            Assert.Equal(.1f, MeleeDistanceRules.AttackRange(float.NaN, null, float.NaN));
            Assert.Equal(3f, MeleeDistanceRules.AttackRange(.05f, 1f, 3f));
            Assert.Equal(.5f, MeleeDistanceRules.AttackRange(.5f, -1f, float.NaN));
            // With all three flags set, .9 holds at 1.2 but 1 and NaN do not; with the third flag
            // clear even 50 holds; with the second clear nothing holds.
            Assert.True(MeleeDistanceRules.CanHold(true, true, true, .9f, 1.2f));
            Assert.False(MeleeDistanceRules.CanHold(true, true, true, 1f, 1.2f));
            Assert.False(MeleeDistanceRules.CanHold(true, true, true, float.NaN, 1.2f));
            Assert.True(MeleeDistanceRules.CanHold(true, true, false, 50f, 1.2f));
            Assert.False(MeleeDistanceRules.CanHold(true, false, false, 0f, 1.2f));
        }

        [Fact]
        public void ExtraStatsCompatibility_RequalifiesOnlyTheMeleeDistanceName()
        {
            // The current assembly-qualified name is what an old reference must turn into.
            var current = typeof(MeleeDistanceMovement).AssemblyQualifiedName;
            // Surrounding spaces and the old assembly name are both accepted and mapped onto the
            // current type.
            Assert.Equal(current, ExtraStatsCompatibility.MovementTypeName(" Tabs.PersistentHealth.Mod.MeleeDistanceMovement , MoreStats, Version=1.0.0.0"));
            // A bare type name, a stock type, a blank name and null all pass through unchanged.
            Assert.Equal("Tabs.PersistentHealth.Mod.MeleeDistanceMovement", ExtraStatsCompatibility.MovementTypeName("Tabs.PersistentHealth.Mod.MeleeDistanceMovement"));
            var stock = typeof(KeepPreferredDistance).AssemblyQualifiedName;
            Assert.Equal(stock, ExtraStatsCompatibility.MovementTypeName(stock));
            Assert.Equal(" ", ExtraStatsCompatibility.MovementTypeName(" "));
            Assert.Null(ExtraStatsCompatibility.MovementTypeName(null));
        }

        // ----- Job 19 rules -----

        [Fact]
        public void StandaloneUnitData_NormalizeKeepsBalanceUsable()
        {
            // Non-finite and non-positive balances become 1, and others are clamped to between .1
            // and 100, as 250 and .01 show.
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 100f, .1f, 3f },
                new[] { float.NaN, float.PositiveInfinity, 0f, -2f, 250f, .01f, 3f }.Select(StandaloneUnitData.Normalize));
        }

        [Fact]
        public void StandaloneUnitData_ReadConvertsLegacyFieldsWhenNoCurrentBlock()
        {
            // Six names meet five values, so "MoreStats.Spawner.1" has no value, while
            // "A.BalanceMultiplier" gets 250.
            const string legacy = "\"extraFieldNames\":[\"A.BalanceMultiplier\",\"MoreStats.Spawner.3\",\"MoreStats.Spawner.0\",\"MoreStats.Spawner.7\",\"B.BalanceMultiplier\",\"MoreStats.Spawner.1\"],"
                + "\"extraFieldValues\":[\"250\",\"c\",\"a\",\"z\",\"heavy\"]";
            var record = new SerializedUnitBlueprint();
            // A block with version 2 is not accepted as current, so HasModern is false and the
            // legacy fields are read.
            StandaloneUnitData.Read("{" + legacy + ",\"betterTracingUnitStats\":{\"version\":2,\"balance\":7.0}}", record);
            Assert.False(StandaloneUnitData.HasModern(record));
            var json = "{\"a\":1}";
            // Extend appends the converted block to the given JSON text.
            StandaloneUnitData.Extend(record, ref json);
            // The balance 250 is written as 100, and the spawners keep "a" and "c" in number
            // order, without the "z" of Spawner.7.
            Assert.EndsWith("\"betterTracingUnitStats\":{\"version\":1,\"hasBalance\":true,\"balance\":100.0,\"spawners\":[\"a\",\"c\"]}\n}", json);
            var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            StandaloneUnitData.Restore(record, unit);
            Assert.Equal(100f, unit.balanceMultiplier);
            Object.DestroyImmediate(unit);
            // A version 1 block counts as current.
            StandaloneUnitData.Read("{" + legacy + ",\"betterTracingUnitStats\":{\"version\":1,\"hasBalance\":true,\"balance\":7.0}}", record);
            Assert.True(StandaloneUnitData.HasModern(record));
        }

        [Fact]
        public void StandaloneCreatorStats_WriteEncodesPriorityAndTurnSpeedAndReadReverses()
        {
            // The object stays inactive, so Unity does not run the manager's Awake when it is
            // added.
            var editor = new GameObject("Job19 stats editor");
            editor.SetActive(false);
            var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            try
            {
                var manager = editor.AddComponent<UnitEditorManager>();
                StandaloneCreatorStats.Ensure(manager);
                // Set writes a stat by its number: 6 is target priority, 7 shows up as
                // animationMultiplier and 9 is turn speed.
                void Set(int stat, float value) => manager.SetStatValue((UnitEditorManager.StatsWrapper.UnitStat)stat, value);
                // Shared turning data wins until Write gives the unit its own.
                unit.turningData = new UnitBlueprint.TurningData { turnSpeed = 40f, turnSpeedCurve = AnimationCurve.Linear(0f, 2f, 1f, 3f) };
                // While shared turning data is set, its turn speed of 40 reads back as .4.
                Assert.Equal(.4f, StandaloneCreatorStats.Read(unit, 9));
                // Priority 0 is stored as NaN, 1 as 0 and 2.5 as itself, and Read gives back each
                // original.
                foreach (var (priority, stored) in new[] { (0f, float.NaN), (1f, 0f), (2.5f, 2.5f) })
                {
                    Set(6, priority);
                    StandaloneCreatorStats.Write(manager, unit);
                    Assert.Equal(stored, unit.targetingPriorityMultiplier);
                    Assert.Equal(priority, StandaloneCreatorStats.Read(unit, 6));
                }
                Set(7, 2f);
                Set(9, 1.5f);
                // Write gives the unit its own turn speed of 150 and the shared curve, which
                // evaluates to 2 at 0, and clears turningData.
                StandaloneCreatorStats.Write(manager, unit);
                Assert.Equal(2f, unit.animationMultiplier);
                Assert.Null(unit.turningData);
                Assert.Equal(150f, unit.turnSpeed);
                Assert.Equal(2f, unit.turnSpeedCurve.Evaluate(0f));
                Assert.Equal(1.5f, StandaloneCreatorStats.Read(unit, 9));
                // Stat 12 lies past the extra stats, so Read throws.
                Assert.Throws<ArgumentOutOfRangeException>(() => StandaloneCreatorStats.Read(unit, 12));
            }
            finally
            {
                // Both objects are destroyed even when an assertion above fails.
                Object.DestroyImmediate(editor);
                Object.DestroyImmediate(unit);
            }
        }

        // ----- Job 20 rules -----

        private static WeaponSettingValue Value(string key, float number) => new WeaponSettingValue { key = key, number = number };

        [Fact]
        public void UnitBaseSettings_CloneDropsInvalidEntriesAndKeepsTheLast()
        {
            var settings = new UnitBaseSettings
            {
                baseMod = -1, baseId = 5,
                values = { Value("b:speed", 1f), null, Value("", 2f), Value("b:nan", float.NaN), Value(new string('k', 1025), 3f), Value("b:speed", 4f) },
                colors = { new BaseColorValue { key = "c:head", red = 1, blue = 2 }, new BaseColorValue { key = "c:bad", red = 0x1000000 },
                    new BaseColorValue { key = "c:neg", blue = -1 }, new BaseColorValue { key = "c:head", red = 3, blue = 4, team = true } }
            };
            // Clone keeps only the later "b:speed" with 4; the null entry, the empty key, the NaN
            // value and the 1025-character key are all dropped.
            var copy = settings.Clone();
            Assert.Equal(4f, copy.values.Single().number);
            // Red above 24 bits and a negative blue are dropped, and the repeated "c:head" keeps
            // its last entry.
            var color = copy.colors.Single();
            Assert.Equal((3, 4, true), (color.red, color.blue, color.team));
            // The kept colour is a new object, not the one in the source list.
            Assert.NotSame(settings.colors[3], color);
            // Matches compares both mod and id; empty settings match not even a default id.
            Assert.True(copy.Matches(new DatabaseID(-1, 5)));
            Assert.False(copy.Matches(new DatabaseID(0, 5)));
            Assert.False(new UnitBaseSettings().Matches(default));
        }

        [Fact]
        public void UnitBaseSettings_SameIgnoresOrderAndDuplicates()
        {
            // Make builds settings for base 5 from the given values.
            UnitBaseSettings Make(params WeaponSettingValue[] values) => new UnitBaseSettings { baseId = 5, values = values.ToList() };
            // Order is ignored, and of the two "a" entries the later 1 counts, so both sides hold
            // a = 1 and b = 2.
            Assert.True(Make(Value("a", 1f), Value("b", 2f)).Same(Make(Value("b", 2f), Value("a", 0f), Value("a", 1f))));
            Assert.False(Make(Value("a", 1f)).Same(Make(Value("a", 2f))));
            Assert.False(Make(Value("a", 1f)).Same(new UnitBaseSettings { baseId = 6, values = { Value("a", 1f) } }));
            Assert.False(Make().Same(null));
        }

        [Fact]
        public void SerializedUnitBaseSettings_RoundTripAndRejectBrokenArrays()
        {
            var settings = new UnitBaseSettings { baseMod = 3, baseId = 7, values = { Value("b:x", 2f) },
                colors = { new BaseColorValue { key = "c:y", red = 0x112233, blue = 0x445566, team = true } } };
            var saved = JsonUtility.FromJson<SerializedUnitBaseSettings>(JsonUtility.ToJson(SerializedUnitBaseSettings.From(settings)));
            Assert.True(saved.Restore().Same(settings));
            // Two numbers no longer match the saved keys, so all values are rejected while the
            // colour survives.
            saved.numbers = new[] { 2f, 3f };
            var restored = saved.Restore();
            Assert.Empty(restored.values);
            Assert.Single(restored.colors);
            // An unknown version restores no values but still keeps the base ids.
            saved.version = 2;
            restored = saved.Restore();
            Assert.False(restored.HasValues);
            Assert.Equal((3, 7), (restored.baseMod, restored.baseId));
        }

        /// <summary>
        /// SetParent with false keeps the child's local placement instead of its world one.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        [Fact]
        public void UnitBaseStatCatalog_BuildListsTheBodysFieldsAndReferencedAssets()
        {
            using var kit = new CreatorKit();
            var root = kit.Track(new GameObject("Base"));
            Child(root, "Legs").AddComponent<MovementHandler>();
            var blast = kit.Track(new GameObject("Blast"));
            blast.AddComponent<Explosion>();
            // The stomp refers to a blast outside the hierarchy, whose Explosion radius must still
            // be reachable through objectToSpawn.
            Child(root, "Stomp").AddComponent<SpawnObject>().objectToSpawn = blast;
            var rider = Child(root, "Rider");
            // The rider is a nested unit and the sword an item, so their components belong to
            // neither the MOVEMENT group nor any other key.
            rider.AddComponent<Unit>();
            rider.AddComponent<MovementHandler>();
            var sword = Child(root, "Sword");
            sword.AddComponent<CharacterItem>();
            sword.AddComponent<Balance>();

            var parameters = UnitBaseStatCatalog.Build(root);
            // Each key names the owning part's index, the component type with its ordinal and the
            // field; only the legs' handler appears.
            Assert.Equal(new[] { "b:0@MovementHandler#0/multiplier", "b:0@MovementHandler#0/lerpSpeed", "b:0@MovementHandler#0/stopForTurns", "b:0@MovementHandler#0/removeUpwardsHelp" },
                parameters.Where(parameter => parameter.Group == "MOVEMENT").Select(parameter => parameter.Field.Key));
            var toggle = parameters.Single(parameter => parameter.Field.Key.EndsWith("stopForTurns")).Field;
            // A bool field becomes an integer toggle from 0 to 1 in steps of 1.
            Assert.Equal((0f, 1f, 1f, true), (toggle.Min, toggle.Max, toggle.Step, toggle.Integer));
            // The key chains through the reference field into the referenced asset, and Part joins
            // the names down to the blast.
            var radius = parameters.Single(parameter => parameter.Field.Key == "b:1@SpawnObject#0/objectToSpawn:@Explosion#0/radius");
            Assert.Equal(("EFFECTS", "Base / Stomp / Blast", "Area radius"), (radius.Group, radius.Part, radius.Field.Label));
            Assert.Equal("Base / Legs", parameters[0].Part);
            // The sword's Balance lies inside an item, so no key names it.
            Assert.DoesNotContain(parameters, parameter => parameter.Field.Key.Contains("Balance"));
            // No key appears twice.
            Assert.Equal(parameters.Count, parameters.Select(parameter => parameter.Field.Key).Distinct().Count());
        }

        [Fact]
        public void UnitBaseStatCatalog_OwnedStopsAtNestedUnitsAndItems()
        {
            using var kit = new CreatorKit();
            var root = kit.Track(new GameObject("Base"));
            var legs = Child(root, "Legs").AddComponent<MovementHandler>();
            var rider = Child(root, "Rider");
            rider.AddComponent<Unit>();
            var riderLegs = Child(rider, "Legs").AddComponent<MovementHandler>();
            var sword = Child(root, "Sword");
            sword.AddComponent<CharacterItem>();
            var outside = kit.Track(new GameObject("Outside")).AddComponent<Balance>();
            // A part directly under the root is owned, and so is the root itself.
            Assert.True(UnitBaseStatCatalog.Owned(root.transform, legs));
            Assert.True(UnitBaseStatCatalog.Owned(root.transform, root.transform));
            // Anything under a nested unit or an item, outside the root, or null is not owned.
            Assert.False(UnitBaseStatCatalog.Owned(root.transform, riderLegs));
            Assert.False(UnitBaseStatCatalog.Owned(root.transform, sword.transform));
            Assert.False(UnitBaseStatCatalog.Owned(root.transform, outside));
            Assert.False(UnitBaseStatCatalog.Owned(root.transform, null));
        }

        [Fact]
        public void ModComponentSpecs_AddFieldsTakesRangeAndHintFromTheLabel()
        {
            // SpecProbes registers records for the probe types under "tests" and removes them on
            // dispose.
            using var probes = new SpecProbes();
            // AddFields supplied only labels, so every range and hint checked below comes from
            // each label's wording.
            var fields = ModComponentSpecs.Collect(probes.Probe, "k").ToDictionary(field => field.Member);
            Assert.Equal((.005f, 3600f, "Time in seconds used by this part of the effect."), (fields["hitInterval"].Min, fields["hitInterval"].Max, fields["hitInterval"].Hint));
            Assert.Equal((0f, 1f, "Chance from 0 to 1 that the effect triggers."), (fields["hitChance"].Min, fields["hitChance"].Max, fields["hitChance"].Hint));
            Assert.Equal((-1_000_000f, 1_000_000_000f), (fields["blastDamage"].Min, fields["blastDamage"].Max));
            Assert.StartsWith("Damage dealt by this part of the attack.", fields["blastDamage"].Hint);
            Assert.Equal((0f, 1000f, "Number of targets or objects used in one activation."), (fields["spawnCount"].Min, fields["spawnCount"].Max, fields["spawnCount"].Hint));
            Assert.Equal("Distance in metres used by this part of the effect.", fields["reach"].Hint);
            Assert.Equal(WeaponCategory.Effects, fields["reach"].Category);
        }

        [Fact]
        public void ModComponentSpecs_CollectBindsTheTypesAndItsBasesRecords()
        {
            using var probes = new SpecProbes();
            var fields = ModComponentSpecs.Collect(probes.Probe, "k");
            // The derived type's record comes first, then the base type's in the order added;
            // "title", a string, and "missing", which has no field, are left out.
            Assert.Equal(new[] { "extra", "hitInterval", "hitChance", "blastDamage", "spawnCount", "reach", "armed", "shots", "big" }, fields.Select(field => field.Member));
            // Each key is the given prefix, a slash and the member name.
            Assert.Equal("k/extra", fields[0].Key);
            Assert.Same(probes.Probe, fields[0].Owner);
            var armed = fields.Single(field => field.Member == "armed");
            // A bool field becomes a toggle from 0 to 1 although its record asked for 0 to 50.
            Assert.Equal((WeaponValueKind.Toggle, 0f, 1f), (armed.Kind, armed.Min, armed.Max));
            // An int field's step of .5 is raised to 1.
            Assert.Equal(1f, fields.Single(field => field.Member == "shots").Step);
            Assert.Equal(500f, fields.Single(field => field.Member == "big").Max); // widened to the current value
            Assert.Empty(ModComponentSpecs.Collect(null, "k"));
        }

        // ----- Job 21 rules -----

        [Fact]
        public void UnitBaseColorCatalog_RegionsGroupPaintableMaterials()
        {
            using var kit = new CreatorKit();
            var root = kit.Track(new GameObject("Base"));
            // Mat sets the colour only when alpha is above zero, so MAT_Plain keeps the shader's
            // own colour.
            Material Mat(string name, Color color, string shader = "Standard", int queue = 2000)
            {
                var material = kit.Track(new Material(Shader.Find(shader)) { name = name, renderQueue = queue });
                if (color.a > 0f) material.color = color;
                return material;
            }
            void Part(GameObject parent, string name, Material material) => Child(parent, name).AddComponent<MeshRenderer>().sharedMaterial = material;
            var skin = Mat("MAT_Skin", Color.yellow);
            Part(root, "Head", skin);
            Part(root, "Hand", skin);
            // The cape's transparent queue and the aura's particle shader keep both out of the
            // regions.
            Part(root, "Cape", Mat("MAT_Cape", Color.red, queue: 3000));
            Part(root, "Aura", Mat("MAT_Aura", Color.red, "Particles/Standard"));
            Part(root, "Shirt", Mat("MAT_Plain", Color.clear));
            // Belt and boots share a material name but not the material, so they become two
            // numbered regions.
            Part(root, "Belt", Mat("MAT_Cloth", Color.red));
            Part(root, "Boots", Mat("MAT_Cloth", Color.blue));
            var rider = Child(root, "Rider");
            rider.AddComponent<Unit>();
            // The helmet sits under a nested unit and is not counted.
            Part(rider, "Helmet", Mat("MAT_Helmet", Color.red));

            var regions = UnitBaseColorCatalog.For(root);
            // Head and hand share one material and so form one region, "Skin".
            Assert.Equal(new[] { "Skin", "Plain", "Cloth 1", "Cloth 2" }, regions.Select(region => region.Name));
            Assert.Equal(new[] { Color.yellow, Color.white, Color.red, Color.blue }, regions.Select(region => region.Original));
            Assert.Equal("c:0@UnityEngine.MeshRenderer#0/0", regions[0].Key);
            // A second call for the same root returns the same list.
            Assert.Same(regions, UnitBaseColorCatalog.For(root));
            var copy = kit.Track(Object.Instantiate(root));
            // Find maps the region's second part, the hand, onto the copy's second child; an
            // object without that part gives null.
            Assert.Same(copy.transform.GetChild(1).GetComponent<MeshRenderer>(), UnitBaseColorCatalog.Find(copy, regions[0].Parts[1]));
            Assert.Null(UnitBaseColorCatalog.Find(kit.Track(new GameObject("Empty")), regions[0].Parts[1]));
        }

        [Fact]
        public void UnitBaseColorCatalog_PacksSrgbWithinRange()
        {
            // Channels are clamped to 0 to 1 and alpha is ignored, so 2, -1 and 0 pack to FF0000.
            Assert.Equal(0xFF0000, UnitBaseColorCatalog.Pack(new Color(2f, -1f, 0f, .3f)));
            Assert.Equal(0x336699, UnitBaseColorCatalog.Pack(UnitBaseColorCatalog.Unpack(0x336699)));
            Assert.Equal(Color.green, UnitBaseColorCatalog.Unpack(0x00FF00));
        }

        // ----- Job 22 rules -----

        [Fact]
        public void UnitBaseCatalog_MissingAddsOfferedBasesOnceByObjectAndId()
        {
            using var kit = new CreatorKit();
            var own = kit.Body("Own", 1, register: false);
            var sameId = kit.Body("Same id", 1, register: false);
            var noId = kit.Body("No id", 0, register: false);
            var fresh = kit.Body("Fresh", 2, register: false);
            var freshTwin = kit.Body("Fresh twin", 2, register: false);
            // Own is already there, same id and fresh twin share an id with a kept base, no id has
            // id 0, fresh is taken once, and nulls are skipped.
            Assert.Equal(new[] { fresh }, new[] { own, null }.Missing(new[] { own, sameId, noId, fresh, freshTwin, fresh, null }));
            // A null list of present bases is treated as empty.
            Assert.Equal(new[] { fresh }, ((GameObject[])null).Missing(new[] { fresh }));
        }

        [Fact]
        public void UnitBaseCatalog_OffersStockBasesAndThoseModUnitsUse()
        {
            using var kit = new CreatorKit();
            var stock = kit.Body("Stock", 1, register: false);
            var modded = kit.Body("Modded", 2, mod: 9, register: false);
            var unused = kit.Body("Unused", 3, mod: 9, register: false);
            // Unit gives each blueprint id 10 under the given mod.
            UnitBlueprint Unit(GameObject body, int mod)
            {
                var unit = kit.Blueprint(body);
                unit.Entity.GUID = new DatabaseID(mod, 10);
                return unit;
            }
            var custom = Unit(unused, 9);
            // A custom unit does not count as a mod unit, so its body stays unused.
            custom.SetCustomUnit(9, "custom.json");
            var units = new[] { Unit(stock, -1), Unit(modded, 9), Unit(modded, 9), Unit(null, 9), custom, null };
            // Only modded is used: the stock unit is mod -1, the custom unit, the bodiless one and
            // the null entry are skipped, and its two units count once.
            Assert.Equal(new[] { modded }, units.UsedByModUnits());
            // Offered keeps the given bases that are stock or used by mod units, once each and in
            // order, without nulls.
            Assert.Equal(new[] { stock, modded }, new[] { stock, modded, unused, stock, null }.Offered(units.UsedByModUnits()));
        }

        // ----- Job 23 rules -----

        [Fact]
        public void UnitDefaultsControls_EffectivePitchFallsBackToOne()
        {
            // A finite positive pitch is kept and anything else becomes 1.
            Assert.Equal(new[] { 1.3f, 1f, 1f, 1f, 1f },
                new[] { 1.3f, 0f, -1f, float.NaN, float.PositiveInfinity }.Select(UnitDefaultsControls.EffectivePitch));
        }

        [Fact]
        public void UnitDefaultsControls_IndexOfMatchesByType()
        {
            var choices = new List<IMovementComponent> { null,
                new KeepPreferredDistance(), new NeverStopRunning(),
                new NeverStopRunning() };
            // Matching is by type: the first of the two NeverStopRunning entries is at 2, a
            // missing type gives -1, and so does null despite the null at 0.
            Assert.Equal(2, UnitDefaultsControls.IndexOf(choices, new NeverStopRunning()));
            Assert.Equal(-1, UnitDefaultsControls.IndexOf(choices, new FleeDistance()));
            Assert.Equal(-1, UnitDefaultsControls.IndexOf(choices, null));
        }
    }
}
