// Stand-in for the engine's Mesh and MeshFilter (UnityEngine), written from the mod's calls; not the engine's code.
// A mesh keeps its vertex data and submesh index lists; arrays go in and out as copies, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        // Every change assigns new arrays, so a field-by-field copy of a mesh never shares edits.
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0];
        private Vector2[] m_UV2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private int[][] m_Indices = { new int[0] };
        private MeshTopology[] m_Topology = { MeshTopology.Triangles };
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        public bool isReadable { get; internal set; } = true;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set => m_Vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => Copy(m_Normals);
            set => m_Normals = Copy(value);
        }

        public Vector4[] tangents
        {
            get => Copy(m_Tangents);
            set => m_Tangents = Copy(value);
        }

        public Vector2[] uv
        {
            get => Copy(m_UV);
            set => m_UV = Copy(value);
        }

        public Vector2[] uv2
        {
            get => Copy(m_UV2);
            set => m_UV2 = Copy(value);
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

        public int[] GetIndices(int submesh)
        {
            CheckSubmesh(submesh);
            return Copy(m_Indices[submesh]);
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubmesh(submesh);
            return m_Topology[submesh];
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        }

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

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(Color32[] inColors) => colors32 = inColors;

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs.ToArray();
            else if (channel == 1) uv2 = uvs.ToArray();
            else throw new ArgumentOutOfRangeException(nameof(channel));
        }

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(m_Vertices);
        }

        public void GetColors(List<Color> result)
        {
            result.Clear();
            result.AddRange(m_Colors);
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_UV = new Vector2[0];
            m_UV2 = new Vector2[0];
            m_Colors = new Color[0];
            m_Indices = new[] { new int[0] };
            m_Topology = new[] { MeshTopology.Triangles };
            m_Bounds = default;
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

        /// <summary>Area-weighted face normals, summed per vertex. Front faces wind clockwise.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Indices.Length; s++)
            {
                if (m_Topology[s] != MeshTopology.Triangles) continue;
                int[] t = m_Indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    if (!Valid(t[i]) || !Valid(t[i + 1]) || !Valid(t[i + 2])) continue;
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[t[i]] += n;
                    sum[t[i + 1]] += n;
                    sum[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            m_Normals = sum;
        }

        public void RecalculateTangents()
        {
            m_Tangents = new Vector4[m_Vertices.Length];
        }

        public void MarkDynamic()
        {
        }

        /// <summary>Uploads to the GPU (nothing here); with markNoLongerReadable the data can no longer be read.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        /// <summary>Takes all of source's data (an empty mesh for null).</summary>
        internal void CopyFrom(Mesh source)
        {
            if (source == null)
            {
                Clear();
                return;
            }
            m_Vertices = source.m_Vertices;
            m_Normals = source.m_Normals;
            m_Tangents = source.m_Tangents;
            m_UV = source.m_UV;
            m_UV2 = source.m_UV2;
            m_Colors = source.m_Colors;
            m_Indices = source.m_Indices;
            m_Topology = source.m_Topology;
            m_Bounds = source.m_Bounds;
        }

        private bool Valid(int index) => index >= 0 && index < m_Vertices.Length;

        private void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_Indices.Length)
                throw new IndexOutOfRangeException("Submesh index is out of range.");
        }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();
    }

    public class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Instanced;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                m_Instanced = false;
            }
        }

        /// <summary>A copy of the shared mesh that belongs to this filter, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Instanced)
                {
                    Mesh copy = Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_Instanced = true;
                }
                return m_Mesh;
            }
            set => sharedMesh = value;
        }
    }
}
