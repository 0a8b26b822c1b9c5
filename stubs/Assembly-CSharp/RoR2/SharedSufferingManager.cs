// Stand-in for the game: Shared Suffering's damage pools and the bodies each pool is dealt to.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SharedSufferingManager : MonoBehaviour
    {
        public float[] damagePools = new float[0];
        public List<CharacterBody>[] afflictedBodyPools = new List<CharacterBody>[0];
        public GameObject damageEffectPrefab;
        public Action onDamageDealt;

        // The game deals each pool to the bodies of its list here; the stand-in does nothing.
        public void DealDamage()
        {
        }
    }
}
