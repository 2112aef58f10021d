// Stand-in for the engine's Material and Shader (UnityEngine), written from the mod's calls; not the engine's code.
// A material keeps its shader, render queue, keywords and the property values set on it, by name; a property
// exists once a value has been set for it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Render queue that materials with this shader use unless they set their own.</summary>
        public int renderQueue { get; set; } = 2000;

        public bool isSupported => true;

        public int passCount => 1;

        /// <summary>The shader with this name; the stand-in engine has every shader it is asked for.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader(name);
                    Loaded[name] = shader;
                }
                return shader;
            }
        }

        /// <summary>A number for a property name, the same for the same name.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Names.Count;
                    Ids.Add(name, id);
                    Names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids)
            {
                if (id < 0 || id >= Names.Count) throw new ArgumentException("Unknown shader property ID " + id + ".");
                return Names[id];
            }
        }
    }

    public class Material : Object
    {
        // Each change assigns new dictionaries, so a field-by-field copy of a material never shares edits.
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Matrix4x4> m_Matrices = new Dictionary<string, Matrix4x4>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private string[] m_Keywords = new string[0];
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of source: shader, name, render queue, keywords and property values.</summary>
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        /// <summary>The material's own queue, or its shader's when none was set (-1).</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public string[] shaderKeywords
        {
            get => (string[])m_Keywords.Clone();
            set => m_Keywords = value != null ? new List<string>(new HashSet<string>(value)).ToArray() : new string[0];
        }

        public int passCount => shader != null ? shader.passCount : 0;

        public bool HasProperty(string name)
        {
            return m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name)
                || m_Matrices.ContainsKey(name) || m_Textures.ContainsKey(name);
        }

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color value) ? value : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => m_Colors = With(m_Colors, name, value);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);

        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float value) ? value : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_Floats = With(m_Floats, name, value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);

        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out Vector4 value) ? value : default;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));
        public void SetVector(string name, Vector4 value) => m_Vectors = With(m_Vectors, name, value);
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);

        public Matrix4x4 GetMatrix(string name) => m_Matrices.TryGetValue(name, out Matrix4x4 value) ? value : Matrix4x4.identity;
        public void SetMatrix(string name, Matrix4x4 value) => m_Matrices = With(m_Matrices, name, value);

        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture value) ? value : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_Textures = With(m_Textures, name, value);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        public void EnableKeyword(string keyword)
        {
            if (IsKeywordEnabled(keyword)) return;
            List<string> next = new List<string>(m_Keywords) { keyword };
            m_Keywords = next.ToArray();
        }

        public void DisableKeyword(string keyword)
        {
            List<string> next = new List<string>(m_Keywords);
            next.Remove(keyword);
            m_Keywords = next.ToArray();
        }

        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(m_Keywords, keyword) >= 0;

        /// <summary>Makes the pass current for drawing; true when the shader has that pass.</summary>
        public bool SetPass(int pass) => shader != null && pass >= 0 && pass < shader.passCount;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (ReferenceEquals(mat, null)) throw new ArgumentNullException(nameof(mat));
            m_Colors = new Dictionary<string, Color>(mat.m_Colors);
            m_Floats = new Dictionary<string, float>(mat.m_Floats);
            m_Vectors = new Dictionary<string, Vector4>(mat.m_Vectors);
            m_Matrices = new Dictionary<string, Matrix4x4>(mat.m_Matrices);
            m_Textures = new Dictionary<string, Texture>(mat.m_Textures);
            m_Keywords = (string[])mat.m_Keywords.Clone();
            m_RenderQueue = mat.m_RenderQueue;
        }

        private static Dictionary<string, T> With<T>(Dictionary<string, T> source, string name, T value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            Dictionary<string, T> next = new Dictionary<string, T>(source);
            next[name] = value;
            return next;
        }
    }
}
