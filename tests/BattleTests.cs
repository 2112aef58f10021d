// Jobs 2–8: battle AI and physics (obstacle avoidance, ground path recovery, short-range ranged positioning,
// battle-start settling, scaled-unit grounding, car bases, headbutt motion), through the game methods the mod
// patches, then the rules they rest on.
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Pathfinding;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using Pathfinding;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Kit = Tabs.PersistentHealth.Mod.Tests.BattleTestKit;

namespace Tabs.PersistentHealth.Mod.Tests
{
    public sealed class BattleTests : GameTest
    {
        // Job 2: every unit the AI initialises carries one obstacle-avoidance steerer and one tunnelling guard,
        // also when it is initialised again; with nothing in the way the unit turns where it is asked, with a wall
        // between it and its enemy it turns away from the wall, and a hip falling through the floor is held at it.
        [Fact]
        public void Job02_InitializedUnitsGetObstacleAvoidanceAndTunnellingGuard()
        {
            Unit a = Kit.Body("A", Vector3.zero), b = Kit.Body("B", new Vector3(10f, 0f, 0f), Team.Blue);
            Collider floor = Kit.Floor(), wall = null;
            try
            {
                a.api.InitializeECSUnit();
                b.api.InitializeECSUnit();
                a.api.InitializeECSUnit();
                foreach (Unit unit in new[] { a, b })
                {
                    Assert.Single(unit.GetComponents<LocalObstacleAvoidance>());
                    Assert.Single(unit.GetComponents<FastUnitCollisionGuard>());
                }
                a.api.SetLookDirection(Vector3.right, true);
                Assert.Equal(90f, a.Input.Direction.rotation.eulerAngles.y, 1);

                wall = Kit.Box("Wall", new Vector3(1.5f, 1.5f, 0f), new Vector3(0.4f, 3f, 3f));
                Kit.Aim(a, b);
                for (int frame = 0; frame < 10; frame++)
                {
                    a.api.SetLookDirection(Vector3.right);
                    a.api.SetMovementSpeed(1f);
                    EngineLoop.Frame();
                }
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(a.Input.Direction.rotation.eulerAngles.y, 90f)) >= 30f);

