using Landfall.TABS.AI.Components.Modifiers;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The Creator's Melee distance movement marker; saves store its full name, so it must not move.
    /// </summary>
    public struct MeleeDistanceMovement : IMovementComponent
    {
    }
}
