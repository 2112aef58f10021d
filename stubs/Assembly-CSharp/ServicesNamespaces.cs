// Stand-in for namespaces of the game (Assembly-CSharp) that the mod imports without naming a type from them; not the game's code.
// A namespace exists in an assembly only through its types, so each gets one empty marker.
namespace Landfall.TABS.WinConditions
{
    public static class WinConditionsNamespace { }
}

namespace Landfall.TABS.GameMap
{
    public static class GameMapNamespace { }
}

namespace Landfall.TABS.Memory
{
    public static class MemoryNamespace { }
}

namespace Landfall.TABS.DevTools
{
    public static class DevToolsNamespace { }
}

namespace Landfall.TABS.LevelEditor
{
    public static class LevelEditorNamespace { }
}

namespace Landfall.Modding
{
    public static class ModdingNamespace { }
}

namespace Landfall.TABS.VisualAssets.Particles.Specific
{
    public static class SpecificParticlesNamespace { }
}

namespace Landfall.TABS.GameWorld.Building
{
    public static class BuildingNamespace { }
}
