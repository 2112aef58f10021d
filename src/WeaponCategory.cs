namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The weapon editor's tabs, in the order they are shown.
    /// </summary>
    internal enum WeaponCategory
    {
        Combat,
        Firing,
        Projectiles,
        Effects,
        Handling
    }
}
