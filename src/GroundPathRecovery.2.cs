/*
 * Supports ground route recovery for units. A Harmony prefix passes each look direction set
 * through UnitAPI to the unit's GroundPathRecovery component, if it has one, before the original
 * method runs. GroundRouteSearch is an A* search over a horizontal grid that does a bounded amount
 * of work per Tick and asks a caller-supplied StepQuery whether each move is walkable and where it
 * lands. GroundRouteHistory remembers blocked headings for 30 seconds, tests segments against
 * them, and detects a unit that has not moved. A search is created, ticked until Complete, and
 * then its route is copied out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS.AI;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection", new Type[] { typeof(Vector3), typeof(bool) })]
    internal static class GroundPathRecoveryDirectionPatch
    {
        // Priority.Last runs this prefix after higher-priority prefixes, so it sees any direction
        // they have already changed. The prefix returns void, so the original method always runs
        // afterwards.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance, ref Vector3 localDirection)
	{
		// Units without the component, or a null instance, leave the direction untouched.
		if (!(__instance?.GetComponent<GroundPathRecovery>() is GroundPathRecovery controller))
			return;
		controller.AdjustDirection(ref localDirection);
	}
}

    /// <summary>
    /// Searches from origin toward goal in resumable steps, first with wide strides and then with
    /// single-cell strides near the goal or around obstacles.
    /// </summary>
    internal sealed class GroundRouteSearch
    {
        /// <summary>
        /// Returns true when moving from one point to the other is passable, and outputs the ground
        /// point actually reached; that point, not the requested one, becomes the new node's
        /// position.
        /// </summary>
        internal delegate bool StepQuery(Vector3 from, Vector3 to, out Vector3 supported);

        /// <summary>
        /// Grid key for deduplicating nodes. The coarse flag keeps wide-stride and fine-stride
        /// cells in separate key spaces even when their coordinates match.
        /// </summary>
        private readonly struct Cell : IEquatable<Cell>
        {
            private readonly int _x;
            private readonly int _y;
            private readonly int _z;
            private readonly bool _coarse;

            internal Cell(int x, int y, int z, bool coarse) { _x = x; _y = y; _z = z; _coarse = coarse; }
            public bool Equals(Cell other) { return _x == other._x && _y == other._y && _z == other._z && _coarse == other._coarse; }
            public override bool Equals(object other) { return other is Cell cell && Equals(cell); }
            public override int GetHashCode() { return _x * 73856093 ^ _y * 19349663 ^ _z * 83492791 ^ (_coarse ? 1757159915 : 0); }
        }

        /// <summary>
        /// Heap entry that snapshots a node's estimate when pushed; later improvements push new
        /// entries and leave the old ones stale.
        /// </summary>
        private struct OpenEntry
        {
            internal int Index;
            internal float Estimate;
        }

        private sealed class Node
        {
            internal Vector3 Point;
            internal float Cost;
            internal float Estimate;
            internal int Parent;
            internal bool Closed;
        }

        /// <summary>
        /// Offsets for eight neighbours: four axis directions, then four diagonals, whose step is
        /// √2 times longer.
        /// </summary>
        private static readonly int[] X = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Z = { 0, 1, 0, -1, 1, 1, -1, -1 };
        private readonly Vector3 _origin;
        private readonly Vector3 _goal;
        private readonly float _cellSize;
        private readonly float _limit;
        private readonly float _wideStride;
        private readonly StepQuery _step;
        private readonly Dictionary<Cell, int> _cells = new Dictionary<Cell, int>();
        private readonly List<Node> _nodes = new List<Node>();
        private readonly List<OpenEntry> _open = new List<OpenEntry>();
        /// <summary>
        /// Index of the node being expanded, or -1; together with _direction it lets expansion
        /// pause mid-node and resume on the next Tick.
        /// </summary>
        private int _expanding = -1;
        private int _direction;
        private int _result = -1;
        private bool _needsFineSteps;
        internal bool Complete { get; private set; }
        internal bool Found { get { return Complete && _result >= 0; } }
        internal int Visited { get { return _nodes.Count; } }

        internal GroundRouteSearch(Vector3 origin, Vector3 goal, float cellSize, StepQuery step)
        {
            _origin = origin;
            _goal = goal;
            // Non-finite sizes fall back to 0.25; others are clamped, so 5 becomes 2 and 0.1
            // becomes 0.2.
            _cellSize = float.IsNaN(cellSize) || float.IsInfinity(cellSize) ? 0.25f : Mathf.Clamp(cellSize, 0.2f, 2f);
            _step = step;
            // Invalid input finishes the search at once with no result, so Tick does nothing and
            // Found stays false.
            if (!TracingGeometry.IsFinite(origin) || !TracingGeometry.IsFinite(goal) || step == null)
            {
                Complete = true;
                return;
            }
            Vector3 distance = goal - origin;
            distance.y = 0f;
            // Horizontal search radius around the origin: a goal 30 units away gives 30*2+24 = 84;
            // close goals get at least 64 and far ones at most 192.
            _limit = Mathf.Clamp(distance.magnitude * 2f + 24f, 64f, 192f);
            // Cells per wide step: cell size 0.25 gives ceil(4.8) = 5, while cell size 1 gives 2,
            // raised to the minimum of 3.
            _wideStride = Mathf.Max(3f, Mathf.CeilToInt(1.2f / _cellSize));
            Node start = new Node { Point = origin, Cost = 0f, Estimate = Heuristic(origin), Parent = -1 };
            _nodes.Add(start);
            // The start is registered in both lattices so that neither stride creates a duplicate
            // start node.
            _cells.Add(Key(origin, true), 0);
            _cells.Add(Key(origin, false), 0);
            Push(0, start.Estimate);
        }

        private Cell Key(Vector3 point, bool coarse)
        {
            float size = _cellSize * (coarse ? _wideStride : 1f);
            // X and Z are snapped relative to the origin at this lattice's spacing; height is
            // snapped to quarter units in world space, so stacked surfaces at the same X and Z get
            // different keys.
            return new Cell(Mathf.RoundToInt((point.x - _origin.x) / size), Mathf.RoundToInt(point.y * 4f), Mathf.RoundToInt((point.z - _origin.z) / size), coarse);
        }

        /// <summary>
        /// Weighting the distance by 1.1 pushes expansion toward the goal, so a found route is not
        /// guaranteed to be the shortest.
        /// </summary>
        private float Heuristic(Vector3 point) { return Vector3.Distance(point, _goal) * 1.1f; }

        /// <summary>
        /// Tries one neighbour direction per loop pass for as long as canWork returns true, which
        /// lets the caller spread the search over several frames.
        /// </summary>
        internal void Tick(Func<bool> canWork)
        {
            if (Complete)
                return;
            while (canWork())
            {
                if (_expanding < 0)
                {
                    while (_open.Count > 0)
                    {
                        OpenEntry entry = Pop();
                        Node candidate = _nodes[entry.Index];
                        // Skips closed nodes and stale entries whose estimate has since been
                        // improved.
                        if (candidate.Closed || entry.Estimate > candidate.Estimate + 0.001f)
                            continue;
                        _expanding = entry.Index;
                        _direction = 0;
                        candidate.Closed = true;
                        break;
                    }
                    if (_expanding < 0)
                    {
                        Complete = true;
                        return;
                    }
                    Node reached = _nodes[_expanding];
                    // The goal counts as reached within 0.8 units, or 1.25 cells when that is
                    // larger.
                    if (Vector3.Distance(reached.Point, _goal) <= Mathf.Max(0.8f, _cellSize * 1.25f))
                    {
                        _result = _expanding;
                        Complete = true;
                        return;
                    }
                    // Fine steps are needed within two wide strides of the goal, where coarse
                    // steps could overshoot it.
                    _needsFineSteps = Vector3.Distance(reached.Point, _goal) <= _cellSize * _wideStride * 2f;
                }
                Node node = _nodes[_expanding];
                int direction = _direction++;
                int index = direction % 8;
                // Directions 0 to 7 use the wide stride and 8 to 15 repeat the same headings with
                // a single-cell stride.
                float stride = direction < 8 ? _wideStride : 1f;
                Vector3 destination = node.Point + new Vector3(X[index] * _cellSize * stride, 0f, Z[index] * _cellSize * stride);
                float originDx = destination.x - _origin.x, originDz = destination.z - _origin.z;
                Vector3 supported = default;
                // The radius check runs first, so the step query is never called for destinations
                // outside the limit.
                bool passable = originDx * originDx + originDz * originDz <= _limit * _limit && _step(node.Point, destination, out supported) && TracingGeometry.IsFinite(supported);
                // A blocked wide step turns on fine steps for this node, so narrower gaps get
                // tried.
                if (direction < 8 && !passable)
                    _needsFineSteps = true;
                if (passable)
                {
                    // The key comes from the supported point, so a step that lands on another
                    // height or position merges with the node already there.
                    Cell key = Key(supported, direction < 8);
                    float cost = node.Cost + Vector3.Distance(node.Point, supported);
                    int existing;
                    if (!_cells.TryGetValue(key, out existing))
                    {
                        // Once 16384 nodes exist the search ends without a result.
                        if (_nodes.Count >= 16384)
                        {
                            Complete = true;
                            return;
                        }
                        existing = _nodes.Count;
                        _cells.Add(key, existing);
                        _nodes.Add(new Node { Point = supported, Cost = float.PositiveInfinity, Parent = -1 });
                    }
                    Node next = _nodes[existing];
                    // Closed nodes are never reopened; the 0.001 margin ignores float-noise
                    // improvements.
                    if (!next.Closed && cost + 0.001f < next.Cost)
                    {
                        // The node's point moves to the newest supported position, so later
                        // expansions start from where the cheaper step landed.
                        next.Point = supported;
                        next.Cost = cost;
                        next.Estimate = cost + Heuristic(supported);
                        next.Parent = _expanding;
                        Push(existing, next.Estimate);
                    }
                }
                // Ends expansion after the eight coarse directions, or after all sixteen when fine
                // steps are needed.
                if ((direction == 7 && !_needsFineSteps) || direction >= 15)
                {
                    _direction = 0;
                    _expanding = -1;
                }
            }
        }

        /// <summary>
        /// Adds to a binary min-heap ordered by estimate, moving parents down until the new entry's
        /// slot is found.
        /// </summary>
        private void Push(int index, float estimate)
        {
            OpenEntry entry = new OpenEntry { Index = index, Estimate = estimate };
            int cursor = _open.Count;
            _open.Add(entry);
            while (cursor > 0)
            {
                int parent = (cursor - 1) / 2;
                if (_open[parent].Estimate <= estimate)
                    break;
                _open[cursor] = _open[parent];
                cursor = parent;
            }
            _open[cursor] = entry;
        }

        /// <summary>
        /// Removes the smallest estimate and sifts the last entry down from the root. The caller
        /// must make sure the heap is not empty.
        /// </summary>
        private OpenEntry Pop()
        {
            OpenEntry root = _open[0];
            OpenEntry last = _open[_open.Count - 1];
            _open.RemoveAt(_open.Count - 1);
            if (_open.Count == 0)
                return root;
            int cursor = 0;
            while (cursor * 2 + 1 < _open.Count)
            {
                int child = cursor * 2 + 1;
                if (child + 1 < _open.Count && _open[child + 1].Estimate < _open[child].Estimate) child++;
                if (_open[child].Estimate >= last.Estimate)
                    break;
                _open[cursor] = _open[child];
                cursor = child;
            }
            _open[cursor] = last;
            return root;
        }

        /// <summary>
        /// Walks parent links from the goal node back to the start, then reverses, so the route
        /// begins at the origin. Output is cleared even when nothing was found.
        /// </summary>
        internal void CopyRoute(List<Vector3> output)
        {
            output.Clear();
            if (!Found)
                return;
            for (int cursor = _result; cursor >= 0; cursor = _nodes[cursor].Parent)
                output.Add(_nodes[cursor].Point);
            output.Reverse();
        }

        /// <summary>
        /// Unlike CopyRoute, this leaves output unchanged when there is no route.
        /// </summary>
        internal bool TryCopyRoute(List<Vector3> output)
        {
            if (!Found)
                return false;
            CopyRoute(output);
            return true;
        }
    }

    /// <summary>
    /// Keeps up to eight recent blocked headings in a ring and tracks whether a position has
    /// stopped making progress.
    /// </summary>
    internal sealed class GroundRouteHistory
    {
        private struct Attempt
        {
            internal Vector3 Origin;
            internal Vector3 Direction;
            internal float Radius;
            internal float Until;
        }

        private readonly Attempt[] _attempts = new Attempt[8];
        private int _next;
        private Vector3 _anchor;
        private float _since;
        private bool _tracking;

        internal void ResetProgress(Vector3 position, float now)
        {
            _anchor = position;
            _since = now;
            _tracking = true;
        }

        /// <summary>
        /// Moving more than three radii from the anchor restarts the timer. Drift between 0.4 and 3
        /// radii keeps the old anchor. Example: radius 0.5 restarts beyond 1.5 and reports a stall
        /// within 0.2 after 6 seconds.
        /// </summary>
        internal bool IsStalled(Vector3 position, float radius, float now)
        {
            if (!TracingGeometry.IsFinite(position)) return false;
            Vector3 delta = position - _anchor;
            delta.y = 0f;
            // An inactive tracker anchors on this first call and reports no stall.
            if (!_tracking || delta.sqrMagnitude > radius * radius * 9f)
            {
                ResetProgress(position, now);
                return false;
            }
            return now - _since >= 6f && delta.sqrMagnitude <= radius * radius * 0.16f;
        }

        /// <summary>
        /// Expiry times become zero, and tracking stops, so the next IsStalled call anchors again.
        /// </summary>
        internal void Clear()
        {
            for (int i = 0; i < _attempts.Length; i++)
                _attempts[i] = new Attempt();
            _next = 0;
            _tracking = false;
        }

        /// <summary>
        /// Returns false when the input is not finite or the horizontal direction is shorter than
        /// 0.1.
        /// </summary>
        internal bool Block(Vector3 origin, Vector3 direction, float radius, float now)
        {
            direction.y = 0f;
            if (!TracingGeometry.IsFinite(origin) || !TracingGeometry.IsFinite(direction) || direction.sqrMagnitude < 0.01f) return false;
            direction.Normalize();
            // Stored radius is twice the given one, kept between 0.4 and 1.5.
            radius = Mathf.Clamp(radius * 2f, 0.4f, 1.5f);
            int slot = _next;
            for (int index = 0; index < _attempts.Length; index++)
            {
                Vector3 offset = _attempts[index].Origin - origin;
                offset.y = 0f;
                // A live attempt nearby, in height and in plane, whose heading is within about 37
                // degrees (dot above 0.8) is refreshed in place instead of using a new slot.
                if (_attempts[index].Until > now && offset.sqrMagnitude < radius * radius
                    && Mathf.Abs(_attempts[index].Origin.y - origin.y) < radius && Vector3.Dot(_attempts[index].Direction, direction) > 0.8f)
                {
                    slot = index;
                    break;
                }
            }
            // Each recorded attempt lasts 30 seconds.
            _attempts[slot] = new Attempt { Origin = origin, Direction = direction, Radius = radius, Until = now + 30f };
            // The ring only advances when a new slot was used, so refreshed attempts do not push
            // out older ones.
            if (slot == _next)
                _next = (_next + 1) % _attempts.Length;
            return true;
        }

        /// <summary>
        /// Returns true when the horizontal segment passes through a live attempt's disc and heads
        /// within 60 degrees of its direction. Zero-length segments never block.
        /// </summary>
        internal bool Blocks(Vector3 from, Vector3 to, float now)
        {
            Vector3 edge = to - from;
            edge.y = 0f;
            if (edge.sqrMagnitude < 0.0001f) return false;
            Vector3 heading = edge.normalized;
            for (int index = 0; index < _attempts.Length; index++)
            {
                Attempt attempt = _attempts[index];
                // The height test uses the segment's midpoint height, with 0.25 of slack over the
                // attempt radius.
                if (attempt.Until <= now || Vector3.Dot(heading, attempt.Direction) < 0.5f || Mathf.Abs((from.y + to.y) * 0.5f - attempt.Origin.y) > attempt.Radius + 0.25f) continue;
                // The disc is centred 0.8 radius ahead of the recorded origin, in the blocked
                // direction.
                Vector3 center = attempt.Origin + attempt.Direction * (attempt.Radius * 0.8f);
                Vector3 startOffset = center - from;
                startOffset.y = 0f;
                // Projects the centre onto the segment, clamped to its ends, to find the segment's
                // closest point.
                float along = Mathf.Clamp01(Vector3.Dot(startOffset, edge) / edge.sqrMagnitude);
                Vector3 closest = from + edge * along - center;
                closest.y = 0f;
                if (closest.sqrMagnitude <= attempt.Radius * attempt.Radius) return true;
            }
            return false;
        }
    }
}
