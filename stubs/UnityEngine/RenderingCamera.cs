// Stand-in for the engine's Camera, Light, GL, Graphics and QualitySettings (UnityEngine), written from the
// mod's calls; not the engine's code. Settings are kept; nothing is drawn, except that GL.Clear fills the
// active render texture.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public class Camera : Behaviour
    {
        private float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        /// <summary>Pixel size of what the camera draws into: its target texture, or a 1920 x 1080 screen.</summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;

        /// <summary>Width over height, from the pixel size unless set.</summary>
        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = null;

        public void Render()
        {
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public static class GL
    {
        private static readonly Stack<bool> Matrices = new Stack<bool>();

        public static bool sRGBWrite { get; set; }

        /// <summary>Clears the active render texture's colour to backgroundColor when clearColor is set.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        public static void PushMatrix() => Matrices.Push(true);

        public static void PopMatrix()
        {
            if (Matrices.Count > 0) Matrices.Pop();
        }

        public static void LoadPixelMatrix()
        {
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }

        public static void LoadOrtho()
        {
        }

        public static void LoadIdentity()
        {
        }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex)
        {
        }

        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation)
        {
        }
    }

    public static class QualitySettings
    {
        /// <summary>The project's colour space (Gamma unless set).</summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }
}
