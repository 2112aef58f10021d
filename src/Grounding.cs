/*
 * Keeps units scaled below their blueprint's size standing and settling the way they do at their
 * authored size. It does this by rewriting three native update methods with Harmony transpilers
 * and by scaling each unit's physics settings. Each unit gets a Rig, held in a weak table and
 * bound on first lookup, which records the blueprint's authored scale and the original contact
 * offsets, joint projection distances and solver iteration counts. The Rig rewrites those settings
 * whenever the shrink ratio changes. The transpiled code calls the static helpers here, and each
 * helper fetches the Rig for the current ratio before adjusting a height or offset. A spawn
 * postfix binds the Rig as soon as the unit exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class ScaledUnitGrounding
    {
        /// <summary>
        /// Per-unit record of every physics setting that has been changed, so the settings can be
        /// rescaled or reverted. AppliedRatio starts as NaN so the first Resize always applies,
        /// because NaN compares unequal to every ratio.
        /// </summary>
        private sealed class Rig
        {
            internal GameObject Source;
            /// <summary>
            /// The blueprint base's world Y scale, passed to ScaledGroundingRules.Ratio as the
            /// reference for the unit's live world Y scale.
            /// </summary>
            internal float AuthoredScaleY;
            /// <summary>
            /// The blueprint base's root local X scale, passed only to the StandingHeight rule.
            /// </summary>
            internal float AuthoredDivisor;
            internal bool Supported;
            internal float AppliedRatio = float.NaN;
            internal readonly List<Contact> Contacts = new List<Contact>();
            internal readonly List<Projection> Projections = new List<Projection>();
            internal readonly List<Solver> Solvers = new List<Solver>();

            /// <summary>
            /// Undoes the previous binding first: contacts are restored, and projections and
            /// solvers are resized at ratio 1, which gives solvers back their original counts. Only
            /// then are the lists cleared, so binding to a new base does not strand old
            /// adjustments.
            /// </summary>
            internal void Bind(Unit unit, GameObject source)
            {
                foreach (Contact contact in Contacts) contact.Restore();
                foreach (Projection projection in Projections) projection.Resize(1f);
                foreach (Solver solver in Solvers) solver.Resize(1f);
                Contacts.Clear();
                Projections.Clear();
                Solvers.Clear();
                Source = source;
                AuthoredScaleY = source.transform.lossyScale.y;
                AuthoredDivisor = source.transform.root.localScale.x;
                AppliedRatio = float.NaN;
                // Supported only when the base holds a StandingBodyPart or StandingHandler,
                // inactive ones included, that Owned accepts for the base transform. Units with
                // neither keep ratio 1 and get nothing collected.
                Supported = source.GetComponentsInChildren<StandingBodyPart>(true).Any(part =>
                    UnitBaseStatCatalog.Owned(source.transform, part)) ||
                    source.GetComponentsInChildren<StandingHandler>(true).Any(part =>
                    UnitBaseStatCatalog.Owned(source.transform, part));
                if (!Supported) return;
                // Only solid colliders with an attached rigidbody, both accepted by Owned for the
                // unit, are tracked. Original and Applied start equal, so the first Resize does
                // not read the collider as changed by something else.
                foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
                    if (!collider.isTrigger && collider.attachedRigidbody != null &&
                        UnitBaseStatCatalog.Owned(unit.transform, collider) &&
                        UnitBaseStatCatalog.Owned(unit.transform, collider.attachedRigidbody))
                        Contacts.Add(new Contact
                        {
                            Collider = collider,
                            Original = collider.contactOffset,
                            Applied = collider.contactOffset
                        });
                // Bodies come from the unit's rig list, or none when data or rigs are missing. The
                // set is reused below so that only joints connecting two of this unit's own bodies
                // are tracked.
                HashSet<Rigidbody> rigidbodies = new HashSet<Rigidbody>((unit.data?.allRigs?.AllRigs ?? Array.Empty<Rigidbody>())
                    .Where(body => body != null &&
                    UnitBaseStatCatalog.Owned(unit.transform, body)));
                foreach (Rigidbody body in rigidbodies)
                    if (body != null && UnitBaseStatCatalog.Owned(unit.transform, body))
                    {
                        Solvers.Add(new Solver
                        {
                            Body = body,
                            Original = body.solverIterations,
                            Applied = body.solverIterations,
                            OriginalVelocity = body.solverVelocityIterations,
                            AppliedVelocity = body.solverVelocityIterations
                        });
                        foreach (ConfigurableJoint joint in body.GetComponents<ConfigurableJoint>())
                            if (joint.projectionMode != JointProjectionMode.None &&
                                rigidbodies.Contains(joint.connectedBody))
                                Projections.Add(new Projection
                                {
                                    Joint = joint,
                                    Original = joint.projectionDistance,
                                    Applied = joint.projectionDistance
                                });
                    }
            }

            /// <summary>
            /// Computes the ratio from the live world Y scale against the authored one, or 1 when
            /// the rig is unsupported. Settings are rewritten only when the ratio differs from the
            /// last applied one, so a per-frame call costs little while the scale holds steady. The
            /// ratio is returned either way for the callers' height math.
            /// </summary>
            internal float Resize(Unit unit)
            {
                float ratio = Supported
                    ? ScaledGroundingRules.Ratio(unit.transform.lossyScale.y, AuthoredScaleY)
                    : 1f;
                if (ratio != AppliedRatio)
                {
                    foreach (Contact contact in Contacts) contact.Resize(ratio);
                    foreach (Projection projection in Projections) projection.Resize(ratio);
                    foreach (Solver solver in Solvers) solver.Resize(ratio);
                    AppliedRatio = ratio;
                }
                return ratio;
            }
        }

        /// <summary>
        /// Tracks one collider's contact offset. Released becomes true once the offset no longer
        /// equals the value last written here, meaning something else set it; from then on this
        /// entry never touches the collider again.
        /// </summary>
        private sealed class Contact
        {
            internal Collider Collider;
            internal float Original;
            internal float Applied;
            internal bool Changed;
            internal bool Released;
            /// <summary>
            /// Destroyed Unity objects compare equal to null, so they are skipped. The new offset
            /// is always derived from Original, never from the previous Applied, so repeated
            /// resizes do not compound. Changed tells Restore whether the collider currently
            /// differs from its original value.
            /// </summary>
            internal void Resize(float ratio)
            {
                if (Collider == null || Released)
                {
                    return;
                }
                if (Collider.contactOffset != Applied)
                {
                    Released = true;
                    return;
                }
                float applied = ScaledGroundingRules.ContactOffset(Original, ratio);
                if (Collider.contactOffset != applied)
                {
                    Collider.contactOffset = applied;
                }
                Applied = applied;
                Changed = applied != Original;
            }
            /// <summary>
            /// Writes Original back only while this entry still owns the value: not released,
            /// changed, and still equal to Applied. An outside edit is therefore never overwritten,
            /// and Changed is cleared in every case.
            /// </summary>
            internal void Restore()
            {
                if (!Released && Changed && Collider != null &&
                    Collider.contactOffset == Applied)
                {
                    Collider.contactOffset = Original;
                }
                Changed = false;
            }
        }

        /// <summary>
        /// Follows the same ownership rule as Contact, but for a joint's projection distance,
        /// scaled with the ContactOffset rule. It has no Restore; Bind resizes it at ratio 1
        /// instead.
        /// </summary>
        private sealed class Projection
        {
            internal ConfigurableJoint Joint;
            internal float Original;
            internal float Applied;
            internal bool Released;
            internal void Resize(float ratio)
            {
                if (Joint == null || Released)
                {
                    return;
                }
                if (Joint.projectionDistance != Applied)
                {
                    Released = true;
                    return;
                }
                float applied = ScaledGroundingRules.ContactOffset(Original, ratio);
                if (Joint.projectionDistance != applied)
                {
                    Joint.projectionDistance = applied;
                }
                Applied = applied;
            }
        }

        private sealed class Solver
        {
            internal Rigidbody Body;
            internal int Original;
            internal int Applied;
            internal int OriginalVelocity;
            internal int AppliedVelocity;
            internal bool Released;
            internal bool ReleasedVelocity;
            /// <summary>
            /// Raises solver iterations as the unit shrinks. Below ratio 0.5 it sets at least 24
            /// position and 8 velocity iterations, below 0.75 at least 12 and 4, and otherwise the
            /// originals. Math.Max never lowers a count: Original 6 at ratio 0.6 gives 12, at 0.9
            /// gives 6, and Original 30 at 0.4 stays 30. The two counts release independently, so
            /// an outside edit to one still leaves the other managed.
            /// </summary>
            internal void Resize(float ratio)
            {
                if (Body == null)
                {
                    return;
                }
                if (Body.solverIterations != Applied)
                {
                    Released = true;
                }
                if (Body.solverVelocityIterations != AppliedVelocity)
                {
                    ReleasedVelocity = true;
                }
                if (!Released)
                {
                    int applied = Math.Max(Original,
                        ratio < .5f ? 24 : ratio < .75f ? 12 : Original);
                    if (Body.solverIterations != applied)
                    {
                        Body.solverIterations = applied;
                    }
                    Applied = applied;
                }
                if (!ReleasedVelocity)
                {
                    int applied = Math.Max(OriginalVelocity,
                        ratio < .5f ? 8 : ratio < .75f ? 4 : OriginalVelocity);
                    if (Body.solverVelocityIterations != applied)
                    {
                        Body.solverVelocityIterations = applied;
                    }
                    AppliedVelocity = applied;
                }
            }
        }

        /// <summary>
        /// Entries do not keep a Unit alive; a Rig is dropped once its unit is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Unit, Rig> Rigs = new ConditionalWeakTable<Unit, Rig>();

        /// <summary>
        /// Returns a null rig and ratio 1 when the unit, its blueprint or the blueprint's UnitBase
        /// is missing, so ratio &lt; 1 also means a rig exists. A fresh Rig has a null Source and
        /// binds on first lookup, and it rebinds whenever the base changes. The rig is resized on
        /// every call.
        /// </summary>
        private static Rig Get(Unit unit, out float ratio)
        {
            ratio = 1f;
            GameObject source = unit != null && unit.unitBlueprint != null
                ? unit.unitBlueprint.UnitBase : null;
            if (source == null)
            {
                return null;
            }
            Rig rig = Rigs.GetValue(unit, _ => new Rig());
            if (rig.Source != source)
            {
                rig.Bind(unit, source);
            }
            ratio = rig.Resize(unit);
            return rig;
        }

        internal static void Spawn(Unit unit)
        {
            Get(unit, out _);
        }

        /// <summary>
        /// Receives lastPos - mainRig.position from DataHandler.BatchedUpdate, and the native code
        /// uses the returned vector. For a shrunk, gravity-driven, non-kinematic unit that is not
        /// mounted (a missing Mount counts as not mounted), the vertical part is dropped: (0.2,
        /// -0.3, 0.1) becomes (0.2, 0, 0.1). A ratio below 1 guarantees data and unit are non-null.
        /// </summary>
        internal static Vector3 IdleOffset(Vector3 offset, DataHandler data)
        {
            Get(data != null ? data.unit : null, out float ratio);
            if (ratio < 1f && data.mainRig != null && data.mainRig.useGravity &&
                !data.mainRig.isKinematic &&
                data.unit.GetComponent<Mount>()?.IsMounted != true)
            {
                offset.y = 0f;
            }
            return offset;
        }

        /// <summary>
        /// Returns the force unchanged unless state is 3, the force pushes upward, there is no move
        /// input (squared length below 0.001), no static animation is playing, muscle control is at
        /// least 0.5 and the main rig uses gravity. Otherwise a shrunk, unmounted unit gets its
        /// lift scaled by the ratio, so y 10 at ratio 0.4 becomes 4.
        /// </summary>
        internal static Vector3 TurnForce(Vector3 force, DataHandler data, int state)
        {
            if (state != 3 || force.y <= 0f || data?.input == null ||
                data.input.inputDirection.sqrMagnitude >= .001f ||
                data.playingStaticAnim || data.muscleControl < .5f ||
                data.mainRig == null || !data.mainRig.useGravity)
            {
                return force;
            }
            Get(data.unit, out float ratio);
            if (ratio < 1f && data.unit.GetComponent<Mount>()?.IsMounted != true)
            {
                force.y *= ratio;
            }
            return force;
        }
        /// <summary>
        /// Replaces the single AnimationCurve.Evaluate call in StandingBodyPart.FixedUpdate. The
        /// curve and height are that call's operands, and owner and data are pushed by the
        /// transpiler. At full size or when mounted, the curve is evaluated untouched.
        /// </summary>
        internal static float BodyHeight(AnimationCurve curve, float height,
            StandingBodyPart owner, DataHandler data)
        {
            Get(data != null ? data.unit : null, out float ratio);
            if (ratio >= 1f || data.unit.GetComponent<Mount>()?.IsMounted == true)
            {
                return curve.Evaluate(height);
            }
            height = ScaledGroundingRules.BodyHeight(height, owner.offset, ratio);
            float effective = curve.Evaluate(height);
            // The rising cap below applies only to an idle unit, using the same input, animation
            // and muscle checks as TurnForce. The curve value must also be positive and the part
            // must have entries.
            if (effective <= 0f || data.input == null ||
                data.input.inputDirection.sqrMagnitude >= .001f ||
                data.playingStaticAnim || data.muscleControl < .5f ||
                owner.parts == null || owner.parts.Length == 0)
            {
                return effective;
            }
            // The cap is used only when every entry shares one gravity-driven, non-kinematic body
            // that is moving upward. Any null entry or different body returns the plain value.
            Rigidbody body = owner.parts[0]?.rig;
            if (body == null || !body.useGravity || body.isKinematic ||
                body.velocity.y <= 0f)
            {
                return effective;
            }
            foreach (StandinBodyPartData part in owner.parts)
            {
                if (part == null || part.rig != body)
                {
                    return effective;
                }
            }
            // RisingHeight projects the height forward one physics step from the upward velocity
            // and ratio. Taking the minimum with the projection clamped at 0 means the cap can
            // only lower the value, never raise it or turn it negative.
            float projected = ScaledGroundingRules.RisingHeight(height,
                body.velocity.y, ratio, Time.fixedDeltaTime);
            return Math.Min(effective,
                Math.Max(0f, curve.Evaluate(projected)));
        }

        /// <summary>
        /// Replaces the second Evaluate call in StandingHandler.BatchedFixedUpdate. For a shrunk,
        /// unmounted unit, the height is remapped from ground distance, current root X scale and
        /// the authored divisor. The rig is non-null whenever the ratio is below 1.
        /// </summary>
        internal static float StandingHeight(AnimationCurve curve, float height,
            StandingHandler owner, DataHandler data)
        {
            Rig rig = Get(data != null ? data.unit : null, out float ratio);
            if (ratio < 1f && data.unit.GetComponent<Mount>()?.IsMounted != true)
            {
                height = ScaledGroundingRules.StandingHeight(height,
                    data.distanceToGround, owner.transform.root.localScale.x,
                    rig.AuthoredDivisor, ratio);
            }
            return curve.Evaluate(height);
        }

        /// <summary>
        /// The targeted Evaluate call already has the curve and height on the stack. Pushing this
        /// and this.data and then calling a static helper taking (curve, height, owner, data)
        /// leaves a float in the same place, so each helper needs exactly that parameter order.
        /// </summary>
        internal static IEnumerable<CodeInstruction> NormalizeHeight(
            IEnumerable<CodeInstruction> source, Type owner, string helper,
            int expectedCalls)
        {
            MethodInfo evaluate = AccessTools.Method(typeof(AnimationCurve), "Evaluate",
                new Type[] { typeof(float) });
            FieldInfo dataField = AccessTools.Field(owner, "data");
            MethodInfo replacement = AccessTools.Method(typeof(ScaledUnitGrounding), helper);
            List<CodeInstruction> result = new List<CodeInstruction>();
            int count = 0;
            foreach (CodeInstruction instruction in source)
            {
                // count rises on every Evaluate call, not just up to the target, so the final
                // check requires the method to contain exactly expectedCalls of them.
                if (instruction.Calls(evaluate) && ++count == expectedCalls)
                {
                    // Labels and exception-block markers move from the call to the first inserted
                    // load. A branch into this point then runs the inserted loads too, instead of
                    // landing on the call with arguments missing.
                    CodeInstruction ownership = new CodeInstruction(OpCodes.Ldarg_0);
                    ownership.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    ownership.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    result.Add(ownership);
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Ldfld, dataField));
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                result.Add(instruction);
            }
            // Any other shape makes the transpiler throw, so Harmony stops rather than rewriting
            // the wrong call.
            if (count != expectedCalls)
            {
                throw new InvalidOperationException("The native " + owner.Name +
                    " standing height calculation changed.");
            }
            return result;
        }

        /// <summary>
        /// Requires exactly one occurrence of this.lastPos - this.mainRig.position. It inserts this
        /// and a call to IdleOffset right after the subtraction, so the difference vector and
        /// DataHandler become IdleOffset's arguments and its result replaces the difference.
        /// </summary>
        internal static IEnumerable<CodeInstruction> NormalizeIdleOffset(
            IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> instructions = source.ToList();
            FieldInfo lastPosition = AccessTools.Field(typeof(DataHandler), "lastPos");
            FieldInfo mainRig = AccessTools.Field(typeof(DataHandler), "mainRig");
            MethodInfo position = AccessTools.PropertyGetter(typeof(Rigidbody), "position");
            MethodInfo subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction",
                new Type[] { typeof(Vector3), typeof(Vector3) });
            int count = 0;
            // Starts at 1 because the pattern begins at i - 1; i + 4 < Count keeps the last
            // checked index in range.
            for (int i = 1; i + 4 < instructions.Count; i++)
            {
                if (instructions[i - 1].opcode == OpCodes.Ldarg_0 &&
                    instructions[i].LoadsField(lastPosition) &&
                    instructions[i + 1].opcode == OpCodes.Ldarg_0 &&
                    instructions[i + 2].LoadsField(mainRig) &&
                    instructions[i + 3].Calls(position) &&
                    instructions[i + 4].Calls(subtract))
                {
                    instructions.InsertRange(i + 5, new CodeInstruction[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(ScaledUnitGrounding), nameof(IdleOffset)))
                    });
                    count++;
                    // With the loop's own increment, i lands just past the pattern and the two
                    // inserted instructions, so inserted code is never rescanned.
                    i += 6;
                }
            }
            if (count != 1)
            {
                throw new InvalidOperationException("The native idle-position spring calculation changed.");
            }
            return instructions;
        }
    }

    /// <summary>
    /// The target must contain exactly one Evaluate call, and that call becomes BodyHeight.
    /// </summary>
    [HarmonyPatch(typeof(StandingBodyPart), "FixedUpdate")]
    internal static class ScaledBodyPartGroundingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return ScaledUnitGrounding.NormalizeHeight(instructions,
                typeof(StandingBodyPart), nameof(ScaledUnitGrounding.BodyHeight), 1);
        }
    }

    /// <summary>
    /// The target must contain exactly two Evaluate calls; only the second becomes StandingHeight.
    /// </summary>
    [HarmonyPatch(typeof(StandingHandler), "BatchedFixedUpdate")]
    internal static class ScaledStandingGroundingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return ScaledUnitGrounding.NormalizeHeight(instructions,
                typeof(StandingHandler), nameof(ScaledUnitGrounding.StandingHeight), 2);
        }
    }

    [HarmonyPatch(typeof(DataHandler), "BatchedUpdate")]
    internal static class ScaledIdleGroundingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return ScaledUnitGrounding.NormalizeIdleOffset(instructions);
        }
    }

    [HarmonyPatch]
    internal static class ScaledGroundingSpawnPatch
    {
        /// <summary>
        /// Single picks the one Spawn declared on UnitBlueprint with a by-reference Unit parameter,
        /// and throws if there are none or several.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
                .Single(method => method.Name == "Spawn" &&
                    method.GetParameters().Any(parameter =>
                        parameter.ParameterType == typeof(Unit).MakeByRefType()));
        }

        /// <summary>
        /// Runs after other postfixes on the same method. Harmony fills unitToSpawn by parameter
        /// name, so the name must match the target's.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Unit unitToSpawn)
        {
            ScaledUnitGrounding.Spawn(unitToSpawn);
        }
    }
}
