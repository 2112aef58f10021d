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
    }
}
