// Stand-in for the game: its named UI colours.
using UnityEngine;

namespace RoR2
{
    public static class ColorCatalog
    {
        /// <summary>
        /// The game's enum has many more colours; only these three exist here.
        /// </summary>
        public enum ColorIndex { None, Artifact, Unaffordable }

        static readonly Color32[] colors =
        {
            new Color32(0, 0, 0, 0),
            new Color32(152, 67, 208, 255),
            new Color32(222, 77, 77, 255),
        };

        public static Color GetColor(ColorIndex colorIndex) => colors[(int)colorIndex];
    }
}
