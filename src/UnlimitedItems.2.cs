/*
 * Lifts the unit editor's limits on abilities and clothing. Harmony postfixes force both max-count
 * getters to return int.MaxValue. A transpiler on EquipNewProp swaps its first short-form constant
 * 15 for -1. A postfix on UpdateItemCounts rewrites both counter labels to an infinity glyph or
 * "Any". The counter fields are looked up by reflection once, when the type initializes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnlimitedItems
    {
        /// <summary>
        /// Only an ldc.i4.s loading exactly this value is matched, so a 15 loaded any other way is
        /// left alone.
        /// </summary>
        internal const int ClothingCap = 15;
        private static readonly FieldInfo ClothingCounter = AccessTools.Field(typeof(UnitEditorUIManager), "clothingCounter");
        private static readonly FieldInfo AbilityCounter = AccessTools.Field(typeof(UnitEditorUIManager), "abilityCounter");

        internal static bool IsClothingCap(OpCode opcode, object operand)
        {
            // Convert.ToInt32 is used because the operand of ldc.i4.s is boxed as an sbyte rather
            // than an int.
            return opcode == OpCodes.Ldc_I4_S && operand != null && Convert.ToInt32(operand) == ClothingCap;
        }

        /// <summary>
        /// Lazily passes the IL through and replaces only the first match with ldc.i4.m1; later 15s
        /// and all other instructions are yielded unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RemoveClothingCap(IEnumerable<CodeInstruction> code)
        {
            bool done = false;
            foreach (CodeInstruction instruction in code)
            {
                if (!done && IsClothingCap(instruction.opcode, instruction.operand))
                {
                    done = true;
                    // Labels and exception blocks move to the new instruction so branches and try
                    // regions that pointed at the old constant still land on it.
                    yield return new CodeInstruction(OpCodes.Ldc_I4_M1) { labels = instruction.labels, blocks = instruction.blocks };
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// If either field lookup failed, the null-conditional yields null and Show skips that
        /// counter.
        /// </summary>
        internal static void ShowNoLimit(UnitEditorUIManager manager)
        {
            Show(ClothingCounter?.GetValue(manager));
            Show(AbilityCounter?.GetValue(manager));
        }

        private static void Show(object counter)
        {
            if (counter == null)
                return;
            // Looks up a field named "Count" on the counter's runtime type and needs it to hold a
            // TMP_Text; anything else leaves the label untouched.
            var text = AccessTools.Field(counter.GetType(), "Count")?.GetValue(counter) as TMP_Text;
            if (text == null)
                return;
            // Falls back to "Any" when the font is missing or has no infinity character.
            bool glyph = text.font != null && text.font.HasCharacter('∞');
            // Turns off wrapping and lets the text overflow its box, so the replacement is drawn
            // whole instead of being wrapped or cut.
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.text = glyph ? '∞'.ToString() : "Any";
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxAbilityCount")]
    internal static class UnlimitedAbilitiesPatch
    {
        /// <summary>
        /// Overrides the game's return value whatever it computed.
        /// </summary>
        private static void Postfix(ref int __result) => __result = int.MaxValue;
    }

    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxClothingCount")]
    internal static class UnlimitedClothingCountPatch
    {
        private static void Postfix(ref int __result) => __result = int.MaxValue;
    }

    /// <summary>
    /// Targets only the EquipNewProp overload that takes a single CharacterItem.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "EquipNewProp", new Type[] { typeof(CharacterItem) })]
    internal static class UnlimitedClothingEquipPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => UnlimitedItems.RemoveClothingCap(code);
    }

    [HarmonyPatch(typeof(UnitEditorUIManager), "UpdateItemCounts")]
    internal static class UnlimitedCounterTextPatch
    {
        /// <summary>
        /// Runs after the game's own count update, so its text replaces the numbers the game just
        /// wrote.
        /// </summary>
        private static void Postfix(UnitEditorUIManager __instance) => UnlimitedItems.ShowNoLimit(__instance);
    }
}
