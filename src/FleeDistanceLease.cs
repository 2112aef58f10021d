/*
 * Ties one flee-distance settings entry to a unit's entity on a game object, and when that object
 * is destroyed it calls FleeDistanceRuntime.Release with the entity and itself.
 */
using HarmonyLib;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Memory;
using Pathfinding;
using Pathfinding.RVO;
using Pathfinding.RVO.Sampled;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class FleeDistanceLease : MonoBehaviour
    {
        internal Entity Entity;
        internal FleeDistanceSettings Settings;
        internal FleeDistanceSettings Source;
        private void OnDestroy() { FleeDistanceRuntime.Release(Entity, this); }
    }
}
