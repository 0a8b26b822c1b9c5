// Stand-in for the game: the global death event and the report it carries, and the events that a hit raises.
using System;
using UnityEngine;

namespace RoR2
{
    public class DamageReport
    {
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static Action<DamageReport> onCharacterDeathGlobal;

        // The game's on-hit effects; none are stood in.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
    }
}
