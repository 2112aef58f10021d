namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// How a weapon value is edited; Number is the default.
    /// </summary>
    internal enum WeaponValueKind
    {
        Number,
        Text,
        Toggle,
        Choice
    }
}
