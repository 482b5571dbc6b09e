// Stands in for the engine's textures: pixels are kept in memory, images go through StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine {
    public enum TextureFormat { ARGB32, RGBA32 }

    public class Texture : Object {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    // Pixels are in the engine's order: index y*width+x, row 0 at the bottom.
    public class Texture2D : Texture {
        internal Color[] pixels;

        public Texture2D(int width, int height) { Resize(width, height); }

        /// <summary>
        /// Format and mip chain are ignored; pixels are always kept as Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        private void Resize(int w, int h) {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, pixels.Length); }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void SetPixel(int x, int y, Color color) {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) {
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }

        /// <summary>
        /// This does nothing here. In Unity, Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public bool LoadImage(byte[] data) {
            ImageResult img;
            try {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            } catch (Exception) {
                return false;
            }
            Resize(img.Width, img.Height);
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            }
            return true;
        }

        public byte[] EncodeToJPG() {
            byte[] rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    Color c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 3;
                    rgb[i] = ToByte(c.r);
                    rgb[i + 1] = ToByte(c.g);
                    rgb[i + 2] = ToByte(c.b);
                }
            }
            using MemoryStream ms = new MemoryStream();
            new ImageWriter().WriteJpg(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, 75);
            return ms.ToArray();
        }

        private static byte ToByte(float v) { return (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255); }

        // Copies the source rect of RenderTexture.active to (destX, destY), clipped to both textures.
        public void ReadPixels(Rect source, int destX, int destY) {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            int w = Math.Min(Math.Min((int)source.width, rt.width - sx), width - destX);
            int h = Math.Min(Math.Min((int)source.height, rt.height - sy), height - destY);
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    pixels[(destY + y) * width + destX + x] = rt.pixels[(sy + y) * rt.width + sx + x];
                }
            }
        }
    }

    public class RenderTexture : Texture {
        public static RenderTexture active;
        public Color[] pixels;

        public RenderTexture(int width, int height, int depth) {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public static class Graphics {
        // Scales the source into dest (nearest neighbour).
        public static void Blit(Texture source, RenderTexture dest) {
            Color[] src = source is RenderTexture r ? r.pixels : ((Texture2D)source).pixels;
            for (int y = 0; y < dest.height; y++) {
                for (int x = 0; x < dest.width; x++) {
                    dest.pixels[y * dest.width + x] = src[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }
}
