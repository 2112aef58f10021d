/*
 * Returns a saved type name unchanged unless the part before its first comma is
 * MeleeDistanceMovement's full name, in which case that type's current assembly-qualified name is
 * returned; blank or comma-less names pass through.
 */
using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class ExtraStatsCompatibility
    {
        internal static string MovementTypeName(string savedTypeName)
        {
            if (string.IsNullOrWhiteSpace(savedTypeName)) return savedTypeName;
            int separator = savedTypeName.IndexOf(',');
            if (separator < 0 ||
                !string.Equals(savedTypeName.Substring(0, separator).Trim(),
                    typeof(MeleeDistanceMovement).FullName, StringComparison.Ordinal))
            {
                return savedTypeName;
            }

            // The saved name refers to this type; point it at the loaded assembly.
            return typeof(MeleeDistanceMovement).AssemblyQualifiedName;
        }
    }
}
