// Stand-in for Unity's Texture and Texture2D: textures hold their pixels in memory (row 0 is the bottom row).
using System;

namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        RG16 = 62,
        R8 = 63
    }

    public partial class Texture : Object
    {
        // Pixels, width * height, row by row from the bottom row up.
        internal Color[] pixels = new Color[0];
        internal int pixelWidth;
        internal int pixelHeight;

        public virtual int width
        {
            get { return pixelWidth; }
            set { throw new NotSupportedException("Texture width cannot be set on this texture."); }
        }

        public virtual int height
        {
            get { return pixelHeight; }
            set { throw new NotSupportedException("Texture height cannot be set on this texture."); }
        }

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void AllocatePixels(int w, int h)
        {
            pixelWidth = Math.Max(0, w);
            pixelHeight = Math.Max(0, h);
            pixels = new Color[pixelWidth * pixelHeight];
        }

        // Reads one pixel, with coordinates outside the texture wrapped or clamped by wrapMode.
        internal Color ReadPixel(int x, int y)
        {
            if (pixelWidth == 0 || pixelHeight == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }

            x = WrapCoordinate(x, pixelWidth);
            y = WrapCoordinate(y, pixelHeight);
            return pixels[y * pixelWidth + x];
        }

        private int WrapCoordinate(int value, int size)
        {
            if (value >= 0 && value < size)
            {
                return value;
            }

            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    value %= size;
                    return value < 0 ? value + size : value;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    int m = value % period;
                    if (m < 0)
                    {
                        m += period;
                    }
                    return m < size ? m : period - 1 - m;
                }
                case TextureWrapMode.MirrorOnce:
                    if (value < 0)
                    {
                        value = -value - 1;
                    }
                    return Math.Min(value, size - 1);
                default:
                    return Math.Min(Math.Max(value, 0), size - 1);
            }
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            AllocatePixels(width, height);
        }

        public Color GetPixel(int x, int y)
        {
            return ReadPixel(x, y);
        }

        // Pixels outside the texture are ignored.
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= pixelWidth || y >= pixelHeight)
            {
                return;
            }

            pixels[y * pixelWidth + x] = ToFormat(color);
        }

        // SetPixel and the others change the pixels directly, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies a rectangle of the active RenderTexture (bottom-left origin) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;

            // With no active RenderTexture, Unity reads from the screen; here nothing is copied
            // and only a warning is logged.
            if (active == null)
            {
                Debug.LogWarning("ReadPixels: there is no active RenderTexture to read from.");
                return;
            }

            int sourceX = (int)source.x;
            int sourceY = (int)source.y;
            int sourceWidth = (int)source.width;
            int sourceHeight = (int)source.height;

            for (int row = 0; row < sourceHeight; row++)
            {
                int fromY = sourceY + row;
                int toY = destY + row;

                if (fromY < 0 || fromY >= active.pixelHeight || toY < 0 || toY >= pixelHeight)
                {
                    continue;
                }

                for (int column = 0; column < sourceWidth; column++)
                {
                    int fromX = sourceX + column;
                    int toX = destX + column;

                    if (fromX < 0 || fromX >= active.pixelWidth || toX < 0 || toX >= pixelWidth)
                    {
                        continue;
                    }

                    pixels[toY * pixelWidth + toX] = ToFormat(active.pixels[fromY * active.pixelWidth + fromX]);
                }
            }
        }

        internal bool HasAlpha
        {
            get { return format != TextureFormat.RGB24 && format != TextureFormat.RGB565 && format != TextureFormat.DXT1 && format != TextureFormat.R8 && format != TextureFormat.R16 && format != TextureFormat.RG16; }
        }

        private bool IsFloatFormat
        {
            get
            {
                return format == TextureFormat.RHalf || format == TextureFormat.RGHalf || format == TextureFormat.RGBAHalf
                    || format == TextureFormat.RFloat || format == TextureFormat.RGFloat || format == TextureFormat.RGBAFloat;
            }
        }

        // Stores a colour as the texture's format holds it: 8-bit formats keep 1/255 steps, formats
        // without alpha read back opaque.
        private Color ToFormat(Color color)
        {
            // Half formats keep full float precision here and RGB565 and ARGB4444 keep 8 bits per
            // channel, while Unity stores 16-bit floats and 4 to 6 bits per channel.
            if (!IsFloatFormat)
            {
                color = ToColor(ToColor32(color));
            }

            if (!HasAlpha)
            {
                color.a = 1f;
            }

            return color;
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        internal static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        private static byte ToByte(float value)
        {
            if (float.IsNaN(value))
            {
                return 0;
            }

            return (byte)Math.Round(Math.Min(Math.Max(value, 0f), 1f) * 255f);
        }

        internal void SetImage(int width, int height, TextureFormat newFormat, Color[] newPixels)
        {
            format = newFormat;
            pixelWidth = width;
            pixelHeight = height;
            pixels = newPixels;
        }
    }
}
