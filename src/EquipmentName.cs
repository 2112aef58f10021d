using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    internal static class EquipmentName
    {
        /// <summary>
        /// Drops control characters such as line breaks and trims the ends; null gives "".
        /// </summary>
        internal static string Clean(string name)
        {
            return new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        }
    }
}
