/*
 * Extends a ranged weapon item's colorable material list with extra slots, one for each tintable
 * material region of the projectile model it fires, so those regions can be recolored like the
 * item's own materials. Initialize scans the projectile into slots. Rebuild then appends one
 * wrapper per slot after the item's body materials, rewrites the item's private material, default
 * and area arrays, and migrates its saved color data. Static hooks route per-slot edits: Select
 * turns a requested material into a tinted copy of the authored one, Bind maps slots onto the held
 * display's renderers, and Fired and Loaded copy active tints onto spawned or loaded projectiles.
 * Item material index body count plus k is slot k, and _tints and _slots share that order.
 * Renderers are located by child-index paths recorded from the projectile model, and parts whose
 * path doesn't resolve are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Added to a weapon item only through Initialize; it holds the slot layout and the live tints
    /// for that item.
    /// </summary>
    internal sealed class WeaponModelColors : MonoBehaviour
    {
        /// <summary>
        /// Private CharacterItem arrays that Rebuild overwrites by reflection with the extended
        /// material and default lists.
        /// </summary>
        static readonly FieldInfo Materials = AccessTools.Field(typeof(CharacterItem),
            "m_materials");

        static readonly FieldInfo Defaults = AccessTools.Field(typeof(CharacterItem),
            "m_defaultColors");

        /// <summary>
        /// Only ever cleared, and only when the item has no body materials.
        /// </summary>
        static readonly FieldInfo Indexer = AccessTools.Field(typeof(CharacterItem),
            "materialIndexer");

        /// <summary>
        /// Maps each slot wrapper created by Rebuild to its Tint, because the static Select hook
        /// only receives the wrapper; the weak table does not keep wrappers alive.
        /// </summary>
        static readonly ConditionalWeakTable<CharacterItem.RendererMaterialWrapper, Tint> Tints
            = new ConditionalWeakTable<CharacterItem.RendererMaterialWrapper, Tint>();

        /// <summary>
        /// Maps each renderer of the currently held display to the component that bound it, so
        /// TeamChanged can find the tints to reapply; Bind replaces entries and ClearHeld drops
        /// them.
        /// </summary>
        static readonly ConditionalWeakTable<Renderer, HeldBinding> Held
            = new ConditionalWeakTable<Renderer, HeldBinding>();

        /// <summary>
        /// A class holder is needed because ConditionalWeakTable values must be reference types.
        /// </summary>
        sealed class HeldBinding
        {
            internal WeaponModelColors Owner;
        }

        /// <summary>
        /// One tintable region of the projectile: an authored material, optionally narrowed to one
        /// mesh color region, plus every renderer surface that shows it.
        /// </summary>
        sealed class ModelSlot
        {
            internal Material Authored;
            /// <summary>
            /// -1 means no team-color palette; otherwise it is the index in the editor palette's
            /// TeamColors whose red material matched.
            /// </summary>
            internal int Palette = -1;
            internal bool Team;
            internal readonly List<ModelPart> Parts = new List<ModelPart>();
            /// <summary>
            /// Null when the renderer had no mesh plan, so the slot covers whole material surfaces;
            /// otherwise it is the surface color that separates regions sharing one material.
            /// </summary>
            internal Color? Region;
            /// <summary>
            /// Index of the group keyed by material, team flag and palette; slots split only by
            /// Region share it, and ExpandLegacy reads colors stored per group.
            /// </summary>
            internal int Legacy;
        }

        sealed class ModelPart
        {
            /// <summary>
            /// Child sibling indices from the model root down to the renderer, root first; empty
            /// when the renderer sits on the root itself.
            /// </summary>
            internal int[] Path;
            /// <summary>
            /// Taken from the surface's Index; without a mesh plan it equals the material index.
            /// </summary>
            internal int Material;
            /// <summary>
            /// Mesh plan shared by all parts from one renderer, or null; Bind and Fired lease a
            /// mesh from it.
            /// </summary>
            internal WeaponColorMesh.Plan Mesh;
        }

        /// <summary>
        /// Live state for one slot: the wrapper the item sees, the last material chosen for it, and
        /// an owned copy of the authored material that carries the custom color.
        /// </summary>
        sealed class Tint
        {
            internal ModelSlot Slot;
            internal CharacterItem.RendererMaterialWrapper Wrapper;
            /// <summary>
            /// Created on first need and reused for every later color; Rebuild and OnDestroy
            /// destroy it.
            /// </summary>
            internal Material Owned;
            internal Material Selected;
            /// <summary>
            /// Set on every Select call; Fired, Loaded and TeamChanged act only on customized
            /// slots.
            /// </summary>
            internal bool Customized;

            /// <summary>
            /// Returns the material the wrapper should show and stores it in Selected. The copy
            /// keeps the authored shader, textures and alpha and takes only the RGB of the
            /// requested material. For example, a requested color (1, 0, 0, 1) on an authored
            /// material with alpha 0.5 gives (1, 0, 0, 0.5).
            /// </summary>
            internal Material Select(Material material, int palette, bool team)
            {
                // WeaponColorRules.Changed compares the requested palette and team flag with the
                // slot's authored ones; when it reports no change, the requested material passes
                // through unchanged.
                Customized = WeaponColorRules.Changed(palette, team,
                    Slot.Palette, Slot.Team);
                if (!Customized || material == null
                    || !material.HasProperty("_Color"))
                    return Selected = material;
                // If the authored material has no _Color, the copy could not carry the color, so
                // the requested material is used as is.
                if (!Slot.Authored.HasProperty("_Color")) return Selected = material;

                // HideAndDontSave keeps the runtime copy out of the hierarchy and scene saving, so
                // it has to be destroyed explicitly.
                if (Owned == null)
                    Owned = new Material(Slot.Authored)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                var color = material.color;
                color.a = Slot.Authored.color.a;
                Owned.color = color;
                return Selected = Owned;
            }
        }

        /// <summary>
        /// Mesh leases taken on the held display's renderers, at most one per renderer; ClearHeld
        /// restores and empties them.
        /// </summary>
        readonly List<WeaponColorMesh.Lease> _heldMeshes
            = new List<WeaponColorMesh.Lease>();

        /// <summary>
        /// The item this component extends.
        /// </summary>
        WeaponItem _item;
        /// <summary>
        /// The model the current slots were scanned from; MatchesModel compares against it.
        /// </summary>
        GameObject _projectile;
        /// <summary>
        /// Parallel arrays: _tints[i] belongs to _slots[i] and to item material index body + i.
        /// </summary>
        ModelSlot[] _slots;
        Tint[] _tints;
        /// <summary>
        /// The display object the slot wrappers currently point at, or null.
        /// </summary>
        GameObject _held;
        /// <summary>
        /// The item's own materials, defaults and areas, captured once in Initialize before any
        /// slots are appended, so a rerun of Rebuild starts from the same body each time.
        /// </summary>
        CharacterItem.RendererMaterialWrapper[] _bodyMaterials;
        CharacterItem.RendererMaterialWrapper[] _bodyDefaults;
        float[] _bodyAreas;
        /// <summary>
        /// Team passed to SetPropData when the item has no parent Unit.
        /// </summary>
        Team _team;

        /// <summary>
        /// Attaches at most one component per item, and only to items with a RangeWeapon. A
        /// non-null projectile from WeaponProjectileColorSelection replaces ObjectToSpawn first.
        /// Without such a selection, the item qualifies only when it has ShowProjectile and no
        /// default colors of its own. A model with no tintable surfaces adds nothing.
        /// </summary>
        internal static void Initialize(WeaponItem item,
            Team team = Team.Red)
        {
            if (item == null || item.GetComponent<WeaponModelColors>() != null) return;
            var weapon = item.GetComponent<RangeWeapon>();
            if (weapon == null) return;

            var colorprojectile = WeaponProjectileColorSelection.Projectile;
            if (colorprojectile != null) weapon.ObjectToSpawn = colorprojectile;

            bool attached = item.GetComponent<ShowProjectile>() != null
                && (item.DefaultColors?.Length ?? 0) == 0;
            if (weapon.ObjectToSpawn == null || (!attached && colorprojectile == null))
                return;

            var slots = Slots(weapon.ObjectToSpawn);
            if (slots.Length == 0) return;

            var component = item.gameObject.AddComponent<WeaponModelColors>();
            component._item = item;
            component._team = team;
            // A null source array becomes empty, so the body count is zero and slots start at
            // index 0.
            component._bodyMaterials = item.SharedMaterials?.ToArray()
                ?? Array.Empty<CharacterItem.RendererMaterialWrapper>();
            component._bodyDefaults = item.DefaultColors?.Select(
                wrapper => new CharacterItem.RendererMaterialWrapper(wrapper)).ToArray()
                ?? Array.Empty<CharacterItem.RendererMaterialWrapper>();
            component._bodyAreas = item.SubmeshArea?.ToArray()
                ?? Array.Empty<float>();
            component.Rebuild(weapon.ObjectToSpawn, slots);
        }

        /// <summary>
        /// Replaces any earlier slot set with one built for model. The held display is released and
        /// old wrappers are removed from Tints before new ones are registered. The item arrays and
        /// _slots are written before PropData is expanded and applied, because that step reads
        /// them.
        /// </summary>
        void Rebuild(GameObject model, ModelSlot[] slots)
        {
            ClearHeld();
            foreach (var old in _tints ?? Array.Empty<Tint>())
            {
                Tints.Remove(old.Wrapper);
                // Each old wrapper gets OnDestroy and its owned tint material is destroyed.
                old.Wrapper.OnDestroy();
                if (old.Owned != null) Destroy(old.Owned);
            }

            _projectile = model;
            _slots = slots;
            _tints = new Tint[slots.Length];

            // Body materials keep indices 0 to body-1, and slot i lands at body + i in both
            // arrays.
            int body = _bodyMaterials.Length;
            var materials = new CharacterItem.RendererMaterialWrapper[body + slots.Length];
            var originals = new CharacterItem.RendererMaterialWrapper[body + slots.Length];
            Array.Copy(_bodyMaterials, materials, body);
            Array.Copy(_bodyDefaults, originals, body);

            for (int index = 0; index < slots.Length; index++)
            {
                int slot = body + index;
                materials[slot] = new CharacterItem.RendererMaterialWrapper
                {
                    m_material = slots[index].Authored,
                    m_paletteIndex = slots[index].Palette,
                    m_hasTeamColor = slots[index].Team,
                };
                var wrapper = materials[slot];
                // The default entry is copied before m_updated is attached below.
                originals[slot] = new CharacterItem.RendererMaterialWrapper(wrapper);
                // Captures slot, the item material index, so editor changes write the palette and
                // team flag into PropData at that index; this is skipped when the color array is
                // missing or too short.
                wrapper.m_updated = (palette, team) =>
                {
                    if (_item?.PropData?.m_colors == null
                        || slot >= _item.PropData.m_colors.Length) return;
                    _item.PropData.m_colors[slot] = palette;
                    _item.PropData.m_isTeamColor[slot] = team;
                };

                var tint = new Tint
                {
                    Slot = slots[index],
                    Wrapper = wrapper,
                    Selected = slots[index].Authored,
                };
                _tints[index] = tint;
                // Registered so the static Select hook can map this wrapper back to its tint,
                // which starts with the authored material selected.
                Tints.Add(wrapper, tint);
            }

            Materials.SetValue(_item, materials);
            Defaults.SetValue(_item, originals);
            // Each slot gets the average body area, floored at .001, or 1 when there are no body
            // areas. Body entries missing from the snapshot also take that average. For example,
            // areas [2, 4] with two slots become [2, 4, 3, 3].
            float weight = _bodyAreas.Length != 0
                ? Math.Max(.001f, _bodyAreas.Average()) : 1f;
            _item.SubmeshArea = Enumerable.Range(0, body)
                .Select(index => index < _bodyAreas.Length
                    ? _bodyAreas[index] : weight)
                .Concat(Enumerable.Repeat(weight, slots.Length)).ToArray();
            if (body == 0) Indexer?.SetValue(_item, null);

            // Works on a private copy of PropData: it expands older per-group colors to one per
            // slot, fills entries from the new defaults, then applies the data with the parent
            // unit's team or the stored fallback.
            _item.PropData = OriginalClothingColorData.PrivateCopy(
                _item.PropData);
            ExpandLegacy(_item.PropData);
            OriginalClothingColorData.Complete(_item.PropData, originals);
            _item.SetPropData(_item.PropData,
                _item.GetComponentInParent<Unit>()?.Team
                ?? _team);
        }

        /// <summary>
        /// Rescans when the weapon's ObjectToSpawn no longer matches the scanned model; a null
        /// model keeps the current slots.
        /// </summary>
        void EnsureModel(GameObject model)
        {
            if (model != null && !MatchesModel(model)) Rebuild(model, Slots(model));
        }

        /// <summary>
        /// Sets a material by item index only for slot indices. It returns false for items without
        /// the component, for body indices and for indices past the material list, and leaves them
        /// untouched.
        /// </summary>
        internal static bool IndexedColor(CharacterItem item, int index,
            Material material, int palette, bool team)
        {
            var component = item?.GetComponent<WeaponModelColors>();
            if (component == null || index < component._bodyMaterials.Length
                || index >= item.SharedMaterials.Length) return false;
            item.SharedMaterials[index].SetMaterial(material, palette, team);
            return true;
        }

        /// <summary>
        /// Shows a material on a slot without changing its Selected value. With no material passed,
        /// it falls back to the selected material, then the authored one. Indices below the body
        /// count or past the slots return false.
        /// </summary>
        internal static bool TemporaryColor(CharacterItem item, int index,
            Material material = null)
        {
            var component = item?.GetComponent<WeaponModelColors>();
            int slot = index - (component?._bodyMaterials.Length ?? 0);
            if (component == null || slot < 0 || slot >= component._tints.Length)
                return false;
            var tint = component._tints[slot];
            tint.Wrapper.SetMaterial(material ?? tint.Selected ?? tint.Slot.Authored);
            return true;
        }

        /// <summary>
        /// Uses the spawned editor prop's area array when that prop carries this component, since
        /// its array includes the slot entries.
        /// </summary>
        internal static float[] ColorAreas(CharacterItem item,
            UnitEditorManager.EquipedWrapper equipped)
            => equipped?.spawnedProp?.GetComponent<WeaponModelColors>() != null
                ? equipped.spawnedProp.SubmeshArea : item.SubmeshArea;

        /// <summary>
        /// Scans every mesh or skinned renderer under model, including inactive ones, except
        /// renderers on or below a ParticleSystem. A surface joins the legacy group with the same
        /// material, team flag and palette, and the slot with the same group and region color; each
        /// surface adds one part with its path. The result lists the first slot of each group in
        /// group order, then the rest, so slot k is group k for k below the group count. For
        /// example, found order [A-r1, A-r2, B] returns [A-r1, B, A-r2].
        /// </summary>
        static ModelSlot[] Slots(GameObject model)
        {
            var slots = new List<ModelSlot>();
            var legacy = new List<ModelSlot>();
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    || InParents<ParticleSystem>(renderer) != null) continue;
                var materials = renderer.sharedMaterials;
                var plan = WeaponColorMesh.Inspect(renderer, false);
                // Without a mesh plan, each material index becomes one surface with no region
                // color.
                var surfaces = plan?.Surfaces ?? Enumerable.Range(0, materials.Length)
                    .Select(index => new WeaponColorMesh.Surface
                    { Material = index, Index = index }).ToArray();
                foreach (var surface in surfaces)
                {
                    int index = surface.Material;
                    // Skips surfaces that point past the material list, null materials, and
                    // materials that CanTint rejects.
                    if (index >= materials.Length) continue;
                    var material = materials[index];
                    if (material == null || !WeaponColorRules.CanTint(
                        material.shader?.name, material.renderQueue,
                        material.HasProperty("_Color"))) continue;
                    int palette = -1;
                    bool team = false;
                    // A TeamColor for this material index makes the surface team-colored only when
                    // its red material is found in the editor palette's TeamColors; that index
                    // then becomes the palette.
                    var teamColor = renderer.GetComponents<TeamColor>()
                        .FirstOrDefault(item => item.materialID == index);
                    if (teamColor != null)
                    {
                        int paletteIndex = Array.FindIndex(
                            ContentDatabase.Instance().GetUnitEditorColorPalette().TeamColors,
                            item => item.m_materialRed == teamColor.redMaterial);
                        if (paletteIndex >= 0)
                        {
                            team = true;
                            palette = paletteIndex;
                        }
                    }
                    var legacySlot = legacy.FirstOrDefault(existing =>
                        existing.Authored == material && existing.Team == team
                        && existing.Palette == palette);
                    if (legacySlot == null)
                    {
                        legacySlot = new ModelSlot
                        {
                            Authored = material, Palette = palette,
                            Team = team,
                            Legacy = legacy.Count,
                        };
                        legacy.Add(legacySlot);
                    }

                    var slot = slots.FirstOrDefault(existing =>
                        existing.Legacy == legacySlot.Legacy
                        && existing.Region.Equals(surface.Color));
                    if (slot == null)
                    {
                        slot = new ModelSlot
                        {
                            Authored = material, Palette = palette,
                            Team = team, Region = surface.Color,
                            Legacy = legacySlot.Legacy,
                        };
                        slots.Add(slot);
                    }

                    // Walks up to the model root collecting sibling indices, then reverses them so
                    // Find can descend from the root.
                    var path = new List<int>();
                    for (var transform = renderer.transform; transform != model.transform;
                        transform = transform.parent) path.Add(transform.GetSiblingIndex());
                    path.Reverse();
                    slot.Parts.Add(new ModelPart
                    {
                        Path = path.ToArray(), Material = surface.Index,
                        Mesh = plan,
                    });
                }
            }
            var first = legacy.Select(old => slots.First(slot => slot.Legacy == old.Legacy)).ToArray();
            return first.Concat(slots.Where(slot => !first.Contains(slot))).ToArray();
        }

        /// <summary>
        /// Converts color data saved with one entry per legacy group into one entry per slot. It
        /// runs only when the array holds exactly body + groups entries and some group was split by
        /// region; otherwise the data is left alone. Each slot copies its group's color: with slots
        /// [A-r1, B, A-r2], colors [..., 5, 7] become [..., 5, 7, 5].
        /// </summary>
        void ExpandLegacy(PropItemData data)
        {
            int body = _bodyMaterials.Length;
            int groups = _slots.Select(slot => slot.Legacy).Distinct().Count();
            if (data?.m_colors == null || data.m_colors.Length != body + groups
                || groups == _slots.Length) return;
            var colors = data.m_colors;
            var teams = data.m_isTeamColor ?? Array.Empty<bool>();
            data.m_colors = colors.Take(body)
                .Concat(_slots.Select(slot => colors[body + slot.Legacy])).ToArray();
            // Team flags come from the old array when present; a missing flag is true only when
            // the default is team-colored and the color equals its default palette index.
            data.m_isTeamColor = Enumerable.Range(0, body)
                .Select(index => index < teams.Length ? teams[index]
                    : (_bodyDefaults[index]?.m_hasTeamColor ?? false)
                      && colors[index] == _bodyDefaults[index].m_paletteIndex)
                .Concat(_slots.Select(slot => body + slot.Legacy < teams.Length
                    ? teams[body + slot.Legacy]
                    : slot.Team && colors[body + slot.Legacy] == slot.Palette)).ToArray();
        }

        /// <summary>
        /// Returns the region color of the slot at this item index, or null for body indices,
        /// indices past the slots, items without the component, or whole-material slots.
        /// </summary>
        internal static Color? DefaultRegionColor(CharacterItem item, int index)
        {
            var component = item?.GetComponent<WeaponModelColors>();
            int slot = index - (component?._bodyMaterials.Length ?? 0);
            return component != null && slot >= 0 && slot < component._slots.Length
                ? component._slots[slot].Region : null;
        }

        /// <summary>
        /// Expands data in place when the item carries the component, then completes it from the
        /// item's defaults in either case.
        /// </summary>
        internal static void CompleteRecord(CharacterItem item,
            PropItemData data)
        {
            item?.GetComponent<WeaponModelColors>()?.ExpandLegacy(data);
            OriginalClothingColorData.Complete(data, item?.DefaultColors);
        }

        /// <summary>
        /// Follows the part's path from root; returns null when a child index no longer exists or
        /// the final object has no Renderer.
        /// </summary>
        static Renderer Find(GameObject root, ModelPart part)
        {
            var transform = root.transform;
            foreach (var index in part.Path)
            {
                if (index >= transform.childCount) return null;
                transform = transform.GetChild(index);
            }
            return transform.GetComponent<Renderer>();
        }

        /// <summary>
        /// Only wrappers registered in Tints have their material replaced; any other wrapper keeps
        /// the material it was given.
        /// </summary>
        internal static void Select(CharacterItem.RendererMaterialWrapper wrapper,
            ref Material material, int palette, bool team)
        {
            Tint target;
            if (wrapper != null && Tints.TryGetValue(wrapper, out target))
                material = target.Select(material, palette, team);
        }

        /// <summary>
        /// Applies loaded data to the item as a private copy, expanded and completed. Slots whose
        /// stored color is negative are reset to the authored material with palette -1 and no team
        /// color.
        /// </summary>
        internal static void SavedData(CharacterItem item, PropItemData data)
        {
            var component = item?.GetComponent<WeaponModelColors>();
            if (component == null) return;
            item.PropData = OriginalClothingColorData.PrivateCopy(data);
            component.ExpandLegacy(item.PropData);
            OriginalClothingColorData.Complete(item.PropData, item.DefaultColors);
            int body = component._bodyMaterials.Length;

            for (int index = 0; index < component._tints.Length; index++)
                if (item.PropData.m_colors[body + index] < 0)
                    component._tints[index].Wrapper.SetMaterial(
                        component._slots[index].Authored, -1, false);
        }

        /// <summary>
        /// Swaps the caller's data for an expanded, completed private copy; items without the
        /// component keep their data.
        /// </summary>
        internal static void PrepareSavedData(CharacterItem item,
            ref PropItemData data)
        {
            if (item?.GetComponent<WeaponModelColors>() == null) return;
            data = OriginalClothingColorData.PrivateCopy(data);
            item.GetComponent<WeaponModelColors>().ExpandLegacy(data);
            OriginalClothingColorData.Complete(data, item.DefaultColors);
        }

        /// <summary>
        /// Points the slot wrappers at renderers inside display. It first rescans if ObjectToSpawn
        /// changed, and returns early when display is already bound. Mesh leases are taken once per
        /// renderer. Then each slot's wrapper and its default entry get the same renderer list
        /// before the selected material is reapplied.
        /// </summary>
        internal static void Bind(RangeWeapon weapon, GameObject display)
        {
            var component = weapon?.GetComponent<WeaponModelColors>();
            if (component == null || display == null) return;
            component.EnsureModel(weapon.ObjectToSpawn);
            if (component._held == display) return;
            component.ClearHeld();
            component._held = display;

            foreach (var part in component._slots.SelectMany(slot => slot.Parts))
            {
                var renderer = Find(display, part);
                if (renderer == null || part.Mesh == null || component._heldMeshes.Any(
                    lease => lease.Renderer == renderer)) continue;
                var lease = part.Mesh.Bind(renderer);
                if (lease != null) component._heldMeshes.Add(lease);
            }

            for (int index = 0; index < component._slots.Length; index++)
            {
                var wrapper = component._tints[index].Wrapper;
                var authored = component._item.DefaultColors[
                    component._bodyMaterials.Length + index];
                // Both lists are cleared so renderers from an earlier display don't remain.
                wrapper.m_renderers.Clear();
                wrapper.m_materialIndices.Clear();
                authored.m_renderers.Clear();
                authored.m_materialIndices.Clear();
                foreach (var part in component._slots[index].Parts)
                {
                    var renderer = Find(display, part);
                    if (renderer == null || part.Material >= renderer.sharedMaterials.Length)
                        continue;
                    wrapper.m_renderers.Add(renderer);
                    wrapper.m_materialIndices.Add(part.Material);
                    authored.m_renderers.Add(renderer);
                    authored.m_materialIndices.Add(part.Material);
                    // Remove comes before Add, because ConditionalWeakTable.Add throws when the
                    // key already exists.
                    Held.Remove(renderer);
                    Held.Add(renderer, new HeldBinding { Owner = component });
                }
                // Reapplies the current selection, or the authored material if there is none, now
                // that the renderers are attached.
                wrapper.SetMaterial(component._tints[index].Selected
                    ?? component._slots[index].Authored);
            }
        }

        /// <summary>
        /// For a held renderer, each customized tint that uses it gets its selected material set
        /// again. The nearest WeaponProjectileColors on the renderer or its ancestors is refreshed
        /// too.
        /// </summary>
        internal static void TeamChanged(TeamColor color)
        {
            var renderer = color?.GetComponent<Renderer>();
            if (renderer == null) return;
            if (Held.TryGetValue(renderer, out var binding) && binding.Owner != null)
                foreach (var tint in binding.Owner._tints)
                    if (tint.Customized && tint.Wrapper.m_renderers.Contains(renderer))
                        tint.Wrapper.SetMaterial(tint.Selected);
            InParents<WeaponProjectileColors>(renderer)?.Refresh(renderer);
        }

        /// <summary>
        /// Checks the component's own object first, then each ancestor, and returns the nearest
        /// match or null.
        /// </summary>
        static T InParents<T>(Component component) where T : Component
        {
            for (var transform = component.transform; transform != null;
                transform = transform.parent)
            {
                var found = transform.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Any record already on the projectile is restored before the weapon checks. Only when
        /// some slot is customized is a record added, meshes bound for every part, and each
        /// customized selection applied to its parts.
        /// </summary>
        internal static void Fired(RangeWeapon weapon, GameObject projectile)
        {
            if (projectile == null) return;
            var component = weapon?.GetComponent<WeaponModelColors>();
            var record = projectile.GetComponent<WeaponProjectileColors>();
            record?.Restore();
            if (component == null) return;
            component.EnsureModel(weapon.ObjectToSpawn);
            if (!component._tints.Any(tint => tint.Customized)) return;
            var colors = record ?? projectile.AddComponent<WeaponProjectileColors>();
            foreach (var part in component._slots.SelectMany(slot => slot.Parts))
            {
                var renderer = Find(projectile, part);
                if (renderer != null && part.Mesh != null)
                    colors.BindMesh(renderer, part.Mesh);
            }
            foreach (var tint in component._tints)
            {
                if (!tint.Customized || tint.Selected == null) continue;
                foreach (var part in tint.Slot.Parts)
                {
                    var renderer = Find(projectile, part);
                    if (renderer != null) colors.Apply(renderer, part.Material,
                        tint.Selected, false);
                }
            }
        }

        /// <summary>
        /// Acts only when the weapon has exactly one slot, since each display is tinted as a whole.
        /// Displays are restored when the slot isn't customized, inactive ones are skipped, and a
        /// record already matching the selected material is left as is.
        /// </summary>
        internal static void Loaded(RangeWeapon weapon, GameObject[] displays)
        {
            var component = weapon?.GetComponent<WeaponModelColors>();
            if (component == null || displays == null
                || component._tints.Length != 1) return;
            var tint = component._tints[0];
            foreach (var display in displays)
            {
                if (display == null) continue;
                var record = display.GetComponent<WeaponProjectileColors>();
                if (!tint.Customized || tint.Selected == null)
                {
                    record?.Restore();
                    continue;
                }
                if (!display.activeInHierarchy)
                    continue;
                if (record?.MatchesTint(tint.Selected) == true)
                    continue;
                if (record == null) record = display.AddComponent<WeaponProjectileColors>();
                record.Tint(display, tint.Selected);
            }
        }

        /// <summary>
        /// Returns true for the same object, or when both models share a non-default database ID;
        /// with a default ID only reference equality counts.
        /// </summary>
        bool MatchesModel(GameObject model)
        {
            if (_projectile == model) return true;
            var id = UnitWeaponData.Id(_projectile);
            return id != default(DatabaseID) && id == UnitWeaponData.Id(model);
        }

        /// <summary>
        /// Undoes Bind: wrappers return to the authored material, Held entries for every renderer
        /// under the display are dropped, and mesh leases are restored. With no display held, it
        /// only restores and clears the leases.
        /// </summary>
        void ClearHeld()
        {
            if (_held != null)
            {
                foreach (var tint in _tints ?? Array.Empty<Tint>())
                    tint.Wrapper.SetMaterial(tint.Slot.Authored);
                foreach (var renderer in _held.GetComponentsInChildren<Renderer>(true))
                    Held.Remove(renderer);
            }
            foreach (var lease in _heldMeshes) lease.Restore();
            _heldMeshes.Clear();
            _held = null;
        }

        /// <summary>
        /// Releases the held display and destroys the owned tint copies, which belong to no scene.
        /// </summary>
        void OnDestroy()
        {
            ClearHeld();
            foreach (var tint in _tints ?? Array.Empty<Tint>())
                if (tint.Owned != null) Destroy(tint.Owned);
        }
    }
}
