/*
 * Loads the Better Tracing mod: it binds an on/off config value, then applies every Harmony patch
 * class in its own assembly one class at a time. It starts two coroutines, one that adds a
 * matching On/Off entry to the game's gameplay settings and one that installs optional runtime
 * hooks a frame later. The config entry is the single source of truth; the settings entry and its
 * callbacks only write to it through SetEnabled. OnDestroy undoes the patches, the setting
 * callback and the shared assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [BepInPlugin(PluginGuid, "Better Tracing", "1.1.0")]
    [BepInDependency("examplemodder.staycombatfix", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("othermodder.Technicalitems", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BetterTracingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ixmeren.tabs.better_tracing";
        private const string SettingKey = "Better Tracing";
        /// <summary>
        /// Persisted flag read by IsEnabled; written only by SetEnabled, which also saves the
        /// config file.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private Harmony _harmony;
        /// <summary>
        /// The menu entry that shows this setting, kept so repeated InjectSetting calls reuse it
        /// and OnDestroy can unsubscribe from it.
        /// </summary>
        private SettingsInstance _setting;
        internal static BetterTracingPlugin Instance { get; private set; }
        /// <summary>
        /// Reports false before Awake has bound the config and after OnDestroy has cleared
        /// Instance.
        /// </summary>
        internal static bool IsEnabled() => Instance != null ? Instance._enabled?.Value ?? false : false;
        internal static void LogPluginInfo(string message) => Instance?.Logger.LogInfo(message);
        internal static void LogPluginWarning(string message) => Instance?.Logger.LogWarning(message);
        private void Awake()
        {
            Instance = this;
            _enabled = Config.Bind("Gameplay", "BetterTracing", true,
                "Help units navigate obstacles and protect fast-moving ragdolls from tunnelling through terrain.");
            _harmony = new Harmony(PluginGuid);
            int patches = 0;
            // Patch each patch class separately so that one failing class
            // does not keep the others from being installed.
            foreach (Type type in typeof(BetterTracingPlugin).Assembly.GetTypes())
            {
                // Only types that carry HarmonyPatch, inherited attributes included, are handed to
                // Harmony.
                if (!type.GetCustomAttributes(typeof(HarmonyPatch), true).Any()) continue;
                // The count logged below includes only classes that patched without throwing.
                try { _harmony.CreateClassProcessor(type).Patch(); patches++; }
                catch (Exception ex) { Logger.LogWarning($"Could not patch {type.Name}: {ex.Message}"); }
            }
            StartCoroutine(InjectSettingWhenReady());
            // Both coroutines begin after Awake returns, so the registration and log line below
            // run first.
            StartCoroutine(InstallRuntimeWhenReady());
            SpawnerAbilityRegistry.EnsureRegistered();
            Logger.LogInfo($"Better Tracing loaded ({patches} patch classes). Personal Assassin Poof: {AssassinPoofCompatibility.PersonalOverrideEnabled}.");
        }


        private IEnumerator InstallRuntimeWhenReady()
        {
            // Waits one frame before installing. Each install below has its own try block, so a
            // failure in one still lets the later ones and the weapon restore run.
            yield return null;
            try
            {
                TechnicalAbilityRuntime.Install(_harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not enable optional Technical Items settings: {ex.Message}");
            }

            try
            {
                FleeDistanceRuntime.Install(_harmony);
                Logger.LogInfo("Per-unit Flee Distance stats enabled.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not enable Flee Distance stats: {ex.Message}");
            }

            try
            {
                UnitBehaviourRuntime.Install(_harmony);
                Logger.LogInfo("Per-unit movement and targeting stats enabled.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not enable movement/targeting stats: {ex.Message}");
            }

            try
            {
                RunicSpellsSpawns.Install(_harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not enable Runic Spells spawn hooks: {ex.Message}");
            }

            try
            {
                CalbeTecRuntime.Install(_harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not enable CalbeTec unit scaling: {ex.Message}");
            }

            // Restore the weapon settings of the user's units once the
            // content database is available.
            try
            {
                // Any exception from the database or from restoring a single unit stops the loop
                // for the remaining units and is logged once.
                foreach (UnitBlueprint unit in DM.ContentDatabase.Instance().GetUserUnitBlueprints())
                {
                    SavedUnitSelection.RestoreFromUnitFile(unit);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not recover early-loaded weapon settings: {ex.Message}");
            }
        }
        private IEnumerator InjectSettingWhenReady()
        {
            // BepInEx can construct plugins before ServiceLocator exists;
            // wait a limited number of frames for the settings handler.
            for (int i = 0; i < 1200; i++)
            {
                // At 1200 frames (about 20 seconds at 60 fps) the search stops silently; the
                // GlobalSettingsHandler.Init postfix still injects the setting whenever the game
                // initialises its settings.
                var handler = ServiceLocator.GetService<GlobalSettingsHandler>();
                if (handler != null) { InjectSetting(handler); yield break; }
                yield return null;
            }
        }
        internal static void InjectSetting(GlobalSettingsHandler handler)
        {
            // Also called from the Init patch, which can run before Awake or after OnDestroy.
            if (Instance == null || handler == null) return;
            FieldInfo field = AccessTools.Field(typeof(GlobalSettingsHandler), "m_gameplaySettings");
            // A null array counts as empty. The list copy is needed because a new entry can only
            // be added by writing back a new array.
            var settings = ((SettingsInstance[])field.GetValue(handler) ?? Array.Empty<SettingsInstance>()).ToList();
            // Reusing an entry with the same key keeps repeated Init calls from adding duplicates.
            Instance._setting = settings.FirstOrDefault(s => s?.m_settingsKey == SettingKey);
            if (Instance._setting == null)
            {
                Instance._setting = new SettingsInstance
                {
                    settingsType = SettingsInstance.SettingsType.Options,
                    options = new[] { "On", "Off" }, defaultValue = 0,
                    m_settingsKey = SettingKey, settingName = SettingKey,
                    toolTip = "Helps units move around obstacles and prevents fast units from passing through terrain"
                };
                settings.Add(Instance._setting);
                field.SetValue(handler, settings.ToArray());
            }
            // Option index 0 is "On" and 1 is "Off", so enabled maps to 0.
            Instance._setting.currentValue = IsEnabled() ? 0 : 1;
            // Removing before adding keeps exactly one SetEnabled subscription however often this
            // runs.
            Instance._setting.OnValueChanged -= Instance.SetEnabled;
            Instance._setting.OnValueChanged += Instance.SetEnabled;
            // The game builds this lookup once while initialising. Update it
            // so the current value and future callbacks use the single
            // instance shown by the settings menu.
            if (AccessTools.Field(typeof(GlobalSettingsHandler), "m_settingsDict")?.GetValue(handler) is Dictionary<string, SettingsInstance> cached)
                cached[SettingKey] = Instance._setting;
        }
        private void SetEnabled(int value)
        {
            // Only 0 ("On") enables; any other index disables.
            _enabled.Value = value == 0;
            Config.Save();
        }
        // Called when a settings button changes its value; applies the value
        // when the button belongs to this setting.
        internal static void OnSettingChanged(SettingsInstance setting)
        {
            // Ignores buttons for other settings and does nothing when the plugin is gone.
            if (setting?.m_settingsKey == SettingKey) Instance?.SetEnabled(setting.currentValue);
        }
        private void OnDestroy()
        {
            SpawnerAbilityEditor.CancelIfOpen();
            if (_setting != null) _setting.OnValueChanged -= SetEnabled;
            // Removes the patches applied under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
            TracingGeometry.ReleaseQueryCollider();
            FormationUI.ReleaseAssets();
            // After this, IsEnabled reports false and the static log helpers do nothing.
            Instance = null;
        }
    }
}
