// Stand-in for the game: the physics layers, as masks for a ray.
namespace RoR2
{
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };

        public int intVal;

        public int mask => 1 << intVal;
    }
}
