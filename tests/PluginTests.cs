/*
 * Exercises the mod's plugin inside the running game. The first test checks that the gameplay
 * setting toggles the plugin's enabled state and writes it to the BepInEx config file. It also
 * checks that other settings' buttons leave it alone and that re-initialising the settings handler
 * keeps one entry. The second test compares the startup log's patch-class count with the
 * assembly's [HarmonyPatch] types.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class PluginTests : GameTest
    {
        // Job 1: the On/Off row in Settings › Gameplay, saved to the config file.
        [Fact]
        public void Job01_BetterTracingSettingTogglesAndSaves()
        {
            SettingsInstance setting = Game.Settings.GameplaySettings.Single(s => s.m_settingsKey == "Better Tracing");
            Assert.Equal(new[] { "On", "Off" }, setting.options);
            var button = new UnityEngine.GameObject("Row").AddComponent<MenuSettingsButton>();
            button.Init(setting);
            try
            {
                // Option index 1 is "Off" per the options asserted above, so the plugin must
                // report disabled and the config file must hold false.
                button.UpdateValue(1);
                Assert.False(BetterTracingPlugin.IsEnabled());
                string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, BetterTracingPlugin.PluginGuid + ".cfg"));
                Assert.Contains("BetterTracing = false", cfg);
                // Another setting's button leaves this one alone.
                var other = new UnityEngine.GameObject("Other").AddComponent<MenuSettingsButton>();
                other.Init(new SettingsInstance { m_settingsKey = "Other" });
                other.UpdateValue(0);
                Assert.False(BetterTracingPlugin.IsEnabled());
            }
            finally
            {
                // Inside finally so the setting is put back to "On" (index 0) even when an
                // assertion fails.
                button.UpdateValue(0);
            }
            Assert.True(BetterTracingPlugin.IsEnabled());
            // Re-initialising the handler keeps exactly one entry, holding the current value.
            Game.Settings.Init(true);
            Assert.Single(Game.Settings.GameplaySettings, s => s.m_settingsKey == "Better Tracing");
            // Assert.Same requires the very same instance to be returned, not an equal rebuilt
            // one.
            Assert.Same(setting, Game.Settings.GetSettingsInstance("Better Tracing"));
        }

        // Start: every [HarmonyPatch] class of the build is applied without a warning.
        [Fact]
        public void StartAppliesEveryPatchClass()
        {
            // Inherited attributes count too, and each type is counted once however many
            // HarmonyPatch attributes it carries.
            int classes = typeof(BetterTracingPlugin).Assembly.GetTypes()
                .Count(type => type.GetCustomAttributes(typeof(HarmonyPatch), true).Any());
            Assert.Contains(Game.StartLog, line => line.Contains($"Better Tracing loaded ({classes} patch classes)"));
            Assert.DoesNotContain(Game.StartLog, line => line.Contains("Could not"));
        }
    }
}
