/*
 * Makes the skills named in a comma-separated config list unselectable by removing their variants
 * from every skill family reachable from body prefabs. RemoveSkills is hooked to both body-catalog
 * availability and application load, so it can run twice; on the later pass the variants are
 * already gone and nothing changes. When anything is removed, every loaded user profile's loadout
 * is re-validated. The static done flag only keeps the "nothing found" message from repeating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SkillRemover
{
    [BepInPlugin("custom.SkillRemover", "SkillRemover", "1.0.0")]
    public class SkillRemoverPlugin : BaseUnityPlugin
    {
        const string DefaultList = "COMMANDO_SPECIAL_ALT2_NAME, HUNTRESS_SECONDARY_ALT_NAME, MAGE_UTILITY_ALT_NAME, TREEBOT_UTILITY_ALT2_NAME, CROCO_SPECIAL_ALT_NAME";
        internal static ManualLogSource Log;
        static ConfigEntry<string> removedSkills;
        /// <summary>
        /// Set after the first completed pass; it only gates the "no listed skills found" log.
        /// </summary>
        static bool done;

        void Awake()
        {
            Log = Logger;
            removedSkills = Config.Bind("General", "RemovedSkills", DefaultList,
                "Skills that can't be selected, separated by commas. Use the skill's name token or its SkillDef name. "
                + "Default: Sabotage (Commando), Laser Cyclone (Huntress), Tectonic Blast (Artificer), Proliferation (REX) and Cloying Breath (Acrid).");
            BodyCatalog.availability.CallWhenAvailable(RemoveSkills);
            RoR2Application.onLoad += RemoveSkills;
        }

        static void RemoveSkills()
        {
            try
            {
                // A value like " a, ,B " becomes {"a","B"}, matched case-insensitively; a null or
                // blank value yields an empty set and an early return.
                var names = new HashSet<string>((removedSkills.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
                if (names.Count == 0)
                    return;
                // A set, so a family shared by several bodies or slots is edited once.
                var families = new HashSet<SkillFamily>();
                foreach (GameObject prefab in BodyCatalog.allBodyPrefabs)
                {
                    if (!prefab)
                        continue;
                    foreach (GenericSkill component in prefab.GetComponents<GenericSkill>())
                    {
                        if (component && component.skillFamily)
                            families.Add(component.skillFamily);
                    }
                }
                int removed = 0;
                foreach (SkillFamily family in families)
                {
                    // Families with fewer than two variants are skipped, so a slot's only skill is
                    // never removed.
                    if (family.variants == null || family.variants.Length < 2)
                        continue;
                    // Clamped so an out-of-range default index cannot throw; an index of 5 with 3
                    // variants picks variants[2].
                    SkillFamily.Variant defaultVariant = family.variants[Mathf.Clamp((int)family.defaultVariantIndex, 0, family.variants.Length - 1)];
                    List<SkillFamily.Variant> keep = new List<SkillFamily.Variant>();
                    List<SkillDef> gone = new List<SkillDef>();
                    foreach (SkillFamily.Variant variant in family.variants)
                    {
                        SkillDef def = variant.skillDef;
                        // A variant is removed if its name token, skillName or asset name is
                        // listed; ?? "" keeps null names out of the lookup.
                        if (def && (names.Contains(def.skillNameToken ?? "") || names.Contains(def.skillName ?? "") || names.Contains(def.name ?? "")))
                            gone.Add(def);
                        else
                            keep.Add(variant);
                    }
                    // Skipping when keep is empty leaves at least one variant even if every
                    // variant is listed.
                    if (gone.Count == 0 || keep.Count == 0)
                        continue;
                    family.variants = keep.ToArray();
                    // IndexOf gives -1 when the default was removed, and Max maps that to 0. For
                    // [A,B,C] with default B and B removed, keep is [A,C] and the index becomes 0;
                    // with default C it becomes 1.
                    family.defaultVariantIndex = (uint)Mathf.Max(0, keep.IndexOf(defaultVariant));
                    foreach (SkillDef def in gone)
                    {
                        Log.LogInfo("Removed " + def.name + " (" + def.skillNameToken + ") from " + family.name + ".");
                        removed++;
                    }
                }
                // Profiles are only touched when this pass changed a family.
                if (removed > 0)
                    FixLoadedProfiles();
                else if (!done)
                    Log.LogInfo("No listed skills found to remove.");
                done = true;
            }
            catch (Exception e)
            {
                // Failures are logged instead of thrown back into the catalog or load callback.
                Log.LogError("Removing skills: " + e);
            }
        }

        static void FixLoadedProfiles()
        {
            try
            {
                // Returns when no save system exists yet.
                if (PlatformSystems.saveSystem == null)
                    return;
                foreach (UserProfile profile in PlatformSystems.saveSystem.loadedUserProfiles.Values)
                {
                    if (profile != null && profile.loadout != null)
                        profile.loadout.EnforceValidity();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Checking loadouts: " + e.Message);
            }
        }
    }
}
