// Stand-in for Unity's RenderTexture and Graphics.Blit: a render texture holds pixels, Blit copies pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();

        private bool temporaryInUse;

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }

        public int depth { get; set; }

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth;
            this.format = format;
            AllocatePixels(width, height);
        }

        // A render texture's size can be changed while it is not created; here it reallocates.
        public override int width
        {
            get { return pixelWidth; }
            set { AllocatePixels(value, pixelHeight); }
        }

        public override int height
        {
            get { return pixelHeight; }
            set { AllocatePixels(pixelWidth, value); }
        }

        // Hands out a free pooled texture of the same size and format, or a new one; its content is
        // undefined in Unity and cleared here.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // The readWrite and antiAliasing arguments are ignored, both here and in the pool
            // match; in Unity they choose sRGB or linear conversion and the MSAA sample count.
            foreach (RenderTexture pooled in temporaryPool)
            {
                if (!pooled.temporaryInUse && pooled.pixelWidth == width && pooled.pixelHeight == height && pooled.format == format && pooled.depth == depthBuffer)
                {
                    pooled.temporaryInUse = true;
                    Array.Clear(pooled.pixels, 0, pooled.pixels.Length);
                    return pooled;
                }
            }

            RenderTexture created = new RenderTexture(width, height, depthBuffer, format);
            created.temporaryInUse = true;
            temporaryPool.Add(created);
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                // Released textures stay in the pool for the life of the process here; Unity
                // destroys temporary textures that are left unused for a few frames.
                temp.temporaryInUse = false;
            }
        }
    }

    public static partial class Graphics
    {
        // Copies source's pixels into dest, scaled nearest-neighbour when the sizes differ.
        // A null dest means the screen, which the stand-in does not keep.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (dest == null)
            {
                return;
            }

            // RenderTexture.active is never changed here, unlike Unity, where Blit makes dest the
            // active render target.
            int sw = source.pixelWidth;
            int sh = source.pixelHeight;
            int dw = dest.pixelWidth;
            int dh = dest.pixelHeight;

            if (sw == 0 || sh == 0)
            {
                Array.Clear(dest.pixels, 0, dest.pixels.Length);
                return;
            }

            if (sw == dw && sh == dh)
            {
                Array.Copy(source.pixels, dest.pixels, dest.pixels.Length);
                return;
            }

            for (int y = 0; y < dh; y++)
            {
                int fromY = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));

                for (int x = 0; x < dw; x++)
                {
                    int fromX = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    dest.pixels[y * dw + x] = source.pixels[fromY * sw + fromX];
                }
            }
        }
    }
}
