/*
 * Describes the tunable numbers a unit's targeting or movement behaviour can carry. Parameters
 * builds the list for one behaviour type and can seed defaults from a live component's fields.
 * Name turns a type into a display label, and Registered lets other types supply that label or opt
 * out of movement knobs. Normalize clamps stored values against a fixed table built from the
 * built-in types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using TGCore.Library;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Immutable description of one tunable value: its catalog id, display texts, group, default and
/// inclusive clamp range, plus the optional component field name that can seed the default.
/// </summary>
internal sealed class BehaviourParameter {
    internal readonly int Id;
    internal readonly int Group;
    internal readonly string Name, Hint, NativeField;
    internal readonly float Default, Min, Max;

    internal BehaviourParameter(int id, string name, string hint, int group, float original, float min, float max, string nativeField = null) {
        Id = id;
        Name = name;
        Hint = hint;
        Group = group;
        Default = original;
        Min = min;
        Max = max;
        NativeField = nativeField;
    }
}

internal static class BehaviourCatalog {
    /// <summary>
    /// Ids 0–7 are movement knobs and 20–28 targeting knobs, and they key the Bounds table, where a
    /// reused id would keep only the first definition's range.
    /// </summary>
    internal const int Advance=0, Reverse=1, Turn=2, DistanceScale=3, DistanceOffset=4, Waiting=5,
        CircleMin=6, CircleMax=7, SearchRadius=20, DistanceBias=21, Crowding=22, HealthUrgency=23,
        Proximity=24, ReachBias=25, SameTypePenalty=26, RiderPenalty=27, PrioritizeMount=28;
    internal const string Enemy="Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting",
        Health="Landfall.TABS.AI.Components.Tags.FriendlyLeastHealthTargeting",
        Nearest="Landfall.TABS.AI.Components.Tags.FindNearestFriendTargeting",
        Price="Landfall.TABS.AI.Components.Tags.FriendlyHighestPriceTargeting";
    /// <summary>
    /// Maps a full type name to a display name and a movement-stats flag. It must stay declared
    /// above Bounds, because static initializers run in text order and building Bounds reads it.
    /// </summary>
    private static readonly Dictionary<string,(string Name,bool HasMovementStats)> Registered=new();

    /// <summary>
    /// A blank type or name is ignored, and registering a type again replaces its earlier entry.
    /// </summary>
    internal static void Register(string type,string name,bool hasMovementStats){ if(!string.IsNullOrWhiteSpace(type)&&!string.IsNullOrWhiteSpace(name)) Registered[type]=(name,hasMovementStats); }
    internal static void Unregister(string type)=>Registered.Remove(type);

    internal static string Key(object component) => component?.GetType().FullName;
    /// <summary>
    /// Types reported here get no movement parameters. FleeDistance always counts; other types
    /// count only when registered with the flag.
    /// </summary>
    internal static bool HasExistingMovementStats(string type) => type == "Landfall.TABS.AI.Components.Modifiers.FleeDistance" || (type is not null && Registered.TryGetValue(type, out var info) && info.HasMovementStats);

    /// <summary>
    /// Registered names win over the built-in ones. An unknown type falls back to its last dotted
    /// segment, split at each lower-to-upper case change, so "A.B.HoldGroundFast" gives "HOLD
    /// GROUND FAST"; a null type gives "BEHAVIOUR".
    /// </summary>
    internal static string Name(string type) =>
        type is not null && Registered.TryGetValue(type, out var info) ? info.Name :
        type switch {
            Enemy=>"ENEMY", Health=>"LEAST HEALTH FRIEND", Nearest=>"CLOSEST FRIEND",
            Price=>"MOST EXPENSIVE FRIEND",
            "Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance"=>"MELEE",
            "Landfall.TABS.AI.Components.Modifiers.KeepRangedDistance"=>"RANGED",
            "Landfall.TABS.AI.Components.Modifiers.NeverStopRunning"=>"KEEP RUNNING",
            "Tabs.PersistentHealth.Mod.MeleeDistanceMovement"=>"MELEE DISTANCE",
            "TGCore.Library.CircleTargetUnitEditor"=>"CIRCLE TARGET",
            _=>Regex.Replace((type ?? "BEHAVIOUR").Split('.').Last(), "([a-z])([A-Z])", "$1 $2").ToUpperInvariant() };

    /// <summary>
    /// Reference ranges for Normalize, built without a component, so the hard-coded defaults apply.
    /// The three targeting types plus ranged and circle movement together define all seventeen ids.
    /// Where types share an id the first listed wins, so Nearest's Proximity is used.
    /// </summary>
    private static readonly Dictionary<int,BehaviourParameter> Bounds=Parameters(Nearest,true)
        .Concat(Parameters(Enemy,true)).Concat(Parameters(Health,true))
        .Concat(Parameters("Landfall.TABS.AI.Components.Modifiers.KeepRangedDistance",false))
        .Concat(Parameters("TGCore.Library.CircleTargetUnitEditor",false))
        .GroupBy(p=>p.Id).ToDictionary(group=>group.Key,group=>group.First());

    internal static BehaviourParameter[] Parameters(string type,bool targeting,object component=null){
        // An empty type yields nothing, and so does a movement type that already has its own
        // movement stats; targeting types are never skipped on that ground.
        List<BehaviourParameter> result=new(); if(string.IsNullOrEmpty(type)||!targeting&&HasExistingMovementStats(type))return result.ToArray();
        void AddParameter(int id,string name,string hint,int group,float original,float min,float max,string native=null){
            // With a component and a field name, the field's current value replaces the default. A
            // non-finite value drops the parameter entirely, and a finite one is clamped, so a
            // waiting distance of 1500 becomes 1000. A missing or null field leaves the hard-coded
            // default.
            if(component is not null&&native is not null&&component.GetType().GetField(native)?.GetValue(component) is { } value){
                original=Convert.ToSingle(value);
                if(!FormationMember.Finite(original)) return;
                original=Math.Max(min,Math.Min(max,original));
            }
            result.Add(new(id,name,hint,group,original,min,max,native));
        }
        if(!targeting){
            AddParameter(Advance,"Advance speed","Speed multiplier while this movement type moves forward. Zero stops forward travel.",0,1,0,5);
            // NeverStopRunning gets only advance and turning speed, with no reverse or distance
            // knobs.
            var keepRunning=type.EndsWith(".NeverStopRunning",StringComparison.Ordinal);
            if(!keepRunning) AddParameter(Reverse,"Reverse speed","Speed multiplier when the movement AI backs away. Zero stops reverse travel.",0,1,0,5);
            AddParameter(Turn,"Turning speed","Multiplier for AI turning toward its target. Player control keeps its normal turning.",0,1,.05f,10);
            if(type=="TGCore.Library.CircleTargetUnitEditor"){
                AddParameter(CircleMin,"Minimum circle distance","Start circling only at or beyond this target distance, in metres.",1,0f,0f,1_000f,nameof(CircleTargetUnitEditor.minCircleDistance));
                AddParameter(CircleMax,"Maximum circle distance","Stop circling beyond this target distance, in metres. Must be at least the minimum.",1,10f,0f,1_000f,nameof(CircleTargetUnitEditor.maxCircleDistance));
            } else if(!keepRunning) {
                AddParameter(DistanceScale,"Preferred distance multiplier","Multiply the spacing chosen by the unit's weapons. Attack reach stays separate.",1,1,0,10);
                AddParameter(DistanceOffset,"Preferred distance offset","Add metres to the preferred spacing. Negative values make the unit close in further.",1,0,-100,100);
                if(type.EndsWith(".KeepRangedDistance",StringComparison.Ordinal)) AddParameter(Waiting,"Waiting distance","Distance at which a ranged unit may pause for an approaching target while its path is obstructed.",1,0,0,1_000,nameof(KeepRangedDistance.WaitingDistance));
            }
        } else {
            // Every targeting type gets a search radius, unrecognised ones included; the remaining
            // knobs depend on which built-in targeting type it is.
            AddParameter(SearchRadius,"Target search radius","Maximum target distance in metres. Zero keeps unlimited target search.",0,0,0,1_000);
            if(type is Enemy or Health or Nearest or Price) AddParameter(DistanceBias,"Extra nearby preference","Extra score penalty per metre. Higher values favor closer eligible targets; zero keeps the usual preference.",0,0,0,100);
            if(type==Enemy) AddParameter(Crowding,"Crowding penalty","Avoid enemies already targeted by allies. Zero lets units concentrate freely on one enemy.",1,.05f,0,10);
            if(type==Health) AddParameter(HealthUrgency,"Missing health priority","Score bonus for each missing health point. Increase this to focus healing on wounded allies.",1,3,0,100);
            if(type is Health or Price or Nearest) AddParameter(Proximity,"Distance priority",type==Nearest?"Extra distance penalty, in addition to the normal nearest-friend distance score.":"Score penalty per metre of distance. Zero removes this part of distance preference.",1,2,0,100);
            if(type==Nearest) AddParameter(ReachBias,"Ally reach priority","Score bonus per metre of an ally's weapon reach. Zero removes preference for allies with longer reach.",1,.5f,0,100);
            if(type is Nearest or Price) AddParameter(SameTypePenalty,"Same unit type penalty","Avoid choosing an ally with the same native unit type. Zero allows them equally.",1,100_000,0,100_000);
            if(type==Nearest){
                AddParameter(PrioritizeMount,"Prioritize mounts","One favors mounts over their riders; zero treats mounts and riders equally.",1,0,0,1,nameof(FindNearestFriendTargeting.PrioritizeMount));
                AddParameter(RiderPenalty,"Rider penalty","Score penalty for riders when Prioritize mounts is one. Higher values favor their mounts more strongly.",1,20,0,100_000);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// An unknown id returns 0, NaN or infinity returns the table default, and anything else is
    /// clamped. PrioritizeMount is then rounded, so 0.6 becomes 1, but 0.5 becomes 0 because
    /// Math.Round rounds halves to even.
    /// </summary>
    internal static float Normalize(int field,float value){
        if(!Bounds.TryGetValue(field,out var p))return 0;
        if(!FormationMember.Finite(value))return p.Default;
        value=Math.Max(p.Min,Math.Min(p.Max,value));
        return field==PrioritizeMount?(float)Math.Round(value):value;
    }
    /// <summary>
    /// A missing profile or a non-circle type always passes. A circle profile fails only when its
    /// minimum exceeds its maximum, with the catalog defaults 0 and 10 passed to Read.
    /// </summary>
    internal static bool Valid(BehaviourProfile profile)=>profile is null||profile.type!="TGCore.Library.CircleTargetUnitEditor"||profile.Read(CircleMin,0)<=profile.Read(CircleMax,10);
}
