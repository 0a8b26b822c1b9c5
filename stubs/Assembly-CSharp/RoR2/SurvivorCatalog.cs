// Stand-in for the game: survivors, each with its body prefab, and their catalog, empty until SetSurvivorDefs fills it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string cachedName;
        public string descriptionToken;
        public string displayNameToken;
    }

    public enum SurvivorIndex { None = -1 }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs) => survivorDefs = newSurvivorDefs;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => Array.Find(survivorDefs, s => s.bodyPrefab == body);

        // A survivor's index is its place in the catalog.
        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
            => (SurvivorIndex)Array.FindIndex(survivorDefs, d => d.bodyPrefab && BodyCatalog.FindBodyIndex(d.bodyPrefab.name) == bodyIndex);

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex)
            => survivorIndex >= 0 && (int)survivorIndex < survivorDefs.Length ? survivorDefs[(int)survivorIndex] : null;
    }
}
