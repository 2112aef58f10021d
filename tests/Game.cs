// Starts the plug-ins once per test run, by the same path as the example: the game's content
// database and settings handler, the loader's chainloader over the built mod assembly, frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS.Workshop;
using Landfall.TABS;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tabs.PersistentHealth.Mod.Tests
{
    internal static class Game
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "better-tracing-tests-" + Guid.NewGuid().ToString("N"));
        internal static GlobalSettingsHandler Settings;
        /// <summary>The plug-ins' log up to the end of the start.</summary>
        internal static string[] StartLog;
        private static bool s_started;

        internal static void Start()
        {
            if (s_started) return;
            s_started = true;
            Paths.ConfigPath = Path.Combine(Folder, "config");
            CustomContentFilePaths.Root = Path.Combine(Folder, "CustomContent");
            // The stock ability is an asset and the settings handler outlives scenes, so a test that loads a scene keeps them.
            var ability = new GameObject("Stock ability");
            ability.AddComponent<SpecialAbility>();
            Object.DontDestroyOnLoad(ability);
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddCombatMove(ability);
            Settings = new GameObject("Settings").AddComponent<GlobalSettingsHandler>();
            Object.DontDestroyOnLoad(Settings);
            ServiceLocator.Register(Settings);
            Chainloader.LoadPlugins(typeof(BetterTracingPlugin).Assembly);
            EngineLoop.Run(10);
            StartLog = BepInEx.Logging.ManualLogSource.Lines;
        }
    }

    /// <summary>
    /// Every test class derives from this, so the plug-ins are running before each test; a test during which the
    /// engine logged an exception (thrown in Update, a coroutine or another engine message) fails.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private readonly List<string> _exceptions = new List<string>();

        protected GameTest()
        {
            Application.logMessageReceived += Logged;
            Game.Start();
        }

        private void Logged(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) _exceptions.Add(condition + Environment.NewLine + stackTrace);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Logged;
            Assert.True(_exceptions.Count == 0, "The engine logged exceptions:" + Environment.NewLine + string.Join(Environment.NewLine, _exceptions));
        }
    }
}
