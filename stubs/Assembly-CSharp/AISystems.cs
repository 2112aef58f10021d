// Stand-in for the game's unit AI systems (Assembly-CSharp), written from the mod's calls; not the game's code.
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Pathfinding;
using Landfall.TABS.AI.Components.Tags;
using Pathfinding;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>Knows which unit stands behind each entity.</summary>
    public class TeamSystem : ComponentSystem
    {
        private readonly Dictionary<Entity, Unit> m_units = new Dictionary<Entity, Unit>();

        internal void AddUnit(Entity entity, Unit unit)
        {
            m_units[entity] = unit;
        }

        public void RemoveEntity(Entity entity, Team team, Unit unit)
        {
            m_units.Remove(entity);
        }

        public List<Unit> GetAllUnits() => m_units.Values.Where(unit => unit != null).ToList();

        public List<Unit> GetTeamUnits(Team team) => m_units.Values.Where(unit => unit != null && unit.Team == team).ToList();

        internal IEnumerable<KeyValuePair<Entity, Unit>> GetEntities() =>
            m_units.Where(pair => pair.Value != null && EntityManager.Exists(pair.Key)).ToList();

        public DataHandler GetDataHandler(Entity entity) => m_units.TryGetValue(entity, out Unit unit) && unit != null ? unit.data : null;

        public Rigidbody GetMainRig(Entity entity) => GetDataHandler(entity)?.mainRig;

        /// <summary>Forgets units that were destroyed or whose entity is gone.</summary>
        protected override void OnUpdate()
        {
            foreach (Entity entity in m_units.Where(pair => pair.Value == null || !EntityManager.Exists(pair.Key)).Select(pair => pair.Key).ToList())
            {
                m_units.Remove(entity);
            }
        }
    }

    /// <summary>Passes each unit's target, its distance and whether it is in range into the unit's data.</summary>
    public class CanSeeSystem : JobComponentSystem
    {
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (teams == null)
            {
                return inputDeps;
            }
            foreach (KeyValuePair<Entity, Unit> pair in teams.GetEntities())
            {
                DataHandler data = pair.Value.data;
                if (data == null || !EntityManager.HasComponent<HasTargetTag>(pair.Key) || !EntityManager.HasComponent<TargetData>(pair.Key))
                {
                    continue;
                }
                Entity target = EntityManager.GetComponentData<HasTargetTag>(pair.Key).Target;
                TargetData targetData = EntityManager.GetComponentData<TargetData>(pair.Key);
                data.targetData = target != Entity.Null ? teams.GetDataHandler(target) : null;
                data.targetMainRig = data.targetData != null ? data.targetData.mainRig : null;
                data.CanSeeTarget = data.targetMainRig != null;
                data.distanceToTarget = targetData.DistanceToTarget;
                data.inRange = targetData.TargetInAttackRange == 1;
            }
            return inputDeps;
        }
    }

    /// <summary>
    /// Asks a path to each unit's target and writes the finished path into the unit's path buffer.
    /// Nothing here has a navigation graph, so a path runs straight from the unit's ground to its target's.
    /// </summary>
    public class CalculateNavPathSystem : ComponentSystem
    {
        private readonly Dictionary<int, Entity> m_pathIDs = new Dictionary<int, Entity>();
        private int m_nextPathID;

        protected override void OnUpdate()
        {
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (teams == null)
            {
                return;
            }
            foreach (KeyValuePair<Entity, Unit> pair in teams.GetEntities())
            {
                if (!EntityManager.HasComponent<HasTargetTag>(pair.Key) || !EntityManager.HasComponent<PathPoint>(pair.Key))
                {
                    continue;
                }
                Entity target = EntityManager.GetComponentData<HasTargetTag>(pair.Key).Target;
                Rigidbody targetRig = target != Entity.Null ? teams.GetMainRig(target) : null;
                if (targetRig == null || pair.Value.api == null)
                {
                    continue;
                }
                Path path = new Path
                {
                    pathID = ++m_nextPathID,
                    nnConstraint = NNConstraint.None,
                    startPoint = pair.Value.api.GetGroundPosition(),
                    endPoint = targetRig.GetComponentInParent<UnitAPI>() is UnitAPI targetApi
                        ? targetApi.GetGroundPosition()
                        : targetRig.position
                };
                m_pathIDs[path.pathID] = pair.Key;
                path.vectorPath.Add(path.startPoint);
                path.vectorPath.Add(path.endPoint);
                OnPathComplete(path);
            }
        }

        /// <summary>Writes the path into its entity's buffer and restarts the walk at its first point.</summary>
        private void OnPathComplete(Path path)
        {
            if (path == null || !m_pathIDs.TryGetValue(path.pathID, out Entity entity))
            {
                return;
            }
            m_pathIDs.Remove(path.pathID);
            if (!EntityManager.Exists(entity) || !EntityManager.HasComponent<PathPoint>(entity))
            {
                return;
            }
            DynamicBuffer<PathPoint> buffer = EntityManager.GetBuffer<PathPoint>(entity);
            buffer.Clear();
            float distance = 0f;
            for (int i = 0; i < path.vectorPath.Count; i++)
            {
                buffer.Add(new PathPoint { Value = path.vectorPath[i] });
                if (i > 0)
                {
                    distance += Vector3.Distance(path.vectorPath[i - 1], path.vectorPath[i]);
                }
            }
            if (EntityManager.HasComponent<CurrentWaypoint>(entity))
            {
                EntityManager.SetComponentData(entity, new CurrentWaypoint { Value = 0 });
            }
            if (EntityManager.HasComponent<PathDistance>(entity))
            {
                EntityManager.SetComponentData(entity, new PathDistance { Distance = distance });
            }
        }
    }

    /// <summary>What the targeting jobs know of one unit.</summary>
    public struct TargetCandidate
    {
        public Entity Entity;
        public Team Team;
        public float3 Position;
        public float Health;
        public float MaxHealth;
        public float Price;
        public float Reach;
        public int UnitType;
        public bool IsRider;
        public bool PrioritizeMount;
        public int TargetedBy;
    }

    /// <summary>Collects the candidates, runs the job for each unit with the targeting tag and stores the picks.</summary>
    public abstract class FindTargetSystemBase : ComponentSystem
    {
        protected abstract bool Uses(Entity entity);

        protected abstract void Run(TargetCandidate[] candidates, Entity[] results, int index);

        protected override void OnUpdate()
        {
            TeamSystem teams = World.GetExistingManager<TeamSystem>();
            if (teams == null)
            {
                return;
            }
            List<KeyValuePair<Entity, Unit>> units = teams.GetEntities()
                .Where(pair => !pair.Value.dead && pair.Value.data != null && pair.Value.data.mainRig != null).ToList();
            TargetCandidate[] candidates = units.Select(pair => Candidate(pair.Key, pair.Value)).ToArray();
            foreach (TargetCandidate candidate in candidates)
            {
                if (EntityManager.HasComponent<HasTargetTag>(candidate.Entity))
                {
                    Entity target = EntityManager.GetComponentData<HasTargetTag>(candidate.Entity).Target;
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        if (candidates[i].Entity == target)
                        {
                            candidates[i].TargetedBy++;
                        }
                    }
                }
            }
            Entity[] results = new Entity[candidates.Length];
            for (int index = 0; index < candidates.Length; index++)
            {
                if (!Uses(candidates[index].Entity) || !EntityManager.HasComponent<HasTargetTag>(candidates[index].Entity))
                {
                    continue;
                }
                Run(candidates, results, index);
                EntityManager.SetComponentData(candidates[index].Entity, new HasTargetTag { Target = results[index] });
                if (EntityManager.HasComponent<TargetData>(candidates[index].Entity))
                {
                    EntityManager.SetComponentData(candidates[index].Entity, Data(candidates, index, results[index]));
                }
            }
        }

        private TargetData Data(TargetCandidate[] candidates, int index, Entity target)
        {
            int found = System.Array.FindIndex(candidates, candidate => candidate.Entity == target);
            if (target == Entity.Null || found < 0)
            {
                return TargetData.Null;
            }
            float distance = Vector3.Distance(candidates[index].Position, candidates[found].Position);
            Range range = EntityManager.HasComponent<Range>(candidates[index].Entity)
                ? EntityManager.GetComponentData<Range>(candidates[index].Entity) : default(Range);
            return new TargetData
            {
                DistanceToTarget = distance,
                TargetInAttackRange = distance <= range.AttackRange ? 1 : 0,
                TargetInPreferredRange = distance <= range.PreferredRange ? 1 : 0
            };
        }

        private TargetCandidate Candidate(Entity entity, Unit unit)
        {
            return new TargetCandidate
            {
                Entity = entity,
                Team = unit.Team,
                Position = unit.data.mainRig.position,
                Health = unit.data.health,
                MaxHealth = unit.data.maxHealth,
                Price = unit.unitBlueprint != null ? unit.unitBlueprint.GetUnitCost(true) : 0f,
                Reach = unit.m_AttackDistance,
                UnitType = unit.unitBlueprint != null ? unit.unitBlueprint.GetInstanceID() : 0,
                IsRider = unit.IsRider,
                PrioritizeMount = EntityManager.HasComponent<FindNearestFriendTargeting>(entity) &&
                    EntityManager.GetComponentData<FindNearestFriendTargeting>(entity).PrioritizeMount
            };
        }
    }

    /// <summary>Picks the nearest enemy, a little less keen on enemies other units already target.</summary>
    public class FindEnemyTargetSystem : FindTargetSystemBase
    {
        public struct Job
        {
            public TargetCandidate[] Candidates;
            public Entity[] Results;

            public void Execute(int index)
            {
                Entity attacker = Candidates[index].Entity;
                TargetCandidate self = Candidates[index];
                Entity best = Entity.Null;
                float bestScore = float.MinValue;
                for (int i = 0; i < Candidates.Length; i++)
                {
                    TargetCandidate other = Candidates[i];
                    if (other.Team == self.Team)
                    {
                        continue;
                    }
                    float distance = math.length(other.Position - self.Position);
                    float score = -distance - other.TargetedBy * 0.05f;
                    if (score > bestScore && other.Entity != attacker)
                    {
                        bestScore = score;
                        best = other.Entity;
                    }
                }
                Results[index] = best;
            }
        }

        protected override bool Uses(Entity entity) => EntityManager.HasComponent<EnemyLeastWeightTargeting>(entity);

        protected override void Run(TargetCandidate[] candidates, Entity[] results, int index) =>
            new Job { Candidates = candidates, Results = results }.Execute(index);
    }

    /// <summary>Picks the wounded friend with the most missing health, nearer ones first.</summary>
    public class FindFriendlyTargetSystem : FindTargetSystemBase
    {
        public struct Job
        {
            public TargetCandidate[] Candidates;
            public Entity[] Results;

            public void Execute(int index)
            {
                Entity attacker = Candidates[index].Entity;
                TargetCandidate self = Candidates[index];
                Entity best = Entity.Null;
                float bestScore = float.MinValue;
                for (int i = 0; i < Candidates.Length; i++)
                {
                    TargetCandidate other = Candidates[i];
                    if (other.Team != self.Team || other.Health >= other.MaxHealth)
                    {
                        continue;
                    }
                    float distance = math.length(other.Position - self.Position);
                    float score = (other.MaxHealth - other.Health) * 3f - distance * 2f;
                    if (score > bestScore && other.Entity != attacker)
                    {
                        bestScore = score;
                        best = other.Entity;
                    }
                }
                Results[index] = best;
            }
        }

        protected override bool Uses(Entity entity) => EntityManager.HasComponent<FriendlyLeastHealthTargeting>(entity);

        protected override void Run(TargetCandidate[] candidates, Entity[] results, int index) =>
            new Job { Candidates = candidates, Results = results }.Execute(index);
    }

    /// <summary>
    /// Picks the nearest friend, preferring friends with long reach and other unit types, and mounts
    /// over riders when the targeting asks for it.
    /// </summary>
    public class FindNearestFriendTargetSystem : FindTargetSystemBase
    {
        public struct Job
        {
            public TargetCandidate[] Candidates;
            public Entity[] Results;

            public void Execute(int index)
            {
                Entity attacker = Candidates[index].Entity;
                TargetCandidate self = Candidates[index];
                Entity best = Entity.Null;
                float bestScore = float.MinValue;
                for (int i = 0; i < Candidates.Length; i++)
                {
                    TargetCandidate other = Candidates[i];
                    if (other.Team != self.Team)
                    {
                        continue;
                    }
                    float distance = math.length(other.Position - self.Position);
                    float score = -distance - distance * 2f + other.Reach * 0.5f;
                    if (other.UnitType == self.UnitType)
                    {
                        score -= 100000f;
                    }
                    if (self.PrioritizeMount && other.IsRider)
                    {
                        score -= 20f;
                    }
                    if (score > bestScore && other.Entity != attacker)
                    {
                        bestScore = score;
                        best = other.Entity;
                    }
                }
                Results[index] = best;
            }
        }

        protected override bool Uses(Entity entity) => EntityManager.HasComponent<FindNearestFriendTargeting>(entity);

        protected override void Run(TargetCandidate[] candidates, Entity[] results, int index) =>
            new Job { Candidates = candidates, Results = results }.Execute(index);
    }

    /// <summary>Picks the most expensive friend of another unit type, nearer ones first.</summary>
    public class FindFriendlyHighestPriceTargetSystem : FindTargetSystemBase
    {
        public struct Job
        {
            public TargetCandidate[] Candidates;
            public Entity[] Results;

            public void Execute(int index)
            {
                Entity attacker = Candidates[index].Entity;
                TargetCandidate self = Candidates[index];
                Entity best = Entity.Null;
                float bestScore = float.MinValue;
                for (int i = 0; i < Candidates.Length; i++)
                {
                    TargetCandidate other = Candidates[i];
                    if (other.Team != self.Team)
                    {
                        continue;
                    }
                    float distance = math.length(other.Position - self.Position);
                    float score = other.Price - distance * 2f;
                    if (other.UnitType == self.UnitType)
                    {
                        score -= 100000f;
                    }
                    if (score > bestScore && other.Entity != attacker)
                    {
                        bestScore = score;
                        best = other.Entity;
                    }
                }
                Results[index] = best;
            }
        }

        protected override bool Uses(Entity entity) => EntityManager.HasComponent<FriendlyHighestPriceTargeting>(entity);

        protected override void Run(TargetCandidate[] candidates, Entity[] results, int index) =>
            new Job { Candidates = candidates, Results = results }.Execute(index);
    }
}