                // A step of 1.3 m down at 40 m/s would take the hip's centre from 1 m above the floor to 0.3 m below it;
                // the guard sets it back to where its sweep (radius 0.375) meets the floor, less 2 cm.
                Rigidbody hip = b.data.mainRig;
                hip.velocity = new Vector3(0f, -40f, 0f);
                EngineLoop.Frame();
                hip.position += Vector3.down * 1.3f;
                EngineLoop.Frame();
                Assert.Equal(0.395f, hip.position.y, 3);
                Assert.True(hip.velocity.y >= 0f);
            }
            finally
            {
                Kit.Destroy(a, b, floor, wall);
            }
        }

        private static NNConstraint s_routeConstraint;

        private static void CaptureRoute(Path path) => s_routeConstraint = path.nnConstraint;

        // Job 3: a walking unit with no walkable support ahead is held back and on a floor keeps walking, a body resting
        // on the floor counts as grounded, the native route asks for walkable nodes, and a unit stuck at a wall searches a
        // route round it; with Better Tracing off it walks and any node will do.
        [Fact]
        public void Job03_GroundRecoveryHoldsBackGroundsAndConstrainsTheRoute()
        {
            Unit walker = Kit.Body("Walker", Vector3.zero), target = Kit.Body("Target", new Vector3(0f, 0f, 3f), Team.Blue);
            Collider floor = null, wall = null;
            var harmony = new Harmony("tests.battle.route");
            try
            {
                harmony.Patch(AccessTools.Method(typeof(CalculateNavPathSystem), "OnPathComplete"),
                    prefix: new HarmonyMethod(typeof(BattleTests), nameof(CaptureRoute)));
                walker.api.InitializeECSUnit();
                target.api.InitializeECSUnit();
                Kit.Aim(walker, target);
                walker.api.SetMovementSpeed(1f);
                Assert.Equal(Vector3.zero, walker.Input.inputDirection);
                floor = Kit.Floor();
                EngineLoop.Run(7);
                walker.api.SetMovementSpeed(1f);
                Assert.Equal(1f, walker.Input.inputDirection.z);
                World.Active.GetOrCreateManager<CalculateNavPathSystem>().Update();
                Assert.IsType<PathNNConstraint>(s_routeConstraint);

                // Resting on the floor after a while without feet grounds the body; another unit's body does not.
                walker.data.isGrounded = false;
                walker.data.sinceGrounded = 1f;
                var contact = walker.data.mainRig.GetComponent<GroundPathBodyContact>();
                Kit.Send(contact, "OnCollisionStay", Kit.Touch(target.data.mainRig.GetComponent<Collider>(), Vector3.zero, Vector3.up));
                Assert.False(walker.data.isGrounded);
                Kit.Send(contact, "OnCollisionStay", Kit.Touch(floor, Vector3.zero, Vector3.up));
                Assert.True(walker.data.isGrounded);

                // A wall across the way, open past its left end (-x): the searched route heads round that end.
                wall = Kit.Box("Wall", new Vector3(1.2f, 1.5f, 1.2f), new Vector3(3f, 3f, 0.4f));
                var recovery = walker.GetComponent<GroundPathRecovery>();
                bool rounding = false;
                for (int frame = 0; frame < 1200 && !rounding; frame++)
                {
                    walker.api.SetMovementSpeed(1f);
                    EngineLoop.Frame();
                    Vector3 heading = walker.Input.Direction.forward;
                    rounding = recovery.IsSteering && heading.x < -0.5f && heading.z > 0.2f;
                }
                Assert.True(rounding);

                Kit.Enable(false);
                walker.api.SetMovementSpeed(1f);
                Assert.Equal(1f, walker.Input.inputDirection.z);
                World.Active.GetOrCreateManager<CalculateNavPathSystem>().Update();
                Assert.IsNotType<PathNNConstraint>(s_routeConstraint);
            }
            finally
            {
                Kit.Enable(true);
                harmony.UnpatchAll("tests.battle.route");
                Kit.Destroy(walker, target, floor, wall);
            }
        }

        // Job 4: a short-range shooter stops to shoot once its enemy is in range (not a friend), and a native
        // detour is cut at the first spot in range with a clear shot; out of range it steers along its route as it walks.
        [Fact]
        public void Job04_ShortRangeShooterStopsInRangeAndShortensDetours()
        {
            Unit shooter = Kit.Body("Shooter", Vector3.zero), enemy = Kit.Body("Enemy", new Vector3(0f, 0f, 20f), Team.Blue);
            Unit friend = Kit.Body("Friend", new Vector3(0f, 0f, 5f));
            Collider floor = null;
            var bow = new GameObject("Bow").AddComponent<RangeWeapon>();
            shooter.WeaponHandler.rightWeapon = bow;
            shooter.m_AttackDistance = 8f;
            try
            {
                foreach (Unit unit in new[] { shooter, enemy, friend }) unit.api.InitializeECSUnit();
                Assert.NotNull(shooter.GetComponent<BetterTracingController>());
                Kit.Aim(shooter, enemy);
                shooter.api.SetMovementSpeed(1f);
                Assert.Equal(1f, shooter.Input.inputDirection.z);

                var system = World.Active.GetOrCreateManager<CalculateNavPathSystem>();
                Entity entity = shooter.GetComponent<GameObjectEntity>().Entity;
                ((Dictionary<int, Entity>)AccessTools.Field(typeof(CalculateNavPathSystem), "m_pathIDs").GetValue(system))[-7] = entity;
                var detour = new Path { pathID = -7 };
                detour.vectorPath.AddRange(new[] { Vector3.zero, new Vector3(10f, 0f, 0f), new Vector3(10f, 0f, 20f), new Vector3(0f, 0f, 20f) });
                AccessTools.Method(typeof(CalculateNavPathSystem), "OnPathComplete").Invoke(system, new object[] { detour });
                DynamicBuffer<PathPoint> route = World.Active.EntityManager.GetBuffer<PathPoint>(entity);
                Assert.Equal(4, route.Length);
                Vector3 stop = route[3].Value;
                Assert.Equal(10f - 40f / 14f, stop.x, 3);
                Assert.Equal(20f, stop.z, 3);

                Kit.Aim(shooter, friend);
                shooter.api.SetMovementSpeed(1f);
                Assert.Equal(1f, shooter.Input.inputDirection.z);
                enemy.transform.position = new Vector3(0f, 0f, 5f);
                Kit.Aim(shooter, enemy);
                shooter.api.SetMovementSpeed(1f);
                Assert.Equal(0f, shooter.Input.inputDirection.z);

                // Out of range over open floor it steers along its route, and walking the way it is steered at 0.02 m a
                // frame keeps it steering.
                floor = Kit.Floor();
                enemy.transform.position = new Vector3(0f, 0f, 20f);
                var controller = shooter.GetComponent<BetterTracingController>();
                for (int frame = 0; frame < 60 && !controller.IsSteering; frame++) EngineLoop.Frame();
                Assert.True(controller.IsSteering);
                for (int frame = 0; frame < 90; frame++)
                {
                    shooter.transform.position += shooter.Input.Direction.forward * 0.02f;
                    EngineLoop.Frame();
                }
                Assert.True(controller.IsSteering);
            }
            finally
            {
                Kit.Destroy(shooter, enemy, friend, bow, floor);
            }
        }

        // Job 5: a spawned unit is held while frozen (rotation locked, no turning), then ramps its turning up over
        // 0.45 s of battle; a hurt unit drops the ramp. A second hand grips a two-handed weapon on its handle, and
        // the balance foot is chosen by the feet's height over the ground.
        [Fact]
        public void Job05_SpawnedUnitsSettleGripAndChooseTheirFootByTheGround()
        {
            Unit template = Kit.Body("Soldier", new Vector3(0f, 0f, -20f));
            UnitBlueprint blueprint = Kit.Blueprint(template.gameObject);
            GameStateManager before = ServiceLocator.GetService<GameStateManager>(), battle = new GameStateManager();
            battle.EnterBattleState();
            ServiceLocator.Register(battle);
            Unit a = Kit.Spawn(blueprint, Vector3.zero), b = Kit.Spawn(blueprint, new Vector3(3f, 0f, 0f));
            var spear = new GameObject("Spear");
            var legs = new GameObject("Legs");
            try
            {
                a.api.InitializeECSUnit();
                b.api.InitializeECSUnit();
                a.FreezeBody();
                Assert.Equal(RigidbodyConstraints.FreezeRotation, a.data.mainRig.constraints);
                Assert.Equal(RigidbodyConstraints.FreezeRotation, a.data.head.GetComponent<Rigidbody>().constraints);
                Assert.Equal(RigidbodyConstraints.None, b.data.mainRig.constraints);
                a.Input.SetRotation(Quaternion.Euler(0f, 90f, 0f));
                Assert.Equal(0f, a.Input.Direction.rotation.eulerAngles.y, 1);
                a.UnfreezeBody();
                Assert.Equal(RigidbodyConstraints.None, a.data.mainRig.constraints);
                a.Input.SetRotation(Quaternion.Euler(0f, 90f, 0f));
                a.Input.SetRotation(Quaternion.Euler(0f, 90f, 0f));
                Assert.Equal(3f, a.Input.Direction.rotation.eulerAngles.y, 1);
                b.data.health -= 10f;
                b.Input.SetRotation(Quaternion.Euler(0f, 90f, 0f));
                Assert.Equal(90f, b.Input.Direction.rotation.eulerAngles.y, 1);
                EngineLoop.Run(40);
                a.Input.SetRotation(Quaternion.Euler(0f, 180f, 0f));
                Assert.Equal(180f, a.Input.Direction.rotation.eulerAngles.y, 1);

                // The left hand holds the spear; the right hand reaching for its handle grips it there.
                var hands = a.gameObject.AddComponent<HoldingHandler>();
                hands.leftHand = a.data.mainRig;
                hands.rightHand = a.data.head.GetComponent<Rigidbody>();
                spear.transform.position = hands.rightHand.position;
                var holdable = spear.AddComponent<Holdable>();
                holdable.rig = spear.AddComponent<Rigidbody>();
                holdable.rig.isKinematic = true;
                holdable.holdableData.rightHand = new GameObject("Handle").transform;
                holdable.holdableData.rightHand.SetParent(spear.transform, false);
                Collider palm = hands.rightHand.GetComponent<Collider>();
                hands.ReachForObject(holdable, HoldingHandler.HandType.Right);
                Assert.True(holdable.rig.isKinematic && palm.enabled);
                hands.leftHandJoint = JointActions.AttachJoint(holdable.rig, hands.leftHand, 0f, 0f, true, true, 0f);
                hands.ReachForObject(holdable, HoldingHandler.HandType.Right);
                Assert.Same(hands.rightHand, hands.rightHandJoint.connectedBody);
                Assert.False(holdable.rig.isKinematic || palm.enabled);

                // Standing 10 m up: the left foot is nearer the centre of mass over the ground, so balance pulls left.
                legs.SetActive(false);
                legs.transform.position = new Vector3(0f, 11f, 0f);
                var legRig = legs.AddComponent<Rigidbody>();
                var legData = legs.AddComponent<DataHandler>();
                legData.distanceToGround = 1f;
                var balance = legs.AddComponent<Balance>();
                legData.footLeft = new GameObject("Left foot").transform;
                legData.footRight = new GameObject("Right foot").transform;
                legData.footLeft.SetParent(legs.transform, false);
                legData.footRight.SetParent(legs.transform, false);
                legData.footLeft.position = new Vector3(-0.5f, 10.1f, 0f);
                legData.footRight.position = new Vector3(0.6f, 10f, 0f);
                legs.SetActive(true);
                legData.BatchedUpdate();
                balance.DoBalance();
                Assert.True(legRig.velocity.x < 0f);
            }
            finally
            {
                ServiceLocator.Register(before);
                Kit.Destroy(a, b, template, blueprint, spear, legs);
            }
        }

        // Job 6: a unit spawned at half size gets half the contact offset and more solver iterations, its idle
        // spring does not lift it and its turn gait pushes up half as hard; a full-size unit and a unit without a
        // base are left as they are.
        [Fact]
        public void Job06_ShrunkenUnitsAreGroundedForTheirSize()
        {
            Unit template = Kit.Body("Base", new Vector3(0f, 0f, -20f));
            template.GetComponent<MovementHandler>().enabled = false;
            template.data.mainRig.gameObject.AddComponent<CurveAnimation>();
            UnitBlueprint blueprint = Kit.Blueprint(template.gameObject), bare = ScriptableObject.CreateInstance<UnitBlueprint>();
            Unit small = Kit.Spawn(blueprint, Vector3.zero, Team.Red, 0.5f), full = Kit.Spawn(blueprint, new Vector3(4f, 0f, 0f));
            Unit none = Kit.Spawn(bare, new Vector3(8f, 0f, 0f));
            try
            {
                Assert.Null(none.data);
                Rigidbody smallRig = small.data.mainRig, fullRig = full.data.mainRig;
                Assert.Equal(0.005f, smallRig.GetComponent<Collider>().contactOffset, 5);
                Assert.Equal((12, 4), (smallRig.solverIterations, smallRig.solverVelocityIterations));
                Assert.Equal(0.01f, fullRig.GetComponent<Collider>().contactOffset, 5);
                Assert.Equal((6, 1), (fullRig.solverIterations, fullRig.solverVelocityIterations));

                var turn = new CurveAnimationInstance { ID = 3, direction = Vector3.up, force = 60f };
                foreach (Unit unit in new[] { small, full })
                {
                    unit.data.lastPos = unit.data.mainRig.position + Vector3.one;
                    unit.data.BatchedUpdate();
                }
                Assert.Equal(0f, smallRig.velocity.y);
                Assert.Equal(10f / 60f, fullRig.velocity.y, 4);
                smallRig.velocity = fullRig.velocity = Vector3.zero;
                smallRig.GetComponent<CurveAnimation>().Animate(turn);
                fullRig.GetComponent<CurveAnimation>().Animate(turn);
                Assert.Equal(0.5f, smallRig.velocity.y, 4);
                Assert.Equal(1f, fullRig.velocity.y, 4);
            }
            finally
            {
                Kit.Destroy(small, full, none, template, blueprint, bare);
            }
        }

        // Job 7: an enemy of a car measures its target distance to the car body's surface and swings at that
        // surface; riders of the car (two of them) do not collide with it or each other, a seat on its roof is
        // jointed to its chassis, and all of it is undone when a rider falls off. A rider of another unit gets none of this.
        [Fact]
        public void Job07_CarTargetsAimAtTheBodyAndRidersSitStably()
        {
            Unit carBase = Kit.Body("Car", new Vector3(0f, 0f, -20f));
            UnitBlueprint blueprint = Kit.Blueprint(carBase.gameObject);
            Unit car = Kit.Spawn(blueprint, Vector3.zero, Team.Blue);
            Unit attacker = Kit.Body("Attacker", new Vector3(0f, 0f, -6f)), horse = Kit.Body("Horse", new Vector3(9f, 0f, 0f), Team.Blue);
            Unit first = Kit.Body("First rider", Vector3.up), second = Kit.Body("Second rider", Vector3.up), other = Kit.Body("Horse rider", Vector3.up);
            var sword = new GameObject("Sword");
            try
            {
                attacker.m_AttackDistance = 6f;
                foreach (Unit unit in new[] { car, attacker, horse }) unit.api.InitializeECSUnit();
                Kit.Aim(attacker, car);
                World.Active.GetOrCreateManager<CanSeeSystem>().Update();
                Collider chassis = car.data.mainRig.GetComponent<Collider>();
                Vector3 feet = attacker.api.GetPredictedPosition();
                Assert.Equal(Vector3.Distance(chassis.ClosestPoint(feet), feet) - 0.3f, attacker.data.distanceToTarget, 3);
                Assert.True(attacker.data.inRange);

                sword.transform.position = new Vector3(2f, 0.5f, -3f);
                var melee = sword.AddComponent<MeleeWeapon>();
                melee.rigidbody = sword.AddComponent<Rigidbody>();
                melee.forceCurve = AnimationCurve.Constant(0f, 1f, 1f);
                melee.Attack(car.transform.position + Vector3.up * 9f, car.data.head.GetComponent<Rigidbody>());
                Vector3 surface = chassis.ClosestPoint(sword.transform.position) - sword.transform.position;
                Assert.True(Vector3.Angle(surface, melee.rigidbody.velocity) < 0.1f);

                Mount firstSeat = first.gameObject.AddComponent<Mount>(), secondSeat = second.gameObject.AddComponent<Mount>();
                Mount otherSeat = other.gameObject.AddComponent<Mount>();
                firstSeat.EnterMount(car.data, car.data.head.gameObject.AddComponent<MountPos>()); // a seat on the roof
                secondSeat.EnterMount(car.data, null);
                otherSeat.EnterMount(horse.data, null);
                Collider firstHip = first.data.mainRig.GetComponent<Collider>(), secondHip = second.data.mainRig.GetComponent<Collider>();
                Assert.True(Physics.GetIgnoreCollision(firstHip, chassis) && Physics.GetIgnoreCollision(firstHip, secondHip));
                Assert.Equal(12, first.data.mainRig.solverIterations);
                Assert.Null(other.GetComponent<CarRiderPhysics>());
                Assert.Equal(6, other.data.mainRig.solverIterations);
                EngineLoop.Run(1);
                ConfigurableJoint seat = first.data.mainRig.GetComponent<ConfigurableJoint>();
                Assert.Same(car.data.mainRig, seat.connectedBody);
                Assert.False(seat.enableCollision);

                firstSeat.Fall();
                EngineLoop.Run(2);
                Assert.True(seat == null);
                Assert.False(Physics.GetIgnoreCollision(firstHip, chassis) || Physics.GetIgnoreCollision(firstHip, secondHip));
                Assert.Equal(6, first.data.mainRig.solverIterations);
                Assert.True(Physics.GetIgnoreCollision(secondHip, chassis));
            }
            finally
            {
                Kit.Destroy(car, attacker, horse, first, second, other, sword, carBase, blueprint);
            }
        }

        // Job 8: a headbutt leads a target moving sideways (unless its edited accuracy is 0), its first impact on an
        // enemy is scaled by the unit's mass and the same enemy is not hit twice in one strike.
        [Fact]
        public void Job08_HeadbuttAimsLeadsAndScalesItsImpact()
        {
            Unit template = Kit.Body("Minotaur", new Vector3(0f, 0f, -20f));
            var ability = new GameObject("Headbutt");
            ability.AddComponent<SpecialAbility>().Entity.GUID = new DatabaseID(-1, HeadbuttMotionState.HeadbuttId);
            ability.AddComponent<DodgeMove>().moves = new[]
            {
                new CombatMoveDataInstance { force = 100f, forceCurve = AnimationCurve.Constant(0f, 0.5f, 1f), forceDirection = CombatMoveDataInstance.ForceDirection.Target }
            };
            var horns = new GameObject("Horns");
            horns.transform.SetParent(ability.transform, false);
            horns.AddComponent<Rigidbody>().mass = 10f;
            horns.AddComponent<CollisionWeapon>().damage = 1f;
            horns.AddComponent<MoveCollisionWeapon>();
            UnitBlueprint guided = Kit.Blueprint(template.gameObject), blind = Kit.Blueprint(template.gameObject);
            foreach (UnitBlueprint blueprint in new[] { guided, blind })
            {
                blueprint.objectsToSpawnAsChildren = new[] { ability };
                blueprint.massMultiplier = 4f;
            }
            var edited = new UnitAbilitySettings();
            edited.Put(0, new WeaponSlotSettings { weaponMod = -1, weaponId = HeadbuttMotionState.HeadbuttId,
                values = { new WeaponSettingValue { key = "a:@DodgeMove#0/headbuttAccuracy", number = 0f } } });
            UnitAbilityData.Set(blind, edited);
            Unit a = Kit.Spawn(guided, Vector3.zero), b = Kit.Spawn(blind, new Vector3(3f, 0f, 0f));
            Unit enemy = Kit.Body("Enemy", new Vector3(0f, 0f, 10f), Team.Blue);
            try
            {
                EngineLoop.Run(1);
                foreach (Rigidbody part in enemy.GetComponentsInChildren<Rigidbody>()) part.velocity = new Vector3(5f, 0f, 0f);
                foreach (Unit unit in new[] { a, b })
                    unit.GetComponentInChildren<DodgeMove>().DoMove(unit.data.mainRig, enemy.data.mainRig, enemy.data);
                Assert.True(a.data.mainRig.velocity.x > 0.1f);
                Assert.True(Vector3.Angle(enemy.data.mainRig.position - b.data.mainRig.position, b.data.mainRig.velocity) < 0.1f);
                Assert.Equal(32, a.data.mainRig.solverIterations);

                CollisionWeapon weapon = a.GetComponentInChildren<CollisionWeapon>();
                Collision hit = Kit.Touch(enemy.data.mainRig.GetComponent<Collider>(), enemy.data.mainRig.position, Vector3.back, 2f);
                Kit.Send(weapon, "OnCollisionEnter", hit);
                Assert.Equal(100f - 2f * 1.6f, enemy.data.health, 3);
                Assert.Equal(1f, weapon.impactMultiplier);
                Kit.Send(weapon, "OnCollisionEnter", hit);
                Assert.Equal(100f - 2f * 1.6f, enemy.data.health, 3);
                EngineLoop.Run(60);
                Assert.Equal(6, a.data.mainRig.solverIterations);
            }
            finally
            {
                Kit.Destroy(a, b, enemy, template, ability, guided, blind);
            }
        }

        // Job 2 rule: the tunnelling guard sweeps only physical steps (no teleports, no jitter), only surfaces
        // crossed from front to back, and takes away only the velocity into the surface.
        [Fact]
        public void Job02_TunnellingGuardRules()
        {
            Vector3 start = Vector3.zero, step = new Vector3(0.5f, 0f, 0f), above = Vector3.up, below = Vector3.down;
            Assert.True(FastUnitCollisionGuard.IsPhysicalStep(start, step, 10f, 12f, 0.02f, 0.2f));
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(start, new Vector3(0.9f, 0f, 0f), 10f, 12f, 0.02f, 0.2f));
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(start, new Vector3(0.03f, 0f, 0f), 10f, 12f, 0.02f, 0.02f));
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(start, step, float.NaN, 12f, 0.02f, 0.2f));
            Assert.False(FastUnitCollisionGuard.IsPhysicalStep(start, step, 10f, 12f, 0f, 0.2f));
            Assert.True(FastUnitCollisionGuard.CrossedSurface(above, below, Vector3.zero, Vector3.up));
            Assert.False(FastUnitCollisionGuard.CrossedSurface(below, above, Vector3.zero, Vector3.up));
            Assert.False(FastUnitCollisionGuard.CrossedSurface(above, below, Vector3.zero, Vector3.zero));
            Assert.Equal(new Vector3(3f, 0f, 0f), FastUnitCollisionGuard.RemoveInwardVelocity(new Vector3(3f, -4f, 0f), Vector3.up));
            Assert.Equal(new Vector3(3f, 4f, 0f), FastUnitCollisionGuard.RemoveInwardVelocity(new Vector3(3f, 4f, 0f), Vector3.up));
        }

        // Job 2 rule: a detour on the committed side beats a nearer one on the other side, and an overlap may only
        // be left outward and shallower.
        [Fact]
        public void Job02_DetourRules()
        {
            float cos30 = Mathf.Cos(30f * Mathf.Deg2Rad), cos55 = Mathf.Cos(55f * Mathf.Deg2Rad);
            Assert.Equal(cos55 + 0.65f, LocalObstacleAvoidance.ScoreCandidate(cos55, 1, 1), 4);
            Assert.Equal(cos30, LocalObstacleAvoidance.ScoreCandidate(cos30, -1, 1), 4);
            Assert.Equal(cos55, LocalObstacleAvoidance.ScoreCandidate(cos55, 1, 0), 4);
            Assert.True(LocalObstacleAvoidance.CanEscapeOverlap(Vector3.right, Vector3.right, 0.3f, 0.1f));
            Assert.False(LocalObstacleAvoidance.CanEscapeOverlap(Vector3.left, Vector3.right, 0.3f, 0.1f));
            Assert.False(LocalObstacleAvoidance.CanEscapeOverlap(Vector3.right, Vector3.right, 0.3f, 0.3f));
        }

        // Job 2 rule: terrain is any solid collider that is no unit's, not a held weapon, not a trigger and not set
        // to ignore the body; only active, living, locally driven units that neither ride nor carry are steered.
        [Fact]
        public void Job02_EnvironmentAndSteeringRules()
        {
            Unit unit = Kit.Body("Probe", Vector3.zero), rider = Kit.Body("Rider", new Vector3(3f, 0f, 0f));
            Collider rock = new GameObject("Rock").AddComponent<BoxCollider>();
            var sword = new GameObject("Held sword");
            Collider blade = sword.AddComponent<BoxCollider>();
            sword.AddComponent<Weapon>().connectedData = rider.data;
            try
            {
                Collider body = unit.data.mainRig.GetComponent<Collider>();
                Assert.True(TracingGeometry.IsEnvironment(rock, unit, body));
                Assert.False(TracingGeometry.IsEnvironment(rider.data.mainRig.GetComponent<Collider>(), unit));
                Assert.False(TracingGeometry.IsEnvironment(blade, unit));
                Physics.IgnoreCollision(body, rock);
                Assert.False(TracingGeometry.IsEnvironment(rock, unit, body));
                Physics.IgnoreCollision(body, rock, false);
                rock.isTrigger = true;
                Assert.False(TracingGeometry.IsEnvironment(rock, unit, body));

                Assert.False(TracingGeometry.IsLocallyControlled(unit));
                unit.api.InitializeECSUnit();
                rider.api.InitializeECSUnit();
                rider.IsRider = true;
                Assert.True(TracingGeometry.IsLocallyControlled(unit));
                Assert.False(TracingGeometry.IsLocallyControlled(rider));
                unit.data.Dead = true;
                Assert.False(TracingGeometry.IsLocallyControlled(unit));
            }
            finally
            {
                Kit.Destroy(unit, rider, rock, sword);
            }
        }

        private static bool AroundWall(Vector3 from, Vector3 to, out Vector3 supported)
        {
            supported = to;
            return (from.x < 2f) == (to.x < 2f) || Mathf.Abs(from.z + to.z) * 0.5f >= 3f;
        }

        // Job 3 rule: the grid search walks round a wall to the goal, gives the same route when its work is spread
        // over small budgets, and ends without a route when nothing is walkable or the input is bad.
        [Fact]
        public void Job03_GroundRouteSearchRules()
        {
            Vector3 goal = new Vector3(4f, 0f, 0f);
            var search = new GroundRouteSearch(Vector3.zero, goal, 0.5f, AroundWall);
            search.Tick(() => true);
            var route = new List<Vector3>();
            Assert.True(search.TryCopyRoute(route));
            Assert.Equal(Vector3.zero, route[0]);
            Assert.True(Vector3.Distance(route[route.Count - 1], goal) <= 0.8f);
            Assert.Contains(route, point => Mathf.Abs(point.z) >= 3f);
            for (int i = 1; i < route.Count; i++) Assert.True(AroundWall(route[i - 1], route[i], out _));

            var stepped = new GroundRouteSearch(Vector3.zero, goal, 0.5f, AroundWall);
            int ticks = 0;
            while (!stepped.Complete)
            {
                int budget = 5;
                stepped.Tick(() => budget-- > 0);
                ticks++;
            }
            var steppedRoute = new List<Vector3>();
            stepped.CopyRoute(steppedRoute);
            Assert.True(ticks > 1);
            Assert.Equal(route, steppedRoute);

            var walled = new GroundRouteSearch(Vector3.zero, goal, 0.5f, (Vector3 from, Vector3 to, out Vector3 at) => { at = to; return false; });
            walled.Tick(() => true);
            Assert.True(walled.Complete && !walled.Found && walled.Visited == 1);
            var broken = new GroundRouteSearch(new Vector3(float.NaN, 0f, 0f), goal, 0.5f, AroundWall);
            Assert.True(broken.Complete && !broken.Found && !broken.TryCopyRoute(route));
            Assert.True(new GroundRouteSearch(Vector3.zero, goal, 0.5f, null).Complete);
        }

        // Job 3 rule: a unit counts as stalled after 6 s near one spot (moving on restarts the clock), and a blocked
        // attempt blocks edges heading the same way from there, on that level, for 30 s.
        [Fact]
        public void Job03_GroundRouteHistoryRules()
        {
            var history = new GroundRouteHistory();
            Vector3 near = new Vector3(0.1f, 0f, 0f), away = new Vector3(2f, 0f, 0f), ahead = new Vector3(0f, 0f, 2f);
            Assert.False(history.IsStalled(Vector3.zero, 0.5f, 0f));
            Assert.False(history.IsStalled(near, 0.5f, 5.9f));
            Assert.True(history.IsStalled(near, 0.5f, 6f));
            Assert.False(history.IsStalled(away, 0.5f, 7f));
            Assert.False(history.IsStalled(away, 0.5f, 12.9f));
            Assert.True(history.IsStalled(away, 0.5f, 13f));

            Assert.False(history.Block(Vector3.zero, Vector3.up, 0.5f, 0f));
            Assert.True(history.Block(Vector3.zero, Vector3.forward, 0.5f, 0f));
            Assert.True(history.Blocks(Vector3.zero, ahead, 1f));
            Assert.False(history.Blocks(Vector3.zero, away, 1f));
            Assert.False(history.Blocks(Vector3.up * 3f, Vector3.up * 3f + ahead, 1f));
            Assert.False(history.Blocks(Vector3.right * 3f, Vector3.right * 3f + ahead, 1f));
            Assert.False(history.Blocks(Vector3.zero, ahead, 30f));
            history.Clear();
            Assert.False(history.Blocks(Vector3.zero, ahead, 1f));
        }

        // Job 3 rule: a resting contact grounds only a slow body over walkable floor after a while without feet;
        // route movement is the flat local heading at the asked speed, or nothing when it cannot be formed.
        [Fact]
        public void Job03_RestingContactAndRouteMovementRules()
        {
            Assert.True(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1f, 0.6f, 0.08f));
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.5f, 1f, 0.6f, 0.08f));
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1.1f, 0.6f, 0.08f));
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1f, 0.5f, 0.08f));
            Assert.False(GroundPathRecovery.CanRecoverRestingContact(0.6f, 1f, 0.6f, 0.07f));
            Transform basis = new GameObject("Basis").transform;
            basis.rotation = Quaternion.Euler(0f, 90f, 0f);
            try
            {
                Assert.True(Vector3.Distance(new Vector3(0f, 0f, 2f), GroundPathRecovery.LocalMovement(basis, new Vector3(1f, 1f, 0f), 2f)) < 1e-4f);
                Assert.Equal(Vector3.zero, GroundPathRecovery.LocalMovement(null, Vector3.right, 2f));
                Assert.Equal(Vector3.zero, GroundPathRecovery.LocalMovement(basis, Vector3.up, 2f));
                Assert.Equal(Vector3.zero, GroundPathRecovery.LocalMovement(basis, Vector3.right, float.NaN));
            }
            finally
            {
                Kit.Destroy(basis);
            }
        }

        // Job 3 rule: the search aims at the first native route corner 2–12 m ahead (a farther corner is cut to 8 m
        // along its leg), and at the goal when the route is too short or ends far from it.
        [Fact]
        public void Job03_SearchGoalRules()
        {
            Vector3 goal = new Vector3(5f, 0f, 10f), corner = new Vector3(5f, 0f, 0f);
            Assert.Equal(goal, GroundPathRecovery.ChooseSearchGoal(new[] { Vector3.zero }, Vector3.zero, goal));
            Assert.Equal(goal, GroundPathRecovery.ChooseSearchGoal(new[] { Vector3.zero, new Vector3(30f, 0f, 0f) }, Vector3.zero, goal));
            Assert.Equal(corner, GroundPathRecovery.ChooseSearchGoal(new[] { Vector3.zero, Vector3.right, corner, goal }, Vector3.zero, goal));
            Vector3 far = new Vector3(20f, 0f, 0f), end = new Vector3(20f, 0f, 5f);
            Assert.Equal(new Vector3(8f, 0f, 0f), GroundPathRecovery.ChooseSearchGoal(new[] { Vector3.zero, far, end }, Vector3.zero, end));
        }

        // Job 5 rule: the ramp runs 0.45 s as a smoothstep from 15 %, advancing once per physics time by at most
        // 0.05 s; holding stops and restarts it, and once finished it stays at full strength. Turning shares
        // 180°/s per frame.
        [Fact]
        public void Job05_SpawnLocomotionPolicyRules()
        {
            float Ramp(float elapsed) => 0.15f + 0.85f * (elapsed / 0.45f) * (elapsed / 0.45f) * (3f - 2f * elapsed / 0.45f);
            var policy = new SpawnLocomotionPolicy();
            for (int step = 1; step <= 5; step++) policy.Strength(step, 0.045f);
            Assert.Equal(0.575f, policy.Strength(5f, 0.045f), 4);
            Assert.Equal(Ramp(0.275f), policy.Strength(6f, 9f), 4);
            Assert.Equal(3f, policy.HeadingBudget(1, 1f / 60f), 4);
            policy.SpendHeading(2f);
            Assert.Equal(1f, policy.HeadingBudget(1, 1f / 60f), 4);
            Assert.Equal(3f, policy.HeadingBudget(2, 1f / 60f), 4);
            Assert.Equal(0f, policy.HeadingBudget(3, float.NaN));

            policy.Hold();
            Assert.Equal(0f, policy.Strength(7f, 0.02f));
            Assert.Equal(0f, policy.HeadingBudget(4, 0.02f));
            policy.Release();
            Assert.Equal(0.15f, policy.Strength(8f, 0f), 4);
            for (int step = 9; step < 20; step++) policy.Strength(step, 0.05f);
            policy.Hold();
            Assert.True(policy.Finished && !policy.Holding);
            Assert.Equal(1f, policy.Strength(30f, 0.02f));
            Assert.Equal(float.PositiveInfinity, policy.HeadingBudget(5, 0.02f));
        }

        // Job 6 rule: the size ratio (mirrored sizes count by size, larger ones and bad input give 1) unscales heights
        // above the offset and the standing height, shrinks contact offsets (never below 0.0001) and lifts a rising body.
        [Fact]
        public void Job06_ScaledGroundingRules()
        {
            Assert.Equal(0.5f, ScaledGroundingRules.Ratio(-0.5f, 1f));
            Assert.Equal(1f, ScaledGroundingRules.Ratio(2f, 1f));
            Assert.Equal(1f, ScaledGroundingRules.Ratio(0f, 1f));
            Assert.Equal(1f, ScaledGroundingRules.Ratio(0.5f, float.NaN));
            Assert.Equal(2.5f, ScaledGroundingRules.BodyHeight(1.5f, 0.5f, 0.5f), 4);
            Assert.Equal(1.5f, ScaledGroundingRules.BodyHeight(1.5f, 0.5f, 1f));
            Assert.Equal(1.5f, ScaledGroundingRules.StandingHeight(1f, 1f, 2f, 2f, 0.5f), 4);
            Assert.Equal(1f, ScaledGroundingRules.StandingHeight(1f, 1f, 0f, 2f, 0.5f));
            Assert.Equal(0.01f, ScaledGroundingRules.ContactOffset(0.02f, 0.5f), 6);
            Assert.Equal(0.0001f, ScaledGroundingRules.ContactOffset(0.02f, 0.001f), 6);
            Assert.Equal(0.02f, ScaledGroundingRules.ContactOffset(0.02f, 1f));
            Assert.Equal(1.08f, ScaledGroundingRules.RisingHeight(1f, 2f, 0.5f, 0.02f), 4);
            Assert.Equal(1f, ScaledGroundingRules.RisingHeight(1f, -2f, 0.5f, 0.02f));
        }

        // Job 8 rule: playback is speed times the forward speed on a positive curve (each at least 0.01, bad values
        // count as 1), force scales with playback against the authored one, accuracy maps 0–100 to 0–1, the lead is
        // at most 0.2 s, and only a mass multiplier above 1 raises the impact.
        [Fact]
        public void Job08_HeadbuttMotionPolicyRules()
        {
            Assert.Equal(1.2f, HeadbuttMotionPolicy.Playback(1f, 1.2f, 1f), 4);
            Assert.Equal(1f, HeadbuttMotionPolicy.Playback(1f, 1.2f, -1f));
            Assert.Equal(0.01f, HeadbuttMotionPolicy.Playback(0f, 5f, 0f), 4);
            Assert.Equal(1f, HeadbuttMotionPolicy.Playback(float.NaN, float.NaN, 1f));
            Assert.Equal(2f, HeadbuttMotionPolicy.ForceScale(1.6f, 1f, 0.8f, 1f, 0f), 4);
            Assert.Equal(0.5f, HeadbuttMotionPolicy.Accuracy(50f), 4);
            Assert.Equal(0f, HeadbuttMotionPolicy.Accuracy(-5f));
            Assert.Equal(1f, HeadbuttMotionPolicy.Accuracy(150f));
            Assert.Equal(1f, HeadbuttMotionPolicy.Accuracy(float.NaN));
            Assert.Equal(0.2f, HeadbuttMotionPolicy.LeadTime(3f, 10f), 4);
            Assert.Equal(0.125f, HeadbuttMotionPolicy.LeadTime(0.5f, 2f), 4);
            Assert.Equal(1.6f, HeadbuttMotionPolicy.ImpactScale(10f, 4f), 4);
            Assert.Equal(1f, HeadbuttMotionPolicy.ImpactScale(10f, 1f));
            Assert.Equal(1f, HeadbuttMotionPolicy.ImpactScale(0f, 4f));
            Assert.Equal(1f, HeadbuttMotionPolicy.ImpactScale(float.NaN, 4f));
        }
    }
}
