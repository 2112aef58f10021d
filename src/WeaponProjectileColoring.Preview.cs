/*
 * Recolors weapon and projectile display models by swapping renderer material slots for owned
 * copies, and uses Harmony patches to route the game's color, highlight, saved-prop,
 * projectile-spawn and team-color calls to WeaponModelColors. WeaponProjectileColors sits on a
 * display object and records each slot it replaces. Restore uses that record to put the original
 * back and destroy the copy, and it also runs when the component is disabled or destroyed.
 * WeaponProjectileColorSelection keeps per-thread stacks of scopes: the SetWeapon and LoadUnit
 * prefixes open them, and their postfixes and finalizers close them. Code running inside those
 * calls can read which projectile model is being set. The color wheel transpiler and swatch
 * postfix let the editor's region list and swatch colors come from WeaponModelColors.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class WeaponProjectileColors : MonoBehaviour
{
    /// <summary>
    /// Every slot swapped by Apply, in the order swapped; Restore walks it to put originals back
    /// and destroy the copies, then clears it.
    /// </summary>
    private readonly List<Surface> _surfaces = new List<Surface>();
    /// <summary>
    /// Mesh leases from BindMesh, at most one per renderer; Restore restores each and empties the
    /// list.
    /// </summary>
    private readonly List<WeaponColorMesh.Lease> _meshes = new List<WeaponColorMesh.Lease>();
    /// <summary>
    /// The material and its color at the last Tint call. MatchesTint compares both, so a changed
    /// color on the same material counts as a new tint. Restore clears the source.
    /// </summary>
    private Material _tintSource;
    private Color _tintColor;

    /// <summary>
    /// One swapped slot: the renderer, the index into its sharedMaterials, the material that was
    /// there, and the copy this component created and must destroy.
    /// </summary>
    private sealed class Surface
    {
        internal Renderer Renderer;
        internal int Index;
        internal Material Original;
        internal Material Owned;
    }

    /// <summary>
    /// A renderer that already has a lease is skipped, so repeated binds do not stack; a null lease
    /// from the plan is dropped.
    /// </summary>
    internal void BindMesh(Renderer renderer, WeaponColorMesh.Plan plan)
    {
        if (_meshes.Any(lease => lease.Renderer == renderer)) return;
        var lease = plan.Bind(renderer);
        if (lease != null) _meshes.Add(lease);
    }

    /// <summary>
    /// True only while some slots are tinted and the last tint came from the same material with the
    /// same color, so a caller can skip a redundant Tint; it is false after Restore, which empties
    /// the list.
    /// </summary>
    internal bool MatchesTint(Material selected)
    {
        return _surfaces.Count > 0 && _tintSource == selected && _tintColor.Equals(selected.color);
    }

    /// <summary>
    /// Undoes every previous swap and lease first, so tints never layer. It then tints each slot
    /// that WeaponColorRules accepts on mesh and skinned mesh renderers, inactive children
    /// included.
    /// </summary>
    internal void Tint(GameObject display, Material selected)
    {
        Restore();
        _tintSource = selected;
        _tintColor = selected.color;
        foreach (var renderer in display.GetComponentsInChildren<Renderer>(true))
        {
            // Other renderer kinds, such as particle renderers, are left untouched.
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            var materials = renderer.sharedMaterials;
            for (var index = 0; index < materials.Length; index++)
            {
                if (materials[index] == null) continue;
                if (!WeaponColorRules.CanTint(materials[index].shader?.name, materials[index].renderQueue, materials[index].HasProperty("_Color"))) continue;
                // preserveSurface keeps the slot's own shader and settings and only brings in the
                // selected color.
                Apply(renderer, index, selected, true);
            }
        }
    }

    /// <summary>
    /// Replaces one slot with a hidden, unsaved material copy and records it for Restore; an
    /// out-of-range index or a null selection does nothing. With preserveSurface on a slot that has
    /// _Color, the copy is made from the original material. Otherwise it is a plain copy of the
    /// selected material.
    /// </summary>
    internal void Apply(Renderer renderer, int index, Material selected, bool preserveSurface = false)
    {
        var materials = renderer.sharedMaterials;
        if (index < 0 || index >= materials.Length || selected == null) return;
        var original = materials[index];
        // HideAndDontSave keeps the copy out of the hierarchy and out of saved scenes, so only the
        // Destroy in Restore releases it.
        var owned = new Material(preserveSurface && original.HasProperty("_Color") ? original : selected) { hideFlags = HideFlags.HideAndDontSave };
        if (preserveSurface && original.HasProperty("_Color"))
        {
            // Example: selected red (1,0,0,1) over an original with alpha 0.4 gives (1,0,0,0.4),
            // so translucent parts stay translucent.
            var color = selected.color;
            color.a = original.color.a;
            owned.color = color;
        }
        _surfaces.Add(new Surface
        {
            Renderer = renderer,
            Index = index,
            Original = materials[index],
            Owned = owned,
        });
        // sharedMaterials hands back a copy of the array, so the swap only takes effect once the
        // array is assigned back.
        materials[index] = owned;
        renderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Puts this component's copies back onto a renderer whose slots were overwritten elsewhere;
    /// slots past the renderer's current material count are skipped and nothing new is recorded.
    /// </summary>
    internal void Refresh(Renderer renderer)
    {
        foreach (var surface in _surfaces)
        {
            if (surface.Renderer != renderer || surface.Owned == null) continue;
            var materials = renderer.sharedMaterials;
            if (surface.Index >= materials.Length) continue;
            materials[surface.Index] = surface.Owned;
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Each original goes back only if its renderer still exists and the slot is still in range,
    /// but every owned copy is destroyed either way. Mesh leases are released afterwards. Calling
    /// it with nothing recorded is harmless.
    /// </summary>
    internal void Restore()
    {
        _tintSource = null;
        foreach (var surface in _surfaces)
        {
            if (surface.Renderer != null)
            {
                var materials = surface.Renderer.sharedMaterials;
                if (surface.Index < materials.Length)
                {
                    materials[surface.Index] = surface.Original;
                    surface.Renderer.sharedMaterials = materials;
                }
            }
            if (surface.Owned != null) Destroy(surface.Owned);
        }
        _surfaces.Clear();
        foreach (var lease in _meshes) lease.Restore();
        _meshes.Clear();
    }
    /// <summary>
    /// Disabling or destroying the component reverts the model, so the display does not keep tinted
    /// copies after it stops.
    /// </summary>
    private void OnDisable() { Restore(); }
    private void OnDestroy() { Restore(); }
}

/// <summary>
/// After a weapon item initializes for a team, WeaponModelColors sets up its model colors.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(WeaponItem), "Initialize")]
internal static class WeaponModelInitializePatch
{
    private static void Postfix(WeaponItem __instance, Team team)
    { WeaponModelColors.Initialize(__instance, team); }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterItem), "SetMaterialViaIndexer")]
internal static class WeaponProjectileIndexedColorPatch
{
    /// <summary>
    /// A Harmony prefix returning false skips the original method, so the native indexed color is
    /// applied only when IndexedColor reports it did not handle the call.
    /// </summary>
    private static bool Prefix(CharacterItem __instance, int submeshIndex, Material materialToSet, int colorIndex, bool hasTeamColor)
    { return !WeaponModelColors.IndexedColor(__instance, submeshIndex, materialToSet, colorIndex, hasTeamColor); }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterItem), "SetTemporaryMaterial")]
internal static class WeaponRegionHighlightPatch
{
    /// <summary>
    /// Same skip rule for temporary highlight materials; the reset patch below passes null as the
    /// material.
    /// </summary>
    private static bool Prefix(CharacterItem __instance, Material mat, int index)
    { return !WeaponModelColors.TemporaryColor(__instance, index, mat); }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterItem), "ResetTemporaryMaterial")]
internal static class WeaponRegionHighlightResetPatch
{
    private static bool Prefix(CharacterItem __instance, int index)
    { return !WeaponModelColors.TemporaryColor(__instance, index, null); }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterItem.RendererMaterialWrapper), "SetMaterial", typeof(Material), typeof(int), typeof(bool))]
internal static class WeaponModelTintPatch
{
    /// <summary>
    /// mat is passed by ref so Select can replace the material the native SetMaterial then applies.
    /// </summary>
    private static void Prefix(CharacterItem.RendererMaterialWrapper __instance, ref Material mat, int paletteIndex, bool teamColor)
    { WeaponModelColors.Select(__instance, ref mat, paletteIndex, teamColor); }
}

[HarmonyLib.HarmonyPatch(typeof(CharacterItem), "SetPropData")]
internal static class WeaponModelSavedColorsPatch
{
    /// <summary>
    /// The prefix may rewrite the prop data before the native method reads it; the postfix sees the
    /// data after it was applied.
    /// </summary>
    private static void Prefix(CharacterItem __instance, ref PropItemData propData)
    { WeaponModelColors.PrepareSavedData(__instance, ref propData); }
    private static void Postfix(CharacterItem __instance, PropItemData propData)
    { WeaponModelColors.SavedData(__instance, propData); }
}

[HarmonyLib.HarmonyPatch(typeof(ShowProjectile), "Start")]
internal static class WeaponModelHeldColorsPatch
{
    private static void Postfix(RangeWeapon ___spawner, GameObject ___spawned)
    { WeaponModelColors.Bind(___spawner, ___spawned); }
    /// <summary>
    /// Harmony runs a finalizer whether or not Start throws, so the spawned projectile is still
    /// bound on failure, and on a normal run Bind is called from both methods.
    /// </summary>
    private static void Finalizer(RangeWeapon ___spawner, GameObject ___spawned)
    {
        WeaponModelColors.Bind(___spawner, ___spawned);
    }
}

[HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
internal static class WeaponModelFiredColorsPatch
{
    /// <summary>
    /// Last priority runs this postfix after other patches' postfixes on SetProjectileStats have
    /// touched the spawned object.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(RangeWeapon __instance, GameObject spawnedObject)
    { WeaponModelColors.Fired(__instance, spawnedObject); }
}

[HarmonyLib.HarmonyPatch(typeof(TeamColor), "UpdateTeamColors", typeof(int))]
internal static class WeaponModelTeamColorsPatch
{
    private static void Postfix(TeamColor __instance)
    { WeaponModelColors.TeamChanged(__instance); }
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorColorWheel), "Setup")]
internal static class WeaponModelColorWheelPatch
{
    /// <summary>
    /// Replaces each read of CharacterItem.SubmeshArea with a call to WeaponModelColors.ColorAreas.
    /// The item reference the field load would have popped stays on the stack as the first
    /// argument, and Setup's first parameter is loaded as the second.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var reads = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld
                && instruction.operand is System.Reflection.FieldInfo field
                && field.DeclaringType == typeof(CharacterItem)
                && field.Name == "SubmeshArea")
            {
                reads++;
                // Copying the instruction keeps its labels and exception blocks, so branches that
                // targeted the field read land on the new load.
                yield return new HarmonyLib.CodeInstruction(instruction)
                {
                    opcode = System.Reflection.Emit.OpCodes.Ldarg_1,
                    operand = null,
                };
                yield return new HarmonyLib.CodeInstruction(
                    System.Reflection.Emit.OpCodes.Call,
                    HarmonyLib.AccessTools.Method(typeof(WeaponModelColors), "ColorAreas"));
                continue;
            }
            yield return instruction;
        }
        // With no read found the patch throws, so the wheel is never left silently unpatched.
        if (reads == 0) throw new System.MissingFieldException("Native color wheel no longer reads CharacterItem.SubmeshArea.");
    }
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedColorCell), "Setup", typeof(CharacterItem.RendererMaterialWrapper), typeof(int), typeof(UnitEditorManager.EquipedWrapper), typeof(UnitEditorColorWheel))]
internal static class WeaponRegionSwatchPatch
{
    /// <summary>
    /// Swatches get the weapon's default region color when one exists; gamma turns the linear color
    /// into the UI's color space.
    /// </summary>
    private static void Postfix(int index, UnitEditorManager.EquipedWrapper clothingWrapper, UnityEngine.UI.Image ___m_Image)
    {
        var color = WeaponModelColors.DefaultRegionColor(clothingWrapper?.spawnedProp, index);
        if (color.HasValue && ___m_Image != null) ___m_Image.color = color.Value.gamma;
    }
}

/// <summary>
/// Per-thread stacks, linked through Previous, of the projectile model being set and of the
/// blueprint being loaded into the editor.
/// </summary>
internal static class WeaponProjectileColorSelection
{
    internal sealed class Scope { internal Scope Previous; internal GameObject Model; }
    internal sealed class LoadScope { internal LoadScope Previous; internal UnitEditorManager Manager; internal UnitBlueprint Blueprint; }
    /// <summary>
    /// ThreadStatic gives each thread its own stack head, so nested calls on one thread get the
    /// outer scope back when the inner one ends.
    /// </summary>
    [System.ThreadStatic] private static Scope _current;
    [System.ThreadStatic] private static LoadScope _loading;
    private static readonly System.Reflection.FieldInfo RightProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileMainHand");
    private static readonly System.Reflection.FieldInfo LeftProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileOffhand");

    internal static GameObject Projectile => _current?.Model;

    /// <summary>
    /// In the editor during a LoadUnit for the same manager, the projectile comes from the
    /// blueprint being loaded. In the editor otherwise, it comes from the manager's
    /// projectileMainHand or projectileOffhand field, and outside the editor from the blueprint
    /// itself. Only RightHand reads the right projectile. Any null link gives a null model, but the
    /// scope is pushed anyway so End stays paired.
    /// </summary>
    internal static Scope Begin(UnitBlueprint blueprint, HoldingHandler.HandType hand, bool editor)
    {
        var right = hand == HoldingHandler.HandType.RightHand;
        var manager = editor ? Object.FindObjectOfType<UnitEditorManager>() : null;
        var model = manager != null && _loading?.Manager == manager
            ? (right ? _loading.Blueprint?.rightProjectile : _loading.Blueprint?.leftProjectile)?.gameObject
            : manager != null
                ? ((right ? RightProjectile : LeftProjectile)?.GetValue(manager) as ProjectileEntity)?.gameObject
                : (right ? blueprint?.rightProjectile : blueprint?.leftProjectile)?.gameObject;
        var scope = new Scope { Previous = _current, Model = model };
        _current = scope;
        return scope;
    }

    internal static void End(Scope scope)
    {
        // Pops only when the scope is the current head, so a stale End leaves the stack alone and
        // a second End on the same scope does nothing.
        if (scope != null && _current == scope) _current = scope.Previous;
    }

    internal static LoadScope BeginLoad(UnitEditorManager manager, UnitBlueprint blueprint)
    {
        var scope = new LoadScope { Previous = _loading, Manager = manager, Blueprint = blueprint };
        _loading = scope;
        return scope;
    }

    internal static void EndLoad(LoadScope scope)
    {
        if (scope != null && _loading == scope) _loading = scope.Previous;
    }
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", typeof(UnitBlueprint))]
internal static class WeaponProjectileColorLoadPatch
{
    /// <summary>
    /// The scope holds the blueprint being loaded; the postfix and the finalizer both close it, and
    /// the head check in EndLoad makes the second close do nothing.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] private static void Prefix(UnitEditorManager __instance, UnitBlueprint blueprint, out WeaponProjectileColorSelection.LoadScope __state)
    { __state = WeaponProjectileColorSelection.BeginLoad(__instance, blueprint); }
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] private static void Postfix(WeaponProjectileColorSelection.LoadScope __state)
    { WeaponProjectileColorSelection.EndLoad(__state); }
    private static void Finalizer(WeaponProjectileColorSelection.LoadScope __state)
    { WeaponProjectileColorSelection.EndLoad(__state); }
}

[HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "SetWeapon")]
internal static class WeaponProjectileColorSelectionPatch
{
    /// <summary>
    /// First priority opens the scope before other prefixes and Last closes it after other
    /// postfixes, so patches on SetWeapon see the selected projectile.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(UnitBlueprint __instance, HoldingHandler.HandType handType, bool isUnitEditor, out WeaponProjectileColorSelection.Scope __state)
    { __state = WeaponProjectileColorSelection.Begin(__instance, handType, isUnitEditor); }
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(WeaponProjectileColorSelection.Scope __state) { WeaponProjectileColorSelection.End(__state); }
    private static void Finalizer(WeaponProjectileColorSelection.Scope __state)
    { WeaponProjectileColorSelection.End(__state); }
}

[HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedClothing), "Setup")]
internal static class WeaponProjectileColorWrapperPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(ref UnitEditorManager.EquipedWrapper equiped)
    {
        if (!(equiped is UnitEditorManager.EquipedWeaponWrapper projectile)) return;
        var editor = Object.FindObjectOfType<UnitEditorManager>();
        var weapon = editor?.GetEquipedWeapon(projectile.isRightHanded);
        if (weapon != null && weapon.prop == projectile.prop) equiped = weapon;
    }
}
