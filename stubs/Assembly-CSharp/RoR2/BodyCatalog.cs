// Stand-in for the game: the body catalog, empty until SetBodyPrefabs fills it; a body's index is its place in it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];

        public static ResourceAvailability availability;

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;

        public static int bodyCount => bodyPrefabs.Length;

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);

        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, p => p.name == bodyName);

        public static string GetBodyName(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex].name : null;

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            for (int i = 0; i < bodyPrefabs.Length; i++)
                if (bodyPrefabs[i].GetComponent<CharacterBody>() is CharacterBody body) body.bodyIndex = (BodyIndex)i;
            availability.MakeAvailable();
        }
    }
}
