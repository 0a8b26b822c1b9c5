// Stand-in for the ItemQualities mod: its content, the quality printers' and the Quality Scrapper's
// spawn cards and networked prefabs. The mod's assets are not shipped: each is empty until a test
// or a run fills it.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItemQualities
{
    public static class ItemQualitiesContent
    {
        public static class SpawnCards
        {
            public static InteractableSpawnCard QualityDuplicator, QualityDuplicatorLarge, QualityDuplicatorMilitary, QualityDuplicatorWild;

            public static List<InteractableSpawnCard> AllSpawnCards { get; } = new List<InteractableSpawnCard>();
        }

        public static class NetworkedPrefabs
        {
            public static GameObject QualityScrapper;
        }
    }
}
