/*
 * Makes clothing spawned in the unit editor use the rig of the unit that wears it. For a Humanoid
 * request with no catalog, Resolve substitutes the RigType of the Unit found on the rig or a
 * parent, but only if TransformCatalog lists bone names for that rig. Every other request keeps
 * its rig type.
 */
using HarmonyLib;
using Landfall.TABS;
using Stitcher;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Use the unit's own rig inside UnitRig's shared clothing spawner.</summary>
    internal static class CreatorClothingRig
    {
        internal static TransformCatalog.RigType Resolve(UnitRig target, TransformCatalog.RigType requested,
            TransformCatalog catalog, bool isUnitEditor)
        {
            if (!isUnitEditor || catalog != null || target == null || requested != TransformCatalog.RigType.Humanoid) return requested;
            var owner = target.GetComponent<Unit>() ?? target.GetComponentInParent<Unit>();
            return owner != null && TransformCatalog.GetBoneNames(owner.RigType).Count > 0 ? owner.RigType : requested;
        }
    }

    [HarmonyPatch(typeof(UnitRig), "SpawnProp")]
    internal static class CreatorClothingRigPatch
    {
        /// <summary>
        /// Because rigType is passed by ref, the substituted rig reaches the original SpawnProp.
        /// </summary>
        private static void Prefix(UnitRig __instance, ref TransformCatalog.RigType rigType,
            TransformCatalog catalog, bool isUnitEditor) =>
            rigType = CreatorClothingRig.Resolve(__instance, rigType, catalog, isUnitEditor);
    }
}
