using Landfall.TABS;

namespace Tabs.PersistentHealth.Mod
{
    internal static class RiderSeatAlignment
    {
        /// <summary>
        /// Ends the rider's seated state when it falls off: its suppressed collisions are restored
        /// at once.
        /// </summary>
        internal static void Clear(Mount mount)
        {
            SeatedRiderCollision.Release(mount);
        }
    }
}
