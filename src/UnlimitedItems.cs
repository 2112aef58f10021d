/*
 * Removes the editor's clothing and ability limits and rewrites the counter labels. The limit
 * getters are patched to return int.MaxValue, and EquipNewProp is transpiled so its first short
 * constant 15 becomes -1. After each UpdateItemCounts, the counters are redrawn to show no limit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;

namespace Tabs.PersistentHealth.Mod;

internal static class UnlimitedItems
{
    internal const int ClothingCap = 15;
    private static readonly FieldInfo ClothingCounter = AccessTools.Field(typeof(UnitEditorUIManager),"clothingCounter");
    private static readonly FieldInfo AbilityCounter = AccessTools.Field(typeof(UnitEditorUIManager),"abilityCounter");
    /// <summary>
    /// Matches only the short-form load; its operand is boxed as a small integer type, hence the
    /// Convert call.
    /// </summary>
    internal static bool IsClothingCap(OpCode opcode,object operand) =>
        opcode == OpCodes.Ldc_I4_S && operand != null && Convert.ToInt32(operand) == ClothingCap;
    internal static IEnumerable<CodeInstruction> RemoveClothingCap(IEnumerable<CodeInstruction> code)
    {
        bool done = false;
        foreach(var instruction in code)
        {
            // Only the first match is replaced; later ones pass through unchanged.
            if(done || !IsClothingCap(instruction.opcode,instruction.operand))
                yield return instruction;
            else
            {
                done = true;
                // The labels and exception blocks are carried over so branches and try regions
                // that point at the old instruction stay valid.
                yield return new CodeInstruction(OpCodes.Ldc_I4_M1){labels = instruction.labels,
                    blocks = instruction.blocks};
            }
        }
    }
    internal static void ShowNoLimit(UnitEditorUIManager manager)
    {
        Show(ClothingCounter?.GetValue(manager),true);
        Show(AbilityCounter?.GetValue(manager));
    }
    /// <summary>
    /// For the clothing pager, every text except the page number is hidden. Otherwise the counter's
    /// Count label shows ∞ when its font has that glyph, or "Any" when it does not, with wrapping
    /// off so the text is not cut.
    /// </summary>
    private static void Show(object counter,bool countOnly = false)
    {
        if(counter == null)return;
        if(countOnly && counter is PageCounter pages)
        {
            foreach(var text in pages.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if(text != pages.PageNumber)text.enabled = false;
            return;
        }
        if(AccessTools.Field(counter.GetType(),"Count")?.GetValue(counter) is TMP_Text label)
        {
            bool infinity = label.font != null && label.font.HasCharacter('∞',false,false);
            label.enableWordWrapping = false;label.overflowMode = TextOverflowModes.Overflow;
            label.text = infinity ? "∞" : "Any";
        }
    }
}
[HarmonyPatch(typeof(UnitEditorManager),"GetMaxAbilityCount")] internal static class UnlimitedAbilitiesPatch
{
    /// <summary>
    /// int.MaxValue lifts the ability limit, as far as callers compare against this value.
    /// </summary>
    private static void Postfix(ref int __result) => __result = int.MaxValue;
}
[HarmonyPatch(typeof(UnitEditorManager),"GetMaxClothingCount")]
internal static class UnlimitedClothingCountPatch
{
    private static void Postfix(ref int __result) => __result = int.MaxValue;
}
[HarmonyPatch(typeof(UnitEditorManager),"EquipNewProp",typeof(CharacterItem))] internal static class UnlimitedClothingEquipPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) =>
        UnlimitedItems.RemoveClothingCap(code);
}
[HarmonyPatch(typeof(UnitEditorUIManager),"UpdateItemCounts")] internal static class UnlimitedCounterTextPatch
{
    private static void Postfix(UnitEditorUIManager __instance) =>
        UnlimitedItems.ShowNoLimit(__instance);
}
