// Jobs 2–8: battle AI and physics (obstacle avoidance, ground path recovery, short-range ranged positioning,
// battle-start settling, scaled-unit grounding, car bases, headbutt motion), through the game methods the mod
// patches, then the rules they rest on.
using System.Collections.Generic;
using System.Linq;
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
        // also when it is initialised again; with nothing in the way the unit turns where it is asked.
        [Fact]
        public void Job02_InitializedUnitsGetObstacleAvoidanceAndTunnellingGuard()
        {
            Unit a = Kit.Body("A", Vector3.zero), b = Kit.Body("B", new Vector3(4f, 0f, 0f), Team.Blue);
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
            }
            finally
            {
                Kit.Destroy(a, b);
            }
        }

        private static NNConstraint s_routeConstraint;

        private static void CaptureRoute(Path path) => s_routeConstraint = path.nnConstraint;

        // Job 3: a walking unit with no walkable support ahead is held back, a body resting on the floor counts as
        // grounded, and the native route asks for walkable nodes; with Better Tracing off none of this happens.
        [Fact]
        public void Job03_GroundRecoveryHoldsBackGroundsAndConstrainsTheRoute()
        {
            Unit walker = Kit.Body("Walker", Vector3.zero), target = Kit.Body("Target", new Vector3(0f, 0f, 10f), Team.Blue);
            Collider floor = new GameObject("Floor").AddComponent<BoxCollider>();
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
                World.Active.GetOrCreateManager<CalculateNavPathSystem>().Update();
                Assert.IsType<PathNNConstraint>(s_routeConstraint);

                // Resting on the floor after a while without feet grounds the body; another unit's body does not.
                walker.data.isGrounded = false;
                walker.data.sinceGrounded = 1f;
                var contact = walker.data.mainRig.GetComponent<GroundPathBodyContact>();
                Kit.Send(contact, "OnCollisionStay", Kit.Touch(target.data.mainRig.GetComponent<Collider>(), new Vector3(0f, 0.5f, 0f), Vector3.up));
                Assert.False(walker.data.isGrounded);
                Kit.Send(contact, "OnCollisionStay", Kit.Touch(floor, new Vector3(0f, 0.5f, 0f), Vector3.up));
                Assert.True(walker.data.isGrounded);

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
                Kit.Destroy(walker, target, floor);
            }
        }

        // Job 4: a short-range shooter stops to shoot once its enemy is in range (not a friend), and a native
        // detour is cut at the first spot in range with a clear shot.
        [Fact]
        public void Job04_ShortRangeShooterStopsInRangeAndShortensDetours()
        {
            Unit shooter = Kit.Body("Shooter", Vector3.zero), enemy = Kit.Body("Enemy", new Vector3(0f, 0f, 20f), Team.Blue);
            Unit friend = Kit.Body("Friend", new Vector3(0f, 0f, 5f));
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
            }
            finally
            {
                Kit.Destroy(shooter, enemy, friend, bow);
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
        // surface; riders of the car (two of them) do not collide with it or each other and are jointed to its
        // chassis, and all of it is undone when a rider falls off. A rider of another unit gets none of this.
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
                firstSeat.EnterMount(car.data, null);
                secondSeat.EnterMount(car.data, null);
                otherSeat.EnterMount(horse.data, null);
                Collider firstHip = first.data.mainRig.GetComponent<Collider>(), secondHip = second.data.mainRig.GetComponent<Collider>();
                Assert.True(Physics.GetIgnoreCollision(firstHip, chassis) && Physics.GetIgnoreCollision(firstHip, secondHip));
                Assert.Equal(12, first.data.mainRig.solverIterations);
                Assert.Null(other.GetComponent<CarRiderPhysics>());
                Assert.Equal(6, other.data.mainRig.solverIterations);
                ConfigurableJoint seat = JointActions.AttachJoint(first.data.mainRig, car.data.head.GetComponent<Rigidbody>(), 0f, 0f, true, true, 0f);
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
    }
}
