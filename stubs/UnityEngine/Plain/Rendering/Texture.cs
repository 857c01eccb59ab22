// Stand-in for the Unity engine: textures (Texture, Texture2D with its pixels kept in memory, RenderTexture) and Graphics.Blit.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public class Texture : Object
    {
        // Pixels row by row from the bottom row up, as Unity orders them.
        internal Color[] pixels = new Color[0];
        private int texWidth, texHeight;

        public virtual int width
        {
            get { return texWidth; }
            set { Resize(value, texHeight); }
        }

        public virtual int height
        {
            get { return texHeight; }
            set { Resize(texWidth, value); }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int w, int h)
        {
            w = Math.Max(0, w);
            h = Math.Max(0, h);
            var next = new Color[w * h];
            for (int y = 0; y < Math.Min(h, texHeight); y++)
                for (int x = 0; x < Math.Min(w, texWidth); x++)
                    next[y * w + x] = pixels[y * texWidth + x];
            pixels = next;
            texWidth = w;
            texHeight = h;
        }

        internal Color Sample(float u, float v)
        {
            if (texWidth == 0 || texHeight == 0) return new Color(0f, 0f, 0f, 0f);
            int x = Math.Min(texWidth - 1, Math.Max(0, (int)(u * texWidth)));
            int y = Math.Min(texHeight - 1, Math.Max(0, (int)(v * texHeight)));
            return pixels[y * texWidth + x];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        /// <summary>
        /// Always true in this stub; in Unity, an imported texture is readable only when Read/Write
        /// is enabled in its import settings.
        /// </summary>
        public bool isReadable { get { return true; } }

        public Texture2D(int width, int height)
        {
            Resize(width, height);
        }

        /// <summary>
        /// The stub ignores mipChain and keeps no mipmaps, while Unity builds a mip chain when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        /// <summary>A 4x4 white texture, made again when the old one was destroyed.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0) return new Color(0f, 0f, 0f, 0f);
            // Coordinates are always clamped here, whatever wrapMode is; Unity clamps or repeats
            // them according to wrapMode.
            x = Math.Min(width - 1, Math.Max(0, x));
            y = Math.Min(height - 1, Math.Max(0, y));
            return pixels[y * width + x];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>Copies the pixels of RenderTexture.active (black where there is none) into this
        /// texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height, sx = (int)source.xMin, sy = (int)source.yMin;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = new Color(0f, 0f, 0f, 1f);
                    if (from != null && sx + x < from.width && sy + y < from.height && sx + x >= 0 && sy + y >= 0)
                        c = from.pixels[(sy + y) * from.width + sx + x];
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }

        /// <summary>ImageConversion.LoadImage: reads the size from a PNG (IHDR) or JPEG (SOF)
        /// header and fills the texture white; no decoding. False when the data is neither.</summary>
        public bool LoadImage(byte[] data)
        {
            if (!ImageSize(data, out int w, out int h)) return false;
            Resize(w, h);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            return true;
        }

        internal static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null) return false;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                && d[12] == (byte)'I' && d[13] == (byte)'H' && d[14] == (byte)'D' && d[15] == (byte)'R')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth, format)
        {
        }

        /// <summary>
        /// The stub always makes a new texture, while Unity hands out pooled textures and reuses
        /// ones given back through ReleaseTemporary.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.Release();
        }

        /// <summary>
        /// Empty in this stub, so the pixels stay in memory; Unity frees the texture's GPU memory.
        /// </summary>
        public void Release()
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, sampled at each destination pixel's centre.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here; in Unity, it draws to the screen.
            if (dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    // Each pixel takes the nearest source pixel, ignoring filterMode, while Unity
                    // samples the source on the GPU with its filter mode.
                    dest.pixels[y * dest.width + x] = source == null
                        ? new Color(0f, 0f, 0f, 0f)
                        : source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }
}
