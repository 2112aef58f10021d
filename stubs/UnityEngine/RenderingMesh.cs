// Stand-in for the engine's Mesh and MeshFilter (UnityEngine), written from the mod's calls; not the engine's code.
// A mesh keeps its vertex data and submesh index lists; arrays go in and out as copies, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Triangles exists here; Unity's MeshTopology also has Quads, Lines, LineStrip and
    /// Points.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0
    }

    public sealed class Mesh : Object
    {
        // Every change assigns new arrays, so a field-by-field copy of a mesh never shares edits.
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private int[][] m_Indices = { new int[0] };
        private MeshTopology[] m_Topology = { MeshTopology.Triangles };
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable { get; } = true;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set => m_Vertices = Copy(value);
        }

        public Vector2[] uv
        {
            get => Copy(m_UV);
            set => m_UV = Copy(value);
        }

        public Color[] colors
        {
            get => Copy(m_Colors);
            set => m_Colors = Copy(value);
        }

        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = m_Colors[i];
                return result;
            }
            set
            {
                Color[] result = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < result.Length; i++) result[i] = value[i];
                m_Colors = result;
            }
        }

        /// <summary>All triangle submeshes' indices in order; assigning makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int i = 0; i < m_Indices.Length; i++)
                    if (m_Topology[i] == MeshTopology.Triangles) all.AddRange(m_Indices[i]);
                return all.ToArray();
            }
            set
            {
                m_Indices = new[] { Copy(value) };
                m_Topology = new[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_Indices.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                int[][] indices = new int[value][];
                MeshTopology[] topology = new MeshTopology[value];
                for (int i = 0; i < value; i++)
                {
                    indices[i] = i < m_Indices.Length ? m_Indices[i] : new int[0];
                    topology[i] = i < m_Topology.Length ? m_Topology[i] : MeshTopology.Triangles;
                }
                m_Indices = indices;
                m_Topology = topology;
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubmesh(submesh);
            return m_Topology[submesh] == MeshTopology.Triangles ? Copy(m_Indices[submesh]) : new int[0];
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubmesh(submesh);
            return m_Topology[submesh];
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        /// <summary>
        /// No index is checked against vertexCount here; Unity rejects indices that point past the
        /// mesh's vertices and reports an error instead of storing them.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            CheckSubmesh(submesh);
            int[] copy = new int[indices.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = indices[i] + baseVertex;
            int[][] next = (int[][])m_Indices.Clone();
            next[submesh] = copy;
            MeshTopology[] topologies = (MeshTopology[])m_Topology.Clone();
            topologies[submesh] = topology;
            m_Indices = next;
            m_Topology = topologies;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        private void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_Indices.Length)
                throw new IndexOutOfRangeException("Submesh index is out of range.");
        }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
