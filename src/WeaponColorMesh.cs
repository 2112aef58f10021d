/*
 * Splits vertex-colored submeshes into one submesh per distinct color, so each color region can
 * take its own material. Inspect checks a renderer, marks which submeshes qualify, and returns a
 * Plan cached per mesh and eligibility pattern or builds one. Bind moves a renderer onto a split
 * copy of the mesh shared by all its leases and returns a Lease. Restore puts back the original
 * mesh and materials and drops the plan's user count, and the split copy is destroyed when that
 * count returns to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponColorMesh
    {
        /// <summary>
        /// Material is the original material slot, Index is the submesh in the split mesh, and
        /// Color is the region color, left null for submeshes that were not split.
        /// </summary>
        internal sealed class Surface
        {
            internal int Material;
            internal int Index;
            internal Color? Color;
        }

        internal sealed class Plan
        {
            internal Mesh Source;
            internal Surface[] Surfaces;
            /// <summary>
            /// One triangle index array per split submesh, parallel to Surfaces.
            /// </summary>
            internal int[][] Triangles;
            internal bool[] Eligible;
            private Mesh _split;
            private int _users;

            internal Lease Bind(Renderer renderer)
            {
                // Returns null when nothing was split (same submesh count as the source) or when
                // the renderer no longer shows the source mesh.
                if (Triangles.Length == Source.subMeshCount || MeshOf(renderer) != Source) return null;
                var original = renderer.sharedMaterials;
                // Refuses renderers with too few materials to cover every surface's original slot.
                if (Surfaces.Any(surface => surface.Material >= original.Length)) return null;
                if (_split == null)
                {
                    _split = UnityEngine.Object.Instantiate(Source);
                    _split.name = Source.name + " (weapon color regions)";
                    _split.hideFlags = HideFlags.HideAndDontSave;
                    // subMeshCount is raised before the triangles are assigned; passing false
                    // skips bounds recalculation, so the bounds copied from Source are kept.
                    _split.subMeshCount = Triangles.Length;
                    for (int i = 0; i < Triangles.Length; i++)
                        _split.SetTriangles(Triangles[i], i, false);
                }
                var lease = new Lease
                {
                    Owner = this,
                    Renderer = renderer,
                    Materials = original,
                    Mesh = Source
                };
                SetMesh(renderer, _split);
                // Each split submesh starts with its source submesh's material; for example,
                // surfaces with Material 0, 1, 0 give m0, m1, m0.
                renderer.sharedMaterials = Surfaces.Select(surface => original[surface.Material]).ToArray();
                _users++;
                return lease;
            }

            internal void Release()
            {
                // Only the last release destroys the shared split mesh.
                if (--_users != 0) return;
                if (_split != null) UnityEngine.Object.Destroy(_split);
                _split = null;
            }
        }

        internal sealed class Lease
        {
            internal Plan Owner;
            internal Renderer Renderer;
            internal Material[] Materials;
            internal Mesh Mesh;

            internal void Restore()
            {
                // Clearing Owner afterwards makes a second Restore a no-op, so the user count
                // drops once per lease.
                if (Owner == null) return;
                // If the renderer has been destroyed, the lease still releases its share of the
                // split mesh.
                if (Renderer != null)
                {
                    SetMesh(Renderer, Mesh);
                    Renderer.sharedMaterials = Materials;
                }
                Owner.Release();
                Owner = null;
            }
        }

        internal static Mesh MeshOf(Renderer renderer)
        {
            // Returns null for a plain renderer without a MeshFilter.
            return renderer is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : renderer.GetComponent<MeshFilter>()?.sharedMesh;
        }

        private static void SetMesh(Renderer renderer, Mesh mesh)
        {
            // Does nothing when the renderer has neither a skinned mesh nor a MeshFilter.
            if (renderer is SkinnedMeshRenderer skinned)
                skinned.sharedMesh = mesh;
            else if (renderer.GetComponent<MeshFilter>() is MeshFilter filter)
                filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Needs a readable mesh with exactly one material per submesh. A submesh qualifies with
        /// the plain vertex-color shader, or for unit bodies the two unit variants. It must also
        /// pass CanTint or, for unit bodies, have a render queue below 2500. Returns null when
        /// nothing qualifies.
        /// </summary>
        internal static Plan Inspect(Renderer renderer, bool unitBody = false)
        {
            var mesh = MeshOf(renderer);
            if (mesh == null || !mesh.isReadable) return null;
            var materials = renderer.sharedMaterials;
            if (materials.Length != mesh.subMeshCount) return null;
            var eligible = Enumerable.Range(0, mesh.subMeshCount).Select(index =>
                index < materials.Length
                && (materials[index]?.shader?.name == "TFBG/SimpleVertexColor"
                    || (unitBody && (materials[index]?.shader?.name == "TFBG/SimpleVertexColorUnit"
                        || materials[index]?.shader?.name == "TFBG/VertexColorNormalUnit")))
                && (WeaponColorRules.CanTint(materials[index].shader.name, materials[index].renderQueue, materials[index].HasProperty("_Color")) || (unitBody && materials[index].renderQueue < 2500))
            ).ToArray();
            if (!eligible.Any(value => value)) return null;
            // The same mesh with the same eligibility pattern reuses one Plan, and so one shared
            // split mesh.
            var plans = Cache.GetValue(mesh, _ => new Plans());
            var existing = plans.Values.FirstOrDefault(plan => plan.Eligible.SequenceEqual(eligible));
            if (existing != null) return existing;
            var colors = mesh.colors;
            // Every vertex needs a color, and every submesh must be triangles, because Build reads
            // indices in threes.
            if (colors.Length != mesh.vertexCount) return null;
            for (int index = 0; index < eligible.Length; index++)
                if (mesh.GetTopology(index) != MeshTopology.Triangles) return null;
            var created = Build(colors, Enumerable.Range(0, mesh.subMeshCount)
                .Select(mesh.GetTriangles).ToArray(), eligible);
            created.Source = mesh;
            created.Eligible = eligible;
            plans.Values.Add(created);
            return created;
        }

        /// <summary>
        /// A weak table lets cached plans go once their mesh is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Mesh, Plans> Cache = new ConditionalWeakTable<Mesh, Plans>();

        private sealed class Plans
        {
            internal readonly List<Plan> Values = new List<Plan>();
        }

        internal static int Key(Color color)
        {
            // Packs 24-bit RGB and ignores alpha; (1, 0.5, 0) clamps and rounds to 255, 128, 0,
            // giving 0xFF8000 = 16744448.
            return Channel(color.r) << 16 | Channel(color.g) << 8 | Channel(color.b);
        }

        private static int Channel(float value)
        {
            return (int)(Math.Max(0f, Math.Min(1f, value)) * 255f + .5f);
        }

        private static Color ColorOf(int key)
        {
            // Inverts Key with alpha 1, so 0xFF8000 gives (1, 128/255, 0, 1).
            return new Color(((key >> 16) & 255) / 255f, ((key >> 8) & 255) / 255f, (key & 255) / 255f, 1f);
        }

        /// <summary>
        /// Starts with one untouched surface and a triangle copy per submesh, then regroups each
        /// eligible submesh's triangles by color.
        /// </summary>
        internal static Plan Build(Color[] colors, int[][] submeshes, bool[] eligible)
        {
            var surfaces = Enumerable.Range(0, submeshes.Length)
                .Select(index => new Surface { Material = index, Index = index }).ToList();
            var triangles = submeshes.Select(indices => indices.ToArray()).ToList();
            for (int index = 0; index < submeshes.Length; index++)
            {
                if (!eligible[index]) continue;
                var indices = submeshes[index];
                var groups = new Dictionary<int, List<int>>();
                // Trailing indices that do not form a full triangle are ignored.
                for (int offset = 0; offset + 2 < indices.Length; offset += 3)
                {
                    int a = Key(colors[indices[offset]]);
                    int b = Key(colors[indices[offset + 1]]);
                    int c = Key(colors[indices[offset + 2]]);
                    // A triangle takes the color shared by two or more of its vertices, otherwise
                    // the smallest key; keys 5, 9, 5 give 5, and 3, 7, 9 give 3.
                    int color = a == b || a == c ? a : b == c ? b : Math.Min(a, Math.Min(b, c));
                    if (!groups.TryGetValue(color, out var group))
                        groups.Add(color, group = new List<int>());
                    group.Add(indices[offset]);
                    group.Add(indices[offset + 1]);
                    group.Add(indices[offset + 2]);
                }
                // A submesh with no triangles or more than 16 colors is left whole, with a null
                // Color.
                if (groups.Count == 0 || groups.Count > 16) continue;
                int next = 0;
                // In ascending key order, the lowest color reuses the original submesh slot and
                // the rest are appended; for submesh 1 of 3 with keys 10 and 20, key 10 stays at
                // index 1 and key 20 goes to index 3, both with Material 1.
                foreach (var pair in groups.OrderBy(pair => pair.Key))
                {
                    int target = next++ == 0 ? index : surfaces.Count;
                    var surface = new Surface { Material = index, Index = target, Color = ColorOf(pair.Key) };
                    if (target == index)
                    {
                        surfaces[target] = surface;
                        triangles[target] = pair.Value.ToArray();
                    }
                    else
                    {
                        surfaces.Add(surface);
                        triangles.Add(pair.Value.ToArray());
                    }
                }
            }
            // The caller fills in Source and Eligible.
            return new Plan { Surfaces = surfaces.ToArray(), Triangles = triangles.ToArray() };
        }
    }
}
