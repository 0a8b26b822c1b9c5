// Stand-in for the game: Mithrix's own super armor, which gives his body its buff when he deals damage and the run's Karma allows it.
using UnityEngine;

namespace RoR2
{
    public class BrotherSuperArmorController : MonoBehaviour
    {
        public BuffDef buffToApply;
        public int requiredKarma;
        public GameObject applicationEffectPrefab;
        public CharacterBody body;

        public void OnDamageDealtServer()
        {
            KarmaManager karma = KarmaManager.instance;
            if (karma && karma.IsKarmaEnabled() && karma.GetEffectiveKarma() >= requiredKarma) body.AddTimedBuff(buffToApply, 1f);
        }
    }
}
