using System;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Unity.Entities;
using Xunit;
using AiRange = Landfall.TABS.AI.Components.Range;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class CreatorStatsTests : GameTest
    {
        // Job 17: the movement and targeting pages beside the rows, saved with the unit, steer it in battle.
        [Fact]
        public void Job17_BehaviourPagesSaveWithTheUnitAndSteerItInBattle()
        {
            using var kit = new CreatorKit();
            var manager = kit.Editor(kit.Body("Job17 body", 1700001));
            CreatorKit.Click(manager.UIManager, "Movement stats");
            var page = UnitBehaviourEditor.Of(manager).Page;
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "MELEE SETTINGS");
            CreatorKit.Click(page, "DISTANCE");
            CreatorKit.Type(page, "Preferred distance multiplier", "2");
            CreatorKit.Type(page, "Preferred distance offset", "far"); // not a number: stays 0
            CreatorKit.Click(page, "SaveMovement");
            CreatorKit.Click(page, "Back");
            Assert.Null(UnitBehaviourEditor.Of(manager).Page);
            CreatorKit.Click(manager.UIManager, "Targeting stats");
            page = UnitBehaviourEditor.Of(manager).Page;
            CreatorKit.Type(page, "Target search radius", "5");
            CreatorKit.Click(page, "SAVE TARGETING");
            CreatorKit.Click(page, "Back");

            var unit = kit.Spawn(kit.Load(kit.Save("Job17 unit")));
            Assert.Contains("\"betterTracingBehaviourStats\"", kit.Json);
            unit.m_PreferedDistance = 1.5f;
            Assert.Equal(3f, unit.api.GetPrefferedRange());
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
            manager.SelectMovementType(Array.FindIndex(manager.MovementTypes, type => type.DisplayName == "Melee distance"));
            var label = manager.UIManager.GetComponentsInChildren<LocalizeText>(true).Single(text => text.name == "MovementName");
            Assert.False(label.Localized);
            Assert.Equal("Melee distance", label.LocaleID);

            var path = kit.Save("Job18 unit");
            // A file written by an older build names the type with that build's assembly.
            File.WriteAllText(path, File.ReadAllText(path).Replace(typeof(MeleeDistanceMovement).AssemblyQualifiedName,
                typeof(MeleeDistanceMovement).FullName + ", MoreStats, Version=1.0.0.0"));
            var blueprint = kit.Load(path);
            Assert.IsType<MeleeDistanceMovement>(blueprint.MovementComponents.Single());
            var unit = kit.Spawn(blueprint);
            var entity = unit.GetComponent<GameObjectEntity>();
            Assert.True(entity.EntityManager.HasComponent<Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance>(entity.Entity));
            Assert.Equal(1.2f, entity.EntityManager.GetComponentData<AiRange>(entity.Entity).PreferredRange);
            Assert.Equal(1.2f, unit.api.GetPrefferedRange());
            Assert.IsType<MeleeDistanceMovement>(blueprint.MovementComponents.Single());
        }

        // Job 19: Target Priority, Turn Speed, Arm Movement and Balance on the stats page, saved and loaded back.
        [Fact]
        public void Job19_ExtraCreatorStatsSaveAndLoadBack()
        {
            using var kit = new CreatorKit();
            var manager = kit.Editor(kit.Body("Job19 body", 1900001));
            manager.UIManager.UnitPage.SwitchTab(1); // the STATS tab
            var stats = manager.UIManager.StatsPage;
            CreatorKit.Type(stats, "Target Priority", "0");
            CreatorKit.Type(stats, "Turn Speed", "1.5");
            CreatorKit.Type(stats, "Arm Movement", "3");
            CreatorKit.Type(stats, "Balance", "250"); // beyond the range: kept at 100

            var blueprint = kit.Load(kit.Save("Job19 unit"));
            Assert.True(float.IsNaN(blueprint.targetingPriorityMultiplier));
            Assert.Equal(150f, blueprint.turnSpeed);
            Assert.Equal(3f, blueprint.ArmLimitMultiplier);
            Assert.Equal(100f, blueprint.balanceMultiplier);
            Assert.Contains("\"betterTracingUnitStats\":{\"version\":1,\"hasBalance\":true,\"balance\":100.0", kit.Json);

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
            var legs = new GameObject("Legs");
            legs.transform.SetParent(body.transform, false);
            legs.AddComponent<MovementHandler>();
            legs.AddComponent<Balance>();
            var manager = kit.Editor(body);
            CreatorKit.Click(manager.UIManager, "BASE STATS");
            var page = UnitBaseEditor.Of(manager).Dialog;
            CreatorKit.Field(page, "MOVEMENT FORCE").onEndEdit.Invoke("2.5");
            CreatorKit.Field(page, "BALANCE FORCE").onEndEdit.Invoke("strong");
            CreatorKit.Click(page, "SaveBase");
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "Correct the highlighted stat values before saving.");
            CreatorKit.Field(page, "BALANCE FORCE").onEndEdit.Invoke("3");
            CreatorKit.Click(page, "SaveBase");
            CreatorKit.Click(page, "Back");
            Assert.Null(UnitBaseEditor.Of(manager).Dialog);

            var unit = kit.Spawn(kit.Load(kit.Save("Job20 unit")));
            Assert.Contains("\"betterTracingBase\"", kit.Json);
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
            {
                var child = new GameObject(part);
                child.transform.SetParent(body.transform, false);
                child.AddComponent<MeshRenderer>().sharedMaterial = kit.Track(new Material(Shader.Find("Standard")) { name = "MAT_" + part, color = Color.white });
            }
            var manager = kit.Editor(body);
            CreatorKit.Click(manager.UIManager, "BASE COLORS");
            var page = UnitBaseEditor.Of(manager).Dialog;
            var hex = page.GetComponentsInChildren<TMPro.TMP_InputField>().Single(field => field.name == "HexColor");
            CreatorKit.Click(page, "BodyPart0");
            hex.onEndEdit.Invoke("#FF0000");
            CreatorKit.Click(page, "BodyPart1");
            hex.onEndEdit.Invoke("blue"); // not six hex digits: ignored
            Assert.Contains(page.GetComponentsInChildren<TMPro.TMP_Text>(), text => text.text == "Use a six-digit hex color, such as FF6633.");
            hex.onEndEdit.Invoke("0000FF");
            EngineLoop.Run(1);
            var preview = UnitBaseEditor.Of(manager).PreviewRoot.GetComponentsInChildren<MeshRenderer>();
            Assert.Equal(new[] { Color.red, Color.blue }, preview.Select(renderer => renderer.sharedMaterial.color));
            CreatorKit.Click(page, "SaveBase");
            CreatorKit.Click(page, "Back");

            var unit = kit.Spawn(kit.Load(kit.Save("Job21 unit")), Team.Blue);
            Assert.Equal(new[] { Color.red, Color.blue }, unit.GetComponentsInChildren<MeshRenderer>().Select(renderer => renderer.sharedMaterial.color));
            Assert.Equal(Color.white, body.GetComponentInChildren<MeshRenderer>().sharedMaterial.color);
        }
    }
}
