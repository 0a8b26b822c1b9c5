// Stand-in for the game: buffs, each a BuffDef with its catalog index, and the buff catalog that gives the content packs' buffs their indices.
using System;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isCooldown;
        public bool isDebuff;
        public bool isHidden;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        static BuffDef[] buffDefs = new BuffDef[0];

        public static int buffCount => buffDefs.Length;

        // Each buff's index is its place in the list.
        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            buffDefs = newBuffDefs;
            for (int i = 0; i < newBuffDefs.Length; i++) newBuffDefs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffIndex FindBuffIndex(string buffName) => (BuffIndex)Array.FindIndex(buffDefs, d => d.name == buffName);
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
    }
}
