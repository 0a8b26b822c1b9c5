// Stand-in for the game: damage (DamageType, DamageTypeCombo, DamageInfo) and the HealthComponent that takes it, with its shield and barrier.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        BypassArmor = 1 << 1,
        BypassBlock = 1 << 5,
        VoidDeath = 1 << 16,
        BypassOneShotProtection = 1 << 20
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool rejected;
        public DamageTypeCombo damageType;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        public float fullCombinedHealth;
        public float shield;
        public float barrier;

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;

        // The SyncVar setters act locally.
        public float Networkshield { set => shield = value; }
        public float Networkbarrier { set => barrier = value; }

        public void Awake() => body = GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        // A hit that is not rejected lowers health; on Eclipse 8 a player-team body also gains
        // PermanentCurse stacks in proportion to the share of its health that the hit took.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !alive) return;
            health -= damageInfo.damage;
            if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player && Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse8)
            {
                BuffDef curse = RoR2Content.Buffs.PermanentCurse;
                body.SetBuffCount(curse.buffIndex, body.GetBuffCount(curse) + (int)(damageInfo.damage / fullCombinedHealth * 40f));
            }
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) => health = 0f;
    }
}
