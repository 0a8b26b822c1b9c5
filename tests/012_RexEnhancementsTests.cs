using System.Reflection;
using EntityStates.Treebot;
using EntityStates.Treebot.Weapon;
using RexEnhancements;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class RexEnhancementsTests : PartTest
{
    /// <summary>
    /// Turns off the new passive and both existing-skill changes, so REX's numbers and texts must
    /// stay as the game has them.
    /// </summary>
    const string Off = "[Passive]\nEnable New Passive = false\n[Existing Skills]\nEnable Convalescence Buff = false\nEnable Faster Harvest = false\n";
    readonly Language language = new Language();
    CharacterBody rex;
    SkillDef secondary;

    static T Asset<T>(string key) => Addressables.LoadAssetAsync<T>("RoR2/Base/Treebot/" + key).WaitForCompletion();

    /// <summary>
    /// Every body starts at 10 damage, 20 armor and 100 max health, so the given health sets the
    /// missing fraction; for example, 25 health leaves 75% missing.
    /// </summary>
    static CharacterBody Body(string name, float health)
    {
        var go = new GameObject(name);
        var body = go.AddComponent<CharacterBody>();
        body.baseNameToken = "TREEBOT_BODY_NAME";
        body.baseDamage = 10f;
        body.baseArmor = 20f;
        body.baseMaxHealth = 100f;
        go.AddComponent<HealthComponent>().health = health;
        return body;
    }

    // REX in the body catalog at 25 of 100 health, REX's prefab with a secondary skill, then the
    // part's start, the content loading and the game's onLoad.
    RexEnhancementsPlugin Start(string cfg = null)
    {
        rex = Body("TreebotBody", 25f);
        BodyCatalog.SetBodyPrefabs(new[] { rex.gameObject });
        rex.bodyIndex = BodyCatalog.FindBodyIndex("TreebotBody");
        secondary = ScriptableObject.CreateInstance<SkillDef>();
        secondary.skillDescriptionToken = "TREEBOT_SECONDARY_DESCRIPTION";
        secondary.keywordTokens = new[] { "KEYWORD_WEAK" };
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.variants = new[] { new SkillFamily.Variant { skillDef = secondary } };
        // These addressable assets are shared by every test, so their fields are reset before the
        // plug-in loads; otherwise a value written by an earlier test could satisfy a later
        // assert.
        var locator = Asset<GameObject>("TreebotBody.prefab").GetComponent<SkillLocator>();
        locator.passiveSkill.keywordToken = "KEYWORD_WEAK";
        locator.secondary = new GameObject("Secondary").AddComponent<GenericSkill>();
        locator.secondary.skillFamily = family;
        Asset<GameObject>("SyringeProjectile.prefab").GetComponent<ProjectileController>().procCoefficient = 1f;
        Asset<GameObject>("SyringeProjectileHealing.prefab").GetComponent<ProjectileController>().procCoefficient = 1f;
        Asset<SkillDef>("TreebotBodySonicBoom.asset").baseRechargeInterval = 5f;

        // Loading the content packs is what gives the Convalescence buff its index; onLoad then
        // runs with the prefab and skill family already in place.
        var plugin = Load<RexEnhancementsPlugin>(cfg);
        ContentManager.LoadContent();
        RoR2Application.onLoad();
        return plugin;
    }

    /// <summary>
    /// Each call makes a new GlobalEventManager and a new inflictor object; only the inflictor's
    /// name tells which projectile hit.
    /// </summary>
    void Hit(CharacterBody attacker, string inflictor)
        => new GameObject("Events").AddComponent<GlobalEventManager>().OnHitEnemy(
            new DamageInfo { attacker = attacker.gameObject, inflictor = new GameObject(inflictor) }, new GameObject("Victim"));

    int Stacks(CharacterBody body) => body.GetBuffCount(RexEnhancementsPlugin.curseCleanserBuff);

    public override void Dispose()
    {
        base.Dispose();
        // Nulling the private static provider list lets the next test's ContentManager.LoadContent
        // collect content packs afresh.
        typeof(ContentManager).GetField("collectContentPackProviders", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        Time.fixedDeltaTime = 0.02f;
    }

    /// <summary>
    /// Worked example at 25 of 100 health (75% missing): damage is 10 × (1 + 2 × 0.75) = 25 and
    /// armor is 20 + 10 × 0.75 = 27.5; with the passive off, both stay at base.
    /// </summary>
    [Theory]
    [InlineData("[Passive]\nMax Bonus Damage = 2\nMax Bonus Armor = 10\n", 25f, 27.5f)]
    [InlineData(Off, 10f, 20f)]
    public void PassiveRaisesRexsDamageAndArmorAsHealthFalls(string cfg, float damage, float armor)
    {
        Start(cfg);
        // Catalogued under another index, a body with REX's name is not REX.
        CharacterBody other = Body("Other", 25f);
        rex.RecalculateStats();
        other.RecalculateStats();
        Assert.Equal((damage, armor), (rex.damage, rex.armor));
        // Only REX's body index gets the bonus, even though the other body has the same name token
        // and health.
        Assert.Equal((10f, 20f), (other.damage, other.armor));
    }

    [Fact]
    public void PassiveTextReplacesTheKeywordAndSkillTextsAreOverridden()
    {
        Start();
        Assert.Equal("Adaptive Plating", language.GetLocalizedStringByToken("TREEBOT_PASSIVE_NAME"));
        Assert.Contains("50 armor</style> and deal up to <style=cIsDamage>+400% damage", language.GetLocalizedStringByToken("TREEBOT_PASSIVE_DESCRIPTION"));
        Assert.Contains("3x80% damage", language.GetLocalizedStringByToken("TREEBOT_PRIMARY_DESCRIPTION"));
        Assert.Contains("4000% damage", language.GetLocalizedStringByToken("TREEBOT_UTILITY_ALT1_DESCRIPTION"));
        // Overrides are per token: the body name token has no string here, so it comes back as
        // itself.
        Assert.Equal("TREEBOT_BODY_NAME", language.GetLocalizedStringByToken("TREEBOT_BODY_NAME"));
        // With the new passive on, the passive's keyword is cleared to an empty token.
        Assert.Equal("", Asset<GameObject>("TreebotBody.prefab").GetComponent<SkillLocator>().passiveSkill.keywordToken);
    }

    [Fact]
    public void WithoutTheNewPassiveTheOldTextAndKeywordStay()
    {
        Start(Off);
        Assert.Equal("Natural Toxins", language.GetLocalizedStringByToken("TREEBOT_PASSIVE_NAME"));
        Assert.Equal("KEYWORD_WEAK", Asset<GameObject>("TreebotBody.prefab").GetComponent<SkillLocator>().passiveSkill.keywordToken);
    }

    [Theory]
    [InlineData(null, 0.5f, 0.8f, 0.8f, 40f, 0.01f)]
    [InlineData("[Existing Skills]\nEnable Faster Harvest = false\nDIRECTIVE - Inject Proc Coefficient = 0.5\nDIRECTIVE - Inject Damage = 1.2\n"
        + "[Skills - Utility]\nBramble Volley Damage = 4\nDirective Disperse Cooldown = 3\n", 1f, 0.5f, 1.2f, 4f, 3f)]
    public void SkillsTakeTheirConfiguredValues(string cfg, float harvest, float proc, float inject, float bramble, float disperse)
    {
        Start(cfg);
        var seed = new TreebotFireFruitSeed { baseDuration = 1f };
        seed.OnEnter();
        // The damage coefficients are zeroed before each state is entered, so the asserted values
        // can only come from the plug-in writing them when the state starts.
        FireSyringe.damageCoefficient = 0f;
        new FireSyringe().OnEnter();
        FirePlantSonicBoom.damageCoefficient = 0f;
        new FirePlantSonicBoom().OnEnter();

        // With baseDuration 1, the default halves Harvest's duration to 0.5; with Faster Harvest
        // off, it stays at 1.
        Assert.Equal(harvest, seed.duration);
        Assert.Equal(proc, Asset<GameObject>("SyringeProjectile.prefab").GetComponent<ProjectileController>().procCoefficient);
        Assert.Equal(proc, Asset<GameObject>("SyringeProjectileHealing.prefab").GetComponent<ProjectileController>().procCoefficient);
        Assert.Equal(inject, FireSyringe.damageCoefficient);
        Assert.Equal(bramble, FirePlantSonicBoom.damageCoefficient);
        Assert.Equal(disperse, Asset<SkillDef>("TreebotBodySonicBoom.asset").baseRechargeInterval);
    }

    [Fact]
    public void ConvalescenceIsRegisteredThroughTheContentPackWithItsIcon()
    {
        Start();
        BuffDef buff = RexEnhancementsPlugin.curseCleanserBuff;
        Assert.Equal(("Convalescence", true, false), (buff.name, buff.canStack, buff.isDebuff));
        Assert.NotEqual(BuffIndex.None, buff.buffIndex);
        // The buff stacks, is not a debuff, got a real index through the content pack and carries
        // a 32-pixel-wide icon.
        Assert.Equal(32, buff.iconSprite.texture.width);
    }

    [Fact]
    public void ListedHitsGrantConvalescenceAndEveryFourthMortarHit()
    {
        Start();
        CharacterBody other = Body("Other", 25f);
        Hit(rex, "TreebotFruitSeed(Clone)");
        Hit(other, "TreebotFruitSeed(Clone)");
        // Only a hit whose attacker is REX grants a stack; the same seed hit from another body
        // grants none.
        Assert.Equal((1, 0), (Stacks(rex), Stacks(other)));
        // Mortar hits are counted: three add nothing, and the fourth adds the second stack.
        for (int i = 0; i < 3; i++) Hit(rex, "TreebotMortarRain(Clone)");
        Assert.Equal(1, Stacks(rex));
        Hit(rex, "TreebotMortarRain(Clone)");
        Assert.Equal(2, Stacks(rex));
    }

    [Fact]
    public void ConvalescenceStacksRunOutOnTheirTimer()
    {
        Start();
        Hit(rex, "TreebotFlower2Projectile(Clone)");
        Hit(rex, "TreebotMortar2(Clone)");
        // A one-second fixed step lets the step counts below be read as seconds.
        Time.fixedDeltaTime = 1f;
        // 9 s, then 9 x 0.815 s: 16.3 s; the first stack's tier is 10 s.
        EngineLoop.Run(7);
        Assert.Equal(1, Stacks(rex));
        EngineLoop.Run(10);
        Assert.Equal(0, Stacks(rex));
        // Once the last stack runs out, the controller component is removed from the body.
        Assert.Null(rex.GetComponent<RexEnhancementsPlugin.ConvalescenceController>());
    }

    [Fact]
    public void ConvalescenceReducesCurse()
    {
        Start();
        rex.cursePenalty = 2f;
        Hit(rex, "TreebotFruitSeed(Clone)");
        // A cursePenalty of 2 gives 100 / 2 = 50 max health; with one stack, 42.5 cursed health
        // remains, so max health is 57.5 and the penalty is recomputed as 100 / 57.5 ≈ 1.739.
        rex.RecalculateStats();
        // The 50 cursed health keeps 85%.
        Assert.Equal(57.5f, rex.maxHealth, 3);
        Assert.Equal(100f / 57.5f, rex.cursePenalty, 3);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(Off, false)]
    public void ConvalescenceKeywordAndDescriptionSuffixes(string cfg, bool enabled)
    {
        Start(cfg);
        // Raising onLoad a second time must not add the keyword again: the token list is asserted
        // to hold KEYWORD_CONVALESCENCE exactly once.
        RoR2Application.onLoad();
        Assert.Equal(enabled, language.GetLocalizedStringByToken("TREEBOT_SECONDARY_DESCRIPTION").EndsWith("Each hit grants Convalescence.</style>"));
        Assert.Equal(enabled, language.GetLocalizedStringByToken("TREEBOT_SECONDARY_ALT1_DESCRIPTION").EndsWith("Every 4 hits grants Convalescence.</style>"));
        Assert.Equal(enabled ? new[] { "KEYWORD_WEAK", "KEYWORD_CONVALESCENCE" } : new[] { "KEYWORD_WEAK" }, secondary.keywordTokens);
        if (enabled) Assert.Contains("Reduces current <style=cIsHealth>Curse</style> by 15% per stack", language.GetLocalizedStringByToken("KEYWORD_CONVALESCENCE"));
        Hit(rex, "TreebotFruitSeed(Clone)");
        // With the Convalescence change off, a seed hit from REX grants no stack.
        Assert.Equal(enabled ? 1 : 0, Stacks(rex));
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        RexEnhancementsPlugin plugin = Start();
        Object.Destroy(plugin);
        // Unity destroys the component only at the end of the frame, so one frame runs before the
        // checks.
        EngineLoop.Frame();
        rex.RecalculateStats();
        Assert.Equal(10f, rex.damage);
        Assert.Equal("TREEBOT_PASSIVE_NAME", language.GetLocalizedStringByToken("TREEBOT_PASSIVE_NAME"));
        // The cooldown is set back to 5 s and onLoad is raised again; if it stays at 5, the
        // plug-in's onLoad handler is gone. The ?. covers onLoad having no handlers left.
        Asset<SkillDef>("TreebotBodySonicBoom.asset").baseRechargeInterval = 5f;
        RoR2Application.onLoad?.Invoke();
        Assert.Equal(5f, Asset<SkillDef>("TreebotBodySonicBoom.asset").baseRechargeInterval);
    }
}
