/*
 * Applies a set of configurable balance changes to many of the game's survivors, built on BepInEx
 * and Harmony. Awake binds every setting, registers one custom damage-boost buff through a content
 * pack provider, and installs Harmony prefixes, postfixes and transpilers; each hook is guarded,
 * so a failure disables only its own change. When the game finishes loading, OnGameLoaded resolves
 * body indices and, once per process, edits shared data such as skill cooldowns, prefab radii and
 * static damage coefficients. Runtime hooks read the bound settings on every call, and small
 * MonoBehaviours attached to bodies hold per-body counters and timers. ApplyDescriptions rewrites
 * the localized skill text to match the settings on load and whenever the language changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using System.Reflection;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.RegularExpressions;
using Object = UnityEngine.Object;
using EntityStates;
using EntityStates.Acolyte.Backpack;
using EntityStates.Acolyte.Weapon;
using EntityStates.Toolbot;
using EntityStates.Drifter;
using EntityStates.CaptainDefenseMatrixItem;

namespace MiscellaneousBuffs
{
    /// <summary>
    /// The soft dependency only makes this plugin load after the named one when that one is
    /// installed. Awake later checks the same identifier and logs a warning, because both change
    /// Expose damage.
    /// </summary>
    [BepInPlugin("custom.MiscellaneousBuffs", "MiscellaneousBuffs", "1.5.4")]
    [BepInDependency("jaldevan.OverexposedMercenary", BepInDependency.DependencyFlags.SoftDependency)]
    public class MiscellaneousBuffsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake. Every hook and helper logs through it, so nothing here
        /// may run before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Hooks read settings through .Value at each use rather than caching them. The catalog
        /// edits in OnGameLoaded, however, read them only once.
        /// </summary>
        static ConfigEntry<float> chefFoodHealing, chefFoodDamageBoost, chefFoodBoostSeconds;
        static ConfigEntry<float> chefPeriodicFoodInterval; static ConfigEntry<int> chefPeriodicFoodIngredients;
        /// <summary>
        /// Stays BodyIndex.None until OnGameLoaded looks the body up. Every check compares against
        /// None first, so hooks that fire earlier, or when the body doesn't exist, do nothing.
        /// </summary>
        static BodyIndex chefIndex = BodyIndex.None;
        /// <summary>
        /// Created in Awake and handed to ContentProvider. It is null if creation failed, and its
        /// buffIndex stays None until the content system registers it; the food postfix and the
        /// stats postfix check both conditions.
        /// </summary>
        internal static BuffDef chefFeastBuff;
        static ConfigEntry<float> toolbotHealthMultiplier;
        static ConfigEntry<float> acolytePrimaryDamage, acolyteQuickstrikeDamage;
        /// <summary>
        /// These vanilla values are used as divisors to turn a configured percent into a
        /// multiplier. For example, 300 / 150 gives 2x for the combo hits and 390 / 200 gives 1.95x
        /// for quickstrikes.
        /// </summary>
        const float VanillaAcolytePrimaryDamage = 150f;
        const float VanillaAcolyteQuickstrikeDamage = 200f;
        static ConfigEntry<float> mageAirDamage, mageAirArmor; static ConfigEntry<bool> mageAirImmunity; static BodyIndex mageIndex = BodyIndex.None;
        /// <summary>
        /// Description tokens found at load time. They are null when not found, and
        /// ApplyDescriptions then skips those texts.
        /// </summary>
        static string magePassiveToken, chefPassiveToken;
        static string acolytePrimaryToken;
        /// <summary>
        /// Starts empty, so ApplyDescriptions can loop over it even if the Acolyte primary is never
        /// found.
        /// </summary>
        static string[] acolytePrimaryKeywords = new string[0];
        static ConfigEntry<float> blinkCooldown;
        static ConfigEntry<float> powerModeArmor;
        static ConfigEntry<float> plasmaBoltRadius;
        static ConfigEntry<bool> polarFieldDeletes; static ConfigEntry<float> polarFieldCooldown; static ConfigEntry<float> polarFieldRadius;
        static ConfigEntry<bool> polarFieldEffect;
        static ConfigEntry<float> stepCooldown;
        static ConfigEntry<float> palmSize, palmDamage, palmHealing, palmSpeed, palmRange;
        static ConfigEntry<float> soulStormDps, empoweredSoulStormDps;
        static ConfigEntry<bool> animaEchoInvincible;
        static ConfigEntry<int> sacrificeConvictions;
        static ConfigEntry<bool> sacrificeKillBonus;
        static ConfigEntry<float> sacrificeCooldown;
        static ConfigEntry<float> animaEchoDuration;
        static ConfigEntry<bool> unseenHandTeleport; static ConfigEntry<float> unseenHandFireDelay;
        static ConfigEntry<float> bladeSlingCooldown;
        static ConfigEntry<float> javelinCooldown;
        static ConfigEntry<float> quickstrikeCooldown;
        static ConfigEntry<float> favorArmor;
        /// <summary>
        /// RecalculateStatsPostfix adds only the difference over this value, on top of the armor
        /// the game already grants. With 200 configured, 180 more armor is added.
        /// </summary>
        const float VanillaFavorArmor = 20f;
        static ConfigEntry<float> carbonizerCooldown;
        static ConfigEntry<float> tornadoCooldown;
        static ConfigEntry<bool> tornadoInvincible;
        static ConfigEntry<float> tornadoDamage, firewallCooldown, ejectionCoreCooldown, marksmanDamage, unseenHandCooldown, unseenHandDamage;
        static ConfigEntry<float> moddedDamageMultiplier;
        static ConfigEntry<float> exposeDamage;
        static ConfigEntry<bool> mercTranscendence;
        static ConfigEntry<float> railgunnerSpecialMult;
        const float VanillaExposeDamage = 350f;
        static ConfigEntry<float> chefUtilityCooldownMult, glazeCooldown; static ConfigEntry<bool> glazeInvincible;
        static ConfigEntry<float> glazeInvincibleExtraSeconds;
        static ConfigEntry<float> harvestFruitHealing;
        static ConfigEntry<float> soulSpiralInvincibleSeconds;
        static ConfigEntry<int> lunarRuinMaxStacks;
        static ConfigEntry<float> lunarStakeLightningDamage;
        static ConfigEntry<bool> laserInvincible; static ConfigEntry<float> laserDurationMult, laserCooldown;
        const float VanillaStakeLightningDamage = 150f;
        static ConfigEntry<bool> updateDescriptions;
        /// <summary>
        /// Power Mode armor is added as a delta over the game's 100, so 200 adds another 100. The
        /// Soul Storm constants divide the configured DPS into a multiplier, e.g. 1200 / 300 = 4x
        /// and 9000 / 1200 = 7.5x.
        /// </summary>
        const float VanillaPowerModeArmor = 100f, VanillaSoulStormDps = 300f, VanillaEmpoweredSoulStormDps = 1200f;
        static BodyIndex toolbotIndex = BodyIndex.None, railgunnerIndex = BodyIndex.None, falseSonIndex = BodyIndex.None, mercIndex = BodyIndex.None;
        /// <summary>
        /// Guards the catalog edits in OnGameLoaded. They multiply shared prefabs, static fields
        /// and skill defs, so running them a second time would compound, e.g. a 2x radius would
        /// become 4x.
        /// </summary>
        static bool loadChangesApplied;

        /// <summary>
        /// Binds the settings first and then installs the content and hooks, because hooks and load
        /// callbacks read those ConfigEntry fields. Two hooks are registered separately on
        /// HealthPickup.OnTriggerStay, and two on BackpackActivate.OnEnter; Harmony runs them all.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Checked at the start of ApplyDescriptions. When off, no game text is touched, but
            // all gameplay changes still apply.
            updateDescriptions = Config.Bind("General", "UpdateDescriptions", true, "Rewrite the in-game skill descriptions to match the values below (also shown by LookingGlass).");
            // ChefFoodPrefix applies this once per pickup, to both its flat and its fractional
            // healing.
            chefFoodHealing = Config.Bind("CHEF", "FoodHealingMultiplier", 5f, "Multiplier for the healing of CHEF's passive food drops. 1 = vanilla.");
            chefFoodDamageBoost = Config.Bind("CHEF", "FoodDamageBoostPercent", 100f, "Eating CHEF's food also gives this much extra damage (100 = double damage). 0 = off.");
            // The boost lasts this value times the meal's ingredient count. A meal the code counts
            // as 3 ingredients lasts 15 s at the default of 5.
            chefFoodBoostSeconds = Config.Bind("CHEF", "FoodBoostSecondsPerIngredient", 5f, "Seconds of the food damage boost per cooking effect the enemy had (each different CHEF skill used on it), so a 2-skill meal lasts 10s.");
            // ChefPeriodicFood reads this on every fixed step, so a value of 0 or below stops the
            // drops without removing the component.
            chefPeriodicFoodInterval = Config.Bind("CHEF", "PeriodicFoodInterval", 20f, "CHEF drops a meal near himself every this many seconds. 0 = never.");
            // ChefPeriodicFood clamps this to at least 1 before spawning a meal.
            chefPeriodicFoodIngredients = Config.Bind("CHEF", "PeriodicFoodIngredients", 2, "The periodic meal counts as if this many different CHEF skills were used (healing and boost length).");
            chefUtilityCooldownMult = Config.Bind("CHEF", "UtilityCooldownMultiplier", 0.5f, "Multiplier for the cooldowns of both CHEF utility skills (Roll and Oil Spill). 1 = vanilla.");
            glazeCooldown = Config.Bind("CHEF", "GlazeCooldown", 4f, "Glaze (special) cooldown in seconds. 0 = unchanged.");
            glazeInvincible = Config.Bind("CHEF", "GlazeInvincible", true, "CHEF takes no damage of any kind while firing Glaze.");
            glazeInvincibleExtraSeconds = Config.Bind("CHEF", "GlazeInvincibleExtraSeconds", 1f, "With GlazeInvincible on, CHEF stays invincible for this many seconds after he stops firing Glaze. 0 = ends when firing ends.");
            // HarvestFruitPrefix writes value / 100 over the pickup's fractional healing, so 200
            // becomes a fraction of 2.
            harvestFruitHealing = Config.Bind("REX", "HarvestFruitHealing", 200f, "Healing from each fruit dropped by DIRECTIVE: Harvest, in % of max HP. Vanilla is 25. Overrides other mods' fruit healing (e.g. FruitySurvivorTweaks). 0 = unchanged.");
            soulSpiralInvincibleSeconds = Config.Bind("Seeker", "SoulSpiralInvincibleSeconds", 2f, "Seeker takes no damage of any kind for this many seconds when she uses Soul Spiral. 0 = off.");
            // Enforced by three hooks: the DotController.InflictDot prefix, and the prefix/postfix
            // pair around GlobalEventManager.ProcessHitEnemy.
            lunarRuinMaxStacks = Config.Bind("False Son", "LunarRuinMaxStacks", 5, "False Son can't take an enemy past this many Lunar Ruin stacks. Hitting an enemy that already has this many refreshes its stacks instead of adding more. 0 = no cap (vanilla).");
            lunarStakeLightningDamage = Config.Bind("False Son", "LunarStakesLightningDamage", 900f, "Damage of the lightning strikes from Lunar Stakes, in %. Vanilla is 150.");
            laserInvincible = Config.Bind("False Son", "LaserOfTheFatherInvincible", true, "False Son takes no damage of any kind while firing Laser of the Father.");
            // Multiplies the state's duration after the game has set it, so any bonus the game
            // already added to the duration is scaled too.
            laserDurationMult = Config.Bind("False Son", "LaserOfTheFatherDurationMultiplier", 1.5f, "Laser of the Father fires this many times longer (Growth bonus included). 1 = vanilla.");
            laserCooldown = Config.Bind("False Son", "LaserOfTheFatherCooldown", 15f, "Laser of the Father cooldown in seconds. Vanilla is 15. 0 = unchanged.");
            toolbotHealthMultiplier = Config.Bind("MUL-T", "MaxHealthMultiplier", 1.5f, "Multiplier for MUL-T's base max health and max health gained per level. 1 = vanilla.");
            acolytePrimaryDamage = Config.Bind("Acolyte", "PrimaryDamage", 300f, "Blade Slice (primary) combo hit damage, in %. Vanilla is 150 (the finisher scales the same way).");
            acolyteQuickstrikeDamage = Config.Bind("Acolyte", "QuickstrikeDamage", 390f, "Quickstrike (sprinting / jumping Blade Slice) hit damage, in %. Vanilla is 200.");
            mageAirDamage = Config.Bind("Artificer", "AirborneDamageMultiplier", 2f, "Damage multiplier while Artificer is in the air. 1 = off.");
            mageAirArmor = Config.Bind("Artificer", "AirborneArmor", 100f, "Armor gained while Artificer is in the air. 0 = off.");
            mageAirImmunity = Config.Bind("Artificer", "AirborneImmunity", true, "While in the air, Artificer ignores all knockback (Ion Surge still works) and stuns, can't receive debuffs or damage-over-time, and any she has are removed immediately. Item cooldowns are kept.");
            blinkCooldown = Config.Bind("Huntress", "BlinkCooldown", 1f, "Blink cooldown in seconds. Vanilla is 7.");
            powerModeArmor = Config.Bind("MUL-T", "PowerModeArmor", 200f, "Armor gained while in Power Mode. Vanilla is 100.");
            plasmaBoltRadius = Config.Bind("Artificer", "PlasmaBoltBlastRadius", 18f, "Plasma Bolt explosion radius in meters. Vanilla is 6.");
            polarFieldDeletes = Config.Bind("Railgunner", "PolarFieldDeletesProjectiles", true, "Polar Field Device deletes enemy projectiles inside it for its whole duration, instead of slowing them. It still slows enemies.");
            polarFieldCooldown = Config.Bind("Railgunner", "PolarFieldCooldown", 6f, "Polar Field Device cooldown in seconds. Vanilla is 12.");
            polarFieldRadius = Config.Bind("Railgunner", "PolarFieldRadiusMultiplier", 2f, "Polar Field Device radius multiplier (slow area, projectile deletion area and its visual ring). 1 = vanilla.");
            polarFieldEffect = Config.Bind("Railgunner", "PolarFieldDeletionEffect", false, "Show a Defense Matrix laser (with its sound) for each projectile the Polar Field deletes. Off = deletions are invisible and silent.");
            stepCooldown = Config.Bind("False Son", "StepOfTheBrothersCooldown", 4f, "Step of the Brothers cooldown in seconds (per use). Vanilla is 8.");
            palmSize = Config.Bind("Seeker", "PalmBlastSizeMultiplier", 3.5f, "Palm Blast size multiplier (the hand and its healing radius). 1 = vanilla.");
            palmDamage = Config.Bind("Seeker", "PalmBlastDamageMultiplier", 3.5f, "Palm Blast damage multiplier. 1 = vanilla.");
            palmHealing = Config.Bind("Seeker", "PalmBlastHealingMultiplier", 3.5f, "Palm Blast ally healing multiplier. 1 = vanilla.");
            palmSpeed = Config.Bind("Seeker", "PalmBlastSpeedMultiplier", 1.5f, "Palm Blast travel speed multiplier. 1 = vanilla.");
            palmRange = Config.Bind("Seeker", "PalmBlastRange", 1500f, "How far Palm Blast travels (in metres) before it disappears. 1500 is enough to cross any stage. 0 = vanilla range.");
            soulStormDps = Config.Bind("Acolyte", "SoulStormDamagePerSecond", 1200f, "Soul Storm (Anima Harvester form) damage per second, in %. Vanilla is 300.");
            empoweredSoulStormDps = Config.Bind("Acolyte", "EmpoweredSoulStormDamagePerSecond", 9000f, "Empowered (reactivated) Soul Storm damage per second, in %. Vanilla is 1200.");
            animaEchoInvincible = Config.Bind("Acolyte", "AnimaEchoInvincible", true, "Acolyte takes no damage of any kind for the whole Anima Echo Litany.");
            sacrificeConvictions = Config.Bind("Acolyte", "SacrificeConvictions", 2, "Convictions gained from every Sacrifice. Vanilla is 2.");
            sacrificeKillBonus = Config.Bind("Acolyte", "SacrificeKillGrantsExtraConviction", false, "If true, killing with Sacrifice grants an extra Conviction (vanilla). If false, Sacrifice always grants exactly SacrificeConvictions.");
            sacrificeCooldown = Config.Bind("Acolyte", "SacrificeCooldown", 6f, "Sacrifice cooldown in seconds. Vanilla is 10.");
            animaEchoDuration = Config.Bind("Acolyte", "AnimaEchoDurationMultiplier", 2f, "How many times longer the Anima Echo Litany lasts: Convictions drain this many times slower. 2 = 7 Convictions last 18s instead of 9. 1 = vanilla.");
            bladeSlingCooldown = Config.Bind("Acolyte", "BladeSlingCooldown", 3f, "Blade Sling cooldown in seconds. Vanilla is 7.5.");
            javelinCooldown = Config.Bind("Acolyte", "JavelinCooldown", 4f, "Javelin cooldown in seconds. Vanilla is 7.5.");
            quickstrikeCooldown = Config.Bind("Acolyte", "QuickstrikeCooldown", 5f, "Blade Slice quickstrike recharge time in seconds (per quickstrike charge). Vanilla is 8.");
            favorArmor = Config.Bind("Acolyte", "NkuhanasFavorArmor", 200f, "Armor granted by the N'kuhana's Favor passive. Vanilla is 20 (and not shown in its description).");
            carbonizerCooldown = Config.Bind("Engineer", "CarbonizerTurretCooldown", 3f, "TR58 Carbonizer Turret (mobile turret) cooldown in seconds. Vanilla is 30.");
            tornadoCooldown = Config.Bind("Drifter", "TornadoSlamCooldown", 4f, "Tornado Slam cooldown in seconds. Vanilla is 8.");
            tornadoInvincible = Config.Bind("Drifter", "TornadoSlamInvincible", true, "Drifter takes no damage of any kind for the whole Tornado Slam (charge, spin and final slam).");
            tornadoDamage = Config.Bind("Drifter", "TornadoSlamDamageMultiplier", 4f, "Multiplier for all Tornado Slam damage (spin hits and the final slam). 1 = vanilla.");
            firewallCooldown = Config.Bind("Operator", "FirewallCooldown", 2f, "FIREWALL cooldown in seconds. Vanilla is 8.");
            ejectionCoreCooldown = Config.Bind("Operator", "EjectionCoreCooldown", 3f, "Ejection Core cooldown in seconds. Vanilla is 8.");
            marksmanDamage = Config.Bind("Railgunner", "HH44MarksmanDamage", 1000f, "HH44 Marksman shot damage, in %. Vanilla is 400.");
            unseenHandCooldown = Config.Bind("Seeker", "UnseenHandCooldown", 5f, "Unseen Hand cooldown in seconds. Vanilla is 6.");
            unseenHandDamage = Config.Bind("Seeker", "UnseenHandDamage", 900f, "Unseen Hand damage, in %. Vanilla is 600.");
            unseenHandTeleport = Config.Bind("Seeker", "UnseenHandTeleport", true, "Seeker teleports to where the Unseen Hand comes out of the ground.");
            unseenHandFireDelay = Config.Bind("Seeker", "UnseenHandTeleportFireDelay", 0.1f, "With UnseenHandTeleport on: seconds between the teleport and the hand coming out, so the camera (where sounds are heard from) has caught up and the hand's sounds aren't dropped as too far away. 0 = fire on the same tick.");
            // Applied once at load by ScaleModdedSurvivors, which treats every survivor outside
            // the game's own "RoR2." content packs as modded.
            moddedDamageMultiplier = Config.Bind("Modded Survivors", "BaseDamageMultiplier", 1.6f, "Base damage (and damage gained per level) multiplier for every playable survivor added by a mod, i.e. anything that isn't part of the vanilla cast. 1 = unchanged.");
            exposeDamage = Config.Bind("Mercenary", "ExposeDamage", 600f, "Extra damage when Mercenary consumes Expose, in % of his base damage. Vanilla is 350. (Replaces the OverexposedMercenary mod.)");
            // Takes effect through TranscendenceTranspiler and MercTranscendence, which change the
            // item count that RecalculateStats reads for this one body.
            mercTranscendence = Config.Bind("Mercenary", "InvisibleTranscendence", true, "Mercenary (on the players' team) always has an invisible Transcendence: all of his max HP (items included) becomes shield, plus 50% more, and he is left with 1 HP. A real Transcendence still adds its full +50% for the first one (+25% for each one after).");
            railgunnerSpecialMult = Config.Bind("Railgunner", "SpecialDamageMultiplier", 2f, "Multiplier for the damage of both Railgunner specials (Supercharge and Cryocharge). 1 = vanilla.");

            // The buff must exist before the game collects content packs, so it is created here.
            // If creation fails it is set to null, and every food-boost check then short-circuits.
            try
            {
                chefFeastBuff = ScriptableObject.CreateInstance<BuffDef>();
                chefFeastBuff.name = "MiscBuffsChefFeast";
                chefFeastBuff.buffColor = new Color(1f, 0.55f, 0.15f);
                chefFeastBuff.canStack = false;
                chefFeastBuff.isDebuff = false;
                chefFeastBuff.isCooldown = false;
                chefFeastBuff.isHidden = false;
                // The game calls the provider when it builds its content packs. That is where the
                // buff receives the buffIndex that the hooks check against None.
                ContentManager.collectContentPackProviders += add => add(new ContentProvider());
            }
            catch (Exception e) { Log.LogError("CHEF food buff: " + e); chefFeastBuff = null; }

            // One Harmony instance installs every patch, so the hooks share its identifier.
            var harmony = new Harmony("custom.MiscellaneousBuffs");

            // --- CHEF: food healing / periodic food ---
            TryPatch(harmony, typeof(HealthPickup), "OnTriggerStay", nameof(ChefFoodPrefix), nameof(ChefFoodPostfix));

            // --- Acolyte Blade Slice damage ---
            TryPatchExact(harmony, typeof(BaseBladeCombo), "OnEnter", Type.EmptyTypes, nameof(BladeComboPrefix));

            // --- Artificer airborne buff (knockback, debuff/DoT immunity, cleanse; items keep cooldowns) ---
            TryPatchExact(harmony, typeof(CharacterMotor), "ApplyForceImpulse", new[] { typeof(PhysForceInfo).MakeByRefType() }, nameof(MageForcePrefix));
            // The explicit parameter list selects the overload that takes a CharacterBody. Its
            // prefix reports the debuff as blocked for an airborne Artificer.
            TryPatchExact(harmony, typeof(RoR2.Items.ImmuneToDebuffBehavior), "TryApplyOverride", new[] { typeof(CharacterBody) }, nameof(MageDebuffPrefix));
            // Stuns, freezes, shocks, pain and immobilization all go through SetStateOnHurt.
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "OnTakeDamageServer", new[] { typeof(DamageReport) }, nameof(MageHurtStatePrefix));
            // Each of these entry points shares MageHurtStatePrefix. That prefix only needs the
            // SetStateOnHurt instance, so it fits every signature.
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetStun", new[] { typeof(float) }, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetFrozen", new[] { typeof(float) }, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetShock", new[] { typeof(float) }, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetPain", Type.EmptyTypes, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetMidasTouchFrozen", new[] { typeof(float) }, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "OverrideStun", new[] { typeof(float) }, nameof(MageHurtStatePrefix));
            TryPatchExact(harmony, typeof(RoR2.SetStateOnHurt), "SetImmobilize", new[] { typeof(GameObject), typeof(GameObject) }, nameof(MageHurtStatePrefix));
            // Fires for every body that starts. OnBodyStart relies on the indices that
            // OnGameLoaded fills in; before then, nothing is attached.
            RoR2.CharacterBody.onBodyStartGlobal += OnBodyStart;

            // --- MUL-T Power Mode armor ---
            TryPatch(harmony, typeof(ToolbotDualWieldBase), "OnEnter", null, nameof(PowerModeEnterPostfix));
            // The enter and exit postfixes keep a per-body counter, which RecalculateStatsPostfix
            // reads to decide on the extra Power Mode armor.
            TryPatch(harmony, typeof(ToolbotDualWieldBase), "OnExit", null, nameof(PowerModeExitPostfix));
            // This single postfix applies Favor armor, food damage, Artificer's airborne stats and
            // Power Mode armor. The Transcendence transpiler further down patches the same method
            // separately.
            TryPatch(harmony, typeof(CharacterBody), "RecalculateStats", null, nameof(RecalculateStatsPostfix));

            // --- Railgunner Polar Field Device ---
            TryPatch(harmony, typeof(SlowDownProjectiles), "OnTriggerEnter", nameof(SlowDownTriggerPrefix));
            // For a Polar Field, both entry points are skipped; the FixedUpdate prefix deletes
            // projectiles in place of the original.
            TryPatch(harmony, typeof(SlowDownProjectiles), "FixedUpdate", nameof(SlowDownFixedUpdatePrefix));

            // --- Seeker Palm Blast ---
            try
            {
                // An exception from any accessor aborts the rest of this block. So Init is patched
                // only if the first three accessors resolve, and Start only if all seven do.
                palmHealRadius = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("healRadius");
                palmHealingToApply = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("healingToApply");
                palmOverlap = AccessTools.FieldRefAccess<PalmBlastProjectileController, ProjectileOverlapAttack>("projectileOverlap");
                TryPatch(harmony, typeof(PalmBlastProjectileController), "Init", null, nameof(PalmBlastInitPostfix));
                palmBaseSize = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("projectileSize");
                palmSizePerStack = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("bonusProjectileSizePerStack");
                palmFinalSpeed = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("finalProjectileSpeed");
                palmSimple = AccessTools.FieldRefAccess<PalmBlastProjectileController, ProjectileSimple>("projectileSimple");
                // Start runs for every projectile in the game. The postfix returns early unless
                // this is a client copy that carries a Palm Blast controller.
                TryPatch(harmony, typeof(ProjectileController), "Start", null, nameof(ProjectileStartPostfix));
            }
            catch (Exception e) { Log.LogError("Palm Blast changes disabled: " + e.Message); }

            // --- Acolyte Anima Echo Litany duration and invincibility ---
            TryPatch(harmony, typeof(BackpackActivate), "OnEnter", nameof(AnimaEchoEnterPrefix), nameof(AnimaEchoEnterPostfix));

            // --- Seeker Unseen Hand teleport ---
            try
            {
                // Private fields of UnseenHand that both prefixes read and write. If any lookup
                // throws, neither prefix is installed.
                uhReleased = AccessTools.FieldRefAccess<EntityStates.Seeker.UnseenHand, bool>("skillReleased");
                uhGood = AccessTools.FieldRefAccess<EntityStates.Seeker.UnseenHand, bool>("goodPlacement");
                uhIndicator = AccessTools.FieldRefAccess<EntityStates.Seeker.UnseenHand, GameObject>("areaIndicatorInstance");
                TryPatch(harmony, typeof(EntityStates.Seeker.UnseenHand), "FixedUpdate", nameof(UnseenHandPrefix));
                TryPatch(harmony, typeof(EntityStates.Seeker.UnseenHand), "Update", nameof(UnseenHandUpdatePrefix));
            }
            catch (Exception e) { Log.LogError("Unseen Hand teleport disabled: " + e.Message); }
            // Pairs with AnimaEchoEnterPostfix to take back the invincibility stack each Litany
            // added.
            TryPatch(harmony, typeof(BackpackActivate), "OnExit", null, nameof(AnimaEchoExitPostfix));

            // --- Acolyte Sacrifice Convictions ---
            TryPatch(harmony, typeof(EntityStates.Acolyte.Weapon.Sacrifice), "FireOrb", nameof(SacrificeFireOrbPrefix));
            // With the kill bonus off, this prefix skips the game's kill handler for kills it
            // recognises as Sacrifice kills.
            TryPatch(harmony, typeof(AcolyteFormController), "OnKilledOtherServer", nameof(SacrificeKillPrefix));
            // One prefix on the shared base state covers the Marksman shot and both specials, told
            // apart by runtime type.
            TryPatch(harmony, typeof(EntityStates.Railgunner.Weapon.BaseFireSnipe), "OnEnter", nameof(SnipeEnterPrefix));

            // --- Mercenary invisible Transcendence ---
            try
            {
                // The transpiler edits the one place in RecalculateStats where the Transcendence
                // count is read. A failure here leaves every other stat change working.
                harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), nameof(TranscendenceTranspiler)));
            }
            catch (Exception e) { Log.LogError("Could not hook CharacterBody.RecalculateStats (Mercenary Transcendence): " + e); }

            // --- Drifter Tornado Slam damage (scales the charge-spin hits and the final slam) ---
            TryPatch(harmony, typeof(EntityStates.Drifter.ChargeTornadoSlam), "OnEnter", null, nameof(TornadoEnterPostfix));
            // The charge state gets only the invincibility hooks; the two slam states below also
            // get the damage prefix.
            TryPatch(harmony, typeof(EntityStates.Drifter.ChargeTornadoSlam), "OnExit", null, nameof(TornadoExitPostfix));
            // The prefix must run before OnEnter so the scaled coefficient is the one used for the
            // attack.
            TryPatch(harmony, typeof(EntityStates.Drifter.TornadoSlam), "OnEnter", nameof(TornadoDamagePrefix), nameof(TornadoEnterPostfix));
            TryPatch(harmony, typeof(EntityStates.Drifter.BluntForceTornado), "OnEnter", nameof(TornadoDamagePrefix), nameof(TornadoEnterPostfix));
            // BasicMeleeAttack.OnExit runs for every melee state in the game. TornadoExitPostfix
            // filters by type, so only the tornado states release invincibility.
            TryPatch(harmony, typeof(EntityStates.BasicMeleeAttack), "OnExit", null, nameof(TornadoExitPostfix));

            // --- Mercenary Expose damage (replaces the OverexposedMercenary mod) ---
            try
            {
                // Expose's 3.5 is inlined in HealthComponent.TakeDamageProcess.
                var process = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) });
                // If this is null, the method with that signature wasn't found. The change is then
                // off, exposeHooked stays false, and the Expose keyword text is left alone.
                if (process != null) harmony.Patch(process, transpiler: new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), nameof(ExposeTranspiler)));
                else Log.LogWarning("HealthComponent.TakeDamageProcess not found; Expose damage unchanged.");
            }
            catch (Exception e) { Log.LogError("Expose damage hook failed: " + e); }
            // Only warns; both mods stay active.
            if (Chainloader.PluginInfos.ContainsKey("jaldevan.OverexposedMercenary"))
                Log.LogWarning("The OverexposedMercenary mod is still installed. Its Expose change is now part of MiscellaneousBuffs, so you can remove it.");

            // --- Skill-state invincibility (Glaze, Laser of the Father) ---
            TryPatch(harmony, typeof(EntityStates.Chef.Glaze), "OnEnter", null, nameof(GlazeEnterPostfix));
            // Glaze and Laser of the Father share this exit postfix. It tells them apart by type,
            // to decide whether a grace period applies.
            TryPatch(harmony, typeof(EntityStates.Chef.Glaze), "OnExit", null, nameof(StateInvincibleExitPostfix));
            TryPatch(harmony, typeof(EntityStates.FalseSon.LaserFatherCharged), "OnEnter", null, nameof(LaserEnterPostfix));
            TryPatch(harmony, typeof(EntityStates.FalseSon.LaserFatherCharged), "OnExit", null, nameof(StateInvincibleExitPostfix));
            // --- Seeker Soul Spiral i-frames, REX fruit healing ---
            TryPatch(harmony, typeof(EntityStates.Seeker.SoulSpiral), "OnEnter", null, nameof(SoulSpiralEnterPostfix));
            // A second prefix on the same method as the CHEF food hook. This one only touches
            // pickups whose root is a harvest fruit pack.
            TryPatch(harmony, typeof(HealthPickup), "OnTriggerStay", nameof(HarvestFruitPrefix));
            // --- False Son Lunar Ruin stack cap ---
            TryPatchExact(harmony, typeof(DotController), "InflictDot", new[] { typeof(InflictDotInfo).MakeByRefType() }, nameof(LunarRuinDotPrefix));
            // The prefix passes a state code to the postfix, so the postfix knows whether to
            // restore the damage type or trim stacks.
            TryPatchExact(harmony, typeof(GlobalEventManager), "ProcessHitEnemy", new[] { typeof(DamageInfo), typeof(GameObject) }, nameof(LunarRuinHitPrefix), nameof(LunarRuinHitPostfix));

            // Catalog lookups need the game's catalogs, so all load-time edits wait for this
            // event.
            RoR2Application.onLoad += OnGameLoaded;
            // Rewrites always start from each token's unmodified text, so re-applying on every
            // language change doesn't stack the edits.
            Language.onCurrentLanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Looks the method up by explicit parameter types, which is needed where a name is
        /// overloaded or a parameter is by-ref. It then installs whichever of the prefix and
        /// postfix are named. A missing method logs a warning and returns, and any Harmony error is
        /// logged, so a failure never stops Awake.
        /// </summary>
        static void TryPatchExact(Harmony harmony, Type type, string method, Type[] args, string prefix, string postfix = null)
        {
            try
            {
                var original = AccessTools.Method(type, method, args);
                if (original == null) { Log.LogWarning($"Could not find {type.Name}.{method}; that change is disabled."); return; }
                harmony.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), postfix));
            }
            catch (Exception e) { Log.LogError($"Could not hook {type.Name}.{method}: {e}"); }
        }

        /// <summary>
        /// Same as TryPatchExact, but looks the method up by name alone, without giving parameter
        /// types. Used where the name isn't overloaded.
        /// </summary>
        static void TryPatch(Harmony harmony, Type type, string method, string prefix, string postfix = null)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null) { Log.LogWarning($"Could not find {type.Name}.{method}; that change is disabled."); return; }
                harmony.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(MiscellaneousBuffsPlugin), postfix));
            }
            catch (Exception e) { Log.LogError($"Could not hook {type.Name}.{method}: {e}"); }
        }

        // ---------- Setup ----------

        static void OnGameLoaded()
        {
            // Indices are refreshed on every load callback, before the once-only guard below,
            // because hooks compare against them. A body that isn't found gives BodyIndex.None,
            // which disables its hooks.
            toolbotIndex = BodyCatalog.FindBodyIndex("ToolbotBody");
            railgunnerIndex = BodyCatalog.FindBodyIndex("RailgunnerBody");
            mageIndex = BodyCatalog.FindBodyIndex("MageBody");
            chefIndex = BodyCatalog.FindBodyIndex("ChefBody");
            falseSonIndex = BodyCatalog.FindBodyIndex("FalseSonBody");
            mercIndex = BodyCatalog.FindBodyIndex("MercBody");
            // The food buff borrows the Power buff's icon.
            try { if (chefFeastBuff && !chefFeastBuff.iconSprite && RoR2Content.Buffs.PowerBuff) chefFeastBuff.iconSprite = RoR2Content.Buffs.PowerBuff.iconSprite; } catch (Exception) { }
            // The description tokens are also looked up before the guard, so ApplyDescriptions
            // always has them.
            magePassiveToken = PassiveToken("MageBody");
            // CHEF may have no passive slot; survivorFallback then lets PassiveToken return his
            // character description token instead.
            chefPassiveToken = PassiveToken("ChefBody", survivorFallback: true);
            try
            {
                // Errors are swallowed. The token then stays null and the Blade Slice description
                // is simply left alone.
                var skill = FindSkill("AcolyteBody", "ACOLYTE_PRIMARY_NAME");
                if (skill)
                {
                    acolytePrimaryToken = skill.skillDescriptionToken;
                    // Treated as empty when null, so the keyword loop in ApplyDescriptions needs
                    // no null check.
                    acolytePrimaryKeywords = skill.keywordTokens ?? new string[0];
                }
            }
            catch (Exception) { }
            // Everything below multiplies or overwrites shared prefabs, static fields and skill
            // defs; running it twice would compound the multipliers.
            if (loadChangesApplied) return; // catalog changes only once
            loadChangesApplied = true;

            // Each call overwrites the skill's baseRechargeInterval with the configured seconds.
            // The last argument is only a label for the log.
            SetCooldown("HuntressBody", "HUNTRESS_UTILITY_NAME", blinkCooldown.Value, "Huntress Blink");
            SetCooldown("RailgunnerBody", "RAILGUNNER_UTILITY_ALT_NAME", polarFieldCooldown.Value, "Polar Field Device");
            SetCooldown("FalseSonBody", "FALSESON_UTILITY_NAME", stepCooldown.Value, "Step of the Brothers");
            SetCooldown("AcolyteBody", "ACOLYTE_SPECIAL_NAME", sacrificeCooldown.Value, "Acolyte Sacrifice");
            SetCooldown("AcolyteBody", "ACOLYTE_UTILITY_NAME", bladeSlingCooldown.Value, "Acolyte Blade Sling");
            SetCooldown("AcolyteBody", "ACOLYTE_UTILITY_ALT_NAME", javelinCooldown.Value, "Acolyte Javelin");
            SetCooldown("AcolyteBody", "ACOLYTE_PRIMARY_NAME", quickstrikeCooldown.Value, "Acolyte quickstrike (Blade Slice)");
            SetCooldown("EngiBody", "ENGI_SPECIAL_ALT1_NAME", carbonizerCooldown.Value, "Engineer TR58 Carbonizer Turret");
            // SetCooldown returns the old interval, or -1 if the skill wasn't found.
            // SetMatchingCooldowns uses that value to pick out the second Tornado Slam def still
            // carrying it; -1 makes it skip.
            var tornadoBase = SetCooldown("DrifterBody", "DRIFTER_UTILITY_ALT_NAME", tornadoCooldown.Value, "Drifter Tornado Slam");
            SetMatchingCooldowns("DRIFTER_UTILITY_ALT_A_NAME", tornadoBase, tornadoCooldown.Value, "Drifter Tornado Slam (bag)");
            SetCooldown("DroneTechBody", "DRONETECH_UTILITY_ALT_NAME", firewallCooldown.Value, "Operator FIREWALL");
            SetCooldown("DroneTechBody", "DRONETECH_SPECIAL_NAME", ejectionCoreCooldown.Value, "Operator Ejection Core");
            SetCooldown("SeekerBody", "SEEKER_SECONDARY_NAME", unseenHandCooldown.Value, "Seeker Unseen Hand");
            // This is multiplied rather than set, so 0.5 halves both utility cooldowns whatever
            // their vanilla values are.
            ScaleCooldowns(new[] { "CHEF_UTILITY_NAME", "CHEF_UTILITY_ALT_NAME" }, chefUtilityCooldownMult.Value, "CHEF utility");
            // A setting of 0 means unchanged, so the call is skipped rather than setting a 0 s
            // cooldown.
            if (glazeCooldown.Value > 0f) SetCooldown("ChefBody", "CHEF_SPECIAL_NAME", glazeCooldown.Value, "CHEF Glaze");
            if (laserCooldown.Value > 0f) SetCooldown("FalseSonBody", "FALSESON_SPECIAL_NAME", laserCooldown.Value, "False Son Laser of the Father");
            ScaleStakeLightning();
            try
            {
                // The coefficient is a static field, so the change affects every Unseen Hand. A
                // setting of 900 becomes 9.
                float oldDamage = EntityStates.Seeker.UnseenHand.fistDamageCoefficient;
                EntityStates.Seeker.UnseenHand.fistDamageCoefficient = unseenHandDamage.Value / 100f;
                Log.LogInfo("Unseen Hand damage " + Num(oldDamage * 100f) + "% -> " + Num(unseenHandDamage.Value) + "%");
            }
            catch (Exception e) { Log.LogError("Unseen Hand: " + e); }
            // Runs after all content packs are loaded, which is what lets it see survivors added
            // by other mods.
            ScaleModdedSurvivors(moddedDamageMultiplier.Value);
            // Scale MUL-T's body prefab values.
            try
            {
                var toolbot = BodyCatalog.FindBodyPrefab("ToolbotBody");
                var toolbotBody = toolbot ? toolbot.GetComponent<CharacterBody>() : null;
                // A multiplier of exactly 1 skips the edit. Base health and per-level health scale
                // together, e.g. a base of 100 at 1.5x becomes 150.
                if (toolbotBody && toolbotHealthMultiplier.Value != 1f)
                {
                    float oldBase = toolbotBody.baseMaxHealth;
                    toolbotBody.baseMaxHealth *= toolbotHealthMultiplier.Value;
                    toolbotBody.levelMaxHealth *= toolbotHealthMultiplier.Value;
                    Log.LogInfo("MUL-T max health " + Num(oldBase) + " -> " + Num(toolbotBody.baseMaxHealth) + " (+" + Num(toolbotBody.levelMaxHealth) + " per level)");
                }
            }
            catch (Exception e) { Log.LogError("MUL-T health: " + e); }
            // ScalePolarField itself skips a multiplier of 1 or below 0.
            ScalePolarField(polarFieldRadius.Value);
            try
            {
                var plasma = ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex("MageLightningboltBasic"));
                var explosion = plasma ? plasma.GetComponent<ProjectileExplosion>() : null;
                if (explosion)
                {
                    Log.LogInfo($"Plasma Bolt blast radius {explosion.blastRadius}m -> {plasmaBoltRadius.Value}m");
                    // The radius is set to the configured metres rather than multiplied.
                    explosion.blastRadius = plasmaBoltRadius.Value;
                }
                else Log.LogWarning("Plasma Bolt projectile not found; its radius is unchanged.");
            }
            catch (Exception e) { Log.LogError("Plasma Bolt: " + e); }
            try
            {
                float oldVal = EntityStates.LilReaper.Weapon.SoulStorm.projectileDamageCoefficient;
                // Multiplies the static coefficient by configured / vanilla DPS, so 1200 against
                // the vanilla 300 gives 4x.
                EntityStates.LilReaper.Weapon.SoulStorm.projectileDamageCoefficient *= soulStormDps.Value / VanillaSoulStormDps;
                Log.LogInfo("Soul Storm projectile damage " + oldVal + " -> " + EntityStates.LilReaper.Weapon.SoulStorm.projectileDamageCoefficient);
                oldVal = EntityStates.LilReaper.Weapon.ReactivateSoulStorm.projectileDamageCoefficient;
                EntityStates.LilReaper.Weapon.ReactivateSoulStorm.projectileDamageCoefficient *= empoweredSoulStormDps.Value / VanillaEmpoweredSoulStormDps;
                Log.LogInfo("Empowered Soul Storm projectile damage " + oldVal + " -> " + EntityStates.LilReaper.Weapon.ReactivateSoulStorm.projectileDamageCoefficient);
            }
            catch (Exception e) { Log.LogError("Soul Storm: " + e); }
            // The first description pass. Later passes come from OnLanguageChanged.
            ApplyDescriptions();
        }

        /// <summary>
        /// Searches the body's skill families first, so the def actually on that body wins when
        /// several defs share a name token. Otherwise it falls back to the first def in
        /// SkillCatalog with that token. Only one def is changed. Returns the previous interval, or
        /// -1 when the skill isn't found or an error occurs.
        /// </summary>
        static float SetCooldown(string bodyName, string nameToken, float seconds, string label)
        {
            try
            {
                SkillDef skill = null;
                var body = BodyCatalog.FindBodyPrefab(bodyName);
                if (body)
                {
                    foreach (var generic in body.GetComponents<GenericSkill>())
                    {
                        var family = generic ? generic.skillFamily : null;
                        // Empty slots and slots with no variants are skipped rather than throwing.
                        if (!family || family.variants == null) continue;
                        foreach (var variant in family.variants)
                            if (variant.skillDef && variant.skillDef.skillNameToken == nameToken)
                            { skill = variant.skillDef; break; }
                        // The inner break only leaves the variant loop; this one stops the search
                        // over slots.
                        if (skill) break;
                    }
                }
                // The fallback can find a def that isn't on the named body, since it matches by
                // name token alone.
                if (!skill)
                    foreach (var def in SkillCatalog.allSkillDefs)
                        if (def && def.skillNameToken == nameToken) { skill = def; break; }
                if (!skill) { Log.LogWarning(label + " skill (" + nameToken + " on " + bodyName + ") not found; its cooldown is unchanged."); return -1f; }
                float oldCd = skill.baseRechargeInterval;
                Log.LogInfo(label + " (" + skill.name + ") cooldown " + oldCd + "s -> " + seconds + "s");
                // The def is a shared asset, so every loadout using this skill gets the new
                // cooldown.
                skill.baseRechargeInterval = seconds;
                return oldCd;
            }
            catch (Exception e) { Log.LogError(label + ": " + e); return -1f; }
        }

        // Scale the cooldown of every variant with the given name tokens (across all bodies).
        static void ScaleCooldowns(string[] nameTokens, float multiplier, string label)
        {
            // A multiplier of 1 changes nothing, and 0 or below would make every cooldown zero or
            // negative, so both are ignored.
            if (multiplier <= 0f || multiplier == 1f) return;
            try
            {
                int found = 0;
                foreach (var def in SkillCatalog.allSkillDefs)
                {
                    // Every def whose name token is in the list is scaled, across all bodies.
                    // Copies of the same skill are all changed.
                    if (!def || System.Array.IndexOf(nameTokens, def.skillNameToken) < 0) continue;
                    float oldCd = def.baseRechargeInterval;
                    def.baseRechargeInterval *= multiplier;
                    Log.LogInfo(label + " (" + def.name + ") cooldown " + oldCd + "s -> " + def.baseRechargeInterval + "s");
                    found++;
                }
                // A zero count means no def carried any of the tokens.
                if (found == 0) Log.LogWarning(label + " skills not found; their cooldowns are unchanged.");
            }
            catch (Exception e) { Log.LogError(label + ": " + e); }
        }

        /// <summary>
        /// Converts the configured percent into a multiplier against 150, e.g. 900 / 150 = 6. It
        /// then multiplies childDamageCoefficient on every projectile prefab that carries
        /// LunarStakesLightningController.
        /// </summary>
        static void ScaleStakeLightning()
        {
            try
            {
                float mult = lunarStakeLightningDamage.Value / VanillaStakeLightningDamage;
                // Checked after the division. A zero or negative setting, or exactly 150, leaves
                // the prefabs alone.
                if (lunarStakeLightningDamage.Value <= 0f || mult == 1f) return;
                int found = 0;
                // Walks every registered projectile prefab, so every variant that carries the
                // controller is scaled.
                for (int i = 0; i < ProjectileCatalog.projectilePrefabCount; i++)
                {
                    var prefab = ProjectileCatalog.GetProjectilePrefab(i);
                    var bolt = prefab ? prefab.GetComponent<LunarStakesLightningController>() : null;
                    if (!bolt) continue;
                    float old = bolt.childDamageCoefficient;
                    bolt.childDamageCoefficient *= mult;
                    Log.LogInfo("Lunar Stakes lightning (" + prefab.name + ") damage coefficient " + old + " -> " + bolt.childDamageCoefficient);
                    found++;
                }
                if (found == 0) Log.LogWarning("Lunar Stakes projectile not found; its lightning damage is unchanged.");
            }
            catch (Exception e) { Log.LogError("Lunar Stakes lightning: " + e); }
        }

        // Find a skill of a body by its name token directly from the prefab's skill families.
        static SkillDef FindSkill(string bodyName, string nameToken)
        {
            // Unlike SetCooldown, there is no SkillCatalog fallback: a missing body or token
            // returns null.
            var body = BodyCatalog.FindBodyPrefab(bodyName);
            if (body)
                foreach (var generic in body.GetComponents<GenericSkill>())
                {
                    var family = generic ? generic.skillFamily : null;
                    if (!family || family.variants == null) continue;
                    foreach (var variant in family.variants)
                        if (variant.skillDef && variant.skillDef.skillNameToken == nameToken)
                            return variant.skillDef;
                }
            return null;
        }

        /// <summary>
        /// Tries, in order: the SkillLocator's enabled passive; the first variant of any slot whose
        /// slot name or family name contains "passive"; the locator's passive even when disabled;
        /// and, if asked, the survivor's description. Returns null with a warning when none yields
        /// a token. Errors are swallowed and end in the same warning.
        /// </summary>
        static string PassiveToken(string bodyName, bool survivorFallback = false)
        {
            try
            {
                var body = BodyCatalog.FindBodyPrefab(bodyName);
                var locator = body ? body.GetComponent<SkillLocator>() : null;
                // The passive's token, or the token of a skill whose name looks like a passive.
                if (locator && locator.passiveSkill.enabled && !string.IsNullOrEmpty(locator.passiveSkill.skillDescriptionToken))
                    return locator.passiveSkill.skillDescriptionToken;
                if (body)
                    foreach (var generic in body.GetComponents<GenericSkill>())
                    {
                        var family = generic ? generic.skillFamily : null;
                        bool looksLikePassive = (generic.skillName ?? "").IndexOf("passive", StringComparison.OrdinalIgnoreCase) >= 0
                            || (family && family.name.IndexOf("passive", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!generic || !looksLikePassive || family.variants == null || family.variants.Length == 0) continue;
                        // Only the first variant is used, the family's default one.
                        var firstSkill = family.variants[0].skillDef;
                        if (firstSkill && !string.IsNullOrEmpty(firstSkill.skillDescriptionToken)) return firstSkill.skillDescriptionToken;
                    }
                // Fallback: the locator's passive token even if the passive is disabled
                if (locator && !string.IsNullOrEmpty(locator.passiveSkill.skillDescriptionToken)) return locator.passiveSkill.skillDescriptionToken;
                // No passive at all: use the survivor's character description.
                var survivor = survivorFallback && body ? SurvivorCatalog.FindSurvivorDefFromBody(body) : null;
                // Reached only when survivorFallback is true and a survivor def exists for the
                // body.
                if (survivor && !string.IsNullOrEmpty(survivor.descriptionToken))
                {
                    Log.LogInfo(bodyName + " has no passive; its changes are added to its character description (" + survivor.descriptionToken + ").");
                    return survivor.descriptionToken;
                }
            }
            catch (Exception) { }
            Log.LogWarning(bodyName + " passive description not found; its text is unchanged.");
            return null;
        }

        // Some skills exist twice as separate skill defs with the same name, only one on the body
        // (e.g. Drifter's Tornado Slam "bag" copy). Update the other copy too.
        static void SetMatchingCooldowns(string nameToken, float oldSeconds, float seconds, string label)
        {
            // A -1 from SetCooldown (not found) stops here. A def counts as the matching copy only
            // if its interval still equals the old value within 0.001 s, so a def that was already
            // changed, or tuned differently, is left alone.
            if (oldSeconds <= 0) return;
            try
            {
                foreach (var def in SkillCatalog.allSkillDefs)
                    if (def && def.skillNameToken == nameToken && Mathf.Abs(def.baseRechargeInterval - oldSeconds) < 0.001f)
                    {
                        Log.LogInfo(label + " (" + def.name + ") cooldown " + def.baseRechargeInterval + "s -> " + seconds + "s");
                        def.baseRechargeInterval = seconds;
                    }
            }
            catch (Exception e) { Log.LogError(label + ": " + e); }
        }

        // ---------- Modded survivors: base damage ----------

        static void ScaleModdedSurvivors(float multiplier)
        {
            // A multiplier of 1 or below 0 changes nothing.
            if (multiplier <= 0f || multiplier == 1f) return;
            try
            {
                HashSet<CharacterBody> scaledBodies = new HashSet<CharacterBody>(); // some mods list the same body twice
                foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks)
                {
                    // A null identifier becomes empty; it then doesn't start with "RoR2." and the
                    // pack counts as modded.
                    string id = pack.identifier ?? string.Empty;
                    // "RoR2.*" packs are the game's own; RoR2.LegacyModContent counts as modded
                    if (id.StartsWith("RoR2.", StringComparison.Ordinal) && id != "RoR2.LegacyModContent") continue; // vanilla survivor
                    foreach (SurvivorDef def in pack.survivorDefs)
                    {
                        CharacterBody body = def && def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
                        // HashSet.Add returns false for a body already scaled, so each body is
                        // multiplied only once.
                        if (!body || !scaledBodies.Add(body)) continue;
                        float old = body.baseDamage;
                        body.baseDamage *= multiplier;
                        body.levelDamage *= multiplier; // damage per level rises with base damage too
                        Log.LogInfo("Modded survivor " + def.cachedName + " (" + id + ") base damage " + Num(old) + " -> " + Num(body.baseDamage));
                    }
                }
                // An empty set means no pack outside the vanilla ones had a survivor with a
                // CharacterBody.
                if (scaledBodies.Count == 0) Log.LogInfo("No modded survivors found; nothing to scale.");
            }
            catch (Exception e) { Log.LogError("Modded survivors: " + e); }
        }

        // ---------- Railgunner Polar Field Device ----------

        // Scales the whole Polar Field: every BuffWard (the slow area) and the sphere collider of every
        // SlowDownProjectiles zone (the projectile area).
        static void ScalePolarField(float multiplier)
        {
            // A multiplier of 1 changes nothing, and 0 or below would collapse or invert the
            // radii.
            if (multiplier <= 0f || multiplier == 1f) return;
            try
            {
                GameObject prefab = null;
                // The projectile catalog is tried first. If the name isn't registered there, the
                // prefab is loaded synchronously from Addressables by its asset path.
                int projIndex = ProjectileCatalog.FindProjectileIndex("RailgunnerMineAltDetonated");
                if (projIndex >= 0) prefab = ProjectileCatalog.GetProjectilePrefab(projIndex);
                if (!prefab) prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerMineAltDetonated.prefab").WaitForCompletion();
                if (!prefab) { Log.LogWarning("Polar Field prefab not found; its radius is unchanged."); return; }
                int wardCount = 0, zoneCount = 0;
                // Passing true includes inactive children, so areas that are disabled on the
                // prefab are scaled as well.
                foreach (BuffWard ward in prefab.GetComponentsInChildren<BuffWard>(true))
                {
                    Log.LogInfo("Polar Field slow radius " + ward.radius + "m -> " + ward.radius * multiplier + "m");
                    ward.radius *= multiplier;
                    wardCount++;
                }
                // Only sphere colliders on the zone's own object are enlarged. Their radius is in
                // local units, so the object's scale still applies on top.
                foreach (SlowDownProjectiles zone in prefab.GetComponentsInChildren<SlowDownProjectiles>(true))
                    foreach (SphereCollider zoneCollider in zone.GetComponents<SphereCollider>())
                    {
                        zoneCollider.radius *= multiplier;
                        zoneCount++;
                    }
                // Warns only when neither kind of area was found.
                if (wardCount == 0 && zoneCount == 0) Log.LogWarning("Polar Field has no slow area or projectile area to scale; its radius is unchanged.");
                else Log.LogInfo("Polar Field radius x" + multiplier + " (" + wardCount + " slow area, " + zoneCount + " projectile area).");
            }
            catch (Exception e) { Log.LogError("Polar Field radius: " + e); }
        }

        /// <summary>
        /// The pickup's root is its baseObject when set, otherwise its transform root. It counts as
        /// CHEF food if a ChefFoodPickController is on or under that root, or above it, or if the
        /// root's name starts with "ChefFoodPickup".
        /// </summary>
        static bool IsChefFood(HealthPickup pickup, out GameObject root)
        {
            root = pickup.baseObject ? pickup.baseObject : pickup.transform.root.gameObject;
            return root.GetComponentInChildren<ChefFoodPickController>(true) || root.GetComponentInParent<ChefFoodPickController>() || root.name.StartsWith("ChefFoodPickup", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs before the pickup's own trigger logic. OnTriggerStay fires on every physics step,
        /// so the first visit tags the pickup with Boosted; its healing is multiplied exactly once
        /// and CHEF food gets its ingredient count stored. The touching body is passed to the
        /// postfix only when the server would let it eat this food.
        /// </summary>
        static void ChefFoodPrefix(HealthPickup __instance, Collider other, out CharacterBody __state)
        {
            // __state is an out parameter, so it must be assigned on every path. Null tells the
            // postfix to do nothing.
            __state = null;
            try
            {
                if (!__instance) return;
                bool food = IsChefFood(__instance, out _);
                // Non-food pickups are tagged too, so the component lookup is skipped for them on
                // later steps.
                if (!__instance.GetComponent<Boosted>())
                {
                    __instance.gameObject.AddComponent<Boosted>();
                    if (food)
                    {
                        // Work out the ingredient count once, from the meal's size.
                        if (!__instance.GetComponentInParent<ChefFoodCount>())
                        {
                            // The count goes on the transform root, where ChefFoodPostfix finds it
                            // through GetComponentInParent.
                            Transform itemRoot = __instance.transform.root;
                            var counter = itemRoot.gameObject.AddComponent<ChefFoodCount>();
                            // A root scaled 1.5 gives 2 ingredients; Max keeps a very small meal
                            // at 1 or more.
                            counter.count = Mathf.Max(1, Mathf.RoundToInt(itemRoot.localScale.x / 0.75f)); // each 0.75 of scale = one ingredient
                        }
                        // Both parts scale by the same factor, e.g. 5x turns 4% of max HP plus 2
                        // flat into 20% plus 10.
                        __instance.flatHealing *= chefFoodHealing.Value;
                        __instance.fractionalHealing *= chefFoodHealing.Value;
                    }
                }
                // Mirrors the conditions for eating: server only, pickup still alive, and the
                // touching object on the pickup's team.
                if (food && NetworkServer.active && __instance.alive && other && __instance.teamFilter && TeamComponent.GetObjectTeam(other.gameObject) == __instance.teamFilter.teamIndex)
                    __state = other.GetComponent<CharacterBody>();
            }
            catch (Exception e) { Log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Grants the feast buff for boost seconds times ingredients, e.g. 5 s x 3 = 15 s. The
        /// ingredient count is read from ChefFoodCount on the pickup or a parent, and defaults to 2
        /// when absent. Skipped when the buff never got registered (buffIndex None) or either
        /// setting is 0 or below.
        /// </summary>
        static void ChefFoodPostfix(HealthPickup __instance, CharacterBody __state)
        {
            try
            {
                if (!__state || !chefFeastBuff || chefFeastBuff.buffIndex == BuffIndex.None || chefFoodDamageBoost.Value <= 0f || chefFoodBoostSeconds.Value <= 0f) return;
                var count = __instance.GetComponentInParent<ChefFoodCount>();
                int ingredients = count ? count.count : 2;
                __state.AddTimedBuff(chefFeastBuff, chefFoodBoostSeconds.Value * ingredients);
            }
            catch (Exception e) { Log.LogWarning("CHEF food boost: " + e.Message); }
        }

        /// <summary>
        /// Server-side. Instantiates the CHEF food prefab 3 m out horizontally in a random
        /// direction and 1 m above CHEF's core, and gives it CHEF's team (Player if he has no team
        /// component). Healing and scale are set from the ingredient count, then the drop is
        /// spawned on the network. ChefFoodPrefix still applies the healing multiplier on first
        /// touch, since the drop has no Boosted tag yet.
        /// </summary>
        static void SpawnChefFood(CharacterBody chef, int ingredients)
        {
            try
            {
                var prefab = LegacyResourcesAPI.Load<GameObject>("Chef/ChefFoodPickup");
                if (!prefab) return;
                // Normalizing puts the drop on a 3 m circle around CHEF rather than anywhere
                // inside it.
                var offset = UnityEngine.Random.insideUnitCircle.normalized * 3f;
                Vector3 position = chef.corePosition + new Vector3(offset.x, 1f, offset.y);
                var drop = Object.Instantiate(prefab, position, UnityEngine.Random.rotation);
                var filter = drop.GetComponent<TeamFilter>();
                if (filter) filter.teamIndex = chef.teamComponent ? chef.teamComponent.teamIndex : TeamIndex.Player;
                var pickup = drop.GetComponentInChildren<HealthPickup>();
                // Two ingredients give 4 flat plus 8% healing before the food multiplier.
                if (pickup) { pickup.flatHealing = 2f * ingredients; pickup.fractionalHealing = 0.04f * ingredients; }
                // With the count already stored, ChefFoodPrefix finds it and skips its size-based
                // estimate.
                drop.AddComponent<ChefFoodCount>().count = ingredients;
                // The same 0.75-per-ingredient ratio that ChefFoodPrefix divides back out, so 2
                // ingredients give scale 1.5 and read back as 2.
                float size = 0.75f * ingredients; // a bigger meal for more ingredients
                drop.transform.localScale = new Vector3(size, size, size);
                NetworkServer.Spawn(drop);
            }
            catch (Exception e) { Log.LogWarning("CHEF periodic food: " + e.Message); }
        }

        /// <summary>
        /// Called for every body that starts. CHEF gets the periodic food component only on the
        /// server, where the food can be spawned. Artificer gets AirborneMage on every machine, so
        /// each side marks stats dirty on take-off and landing. The GetComponent checks keep it to
        /// one component of each kind per body.
        /// </summary>
        static void OnBodyStart(CharacterBody body)
        {
            try
            {
                if (!body) return;
                if (chefIndex != BodyIndex.None && body.bodyIndex == chefIndex && NetworkServer.active && !body.GetComponent<ChefPeriodicFood>())
                    body.gameObject.AddComponent<ChefPeriodicFood>();
                if (mageIndex != BodyIndex.None && body.bodyIndex == mageIndex && !body.GetComponent<AirborneMage>())
                    body.gameObject.AddComponent<AirborneMage>();
            }
            catch (Exception e) { Log.LogWarning("Body setup: " + e.Message); }
        }

        // ---------- Acolyte Blade Slice damage ----------

        static void BladeComboPrefix(BaseBladeCombo __instance)
        {
            try
            {
                // Runs before OnEnter reads the coefficient, so the attack uses the scaled value:
                // 2x for combo hits at 300, and 1.95x for the jump and sprint strikes at 390.
                // Other subclasses are left alone.
                if (__instance is BladeCombo)
                    __instance.damageCoefficient *= acolytePrimaryDamage.Value / VanillaAcolytePrimaryDamage;
                else if (__instance is BladeJumpStrike || __instance is BladeSprintStrike)
                    __instance.damageCoefficient *= acolyteQuickstrikeDamage.Value / VanillaAcolyteQuickstrikeDamage;
            }
            catch (Exception e) { Log.LogWarning("Blade Slice damage: " + e.Message); }
        }

        /// <summary>
        /// True only for a living Artificer body whose motor isn't grounded. Any other body, a
        /// missing motor or health component, or an unresolved index gives false. Every Artificer
        /// hook and AirborneMage use this one test.
        /// </summary>
        static bool MageAirborne(CharacterBody body)
        {
            if (mageIndex == BodyIndex.None || !body || body.bodyIndex != mageIndex) return false;
            var motor = body.characterMotor;
            return motor && !motor.isGrounded && body.healthComponent && body.healthComponent.alive;
        }

        /// <summary>
        /// Scans the active buffs, bounded by both the count and the array length, for any buff
        /// flagged as a debuff. It then checks for any DoT stack on the body's DotController.
        /// </summary>
        static bool HasDebuffOrDot(CharacterBody body)
        {
            var buffs = body.activeBuffsList;
            if (buffs != null)
                for (int i = 0; i < body.activeBuffsListCount && i < buffs.Length; i++)
                {
                    var buffDef = BuffCatalog.GetBuffDef(buffs[i]);
                    if (buffDef && buffDef.isDebuff) return true;
                }
            var dots = DotController.FindDotController(body.gameObject);
            return dots && dots.dotStackList != null && dots.dotStackList.Count > 0;
        }

        // Airborne Artificer ignores knockback.
        static bool MageForcePrefix(CharacterMotor __instance)
        {
            // Returning false skips ApplyForceImpulse entirely, so no impulse from any source
            // moves an airborne Artificer while immunity is on.
            return !mageAirImmunity.Value || !MageAirborne(__instance.body);
        }

        // Debuffs routed through the debuff-immunity check are blocked while airborne.
        static bool MageDebuffPrefix(CharacterBody body, ref bool __result)
        {
            // Setting __result and returning false skips the original and tells its caller the
            // debuff was blocked. Otherwise the original decides.
            if (mageAirImmunity.Value && MageAirborne(body))
            {
                __result = true; // blocked
                return false;
            }
            return true;
        }

        // Airborne Artificer can't be stunned, frozen, shocked, put in pain or immobilized.
        static bool MageHurtStatePrefix(SetStateOnHurt __instance)
        {
            // A false return skips whichever stun, freeze, shock, pain, immobilize or hurt-state
            // entry point was called. A destroyed instance lets the original run.
            return !mageAirImmunity.Value || !__instance || !MageAirborne(__instance.GetComponent<CharacterBody>());
        }

        /// <summary>
        /// Counts only dual-wield states that actually apply the Power Mode buff. The count lives
        /// in a per-body component, incremented here and decremented on exit, so overlapping states
        /// keep the armor until the last one ends. MarkAllStatsDirty makes RecalculateStatsPostfix
        /// run with the new count.
        /// </summary>
        static void PowerModeEnterPostfix(ToolbotDualWieldBase __instance)
        {
            try
            {
                var body = BodyOf(__instance);
                if (ToolbotDualWieldBase.bonusBuff && __instance.applyBonusBuff && body)
                {
                    var tracker = body.GetComponent<PowerModeTracker>();
                    if (!tracker) tracker = body.gameObject.AddComponent<PowerModeTracker>();
                    tracker.activeStates++;
                    body.MarkAllStatsDirty();
                }
            }
            catch (Exception e) { Log.LogWarning("Power Mode: " + e.Message); }
        }

        static void PowerModeExitPostfix(ToolbotDualWieldBase __instance)
        {
            try
            {
                var body = BodyOf(__instance);
                if (ToolbotDualWieldBase.bonusBuff && __instance.applyBonusBuff && body)
                {
                    var tracker = body.GetComponent<PowerModeTracker>();
                    // Clamped at 0, so an exit without a matching enter can't drive the count
                    // negative.
                    if (tracker) { tracker.activeStates = Mathf.Max(0, tracker.activeStates - 1); body.MarkAllStatsDirty(); }
                }
            }
            catch (Exception e) { Log.LogWarning("Power Mode: " + e.Message); }
        }

        /// <summary>
        /// Null when the state has no state machine, so callers must check the result.
        /// </summary>
        static CharacterBody BodyOf(EntityStates.EntityState state)
        {
            return state.outer ? state.outer.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// Runs after the game has computed every stat, so these changes land on top of item and
        /// buff effects. Damage multipliers compound: the feast at 100% (2x) and airborne 2x
        /// together give 4x damage. Power Mode armor needs both a positive tracker count and the
        /// buff present.
        /// </summary>
        static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (!__instance) return;
            // N'kuhana's Favor grants armor as well as attack speed
            if (__instance.inventory && DLC4Content.Items.ConvertHealingToAttackSpeed && __instance.inventory.GetItemCountEffective(DLC4Content.Items.ConvertHealingToAttackSpeed) > 0)
                __instance.armor += favorArmor.Value - VanillaFavorArmor;
            // Eating CHEF's food gives more damage for a while
            if (chefFeastBuff && chefFeastBuff.buffIndex != BuffIndex.None && __instance.HasBuff(chefFeastBuff) && chefFoodDamageBoost.Value > 0f)
                __instance.damage *= 1f + chefFoodDamageBoost.Value / 100f;
            // Artificer while in the air
            if (MageAirborne(__instance))
            {
                // Added to and multiplied into the stats only while MageAirborne holds.
                // AirborneMage marks stats dirty on each change so this is re-evaluated.
                __instance.armor += mageAirArmor.Value;
                __instance.damage *= mageAirDamage.Value;
            }
            // Only MUL-T can continue to the Power Mode armor below.
            if (toolbotIndex == BodyIndex.None || __instance.bodyIndex != toolbotIndex) return;
            var tracker = __instance.GetComponent<PowerModeTracker>();
            // With 200 configured, 200 - 100 adds 100 armor on top of what the game itself grants
            // in Power Mode.
            if (tracker && tracker.activeStates > 0 && ToolbotDualWieldBase.bonusBuff && __instance.HasBuff(ToolbotDualWieldBase.bonusBuff))
                __instance.armor += powerModeArmor.Value - VanillaPowerModeArmor;
        }

        /// <summary>
        /// Marker: its presence means this pickup's healing has already been multiplied.
        /// </summary>
        class Boosted : MonoBehaviour { }

        /// <summary>
        /// Number of currently active dual-wield states that apply the buff on this body.
        /// </summary>
        class PowerModeTracker : MonoBehaviour { public int activeStates; }

        /// <summary>
        /// Ingredient count stored on a meal's root object.
        /// </summary>
        class ChefFoodCount : MonoBehaviour { public int count; }

        /// <summary>
        /// Supplies the one custom buff to the game's content system. Only GenerateContentPackAsync
        /// hands anything over, by copying the pack into the output; the other two steps just
        /// report completion.
        /// </summary>
        class ContentProvider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();

            public string identifier => "custom.MiscellaneousBuffs";

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                try
                {
                    // Sets the pack's identifier through reflection, and ignores any error, so
                    // loading goes on without it.
                    var identifierProperty = AccessTools.Property(typeof(ContentPack), "identifier");
                    if (identifierProperty != null) identifierProperty.SetValue(pack, "custom.MiscellaneousBuffs", null);
                }
                catch { }
                // When the buff failed to be created, nothing is added and the pack stays empty.
                if (chefFeastBuff) pack.buffDefs.Add(new[] { chefFeastBuff });
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }
        }

        /// <summary>
        /// Server-only timer. It counts fixed-step time while CHEF is alive and drops a meal each
        /// time the interval is reached, then restarts from 0. While he is dead, or the setting is
        /// 0, the timer pauses without resetting, so time counted before death still counts.
        /// </summary>
        class ChefPeriodicFood : MonoBehaviour
        {
            CharacterBody body;
            float timer;

            void Awake() { body = GetComponent<CharacterBody>(); }

            void FixedUpdate()
            {
                if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || chefPeriodicFoodInterval.Value <= 0f) return;
                timer += Time.fixedDeltaTime;
                if (timer < chefPeriodicFoodInterval.Value) return;
                // Resetting to 0 rather than subtracting the interval drops the overshoot, which
                // is at most one fixed step.
                timer = 0f;
                SpawnChefFood(body, Mathf.Max(1, chefPeriodicFoodIngredients.Value));
            }
        }

        /// <summary>
        /// Watches for take-off and landing on every fixed step. On either change it marks stats
        /// dirty, so the airborne armor and damage are added or removed. On the server, with
        /// immunity on, it cleanses at take-off and on any airborne step where a debuff or DoT is
        /// present.
        /// </summary>
        class AirborneMage : MonoBehaviour
        {
            CharacterBody body;
            bool wasAirborne;

            void Awake() { body = GetComponent<CharacterBody>(); }

            void FixedUpdate()
            {
                if (!body) return;
                bool airborne = MageAirborne(body);
                bool tookOff = airborne && !wasAirborne;
                if (airborne != wasAirborne)
                {
                    wasAirborne = airborne;
                    body.MarkAllStatsDirty();
                }
                // Cleanse on take-off and whenever a debuff or DoT shows up in the air.
                if (airborne && NetworkServer.active && mageAirImmunity.Value && (tookOff || HasDebuffOrDot(body)))
                {
                    // The take-off flag is passed as one of the cleanse options, so that option
                    // only applies on the step she leaves the ground. Errors are ignored so the
                    // per-step check keeps running.
                    try { CleanseSystem.CleanseBodyServer(body, true, false, false, true, tookOff, false); }
                    catch (Exception) { }
                }
            }
        }

        // ---------- Polar Field Device deletes projectiles ----------

        class PolarFieldState : MonoBehaviour { public bool resolved; public bool isPolarField, logged; }

        // True if this SlowDownProjectiles zone belongs to a Railgunner's Polar Field Device: decided by
        // the owner's body, or by the prefab name while the owner is unknown.
        static bool IsPolarField(SlowDownProjectiles field)
        {
            // With deletion off, every zone returns false and the game's slowing behaves as usual.
            if (!polarFieldDeletes.Value || !field) return false;
            // The answer is cached per zone. Once the owner has been seen, later calls skip the
            // lookup.
            var state = field.GetComponent<PolarFieldState>();
            if (!state) state = field.gameObject.AddComponent<PolarFieldState>();
            if (!state.resolved)
            {
                var owner = field.GetComponentInParent<ProjectileController>();
                var ownerBody = owner && owner.owner ? owner.owner.GetComponent<CharacterBody>() : null;
                // With an owner body, the zone is a Polar Field only if that body is a Railgunner.
                if (ownerBody) { state.isPolarField = ownerBody.bodyIndex == railgunnerIndex; state.resolved = true; }
                else
                {
                    // Without one, the root object's name decides.
                    state.isPolarField = field.transform.root.name.IndexOf("RailgunnerMineAlt", StringComparison.OrdinalIgnoreCase) >= 0;
                    state.resolved = owner && owner.owner; // unresolvable without owner: decide this call, retry later
                }
            }
            return state.isPolarField;
        }

        /// <summary>
        /// Skipping OnTriggerEnter means projectiles entering a Polar Field are never slowed.
        /// </summary>
        static bool SlowDownTriggerPrefix(SlowDownProjectiles __instance) { return !IsPolarField(__instance); }

        static bool SlowDownFixedUpdatePrefix(SlowDownProjectiles __instance)
        {
            // Any other zone runs the game's FixedUpdate unchanged.
            if (!IsPolarField(__instance)) return true;
            // Only the server deletes. Clients just skip the original.
            if (NetworkServer.active) DeleteProjectilesInside(__instance);
            return false;
        }

        // Destroy every enemy projectile whose position is inside this field this frame.
        static void DeleteProjectilesInside(SlowDownProjectiles field)
        {
            try
            {
                // A missing or disabled collider means the field isn't active, so nothing is
                // deleted.
                var collider = field.GetComponent<Collider>();
                if (!collider || !collider.enabled) return;
                // The team defaults to Player when the field has no TeamFilter. Projectiles of the
                // field's team are spared.
                TeamIndex fieldTeam = field.teamFilter ? field.teamFilter.teamIndex : TeamIndex.Player;
                SphereCollider sphere = collider as SphereCollider;
                Vector3 center = Vector3.zero; float radiusSqrLimit = 0f;
                if (sphere)
                {
                    Vector3 scale = sphere.transform.lossyScale;
                    // The world radius is the local radius times the largest absolute axis of the
                    // lossy scale, the way Unity sizes a sphere collider; squared distances are
                    // compared to avoid a square root. Radius 10 with scale (2,1,1) gives 20 m and
                    // a limit of 400.
                    float worldRadius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    center = sphere.transform.TransformPoint(sphere.center);
                    radiusSqrLimit = worldRadius * worldRadius;
                }
                // The field's own projectile is skipped, so it never deletes itself.
                var ownController = field.GetComponentInParent<ProjectileController>();
                // Every live ProjectileController is scanned on each step. Matches are collected
                // first and destroyed afterwards, so the tracker list isn't walked while entries
                // are being destroyed.
                var projectiles = InstanceTracker.GetInstancesList<ProjectileController>();
                List<ProjectileController> doomed = null;
                for (int i = 0; i < projectiles.Count; i++)
                {
                    var projectile = projectiles[i];
                    // Skipped: destroyed entries, the field itself, projectiles flagged
                    // cannotBeDeleted, ones without a team, and the field's own team.
                    if (!projectile || projectile == ownController || projectile.cannotBeDeleted || !projectile.teamFilter || projectile.teamFilter.teamIndex == fieldTeam) continue;
                    Vector3 point = projectile.transform.position;
                    // Other collider shapes use ClosestPoint, which returns the point itself when
                    // it lies inside. A near-zero distance therefore means inside.
                    bool inside = sphere ? (point - center).sqrMagnitude <= radiusSqrLimit : (collider.ClosestPoint(point) - point).sqrMagnitude < 0.0001f;
                    if (!inside) continue;
                    (doomed ?? (doomed = new List<ProjectileController>())).Add(projectile);
                }
                if (doomed == null) return;
                var marker = field.GetComponent<PolarFieldState>();
                // The logged flag keeps this to one debug line per field.
                if (marker && !marker.logged) { marker.logged = true; Log.LogDebug("Polar Field deleting projectiles."); }
                Vector3 fieldPosition = field.transform.position;
                for (int i = 0; i < doomed.Count; i++)
                {
                    var projectile = doomed[i];
                    if (!projectile) continue;
                    // At most 8 tracer effects are spawned per step, and only when the setting is
                    // on and the effect prefab exists; the deletions themselves are not capped.
                    if (polarFieldEffect.Value && DefenseMatrixOn.tracerEffectPrefab && i < 8)
                        EffectManager.SpawnEffect(DefenseMatrixOn.tracerEffectPrefab, new EffectData { origin = projectile.transform.position, start = fieldPosition }, true);
                    EntityStates.EntityState.Destroy(projectile.gameObject);
                }
            }
            catch (Exception e) { Log.LogWarning("Polar Field: " + e.Message); }
        }

        // ---------- Seeker Palm Blast size/damage/healing ----------

        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmHealRadius, palmHealingToApply;
        /// <summary>
        /// Field references filled in Awake. They stay null if a lookup failed, and the patches
        /// that need them are then not installed.
        /// </summary>
        static AccessTools.FieldRef<PalmBlastProjectileController, ProjectileOverlapAttack> palmOverlap;

        // Replicated copies of the projectile don't run PalmBlastProjectileController.Init (server-only),
        // so their size is set when they start.
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmBaseSize, palmSizePerStack, palmFinalSpeed;
        static AccessTools.FieldRef<PalmBlastProjectileController, ProjectileSimple> palmSimple;
        /// <summary>
        /// Limits the speed and range log to the first Palm Blast.
        /// </summary>
        static bool palmTravelLogged;

        /// <summary>
        /// Marker that stops a client copy from being scaled a second time.
        /// </summary>
        class PalmClientScaled : MonoBehaviour { }

        /// <summary>
        /// Scales client copies to match the server. The size is the base size plus the owner's
        /// Chakra buff count times the per-stack bonus, then times the configured multiplier (1 if
        /// the setting is 0 or below). A base of 1 with 2 stacks at 0.5 each and a multiplier of
        /// 3.5 scales the transform by 7.
        /// </summary>
        static void ProjectileStartPostfix(ProjectileController __instance)
        {
            // Server copies get their size in Init — only the replicated copies need this.
            if (NetworkServer.active || !__instance || palmBaseSize == null) return;
            try
            {
                var palm = __instance.GetComponent<PalmBlastProjectileController>();
                if (!palm || palm.GetComponent<PalmClientScaled>()) return;
                palm.gameObject.AddComponent<PalmClientScaled>();
                float size = palmBaseSize(palm);
                var owner = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
                // Without an owner body only the base size is used.
                if (owner && DLC2Content.Buffs.ChakraBuff) size += owner.GetBuffCount(DLC2Content.Buffs.ChakraBuff) * palmSizePerStack(palm);
                float multiplier = palmSize.Value > 0f ? palmSize.Value : 1f;
                palm.transform.localScale *= size * multiplier;
            }
            catch (Exception e) { Log.LogWarning("Palm Blast (client size): " + e.Message); }
        }

        /// <summary>
        /// Runs on the server after Init has set the hand's size and healing. The size multiplier
        /// scales the transform and the heal radius together. Healing and overlap damage are
        /// multiplied whatever their setting, so a value of 1 leaves them as they are.
        /// SetPalmTravel then adjusts speed and lifetime.
        /// </summary>
        static void PalmBlastInitPostfix(PalmBlastProjectileController __instance)
        {
            try
            {
                float size = palmSize.Value;
                if (size > 0f && size != 1f)
                {
                    __instance.transform.localScale *= size;
                    palmHealRadius(__instance) *= size;
                }
                palmHealingToApply(__instance) *= palmHealing.Value;
                var overlap = palmOverlap(__instance);
                if (overlap) overlap.damageCoefficient *= palmDamage.Value;
                SetPalmTravel(__instance);
            }
            catch (Exception e) { Log.LogWarning("Palm Blast: " + e.Message); }
        }

        // Faster hand, and a lifetime long enough to cover the configured range.
        static void SetPalmTravel(PalmBlastProjectileController palm)
        {
            // Speed and lifetime both need their accessors; without either, the travel change is
            // skipped.
            if (palmFinalSpeed == null || palmSimple == null) return;
            var simple = palmSimple(palm);
            if (!simple) return;
            float oldSpeed = palmFinalSpeed(palm);
            float oldLifetime = simple.lifetime;
            float speed = oldSpeed;
            // Speed changes only for a positive setting other than 1 and a positive base speed.
            // Both the stored final speed and the forward speed that ProjectileSimple applies are
            // updated.
            if (palmSpeed.Value > 0f && palmSpeed.Value != 1f && speed > 0f)
            {
                speed *= palmSpeed.Value;
                palmFinalSpeed(palm) = speed;
                simple.desiredForwardSpeed = speed;
            }
            if (palmRange.Value > 0f && speed > 0f)
            {
                // lifetime = range / speed, and it is only ever raised. For example, 1500 m at 100
                // m/s gives 15 s; that replaces a shorter lifetime but never a longer one.
                float lifetime = palmRange.Value / speed;
                if (lifetime > simple.lifetime) simple.lifetime = lifetime;
            }
            if (!palmTravelLogged)
            {
                palmTravelLogged = true;
                Log.LogInfo("Palm Blast speed " + oldSpeed + " -> " + speed + " m/s, lifetime " + oldLifetime + "s -> " + simple.lifetime + "s (range "
                    + Mathf.RoundToInt(oldSpeed * oldLifetime) + "m -> " + Mathf.RoundToInt(speed * simple.lifetime) + "m).");
            }
        }

        // ---------- Seeker Unseen Hand teleport ----------

        class UnseenHandPending { public float timer; public Vector3 position; public bool fired; }

        /// <summary>
        /// Weakly keyed by the state instance, so an entry goes away with its state. Its presence
        /// means the teleport has already happened and firing is being delayed.
        /// </summary>
        static readonly ConditionalWeakTable<EntityStates.Seeker.UnseenHand, UnseenHandPending> uhPending = new ConditionalWeakTable<EntityStates.Seeker.UnseenHand, UnseenHandPending>();
        static AccessTools.FieldRef<EntityStates.Seeker.UnseenHand, bool> uhReleased, uhGood;
        static AccessTools.FieldRef<EntityStates.Seeker.UnseenHand, GameObject> uhIndicator;

        /// <summary>
        /// Runs on the authority only. On the step the button is let go with a good placement, it
        /// teleports the body to the indicator, then either lets FixedUpdate fire at once or
        /// records a pending entry and skips it. On later steps the entry pins the placement and
        /// counts the delay down; when the delay runs out, the button is forced up so the original
        /// fires. Any error lets the original run.
        /// </summary>
        static bool UnseenHandPrefix(EntityStates.Seeker.UnseenHand __instance)
        {
            try
            {
                if (!unseenHandTeleport.Value || !__instance.isAuthority) return true;
                // Waiting out the delay: keep the placement where the teleport went, then release the skill.
                if (uhPending.TryGetValue(__instance, out var pending))
                {
                    // After firing, the original runs normally for the rest of the state.
                    if (pending.fired) return true;
                    var indicatorNow = uhIndicator(__instance);
                    if (indicatorNow) indicatorNow.transform.position = pending.position;
                    // Held true on every waiting step, so the placement still counts as valid when
                    // the hand fires.
                    uhGood(__instance) = true;
                    pending.timer -= Time.fixedDeltaTime;
                    if (pending.timer > 0f) return false;
                    pending.fired = true;
                    // Forces the button to read as released for the original, whatever the player
                    // is holding at that moment.
                    if (__instance.inputBank) __instance.inputBank.skill2.down = false;
                    // Repeated just before firing, so the emitter is at the body's final position.
                    UpdateSoundPosition(__instance.characterBody);
                    return true;
                }
                // The teleport triggers only when the skill hasn't been released yet, the
                // placement is valid and the button is no longer held.
                if (uhReleased(__instance) || !uhGood(__instance) || !__instance.inputBank || __instance.inputBank.skill2.down) return true;
                var indicator = uhIndicator(__instance);
                var body = __instance.characterBody;
                if (!indicator || !body) return true;
                Vector3 position = indicator.transform.position;
                // Teleport to where the hand will come out.
                TeleportHelper.TeleportBody(body, position, false);
                // Moving the sound emitter right away keeps the teleport's sounds positioned at
                // the new spot.
                UpdateSoundPosition(body);
                // With no delay, returning true lets this same FixedUpdate fire the hand on the
                // teleport's tick.
                if (unseenHandFireDelay.Value <= 0f) return true;
                // The timer loses fixedDeltaTime each step, so 0.1 s at a 0.02 s step lasts five
                // steps.
                uhPending.Add(__instance, new UnseenHandPending { timer = unseenHandFireDelay.Value, position = position });
                return false;
            }
            catch (Exception e) { Log.LogWarning("Unseen Hand teleport: " + e.Message); return true; }
        }

        // While waiting to fire, skip the state's Update so the placement stays put.
        static bool UnseenHandUpdatePrefix(EntityStates.Seeker.UnseenHand __instance)
        {
            // Returns false (skip Update) only while an entry exists and hasn't fired.
            return !uhPending.TryGetValue(__instance, out var pending) || pending.fired;
        }

        // Move the body's sound emitter to where the body now is.
        static void UpdateSoundPosition(CharacterBody body)
        {
            // Errors from the sound engine are ignored.
            try { if (body) AkSoundEngine.SetObjectPosition(body.gameObject, body.transform); }
            catch (Exception) { }
        }

        // ---------- Acolyte Sacrifice Convictions ----------

        static void SacrificeFireOrbPrefix(EntityStates.Acolyte.Weapon.Sacrifice __instance)
        {
            // Negative settings leave the game's value; 0 is accepted and grants no Convictions.
            if (sacrificeConvictions.Value >= 0) __instance.soulValue = sacrificeConvictions.Value;
        }

        /// <summary>
        /// With the bonus off, a kill whose damage carries the Backup proc flag still gets its kill
        /// effect, at the victim's core or else the damage position, but OnKilledOtherServer is
        /// skipped for it, so no extra Conviction is granted. Any other kill, or any error, runs
        /// the original.
        /// </summary>
        static bool SacrificeKillPrefix(AcolyteFormController __instance, DamageReport damageReport)
        {
            if (sacrificeKillBonus.Value) return true;
            try
            {
                if (damageReport == null || damageReport.damageInfo == null || !damageReport.damageInfo.procChainMask.HasProc(ProcType.Backup)) return true;
                if (__instance.sacrificeKillEffectPrefab)
                {
                    Vector3 position = damageReport.victimBody ? damageReport.victimBody.corePosition : damageReport.damageInfo.position;
                    EffectManager.SimpleEffect(__instance.sacrificeKillEffectPrefab, position, Quaternion.identity, true);
                }
                return false;
            }
            catch (Exception e) { Log.LogWarning("Sacrifice: " + e.Message); return true; }
        }

        // ---------- Acolyte Anima Echo Litany ----------

        class EchoInvincible : MonoBehaviour { public int activeStates; }

        /// <summary>
        /// Lengthens the state's duration before OnEnter reads it, e.g. 2x makes a 9 s Litany last
        /// 18 s. A setting of 1 or below 0 is ignored.
        /// </summary>
        static void AnimaEchoEnterPrefix(BackpackActivate __instance)
        {
            if (animaEchoDuration.Value > 0f && animaEchoDuration.Value != 1f)
                __instance.duration *= animaEchoDuration.Value; // the backpack drains Convictions over this duration
        }

        /// <summary>
        /// Server only. Counts active Litany states per body and adds one stack of the hidden
        /// reject-all-damage buff per state, so each exit removes exactly its own stack.
        /// </summary>
        static void AnimaEchoEnterPostfix(BackpackActivate __instance)
        {
            try
            {
                if (!animaEchoInvincible.Value || !NetworkServer.active || !DLC2Content.Buffs.HiddenRejectAllDamage) return;
                var body = BodyOf(__instance);
                if (!body) return;
                var tracker = body.GetComponent<EchoInvincible>();
                if (!tracker) tracker = body.gameObject.AddComponent<EchoInvincible>();
                tracker.activeStates++;
                body.AddBuff(DLC2Content.Buffs.HiddenRejectAllDamage); // hidden, rejects all damage
            }
            catch (Exception e) { Log.LogWarning("Anima Echo: " + e.Message); }
        }

        /// <summary>
        /// Skips any exit that has no counted enter, such as one begun while the setting was off,
        /// so it only removes stacks this hook added.
        /// </summary>
        static void AnimaEchoExitPostfix(BackpackActivate __instance)
        {
            try
            {
                if (!NetworkServer.active) return;
                var body = BodyOf(__instance);
                var tracker = body ? body.GetComponent<EchoInvincible>() : null;
                if (!tracker || tracker.activeStates <= 0) return;
                tracker.activeStates--;
                body.RemoveBuff(DLC2Content.Buffs.HiddenRejectAllDamage);
            }
            catch (Exception e) { Log.LogWarning("Anima Echo: " + e.Message); }
        }

        // ---------- Mercenary invisible Transcendence ----------

        // Wraps the Transcendence (RoR2Content.Items.ShieldOnly) count read in CharacterBody.RecalculateStats
        // so that Mercenary on the players' team counts one hidden Transcendence more.
        static IEnumerable<CodeInstruction> TranscendenceTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Looks for the first load of the ShieldOnly static field declared on a RoR2Content
            // type, then checks up to three instructions ahead for the call to
            // Inventory.GetItemCountEffective that reads its count.
            var list = instructions.ToList();
            bool hooked = false;
            // Stops after the first hook, so only the first such count read in the method is
            // changed.
            for (int i = 0; i < list.Count - 1 && !hooked; i++)
            {
                if (list[i].opcode != OpCodes.Ldsfld) continue;
                var field = list[i].operand as System.Reflection.FieldInfo;
                if (field == null || field.Name != "ShieldOnly" || field.DeclaringType == null || !field.DeclaringType.FullName.StartsWith("RoR2.RoR2Content", StringComparison.Ordinal)) continue;
                // The count is read through Inventory.GetItemCountEffective, with an ItemDef or an ItemIndex.
                for (int j = i + 1; j < Math.Min(list.Count, i + 4); j++)
                {
                    if (list[j].opcode != OpCodes.Callvirt && list[j].opcode != OpCodes.Call) continue;
                    if (!(list[j].operand is System.Reflection.MethodInfo method) || method.Name != "GetItemCountEffective" || method.DeclaringType != typeof(RoR2.Inventory)) continue;
                    var parameters = method.GetParameters();
                    // The helper is chosen by the call's parameter type. An unknown overload
                    // abandons this candidate and the scan moves on.
                    string helperName = parameters.Length == 1 && parameters[0].ParameterType == typeof(RoR2.ItemDef) ? nameof(TranscendenceCountDef)
                                      : parameters.Length == 1 && parameters[0].ParameterType == typeof(RoR2.ItemIndex) ? nameof(TranscendenceCountIndex) : null;
                    if (helperName == null) break;
                    // The call becomes a static helper with an extra CharacterBody parameter.
                    // Inserting ldarg.0 right before it pushes the body (this) as the third
                    // argument, after the inventory and item already on the stack. Labels and
                    // exception blocks move to the new call.
                    var hook = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MiscellaneousBuffsPlugin), helperName));
                    hook.MoveLabelsFrom(list[j]).MoveBlocksFrom(list[j]);
                    list[j] = hook;
                    list.Insert(j, new CodeInstruction(OpCodes.Ldarg_0));
                    hooked = true;
                    break;
                }
            }
            // When nothing matched, the method runs unchanged and only this warning records it.
            if (!hooked) Log.LogWarning("Mercenary Transcendence: Transcendence count not found in CharacterBody.RecalculateStats; that change is off.");
            return list;
        }

        // No Transcendence counts as 1; real ones get 2 more on top.
        static int MercTranscendence(int count, CharacterBody body)
        {
            try
            {
                // Applies only to Mercenary on the Player team with the setting on. Zero becomes 1
                // and n real ones become n + 2, e.g. 1 real gives 3. Anything else, or an error,
                // returns the real count.
                if (mercTranscendence.Value && mercIndex != BodyIndex.None && body && body.bodyIndex == mercIndex
                    && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player)
                    return count <= 0 ? 1 : count + 2;
            }
            catch (Exception) { }
            return count;
        }

        /// <summary>
        /// Replaces the call to Inventory.GetItemCountEffective(ItemDef) in RecalculateStats. Its
        /// parameters match the stack order: inventory, item, then the body inserted by the
        /// transpiler.
        /// </summary>
        public static int TranscendenceCountDef(Inventory inventory, ItemDef itemDef, CharacterBody body)
        {
            return MercTranscendence(inventory.GetItemCountEffective(itemDef), body);
        }

        /// <summary>
        /// The same as TranscendenceCountDef, for the ItemIndex overload.
        /// </summary>
        public static int TranscendenceCountIndex(Inventory inventory, ItemIndex itemIndex, CharacterBody body)
        {
            return MercTranscendence(inventory.GetItemCountEffective(itemIndex), body);
        }

        // ---------- Mercenary Expose damage ----------

        static bool exposeHooked;
        /// <summary>
        /// Keeps the result to one log line, even if the transpiler runs more than once.
        /// </summary>
        static bool exposeLogged;

        /// <summary>
        /// Called each time the patched code runs, so the current setting is always used.
        /// </summary>
        static float ExposeCoefficient()
        {
            return exposeDamage.Value / 100f; // 600 -> 6x, the coefficient Expose's code path multiplies by
        }

        // Replaces the 3.5 coefficient Expose hardcodes in HealthComponent.TakeDamageProcess. Only a 3.5
        // within the instructions after the MercExpose buff read is touched.
        static IEnumerable<CodeInstruction> ExposeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var replacement = AccessTools.Method(typeof(MiscellaneousBuffsPlugin), nameof(ExposeCoefficient));
            // Counts down the instructions left to search after a MercExpose field load. Each new
            // load restarts it at 60.
            int window = 0;
            bool hooked = false;
            for (int i = 0; i < code.Count && !hooked; i++)
            {
                var inst = code[i];
                // The field is matched by name only, whatever type declares it.
                if (inst.opcode == OpCodes.Ldsfld && inst.operand is System.Reflection.FieldInfo field && field.Name == "MercExpose")
                {
                    window = 60; // the 3.5 load follows within the next instructions
                    continue;
                }
                if (window > 0)
                {
                    window--;
                    // A float constant within 0.0001 of 3.5 in the window is swapped in place for
                    // a call to ExposeCoefficient. The call pushes a float just as the constant
                    // did, so the stack stays balanced. Only the first match is replaced.
                    if (inst.opcode == OpCodes.Ldc_R4 && inst.operand is float value && Mathf.Abs(value - 3.5f) < 0.0001f)
                    {
                        inst.opcode = OpCodes.Call;
                        inst.operand = replacement;
                        hooked = true;
                    }
                }
            }
            // exposeHooked gates the Expose keyword rewrite in ApplyDescriptions, so the text only
            // changes when the code did.
            if (hooked)
            {
                exposeHooked = true;
                if (!exposeLogged)
                {
                    exposeLogged = true;
                    Log.LogInfo("Mercenary Expose damage " + VanillaExposeDamage + "% -> " + exposeDamage.Value + "%");
                }
            }
            else if (!exposeLogged)
            {
                exposeLogged = true;
                Log.LogWarning("Mercenary Expose damage not found in the game code; it is unchanged.");
            }
            return code;
        }

        // ---------- Railgunner HH44 Marksman and special damage ----------

        static bool marksmanLogged;

        /// <summary>
        /// The two specials are multiplied: 2x doubles whatever coefficient they start with. The
        /// Marksman shot is set to the configured percent / 100, e.g. 1000 gives 10. Other snipe
        /// states, or a Marksman setting of 0 or below, are left alone.
        /// </summary>
        static void SnipeEnterPrefix(EntityStates.Railgunner.Weapon.BaseFireSnipe __instance)
        {
            if (__instance is EntityStates.Railgunner.Weapon.FireSnipeSuper || __instance is EntityStates.Railgunner.Weapon.FireSnipeCryo)
            {
                if (railgunnerSpecialMult.Value > 0f && railgunnerSpecialMult.Value != 1f)
                    __instance.damageCoefficient *= railgunnerSpecialMult.Value; // Supercharge / Cryocharge
            }
            else if (!(__instance is EntityStates.Railgunner.Weapon.FireSnipeLight) || marksmanDamage.Value <= 0f) return;
            else
            {
                if (!marksmanLogged)
                {
                    marksmanLogged = true;
                    Log.LogInfo("HH44 Marksman damage " + Num(__instance.damageCoefficient * 100f) + "% -> " + Num(marksmanDamage.Value) + "%");
                }
                __instance.damageCoefficient = marksmanDamage.Value / 100f;
            }
        }

        // ---------- Drifter Tornado Slam damage ----------

        static readonly ConditionalWeakTable<EntityStates.EntityState, object> tornadoBoosted = new ConditionalWeakTable<EntityStates.EntityState, object>();

        /// <summary>
        /// Multiplies the coefficient before OnEnter uses it, e.g. 4x turns 220% into 880%. The
        /// weak table remembers boosted instances, so the same state is never multiplied twice.
        /// </summary>
        static void TornadoDamagePrefix(EntityStates.BasicMeleeAttack __instance)
        {
            try
            {
                if (tornadoDamage.Value <= 0f || tornadoDamage.Value == 1f || tornadoBoosted.TryGetValue(__instance, out _)) return;
                tornadoBoosted.Add(__instance, null); // boost each state once
                __instance.damageCoefficient *= tornadoDamage.Value;
            }
            catch (Exception e) { Log.LogWarning("Tornado Slam damage: " + e.Message); }
        }

        /// <summary>
        /// Used by the invincibility postfixes, which are also attached to BasicMeleeAttack.OnExit,
        /// to ignore every other melee state.
        /// </summary>
        static bool IsTornadoState(EntityState state)
        {
            return state is ChargeTornadoSlam || state is TornadoSlam || state is BluntForceTornado;
        }

        // ---------- Skill-state invincibility (Glaze, Laser of the Father) ----------

        class StateInvincible : MonoBehaviour
        {
            /// <summary>
            /// The active states that are granting invincibility. Overlapping states share the
            /// single buff stack, which is held until this set is empty.
            /// </summary>
            public readonly HashSet<EntityState> states = new HashSet<EntityState>();
            public bool added;                 // this component gave the body its invincibility buff
            public float releaseAt = -1f;      // non-negative: when the grace period (GlazeInvincibleExtraSeconds) ends

            /// <summary>
            /// Checked only while no tracked state is active. Re-entering a state during the grace
            /// period clears releaseAt, so the buff carries on.
            /// </summary>
            void FixedUpdate()
            {
                // Ends the invincibility once the grace period after the last tracked state is over.
                if (releaseAt >= 0f && states.Count == 0 && Time.fixedTime >= releaseAt) { releaseAt = -1f; Release(); }
            }

            // Called when the last tracked state exits, or after the grace period
            public void Release()
            {
                // The added flag makes this idempotent: the one stack this component added is
                // removed once, and only if the body still has it.
                if (!added) return;
                added = false;
                var body = GetComponent<CharacterBody>();
                if (body && body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage)) body.RemoveBuff(DLC2Content.Buffs.HiddenRejectAllDamage);
            }
        }

        /// <summary>
        /// Server only. Records the state in the body's StateInvincible set and adds the hidden
        /// reject-all-damage buff once, when the first state arrives.
        /// </summary>
        static void BeginStateInvincible(EntityState state)
        {
            if (!NetworkServer.active || !DLC2Content.Buffs.HiddenRejectAllDamage) return;
            var body = BodyOf(state);
            if (!body) return;
            var inv = body.GetComponent<StateInvincible>();
            if (!inv) inv = body.gameObject.AddComponent<StateInvincible>();
            inv.releaseAt = -1f; // restarting the skill cancels any pending grace period
            // A state already in the set, or a buff already added, adds nothing more.
            if (inv.states.Add(state) && !inv.added) { inv.added = true; body.AddBuff(DLC2Content.Buffs.HiddenRejectAllDamage); }
        }

        /// <summary>
        /// Only states recorded on enter are removed, so exits of states begun with invincibility
        /// off do nothing.
        /// </summary>
        static void StateInvincibleExitPostfix(EntityState __instance)
        {
            try
            {
                if (!NetworkServer.active) return;
                var body = BodyOf(__instance);
                var inv = body ? body.GetComponent<StateInvincible>() : null;
                if (inv && inv.states.Remove(__instance) && inv.states.Count == 0 && inv.added)
                {
                    // Glaze keeps a grace period; other skills end the invincibility at once.
                    float grace = __instance is EntityStates.Chef.Glaze ? glazeInvincibleExtraSeconds.Value : 0f;
                    // The release time uses fixedTime, the same clock StateInvincible.FixedUpdate
                    // compares against; 1 s of grace sets it 1 s ahead.
                    if (grace > 0f) inv.releaseAt = Time.fixedTime + grace; else inv.Release();
                }
            }
            catch (Exception e) { Log.LogWarning("Skill invincibility: " + e.Message); }
        }

        static void GlazeEnterPostfix(EntityStates.Chef.Glaze __instance)
        {
            // Only this enter hook checks the setting; the exit postfix works from the recorded
            // states.
            try { if (glazeInvincible.Value) BeginStateInvincible(__instance); }
            catch (Exception e) { Log.LogWarning("Glaze: " + e.Message); }
        }

        /// <summary>
        /// Scales the duration after OnEnter has set it, e.g. 1.5x turns a 4 s firing into 6 s. The
        /// aim timer is set to the same duration. Invincibility then starts through
        /// BeginStateInvincible.
        /// </summary>
        static void LaserEnterPostfix(EntityStates.FalseSon.LaserFatherCharged __instance)
        {
            try
            {
                // Fire longer, and keep aiming for the whole time
                if (laserDurationMult.Value > 0f && laserDurationMult.Value != 1f)
                {
                    __instance.duration *= laserDurationMult.Value;
                    if (__instance.characterBody) __instance.characterBody.SetAimTimer(__instance.duration);
                }
                if (laserInvincible.Value) BeginStateInvincible(__instance);
            }
            catch (Exception e) { Log.LogWarning("Laser of the Father: " + e.Message); }
        }

        // ---------- Seeker Soul Spiral invincibility ----------

        static void SoulSpiralEnterPostfix(EntityStates.Seeker.SoulSpiral __instance)
        {
            try
            {
                // Uses a timed buff, so it ends by itself after the configured seconds, whatever
                // the state does.
                if (soulSpiralInvincibleSeconds.Value <= 0f || !NetworkServer.active || !DLC2Content.Buffs.HiddenRejectAllDamage) return;
                var body = BodyOf(__instance);
                if (body) body.AddTimedBuff(DLC2Content.Buffs.HiddenRejectAllDamage, soulSpiralInvincibleSeconds.Value);
            }
            catch (Exception e) { Log.LogWarning("Soul Spiral: " + e.Message); }
        }

        // ---------- REX DIRECTIVE: Harvest fruit healing (any mod) ----------

        // Sets the fruit's healing just before it is picked up, over any value another mod set.
        static void HarvestFruitPrefix(HealthPickup __instance)
        {
            try
            {
                // As a prefix on OnTriggerStay, this rewrites the value on every step the pickup
                // is touched, before the pickup's own logic reads it. A setting of 200 sets the
                // fraction to 2.
                if (harvestFruitHealing.Value <= 0f || !__instance) return;
                var root = __instance.transform.root;
                // Matched by the root object's name prefix, ordinal and case-sensitive.
                if (root && root.name.StartsWith("TreebotFruitPack", StringComparison.Ordinal))
                    __instance.fractionalHealing = harvestFruitHealing.Value / 100f;
            }
            catch (Exception) { }
        }

        // ---------- False Son Lunar Ruin stack cap ----------

        static bool IsFalseSon(GameObject attacker)
        {
            // False before OnGameLoaded has resolved the index, or for any non-body attacker.
            if (!attacker || falseSonIndex == BodyIndex.None) return false;
            var attackerBody = attacker.GetComponent<CharacterBody>();
            return attackerBody && attackerBody.bodyIndex == falseSonIndex;
        }

        // Caps the stacks of every Lunar Ruin DoT that False Son inflicts.
        static void LunarRuinDotPrefix(ref InflictDotInfo inflictDotInfo)
        {
            try
            {
                int maxStacks = lunarRuinMaxStacks.Value;
                if (maxStacks <= 0 || inflictDotInfo.dotIndex != DotController.DotIndex.LunarRuin || !IsFalseSon(inflictDotInfo.attackerObject)) return;
                // The info is by-ref, so InflictDot sees the limit. An existing lower limit is
                // kept: with a cap of 5, a limit of 3 stays 3 and a limit of 8 becomes 5.
                if (!inflictDotInfo.maxStacksFromAttacker.HasValue || inflictDotInfo.maxStacksFromAttacker.Value > (uint)maxStacks)
                    inflictDotInfo.maxStacksFromAttacker = (uint)maxStacks;
            }
            catch (Exception) { }
        }

        // Hitting an enemy already at the cap refreshes its existing Lunar Ruin stacks instead of adding
        // another (its damage still goes through), and after the hit any stacks over the cap are trimmed off.
        static void LunarRuinHitPrefix(DamageInfo damageInfo, GameObject victim, out int __state)
        {
            // The code handed to the postfix: 0 means not a capped False Son Lunar Ruin hit, 1
            // means trim afterwards, and 2 means the damage type was removed and must be restored.
            __state = 0;
            try
            {
                int maxStacks = lunarRuinMaxStacks.Value;
                // Needs the server, a positive cap and the lunarruin buff def.
                if (maxStacks <= 0 || !NetworkServer.active || damageInfo == null || !victim || !DLC2Content.Buffs.lunarruin) return;
                if ((damageInfo.damageType.damageType & DamageType.LunarRuin) == 0 || !IsFalseSon(damageInfo.attacker)) return;
                var body = victim.GetComponent<CharacterBody>();
                if (!body) return;
                __state = 1; // this hit is ours: trim afterwards
                // Compares the buff stack count against the cap before this hit adds anything.
                if (body.GetBuffCount(DLC2Content.Buffs.lunarruin) >= maxStacks)
                {
                    // At the cap: drop the Lunar Ruin damage type for this hit (no new stack) and refresh
                    // the existing stacks instead. Restored in the postfix.
                    damageInfo.damageType.damageType &= ~DamageType.LunarRuin;
                    __state = 2;
                    // A set bit under the 0x20000000 mask in the extended damage type selects the
                    // 420 s refresh; otherwise stacks are refreshed to 5 s.
                    bool longRefresh = ((int)damageInfo.damageType.damageTypeExtended & 0x20000000) != 0;
                    RefreshLunarRuin(body, longRefresh ? 420f : 5f);
                }
            }
            catch (Exception e) { Log.LogWarning("Lunar Ruin cap: " + e.Message); }
        }

        /// <summary>
        /// For state 2 it restores the flag, so the caller's DamageInfo ends as it came, and it
        /// doesn't trim, since no stack was added. For state 1 it removes the oldest timed stacks
        /// one at a time until the cap is met, e.g. 7 stacks with a cap of 5 lose two. It stops
        /// after 10 removals or when a removal changes nothing.
        /// </summary>
        static void LunarRuinHitPostfix(DamageInfo damageInfo, GameObject victim, int __state)
        {
            try
            {
                if (__state == 2 && damageInfo != null) damageInfo.damageType.damageType |= DamageType.LunarRuin; // undo the prefix swap
                if (__state != 1 || !victim) return;
                var body = victim.GetComponent<CharacterBody>();
                int maxStacks = lunarRuinMaxStacks.Value;
                for (int safety = 0; safety < 10 && body; safety++)
                {
                    int count = body.GetBuffCount(DLC2Content.Buffs.lunarruin);
                    if (count <= maxStacks) break;
                    body.RemoveOldestTimedBuff(DLC2Content.Buffs.lunarruin);
                    if (body.GetBuffCount(DLC2Content.Buffs.lunarruin) >= count) break; // nothing was removed
                }
            }
            catch (Exception e) { Log.LogWarning("Lunar Ruin cap: " + e.Message); }
        }

        // Refresh the Lunar Ruin stacks' timers
        static void RefreshLunarRuin(CharacterBody body, float duration)
        {
            // Every timed lunarruin buff is set to the duration. DoT stack timers are then only
            // ever raised to it, never shortened, and totalDuration grows with them.
            body.SetTimedBuffDurationIfPresent(DLC2Content.Buffs.lunarruin, duration, true);
            var controller = DotController.FindDotController(body.gameObject);
            if (!controller || controller.dotStackList == null) return;
            foreach (DotController.DotStack dot in controller.dotStackList)
            {
                if (dot == null || dot.dotIndex != DotController.DotIndex.LunarRuin || dot.timer >= duration) continue;
                dot.timer = duration;
                if (dot.totalDuration < duration) dot.totalDuration = duration;
            }
        }

        // ---------- Drifter Tornado Slam invincibility ----------

        class TornadoInvincible : MonoBehaviour
        {
            public readonly HashSet<EntityState> states = new HashSet<EntityState>(); // live Tornado Slam states
            public int count;                  // how many of them are active
        }

        /// <summary>
        /// Server only. It covers the charge state and both slam states one by one; the set ignores
        /// a state instance that enters twice. The buff is added when the count goes from 0 to 1,
        /// unless the body already has it.
        /// </summary>
        static void TornadoEnterPostfix(EntityState __instance)
        {
            try
            {
                if (!tornadoInvincible.Value || !NetworkServer.active || !DLC2Content.Buffs.HiddenRejectAllDamage || !IsTornadoState(__instance)) return;
                var body = BodyOf(__instance);
                if (!body) return;
                var inv = body.GetComponent<TornadoInvincible>();
                if (!inv) inv = body.gameObject.AddComponent<TornadoInvincible>();
                if (!inv.states.Add(__instance)) return; // already covered (nested re-entry)
                inv.count++;
                if (inv.count == 1 && !body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage)) body.AddBuff(DLC2Content.Buffs.HiddenRejectAllDamage);
            }
            catch (Exception e) { Log.LogWarning("Tornado Slam: " + e.Message); }
        }

        /// <summary>
        /// Only states recorded on enter are counted down. The buff is removed when the count
        /// reaches 0.
        /// </summary>
        static void TornadoExitPostfix(EntityState __instance)
        {
            try
            {
                if (!NetworkServer.active || !IsTornadoState(__instance)) return;
                var body = BodyOf(__instance);
                var inv = body ? body.GetComponent<TornadoInvincible>() : null;
                if (!inv || !inv.states.Remove(__instance)) return;
                inv.count = Mathf.Max(0, inv.count - 1);
                if (inv.count == 0 && body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage)) body.RemoveBuff(DLC2Content.Buffs.HiddenRejectAllDamage);
            }
            catch (Exception e) { Log.LogWarning("Tornado Slam: " + e.Message); }
        }

        // ---------- Skill descriptions ----------

        static readonly Dictionary<string, string> originalText = new Dictionary<string, string>();
        /// <summary>
        /// Both dictionaries are keyed by language name + "|" + token. This one holds the text last
        /// written here, so a later call can tell its own text from a change made elsewhere.
        /// </summary>
        static readonly Dictionary<string, string> writtenText = new Dictionary<string, string>();
        /// <summary>
        /// The overlay object returned for each key, kept so it can be removed before a replacement
        /// is added.
        /// </summary>
        static readonly Dictionary<string, object> r2Overlays = new Dictionary<string, object>();
        /// <summary>
        /// The assembly search runs only once, whether it finds the API or not.
        /// </summary>
        static bool r2Looked;
        static MethodInfo r2AddOverlay;

        /// <summary>
        /// Rewrite, RewriteWith and Append key their caches by language name, so each language
        /// keeps its own original text.
        /// </summary>
        static void OnLanguageChanged()
        {
            ApplyDescriptions();
        }

        /// <summary>
        /// Formats with up to two decimals in invariant culture, so text and logs use "." whatever
        /// the locale: 2.0 gives "2" and 33.333 gives "33.33".
        /// </summary>
        static string Num(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every edit starts from the token's unmodified text, so repeated calls and changed
        /// settings don't pile up. Most edits match the game's exact wording; where that phrase
        /// isn't present, the text is left as it is. Any error aborts the remaining edits with one
        /// warning.
        /// </summary>
        static void ApplyDescriptions()
        {
            try
            {
                if (!updateDescriptions.Value || Language.currentLanguage == null) return;
                // A plain find-and-replace: if the description doesn't contain "100 armor",
                // nothing changes.
                Rewrite("TOOLBOT_SPECIAL_ALT_DESCRIPTION", new[] { "100 armor", Num(powerModeArmor.Value) + " armor" });
                Rewrite("MAGE_PRIMARY_LIGHTNING_DESCRIPTION", new[] { "in a small area", "in a large area (<style=cIsDamage>" + Num(plasmaBoltRadius.Value) + "m</style>)" });
                if (polarFieldDeletes.Value)
                    Rewrite("RAILGUNNER_UTILITY_ALT_DESCRIPTION", new[] { "all nearby <style=cIsUtility>enemies and projectiles</style>", "all nearby <style=cIsUtility>enemies</style> and <style=cIsDamage>deletes</style> enemy <style=cIsUtility>projectiles</style>" });
                // At 3.5x, "400%-700% damage" becomes "1400%-2450% damage". The adjectives appear
                // only for settings that are above vanilla or on.
                Rewrite("SEEKER_SPECIAL_ALT1_DESCRIPTION", new[]
                {
                    "400%-700% damage", Num(400f * palmDamage.Value) + "%-" + Num(700f * palmDamage.Value) + "% damage",
                    "<style=cIsDamage>piercing</style>, spectral hand", "<style=cIsDamage>piercing</style>, "
                        + (palmSize.Value > 1f ? "<style=cIsUtility>huge</style>, " : "")
                        + (palmSpeed.Value > 1f ? "<style=cIsUtility>fast</style>, " : "")
                        + (palmRange.Value > 0f ? "<style=cIsUtility>long-range</style> " : "") + "spectral hand"
                });
                if (exposeHooked)
                    Rewrite("KEYWORD_EXPOSE", new[] { "+350% damage", "+" + Num(exposeDamage.Value) + "% damage" });

                // Pairs are collected only for the changes that are enabled, then applied in one
                // Rewrite so both edits start from the same original.
                var echoPairs = new List<string>();
                if (animaEchoDuration.Value > 1f)
                {
                    echoPairs.Add("Invoke an <style=cIsDamage>Echo of Acolyte</style>.");
                    // The drain is 1 - 1 / multiplier slower: 2x gives "50% slower" and 4x gives
                    // "75% slower".
                    echoPairs.Add("Invoke an <style=cIsDamage>Echo of Acolyte</style>. Convictions drain <style=cIsUtility>" + Num((1f - 1f / animaEchoDuration.Value) * 100f) + "% slower</style>.");
                }
                if (animaEchoInvincible.Value)
                {
                    echoPairs.Add("During the Litany, your melee attacks");
                    echoPairs.Add("During the Litany, you are <style=cIsUtility>invincible</style>, your melee attacks");
                }
                if (echoPairs.Count > 0) Rewrite("ACOLYTE_SPECIAL_ALT_TRANSFORM_DESCRIPTION", echoPairs.ToArray());

                string convictions = "gain " + sacrificeConvictions.Value + " <style=cIsDamage>Convictions</style>";
                // With the kill bonus off, a second pair replaces the sentence about kills with an
                // empty string.
                Rewrite("ACOLYTE_SPECIAL_DESCRIPTION", sacrificeKillBonus.Value
                    ? new[] { "gain 2 <style=cIsDamage>Convictions</style>", convictions }
                    : new[] { "gain 2 <style=cIsDamage>Convictions</style>", convictions, " Kills grant an extra Conviction.", "" });
                // Skipped when the armor equals 20, so the description only gains the armor line
                // when it differs.
                if (favorArmor.Value != VanillaFavorArmor)
                    Rewrite("ACOLYTE_PASSIVE_DESCRIPTION", new[] { "into <style=cIsDamage>attack speed</style>.", "into <style=cIsDamage>attack speed</style>. Gain <style=cIsUtility>+" + Num(favorArmor.Value) + " armor</style>." });
                Rewrite("RAILGUNNER_SECONDARY_ALT_DESCRIPTION", new[] { "<style=cIsDamage>400% damage</style>", "<style=cIsDamage>" + Num(marksmanDamage.Value) + "% damage</style>" });
                if (railgunnerSpecialMult.Value > 0f && railgunnerSpecialMult.Value != 1f)
                {
                    // The first styled damage percent in each description is multiplied, e.g.
                    // "1000% damage" at 2x becomes "2000% damage". The count of 1 limits it to
                    // that first match.
                    foreach (string token in new[] { "RAILGUNNER_SPECIAL_DESCRIPTION", "RAILGUNNER_SPECIAL_ALT_DESCRIPTION" })
                        RewriteWith(token, text => new Regex("<style=cIsDamage>([0-9]+(\\.[0-9]+)?)% damage</style>").Replace(text,
                            m => "<style=cIsDamage>" + Num(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * railgunnerSpecialMult.Value) + "% damage</style>", 1));
                }
                Rewrite("SEEKER_SECONDARY_DESCRIPTION", unseenHandTeleport.Value
                    ? new[] { "<style=cIsDamage>600% damage</style>", "<style=cIsDamage>" + Num(unseenHandDamage.Value) + "% damage</style>", "from the ground, dealing", "from the ground and <style=cIsUtility>teleport</style> to it, dealing" }
                    : new[] { "<style=cIsDamage>600% damage</style>", "<style=cIsDamage>" + Num(unseenHandDamage.Value) + "% damage</style>" });

                // A multiplier of 0 or below is shown as 1, matching TornadoDamagePrefix, which
                // leaves damage alone in that case.
                float tornadoMult = tornadoDamage.Value > 0f ? tornadoDamage.Value : 1f;
                Rewrite("DRIFTER_UTILITY_ALT_DESCRIPTION", new[]
                {
                    "Spin forwards", (tornadoInvincible.Value ? "<style=cIsUtility>Invincible</style>. " : "") + "Spin forwards",
                    "<style=cIsDamage>220% damage</style>", "<style=cIsDamage>" + Num(220f * tornadoMult) + "% damage</style>",
                    "<style=cIsDamage>600%</style>", "<style=cIsDamage>" + Num(600f * tornadoMult) + "%</style>"
                });
                Rewrite("DRIFTER_UTILITY_ALT_A_DESCRIPTION", new[] { "<style=cIsDamage>400%</style>", "<style=cIsDamage>" + Num(400f * tornadoMult) + "%</style>" });

                // The same pairs are applied to the description and to each of its keyword tokens,
                // since both may quote these percentages.
                if (!string.IsNullOrEmpty(acolytePrimaryToken))
                {
                    string[] bladePairs = { "150%", Num(acolytePrimaryDamage.Value) + "%", "200%", Num(acolyteQuickstrikeDamage.Value) + "%" };
                    Rewrite(acolytePrimaryToken, bladePairs);
                    foreach (string keyword in acolytePrimaryKeywords)
                        if (!string.IsNullOrEmpty(keyword)) Rewrite(keyword, bladePairs);
                }

                if (!string.IsNullOrEmpty(magePassiveToken))
                {
                    var parts = new List<string>();
                    if (mageAirDamage.Value != 1f) parts.Add("<style=cIsDamage>" + Num(mageAirDamage.Value) + "x damage</style>");
                    if (mageAirArmor.Value != 0f) parts.Add("<style=cIsHealing>+" + Num(mageAirArmor.Value) + " armor</style>");
                    if (mageAirImmunity.Value) parts.Add("<style=cIsUtility>immune to knockback and debuffs</style>");
                    // Append always builds on the original text, so this line appears once however
                    // many times it runs.
                    if (parts.Count > 0) Append(magePassiveToken, "\nWhile in the air: " + string.Join(", ", parts.ToArray()) + ".");
                }

                // Requires CHEF's token and at least one food change.
                if (!string.IsNullOrEmpty(chefPassiveToken) && (chefFoodDamageBoost.Value > 0f || chefPeriodicFoodInterval.Value > 0f))
                {
                    string extra = "";
                    if (chefFoodDamageBoost.Value > 0f && chefFoodBoostSeconds.Value > 0f)
                        extra += "\nFood also gives <style=cIsDamage>+" + Num(chefFoodDamageBoost.Value) + "% damage</style> for <style=cIsUtility>" + Num(chefFoodBoostSeconds.Value) + "s</style> per cooking effect.";
                    if (chefPeriodicFoodInterval.Value > 0f)
                        extra += " Drops food every <style=cIsUtility>" + Num(chefPeriodicFoodInterval.Value) + "s</style>.";
                    Append(chefPassiveToken, extra);
                }
                // Gives the feast buff a display name and description under tokens built from its
                // name.
                if (chefFeastBuff)
                {
                    Language.currentLanguage.SetStringByToken("LG_TOKEN_NAME_" + chefFeastBuff.name, "Hearty Meal");
                    Language.currentLanguage.SetStringByToken("LG_TOKEN_DESCRIPTION_" + chefFeastBuff.name, "Increases damage by <style=cIsDamage>+" + Num(chefFoodDamageBoost.Value) + "%</style>.");
                }
                if (glazeInvincible.Value) Append("CHEF_SPECIAL_DESCRIPTION", " <style=cIsUtility>Invincible</style> while firing.");
                // Replaces every "N% HP" number in the description, e.g. "25% HP" becomes "200%
                // HP".
                if (harvestFruitHealing.Value > 0f)
                    RewriteWith("TREEBOT_SPECIAL_ALT1_DESCRIPTION", text => Regex.Replace(text, "[0-9]+(\\.[0-9]+)?% HP", Num(harvestFruitHealing.Value) + "% HP"));
                if (soulSpiralInvincibleSeconds.Value > 0f) Append("SEEKER_SECONDARY_ALT1_DESCRIPTION", " <style=cIsUtility>Invincible</style> on activation.");

                // With a cap, the lightning damage line and the cap line share one Append on the
                // Lunar Stakes text, because a second Append would replace the first rather than
                // add to it.
                if (lunarRuinMaxStacks.Value > 0)
                {
                    string cap = " Lunar Ruin stacks up to <style=cIsUtility>" + lunarRuinMaxStacks.Value + "</style> per enemy.";
                    Append("FALSESON_SECONDARY_DESCRIPTION", cap);
                    Append("FALSESON_SECONDARY_ALT1_DESCRIPTION", (lunarStakeLightningDamage.Value > 0f ? " Its lightning deals <style=cIsDamage>" + Num(lunarStakeLightningDamage.Value) + "% damage</style>." : "") + cap);
                }
                else if (lunarStakeLightningDamage.Value > 0f)
                    Append("FALSESON_SECONDARY_ALT1_DESCRIPTION", " Its lightning deals <style=cIsDamage>" + Num(lunarStakeLightningDamage.Value) + "% damage</style>.");

                // The duration regex rescales each "for Ns" figure, e.g. 4s at 1.5x becomes "for
                // 6s".
                if ((laserDurationMult.Value > 0f && laserDurationMult.Value != 1f) || laserInvincible.Value)
                {
                    RewriteWith("FALSESON_SPECIAL_DESCRIPTION", text =>
                    {
                        if (laserDurationMult.Value > 0f && laserDurationMult.Value != 1f)
                            text = Regex.Replace(text, "for <style=cIsUtility>([0-9]+(\\.[0-9]+)?)s</style>",
                                m => "for <style=cIsUtility>" + Num(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * laserDurationMult.Value) + "s</style>");
                        if (laserInvincible.Value) text += " <style=cIsUtility>Invincible</style> while firing.";
                        return text;
                    });
                }
                // Marker replacement keeps the new 1200% figure from being matched again by a
                // later pair.
                Rewrite("LILREAPER_UTILITY_DESCRIPTION", new[] { "1200% damage per second", Num(empoweredSoulStormDps.Value) + "% damage per second", "300% damage per second", Num(soulStormDps.Value) + "% damage per second" });
            }
            catch (Exception e) { Log.LogWarning("Descriptions: " + e.Message); }
        }

        // Adds text to the end of a token's original text.
        static void Append(string token, string extra)
        {
            // Nothing is written for empty extra text.
            if (string.IsNullOrEmpty(extra)) return;
            var language = Language.currentLanguage;
            string key = language.name + "|" + token;
            string current = language.GetLocalizedStringByToken(token);
            // A token that isn't found comes back as the token itself or empty, and nothing is
            // written then.
            if (string.IsNullOrEmpty(current) || current == token) return;
            string original, written;
            // The cached original is reused only when the current text is exactly what was last
            // written here; any other text becomes the new original.
            if (!writtenText.TryGetValue(key, out written) || current != written || !originalText.TryGetValue(key, out original))
            {
                original = current;
                originalText[key] = current;
            }
            string text = original + extra;
            SetText(language, token, text);
            writtenText[key] = text;
        }

        // Rewrites a token's original text with the given function.
        static void RewriteWith(string token, Func<string, string> change)
        {
            var language = Language.currentLanguage;
            string key = language.name + "|" + token;
            string current = language.GetLocalizedStringByToken(token);
            if (string.IsNullOrEmpty(current) || current == token) return;
            string original, written;
            if (!writtenText.TryGetValue(key, out written) || current != written || !originalText.TryGetValue(key, out original))
            {
                original = current;
                originalText[key] = current;
            }
            // Nothing is written when the function returns the text unchanged, e.g. when its
            // pattern finds no match.
            string text = change(original);
            if (text != original)
            {
                SetText(language, token, text);
                writtenText[key] = text;
            }
        }

        /// <summary>
        /// Writes the text, then reads it back. If the read-back differs, another mod is serving
        /// that token, so the text is sent instead as an overlay through R2API's
        /// LanguageAPI.AddOverlay(token, text, language). That method is found by reflection, so
        /// the library isn't required.
        /// </summary>
        static void SetText(Language language, string token, string text)
        {
            language.SetStringByToken(token, text);
            if (language.GetLocalizedStringByToken(token) == text) return;
            // Another mod serves this token: try an R2API language overlay instead.
            try
            {
                if (!r2Looked)
                {
                    r2Looked = true;
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (assembly.GetName().Name != "R2API.Language") continue;
                        Type api = assembly.GetType("R2API.LanguageAPI", false);
                        r2AddOverlay = api != null ? api.GetMethod("AddOverlay", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(string) }, null) : null;
                        break;
                    }
                }
                if (r2AddOverlay == null)
                {
                    Log.LogWarning("Description " + token + " is served by another mod and can't be updated.");
                    return;
                }
                string key = language.name + "|" + token;
                object overlay;
                // Any earlier overlay for the same key is removed first, so overlays don't pile
                // up.
                if (r2Overlays.TryGetValue(key, out overlay) && overlay != null)
                {
                    var remove = overlay.GetType().GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
                    if (remove != null) remove.Invoke(overlay, null);
                }
                r2Overlays[key] = r2AddOverlay.Invoke(null, new object[] { token, text, language.name });
            }
            catch (Exception e) { Log.LogWarning("Description " + token + ": " + e.Message); }
        }

        // Replaces each pair's first text with its second in a token's original text.
        static void Rewrite(string token, string[] pairs)
        {
            // Shares the original/written caching of Append and RewriteWith, so the pairs always
            // search the unmodified text.
            var language = Language.currentLanguage;
            string key = language.name + "|" + token;
            string current = language.GetLocalizedStringByToken(token);
            if (string.IsNullOrEmpty(current) || current == token) return;
            string original, written;
            if (!writtenText.TryGetValue(key, out written) || current != written || !originalText.TryGetValue(key, out original))
            {
                original = current;
                originalText[key] = current;
            }
            string text = original;
            // Put markers in first, so a replacement is never matched by a later search text.
            var markers = new string[pairs.Length / 2];
            // Each search text is first swapped for a marker of control characters around its pair
            // index, and all markers are then replaced. For example, with
            // {"150%","300%","200%","390%"}, "150%" becomes marker 0 and "200%" marker 1 before
            // either is filled in.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                markers[i / 2] = "\u0001" + (i / 2) + "\u0001";
                text = text.Replace(pairs[i], markers[i / 2]);
            }
            for (int i = 0; i < markers.Length; i++)
                text = text.Replace(markers[i], pairs[i * 2 + 1]);
            // Nothing is written when no pair matched.
            if (text != original)
            {
                SetText(language, token, text);
                writtenText[key] = text;
            }
        }
    }
}
