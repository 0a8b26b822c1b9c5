/*
 * Reworks the gold titan that the Halcyon Seed summons in a BepInEx/Harmony plugin, with every
 * behaviour behind a config switch. Awake binds the settings and hooks game methods by hand.
 * OnGameLoaded then resolves item, pickup and spawn-card data and adds one more hook to an
 * optional mod. Channel hooks tag each summoned titan with a Context, and that tag drives damage
 * rejection, the player "blessing", passivity and how she leaves. The Tick handler runs each fixed
 * update on the server and prunes that state, forces leftover titans out, sweeps stray gold
 * portals and summons her late in stalled final phases. Per-stage state is reset in
 * OnServerStageBegin; the remaining hooks protect the seed and adjust Gilded Coast portals and
 * drops, Bazaar seers, Shrines of Gold, texts and Tricorn targeting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Items;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace AurelioniteRework
{
    /// <summary>
    /// The plugin is a single static-state class: almost every field and hook is static, because
    /// Harmony patch methods must be static and must share state across hooks. The three soft
    /// dependencies only make BepInEx load those plugins first when they are present; their types
    /// are found later by name.
    /// </summary>
    [BepInPlugin("custom.AurelioniteRework", "AurelioniteRework", "1.1.2")]
    [BepInDependency("com.ModAuthorOne.StormboundFalseSon", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.ModAuthorTwo.UmbralMithrix", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.VoidlingRework", BepInDependency.DependencyFlags.SoftDependency)]
    public class AurelioniteReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake, so any static helper or patch running after Awake can log
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;

        private static ConfigEntry<bool> teleporterInvulnerable;
        private static ConfigEntry<bool> bossPhaseInvulnerable;
        private static ConfigEntry<bool> bossPhasePlayersInvulnerable;
        private static ConfigEntry<bool> voidlingUltimateSpawn;
        private static ConfigEntry<float> fallbackSpawnDelay;
        private static ConfigEntry<bool> falseSonInvulnerable;
        private static ConfigEntry<bool> teleporterPlayersInvulnerable;
        private static ConfigEntry<float> falseSonHealthMultiplier;
        private static ConfigEntry<bool> eyeNeedsAurelionite;
        /// <summary>
        /// Stays PickupIndex.none when the other mod's item is missing; PickupDropPrefix and
        /// BuildSeedText both treat none as "feature off".
        /// </summary>
        private static PickupIndex eyePickup = PickupIndex.none;
        /// <summary>
        /// Set by ChannelPostfix only for a False Son channel that produced at least one titan, and
        /// reset at every stage start. PickupDropPrefix reads it when the Eye of the Storm would
        /// drop.
        /// </summary>
        private static bool falseSonFoughtWithAurelionite;
        /// <summary>
        /// Keeps each False Son master from being boosted twice if channeling against his squad
        /// happens again in the same stage.
        /// </summary>
        private static readonly HashSet<CharacterMaster> boostedFalseSons = new HashSet<CharacterMaster>();
        private static ConfigEntry<bool> seedCannotBeRemoved;
        /// <summary>
        /// Default prefab name for the gold portal. OnGameLoaded overwrites it from the loaded
        /// spawn card, and the sweep and card checks compare names against it.
        /// </summary>
        private static string goldPortalPrefabName = "PortalGoldshores";
        private static SpawnCard goldPortalCard;
        /// <summary>
        /// Next Time.time at which SweepGoldPortals may run. That limits the sweep to once per
        /// second, and a stage start resets it to 0 so the first tick sweeps at once.
        /// </summary>
        private static float nextPortalSweep;
        private static ConfigEntry<string> goldshoresSubtitle;
        private static ConfigEntry<bool> singleSeedDrop;
        private static ConfigEntry<bool> portalsOnSpawn;
        private static ConfigEntry<string> seerStages;
        /// <summary>
        /// Item indices of the seed's quality versions, filled by RemoveQualitySeed. While it is
        /// empty, both quality rewrites are skipped.
        /// </summary>
        private static readonly HashSet<ItemIndex> seedVariants = new HashSet<ItemIndex>();
        private static PickupIndex seedPickup = PickupIndex.none;
        private static ConfigEntry<bool> noShrineOfGold;
        private static ConfigEntry<bool> goldPortalOnlyGildedCoast;
        private static ConfigEntry<string> seedText;
        /// <summary>
        /// Starts far in the past so the first GoddessAgainstYou call is never served from the
        /// cache.
        /// </summary>
        private static float goddessCheckTime = -100f;
        private static ConfigEntry<string> falseSonObjective;
        private static ConfigEntry<bool> voidlingStays;
        private static ConfigEntry<bool> voidlingPassive;
        /// <summary>
        /// The object that channeled Voidling's titan. EndChannelPrefix and CheckFinishedFight
        /// compare against it so that this one titan can be kept after the fight.
        /// </summary>
        private static object voidlingChanneler;
        private static ConfigEntry<bool> noQualitySeed;
        private static ConfigEntry<bool> tricornIgnoresAurelionite;

        /// <summary>
        /// Where a titan was summoned. Classify picks it, and the titans dictionary keeps it per
        /// master so damage, blessing and passivity rules can be looked up later.
        /// </summary>
        private enum Context { Teleporter, Mithrix, Providence, Voidling, FalseSon, Other }
        /// <summary>
        /// Every titan master summoned while the plugin watched, mapped to its Context. Tick drops
        /// destroyed masters; a client-side Tick clears the whole map.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, Context> titans = new Dictionary<CharacterMaster, Context>();

        /// <summary>
        /// One Mithrix or Providence phase 4 that has been entered. done is set once the fallback
        /// summon has fired, is no longer needed, or the state has left its machine.
        /// </summary>
        private class Phase4Record
        {
            public EntityState state;
            public bool providence;
            public float startTime;
            public bool done;
        }
        /// <summary>
        /// Pruned on each new phase 4 entry and cleared at stage start. Tick walks it for the
        /// fallback summon, UpdateBlessing walks it for early protection, and Classify walks it to
        /// match squads.
        /// </summary>
        private static readonly List<Phase4Record> phase4States = new List<Phase4Record>();
        /// <summary>
        /// Stays ItemIndex.None until OnGameLoaded finds the seed; every seed rule checks for None
        /// and then does nothing.
        /// </summary>
        private static ItemIndex seedIndex = ItemIndex.None;
        /// <summary>
        /// Shared by SuicidePrefix and SeedRemovalPrefix, so the two block logs together print at
        /// most once every five seconds.
        /// </summary>
        private static float lastBlockLog = -100f;
        /// <summary>
        /// Parsed once in Awake from the Bazaar setting. Values are stage-clear counts, compared
        /// with Run.stageClearCount.
        /// </summary>
        private static readonly HashSet<int> seerStageSet = new HashSet<int>();
        private static Type defeatBossTrackerType;
        private static bool goddessAgainstYou;
        /// <summary>
        /// These start as the game's token names and OnGameLoaded replaces them with the seed's
        /// real tokens. LanguagePostfix matches requested tokens against them.
        /// </summary>
        private static string seedDescToken = "ITEM_TITANGOLDDURINGTP_DESC";
        private static string seedPickupToken = "ITEM_TITANGOLDDURINGTP_PICKUP";
        private static string seedDescExtra = "";
        private static string seedPickupExtra = "";
        /// <summary>
        /// Time.time when an abandoned channel was first seen, or -1 while none is pending;
        /// CheckFinishedFight needs the state to persist half a second.
        /// </summary>
        private static float fightOverSince = -1f;
        /// <summary>
        /// Non-null only during Summon's nested channel call, so ChannelPostfix classifies that
        /// channel with the context Summon asked for.
        /// </summary>
        private static Context? nextContext;
        /// <summary>
        /// True only between KillTitansPrefix and its finalizer, letting the manager's own kill
        /// through SuicidePrefix.
        /// </summary>
        private static bool allowTitanKill;
        /// <summary>
        /// True only during Aurelionite's own item steal, so the seed may leave the inventory then
        /// and no other time.
        /// </summary>
        private static bool allowSeedRemoval;
        /// <summary>
        /// Caches the Shrine of Gold test per spawn card, negative results included, since director
        /// filters ask about the same cards repeatedly.
        /// </summary>
        private static Dictionary<SpawnCard, bool> shrineOfGoldCards = new Dictionary<SpawnCard, bool>();
        /// <summary>
        /// Whether players currently take no damage. Only UpdateBlessing changes it on the server;
        /// a client-side Tick forces it false.
        /// </summary>
        private static bool blessingActive;
        /// <summary>
        /// The steal record's owner field, read by reflection in StealItemPrefix; if null, every
        /// steal of the seed is refused.
        /// </summary>
        private static FieldInfo stealOwnerField;
        /// <summary>
        /// Guards SpawnPortals to once per stage. It also tells ExitPrefix that the portals exist
        /// and the game's exit routine must be skipped.
        /// </summary>
        private static bool portalsSpawnedThisStage;
        /// <summary>
        /// The Gilded Coast boss group recorded when the boss spawns, matched in DropRewardsPrefix.
        /// </summary>
        private static BossGroup goldshoresBossGroup;
        /// <summary>
        /// Hook counters reported in the summary line at the end of Awake.
        /// </summary>
        private static int installed;
        private static int failed;

        // ------------------------------------------------------------------
        // Startup
        // ------------------------------------------------------------------

        private void Awake()
        {
            Log = Logger;

            teleporterInvulnerable = Config.Bind("Teleporter Aurelionite", "Invulnerable", true,
                "The Aurelionite the Halcyon Seed summons during a teleporter event can't be hurt or killed by anything (void implosions included) until the teleporter is charged, when she leaves and the seeds are handed back.");
            teleporterPlayersInvulnerable = Config.Bind("Teleporter Aurelionite", "PlayersInvulnerable", true,
                "While that Aurelionite is out, every player takes no damage of any kind.");
            bossPhaseInvulnerable = Config.Bind("Boss Phase Aurelionite", "Invulnerable", true,
                "The Aurelionite summoned in Mithrix's phase 4, Echo of Providence's phase 4 and Voidling's final battle can't be hurt or killed by anything.");
            bossPhasePlayersInvulnerable = Config.Bind("Boss Phase Aurelionite", "PlayersInvulnerable", true,
                "While that Aurelionite is out, every player takes no damage of any kind.");
            voidlingUltimateSpawn = Config.Bind("Boss Phase Aurelionite", "SpawnInVoidlingFinalBattle", true,
                "Aurelionite is also summoned (using the seeds) when Voidling's final battle (VoidlingRework's phase 12) drops to half health. With a seed, that battle has twice the health (needs VoidlingRework).");
            voidlingPassive = Config.Bind("Boss Phase Aurelionite", "PassiveInVoidlingFinalBattle", true,
                "The Aurelionite summoned in Voidling's final battle never attacks: she only protects the players.");
            fallbackSpawnDelay = Config.Bind("Boss Phase Aurelionite", "FallbackSpawnDelay", 6f,
                "If Aurelionite hasn't appeared this many seconds into Mithrix's or Echo of Providence's phase 4 (e.g. another mod changed the fight), summon her anyway. 0 = never.");
            falseSonInvulnerable = Config.Bind("False Son Aurelionite", "Invulnerable", true,
                "The Aurelionite that fights for False Son in phase 3 can't be hurt by players (or anything else). She leaves as soon as False Son is defeated and the seeds are handed back.");
            falseSonHealthMultiplier = Config.Bind("False Son Aurelionite", "FalseSonHealthMultiplier", 3f,
                "False Son's phase 3 health is multiplied by this when Aurelionite joins him (his current health is scaled to match). 1 = unchanged.");
            eyeNeedsAurelionite = Config.Bind("False Son Aurelionite", "EyeOfTheStormNeedsAurelionite", true, "StormboundFalseSon's Eye of the Storm only drops if Aurelionite was fighting alongside False Son when he was defeated. His other rewards are unchanged.");
            seedCannotBeRemoved = Config.Bind("Halcyon Seed", "CannotBeRemoved", true,
                "The Halcyon Seed can't be scrapped, printed away, corrupted, turned by Egocentrism, stolen, cooked or removed in any other way. Only Aurelionite borrows it while she is out, and it always comes back.");
            goldshoresSubtitle = Config.Bind<string>("Gilded Coast", "AurelioniteSubtitle", "Goddess of Light",
                "Aurelionite's subtitle in the Gilded Coast (overrides other mods). Empty = unchanged.");
            singleSeedDrop = Config.Bind("Gilded Coast", "SingleSeedDrop", true,
                "Defeating Aurelionite in the Gilded Coast drops exactly one Halcyon Seed, whatever the number of players.");
            portalsOnSpawn = Config.Bind("Gilded Coast", "PortalsWhenAurelioniteSpawns", true,
                "The gold portal (next stage) and the green portal (Path of the Colossus, if it would normally appear) open when Aurelionite spawns instead of when she dies.");
            seerStages = Config.Bind<string>("Bazaar", "GildedCoastSeerAfterStages", "1,2,3",
                "One of the two Lunar Seers always shows the Gilded Coast in the Bazaar visited after these stages' teleporters (stages cleared). Every other Bazaar never shows it. Empty = vanilla seers.");
            noShrineOfGold = Config.Bind("Bazaar", "NoShrineOfGold", true, "Shrines of Gold never spawn.");
            goldPortalOnlyGildedCoast = Config.Bind("Gilded Coast", "GoldPortalOnlyInGildedCoast", true,
                "The gold portal (to the Gilded Coast) never appears anywhere except in the Gilded Coast itself, whatever creates it (Shrine of Gold, teleporter, other mods).");
            seedText = Config.Bind<string>("Halcyon Seed", "Description", "The Goddess is on your side...",
                "The Halcyon Seed's whole pickup text and description (also what LookingGlass shows). Empty = the game's text plus this mod's notes.");
            falseSonObjective = Config.Bind<string>("False Son Aurelionite", "ObjectiveText", "The Goddess is not on your side...",
                "Objective shown in False Son's phase 3 while Aurelionite fights for him (instead of \"Defeat the Boss!\"). Empty = unchanged.");
            voidlingStays = Config.Bind("Boss Phase Aurelionite", "StayAfterVoidlingDefeated", true,
                "The Aurelionite summoned in Voidling's final battle stays (and keeps protecting the players) after Voidling is defeated.");
            tricornIgnoresAurelionite = Config.Bind("General", "TrophyHunterTricornIgnoresAurelionite", true,
                "Trophy Hunter's Tricorn can never target any Aurelionite (it picks another boss, or nothing).");
            noQualitySeed = Config.Bind("Halcyon Seed", "NoQualityVersions", true,
                "ItemQualities: the Halcyon Seed never comes in a quality version (any that would be created or picked up become the normal seed).");
            // Entries that are not integers are skipped. For example "1, 2,x" gives {1, 2}, and an
            // empty setting gives an empty set, which makes SeerPostfix leave the seers alone.
            foreach (var entry in seerStages.Value.Split(','))
            {
                int stage;
                if (int.TryParse(entry.Trim(), out stage)) seerStageSet.Add(stage);
            }

            // This Harmony id owns every hook installed in Awake; the Voidling hook later uses a
            // separate instance.
            var harmony = new Harmony("custom.AurelioniteRework");

            // Every hook below is patched by hand so a missing method can be logged
            // instead of throwing at startup.
            var titanManager = typeof(GoldTitanManager);
            // The postfix sees every successful channel start, from teleporters and squads alike,
            // and records the new titans.
            TryPatch(harmony, Find(titanManager, "TryStartChannelingTitansServer", typeof(object), typeof(Vector3), typeof(Vector3?), typeof(Action)), null, "ChannelPostfix");
            TryPatch(harmony, Find(titanManager, "TryStartChannelingAgainstCombatSquadServer", typeof(CombatSquad)), "ChannelSquadPrefix", null);
            // Prefix and finalizer bracket the manager's kill routine, so a kill during it is
            // allowed and the flag is always cleared, even if the routine throws.
            TryPatch(harmony, Find(titanManager, "KillTitansInList", typeof(List<CharacterMaster>)), "KillTitansPrefix", null, "KillTitansFinalizer");
            // The damage hook goes on TakeDamageProcess when the game has it, otherwise on
            // TakeDamage.
            var takeDamage = Find(typeof(HealthComponent), "TakeDamageProcess", typeof(DamageInfo)) ?? Find(typeof(HealthComponent), "TakeDamage", typeof(DamageInfo));
            // 800 is the value of Harmony's Priority.First, so this guard runs before most other
            // mods' prefixes on the damage method.
            TryPatch(harmony, takeDamage, "GuardPrefix", null, null, 800);
            // Again at the lowest priority, after every other mod.
            TryPatch(harmony, takeDamage, "GuardPrefixLate", null, null, 0);
            // Instant kills go through Suicide, not the damage method, so they need their own
            // guard.
            TryPatch(harmony, Find(typeof(HealthComponent), "Suicide", typeof(GameObject), typeof(GameObject), typeof(DamageTypeCombo)), "SuicidePrefix", null);
            // Both patches target the base phase state's OnEnter, so the postfix fires for every
            // encounter phase and filters out phase 4 itself.
            TryPatch(harmony, Find(typeof(EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState), "OnEnter"), null, "Phase4EnterPostfix");
            TryPatch(harmony, Find(typeof(EntityStates.Missions.ProvidenceBossEncounter.ProvidenceBossEncounterPhaseBaseState), "OnEnter"), null, "Phase4EnterPostfix");
            TryPatch(harmony, Find(typeof(Inventory), "GiveItemPermanent", typeof(ItemIndex), typeof(int)), "SeedRemovalPrefix", null);
            // The parameter type is built with MakeByRefType to match the out parameter of CanTake
            // exactly.
            TryPatch(harmony, Find(typeof(Inventory.ItemTransformation), "CanTake", typeof(Inventory), typeof(Inventory.ItemTransformation.CanTakeResult).MakeByRefType()), null, "CanTakePostfix");
            TryPatch(harmony, Find(typeof(ContagiousItemManager), "StepInventoryInfection", typeof(Inventory), typeof(ItemIndex), typeof(int), typeof(bool)), "InfectionPrefix", null);
            Type stolenType = null;
            // Inner throws or returns null depending on the lookup; either way a missing nested
            // type leaves stolenType null and the steal filter is skipped with a warning.
            try { stolenType = AccessTools.Inner(typeof(ItemStealController), "StolenInventoryInfo"); } catch (Exception) { }
            if (stolenType != null)
            {
                stealOwnerField = AccessTools.Field(stolenType, "owner");
                TryPatch(harmony, Find(stolenType, "StealItem", typeof(ItemIndex), typeof(int), typeof(bool?)), "StealItemPrefix", null, "StealItemFinalizer");
            }
            else Log.LogWarning("ItemStealController.StolenInventoryInfo not found; item steals aren't filtered for the Halcyon Seed.");
            // Priority 0 is Harmony's Priority.Last, so these text postfixes run after other mods'
            // and their result wins.
            TryPatch(harmony, Find(typeof(CharacterBody), "GetSubtitle"), null, "SubtitlePostfix", null, 0);
            TryPatch(harmony, Find(typeof(Language), "GetLocalizedStringByToken", typeof(string)), null, "LanguagePostfix", null, 0);
            TryPatch(harmony, Find(typeof(BossGroup), "UpdateObservations", typeof(BossGroup.BossMemory).MakeByRefType()), null, "BossBarPostfix", null, 0);
            TryPatch(harmony, Find(typeof(TeleporterInteraction), "AttemptToSpawnGoldshoresPortal"), "TeleporterGoldPortalPrefix", null);
            TryPatch(harmony, Find(titanManager, "EndChannelingTitansServer", typeof(object)), "EndChannelPrefix", null);
            TryPatch(harmony, Find(typeof(EquipmentSlot), "UpdateTargets", typeof(EquipmentIndex), typeof(bool)), null, "TricornTargetPostfix");
            // The tracker type is private, so it is fetched by name for an exact type comparison
            // in IsBossObjective.
            try { defeatBossTrackerType = AccessTools.Inner(typeof(BossGroup), "DefeatBossObjectiveTracker"); } catch (Exception) { }
            TryPatch(harmony, Find(typeof(ObjectivePanelController.ObjectiveTracker), "IsDirty"), null, "ObjectiveDirtyPostfix");
            TryPatch(harmony, Find(typeof(ObjectivePanelController.ObjectiveTracker), "GenerateString"), null, "ObjectiveStringPostfix");
            TryPatch(harmony, Find(typeof(EntityStates.Missions.Goldshores.GoldshoresBossfight), "SpawnBoss"), null, "SpawnBossPostfix");
            TryPatch(harmony, Find(typeof(EntityStates.Missions.Goldshores.Exit), "OnEnter"), "ExitPrefix", null);
            TryPatch(harmony, Find(typeof(BossGroup), "DropRewards"), "DropRewardsPrefix", null);
            TryPatch(harmony, Find(typeof(BazaarController), "SetUpSeerStations"), null, "SeerPostfix");
            TryPatch(harmony, Find(typeof(DirectorCore), "TrySpawnObject", typeof(DirectorSpawnRequest)), "TrySpawnPrefix", null);
            TryPatch(harmony, Find(typeof(PickupDropletController), "CreatePickupDroplet", typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3)), "PickupDropPrefix", null);
            // Only TryPatch calls count toward installed and failed; the Voidling hook added later
            // is not counted.
            Log.LogInfo("Installed " + installed + " hooks" + (failed > 0 ? " (" + failed + " failed, see above)." : "."));
            // The event handlers are attached after all patches; Tick runs on every fixed update
            // from now on.
            SceneDirector.onGenerateInteractableCardSelection += OnGenerateInteractables;
            Stage.onServerStageBegin += OnServerStageBegin;
            RoR2Application.onFixedUpdate += Tick;
            RoR2Application.onLoad += OnGameLoaded;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        // Finds a method by name, falling back to the only overload with that name.
        private static MethodBase Find(Type type, string name, params Type[] args)
        {
            // A null type, such as an inner type that was not found, yields no target, and
            // TryPatch then logs it as missing.
            if (type == null) return null;
            try { return AccessTools.Method(type, name, args ?? Type.EmptyTypes); }
            catch (Exception exact)
            {
                try
                {
                    // Fallback when the exact lookup throws: among the type's declared methods
                    // with that name, the one with the most parameters is used, whatever the
                    // requested signature.
                    var candidate = AccessTools.GetDeclaredMethods(type)
                        .Where(m => m.Name == name)
                        .OrderByDescending(m => m.GetParameters().Length)
                        .FirstOrDefault();
                    Log.LogWarning("Looking up " + type.Name + "." + name + " failed (" + exact.GetType().Name + "); using " + (candidate != null ? candidate.ToString() : "nothing") + ".");
                    return candidate;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Increments installed or failed for the summary log. A missing target or a failed patch
        /// only disables that one change and never stops startup.
        /// </summary>
        private static void TryPatch(Harmony harmony, MethodBase target, string prefix, string postfix, string finalizer = null, int priority = -1)
        {
            if (target == null)
            {
                failed++;
                Log.LogError("Patch target missing for " + (prefix ?? postfix ?? finalizer) + "; that change is disabled.");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix: Method(prefix, priority),
                    postfix: Method(postfix, priority),
                    finalizer: Method(finalizer, priority));
                installed++;
            }
            catch (Exception e)
            {
                failed++;
                Log.LogError("Could not hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e);
            }
        }

        /// <summary>
        /// Resolves a patch method of this class by name; a negative priority keeps Harmony's
        /// default priority.
        /// </summary>
        private static HarmonyMethod Method(string name, int priority)
        {
            if (name == null) return null;
            var harmonyMethod = new HarmonyMethod(typeof(AurelioniteReworkPlugin), name);
            if (priority >= 0) harmonyMethod.priority = priority;
            return harmonyMethod;
        }

        // ------------------------------------------------------------------
        // Game data
        // ------------------------------------------------------------------

        private void OnGameLoaded()
        {
            // Runs after the game's catalogs are loaded, because item and pickup indices only
            // exist then. Any exception stops seed setup but still lets the Voidling hook be
            // tried.
            try
            {
                var seed = RoR2Content.Items.TitanGoldDuringTP;
                if (!seed)
                {
                    Log.LogWarning("Halcyon Seed not found.");
                    return;
                }
                seedIndex = seed.itemIndex;
                seedPickup = PickupCatalog.FindPickupIndex(seedIndex);
                if (noQualitySeed.Value)
                {
                    // Started only after seedIndex is set, since the coroutine needs it to find
                    // the seed's quality group.
                    StartCoroutine(RemoveQualitySeed());
                }
                // Tokens are copied from the item so text replacement keeps working even if they
                // differ from the default strings.
                seedDescToken = seed.descriptionToken;
                seedPickupToken = seed.pickupToken;
                try
                {
                    var eyeItem = ItemCatalog.FindItemIndex("EyeOfTheStorm_Stormbound");
                    eyePickup = (eyeItem != ItemIndex.None) ? PickupCatalog.FindPickupIndex(eyeItem) : PickupIndex.none;
                    Log.LogInfo(eyePickup != PickupIndex.none ? (eyeNeedsAurelionite.Value ? "Eye of the Storm only drops when False Son is beaten with Aurelionite on his side." : "Eye of the Storm drops normally.") : "StormboundFalseSon's Eye of the Storm not found.");
                }
                catch (Exception ex) { Log.LogWarning("Eye of the Storm lookup: " + ex.Message); }
                try
                {
                    goldPortalCard = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscGoldshoresPortal");
                    if (goldPortalCard && goldPortalCard.prefab) goldPortalPrefabName = goldPortalCard.prefab.name;
                }
                catch (Exception ex) { Log.LogWarning("Gold portal lookup: " + ex.Message); }
                // Built after the Eye of the Storm lookup, because the description only mentions
                // the Eye when eyePickup was found.
                BuildSeedText();

                // The seed loses its removable flag and the tag that lets it be taken away.
                if (seedCannotBeRemoved.Value)
                {
                    // Clearing canRemove and dropping tag 30 changes the item definition itself,
                    // so the change holds for the rest of the session.
                    seed.canRemove = false;
                    if (seed.tags != null && seed.tags.Contains((ItemTag)30))
                        seed.tags = seed.tags.Where(t => t != (ItemTag)30).ToArray();
                    Log.LogInfo("Halcyon Seed can no longer be removed.");
                }
            }
            catch (Exception e) { Log.LogError("Halcyon Seed setup: " + e); }

            if (voidlingUltimateSpawn.Value)
            {
                try
                {
                    // VoidlingRework is optional, so its method is looked up by name.
                    var controllerType = AccessTools.TypeByName("VoidlingRework.VLController");
                    var seedMethod = controllerType == null ? null : AccessTools.Method(controllerType, "SeedAurelionite");
                    if (seedMethod != null)
                    {
                        // Patched under its own Harmony id, only when the optional controller type
                        // and its SeedAurelionite method both exist.
                        new Harmony("custom.AurelioniteRework.voidling").Patch(seedMethod,
                            postfix: new HarmonyMethod(typeof(AurelioniteReworkPlugin), "VoidlingUltimatePostfix"));
                        Log.LogInfo("Aurelionite will answer the seed in Voidling's final battle.");
                    }
                    else Log.LogWarning("VoidlingRework's final battle hook not found; Aurelionite won't appear in it.");
                }
                catch (Exception e) { Log.LogError("Voidling hook: " + e); }
            }
        }

        // ------------------------------------------------------------------
        // Who is being beaten
        // ------------------------------------------------------------------

        private static bool MasterNamed(CharacterMaster master, string name)
        {
            // Spawned objects are named after their prefab with a suffix starting "(", so both "X"
            // and "X(Clone)" match name X, while "XY" does not.
            if (!master) return false;
            var masterName = master.name;
            return masterName == name || masterName.StartsWith(name + "(", StringComparison.Ordinal);
        }

        private static Context Classify(object channeler)
        {
            // Summon sets nextContext before a forced channel, so its context takes priority over
            // every guess below.
            if (nextContext.HasValue) return nextContext.Value;
            if (channeler is TeleporterInteraction) return Context.Teleporter;

            var squad = channeler as CombatSquad;
            if (squad)
            {
                // First preference: the squad belongs to a phase 4 that was tracked, which tells
                // Mithrix from Providence even when member names differ.
                foreach (var record in phase4States)
                {
                    if (record.state == null) continue;
                    var phaseSquad = SquadOf(record.state);
                    if (phaseSquad && phaseSquad == squad) return record.providence ? Context.Providence : Context.Mithrix;
                }
                foreach (var member in squad.readOnlyMembersList)
                {
                    if (MasterNamed(member, "FalseSonBossLunarShardBrokenMaster")) return Context.FalseSon;
                    if (MasterNamed(member, "BrotherHurtMaster")) return Context.Mithrix;
                    if (MasterNamed(member, "ProvidenceFinalMaster")) return Context.Providence;
                    // This one uses a prefix match, so any master name beginning with the crab
                    // master's name counts as Voidling.
                    if (member && member.name.StartsWith("MiniVoidRaidCrabMaster", StringComparison.Ordinal))
                        return Context.Voidling;
                }
                var scene = SceneCatalog.mostRecentSceneDef;
                // A squad with no recognised member in the "meridian" scene is still treated as
                // False Son's. Every other squad is Other.
                if (scene && scene.cachedName == "meridian") return Context.FalseSon;
            }
            return Context.Other;
        }

        // ------------------------------------------------------------------
        // Spawning
        // ------------------------------------------------------------------

        private static void ChannelPostfix(object channeler, bool __result)
        {
            try
            {
                // Ignores failed channels, and those where the channeler is not the manager's
                // current channeler afterwards.
                if (!__result || GoldTitanManager.currentChanneler != channeler) return;
                var context = Classify(channeler);
                if (context == Context.Voidling) voidlingChanneler = channeler;
                // Set only when the channel actually produced titans, which is what later allows
                // the Eye of the Storm to drop.
                if (context == Context.FalseSon && GoldTitanManager.currentTitans.Count > 0) falseSonFoughtWithAurelionite = true;
                if (context == Context.FalseSon && channeler is CombatSquad falseSonSquad) BoostFalseSon(falseSonSquad);
                foreach (var titan in GoldTitanManager.currentTitans)
                {
                    // Masters already recorded keep their first context; a second postfix for the
                    // same titans does not reclassify them.
                    if (!titan || titans.ContainsKey(titan)) continue;
                    titans[titan] = context;
                    if (context == Context.Voidling && voidlingPassive.Value) MakePassive(titan);
                    Log.LogInfo("Aurelionite summoned (" + context + ")" + (IsInvulnerable(context) ? ", invulnerable" : "") + (IsBlessing(context) ? ", protecting the players" : "") + ".");
                }
                // Recomputed immediately, so players are protected from the moment she appears
                // rather than from the next tick.
                UpdateBlessing();
            }
            catch (Exception e) { Log.LogWarning("Channel: " + e.Message); }
        }

        // Aurelionite at Voidling's final battle: she never attacks (she only
        // protects the players), everything else keeps working.

        private static void MakePassive(CharacterMaster titan)
        {
            try
            {
                HoldPassive(titan);
                Log.LogInfo("Voidling's final battle: Aurelionite is passive.");
            }
            catch (Exception e) { Log.LogWarning("Passive Aurelionite: " + e.Message); }
        }

        private static void HoldPassive(CharacterMaster titan)
        {
            // Held off every tick.
            foreach (var ai in titan.GetComponents<BaseAI>())
            {
                if (!ai) continue;
                // Only acts while the AI or its state machine is still running: the target is
                // dropped and both are turned off.
                if (ai.enabled || (ai.stateMachine && ai.stateMachine.enabled))
                {
                    ai.currentEnemy?.Reset();
                    ai.enabled = false;
                    if (ai.stateMachine) ai.stateMachine.enabled = false;
                }
            }
            var body = titan.GetBody();
            if (body && body.inputBank)
            {
                // Skill buttons are released and movement is zeroed so no input left in the body's
                // input bank keeps driving an attack or a walk.
                body.inputBank.skill1.PushState(false);
                body.inputBank.skill2.PushState(false);
                body.inputBank.skill3.PushState(false);
                body.inputBank.skill4.PushState(false);
                body.inputBank.moveVector = Vector3.zero;
            }
        }

        private static bool IsPassiveTitan(CharacterMaster master)
        {
            Context context;
            // A titan is passive only while the passive setting is on and she was recorded with
            // the Voidling context; turning the setting off frees her on the next check.
            return master && voidlingPassive.Value && titans.TryGetValue(master, out context) && context == Context.Voidling;
        }

        private static bool FromPassiveTitan(DamageInfo damageInfo)
        {
            // Returns quickly when no titan is tracked or the damage has no attacker object.
            if (titans.Count == 0 || damageInfo == null || !damageInfo.attacker) return false;
            var body = damageInfo.attacker.GetComponent<CharacterBody>();
            return body && IsPassiveTitan(body.master);
        }

        private static void BoostFalseSon(CombatSquad squad)
        {
            // A multiplier of zero or below, or one within 0.001 of 1, leaves him unchanged.
            float m = falseSonHealthMultiplier.Value;
            if (m <= 0f || Mathf.Abs(m - 1f) < 0.001f) return;
            foreach (var member in squad.readOnlyMembersList)
            {
                if (!MasterNamed(member, "FalseSonBossLunarShardBrokenMaster") || !member.inventory || boostedFalseSons.Contains(member)) continue;
                try
                {
                    boostedFalseSons.Add(member);
                    var item = RoR2Content.Items.PercentMaxHealth;
                    int count = member.inventory.GetItemCountEffective(item);
                    // A missing stack counts as a base of 100. For m = 3 with no stacks this gives
                    // round(100 × 3) − 0 = 300; with 50 stacks it gives round(150) − 50 = 100. The
                    // member is marked boosted before this, so a non-positive result is never
                    // retried.
                    int add = Mathf.RoundToInt((count > 0 ? count : 100) * m) - (count > 0 ? count : 0);
                    if (add <= 0) continue;
                    var body = member.GetBody();
                    var health = body ? body.healthComponent : null;
                    // Health fraction is taken before the items are added. For example 40% health
                    // stays 40% of the new maximum once stats are recalculated, and never drops
                    // below 1.
                    float fraction = health && health.fullHealth > 0 ? Mathf.Clamp01(health.health / health.fullHealth) : 1f;
                    member.inventory.GiveItemPermanent(item, add);
                    if (body)
                    {
                        body.RecalculateStats();
                        if (health && health.alive) health.Networkhealth = Mathf.Max(1f, fraction * health.fullHealth);
                        Log.LogInfo("False Son's phase 3 health x" + m + " now that Aurelionite fights for him (" + Mathf.RoundToInt(health ? health.fullHealth : 0) + " HP).");
                    }
                }
                catch (Exception e) { Log.LogWarning("False Son health: " + e.Message); }
            }
        }

        /// <summary>
        /// Refuses a second channel against a squad that is already channeling, is defeated, or has
        /// no members. It reports failure and skips the original, so no duplicate titans appear.
        /// </summary>
        private static bool ChannelSquadPrefix(CombatSquad combatSquad, ref bool __result)
        {
            if (combatSquad && (GoldTitanManager.currentChanneler == combatSquad || combatSquad.defeatedServer || combatSquad.memberCount == 0))
            {
                __result = false;
                return false;
            }
            return true;
        }

        private static void KillTitansPrefix()
        {
            allowTitanKill = true;
        }

        /// <summary>
        /// Returning the exception unchanged makes Harmony rethrow it; the finalizer only exists so
        /// the flag is cleared on every exit.
        /// </summary>
        private static Exception KillTitansFinalizer(Exception __exception)
        {
            allowTitanKill = false;
            return __exception;
        }

        /// <summary>
        /// Any context not named here, Teleporter and Other alike, uses the teleporter setting.
        /// </summary>
        private static bool IsInvulnerable(Context context)
        {
            // Voidling's final battle is a boss-phase Aurelionite.
            if (context == Context.Mithrix || context == Context.Providence || context == Context.Voidling) return bossPhaseInvulnerable.Value;
            if (context == Context.FalseSon) return falseSonInvulnerable.Value;
            return teleporterInvulnerable.Value;
        }

        private static bool IsBlessing(Context context)
        {
            if (context == Context.Teleporter) return teleporterPlayersInvulnerable.Value;
            // Only teleporter and the three boss-phase contexts can bless players; False Son's
            // titan and Other never do.
            return bossPhasePlayersInvulnerable.Value && (context == Context.Mithrix || context == Context.Providence || context == Context.Voidling);
        }

        private static bool IsProtectedTitan(CharacterBody body)
        {
            if (titans.Count == 0 || !body) return false;
            var master = body.master;
            Context context;
            return master && titans.TryGetValue(master, out context) && IsInvulnerable(context);
        }

        /// <summary>
        /// Blessing is on if any recorded blessing-context titan is alive. With the boss-phase
        /// player setting on, it is also on while any tracked phase 4 is still running and living
        /// players hold a seed, so the protection begins before she arrives. Only changes are
        /// logged.
        /// </summary>
        private static void UpdateBlessing()
        {
            bool any = false;
            foreach (var pair in titans)
            {
                if (!IsBlessing(pair.Value) || !pair.Key) continue;
                var body = pair.Key.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) { any = true; break; }
            }
            if (!any && bossPhasePlayersInvulnerable.Value)
            {
                foreach (var record in phase4States)
                {
                    if (IsCurrent(record) && PlayersHaveSeeds()) { any = true; break; }
                }
            }
            if (any != blessingActive)
            {
                blessingActive = any;
                Log.LogInfo(any ? "Aurelionite is protecting the players: they can't take damage." : "Aurelionite's protection has ended.");
            }
        }

        private static bool ShouldReject(HealthComponent victim)
        {
            // Damage rules apply on the server only; clients always let damage through.
            if (!NetworkServer.active || !victim) return false;
            var body = victim.body;
            if (!body) return false;
            if (IsProtectedTitan(body)) return true;
            return blessingActive && body.isPlayerControlled;
        }

        private static bool GuardPrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Rejected damage is marked and the original is skipped. That covers a protected
            // titan, a blessed player, or damage dealt by a passive titan to anyone.
            if (damageInfo != null && (ShouldReject(__instance) || (NetworkServer.active && FromPassiveTitan(damageInfo)))) { damageInfo.rejected = true; return false; }
            return true;
        }

        /// <summary>
        /// Same test as GuardPrefix, installed at priority 0 to catch damage that another mod's
        /// prefix let through after the first guard ran.
        /// </summary>
        private static bool GuardPrefixLate(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (damageInfo != null && (ShouldReject(__instance) || (NetworkServer.active && FromPassiveTitan(damageInfo)))) { damageInfo.rejected = true; return false; }
            return true;
        }

        private static bool SuicidePrefix(HealthComponent __instance, DamageTypeCombo damageType)
        {
            // Kills through the titan manager, client-side calls and unprotected victims go
            // through unchanged.
            if (allowTitanKill || !NetworkServer.active || !__instance || !ShouldReject(__instance)) return true;
            var body = __instance.body;
            try
            {
                // A blocked void death moves the body somewhere safe.
                if (((int)damageType.damageType & int.MinValue) != 0 && Run.instance)
                    TeleportHelper.TeleportBody(body, Run.instance.FindSafeTeleportPosition(body, null));
            }
            catch (Exception e) { Log.LogWarning("Rescue teleport: " + e.Message); }
            // Rate-limited to one line every five seconds, a window shared with the seed-removal
            // log.
            if (Time.time - lastBlockLog > 5f)
            {
                lastBlockLog = Time.time;
                Log.LogInfo("Blocked an instant kill on " + (IsProtectedTitan(body) ? "the protected Aurelionite." : "a protected player."));
            }
            return false;
        }

        private static void Phase4EnterPostfix(EntityState __instance)
        {
            if (!NetworkServer.active) return;
            bool brother = __instance is EntityStates.Missions.BrotherEncounter.Phase4;
            bool providence = __instance is EntityStates.Missions.ProvidenceBossEncounter.Phase4;
            if (!brother && !providence) return;
            // Before each phase 4 is added, records that are finished or whose state is no longer
            // active in its state machine are dropped.
            phase4States.RemoveAll(r => r.done || r.state == null || r.state.outer == null || r.state.outer.state != r.state);
            phase4States.Add(new Phase4Record { state = __instance, providence = providence, startTime = Time.time });
        }

        private static bool IsCurrent(Phase4Record record)
        {
            // A phase state is current while its state machine still exists and has not moved on
            // to another state.
            return record.state != null && record.state.outer != null && record.state.outer.state == record.state;
        }

        /// <summary>
        /// Both encounter phase bases expose the phase's scripted encounter; its combat squad is
        /// the squad the titan is channeled against.
        /// </summary>
        private static CombatSquad SquadOf(EntityState state)
        {
            ScriptedCombatEncounter encounter = null;
            if (state is EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState brother) encounter = brother.phaseScriptedCombatEncounter;
            else if (state is EntityStates.Missions.ProvidenceBossEncounter.ProvidenceBossEncounterPhaseBaseState providence) encounter = providence.phaseScriptedCombatEncounter;
            if (!encounter) return null;
            return encounter.combatSquad;
        }

        private static bool PlayersHaveSeeds()
        {
            if (seedIndex == ItemIndex.None) return false;
            // Only living, connected members of the player team count, so a dead or disconnected
            // seed holder does not trigger a summon.
            return Util.GetTotalItemCountFromTeam(new Util.GetTotalItemCountFromTeamArgs(seedIndex)
            {
                requiredTeam = TeamIndex.Player,
                requiresAlive = true,
                requiresConnected = true
            }) > 0;
        }

        private static void Summon(CombatSquad squad, Context context)
        {
            // Classify reads nextContext during the nested channel call, so the postfix tags the
            // titan with this context; finally clears it even if channeling throws.
            nextContext = context;
            try
            {
                if (GoldTitanManager.TryStartChannelingAgainstCombatSquadServer(squad))
                    Log.LogInfo("Summoned Aurelionite for " + context + ".");
            }
            finally { nextContext = null; }
        }

        // Answers the seed in Voidling's final battle.
        private static void VoidlingUltimatePostfix(MonoBehaviour __instance)
        {
            try
            {
                // Runs after the optional controller's SeedAurelionite method. The controller's
                // own CharacterBody gives the master used to find its squad.
                if (!NetworkServer.active || !voidlingUltimateSpawn.Value || !__instance) return;
                var body = __instance.GetComponent<CharacterBody>();
                var master = body ? body.master : null;
                if (!master) return;
                // Voidling's squad is the combat squad holding her crab master.
                foreach (var squad in UnityEngine.Object.FindObjectsOfType<CombatSquad>())
                {
                    if (squad && squad.ContainsMember(master))
                    {
                        // Finding the squad ends the search even when nobody holds a seed; only
                        // the no-squad case is logged.
                        if (PlayersHaveSeeds()) Summon(squad, Context.Voidling);
                        return;
                    }
                }
                Log.LogWarning("Voidling's combat squad not found; Aurelionite can't join the final battle.");
            }
            catch (Exception e) { Log.LogWarning("Voidling ultimate: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Resolution and fallback
        // ------------------------------------------------------------------

        private static void CheckFinishedFight()
        {
            // Acts only on squad channels. The Voidling channel is exempt while the stay setting
            // is on, because that titan is meant to remain.
            var squad = GoldTitanManager.currentChanneler as CombatSquad;
            // The cast is compared as a plain object, so a squad whose Unity object was destroyed
            // passes this test. It then fails the alive check below and counts as finished.
            if ((object)squad == null || (voidlingStays.Value && GoldTitanManager.currentChanneler == voidlingChanneler)) { fightOverSince = -1f; return; }
            if (squad && !squad.defeatedServer) { fightOverSince = -1f; return; }
            // The first sighting only starts the timer; the channel is ended only if the squad is
            // still defeated or gone half a second later. Any live squad resets the timer.
            if (fightOverSince < 0f) { fightOverSince = Time.time; return; }
            if (Time.time - fightOverSince < 0.5f) return;
            fightOverSince = -1f;
            Log.LogInfo("The fight is over but Aurelionite was still out (another mod's error interrupted the game's cleanup); sending her away and returning the seeds.");
            GoldTitanManager.EndChannelingTitansServer(GoldTitanManager.currentChanneler);
        }

        private static void Tick()
        {
            // On clients no titan state is kept: everything is cleared and blessing is forced off.
            if (!NetworkServer.active)
            {
                if (titans.Count > 0) titans.Clear();
                blessingActive = false;
                return;
            }
            try
            {
                if (titans.Count > 0)
                {
                    List<CharacterMaster> removed = null;
                    foreach (var pair in titans)
                    {
                        // Destroyed masters compare equal to null through Unity's operator but
                        // remain valid dictionary keys, so they are collected first and removed
                        // after the loop.
                        if (!pair.Key)
                        {
                            if (removed == null) removed = new List<CharacterMaster>();
                            removed.Add(pair.Key);
                        }
                    }
                    if (removed != null) foreach (var key in removed) titans.Remove(key);
                    // Passivity is reapplied every tick for as long as the titan stays recorded.
                    foreach (var pair in titans) if (IsPassiveTitan(pair.Key)) HoldPassive(pair.Key);
                }
                // Order matters here: leftover channels are ended and stray portals removed before
                // blessing is recomputed, so blessing reflects the titans still alive.
                CheckFinishedFight();
                SweepGoldPortals();
                UpdateBlessing();

                // A delay of 0 or less turns the fallback summon off.
                if (phase4States.Count == 0 || fallbackSpawnDelay.Value <= 0f) return;
                foreach (var record in phase4States)
                {
                    if (record.done) continue;
                    if (record.state == null || record.state.outer == null || record.state.outer.state != record.state) { record.done = true; continue; }
                    // For example, with a 6 second delay and a phase 4 entered at time 100, the
                    // check waits until time 106. It then summons if the squad has members, is not
                    // already channeled against and a player holds a seed; otherwise it retries
                    // next tick.
                    if (Time.time - record.startTime < fallbackSpawnDelay.Value) continue;
                    var squad = SquadOf(record.state);
                    if (!squad || squad.memberCount == 0) continue;
                    // If the phase's squad is already the channeler, the game's own summon
                    // happened, so the record is finished.
                    if (GoldTitanManager.currentChanneler == squad) { record.done = true; continue; }
                    if (!PlayersHaveSeeds()) continue;
                    record.done = true;
                    Summon(squad, record.providence ? Context.Providence : Context.Mithrix);
                }
            }
            catch (Exception e) { Log.LogWarning("Tick: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Seed removal
        // ------------------------------------------------------------------

        private static bool SeedRemovalPrefix(Inventory __instance, ref ItemIndex itemIndex, int countToAdd)
        {
            // Adding a quality version of the seed is rewritten to add the normal seed instead,
            // and the original call goes on with that index.
            if (countToAdd > 0 && seedVariants.Count > 0 && seedVariants.Contains(itemIndex) && noQualitySeed.Value)
            {
                itemIndex = seedIndex;
                return true;
            }
            // Only negative counts of the normal seed are removals; additions and other items pass
            // untouched.
            if (countToAdd >= 0 || itemIndex != seedIndex || seedIndex == ItemIndex.None) return true;
            if (allowSeedRemoval || !seedCannotBeRemoved.Value) return true;
            if (Time.time - lastBlockLog > 5f)
            {
                lastBlockLog = Time.time;
                var master = __instance ? __instance.GetComponent<CharacterMaster>() : null;
                Log.LogInfo("Blocked removing a Halcyon Seed" + (master ? " from " + master.name : "") + ".");
            }
            return false;
        }

        private static void CanTakePostfix(ref Inventory.ItemTransformation __instance, ref bool __result)
        {
            // A transformation whose original item is the seed reports that it cannot take it, so
            // any transformation that asks CanTake passes the seed over.
            if (__result && seedIndex != ItemIndex.None && __instance.originalItemIndex == seedIndex && seedCannotBeRemoved.Value)
                __result = false;
        }

        private static bool InfectionPrefix(ItemIndex originalItem, ref bool __result)
        {
            // Infection steps on the seed are skipped and report false, so a contagious item never
            // converts it.
            if (seedIndex != ItemIndex.None && originalItem == seedIndex && seedCannotBeRemoved.Value)
            {
                __result = false;
                return false;
            }
            return true;
        }

        private static bool IsGoldTitanStealer(ItemStealController owner)
        {
            // Aurelionite's stealer is recognised by the name of its filter delegate's method, not
            // by its type.
            return owner && owner.itemStealFilter != null && owner.itemStealFilter.Method.Name == "GoldTitanItemFilter";
        }

        private static bool StealItemPrefix(object __instance, ItemIndex itemIndex, ref int __result)
        {
            if (seedIndex == ItemIndex.None || itemIndex != seedIndex || !seedCannotBeRemoved.Value) return true;
            // Only Aurelionite's own steal is allowed.
            var owner = stealOwnerField != null ? stealOwnerField.GetValue(__instance) as ItemStealController : null;
            // For her own steal, allowSeedRemoval lets the seed's negative GiveItemPermanent call
            // through. The finalizer resets it whether or not the steal throws.
            if (IsGoldTitanStealer(owner)) { allowSeedRemoval = true; return true; }
            // Any other stealer gets a result of 0 items stolen, and the original never runs.
            __result = 0;
            return false;
        }

        private static Exception StealItemFinalizer(Exception __exception)
        {
            allowSeedRemoval = false;
            return __exception;
        }

        // ------------------------------------------------------------------
        // Names and subtitles
        // ------------------------------------------------------------------

        private static bool InGoldshores()
        {
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene && scene.cachedName == "goldshores";
        }

        private static bool IsTitanGold(CharacterBody body)
        {
            if (!body) return false;
            var name = BodyCatalog.GetBodyName(body.bodyIndex);
            // Matches any body whose catalog name contains "TitanGold", ignoring case, so variant
            // bodies with that fragment count too.
            return name != null && name.IndexOf("TitanGold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SubtitlePostfix(CharacterBody __instance, ref string __result)
        {
            // An empty setting leaves subtitles alone; otherwise only gold titan bodies in the
            // "goldshores" scene get the configured subtitle.
            if (!string.IsNullOrEmpty(goldshoresSubtitle.Value) && InGoldshores() && IsTitanGold(__instance))
                __result = goldshoresSubtitle.Value;
        }

        private static void LanguagePostfix(string token, ref string __result)
        {
            if (token == null || __result == null) return;
            if (token == "TITANGOLD_BODY_SUBTITLE")
            {
                // The subtitle token is swapped only in the "goldshores" scene, so other scenes
                // keep the game's text.
                if (!string.IsNullOrEmpty(goldshoresSubtitle.Value) && InGoldshores()) __result = goldshoresSubtitle.Value;
            }
            else if (token == seedDescToken)
            {
                // A non-empty setting replaces the whole text. Otherwise the notes are appended,
                // but never to a result that already ends with them.
                if (!string.IsNullOrEmpty(seedText.Value)) __result = seedText.Value;
                else if (seedDescExtra.Length > 0 && !__result.EndsWith(seedDescExtra)) __result = __result + seedDescExtra;
            }
            else if (token == seedPickupToken)
            {
                if (!string.IsNullOrEmpty(seedText.Value)) __result = seedText.Value;
                else if (seedPickupExtra.Length > 0 && !__result.EndsWith(seedPickupExtra)) __result = __result + seedPickupExtra;
            }
        }

        private static void BossBarPostfix(BossGroup __instance)
        {
            try
            {
                // Only rewrites a subtitle the boss bar has already observed, in the "goldshores"
                // scene, for a squad with a gold titan member.
                if (string.IsNullOrEmpty(goldshoresSubtitle.Value) || string.IsNullOrEmpty(__instance.bestObservedSubtitle) || !InGoldshores() || !__instance.combatSquad) return;
                foreach (var member in __instance.combatSquad.readOnlyMembersList)
                {
                    if (member && IsTitanGold(member.GetBody()))
                    {
                        // The configured subtitle is wrapped in the same cloud sprites the bar
                        // uses; the field is assigned only when it differs.
                        var wanted = "<sprite name=\"CloudLeft\" tint=1> " + goldshoresSubtitle.Value + "<sprite name=\"CloudRight\" tint=1>";
                        if (__instance.bestObservedSubtitle != wanted) __instance.bestObservedSubtitle = wanted;
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        private static bool PickupDropPrefix(ref GenericPickupController.CreatePickupInfo pickupInfo)
        {
            try
            {
                // Quality versions of the seed dropped as pickups are turned into the normal seed
                // before the droplet is made.
                if (seedVariants.Count > 0 && seedPickup != PickupIndex.none && noQualitySeed.Value)
                {
                    var def = PickupCatalog.GetPickupDef(pickupInfo.pickup.pickupIndex);
                    if (def != null && seedVariants.Contains(def.itemIndex)) pickupInfo.pickupIndex = seedPickup;
                }

                // The Eye of the Storm is only stopped on the server in the "meridian" scene, and
                // only when no titan fought for False Son this stage; returning false skips
                // creating the droplet. Any exception lets the drop go ahead.
                if (!eyeNeedsAurelionite.Value || eyePickup == PickupIndex.none || !NetworkServer.active || pickupInfo.pickup.pickupIndex != eyePickup || falseSonFoughtWithAurelionite) return true;
                var scene = SceneCatalog.mostRecentSceneDef;
                if (!scene || scene.cachedName != "meridian") return true;
                Log.LogInfo("False Son was beaten without Aurelionite on his side: no Eye of the Storm.");
                return false;
            }
            catch (Exception) { return true; }
        }

        // ------------------------------------------------------------------
        // Gilded Coast
        // ------------------------------------------------------------------

        private static void BuildSeedText()
        {
            string extra = "";
            // Example with both teleporter settings on: " Aurelionite is <invulnerable> and makes
            // every player <invulnerable> while she is out." With only the second on, the first
            // part and " and " are left out.
            if (teleporterInvulnerable.Value || teleporterPlayersInvulnerable.Value)
            {
                extra += " Aurelionite is "
                    + (teleporterInvulnerable.Value ? "<style=cIsUtility>invulnerable</style>" : "")
                    + (teleporterInvulnerable.Value && teleporterPlayersInvulnerable.Value ? " and " : "")
                    + (teleporterPlayersInvulnerable.Value ? "makes every player <style=cIsHealing>invulnerable</style> while she is out" : "")
                    + ".";
            }
            extra += " She also answers in <style=cIsUtility>Mithrix's</style> and <style=cIsUtility>Echo of Providence's</style> final phase"
                + (voidlingUltimateSpawn.Value ? " and at half of <style=cIsUtility>Voidling's</style> final battle (which a seed makes twice as long)" : "")
                + (bossPhasePlayersInvulnerable.Value ? ", making every player <style=cIsHealing>invulnerable</style>" : "")
                + ".";
            bool sonChanged = Mathf.Abs(falseSonHealthMultiplier.Value - 1f) > 0.001f;
            bool eyeChanged = eyeNeedsAurelionite.Value && eyePickup != PickupIndex.none;
            if (sonChanged || eyeChanged)
            {
                // The multiplier is formatted with invariant culture and at most two decimals: 3
                // prints "3", 2.5 prints "2.5" and 1.333 prints "1.33".
                extra += " In False Son's final phase she sides with him" + (sonChanged ? ", and he gains <style=cIsHealth>" + falseSonHealthMultiplier.Value.ToString("0.##", CultureInfo.InvariantCulture) + "x health</style>" : "") + (eyeChanged ? "; only then does he drop the <style=cIsUtility>Eye of the Storm</style>" : "") + ".";
            }
            if (seedCannotBeRemoved.Value) extra += " <style=cIsUtility>Can never be lost</style>: Aurelionite only borrows the seed.";
            seedDescExtra = extra;
            // The pickup text only gets the short note, and only when the seed can't be removed.
            seedPickupExtra = seedCannotBeRemoved.Value ? " Can never be lost." : "";
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Everything tied to a single stage's fights and portals is reset here, before any
            // spawn of the new stage can read it.
            portalsSpawnedThisStage = false;
            goldshoresBossGroup = null;
            phase4States.Clear();
            boostedFalseSons.Clear();
            falseSonFoughtWithAurelionite = false;
            voidlingChanneler = null;
            nextPortalSweep = 0f;
            if (!noShrineOfGold.Value) return;
            try
            {
                // Shrines of Gold already placed in the scene are destroyed over the network on
                // each stage start, as well as blocked at card selection.
                foreach (var shrine in UnityEngine.Object.FindObjectsOfType<PortalStatueBehavior>())
                {
                    if (shrine && shrine.portalType == PortalStatueBehavior.PortalType.Goldshores)
                    {
                        NetworkServer.Destroy(shrine.gameObject);
                        Log.LogInfo("Removed a Shrine of Gold.");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Shrine of Gold cleanup: " + e.Message); }
        }

        // Spawns both portals when Aurelionite appears.

        private static void SpawnBossPostfix(EntityStates.Missions.Goldshores.GoldshoresBossfight __instance)
        {
            try
            {
                // The boss group is recorded whether or not portals open early, so the single-seed
                // drop can find it.
                if (!NetworkServer.active || !__instance.hasSpawnedBoss) return;
                if (__instance.scriptedCombatEncounter) goldshoresBossGroup = __instance.scriptedCombatEncounter.GetComponent<BossGroup>();
                if (!portalsOnSpawn.Value || portalsSpawnedThisStage) return;
                portalsSpawnedThisStage = true;
                SpawnPortals(__instance.transform.position);
            }
            catch (Exception e) { Log.LogWarning("Gilded Coast portals: " + e.Message); }
        }

        private static void SpawnPortals(Vector3 origin)
        {
            var mission = GoldshoresMissionController.instance;
            // The gold portal is placed at the nearest node at least 10 units from the boss, with
            // no upper limit on distance, aiming at the mission's boss spawn position when it
            // exists.
            var gold = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(
                LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscGoldshoresPortal"),
                new DirectorPlacementRule
                {
                    maxDistance = float.PositiveInfinity,
                    minDistance = 10f,
                    placementMode = DirectorPlacementRule.PlacementMode.NearestNode,
                    position = origin,
                    spawnOnTarget = mission ? mission.bossSpawnPosition : null
                }, Run.instance.stageRng));
            if (gold)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_GOLDSHORES_OPEN" });
                var exit = gold.GetComponent<SceneExitController>();
                // The portal leads to the run's next stage scene rather than a fixed destination.
                if (exit) exit.useRunNextStageScene = true;
                Log.LogInfo("Gold portal opened as Aurelionite spawned.");
            }

            // The green portal only until False Son is beaten, and only on a valid stage tier.
            if (!Run.instance.GetEventFlag("FalseSonBossComplete") && IsValidStormTier(mission))
            {
                // The green portal must land on a node 10 to 30 units from the boss; if none fits,
                // no portal appears and nothing is announced.
                var colossus = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(
                    LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscColossusPortal"),
                    new DirectorPlacementRule
                    {
                        maxDistance = 30f,
                        minDistance = 10f,
                        placementMode = DirectorPlacementRule.PlacementMode.NearestNode,
                        position = origin
                    }, Run.instance.stageRng));
                if (colossus)
                {
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_STORM_OPEN" });
                    Log.LogInfo("Green portal opened as Aurelionite spawned.");
                }
            }
        }

        private static bool IsValidStormTier(GoldshoresMissionController mission)
        {
            var run = Run.instance;
            if (!run || !run.nextStageScene) return false;
            int order = run.nextStageScene.stageOrder;
            var expansion = mission ? mission.requiredExpansion : null;
            // The next stage's order must be 2, 3 or 4, and the mission's required expansion, if
            // any, must be enabled.
            return (!expansion || run.IsExpansionEnabled(expansion))
                && (order == 2 || order == 3 || order == 4);
        }

        // With the portals already open, Exit only marks the boss as beaten and
        // stops the combat directors.
        private static bool ExitPrefix(EntityStates.Missions.Goldshores.Exit __instance)
        {
            // Without early portals the game's own exit runs unchanged.
            if (!NetworkServer.active || !portalsSpawnedThisStage) return true;
            var run = Run.instance;
            // The flag is set once so later checks see the boss as beaten; every combat director
            // is disabled from the end of its list.
            if (!run.GetEventFlag("TitanGoldBossComplete")) run.SetEventFlag("TitanGoldBossComplete");
            for (int i = CombatDirector.instancesList.Count - 1; i >= 0; i--)
                CombatDirector.instancesList[i].enabled = false;
            // Skipping the original stops the exit state from opening the portals a second time.
            return false;
        }

        private static bool IsGoldshoresBossGroup(BossGroup group)
        {
            // The recorded group matches directly. Otherwise, in the "goldshores" scene, a group
            // dropping at the mission's boss spawn position is taken as the boss group.
            if (group == goldshoresBossGroup) return true;
            if (!InGoldshores()) return false;
            var mission = GoldshoresMissionController.instance;
            return mission && mission.bossSpawnPosition && group.dropPosition == mission.bossSpawnPosition;
        }

        private static bool DropRewardsPrefix(BossGroup __instance)
        {
            if (!singleSeedDrop.Value || !NetworkServer.active || !__instance || seedIndex == ItemIndex.None) return true;
            if (!IsGoldshoresBossGroup(__instance)) return true;
            try
            {
                var pos = __instance.dropPosition;
                var origin = pos ? pos.position : __instance.transform.position;
                // The droplet is launched upward 40 and outward 5 along a random horizontal
                // bearing, and then the original reward drop is skipped. On any exception the
                // original drop runs instead.
                var force = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Vector3.up) * (Vector3.up * 40f + Vector3.forward * 5f);
                PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(seedIndex)), origin, force);
                Log.LogInfo("Aurelionite dropped a single Halcyon Seed.");
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Gilded Coast drop: " + e.Message);
                return true;
            }
        }

        // A seer "shows" it by pointing at the scene, so: after the chosen stages' teleporter the
        // Gilded Coast replaces the scene on the last seer (the other keeps its choice);
        // otherwise the Gilded Coast is replaced on both seers.
        private static void SeerPostfix(BazaarController __instance)
        {
            try
            {
                // An empty stage set means the seers are never touched.
                if (!NetworkServer.active || !Run.instance || seerStageSet.Count == 0 || __instance.seerStations == null) return;
                var goldshores = SceneCatalog.FindSceneDef("goldshores");
                if (!goldshores) return;
                var seers = __instance.seerStations.Where(s => s).ToArray();
                if (seers.Length == 0) return;

                // Example with the set "1,2,3": after two teleporters the count is 2, so the last
                // seer is pointed at the Gilded Coast; after four it is 4, so any seer showing it
                // is changed.
                int cleared = Run.instance.stageClearCount;

                if (seerStageSet.Contains(cleared))
                {
                    // This Bazaar shows the Gilded Coast: replace the scene on the last seer.
                    if (seers.Any(s => s.ReturnTargetSceneDefIndex() == (int)goldshores.sceneDefIndex)) return;
                    var seer = seers[seers.Length - 1];
                    seer.SetTargetScene(goldshores);
                    var purchase = seer.GetComponent<PurchaseInteraction>();
                    // The seer is made purchasable again in case it was unavailable.
                    if (purchase) purchase.SetAvailable(true);
                    if (!goldshores.portalMaterial) Log.LogWarning("The Gilded Coast has no seer preview picture; that seer will look blank.");
                    Log.LogInfo("Lunar Seer now shows the Gilded Coast (stages cleared: " + cleared + ").");
                    return;
                }

                // Every other Bazaar: the Gilded Coast showing on a seer is replaced with another scene.
                foreach (var seer in seers)
                {
                    if (seer.ReturnTargetSceneDefIndex() != (int)goldshores.sceneDefIndex) continue;
                    // The replacement is picked while both seers are checked, and scenes already
                    // shown are excluded, so two seers never end up with the same scene.
                    var other = PickReplacementScene(seers);
                    if (other)
                    {
                        seer.SetTargetScene(other);
                        Log.LogInfo("Lunar Seer showed the Gilded Coast after stage " + cleared + "; replaced with " + other.cachedName + ".");
                    }
                    else
                    {
                        var purchase = seer.GetComponent<PurchaseInteraction>();
                        // With no replacement left, the seer is made unavailable rather than left
                        // showing the Gilded Coast.
                        if (purchase) purchase.SetAvailable(false);
                        Log.LogInfo("Lunar Seer showed the Gilded Coast after stage " + cleared + "; turned it off.");
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Lunar Seers: " + e.Message); }
        }

        private static SceneDef PickReplacementScene(SeerStationController[] seers)
        {
            var tier = Run.instance.nextStageScene;
            if (!tier) return null;
            var candidates = new List<SceneDef>();
            foreach (var scene in SceneCatalog.allSceneDefs)
            {
                // Candidates must share the next stage's order and must not be the Gilded Coast,
                // marked out of the Bazaar, or of scene type 6.
                if (!scene || scene.filterOutOfBazaar || scene.sceneType == (SceneType)6 || scene.stageOrder != tier.stageOrder || scene.cachedName == "goldshores") continue;
                // Scenes locked before looping are only allowed once at least four stages have
                // been cleared.
                if (Run.instance.stageClearCount < 4 && scene.isLockedBeforeLooping) continue;
                if (scene.requiredExpansion && !Run.instance.IsExpansionEnabled(scene.requiredExpansion)) continue;
                if (seers.Any(s => s.ReturnTargetSceneDefIndex() == (int)scene.sceneDefIndex)) continue;
                candidates.Add(scene);
            }
            // A uniform random choice among candidates; null when none is left.
            return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
        }

        // ------------------------------------------------------------------
        // Shrine of Gold
        // ------------------------------------------------------------------

        // Works whatever spawns it (other mods, boss events, ...).
        private static bool IsShrineOfGold(SpawnCard card)
        {
            if (!card) return false;
            bool cached;
            // Cached either way, so a card is inspected at most once per session.
            if (shrineOfGoldCards.TryGetValue(card, out cached)) return cached;
            bool result = false;
            if (card.prefab)
            {
                var behavior = card.prefab.GetComponent<PortalStatueBehavior>();
                // A card is a Shrine of Gold when its prefab's portal statue opens a Goldshores
                // portal.
                result = behavior && behavior.portalType == PortalStatueBehavior.PortalType.Goldshores;
            }
            shrineOfGoldCards[card] = result;
            return result;
        }

        private static void OnGenerateInteractables(SceneDirector director, DirectorCardCategorySelection selection)
        {
            if (noShrineOfGold.Value && selection)
                selection.RemoveCardsThatFailFilter(card => card == null || !IsShrineOfGold(card.spawnCard));
        }

        private static bool TrySpawnPrefix(DirectorSpawnRequest directorSpawnRequest, ref GameObject __result)
        {
            if (directorSpawnRequest == null) return true;
            // Shrine spawns are refused whatever requested them; returning null tells the caller
            // nothing spawned.
            if (noShrineOfGold.Value && IsShrineOfGold(directorSpawnRequest.spawnCard))
            {
                __result = null;
                return false;
            }
            if (goldPortalOnlyGildedCoast.Value && IsGoldPortalCard(directorSpawnRequest.spawnCard) && !InGoldshores())
            {
                Log.LogInfo("Blocked a gold portal outside the Gilded Coast.");
                __result = null;
                return false;
            }
            return true;
        }

        private static bool IsGoldPortalCard(SpawnCard card)
        {
            if (!card) return false;
            // A card is matched by reference to the loaded portal card, or by the name of its
            // prefab, so copies of the card are caught too.
            if (goldPortalCard && card == goldPortalCard) return true;
            return card.prefab && card.prefab.name == goldPortalPrefabName;
        }

        private static bool TeleporterGoldPortalPrefix(TeleporterInteraction __instance)
        {
            if (!goldPortalOnlyGildedCoast.Value || InGoldshores()) return true;
            // Clearing the teleporter's flag and skipping the original stops the portal attempt
            // outside the Gilded Coast.
            try { __instance.shouldAttemptToSpawnGoldshoresPortal = false; } catch (Exception) { }
            Log.LogInfo("Blocked the teleporter's gold portal.");
            return false;
        }

        // A gold portal a mod spawned on its own outside the Gilded Coast just goes away.

        private static void SweepGoldPortals()
        {
            if (!goldPortalOnlyGildedCoast.Value || Time.time < nextPortalSweep) return;
            nextPortalSweep = Time.time + 1f;
            if (InGoldshores()) return;
            try
            {
                // Spawned portals are named after the prefab plus a suffix, so a prefix match
                // finds them. Walking from the end keeps indices valid if the tracker list shrinks
                // while they are destroyed.
                var portals = InstanceTracker.GetInstancesList<SceneExitController>();
                for (int i = portals.Count - 1; i >= 0; i--)
                {
                    var portal = portals[i];
                    if (portal && portal.gameObject.name.StartsWith(goldPortalPrefabName, StringComparison.Ordinal))
                    {
                        Log.LogInfo("Removed a gold portal outside the Gilded Coast.");
                        NetworkServer.Destroy(portal.gameObject);
                    }
                }
                // The teleporter's pending gold portal request is also cancelled each sweep.
                if (TeleporterInteraction.instance && TeleporterInteraction.instance.shouldAttemptToSpawnGoldshoresPortal)
                    TeleporterInteraction.instance.shouldAttemptToSpawnGoldshoresPortal = false;
            }
            catch (Exception e) { Log.LogWarning("Gold portal sweep: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Trophy Hunter's Tricorn: Aurelionite is never a target
        // ------------------------------------------------------------------

        // When the Tricorn targets Aurelionite, another boss from the finder's
        // results is picked instead, or nothing.
        private static void TricornTargetPostfix(EquipmentSlot __instance, EquipmentIndex targetingEquipmentIndex)
        {
            try
            {
                // Only applies while the Tricorn is the equipment being targeted for.
                if (!tricornIgnoresAurelionite.Value || !DLC1Content.Equipment.BossHunter || targetingEquipmentIndex != DLC1Content.Equipment.BossHunter.equipmentIndex) return;
                var current = __instance.currentTarget.hurtBox;
                if (!current || !current.healthComponent || !IsTitanGold(current.healthComponent.body)) return;
                HurtBox replacement = null;
                if (__instance.targetFinder != null)
                {
                    foreach (var hurtBox in __instance.targetFinder.GetResults())
                    {
                        if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.body) continue;
                        var body = hurtBox.healthComponent.body;
                        // Candidates skip gold titans and immune bodies. The first result with a
                        // boss drop table, or one the brother check accepts, becomes the target.
                        if (IsTitanGold(body) || body.HasBuff(RoR2Content.Buffs.Immune)) continue;
                        var deathRewards = body.GetComponent<DeathRewards>();
                        if ((deathRewards && deathRewards.bossDropTable) || BrotherKarmaUtils.IsBrother(body)) { replacement = hurtBox; break; }
                    }
                }
                // The replacement, or no target at all.
                __instance.currentTarget = new EquipmentSlot.UserTargetInfo(replacement);
                if (__instance.targetIndicator != null)
                {
                    // The indicator follows the replacement, and is hidden when there is none.
                    __instance.targetIndicator.active = replacement != null;
                    __instance.targetIndicator.targetTransform = replacement ? replacement.transform : null;
                }
            }
            catch (Exception e) { Log.LogWarning("Tricorn target: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Voidling's final battle: Aurelionite can stay after it
        // ------------------------------------------------------------------

        private static bool EndChannelPrefix(object channeler)
        {
            // Ending the Voidling channel is skipped on the server while the stay setting is on,
            // so the titan is not sent away and the seeds are not returned then.
            if (voidlingStays.Value && channeler != null && channeler == voidlingChanneler && NetworkServer.active) return false;
            return true;
        }

        // False Son's objective.

        private static bool InMeridian()
        {
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene && scene.cachedName == "meridian";
        }

        // Cached for a quarter of a second: the objective is checked often.
        private static bool GoddessAgainstYou()
        {
            // The answer is cached for 0.25 seconds of unscaled time, so pausing or slow motion
            // does not stretch the cache.
            if (Time.unscaledTime - goddessCheckTime < 0.25f) return goddessAgainstYou;
            goddessCheckTime = Time.unscaledTime;
            goddessAgainstYou = false;
            if (!InMeridian()) return false;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                // She counts as against you when any living gold titan body in the "meridian"
                // scene is not on the player team.
                if (body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player && body.healthComponent && body.healthComponent.alive && IsTitanGold(body))
                { goddessAgainstYou = true; break; }
            }
            return goddessAgainstYou;
        }

        private static bool IsBossObjective(object tracker)
        {
            // An exact type match, so subclasses of the tracker are not affected.
            return defeatBossTrackerType != null && tracker != null && tracker.GetType() == defeatBossTrackerType;
        }

        private static void ObjectiveDirtyPostfix(ObjectivePanelController.ObjectiveTracker __instance, ref bool __result)
        {
            // The default objective text never changes on its own.
            if (!__result && !string.IsNullOrEmpty(falseSonObjective.Value) && IsBossObjective(__instance) && InMeridian()) __result = true;
        }

        private static void ObjectiveStringPostfix(ObjectivePanelController.ObjectiveTracker __instance, ref string __result)
        {
            // The string is replaced only while a non-player titan is alive; otherwise the game's
            // own text stays.
            if (!string.IsNullOrEmpty(falseSonObjective.Value) && IsBossObjective(__instance) && GoddessAgainstYou()) __result = falseSonObjective.Value;
        }

        // ------------------------------------------------------------------
        // ItemQualities integration
        // ------------------------------------------------------------------

        // ItemQualities keeps a table from each item to its quality group;
        // taking the Halcyon Seed out of its group removes its quality versions.
        private IEnumerator RemoveQualitySeed()
        {
            var catalog = AccessTools.TypeByName("ItemQualities.QualityCatalog");
            // Ends without doing anything when the catalog type is not loaded.
            if (catalog == null) yield break;   // the mod is absent

            var availabilityField = AccessTools.Field(catalog, "Availability");
            var groupsField = AccessTools.Field(catalog, "_itemIndexToQualityGroupIndex");
            if (availabilityField == null || groupsField == null)
            {
                Log.LogWarning("ItemQualities changed; quality Halcyon Seeds can't be removed.");
                yield break;
            }

            // Waits until ItemQualities has finished loading.
            float waited = 0f;
            // Checked every half second of real time. waited goes up 0.5 per poll, and the loop
            // gives up once it passes 300, after roughly five minutes.
            while (true)
            {
                bool available = false;
                try
                {
                    object availability = availabilityField.GetValue(null);
                    var availableProperty = AccessTools.Property(availability.GetType(), "available");
                    // Any reflection failure, such as a null availability value, just counts as
                    // not ready yet.
                    available = availableProperty != null && (bool)availableProperty.GetValue(availability, null);
                }
                catch (Exception) { }
                if (available) break;
                if (waited > 300f) { Log.LogWarning("ItemQualities never finished loading; quality Halcyon Seeds were not removed."); yield break; }
                waited += 0.5f;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            try
            {
                var groups = groupsField.GetValue(null) as Array;
                // Stops if the table isn't an array or the seed's index falls outside it.
                if (groups == null || (int)seedIndex < 0 || (int)seedIndex >= groups.Length) yield break;

                int group = Convert.ToInt32(groups.GetValue((int)seedIndex));
                if (group < 0) { Log.LogInfo("The Halcyon Seed has no quality versions."); yield break; }

                // Every quality version is remembered, then the whole group is cleared.
                object none = Enum.ToObject(groups.GetType().GetElementType(), -1);
                for (int i = 0; i < groups.Length; i++)
                {
                    if (Convert.ToInt32(groups.GetValue(i)) != group) continue;
                    // Every member of the seed's group, the seed included, has its group cleared;
                    // only the other members are added to seedVariants, which turns on the pickup
                    // and inventory rewrites.
                    if (i != (int)seedIndex) seedVariants.Add((ItemIndex)i);
                    groups.SetValue(none, i);
                }
                Log.LogInfo("Removed " + seedVariants.Count + " quality versions of the Halcyon Seed.");
            }
            catch (Exception e) { Log.LogWarning("Quality Halcyon Seed: " + e.Message); }
        }
    }
}
