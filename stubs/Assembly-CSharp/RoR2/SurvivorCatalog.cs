// Stand-in for the game: survivors, each with its body prefab, and their catalog, empty until SetSurvivorDefs fills it.
using System;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string cachedName;
        public string descriptionToken;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs) => survivorDefs = newSurvivorDefs;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => Array.Find(survivorDefs, s => s.bodyPrefab == body);
    }
}
