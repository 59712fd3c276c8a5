// Stand-in for the Unity engine's textures, sprites and PNG loading: a Texture2D keeps its size and
// pixels (row 0 at the bottom); ImageConversion.LoadImage decodes 8-bit PNG files into it.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public partial class Texture
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public bool isReadable { get; internal set; } = true;
    }

    public sealed partial class Texture2D
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip chain arguments are ignored and every pixel is held as a full
            // Color, whereas Unity stores an RGBA32 texture at eight bits per channel, so values
            // read back there are rounded.
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped here; Unity clamps or repeats them by
            // the texture's wrap mode. Unity also throws when the texture is not readable, which
            // this stub never checks.
            return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data does not match the texture.");
            Array.Copy(colors, pixels, colors.Length);
        }

        // There is no GPU copy to upload to; only the readable flag changes.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public sealed partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot argument is dropped; Unity keeps it as the sprite's pivot.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ImageConversion
    {
        // Reads a PNG (8 bits per channel; grey, RGB, palette, grey-alpha or RGBA; not interlaced)
        // into the texture, resizing it. Anything else leaves the texture alone and returns false.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is read here, while Unity's LoadImage also decodes JPG.
            Color[] decoded;
            int width, height;
            try
            {
                if (!DecodePng(data, out width, out height, out decoded)) return false;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IndexOutOfRangeException || exception is EndOfStreamException)
            {
                return false;
            }
            tex.Resize(width, height);
            tex.SetPixels(decoded);
            tex.Apply(false, markNonReadable);
            return true;
        }

        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static bool DecodePng(byte[] data, out int width, out int height, out Color[] result)
        {
            width = height = 0;
            result = null;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var compressed = new MemoryStream();
            int offset = 8;
            while (offset + 8 <= data.Length)
            {
                int length = BigEndian(data, offset);
                string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                int body = offset + 8;
                if (length < 0 || body + length > data.Length) return false;
                if (type == "IHDR")
                {
                    width = BigEndian(data, body);
                    height = BigEndian(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE") palette = Slice(data, body, length);
                else if (type == "tRNS") paletteAlpha = Slice(data, body, length);
                else if (type == "IDAT") compressed.Write(data, body, length);
                else if (type == "IEND") break;
                offset = body + length + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0 || compressed.Length < 2) return false;
            if (colorType == 3 && palette == null) return false;

            // A zlib stream: two header bytes, then raw deflate.
            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            compressed.Position = 2;
            using (var inflate = new DeflateStream(compressed, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }

            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int value = raw[y * (stride + 1) + 1 + x];
                    int a = x >= channels ? rows[y * stride + x - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: value += a; break;
                        case 2: value += b; break;
                        case 3: value += (a + b) / 2; break;
                        case 4: value += Paeth(a, b, c); break;
                        default: return false;
                    }
                    rows[y * stride + x] = (byte)value;
                }
            }

            // PNG rows run top to bottom; texture row 0 is the bottom one.
            result = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = y * stride + x * channels;
                    byte r, g, b, alpha = 255;
                    switch (colorType)
                    {
                        case 0: r = g = b = rows[p]; break;
                        case 4: r = g = b = rows[p]; alpha = rows[p + 1]; break;
                        case 3:
                            int index = rows[p];
                            if (index * 3 + 2 >= palette.Length) return false;
                            r = palette[index * 3]; g = palette[index * 3 + 1]; b = palette[index * 3 + 2];
                            if (paletteAlpha != null && index < paletteAlpha.Length) alpha = paletteAlpha[index];
                            break;
                        default:
                            r = rows[p]; g = rows[p + 1]; b = rows[p + 2];
                            if (colorType == 6) alpha = rows[p + 3];
                            break;
                    }
                    result[(height - 1 - y) * width + x] = new Color(r / 255f, g / 255f, b / 255f, alpha / 255f);
                }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static byte[] Slice(byte[] data, int offset, int length)
        {
            var part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            return part;
        }
    }
}
