using HarmonyLib;

namespace Tabs.PersistentHealth.Mod
{
    // Inject the setting whenever the game initialises its settings, and
    // apply changes made through the game's settings menu.
    [HarmonyPatch(typeof(GlobalSettingsHandler), "Init", new[] { typeof(bool) })]
    internal static class BetterTracingSettingsInitPatch
    {
        // Runs after every Init, including re-initialisation, so a rebuilt settings array gets the
        // entry back.
        private static void Postfix(GlobalSettingsHandler __instance)
        {
            BetterTracingPlugin.InjectSetting(__instance);
        }
    }

    [HarmonyPatch(typeof(MenuSettingsButton), "UpdateValue", new[] { typeof(int) })]
    internal static class BetterTracingSettingsValuePatch
    {
        // The button may carry any game setting; OnSettingChanged ignores keys other than this
        // plugin's.
        private static void Postfix(MenuSettingsButton __instance)
        {
            BetterTracingPlugin.OnSettingChanged(__instance?.settingsInstance);
        }
    }
}
