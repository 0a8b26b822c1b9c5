// Stand-in for Unity's engine: renderers, materials, lights, the immediate GUI, the screen and the canvas, as plain data.
namespace UnityEngine
{
    public class Material : Object
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        Material instance;
        public bool enabled = true;
        public Material sharedMaterial;

        // The renderer's own copy of its material, made on first use.
        public Material material
        {
            get
            {
                if (instance == null) instance = sharedMaterial ? Object.Instantiate(sharedMaterial) : new Material();
                return instance;
            }
            set => instance = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    // Nothing is drawn: the colour is kept.
    public static class GUI
    {
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture2D image) { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

}
