/* Stand-in for Unity's Texture, Texture2D and ImageConversion: textures keep their pixels on the
   CPU (rows from the bottom, as in Unity) so what the plug-in paints can be read back; PNG and
   other images are decoded by the StbImageSharp package. Nothing is uploaded or drawn. */
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        // Reads the U mode and sets both, as in Unity.
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        // Format and mip chain only matter to the GPU.
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }

        internal void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = color;

        public Color GetPixel(int x, int y) => Pixels()[Index(x, y)];

        public void SetPixels32(Color32[] colors)
        {
            Color[] pixels = Pixels();
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        // Unity samples at u * width - 0.5 between the four nearest pixels, wrapped or clamped by
        // the wrap mode.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        // Uploads to the GPU in Unity; here only the readable copy can be given up.
        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _pixels = null;
        }

        internal void SetAll(Color[] pixels) => _pixels = pixels;

        private Color[] Pixels() => _pixels
            ?? throw new InvalidOperationException($"Texture '{name}' is not readable."); // UnityException in Unity

        // Coordinates outside the texture repeat or clamp by the wrap mode, as Unity's GetPixel does.
        private int Index(int x, int y) => Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU);

        private static int Wrap(int i, int size, TextureWrapMode mode) =>
            mode == TextureWrapMode.Repeat ? ((i % size) + size) % size : Math.Clamp(i, 0, size - 1);
    }

    public static class ImageConversion
    {
        // The texture takes the image's size and pixels; bytes that are no image give false and
        // leave it as it was.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null) return false;

            var pixels = new Color[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    // Image rows run from the top, Unity's from the bottom.
                    int from = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[from], image.Data[from + 1],
                        image.Data[from + 2], image.Data[from + 3]);
                }
            tex.Reinitialize(image.Width, image.Height);
            tex.SetAll(pixels);
            return true;
        }
    }
}
