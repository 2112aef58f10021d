// Stand-in for the engine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer)
// and the UnityEngine.Rendering namespace, written from the mod's calls; not the engine's code. Renderers keep their
// materials and shape data; nothing is drawn.
using System;

namespace UnityEngine.Rendering
{
    // The mod imports this namespace without naming a type from it; a namespace exists only through its types.
    public static class RenderingNamespace { }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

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
        private Bounds? m_LocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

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
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;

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

        public int positionCount => m_Positions.Length;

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

        public override Bounds bounds => LineRenderer.PointBounds(m_Positions, Matrix4x4.identity, transform.position);
    }
}
