/*
 * Checks the MiscellaneousBuffs plug-in by building bodies, skill states, pickups and projectiles
 * in code, booting the plug-in and the game, and asserting on the scaled values and buffs that
 * result. The constructor resets the plug-in's private once-per-session flags by reflection and
 * fills the body catalog with nine named bodies, so Body can resolve body indices from names. Boot
 * keeps the game's order: load the plug-in, load content, fill the buff catalog, then run onLoad.
 * Each test then calls entity-state hooks such as OnEnter, OnExit and FixedUpdate directly, or
 * steps EngineLoop, and compares the numbers before and after. Dispose undoes the static catalogs,
 * language hooks, network flag and buff flags the tests change.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Acolyte.Backpack;
using EntityStates.Acolyte.Weapon;
using EntityStates.Drifter;
using EntityStates.Railgunner.Weapon;
using EntityStates.Seeker;
using EntityStates.Toolbot;
using HarmonyLib;
using MiscellaneousBuffs;
using OverexposedMercenary;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

public class MiscellaneousBuffsTests : PartTest
{
    static readonly string[] bodyNames = { "ToolbotBody", "RailgunnerBody", "MageBody", "ChefBody", "FalseSonBody", "MercBody", "AcolyteBody", "HuntressBody", "DrifterBody" };
    /// <summary>
    /// Fresh objects for each test instance, in the order of bodyNames, so bodies[0] is
    /// ToolbotBody, bodies[7] is HuntressBody and bodies[8] is DrifterBody.
    /// </summary>
    readonly GameObject[] bodies = bodyNames.Select(n => new GameObject(n)).ToArray();

    public MiscellaneousBuffsTests()
    {
        // The part's own once-per-session state, which another test's game load may have spent.
        SetStatic("loadChangesApplied", false);
        SetStatic("r2Looked", false);
        BodyCatalog.SetBodyPrefabs(bodies);
        // Stacking is enabled so the False Son test can hold five lunarruin stacks at once.
        DLC2Content.Buffs.lunarruin.canStack = true;
        // These items get item indices here so the inventories in the Mercenary and Nkuhana's
        // Favor tests can hold them.
        RoR2Content.Items.ShieldOnly.itemIndex = (ItemIndex)40;
        DLC4Content.Items.ConvertHealingToAttackSpeed.itemIndex = (ItemIndex)41;
    }

    static void SetStatic(string field, object value) => typeof(MiscellaneousBuffsPlugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    public override void Dispose()
    {
        Language.currentLanguage = null;
        Language.onCurrentLanguageChanged = null;
        CharacterBody.onBodyStartGlobal = null;
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        SkillCatalog.SetSkillDefs(new SkillDef[0]);
        ProjectileCatalog.SetProjectilePrefabs(new GameObject[0]);
        // The Palm Blast test turns the server off to act as a client; this puts it back on.
        NetworkServer.active = true;
        // The Artificer test marks lunarruin as a debuff; this resets the flag.
        DLC2Content.Buffs.lunarruin.isDebuff = false;
        LanguageAPI.overlays.Clear();
        base.Dispose();
    }

    // The plug-in loaded and the game loaded (content, then onLoad).
    void Boot()
    {
        Load<MiscellaneousBuffsPlugin>();
        ContentManager.LoadContent();
        // The game's own buffs in the catalog too, after the part's Hearty Meal.
        var meal = (BuffDef)typeof(MiscellaneousBuffsPlugin).GetField("chefFeastBuff", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        BuffCatalog.SetBuffDefs(new[] { meal, DLC2Content.Buffs.HiddenRejectAllDamage, DLC2Content.Buffs.lunarruin, DLC2Content.Buffs.ChakraBuff, RoR2Content.Buffs.MercExpose, RoR2Content.Buffs.PowerBuff });
        // onLoad comes last, after content and buffs are in their catalogs, just as when the game
        // loads.
        RoR2Application.onLoad?.Invoke();
    }

    CharacterBody Body(string name, TeamIndex team = TeamIndex.Player)
    {
        var go = new GameObject(name);
        var body = go.AddComponent<CharacterBody>();
        // Names missing from the catalog, such as SeekerBody and Lemurian, get whatever index
        // FindBodyIndex returns for an unknown name.
        body.bodyIndex = BodyCatalog.FindBodyIndex(name);
        go.AddComponent<TeamComponent>().teamIndex = team;
        // Every body starts with 100 health, a team and a state machine, so states and damage can
        // be tried on it at once.
        go.AddComponent<HealthComponent>().health = 100f;
        go.AddComponent<EntityStateMachine>();
        return body;
    }

    /// <summary>
    /// The state is bound to the body's machine without being entered, so each test decides when
    /// OnEnter, FixedUpdate and OnExit run.
    /// </summary>
    static T State<T>(CharacterBody body) where T : EntityState, new() => new T { outer = body.GetComponent<EntityStateMachine>() };

    static SkillDef Skill(string token, float cooldown)
    {
        var def = ScriptableObject.CreateInstance<SkillDef>();
        def.skillNameToken = token;
        def.baseRechargeInterval = cooldown;
        return def;
    }

    /// <summary>
    /// Wraps the skill in a one-variant family on a GenericSkill, so the body carries it the same
    /// way a game body would.
    /// </summary>
    static void GiveSkill(GameObject body, SkillDef def)
    {
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
        body.AddComponent<GenericSkill>().skillFamily = family;
    }

    [Fact]
    public void DescriptionsAreRebuiltFromTheOriginalOnEachLanguageChange()
    {
        var en = new Language { name = "en" };
        en.SetStringByToken("TOOLBOT_SPECIAL_ALT_DESCRIPTION", "Gain 100 armor.");
        Language.currentLanguage = en;
        Boot();
        Language.onCurrentLanguageChanged();
        Language.onCurrentLanguageChanged();
        // Two language changes from an original of 100 give 200 rather than 400, so each change
        // rebuilds the text from the original and does not double the previous result.
        Assert.Equal("Gain 200 armor.", en.GetLocalizedStringByToken("TOOLBOT_SPECIAL_ALT_DESCRIPTION"));
        // A fresh load of the language's texts becomes the new original.
        en.SetStringByToken("TOOLBOT_SPECIAL_ALT_DESCRIPTION", "Gain 100 armor.");
        Language.onCurrentLanguageChanged();
        // After the text is reset to 100, one more change gives 200 again, not the 100 of the
        // first original.
        Assert.Equal("Gain 200 armor.", en.GetLocalizedStringByToken("TOOLBOT_SPECIAL_ALT_DESCRIPTION"));
        // The Hearty Meal's tooltip tokens, as LookingGlass names them.
        Assert.Equal("Hearty Meal", en.GetLocalizedStringByToken("LG_TOKEN_NAME_MiscBuffsChefFeast"));
        Assert.Equal("Increases damage by <style=cIsDamage>+100%</style>.", en.GetLocalizedStringByToken("LG_TOKEN_DESCRIPTION_MiscBuffsChefFeast"));
    }

    /// <summary>
    /// A Harmony postfix on GetLocalizedStringByToken that always returns 100 armor for this token,
    /// as if another mod supplied the text.
    /// </summary>
    static void ServedByAnotherMod(ref string __result, string token)
    {
        if (token == "TOOLBOT_SPECIAL_ALT_DESCRIPTION") __result = "Gain 100 armor.";
    }

    [Fact]
    public void ADescriptionServedByAnotherModGetsOneR2ApiOverlay()
    {
        new Harmony("tests").Patch(AccessTools.Method(typeof(Language), "GetLocalizedStringByToken"),
            postfix: new HarmonyMethod(typeof(MiscellaneousBuffsTests), nameof(ServedByAnotherMod)));
        Language.currentLanguage = new Language { name = "en" };
        Load<MiscellaneousBuffsPlugin>(null, typeof(LanguageAPI).Assembly);
        Language.onCurrentLanguageChanged();
        Language.onCurrentLanguageChanged();
        // Despite two language changes, exactly one overlay is added, holding the doubled text for
        // "en".
        var overlay = Assert.Single(LanguageAPI.overlays);
        Assert.Equal(("TOOLBOT_SPECIAL_ALT_DESCRIPTION", "Gain 200 armor.", "en"), (overlay.key, overlay.value, overlay.language));
    }

    [Fact]
    public void WarnsWhenOverexposedMercenaryIsStillInstalled()
    {
        // Loading the OverexposedMercenary assembly alongside the plug-in is enough to trigger the
        // warning.
        Load<MiscellaneousBuffsPlugin>(null, typeof(OverexposedMercenaryPlugin).Assembly);
        Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith("The OverexposedMercenary mod is still installed."));
    }

    [Fact]
    public void GameLoadSetsTheCooldownsOnce()
    {
        var blink = Skill("HUNTRESS_UTILITY_NAME", 7f);
        GiveSkill(bodies[7], blink);
        var slam = Skill("DRIFTER_UTILITY_ALT_NAME", 8f);
        GiveSkill(bodies[8], slam);
        // Both bag skills share the same token but start at different cooldowns, 8 and 6.
        SkillDef bag = Skill("DRIFTER_UTILITY_ALT_A_NAME", 8f), otherBag = Skill("DRIFTER_UTILITY_ALT_A_NAME", 6f);
        SkillDef roll = Skill("CHEF_UTILITY_NAME", 10f), oil = Skill("CHEF_UTILITY_ALT_NAME", 10f);
        SkillCatalog.SetSkillDefs(new[] { blink, slam, bag, otherBag, roll, oil });
        Boot();
        // Blink is set back to 7 and onLoad runs a second time, so its final value shows the
        // second load changes nothing.
        blink.baseRechargeInterval = 7f;
        RoR2Application.onLoad();
        // The results are blink 7, slam 8 to 4, bag 8 to 4, the other bag keeping 6, and roll and
        // oil each 10 to 5.
        Assert.Equal(new[] { 7f, 4f, 4f, 6f, 5f, 5f }, new[] { blink, slam, bag, otherBag, roll, oil }.Select(s => s.baseRechargeInterval));
    }

    [Fact]
    public void GameLoadScalesStaticCoefficientsBodiesAndProjectiles()
    {
        UnseenHand.fistDamageCoefficient = 6f;
        EntityStates.LilReaper.Weapon.SoulStorm.projectileDamageCoefficient = 1f;
        EntityStates.LilReaper.Weapon.ReactivateSoulStorm.projectileDamageCoefficient = 1f;
        var toolbot = bodies[0].AddComponent<CharacterBody>();
        toolbot.baseMaxHealth = 200f;
        toolbot.levelMaxHealth = 60f;
        var stakes = new GameObject("LunarStakes");
        var lightning = stakes.AddComponent<LunarStakesLightningController>();
        lightning.childDamageCoefficient = 1.5f;
        var plasma = new GameObject("MageLightningboltBasic");
        var explosion = plasma.AddComponent<ProjectileExplosion>();
        explosion.blastRadius = 6f;
        var field = new GameObject("RailgunnerMineAltDetonated");
        var ward = field.AddComponent<BuffWard>();
        ward.radius = 10f;
        var zone = new GameObject("Zone");
        zone.transform.SetParent(field.transform);
        zone.AddComponent<SlowDownProjectiles>();
        var sphere = zone.AddComponent<SphereCollider>();
        sphere.radius = 10f;
        ProjectileCatalog.SetProjectilePrefabs(new[] { stakes, plasma, field });
        var vanilla = new GameObject("Vanilla").AddComponent<CharacterBody>();
        var modded = new GameObject("Modded").AddComponent<CharacterBody>();
        vanilla.baseDamage = modded.baseDamage = 12f;
        modded.levelDamage = 2.4f;
        // Only the survivor from a pack other than RoR2.BaseContent is scaled: the vanilla body
        // keeps 12 base damage, while the modded one goes from 12 to 19.2 and its per-level damage
        // from 2.4 to 3.84, both times 1.6.
        Pack("RoR2.BaseContent", vanilla, vanilla);
        Pack("SomeMod", modded, modded);
        Boot();
        // The fist goes from 6 to 9, Soul Storm from 1 to 4, the reactivated Soul Storm from 1 to
        // 7.5, the Toolbot's health from 200 and 60 to 300 and 90, the stakes' child damage from
        // 1.5 to 9, the blast radius from 6 to 18, and the field's ward and sphere from 10 to 20.
        Assert.Equal(9f, UnseenHand.fistDamageCoefficient);
        Assert.Equal(4f, EntityStates.LilReaper.Weapon.SoulStorm.projectileDamageCoefficient);
        Assert.Equal(7.5f, EntityStates.LilReaper.Weapon.ReactivateSoulStorm.projectileDamageCoefficient);
        Assert.Equal((300f, 90f), (toolbot.baseMaxHealth, toolbot.levelMaxHealth));
        Assert.Equal(9f, lightning.childDamageCoefficient, 4);
        Assert.Equal(18f, explosion.blastRadius);
        Assert.Equal((20f, 20f), (ward.radius, sphere.radius));
        Assert.Equal(12f, vanilla.baseDamage);
        Assert.Equal(19.2f, modded.baseDamage, 4);
        Assert.Equal(3.84f, modded.levelDamage, 4);
    }

    /// <summary>
    /// Each survivor's body becomes a SurvivorDef in a content pack with the given identifier. The
    /// provider is added to collectContentPackProviders, so the pack is loaded by
    /// ContentManager.LoadContent during Boot.
    /// </summary>
    static void Pack(string id, params CharacterBody[] survivors)
    {
        var pack = new ContentPack { identifier = id };
        pack.survivorDefs.Add(survivors.Select(b =>
        {
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.bodyPrefab = b.gameObject;
            return def;
        }).ToArray());
        ContentManager.collectContentPackProviders += add => add(new Provider(pack));
    }

    /// <summary>
    /// Loads nothing of its own; generating the pack only copies the prepared pack into the output.
    /// </summary>
    class Provider : IContentPackProvider
    {
        readonly ContentPack pack;
        public Provider(ContentPack pack) => this.pack = pack;
        public string identifier => pack.identifier;
        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    [Fact]
    public void ChefFoodHealsFiveTimesOnceAndGivesTheHeartyMeal()
    {
        Boot();
        var chef = Body("ChefBody");
        var collider = chef.gameObject.AddComponent<Collider>();
        var meal = new GameObject("ChefFoodPickup(Clone)");
        meal.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
        var food = new GameObject("Pickup");
        food.transform.SetParent(meal.transform);
        var pickup = food.AddComponent<HealthPickup>();
        pickup.flatHealing = 4f;
        pickup.fractionalHealing = 0.08f;
        pickup.teamFilter = meal.AddComponent<TeamFilter>();
        pickup.teamFilter.teamIndex = TeamIndex.Player;
        // The pickup is touched twice, yet its healing is multiplied only once: flat 4 becomes 20
        // and fraction 0.08 becomes 0.4, five times each.
        pickup.OnTriggerStay(collider);
        pickup.OnTriggerStay(collider);
        Assert.Equal(20f, pickup.flatHealing);
        Assert.Equal(0.4f, pickup.fractionalHealing, 4);
        chef.baseDamage = 12f;
        chef.RecalculateStats();
        // The Hearty Meal doubles damage: a base of 12 becomes 24.
        Assert.Equal(24f, chef.damage);
        // The meal counted two ingredients from its size: 5 s each.
        EngineLoop.Run(1, 9.9f);
        chef.RecalculateStats();
        Assert.Equal(24f, chef.damage);
        // 9.9 s plus 0.2 s is 10.1 s, just past the meal's 10 s, so damage drops back to 12.
        EngineLoop.Run(1, 0.2f);
        chef.RecalculateStats();
        Assert.Equal(12f, chef.damage);
    }

    [Fact]
    public void ChefDropsAMealEveryTwentySeconds()
    {
        var prefab = new GameObject("ChefFoodPickup");
        prefab.AddComponent<TeamFilter>();
        new GameObject("Pickup").AddComponent<HealthPickup>().transform.SetParent(prefab.transform);
        Addressables.Register("Chef/ChefFoodPickup", prefab);
        Boot();
        var chef = Body("ChefBody", TeamIndex.Monster);
        // The ChefFoodPickup prefab is registered above so the plug-in can spawn it. After 999
        // frames there is still no meal; the first one appears within the next two frames.
        EngineLoop.Run(999);
        Assert.Null(GameObject.Find("ChefFoodPickup(Clone)"));
        EngineLoop.Run(2);
        var meal = GameObject.Find("ChefFoodPickup(Clone)");
        var pickup = meal.GetComponentInChildren<HealthPickup>();
        // The dropped meal has scale 1.5, the prefab's unscaled healing of 4 and 0.08, and the
        // chef's Monster team.
        Assert.Equal((1.5f, 4f, 0.08f, TeamIndex.Monster), (meal.transform.localScale.x, pickup.flatHealing, pickup.fractionalHealing, meal.GetComponent<TeamFilter>().teamIndex));
    }

    [Fact]
    public void HarvestFruitHealsTwiceMaxHealth()
    {
        Boot();
        var fruit = new GameObject("TreebotFruitPack(Clone)");
        var pickup = new GameObject("Pickup").AddComponent<HealthPickup>();
        pickup.transform.SetParent(fruit.transform);
        pickup.fractionalHealing = 0.25f;
        // A null collider is passed, and the fruit's 0.25 of max health still becomes 2, eight
        // times as much.
        pickup.OnTriggerStay(null);
        Assert.Equal(2f, pickup.fractionalHealing);
    }

    [Fact]
    public void GlazeKeepsChefInvincibleOneSecondPastItsEnd()
    {
        Boot();
        var chef = Body("ChefBody");
        var glaze = State<EntityStates.Chef.Glaze>(chef);
        glaze.OnEnter();
        Assert.True(chef.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        glaze.OnExit();
        // After 45 frames past OnExit the Glaze's invincibility still holds; 10 frames later it is
        // gone.
        EngineLoop.Run(45);
        Assert.True(chef.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        EngineLoop.Run(10);
        Assert.False(chef.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
    }

    [Fact]
    public void LaserOfTheFatherLastsLongerAndIsInvincibleUntilItsEnd()
    {
        Boot();
        var falseSon = Body("FalseSonBody");
        var laser = State<EntityStates.FalseSon.LaserFatherCharged>(falseSon);
        laser.duration = 4f;
        laser.OnEnter();
        // A duration of 4 becomes 6, and the aim timer is set to the same 6.
        Assert.Equal((6f, 6f), (laser.duration, falseSon.aimTimer));
        Assert.True(falseSon.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        laser.OnExit();
        Assert.False(falseSon.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
    }

    [Fact]
    public void SoulSpiralGivesTwoSecondsOfInvincibility()
    {
        Boot();
        var seeker = Body("SeekerBody");
        State<SoulSpiral>(seeker).OnEnter();
        Assert.True(seeker.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        // Soul Spiral's invincibility is gone 101 frames after OnEnter.
        EngineLoop.Run(101);
        Assert.False(seeker.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
    }

    [Fact]
    public void PalmBlastIsBiggerStrongerFasterAndGoesFurther()
    {
        Boot();
        var palm = new GameObject("Palm").AddComponent<PalmBlastProjectileController>();
        palm.healRadius = 10f;
        palm.healingToApply = 100f;
        palm.projectileOverlap = palm.gameObject.AddComponent<ProjectileOverlapAttack>();
        palm.projectileOverlap.damageCoefficient = 4f;
        palm.projectileSimple = palm.gameObject.AddComponent<ProjectileSimple>();
        palm.projectileSimple.lifetime = 2f;
        palm.finalProjectileSpeed = 40f;
        palm.Init();
        // The scale becomes 3.5, and the heal radius, healing and damage coefficient are
        // multiplied by it: 10 to 35, 100 to 350 and 4 to 14. The final speed goes from 40 to 60,
        // the forward speed is set to the same 60, and the lifetime goes from 2 to 25.
        Assert.Equal((3.5f, 35f, 350f, 14f), (palm.transform.localScale.x, palm.healRadius, palm.healingToApply, palm.projectileOverlap.damageCoefficient));
        Assert.Equal((60f, 60f, 25f), (palm.finalProjectileSpeed, palm.projectileSimple.desiredForwardSpeed, palm.projectileSimple.lifetime));
        // A client's copy is sized from the owner's Chakra stacks.
        NetworkServer.active = false;
        var seeker = Body("SeekerBody");
        seeker.AddBuff(DLC2Content.Buffs.ChakraBuff);
        seeker.SetBuffCount(DLC2Content.Buffs.ChakraBuff.buffIndex, 2);
        var copy = new GameObject("PalmCopy").AddComponent<PalmBlastProjectileController>();
        copy.projectileSize = 1f;
        copy.bonusProjectileSizePerStack = 0.5f;
        var controller = copy.gameObject.AddComponent<ProjectileController>();
        controller.owner = seeker.gameObject;
        controller.Start();
        // Size 1 plus 0.5 for each of 2 Chakra stacks is 2, and 2 times 3.5 is 7.
        Assert.Equal(7f, copy.transform.localScale.x);
    }

    [Fact]
    public void UnseenHandTeleportsSeekerThenFiresAfterTheDelay()
    {
        Boot();
        var seeker = Body("SeekerBody");
        seeker.gameObject.AddComponent<InputBankTest>();
        var hand = State<UnseenHand>(seeker);
        hand.goodPlacement = true;
        hand.areaIndicatorInstance = new GameObject("Indicator");
        hand.areaIndicatorInstance.transform.position = new Vector3(10, 0, 0);
        hand.FixedUpdate();
        // The first FixedUpdate moves the Seeker to the indicator's position at (10, 0, 0).
        Assert.Equal(new Vector3(10, 0, 0), seeker.transform.position);
        for (int i = 0; i < 4; i++) hand.FixedUpdate();
        Assert.False(hand.skillReleased);
        hand.FixedUpdate();
        // Four more updates leave the skill unreleased; the sixth update in all releases it.
        Assert.True(hand.skillReleased);
    }

    [Fact]
    public void FalseSonCapsLunarRuinAndRefreshesItAtTheCap()
    {
        Boot();
        var falseSon = Body("FalseSonBody");
        var victim = Body("Lemurian", TeamIndex.Monster);
        var dot = new InflictDotInfo { victimObject = victim.gameObject, attackerObject = falseSon.gameObject, dotIndex = DotController.DotIndex.LunarRuin, duration = 5f };
        for (int i = 0; i < 7; i++) DotController.InflictDot(ref dot);
        // Seven applications leave five DoT stacks on the victim.
        Assert.Equal(5, DotController.FindDotController(victim.gameObject).dotStackList.Count);
        for (int i = 0; i < 5; i++) victim.AddTimedBuff(DLC2Content.Buffs.lunarruin, 1f);
        var hit = new DamageInfo { attacker = falseSon.gameObject, damageType = DamageType.LunarRuin };
        GlobalEventManager manager = new GameObject("Events").AddComponent<GlobalEventManager>();
        manager.ProcessHitEnemy(hit, victim.gameObject);
        // A Lunar Ruin hit on a victim already at five stacks keeps the count at five and leaves
        // the hit's damage type unchanged.
        Assert.Equal(5, victim.GetBuffCount(DLC2Content.Buffs.lunarruin));
        Assert.Equal(DamageType.LunarRuin, hit.damageType.damageType);
        // Refreshed to 5 s: they outlast their first second.
        EngineLoop.Run(100);
        Assert.Equal(5, victim.GetBuffCount(DLC2Content.Buffs.lunarruin));
    }

    [Fact]
    public void PowerModeGivesTwoHundredArmor()
    {
        // The bonus buff is set to Power before Boot, so the state adds it on entry.
        ToolbotDualWieldBase.bonusBuff = RoR2Content.Buffs.PowerBuff;
        Boot();
        var toolbot = Body("ToolbotBody");
        toolbot.baseArmor = 100f;
        var power = State<ToolbotDualWieldBase>(toolbot);
        power.applyBonusBuff = true;
        power.OnEnter();
        toolbot.RecalculateStats();
        // Entering Power mode raises armor from 100 to 200, and leaving it restores 100.
        Assert.Equal(200f, toolbot.armor);
        power.OnExit();
        toolbot.RecalculateStats();
        Assert.Equal(100f, toolbot.armor);
    }

    [Fact]
    public void SkillStatesHitHarderAsTheyEnter()
    {
        Boot();
        var body = Body("AcolyteBody");
        var combo = State<BladeCombo>(body);
        combo.damageCoefficient = 1.5f;
        combo.OnEnter();
        var quick = State<BladeSprintStrike>(body);
        quick.damageCoefficient = 2f;
        quick.OnEnter();
        var marksman = State<FireSnipeLight>(body);
        marksman.damageCoefficient = 4f;
        marksman.OnEnter();
        var super = State<FireSnipeSuper>(body);
        super.damageCoefficient = 5f;
        super.OnEnter();
        var slam = State<TornadoSlam>(body);
        slam.damageCoefficient = 2.2f;
        slam.OnEnter();
        // Entered twice, the slam ends at 8.8, four times the 2.2 it started with.
        slam.OnEnter();
        // Combo goes from 1.5 to 3, the quick strike from 2 to 3.9, and both snipes to 10. Values
        // are rounded to four places to absorb float error.
        Assert.Equal(new[] { 3f, 3.9f, 10f, 10f, 8.8f }, new[] { combo.damageCoefficient, quick.damageCoefficient, marksman.damageCoefficient, super.damageCoefficient, slam.damageCoefficient }.Select(d => (float)Math.Round(d, 4)));
    }

    [Fact]
    public void AnimaEchoLastsTwiceAsLongAndIsInvincible()
    {
        Boot();
        var acolyte = Body("AcolyteBody");
        var echo = State<BackpackActivate>(acolyte);
        echo.duration = 9f;
        echo.OnEnter();
        // A duration of 9 becomes 18, and the echo keeps the body invincible until OnExit.
        Assert.Equal(18f, echo.duration);
        Assert.True(acolyte.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        echo.OnExit();
        Assert.False(acolyte.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
    }

    [Fact]
    public void SacrificeGivesTwoConvictionsAndNoKillBonus()
    {
        Boot();
        var sacrifice = new Sacrifice { soulValue = 3 };
        sacrifice.FireOrb();
        // A soul value of 3 is set to 2 when the orb fires.
        Assert.Equal(2, sacrifice.soulValue);
        var form = new GameObject("Form").AddComponent<AcolyteFormController>();
        form.sacrificeKillEffectPrefab = new GameObject("KillEffect");
        var kill = new DamageInfo();
        kill.procChainMask.AddProc(ProcType.Backup);
        form.OnKilledOtherServer(new DamageReport { damageInfo = kill });
        form.OnKilledOtherServer(new DamageReport { damageInfo = new DamageInfo() });
        // Two kills, one carrying the Backup proc, leave one conviction.
        Assert.Equal(1, form.convictions);
    }

    [Fact]
    public void NkuhanasFavorGivesTwoHundredArmor()
    {
        Boot();
        var body = Body("AcolyteBody");
        body.master = new GameObject("Master").AddComponent<CharacterMaster>();
        body.master.gameObject.AddComponent<Inventory>().GiveItem(DLC4Content.Items.ConvertHealingToAttackSpeed);
        body.baseArmor = 20f;
        body.RecalculateStats();
        // With the item, armor goes from a base of 20 to 200.
        Assert.Equal(200f, body.armor);
    }

    [Fact]
    public void ArtificerInTheAirHitsHarderAndIgnoresKnockbackStunsAndDebuffs()
    {
        Boot();
        var mage = Body("MageBody");
        var motor = mage.gameObject.AddComponent<CharacterMotor>();
        motor.isGrounded = true;
        var hurt = mage.gameObject.AddComponent<SetStateOnHurt>();
        mage.baseDamage = 12f;
        EngineLoop.Run(1);
        Assert.False(mage.statsDirty);
        var push = new PhysForceInfo { force = new Vector3(0, 0, 1000) };
        motor.ApplyForceImpulse(ref push);
        // On the ground the push still acts: a force of 1000 gives a velocity of 10 along z.
        Assert.Equal(10f, motor.velocity.z);
        motor.velocity = Vector3.zero;
        DLC2Content.Buffs.lunarruin.isDebuff = true;
        mage.AddTimedBuff(DLC2Content.Buffs.lunarruin, 10f);
        motor.isGrounded = false;
        EngineLoop.Run(1);
        // Taking off marks the stats dirty and cleanses the debuff.
        Assert.True(mage.statsDirty);
        Assert.False(mage.HasBuff(DLC2Content.Buffs.lunarruin));
        mage.RecalculateStats();
        // In the air, a base damage of 12 doubles to 24 and armor reads 100.
        Assert.Equal((24f, 100f), (mage.damage, mage.armor));
        motor.ApplyForceImpulse(ref push);
        hurt.SetStun(1f);
        // In the air, the same push and a one-second stun both come to nothing, and the
        // debuff-immunity override reports true.
        Assert.Equal((Vector3.zero, 0f), (motor.velocity, hurt.stunDuration));
        Assert.True(RoR2.Items.ImmuneToDebuffBehavior.TryApplyOverride(mage));
    }

    [Fact]
    public void PolarFieldDeletesEnemyProjectilesInsideIt()
    {
        Boot();
        var railgunner = Body("RailgunnerBody");
        var mine = new GameObject("RailgunnerMineAltDetonated(Clone)");
        mine.AddComponent<ProjectileController>().owner = railgunner.gameObject;
        var zone = new GameObject("Zone");
        zone.transform.SetParent(mine.transform);
        var field = zone.AddComponent<SlowDownProjectiles>();
        zone.AddComponent<SphereCollider>().radius = 10f;
        field.teamFilter = zone.AddComponent<TeamFilter>();
        field.teamFilter.teamIndex = TeamIndex.Player;
        GameObject Shot(float x)
        {
            var shot = new GameObject("Shot");
            shot.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            shot.AddComponent<ProjectileController>();
            shot.transform.position = new Vector3(x, 0, 0);
            return shot;
        }
        GameObject near = Shot(5f), far = Shot(15f);
        // The shot at x = 5 lies inside the field's 10 m sphere and the one at x = 15 lies
        // outside. Assert.False relies on Unity treating a destroyed object as false.
        field.FixedUpdate();
        EngineLoop.Run(1);
        Assert.False(near);
        Assert.True(far);
    }

    [Fact]
    public void TornadoSlamIsInvincibleFromChargeToSlam()
    {
        Boot();
        var drifter = Body("DrifterBody");
        var charge = State<ChargeTornadoSlam>(drifter);
        charge.OnEnter();
        Assert.True(drifter.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        charge.OnExit();
        Assert.False(drifter.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        var slam = State<TornadoSlam>(drifter);
        slam.OnEnter();
        // Another melee state exiting does not strip the slam's invincibility; only the slam's own
        // OnExit does.
        State<BasicMeleeAttack>(drifter).OnExit();
        Assert.True(drifter.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
        slam.OnExit();
        Assert.False(drifter.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage));
    }

    [Fact]
    public void ExposeDealsSixHundredPercent()
    {
        Boot();
        var merc = Body("MercBody");
        merc.damage = 10f;
        var victim = Body("Lemurian", TeamIndex.Monster);
        victim.AddBuff(RoR2Content.Buffs.MercExpose);
        victim.healthComponent.health = 1000f;
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = merc.gameObject, damage = 1f });
        // A 1-damage hit from a Mercenary with 10 damage costs 61 health: 1 from the hit and 60
        // from Expose at 600%.
        Assert.Equal(939f, victim.healthComponent.health);
    }

    [Fact]
    public void PlayerMercenaryHasAnInvisibleTranscendence()
    {
        Boot();
        CharacterBody Merc(TeamIndex team, int transcendence)
        {
            var body = Body("MercBody", team);
            body.master = new GameObject("Master").AddComponent<CharacterMaster>();
            body.master.gameObject.AddComponent<Inventory>().GiveItem(RoR2Content.Items.ShieldOnly.itemIndex, transcendence);
            body.baseMaxHealth = 100f;
            body.RecalculateStats();
            return body;
        }
        // With 100 max health, a player Mercenary gets 150 shield with no Transcendence and 200
        // with one, while a monster Mercenary gets none.
        Assert.Equal(150f, Merc(TeamIndex.Player, 0).maxShield);
        Assert.Equal(200f, Merc(TeamIndex.Player, 1).maxShield);
        Assert.Equal(0f, Merc(TeamIndex.Monster, 0).maxShield);
    }
}
