// Stand-in for the engine's physics queries (UnityEngine.Physics, RaycastHit, LayerMask), written from the mod's
// calls; not the engine's code. Queries answer from the enabled colliders of active objects by plain geometry on
// each collider's world bounds (an axis-aligned box): rays and sphere/capsule casts meet the box grown by the
// radius (and by the capsule's half span), overlaps measure the distance to the box, and ComputePenetration pushes
// one box out of the other along the shortest axis (each box moved to the given position; rotations are not
// applied). A sweep that starts inside a box reports it at distance 0, its normal against the sweep; a ray that
// starts inside one skips it. The layer mask, triggers (QueryTriggerInteraction, queriesHitTriggers) and
// IgnoreCollision pairs are honoured; the All/NonAlloc forms list hits in scene order, not by distance. As the
// engine syncs transforms to its physics scene, a collider's box is taken at its first query in a frame and again
// after SyncTransforms, so a move made in between is not seen. No simulation: bodies do not move by themselves.
// Ignore settings between colliders are kept, so they read back as set; no layer pair is ignored.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // Every collider made, in creation (scene) order; destroyed ones are dropped as queries pass.
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        private static int s_Epoch, s_Frame = -1;
        private static readonly ConditionalWeakTable<Collider, HashSet<Collider>> IgnoredPairs = new ConditionalWeakTable<Collider, HashSet<Collider>>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Vector3.zero, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, Vector3.zero, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, Vector3.zero, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, Vector3.zero, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast((point1 + point2) * 0.5f, Abs(point2 - point1) * 0.5f, radius, direction, maxDistance, layerMask,
                queryTriggerInteraction, true).ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast((point1 + point2) * 0.5f, Abs(point2 - point1) * 0.5f, radius, direction, maxDistance, layerMask,
                queryTriggerInteraction, true), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds query = Bounds.Transformed(new Bounds(Vector3.zero, halfExtents * 2f), Matrix4x4.TRS(center, orientation, Vector3.one));
            var found = new List<Collider>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (Box(collider).Intersects(query)) found.Add(collider);
            return found.ToArray();
        }

        /// <summary>The shortest move of A's box (placed at positionA) out of B's box (placed at positionB).</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (GetIgnoreCollision(colliderA, colliderB)) return false;
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            for (int axis = 0; axis < 3; axis++)
            {
                float depth = Math.Min(a.max[axis], b.max[axis]) - Math.Max(a.min[axis], b.min[axis]);
                if (depth <= 0f) return false;
                if (axis > 0 && depth >= distance) continue;
                distance = depth;
                direction = Vector3.zero;
                direction[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
            }
            return true;
        }

        /// <summary>Makes the next queries take every collider's box afresh.</summary>
        public static void SyncTransforms() => s_Epoch++;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) return;
            Set(collider1, collider2, ignore);
            Set(collider2, collider1, ignore);
        }

        private static void Set(Collider owner, Collider other, bool ignore)
        {
            HashSet<Collider> set = IgnoredPairs.GetValue(owner, _ => new HashSet<Collider>(ReferenceComparer.Instance));
            if (ignore) set.Add(other);
            else set.Remove(other);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) return false;
            return IgnoredPairs.TryGetValue(collider1, out HashSet<Collider> set) && set.Contains(collider2);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        // The enabled colliders of active objects that the mask and the trigger rule let through, in scene order.
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            if (s_Frame != Time.frameCount)
            {
                s_Frame = Time.frameCount;
                s_Epoch++;
            }
            s_Colliders.RemoveAll(collider => collider.m_Destroyed);
            foreach (Collider collider in s_Colliders.ToArray())
            {
                if (collider.enabled && !ReferenceEquals(collider.m_GameObject, null) && collider.m_GameObject.activeInHierarchy
                    && (layerMask & (1 << collider.m_GameObject.layer)) != 0 && (hitTriggers || !collider.isTrigger))
                    yield return collider;
            }
        }

        // The collider's world box as the scene holds it: taken at its first query of a frame or after SyncTransforms.
        private static Bounds Box(Collider collider)
        {
            if (collider.m_BoxEpoch != s_Epoch)
            {
                collider.m_Box = collider.bounds;
                collider.m_BoxEpoch = s_Epoch;
            }
            return collider.m_Box;
        }

        // Moves a box (centre, half span grown by radius) along the direction; a ray when both are zero.
        private static List<RaycastHit> Cast(Vector3 center, Vector3 halfSpan, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers, bool sweep)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (!(length > 1e-6f) || float.IsInfinity(length)) return hits;
            Vector3 along = direction / length, grow = halfSpan + Vector3.one * radius;
            foreach (Collider collider in Colliders(layerMask, triggers))
            {
                Bounds shape = Box(collider), box = shape;
                box.Expand(grow * 2f);
                if (box.Contains(center))
                {
                    if (sweep) hits.Add(new RaycastHit(collider, shape.ClosestPoint(center), -along, 0f));
                }
                else if (Enter(box, center, along, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit(collider, shape.ClosestPoint(center + along * distance), normal, distance));
            }
            return hits;
        }

        // Where a ray from outside first enters the box, and that face's outward normal.
        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float enter, out Vector3 normal)
        {
            enter = 0f;
            normal = Vector3.zero;
            float exit = float.PositiveInfinity;
            Vector3 min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }
                float to = (min[axis] - origin[axis]) / direction[axis], from = (max[axis] - origin[axis]) / direction[axis];
                if (Math.Min(to, from) > enter)
                {
                    enter = Math.Min(to, from);
                    normal = Vector3.zero;
                    normal[axis] = direction[axis] > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, Math.Max(to, from));
                if (enter > exit) return false;
            }
            return normal != Vector3.zero;
        }

        // Colliders whose box lies within the radius of the segment from a to b.
        private static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            Bounds reach = new Bounds((a + b) * 0.5f, Abs(b - a) + Vector3.one * (2f * radius));
            foreach (Collider collider in Colliders(layerMask, triggers))
            {
                Bounds box = Box(collider);
                if (box.Intersects(reach) && SqrDistance(box, a, b) <= radius * radius) found.Add(collider);
            }
            return found;
        }

        // The squared distance from the segment a-b to the box is convex and piecewise quadratic along it: its least
        // value lies at an end, where the segment crosses a face plane, or where one piece levels out.
        private static float SqrDistance(Bounds box, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a, min = box.min, max = box.max;
            var marks = new List<float> { 0f, 1f };
            for (int axis = 0; axis < 3; axis++)
            {
                if (d[axis] == 0f) continue;
                float low = (min[axis] - a[axis]) / d[axis], high = (max[axis] - a[axis]) / d[axis];
                if (low > 0f && low < 1f) marks.Add(low);
                if (high > 0f && high < 1f) marks.Add(high);
            }
            marks.Sort();
            float best = box.SqrDistance(a);
            for (int i = 1; i < marks.Count; i++)
            {
                float middle = (marks[i - 1] + marks[i]) * 0.5f, slope = 0f, curve = 0f;
                for (int axis = 0; axis < 3; axis++)
                {
                    float value = a[axis] + d[axis] * middle, face = Mathf.Clamp(value, min[axis], max[axis]);
                    if (face == value) continue;
                    slope += d[axis] * (a[axis] - face);
                    curve += d[axis] * d[axis];
                }
                float level = curve > 0f ? Mathf.Clamp(-slope / curve, marks[i - 1], marks[i]) : marks[i];
                best = Math.Min(best, Math.Min(box.SqrDistance(a + d * level), box.SqrDistance(a + d * marks[i])));
            }
            return best;
        }

        private static Vector3 Abs(Vector3 value) => new Vector3(Math.Abs(value.x), Math.Abs(value.y), Math.Abs(value.z));

        private static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Collider>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Collider a, Collider b) => ReferenceEquals(a, b);
            public int GetHashCode(Collider value) => RuntimeHelpers.GetHashCode(value);
        }
    }
}
