// The start: does the game's part and no more. It runs the engine's frame loop, has the loader's
// stand-in load the plug-ins of the built mod assembly as the game's chainloader does, and steps
// frames until the plug-ins' coroutines have done their work. The plug-ins' log goes to the console.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            // The game sets up its content database and settings handler before the mod loader
            // starts the plug-ins; its database holds the stock abilities.
            var ability = new GameObject("Stock ability");
            ability.AddComponent<SpecialAbility>();
            DM.ContentDatabase.Instance().LandfallContentDatabase.AddCombatMove(ability);
            ServiceLocator.Register(new GameObject("Settings").AddComponent<GlobalSettingsHandler>());

            string mod = Path.Combine(AppContext.BaseDirectory, "Tabs.PersistentHealth.Mod.dll");
            Chainloader.LoadPlugins(Assembly.LoadFrom(mod));

            // Five seconds of game time at 60 frames a second.
            EngineLoop.Run(300);
            Console.WriteLine($"{Chainloader.PluginInfos.Count} plug-ins loaded: {string.Join(", ", Chainloader.PluginInfos.Keys)}");
        }
    }
}
