// Stand-in for Unity's engine: textures, render textures, sprites and Rect. A texture keeps its size
// and a Texture2D its pixels; nothing is drawn (Blit leaves the render texture as it is).
namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height) => Reinitialize(width, height);

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height);

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            return true;
        }

        /// <summary>
        /// Its pixels stay at the default Color32, all zero, not white as in Unity.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(color.a * 255f));

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = colors[i];
                pixels[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(c.a * 255f));
            }
        }

        // Reads from RenderTexture.active, which holds no pixels here: the texture is left as it is.
        public void ReadPixels(Rect source, int destX, int destY) { }

        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped, so the sprite keeps only texture and rect, while
        /// Unity's sprite keeps its pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
}
