// Stand-in for the engine's Camera, Light, GL, Graphics and QualitySettings (UnityEngine), written from the
// mod's calls; not the engine's code. Settings are kept; nothing is drawn, except that GL.Clear fills the
// active render texture.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1
    }

    public class Camera : Behaviour
    {
        private float? m_Aspect;

        public float fieldOfView { get; set; } = 60f;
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
    }

    public class Light : Behaviour
    {
        public float range { get; set; } = 10f;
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

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix)
        {
        }
    }

    public static class QualitySettings
    {
        /// <summary>The project's colour space (Gamma unless set).</summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }
}
