/*
 * Registers a BepInEx plugin with the more_stats GUID that hard-depends on the Better Tracing
 * plugin, so BepInEx loads it only when that plugin is present; its only action is a log line on
 * Awake.
 */
using BepInEx;

namespace Tabs.PersistentHealth.Mod
{
    [BepInPlugin(PluginGuid, "Better Tracing legacy support", "1.4.0")]
    [BepInDependency("ixmeren.tabs.better_tracing", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MoreStatsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ixmeren.tabs.more_stats";

        private void Awake()
        {
            Logger.LogInfo("Better Tracing legacy dependency support loaded.");
        }
    }
}
