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

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Render queue that materials with this shader use unless they set their own.</summary>
        public int renderQueue { get; set; } = 2000;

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
    }

    public class Material : Object
    {
        // Each change assigns new dictionaries, so a field-by-field copy of a material never shares edits.
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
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

        public bool HasProperty(string name)
        {
            return m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Vectors.ContainsKey(name)
                || m_Textures.ContainsKey(name);
        }

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color value) ? value : default;
        public void SetColor(string name, Color value) => m_Colors = With(m_Colors, name, value);

        public void SetFloat(string name, float value) => m_Floats = With(m_Floats, name, value);

        public void SetVector(string name, Vector4 value) => m_Vectors = With(m_Vectors, name, value);

        public void SetTexture(string name, Texture value) => m_Textures = With(m_Textures, name, value);

        public void EnableKeyword(string keyword)
        {
            if (IsKeywordEnabled(keyword)) return;
            List<string> next = new List<string>(m_Keywords) { keyword };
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
