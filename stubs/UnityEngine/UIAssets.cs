// Stand-in for Unity's Font, Sprite, Texture, Texture2D and their enums: not Unity; only the members src/ calls.
// A Texture2D keeps its pixels in memory (nothing is uploaded anywhere); a Sprite keeps its texture and rect.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Only a name (Resources.GetBuiltinResource makes them): there are no glyphs.</summary>
    public class Font : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            // A new texture's content is undefined in Unity; this one starts as Unity's usual grey (205/255).
            Array.Fill(pixels, new Color(0.804f, 0.804f, 0.804f, 0.804f));
        }

        /// <summary>Coordinates outside the texture are clamped or repeated by wrapMode, as in Unity.</summary>
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return y * width + x;
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        /// <summary>Rows from the bottom, left to right; the array must cover the whole texture.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, pixels.Length);
        }
        /// <summary>Nothing to upload: the pixels are kept as set.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }
}
