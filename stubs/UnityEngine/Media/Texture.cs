// Stand-in for UnityEngine.Texture, Texture2D and Sprite: textures keep their pixels (RGBA32, 8 bits a
// channel, quantised as Unity stores them); Apply(..., makeNoLongerReadable: true) makes them unreadable.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public bool isReadable { get; protected set; } = true;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        /// <summary>
        /// textureFormat, mipChain and linear are ignored and pixels are always held as 8-bit RGBA;
        /// Unity honours all three.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Stand-in only: a copy of the stored pixels (row by row from the bottom), readable even
        // after the texture was made unreadable, for tests.
        public Color[] StoredPixels => (Color[])pixels.Clone();

        private void CheckReadable()
        {
            // This stub throws InvalidOperationException, where Unity throws UnityException with
            // this message.
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException($"SetPixels needs {pixels.Length} colours");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (Color32)colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException($"SetPixels32 needs {pixels.Length} colours");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept; rect, pivot and pixelsPerUnit are dropped, while a Unity
        /// sprite records them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
            };
        }
    }
}
