// Stand-in for the engine's textures, render textures, sprites and image loading (UnityEngine), written from the
// mod's calls; not the engine's code. Textures keep their pixels on the CPU (row 0 is the bottom row).
// ImageConversion reads real PNG files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1
    }

    public class Texture : Object
    {
        // Pixels, bottom row first; every change assigns a new array.
        internal Color[] m_Pixels = new Color[0];
        private int m_Width;
        private int m_Height;

        public int width => m_Width;
        public int height => m_Height;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public virtual bool isReadable => true;

        internal void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture size cannot be negative.");
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
        }

        internal void Fill(Color color)
        {
            Color[] next = new Color[m_Width * m_Height];
            for (int i = 0; i < next.Length; i++) next[i] = color;
            m_Pixels = next;
        }

        internal int Wrap(int value, int size)
        {
            if (size <= 0) return 0;
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    value %= size;
                    return value < 0 ? value + size : value;
                case TextureWrapMode.Mirror:
                    {
                        int period = size * 2;
                        value %= period;
                        if (value < 0) value += period;
                        return value < size ? value : period - 1 - value;
                    }
                case TextureWrapMode.MirrorOnce:
                    {
                        int v = value < 0 ? -value - 1 : value;
                        return Math.Min(v, size - 1);
                    }
                default:
                    return Math.Max(0, Math.Min(size - 1, value));
            }
        }
    }

    public class Texture2D : Texture
    {
        private bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        /// <summary>False once Apply was told to free the CPU copy.</summary>
        public override bool isReadable => m_Readable;

        private void CheckReadable()
        {
            if (!m_Readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable; its CPU copy was freed.");
        }

        // 8-bit formats hold each channel as a byte.
        private Color Stored(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    return (Color)(Color32)c;
                case TextureFormat.RGB24:
                    {
                        Color q = (Color)(Color32)c;
                        q.a = 1f;
                        return q;
                    }
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, ((Color)(Color32)c).a);
                default:
                    return c;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (width == 0 || height == 0) return default;
            return m_Pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        /// <summary>Bilinear sample at normalized coordinates (0,0 bottom-left, 1,1 top-right).</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            if (width == 0 || height == 0) return default;
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color c00 = m_Pixels[Wrap(y0, height) * width + Wrap(x0, width)];
            Color c10 = m_Pixels[Wrap(y0, height) * width + Wrap(x0 + 1, width)];
            Color c01 = m_Pixels[Wrap(y0 + 1, height) * width + Wrap(x0, width)];
            Color c11 = m_Pixels[Wrap(y0 + 1, height) * width + Wrap(x0 + 1, width)];
            return Color.LerpUnclamped(Color.LerpUnclamped(c00, c10, tx), Color.LerpUnclamped(c01, c11, tx), ty);
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_Pixels.Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("SetPixels: the array holds fewer colours than the block.");
            Color[] next = (Color[])m_Pixels.Clone();
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    next[(y + row) * width + x + col] = Stored(colors[row * blockWidth + col]);
            m_Pixels = next;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            Color[] converted = new Color[colors.Length];
            for (int i = 0; i < converted.Length; i++) converted[i] = colors[i];
            SetPixels(converted);
        }

        private void CheckBlock(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("The pixel block lies outside the texture.");
        }

        /// <summary>Uploads the pixels (nothing to do here); makeNoLongerReadable frees the CPU copy.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            // The updateMipmaps flag is ignored and no mip levels are kept. Unity recomputes the
            // mip levels in this call and uploads the pixels to the GPU, but here the call only
            // checks readability and can free the CPU copy.
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Copies a block of RenderTexture.active (origin bottom-left) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            // When no RenderTexture is active, this returns and leaves the pixels unchanged,
            // whereas Unity reads from the screen in that case. The recalculateMipMaps flag is
            // ignored as well.
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            Color[] next = (Color[])m_Pixels.Clone();
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    int fx = sx + col, fy = sy + row, tx = destX + col, ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    next[ty * width + tx] = Stored(from.m_Pixels[fy * from.width + fx]);
                }
            m_Pixels = next;
        }

        internal void Load(int w, int h, Color[] pixels)
        {
            Allocate(w, h);
            Color[] stored = new Color[pixels.Length];
            for (int i = 0; i < stored.Length; i++) stored[i] = Stored(pixels[i]);
            m_Pixels = stored;
        }

        internal void MarkNonReadable() => m_Readable = false;
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
        }

        /// <summary>The texture that drawing goes to and ReadPixels reads from; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        internal RenderTextureReadWrite readWrite { get; private set; }
        internal bool Temporary { get; set; }

        /// <summary>
        /// Create does nothing and returns true. In Unity this call builds the GPU texture; here
        /// the constructor has already allocated the pixel array.
        /// </summary>
        public bool Create() => true;

        /// <summary>A free pooled texture of that description, or a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            lock (Pool)
            {
                for (int i = 0; i < Pool.Count; i++)
                {
                    RenderTexture candidate = Pool[i];
                    if (candidate == null)
                    {
                        Pool.RemoveAt(i--);
                        continue;
                    }
                    if (candidate.width == width && candidate.height == height && candidate.depth == depthBuffer && candidate.format == format
                        && candidate.readWrite == readWrite && candidate.antiAliasing == antiAliasing)
                    {
                        Pool.RemoveAt(i);
                        candidate.Temporary = true;
                        return candidate;
                    }
                }
            }
            RenderTexture created = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, Temporary = true };
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (ReferenceEquals(temp, null) || !temp.Temporary) return;
            temp.Temporary = false;
            lock (Pool) Pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// These two are fixed values: a sprite here is never packed into an atlas and never has an
        /// alpha split texture.
        /// </summary>
        public bool packed => false;
        public Texture2D associatedAlphaSplitTexture => null;

        /// <summary>The quad's corners in units around the pivot: bottom-left, top-left, top-right, bottom-right.</summary>
        public Vector2[] vertices
        {
            get
            {
                // The mesh is always the rect's four corners. Sprite.Create in Unity defaults to a
                // tight mesh, which can follow the opaque outline of the image with more vertices.
                // For example, a 64 by 32 rect with a centred pivot at 100 pixels per unit gives
                // min (-0.32, -0.16) and max (0.32, 0.16).
                Vector2 min = -pivot / pixelsPerUnit, max = (rect.size - pivot) / pixelsPerUnit;
                return new[] { new Vector2(min.x, min.y), new Vector2(min.x, max.y), new Vector2(max.x, max.y), new Vector2(max.x, min.y) };
            }
        }

        /// <summary>Two clockwise triangles over the quad.</summary>
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };

        /// <summary>Texture coordinates of the vertices.</summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f;
                float h = texture != null && texture.height > 0 ? texture.height : 1f;
                float u0 = rect.xMin / w, u1 = rect.xMax / w, v0 = rect.yMin / h, v1 = rect.yMax / h;
                return new[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0) };
            }
        }

        /// <summary>A sprite over rect of texture; pivot is normalized within rect (0.5, 0.5 is the centre).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("The sprite rect lies outside the texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("pixelsPerUnit must be above zero.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with a PNG image; false when the bytes are not a PNG
        /// this can read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) throw new ArgumentNullException(nameof(data));
            int width, height;
            Color[] pixels;
            try
            {
                // Only PNG data is understood here, so JPEG bytes, which Unity's LoadImage also
                // accepts, give false. When decoding fails, the texture keeps its old size and
                // pixels.
                if (!Png.Decode(data, out width, out height, out pixels)) return false;
            }
            catch (Exception error) when (error is InvalidDataException || error is IOException || error is IndexOutOfRangeException
                || error is ArgumentException || error is OverflowException)
            {
                return false;
            }
            tex.Load(width, height, pixels);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }

    // PNG reading (all colour types, bit depths 1 to 16, Adam7 interlacing).
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool Decode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++)
                if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, transparency = null;
            MemoryStream idat = new MemoryStream();
            int offset = 8;
            bool ended = false;
            while (offset + 8 <= data.Length && !ended)
            {
                int length = (int)ReadUInt(data, offset);
                string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                int start = offset + 8;
                if (length < 0 || start + length + 4 > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadUInt(data, start);
                        height = (int)ReadUInt(data, start + 4);
                        bitDepth = data[start + 8];
                        colorType = data[start + 9];
                        interlace = data[start + 12];
                        break;
                    case "PLTE":
                        palette = new byte[length];
                        Array.Copy(data, start, palette, 0, length);
                        break;
                    case "tRNS":
                        transparency = new byte[length];
                        Array.Copy(data, start, transparency, 0, length);
                        break;
                    case "IDAT":
                        idat.Write(data, start, length);
                        break;
                    case "IEND":
                        ended = true;
                        break;
                }
                offset = start + length + 4;
            }
            if (width <= 0 || height <= 0 || colorType < 0) return false;
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return false; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16) return false;
            byte[] raw = Inflate(idat.ToArray());
            Color[] result = new Color[width * height];
            int bitsPerPixel = channels * bitDepth;
            int pos = 0;
            if (interlace == 0)
            {
                pos = Pass(raw, pos, width, height, bitsPerPixel, width, 0, 0, 1, 1, result, colorType, bitDepth, channels, palette, transparency);
            }
            else
            {
                int[] sx = { 0, 4, 0, 2, 0, 1, 0 }, sy = { 0, 0, 4, 0, 2, 0, 1 };
                int[] dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
                for (int p = 0; p < 7; p++)
                {
                    int pw = (width - sx[p] + dx[p] - 1) / dx[p], ph = (height - sy[p] + dy[p] - 1) / dy[p];
                    if (pw <= 0 || ph <= 0) continue;
                    pos = Pass(raw, pos, pw, ph, bitsPerPixel, width, sx[p], sy[p], dx[p], dy[p],
                        result, colorType, bitDepth, channels, palette, transparency);
                }
            }
            // PNG rows run top to bottom; texture rows bottom to top.
            pixels = new Color[result.Length];
            for (int y = 0; y < height; y++)
                Array.Copy(result, y * width, pixels, (height - 1 - y) * width, width);
            return true;
        }

        private static int Pass(byte[] raw, int pos, int passWidth, int passHeight, int bitsPerPixel, int width,
            int startX, int startY, int stepX, int stepY,
            Color[] result, int colorType, int bitDepth, int channels, byte[] palette, byte[] transparency)
        {
            int stride = (passWidth * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] previous = new byte[stride];
            byte[] line = new byte[stride];
            for (int row = 0; row < passHeight; row++)
            {
                int filter = raw[pos++];
                Array.Copy(raw, pos, line, 0, stride);
                pos += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = previous[i], c = i >= bpp ? previous[i - bpp] : 0;
                    int value = line[i];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: value += a; break;
                        case 2: value += b; break;
                        case 3: value += (a + b) >> 1; break;
                        case 4: value += Paeth(a, b, c); break;
                        default: throw new InvalidDataException("Unknown PNG filter.");
                    }
                    line[i] = (byte)value;
                }
                for (int col = 0; col < passWidth; col++)
                {
                    int x = startX + col * stepX, y = startY + row * stepY;
                    result[y * width + x] = Pixel(line, col, colorType, bitDepth, channels, palette, transparency);
                }
                byte[] swap = previous;
                previous = line;
                line = swap;
            }
            return pos;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        private static int Sample(byte[] line, int index, int bitDepth)
        {
            switch (bitDepth)
            {
                case 16: return line[index * 2] << 8 | line[index * 2 + 1];
                case 8: return line[index];
                default:
                    {
                        int bit = index * bitDepth;
                        int shift = 8 - bitDepth - bit % 8;
                        return line[bit / 8] >> shift & ((1 << bitDepth) - 1);
                    }
            }
        }

        private static Color Pixel(byte[] line, int col, int colorType, int bitDepth, int channels, byte[] palette, byte[] transparency)
        {
            float max = (1 << bitDepth) - 1;
            int first = col * channels;
            switch (colorType)
            {
                case 0:
                    {
                        int g = Sample(line, first, bitDepth);
                        float alpha = transparency != null && transparency.Length >= 2 && g == (transparency[0] << 8 | transparency[1]) ? 0f : 1f;
                        return new Color(g / max, g / max, g / max, alpha);
                    }
                case 2:
                    {
                        int r = Sample(line, first, bitDepth), g = Sample(line, first + 1, bitDepth), b = Sample(line, first + 2, bitDepth);
                        bool clear = transparency != null && transparency.Length >= 6 && r == (transparency[0] << 8 | transparency[1])
                            && g == (transparency[2] << 8 | transparency[3]) && b == (transparency[4] << 8 | transparency[5]);
                        return new Color(r / max, g / max, b / max, clear ? 0f : 1f);
                    }
                case 3:
                    {
                        int i = Sample(line, first, bitDepth);
                        if (i * 3 + 2 >= palette.Length) throw new InvalidDataException("PNG palette index out of range.");
                        float alpha = transparency != null && i < transparency.Length ? transparency[i] / 255f : 1f;
                        return new Color(palette[i * 3] / 255f, palette[i * 3 + 1] / 255f, palette[i * 3 + 2] / 255f, alpha);
                    }
                case 4:
                    {
                        int g = Sample(line, first, bitDepth), a = Sample(line, first + 1, bitDepth);
                        return new Color(g / max, g / max, g / max, a / max);
                    }
                default:
                    return new Color(Sample(line, first, bitDepth) / max, Sample(line, first + 1, bitDepth) / max,
                        Sample(line, first + 2, bitDepth) / max, Sample(line, first + 3, bitDepth) / max);
            }
        }

        private static byte[] Inflate(byte[] zlib)
        {
            if (zlib.Length < 2) throw new InvalidDataException("Empty PNG image data.");
            using (MemoryStream input = new MemoryStream(zlib, 2, zlib.Length - 2))
            using (DeflateStream inflater = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                inflater.CopyTo(output);
                return output.ToArray();
            }
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }
    }
}
