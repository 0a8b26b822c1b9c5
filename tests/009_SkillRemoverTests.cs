/*
 * Checks that the SkillRemover plugin takes listed skill variants out of their skill families once
 * the body catalog is ready. Family and Body put families on bodies through GenericSkill
 * components. Setting the body prefabs or calling RoR2Application.onLoad starts the removal. The
 * tests then read each family's variants, its default index and a saved loadout choice.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using SkillRemover;
using UnityEngine;
using Xunit;

public class SkillRemoverTests : PartTest
{
    static SkillDef Def(string name, string token)
    {
        var def = ScriptableObject.CreateInstance<SkillDef>();
        def.name = name;
        def.skillName = name;
        def.skillNameToken = token;
        return def;
    }

    static SkillFamily Family(string name, uint defaultIndex, params SkillDef[] defs)
    {
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = name;
        family.variants = defs.Select(d => new SkillFamily.Variant { skillDef = d }).ToArray();
        family.defaultVariantIndex = defaultIndex;
        return family;
    }

    static GameObject Body(params SkillFamily[] families)
    {
        var body = new GameObject("Body");
        foreach (SkillFamily f in families) body.AddComponent<GenericSkill>().skillFamily = f;
        return body;
    }

    static string[] Names(SkillFamily f) => f.variants.Select(v => v.skillDef.name).ToArray();

    [Fact]
    public void ListedVariantsLeaveTheirFamiliesWhenTheCatalogIsAvailable()
    {
        // Resetting availability makes the plugin wait; the later SetBodyPrefabs makes the catalog
        // available and starts the removal.
        BodyCatalog.availability = default;
        Load<SkillRemoverPlugin>();
        // No config is given, so B is removed by its token through the plugin's default list.
        SkillFamily fam = Family("Fam", 2, Def("A", "X_NAME"), Def("B", "COMMANDO_SPECIAL_ALT2_NAME"), Def("C", "Y_NAME"));
        var profile = new UserProfile();
        profile.loadout.variantChoices[fam] = 2;
        PlatformSystems.saveSystem = new SaveSystem();
        PlatformSystems.saveSystem.loadedUserProfiles["p"] = profile;

        // Both bodies share the family, yet the removal is logged once, not once per body.
        BodyCatalog.SetBodyPrefabs(new[] { Body(fam), Body(fam) });

        Assert.Equal(new[] { "A", "C" }, Names(fam));
        // Removing index 1 moves C from 2 to 1, so the default and the saved choice both drop by
        // one.
        Assert.Equal(1u, fam.defaultVariantIndex);
        Assert.Equal(1u, profile.loadout.variantChoices[fam]);
        Assert.Single(Lines(BepInEx.Logging.LogLevel.Info), "Removed B (COMMANDO_SPECIAL_ALT2_NAME) from Fam.");
        PlatformSystems.saveSystem = null;
    }

    [Fact]
    public void NamesMatchInAnyCaseFamiliesAreNeverEmptiedAndARemovedDefaultFallsToTheFirstKept()
    {
        SkillFamily fam = Family("Fam", 1, Def("A", "A_NAME"), Def("Gone", "G_NAME"), Def("C", "C_NAME"));
        SkillFamily all = Family("All", 0, Def("Gone2", "G2_NAME"), Def("Gone3", "G3_NAME"));
        BodyCatalog.SetBodyPrefabs(new[] { Body(fam, all) });
        // Names match either a variant's name or its token, ignoring case and the spaces around
        // each entry.
        Load<SkillRemoverPlugin>("[General]\nRemovedSkills = gone, g2_name ,GONE3\n");
        RoR2Application.onLoad();

        Assert.Equal(new[] { "A", "C" }, Names(fam));
        // The removed default Gone falls back to A, the first kept variant.
        Assert.Equal(0u, fam.defaultVariantIndex);
        // Every variant of All was listed, so the family is left whole rather than emptied.
        Assert.Equal(new[] { "Gone2", "Gone3" }, Names(all));
    }
}
