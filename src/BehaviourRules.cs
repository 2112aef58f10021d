/*
 * Applies a stored behaviour profile to the game's own numbers. With no profile, each value passes
 * through unchanged and every distance counts as in range.
 */
using System;

namespace Tabs.PersistentHealth.Mod;

internal static class BehaviourRules {
    /// <summary>
    /// For example, original 5 with scale 2 and offset −12 gives −2, which is floored to 0.
    /// </summary>
    internal static float Preferred(float original,BehaviourProfile profile)=>profile is null?original:Math.Max(0f,original*profile.Read(BehaviourCatalog.DistanceScale,1f)+profile.Read(BehaviourCatalog.DistanceOffset,0f));
    internal static float Speed(float original,BehaviourProfile profile)=>profile is null?original:original*profile.Read(original<0f?BehaviourCatalog.Reverse:BehaviourCatalog.Advance,1f);
    internal static bool InRadius(float distance,BehaviourProfile profile){var radius=profile?.Read(BehaviourCatalog.SearchRadius,0f)??0f;return radius<=0f||FormationMember.Finite(distance)&&distance<=radius;}
    /// <summary>
    /// An out-of-radius target scores float.MinValue so any in-range target beats it; otherwise 10
    /// at 4 m with bias 0.5 scores 8.
    /// </summary>
    internal static float Score(float original,float distance,BehaviourProfile profile)=>profile is null?original:InRadius(distance,profile)?original-distance*profile.Read(BehaviourCatalog.DistanceBias,0f):float.MinValue;
}
