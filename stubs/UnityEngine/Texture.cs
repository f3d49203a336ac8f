// Stand-in for the Unity engine: textures keep real pixels (rows bottom-up, as Unity stores them); PNG/JPG decoding through StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBA4444 = 13, BGRA32 = 14, R8 = 63 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        internal bool m_MipChain;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        public int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int size = Math.Max(m_Width, m_Height), count = 1;
                while (size > 1) { size >>= 1; count++; }
                return count;
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private bool m_Readable = true;

        /// <summary>
        /// The linear argument is ignored here, so pixels are stored and read back the same either
        /// way; in Unity it marks the texture as linear rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            format = textureFormat;
            m_MipChain = mipChain;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; private set; }

        internal void Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
            if (!HasAlpha(format))
            {
                for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i].a = 255;
            }
        }

        internal void MarkNonReadable() => m_Readable = false;

        private static bool HasAlpha(TextureFormat f) => f != TextureFormat.RGB24 && f != TextureFormat.RGB565 && f != TextureFormat.R8 && f != TextureFormat.R16;

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < m_Width * m_Height)
            {
                throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            }
            bool alpha = HasAlpha(format);
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                Color32 c = colors[i];
                if (!alpha) c.a = 255;
                m_Pixels[i] = c;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
        }

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return v < 0 ? 0 : v >= size ? size - 1 : v;
            int m = v % size;
            return m < 0 ? m + size : m;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            // Unlike Unity, where updateMipmaps only refreshes an existing mip chain, this
            // switches mipmapCount to a full chain even for a texture created with mipChain false.
            if (updateMipmaps) m_MipChain = true;
            if (makeNoLongerReadable) m_Readable = false;
        }

        internal void LoadDecoded(int width, int height, byte[] rgbaTopDown, TextureFormat decodedFormat)
        {
            format = decodedFormat;
            Reinitialize(width, height);
            bool alpha = HasAlpha(format);
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width * 4;
                int dst = y * width;
                for (int x = 0; x < width; x++, src += 4)
                {
                    m_Pixels[dst + x] = new Color32(rgbaTopDown[src], rgbaTopDown[src + 1], rgbaTopDown[src + 2], alpha ? rgbaTopDown[src + 3] : (byte)255);
                }
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new NullReferenceException("tex is null");
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                // StbImageSharp also decodes formats such as BMP, TGA and GIF, so this returns
                // true for data that Unity's PNG and JPG loader rejects.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0 || image.Data == null) return false;
            bool jpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
            tex.LoadDecoded(image.Width, image.Height, image.Data, jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }
}
