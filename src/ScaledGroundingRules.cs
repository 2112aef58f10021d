/*
 * Adjusts grounding values for units whose height scale is below their authored scale, and routes
 * gait forces in two animation components through a scaling hook. Each rule in
 * ScaledGroundingRules returns its input unchanged unless the ratio is valid and below one. A
 * transpiler rewrites each component's Animate so its two force calls pass the component's data
 * and the animation instance's ID to ScaledUnitGrounding.TurnForce before the force is applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class ScaledGroundingRules
{
    /// <summary>
    /// Rejects NaN, infinities, zero, negatives and values up to 0.000001.
    /// </summary>
    private static bool Positive(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.000001f;

    /// <summary>
    /// Signs are dropped and invalid scales give 1. The ratio is capped at 1, so only shrinking
    /// counts. Example: current 0.5 over authored 2 gives 0.25, while 3 over 2 gives 1.
    /// </summary>
    internal static float Ratio(float currentHeightScale, float authoredHeightScale)
    {
        currentHeightScale = Math.Abs(currentHeightScale);
        authoredHeightScale = Math.Abs(authoredHeightScale);
        if (!Positive(currentHeightScale) || !Positive(authoredHeightScale))
        {
            return 1f;
        }
        float ratio = currentHeightScale / authoredHeightScale;
        return Positive(ratio) ? Math.Min(1f, ratio) : 1f;
    }

    /// <summary>
    /// Scales the part above the offset back up by the ratio. Example: height 1.5, offset 0.5,
    /// ratio 0.5 gives 1.0 / 0.5 + 0.5 = 2.5.
    /// </summary>
    internal static float BodyHeight(float heightWithOffset, float offset, float ratio) =>
        ratio < 1f && Positive(ratio) ? (heightWithOffset - offset) / ratio + offset : heightWithOffset;

    /// <summary>
    /// Example: normalized 1, ground distance 0.4, both divisors 2, ratio 0.5 gives (2 + 0.4 × 1) /
    /// 2 = 1.2.
    /// </summary>
    internal static float StandingHeight(float normalizedHeight, float groundDistance,
        float runtimeDivisor, float authoredDivisor, float ratio) =>
        ratio < 1f && Positive(ratio) && Positive(runtimeDivisor) && Positive(authoredDivisor)
            ? (normalizedHeight * runtimeDivisor + groundDistance * (1f / ratio - 1f)) / authoredDivisor
            : normalizedHeight;

    /// <summary>
    /// Shrinks the offset with the ratio, never below 0.0001 nor above the authored value. Example:
    /// 0.2 at ratio 0.25 gives 0.05.
    /// </summary>
    internal static float ContactOffset(float authoredOffset, float ratio) =>
        Positive(authoredOffset) && Positive(ratio) && ratio < 1f
            ? Math.Min(authoredOffset, Math.Max(0.0001f, authoredOffset * ratio))
            : authoredOffset;

    /// <summary>
    /// Only upward speed adds height. Example: height 1, speed 2, step 0.02, ratio 0.5 gives 1 + 2
    /// × 0.02 × 2 × 0.5 / 0.5 = 1.08.
    /// </summary>
    internal static float RisingHeight(float height, float verticalSpeed, float ratio,
        float fixedDeltaTime) => ratio < 1f && Positive(ratio) && Positive(verticalSpeed) && Positive(fixedDeltaTime)
            ? height + verticalSpeed * fixedDeltaTime * 2f * (1f - ratio) / ratio
            : height;
}

internal static class ScaledTurnGrounding
{
    /// <summary>
    /// The body, force and mode already on the stack stay the first arguments, and the injected
    /// data and state follow, so the rewritten call needs no other stack changes.
    /// </summary>
    internal static void Force(Rigidbody body, Vector3 force, ForceMode mode,
        DataHandler data, int state) => body.AddForce(
            ScaledUnitGrounding.TurnForce(force, data, state), mode);

    internal static void ForceAtPosition(Rigidbody body, Vector3 force, Vector3 point,
        ForceMode mode, DataHandler data, int state) => body.AddForceAtPosition(
            ScaledUnitGrounding.TurnForce(force, data, state), point, mode);

    /// <summary>
    /// Before each AddForce or AddForceAtPosition call, pushes the component's data field and the
    /// ID field of argument 1. It then retargets the call to the matching static method above.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source,
        Type owner, Type animation)
    {
        MethodInfo linear = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForce),
            new[] { typeof(Vector3), typeof(ForceMode) });
        MethodInfo point = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
            new[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
        FieldInfo data = AccessTools.Field(owner, "data");
        FieldInfo id = AccessTools.Field(animation, "ID");
        int count = 0;
        List<CodeInstruction> result = [];
        foreach (CodeInstruction instruction in source)
        {
            bool point3 = instruction.Calls(point);
            if (point3 || instruction.Calls(linear))
            {
                // Labels and exception blocks move from the call to the first inserted load, so
                // jumps that reached the call now run the inserted loads first.
                CodeInstruction self = new(OpCodes.Ldarg_0);
                self.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                self.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                result.Add(self);
                result.Add(new CodeInstruction(OpCodes.Ldfld, data));
                result.Add(new CodeInstruction(OpCodes.Ldarg_1));
                result.Add(new CodeInstruction(OpCodes.Ldfld, id));
                // The new targets are static, so the opcode becomes Call.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ScaledTurnGrounding),
                    point3 ? nameof(ForceAtPosition) : nameof(Force));
                count++;
            }
            result.Add(instruction);
        }
        // Exactly two force calls must be found. Any other count throws, so the patch fails
        // instead of applying a partial rewrite.
        if (count != 2)
        {
            throw new InvalidOperationException("The native " + owner.Name + " linear gait force paths changed.");
        }
        return result;
    }
}

/// <summary>
/// Both Animate methods are rewritten the same way, each with its own component and instance types.
/// </summary>
[HarmonyPatch(typeof(CurveAnimation), nameof(CurveAnimation.Animate))]
internal static class ScaledCurveTurnGroundingPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        ScaledTurnGrounding.Rewrite(instructions, typeof(CurveAnimation), typeof(CurveAnimationInstance));
}

[HarmonyPatch(typeof(AnimationForce), nameof(AnimationForce.Animate))]
internal static class ScaledLinearTurnGroundingPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        ScaledTurnGrounding.Rewrite(instructions, typeof(AnimationForce), typeof(AnimationForceInstance));
}
