// Stand-in for Unity's ImageConversion (EncodeToPNG, LoadImage) through StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int channels;
            byte[] data = ToTopDownBytes(tex, out channels);

            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, ToWriteComponents(channels), stream);
                return stream.ToArray();
            }
        }

        // Replaces the texture's size, format and pixels with the decoded image (PNG becomes RGBA32,
        // JPEG RGB24). Data that is not an image leaves the texture as it was and returns false.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }

            int w;
            int h;
            TextureFormat format;
            Color[] pixels;

            // The markNonReadable argument is ignored here, so the texture stays readable; in
            // Unity, true drops the texture's readable CPU copy after upload.
            if (!TryDecode(data, out w, out h, out format, out pixels))
            {
                return false;
            }

            tex.SetImage(w, h, format, pixels);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // Decodes PNG or JPEG bytes to bottom-up pixels (PNG as RGBA32, JPEG as RGB24).
        internal static bool TryDecode(byte[] data, out int width, out int height, out TextureFormat format, out Color[] pixels)
        {
            width = 0;
            height = 0;
            format = TextureFormat.RGBA32;
            pixels = null;

            if (data == null || data.Length == 0)
            {
                return false;
            }

            ImageResult image;

            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            if (image == null || image.Data == null)
            {
                return false;
            }

            int w = image.Width;
            int h = image.Height;
            Color[] result = new Color[w * h];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    result[(h - 1 - y) * w + x] = Texture2D.ToColor(new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]));
                }
            }

            width = w;
            height = h;
            format = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            pixels = result;
            return true;
        }

        // PNG rows run top to bottom; the texture's row 0 is the bottom one.
        private static byte[] ToTopDownBytes(Texture2D tex, out int channels)
        {
            channels = tex.HasAlpha ? 4 : 3;
            Color[] pixels = tex.pixels;
            int w = tex.width;
            int h = tex.height;
            byte[] data = new byte[w * h * channels];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = Texture2D.ToColor32(pixels[(h - 1 - y) * w + x]);
                    int o = (y * w + x) * channels;
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;

                    if (channels == 4)
                    {
                        data[o + 3] = c.a;
                    }
                }
            }

            return data;
        }

        private static StbImageWriteSharp.ColorComponents ToWriteComponents(int channels)
        {
            return channels == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
        }
    }
}
