// Stand-in for the game: the global death event and the report it carries, and the events that a hit raises
// (a Lunar Ruin hit adds a Lunar Ruin stack).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static Action<DamageReport> onCharacterDeathGlobal;

        // The game's on-hit effects; none are stood in.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            if (victimBody && (damageInfo.damageType.damageType & DamageType.LunarRuin) != 0)
                victimBody.AddTimedBuff(DLC2Content.Buffs.lunarruin, 5f);
        }
    }
}
