// Stand-in for the game: damage (DamageType, DamageTypeCombo, DamageInfo, procs) and the HealthComponent that takes it, with its shield, barrier, adaptive armor and healing.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        NonLethal = 1 << 0,
        BypassArmor = 1 << 1,
        BypassBlock = 1 << 5,
        VoidDeath = 1 << 16,
        BypassOneShotProtection = 1 << 20,
        LunarRuin = 1 << 30
    }

    public enum DamageTypeExtended : uint { }

    public enum DamageColorIndex : byte { Default, Void = 9 }

    public enum ProcType : uint { Backup }

    public struct ProcChainMask
    {
        public uint mask;

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;

        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool rejected;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient;
        public Vector3 position;
        public Vector3 force;
        public bool crit;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        public float fullCombinedHealth;
        public float shield;
        public float barrier;
        public float adaptiveArmorValue;

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;

        // The SyncVar setters act locally.
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        public float Networkbarrier { set => barrier = value; }

        public void Awake() => body = GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        // A hit that is not rejected lowers health (to no less than 1 when it is NonLethal); Expose,
        // when the body has it, is consumed for 350% of the attacker's damage more; on Eclipse 8 a
        // player-team body also gains PermanentCurse stacks in proportion to the share of its health
        // that the hit took.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !alive) return;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (body && attackerBody && body.HasBuff(RoR2Content.Buffs.MercExpose))
            {
                body.RemoveBuff(RoR2Content.Buffs.MercExpose);
                damageInfo.damage += attackerBody.damage * 3.5f;
            }
            health -= damageInfo.damage;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(1f, health);
            if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player && Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse8)
            {
                BuffDef curse = RoR2Content.Buffs.PermanentCurse;
                body.SetBuffCount(curse.buffIndex, body.GetBuffCount(curse) + (int)(damageInfo.damage / fullCombinedHealth * 40f));
            }
        }

        // Raises health by the amount, up to the full health, and gives what was healed.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            float before = health;
            health = Mathf.Min(health + amount, fullCombinedHealth);
            return health - before;
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default) => health = 0f;
    }
}
