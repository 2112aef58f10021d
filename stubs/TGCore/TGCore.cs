// Stand-in for the TGCore mod's circle-target movement (assembly TGCore), written from the plug-in's calls; not its code.
using Landfall.TABS.AI.Components.Modifiers;

namespace TGCore.Library
{
    /// <summary>Movement that circles the target between the two distances, in metres.</summary>
    public struct CircleTargetUnitEditor : IMovementComponent
    {
        public float minCircleDistance;
        public float maxCircleDistance;
    }
}
