// Stand-in for the game: buffs, each a BuffDef with its catalog index, and the buff catalog that gives the content packs' buffs their indices.
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        static BuffDef[] buffDefs = new BuffDef[0];

        public static int buffCount => buffDefs.Length;

        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            buffDefs = newBuffDefs;
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }
}
