/*
 * Holds flee-distance settings that may be unset, together with the default distance used in their
 * place.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.DevTools;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using DM;
using UnitBlueprint = Landfall.TABS.UnitBlueprint;
using Tabs.PersistentHealth.Mod;
using Object = UnityEngine.Object;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Interlocked = System.Threading.Interlocked;

namespace Tabs.PersistentHealth.Mod {
    internal sealed class FleeDistanceEditorData {
        internal FleeDistanceSettings Settings;
        internal float DefaultDistance;
        /// <summary>
        /// A new object is built on each read, so changing it never alters DefaultDistance.
        /// </summary>
        internal FleeDistanceSettings Defaults { get { return new FleeDistanceSettings { distance = DefaultDistance }; } }
        /// <summary>
        /// Settings.Clone() is returned while Settings is set; when it is null, the result is the
        /// defaults.
        /// </summary>
        internal FleeDistanceSettings Effective { get { return Settings?.Clone() ?? Defaults; } }
    }
}
