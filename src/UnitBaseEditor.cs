/*
 * Lets the base editor recolor the paintable surfaces of a unit. UnitBaseColorCatalog scans an
 * asset once, caches the result per asset, and groups material slots into keyed regions that store
 * child-index paths instead of object references. UnitBaseColors sits on a preview instance: Apply
 * matches configured keys to regions, resolves each path on its own hierarchy, and swaps in tinted
 * material copies it creates. Restore, run at the start of each Apply and on destroy, puts back
 * the original materials and mesh leases and destroys the copies. A Harmony postfix re-tints after
 * TeamColor rewrites materials, and BaseColorSwatch holds one color setting for comparing and
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using HarmonyLib;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    // Canonical, material-level colors. Renderer paths are recomputed against
    // each preview instance.
    internal static class UnitBaseColorCatalog
    {
        /// <summary>
        /// The table is keyed by asset, so each asset's regions are built once and later calls
        /// return the same array.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, Regions> Cache = new ConditionalWeakTable<GameObject, Regions>();

        /// <summary>
        /// Converts linear to gamma, clamps each channel to 0..1 and packs 0xRRGGBB; gamma (1, 0.5,
        /// 0) gives 255&lt;&lt;16 | 128&lt;&lt;8 | 0 = 0xFF8000. Unpack reverses this and returns a
        /// linear color with alpha 1.
        /// </summary>
        internal static int Pack(Color color)
        {
            Color gamma = color.gamma;
            return Mathf.RoundToInt(Mathf.Clamp01(gamma.r) * 255f) << 16
                | Mathf.RoundToInt(Mathf.Clamp01(gamma.g) * 255f) << 8
                | Mathf.RoundToInt(Mathf.Clamp01(gamma.b) * 255f);
        }
        internal static Color Unpack(int color) { return new Color(
            (color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f).linear; }

        internal static Region[] For(GameObject asset)
        {
            return asset == null ? Array.Empty<Region>() :
                Cache.GetValue(asset, root => new Regions { Values = Build(root) }).Values;
        }

        private static Region[] Build(GameObject root)
        {
            List<Region> regions = new List<Region>();
            // Inactive children are included. Only MeshRenderer and SkinnedMeshRenderer pass, and
            // only those UnitBaseStatCatalog.Owned accepts for this root.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                if (!UnitBaseStatCatalog.Owned(root.transform, renderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                WeaponColorMesh.Plan plan = WeaponColorMesh.Inspect(renderer, true);
                // Without a plan, each material slot becomes one surface with no vertex color.
                WeaponColorMesh.Surface[] surfaces = plan?.Surfaces ?? Enumerable.Range(0, materials.Length)
                    .Select(index => new WeaponColorMesh.Surface { Material = index, Index = index }).ToArray();
                foreach (WeaponColorMesh.Surface surface in surfaces) {
                    if (surface.Material >= materials.Length) continue;
                    Material material = materials[surface.Material];
                    // Transparent, particle and additive materials are not paintable.
                    if (material?.shader == null || material.renderQueue >= 2500
                        || material.shader.name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0
                        || material.shader.name.IndexOf("additive", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Surfaces with the same material and the same vertex color share one region,
                    // so a material used across several renderers becomes one region with several
                    // parts.
                    Region region = regions.FirstOrDefault(candidate => candidate.Material == material
                        && candidate.Vertex.Equals(surface.Color));
                    // Sibling indices from the root down to the renderer; a renderer at root child
                    // 2, then its child 0, gives [2, 0].
                    List<int> path = new List<int>();
                    for (Transform current = renderer.transform; current != root.transform && current != null; current = current.parent)
                        path.Add(current.GetSiblingIndex());
                    path.Reverse();
                    if (region == null) {
                        // At 256 regions, new colors are dropped, but surfaces that match an
                        // existing region still add parts.
                        if (regions.Count >= 256) continue;
                        // The original color comes from the vertex color if there is one, else the
                        // material's _Color, else white.
                        Color original = surface.Color.HasValue ? surface.Color.Value
                            : material.HasProperty("_Color") ? material.color : Color.white;
                        string baseName = material.name.Replace("(Instance)", "").Replace("MAT_", "").Replace("_", " ").Trim();
                        region = new Region {
                            Key = "c:" + UnitWeaponCatalog.ComponentPath(root.transform, renderer) + "/" + surface.Index,
                            Name = baseName + (surface.Color.HasValue ? " · #" + Pack(original).ToString("X6") : ""),
                            Material = material, Vertex = surface.Color, Original = original };
                        regions.Add(region);
                    }
                    // Renderer is the index among the renderers on the same GameObject, so Find
                    // can pick the same one on another instance.
                    region.Parts.Add(new Part { Path = path.ToArray(),
                        Renderer = Array.IndexOf(renderer.GetComponents<Renderer>(), renderer),
                        Slot = surface.Index, Source = WeaponColorMesh.MeshOf(renderer), Mesh = plan });
                }
            }
            // Names that repeat get numbers, so two "Metal" regions become "Metal 1" and "Metal
            // 2".
            foreach (var duplicate in regions.GroupBy(region => region.Name).Where(group => group.Count() > 1))
            {
                int number = 0;
                foreach (Region region in duplicate) region.Name += " " + ++number;
            }
            return regions.ToArray();
        }

        // A cached catalog holds canonical material/color records, not GameObjects
        // or renderers. Recompute every path against the current preview instance.
        internal static Renderer Find(GameObject instance, Part part)
        {
            // Any index out of range returns null, so an instance whose hierarchy differs skips
            // the part instead of throwing.
            Transform current = instance.transform;
            foreach (int index in part.Path) {
                if (index < 0 || index >= current.childCount) return null;
                current = current.GetChild(index);
            }
            Renderer[] renderers = current.GetComponents<Renderer>();
            return part.Renderer >= 0 && part.Renderer < renderers.Length ? renderers[part.Renderer] : null;
        }

        internal sealed class Part { internal int[] Path; internal int Renderer, Slot; internal Mesh Source;
            internal WeaponColorMesh.Plan Mesh; }
        internal sealed class Region {
            internal string Key, Name; internal Material Material; internal Color Original;
            internal Color? Vertex;
            internal readonly List<Part> Parts = new List<Part>();
        }
        private sealed class Regions { internal Region[] Values; }
    }

    // Owns transient materials on one preview instance. Settings keep a shared
    // source material and a small cache of immutable tinted instances.
    internal sealed class UnitBaseColors : MonoBehaviour
    {
        /// <summary>
        /// This static map lets the team-color patch find the UnitBaseColors that owns a renderer.
        /// </summary>
        private static readonly ConditionalWeakTable<Renderer, Binding> Bindings = new ConditionalWeakTable<Renderer, Binding>();
        private readonly List<Binding> _bindings = new List<Binding>();
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Tints are cached by source material, then by packed color, so equal colors share one
        /// material copy.
        /// </summary>
        private readonly Dictionary<Material, Dictionary<int, Material>> _tints = new Dictionary<Material, Dictionary<int, Material>>();

        private sealed class Surface { internal int Slot; internal Material Material; internal BaseColorValue Color; }
        private sealed class Binding {
            internal UnitBaseColors Owner; internal Renderer Renderer; internal Material[] Original;
            internal WeaponColorMesh.Lease Mesh;
            internal readonly List<Surface> Surfaces = new List<Surface>();
        }

        internal void Apply(GameObject asset, UnitBaseSettings data, Team team)
        {
            // Restoring first means each Apply starts from the original materials; with no
            // configured colors, the renderers are left original.
            Restore();
            var configured = data?.colors?.ToDictionary(color => color.key, color => color);
            if (configured == null || configured.Count == 0) return;
            // The first palette material with _Color serves as the source for vertex-colored
            // regions and for slots whose material lacks _Color.
            Material template = ContentDatabase.Instance().GetUnitEditorColorPalette().Colors
                .Select(color => color.m_material).FirstOrDefault(material => material != null && material.HasProperty("_Color"));
            foreach (UnitBaseColorCatalog.Region region in UnitBaseColorCatalog.For(asset)) {
                if (!configured.TryGetValue(region.Key, out BaseColorValue value)) continue;
                foreach (UnitBaseColorCatalog.Part part in region.Parts) {
                    Renderer renderer = UnitBaseColorCatalog.Find(gameObject, part);
                    if (renderer == null) continue;
                    Binding binding = _bindings.FirstOrDefault(current => current.Renderer == renderer);
                    if (binding == null) {
                        // A renderer gets a binding only if it is owned and its mesh matches the
                        // mesh recorded for the part; otherwise the part is skipped.
                        if (!UnitBaseStatCatalog.Owned(transform, renderer)
                            || (part.Source != null && WeaponColorMesh.MeshOf(renderer) != part.Source)) continue;
                        binding = new Binding { Owner = this, Renderer = renderer, Original = renderer.sharedMaterials };
                        binding.Mesh = part.Mesh?.Bind(renderer);
                        _bindings.Add(binding);
                        // ConditionalWeakTable.Add throws on an existing key, so any earlier entry
                        // for this renderer is removed first.
                        Bindings.Remove(renderer);
                        Bindings.Add(renderer, binding);
                    }
                    Material[] materials = renderer.sharedMaterials;
                    if (part.Slot >= materials.Length) continue;
                    Material old = materials[part.Slot];
                    Material source = region.Vertex.HasValue || old == null || !old.HasProperty("_Color") ? template : old;
                    if (source == null) continue;
                    binding.Surfaces.Add(new Surface { Slot = part.Slot, Material = source, Color = value.Clone() });
                }
            }
            // Tints are applied only after every surface is collected, so each renderer's array is
            // written once per Apply.
            foreach (Binding binding in _bindings) Refresh(binding, team, FlipColors());
        }

        private static bool FlipColors()
        {
            SettingsInstance flip = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
            return flip != null && flip.currentValue == 1;
        }

        /// <summary>
        /// The copy keeps the source's alpha and is tracked in _materials, so Restore destroys it.
        /// </summary>
        private Material Tint(Material source, int packed)
        {
            if (!_tints.TryGetValue(source, out var byColor)) _tints.Add(source, byColor = new Dictionary<int, Material>());
            if (byColor.TryGetValue(packed, out Material tint)) return tint;
            tint = new Material(source) { name = source.name + " (base color)", hideFlags = HideFlags.HideAndDontSave };
            Color color = UnitBaseColorCatalog.Unpack(packed);
            color.a = source.HasProperty("_Color") ? source.color.a : 1f;
            tint.color = color;
            byColor.Add(packed, tint);
            _materials.Add(tint);
            return tint;
        }

        private void Refresh(Binding binding, Team team, bool flip)
        {
            if (binding.Renderer == null) return;
            Material[] materials = binding.Renderer.sharedMaterials;
            foreach (Surface surface in binding.Surfaces) {
                if (surface.Slot >= materials.Length) continue;
                // Blue is chosen when team is Blue XOR the flip setting; a Red team with flip on
                // uses the blue value. Colors without team use red.
                bool blue = (team == Team.Blue) != flip;
                int color = surface.Color.team && blue ? surface.Color.blue : surface.Color.red;
                materials[surface.Slot] = Tint(surface.Material, color);
            }
            // The edited array is written back as a whole so the renderer takes the new materials.
            binding.Renderer.sharedMaterials = materials;
        }

        internal static void TeamChanged(TeamColor component, Team team, int flip)
        {
            // A hit on any bound renderer refreshes all of its owner's bindings, using the
            // TeamColor's current team and the passed flip value.
            Renderer renderer = component != null ? component.GetComponent<Renderer>() : null;
            if (renderer != null && Bindings.TryGetValue(renderer, out Binding binding) && binding.Owner != null)
                foreach (Binding current in binding.Owner._bindings) binding.Owner.Refresh(current, team, flip == 1);
        }

        private void Restore()
        {
            foreach (Binding binding in _bindings) {
                if (binding.Renderer != null) Bindings.Remove(binding.Renderer);
                // The mesh lease is restored before the original materials go back, and the
                // renderer's static mapping is dropped.
                binding.Mesh?.Restore();
                if (binding.Renderer != null) binding.Renderer.sharedMaterials = binding.Original;
            }
            _bindings.Clear();
            foreach (Material material in _materials) if (material != null) Destroy(material);
            _materials.Clear();
            _tints.Clear();
        }
        private void OnDestroy() { Restore(); }
    }

    // The native editor can rewrite team-colored materials while a preview is
    // drawing. Rebind the team-aware tint after those writes.
    [HarmonyPatch(typeof(TeamColor), "UpdateTeamColors", typeof(int))]
    internal static class UnitBaseTeamColorsPatch
    {
        /// <summary>
        /// Harmony injects the private m_currentTeam field; value is passed on as the flip flag,
        /// where 1 means flipped.
        /// </summary>
        private static void Postfix(TeamColor __instance, int value, Team ___m_currentTeam)
        { UnitBaseColors.TeamChanged(__instance, ___m_currentTeam, value); }
    }

    internal sealed class BaseColorSwatch
    {
        internal int Red, Blue;
        internal bool Team;
        internal static BaseColorSwatch From(BaseColorValue value)
        { return new BaseColorSwatch { Red = value.red, Blue = value.blue, Team = value.team }; }
        internal bool Same(BaseColorSwatch other)
        { return other != null && Red == other.Red && Blue == other.Blue && Team == other.Team; }
        internal Color Display(Team team)
        { return UnitBaseColorCatalog.Unpack(Team && team == Landfall.TABS.Team.Blue ? Blue : Red); }
    }
}
