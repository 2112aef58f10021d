namespace Tabs.PersistentHealth.Mod
{
    internal static class ExtraStatsCompatibility
    {
        /// <summary>
        /// Returns null, empty or blank input unchanged. A name without a comma has no assembly
        /// part and is never rewritten.
        /// </summary>
        internal static string MovementTypeName(string savedTypeName)
        {
            if (string.IsNullOrWhiteSpace(savedTypeName))
                return savedTypeName;

            int separator = savedTypeName.IndexOf(',');
            string savedFullName = separator < 0
                ? null
                : savedTypeName.Substring(0, separator).Trim();

            // A saved assembly-qualified name of this movement type may refer
            // to another build of this assembly; point it at the loaded one.
            return savedFullName == typeof(MeleeDistanceMovement).FullName
                ? typeof(MeleeDistanceMovement).AssemblyQualifiedName
                : savedTypeName;
        }
    }
}
