/*
 * A serializable container holding one public array of database ids named added.
 */
using System;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using DatabaseID = Landfall.TABS.DatabaseID;

namespace Tabs.PersistentHealth.Mod
{
    [Serializable]
    internal sealed class FactionAddedOrder
    {
        public DatabaseID[] added;
    }
}
