// Stand-in for the pathfinding library the game ships (Assembly-CSharp), written from the mod's calls; not its code.
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    /// <summary>Which graph nodes a nearest-node search may return.</summary>
    public class NNConstraint
    {
        public bool constrainWalkability = true;

        /// <summary>No restriction: any node counts.</summary>
        public static NNConstraint None => new NNConstraint { constrainWalkability = false };
    }

    public class PathNNConstraint : NNConstraint
    {
        /// <summary>Only walkable nodes count.</summary>
        public static PathNNConstraint Default => new PathNNConstraint { constrainWalkability = true };
    }

    public class Path
    {
        public int pathID;
        public NNConstraint nnConstraint;
        public Vector3 startPoint;
        public Vector3 endPoint;
        public List<Vector3> vectorPath = new List<Vector3>();
    }
}

// The mod imports these namespaces; nothing in them is used, so each holds one empty type.
namespace Pathfinding.RVO
{
    public class RVOController : MonoBehaviour
    {
    }
}

namespace Pathfinding.RVO.Sampled
{
    public class Agent
    {
    }
}
