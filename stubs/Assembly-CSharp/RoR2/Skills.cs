// Stand-in for the game: skills and their catalog, skill slots (a ready skill sets its state on its state machine), a body's skill locator, skill families and their variants, and the user's loadouts.
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using RoR2.Skills;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public float baseRechargeInterval;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
    }

    // Empty until SetSkillDefs fills it.
    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs { get; private set; } = new SkillDef[0];

        public static void SetSkillDefs(SkillDef[] newSkillDefs) => allSkillDefs = newSkillDefs;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public string skillName;
        public int stock;

        public SkillDef skillDef => skillFamily && skillFamily.variants.Length > 0 ? skillFamily.variants[skillFamily.defaultVariantIndex].skillDef : null;

        // Refills the stock.
        public void Reset() => stock = skillDef ? skillDef.baseMaxStock : 0;

        // With stock left, the skill's state goes to its state machine and uses one.
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!def || stock <= 0) return false;
            EntityStateMachine esm = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            EntityState state = EntityStateCatalog.InstantiateState(ref def.activationState);
            if (!esm || state == null) return false;
            if (state is ISkillState skill) skill.activatorSkillSlot = this;
            esm.SetNextState(state);
            stock--;
            return true;
        }
    }

    // A body's skill slots and its passive.
    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public string keywordToken;
            public bool enabled;
            public string skillDescriptionToken;
        }

        public PassiveSkill passiveSkill;
        public GenericSkill secondary;
        public GenericSkill special;
    }

    // The chosen variant index of each skill family.
    public class Loadout
    {
        public readonly Dictionary<SkillFamily, uint> variantChoices = new Dictionary<SkillFamily, uint>();

        // A choice past the family's variants falls back to the family's default.
        public void EnforceValidity()
        {
            foreach (SkillFamily family in new List<SkillFamily>(variantChoices.Keys))
                if (variantChoices[family] >= family.variants.Length) variantChoices[family] = family.defaultVariantIndex;
        }
    }

    public class UserProfile
    {
        public Loadout loadout = new Loadout();
    }

    public class SaveSystem
    {
        public readonly Dictionary<string, UserProfile> loadedUserProfiles = new Dictionary<string, UserProfile>();
    }

    public static class PlatformSystems
    {
        public static SaveSystem saveSystem;
    }
}
