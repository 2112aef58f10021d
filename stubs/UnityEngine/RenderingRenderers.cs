// Stand-in for the engine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer)
// and UnityEngine.Rendering's settings, written from the mod's calls; not the engine's code. Renderers keep their
// materials and shape data; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        // The materials this renderer copied for itself through material/materials (a copy of the renderer owns none).
        [NonSerialized]
        private Material[] m_Instances = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>A copy of the material array; assigning copies the given array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] next = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                next[0] = value;
                m_Materials = next;
            }
        }

        /// <summary>The first material, copied for this renderer on first use (as materials).</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                return materials[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>The materials, each replaced by this renderer's own copy on first use.</summary>
        public Material[] materials
        {
            get
            {
                Material[] next = (Material[])m_Materials.Clone();
                bool changed = false;
                for (int i = 0; i < next.Length; i++)
                {
                    if (next[i] == null || Array.IndexOf(m_Instances, next[i]) >= 0) continue;
                    Material copy = new Material(next[i]) { name = next[i].name + " (Instance)" };
                    next[i] = copy;
                    Material[] owned = new Material[m_Instances.Length + 1];
                    Array.Copy(m_Instances, owned, m_Instances.Length);
                    owned[m_Instances.Length] = copy;
                    m_Instances = owned;
                    changed = true;
                }
                if (changed) m_Materials = next;
                return (Material[])next.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>World-space box around what this renderer shows.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                return Bounds.Transformed(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = new Transform[0];
        private Bounds? m_LocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        /// <summary>Box in the root bone's space; the mesh's bounds unless set.</summary>
        public Bounds localBounds
        {
            get => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => m_LocalBounds = value;
        }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null && m_LocalBounds == null) return base.bounds;
                Transform space = rootBone != null ? rootBone : transform;
                return Bounds.Transformed(localBounds, space.localToWorldMatrix);
            }
        }

        /// <summary>Copies the mesh as it stands into the given mesh (bind pose: nothing is skinned).</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.CopyFrom(sharedMesh);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);

        /// <summary>Number of points; growing adds points at the origin.</summary>
        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                Vector3[] next = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, next, Math.Min(next.Length, m_Positions.Length));
                m_Positions = next;
            }
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPosition(int index, Vector3 position)
        {
            Vector3[] next = (Vector3[])m_Positions.Clone();
            next[index] = position;
            m_Positions = next;
        }

        /// <summary>Copies the points into the array; returns how many were copied.</summary>
        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, count);
            return count;
        }

        /// <summary>Sets the first points from the array (up to positionCount).</summary>
        public void SetPositions(Vector3[] positions)
        {
            Vector3[] next = (Vector3[])m_Positions.Clone();
            Array.Copy(positions, next, Math.Min(positions.Length, next.Length));
            m_Positions = next;
        }

        public override Bounds bounds => PointBounds(m_Positions, useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix, transform.position);

        internal static Bounds PointBounds(Vector3[] points, Matrix4x4 toWorld, Vector3 fallback)
        {
            if (points.Length == 0) return new Bounds(fallback, Vector3.zero);
            Bounds result = new Bounds(toWorld.MultiplyPoint3x4(points[0]), Vector3.zero);
            for (int i = 1; i < points.Length; i++) result.Encapsulate(toWorld.MultiplyPoint3x4(points[i]));
            return result;
        }
    }

    /// <summary>A trail keeps the world points laid down so far; nothing adds them over time here.</summary>
    public class TrailRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }

        public int positionCount => m_Positions.Length;

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPosition(int index, Vector3 position)
        {
            Vector3[] next = (Vector3[])m_Positions.Clone();
            next[index] = position;
            m_Positions = next;
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, count);
            return count;
        }

        /// <summary>Replaces the trail's points with the array.</summary>
        public void SetPositions(Vector3[] positions)
        {
            m_Positions = positions != null ? (Vector3[])positions.Clone() : new Vector3[0];
        }

        public void AddPosition(Vector3 position)
        {
            Vector3[] next = new Vector3[m_Positions.Length + 1];
            Array.Copy(m_Positions, next, m_Positions.Length);
            next[m_Positions.Length] = position;
            m_Positions = next;
        }

        public void Clear() => m_Positions = new Vector3[0];

        public override Bounds bounds => LineRenderer.PointBounds(m_Positions, Matrix4x4.identity, transform.position);
    }
}
