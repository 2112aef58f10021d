/*
 * Describes the mount points of a unit base asset, where other units can sit or be carried. Each
 * asset is inspected once, and the result is cached for as long as the asset lives. Each point
 * gets a stable key, its position in the asset's local space, and a readable label built from its
 * depth, side and height relative to the others. CanRide decides whether a unit blueprint can fill
 * a given point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod
{
    internal sealed class RiderSlot
    {
        internal int Index;
        internal string Key;
        internal string Name;
        internal Vector3 Position;
        internal MountPos.MountType Type;
        /// <summary>
        /// Hold shows as CARRY, Sit_Hold as SIT &amp; HOLD, and any other type as SIT.
        /// </summary>
        internal string Kind=>Type==MountPos.MountType.Hold?"CARRY":Type==MountPos.MountType.Sit_Hold?"SIT & HOLD":"SIT";
    }
    internal sealed class RiderBase
    {
        internal GameObject Asset;
        internal DatabaseID Id;
        internal string Name;
        internal RiderSlot[] Slots;
    }
    internal static class UnitRiderCatalog
    {
        /// <summary>
        /// Keyed weakly on the asset, so a cached entry goes away with its asset, and Inspect runs
        /// at most once per live asset.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject,RiderBase> Bases=
            new ConditionalWeakTable<GameObject,RiderBase>();
        internal static RiderBase For(GameObject asset)
            =>asset==null?null:Bases.GetValue(asset,Inspect);
        internal static DatabaseID Id(GameObject asset)
            =>asset?.GetComponent<Unit>()?.Entity?.GUID??default(DatabaseID);
        private static RiderBase Inspect(GameObject asset)
        {
            var points=asset.GetComponentsInChildren<MountPos>()
                .Select((point,index)=>new RiderSlot{Index=index,
                    Key=Path(asset.transform,point.transform)+"/"+Array.IndexOf(point.GetComponents<MountPos>(),point),
                    Position=asset.transform.InverseTransformPoint(point.transform.position),
                    Type=point.mountType}).ToArray();
            foreach(var point in points)point.Name=Label(point,points);
            return new RiderBase{Asset=asset,Id=Id(asset),Name=DisplayName(asset.name),Slots=points};
        }
        private static string Path(Transform root,Transform node)
        {
            // node must be the root or below it, because the walk stops only on reaching root.
            var parts=new List<int>();for(var current=node;current!=root;current=current.parent)
                parts.Add(current.GetSiblingIndex());parts.Reverse();return string.Join(".",parts);
        }
        private static string Label(RiderSlot slot,RiderSlot[] slots)
        {
            if(slots.Length==1)return slot.Type==MountPos.MountType.Hold?"Operator":"Rider";
            var depths=slots.Select(point=>point.Position.z).Distinct().OrderByDescending(z=>z).ToArray();
            var span=depths[0]-depths[depths.Length-1];
            // Example: two seats at z 1.0 and -0.5 span 1.5, so the first is Front and the second
            // Rear; if every depth lies within 0.35, each is Center.
            var depth=span<=.35f?"Center":Math.Abs(slot.Position.z-depths[0])<.16f?"Front":
                Math.Abs(slot.Position.z-depths[depths.Length-1])<.16f?"Rear":"Middle";
            // Middle is split into front and rear only when there are at least four distinct
            // depths.
            if(depth=="Middle"&&depths.Length>=4)depth=slot.Position.z>(depths[0]+depths[depths.Length-1])*.5f?
                "Middle front":"Middle rear";
            var side=slot.Position.x>.25f?"Right ":slot.Position.x<-.25f?"Left ":"";
            var layer="";
            // Points within 0.20 in z and 0.25 in x count as one column; if heights in it differ
            // by more than 0.3, points get upper or lower by the column's midpoint.
            var column=slots.Where(other=>Math.Abs(other.Position.z-slot.Position.z)<.20f
                &&Math.Abs(other.Position.x-slot.Position.x)<.25f).ToArray();
            if(column.Length>1&&column.Max(other=>other.Position.y)-column.Min(other=>other.Position.y)>.3f)
                layer=slot.Position.y>(column.Max(other=>other.Position.y)+column.Min(other=>other.Position.y))*.5f?" upper":" lower";
            return side+depth+layer+(slot.Type==MountPos.MountType.Hold?" carrier":" seat");
        }
        internal static string DisplayName(string name)
        {
            // Example: "BigCart_12 Prefabs_VB" loses its suffix to "BigCart", then camel-case
            // splitting gives "Big Cart"; underscores become spaces.
            name=Regex.Replace(name??"Unit base",@"[_ ]\d+ (?:Prefabs|UnitBases)_VB$","");
            return Regex.Replace(Regex.Replace(name,"(?<=[a-z])(?=[A-Z])"," "),"_"," ");
        }
        internal static bool CanRide(UnitBlueprint unit,RiderSlot slot)
        {
            // Units that are themselves mounted, or have no base, cannot ride.
            if(unit?.UnitBase==null||unit.Mount!=null)return false;
            var data=unit.UnitBase.GetComponentInChildren<DataHandler>(true);
            if(data?.hip==null)return false;
            // A base with a hip can take a Sit point; any other point type also needs at least one
            // hand.
            return slot.Type==MountPos.MountType.Sit||data.leftHand!=null||data.rightHand!=null;
        }
    }
}
