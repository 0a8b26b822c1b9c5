/*
 * Reshapes Risk of Rain 2 runs as a BepInEx plugin. Awake binds every setting, starts asynchronous
 * loads of the printer and scrapper spawn cards, and installs Harmony patches and game events.
 * These make Lunar Coin purchases free, force the blue portal, shut the Lunar Recycler, stop the
 * Newt and the Extractor from kicking players out, and toughen the Newt. When a server stage
 * begins, the Bazaar or Commencement scene starts a coroutine that waits for cards and cauldrons,
 * then places printers, scrappers, the Quality Scrapper and a Command Essence through shared
 * parsing, floor-finding and spawning helpers. The optional Quality mod is reached only by
 * reflection and a plugin-presence check, and static fields link the steal-state prefix to its
 * finalizer.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.ConVar;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System;
namespace BazaarOverhaul;

[BepInPlugin("custom.BazaarOverhaul", "BazaarOverhaul", "1.2.0")]
[BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
public class BazaarOverhaulPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Key looked up in the Chainloader's plugin table before any quality printer or Quality
    /// Scrapper is spawned; it matches the soft dependency above.
    /// </summary>
    public const string QualityGUID = "com.Gorakh.ItemQualities";
    /// <summary>
    /// Set in Awake so static coroutine starters such as OnServerStageBegin have a MonoBehaviour to
    /// run StartCoroutine on.
    /// </summary>
    internal static BazaarOverhaulPlugin Instance;

    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> GuaranteeBluePortal;
    internal static ConfigEntry<bool> FreeLunar;
    internal static ConfigEntry<bool> DisableLunarRecycler;
    internal static ConfigEntry<int> PrinterCount;
    internal static ConfigEntry<float> PrinterWhite;
    internal static ConfigEntry<float> PrinterGreen;
    internal static ConfigEntry<float> PrinterRed;
    internal static ConfigEntry<float> PrinterBoss;
    internal static ConfigEntry<int> QualityPrinterCount;
    internal static ConfigEntry<float> QualityWhite;
    internal static ConfigEntry<float> QualityGreen;
    internal static ConfigEntry<float> QualityRed;
    internal static ConfigEntry<float> QualityBoss;
    internal static ConfigEntry<int> ScrapperCount;
    internal static ConfigEntry<string> PrinterSpots;
    internal static ConfigEntry<string> QualityPrinterSpots;
    internal static ConfigEntry<string> ScrapperSpots;
    internal static ConfigEntry<bool> BazaarQualityScrapper;
    internal static ConfigEntry<string> QualityScrapperSpot;
    internal static ConfigEntry<bool> MoonScrapper;
    // Default spot for the normal scrapper on Commencement when no Quality Scrapper is found.
    internal static readonly Vector3 MoonQualityScrapperSpot = new Vector3(-208.6049f, -144.4923f, -335.8936f);
    internal static ConfigEntry<bool> EssenceEnabled;
    internal static ConfigEntry<bool> EssenceOnLoops;
    internal static ConfigEntry<string> EssenceTiers;
    internal static ConfigEntry<string> EssenceFallbackPosition;
    internal static ConfigEntry<float> EssenceDistance;
    internal static ConfigEntry<bool> NoKickOut;
    internal static ConfigEntry<float> NewtHealthMult;
    internal static ConfigEntry<float> NewtArmor;
    internal static ConfigEntry<bool> CompExchangeNoKickOut;

    /// <summary>
    /// Minus one means the body catalog has not been searched yet; NewtArmorPostfix does nothing
    /// until SetNewtArmor replaces it.
    /// </summary>
    private static BodyIndex newtIndex = (BodyIndex)(-1);
    /// <summary>
    /// Slot order matters: the index returned by PickTier (0 white, 1 green, 2 red, 3 boss) picks
    /// the same slot here, in duplicatorCards and in QualityFields.
    /// </summary>
    private static readonly string[] DuplicatorPaths = new string[]
    {
        "RoR2/Base/Duplicator/iscDuplicator.asset",
        "RoR2/Base/DuplicatorLarge/iscDuplicatorLarge.asset",
        "RoR2/Base/DuplicatorMilitary/iscDuplicatorMilitary.asset",
        "RoR2/Base/DuplicatorWild/iscDuplicatorWild.asset",
    };
    /// <summary>
    /// Names of static fields read by reflection from the Quality mod's spawn-card class, in the
    /// same tier order as DuplicatorPaths.
    /// </summary>
    private static readonly string[] QualityFields = new string[]
    {
        "QualityDuplicator",
        "QualityDuplicatorLarge",
        "QualityDuplicatorMilitary",
        "QualityDuplicatorWild",
    };
    /// <summary>
    /// Filled by the Addressables callbacks in Awake, so a slot stays null until its load
    /// completes; SpawnAt skips a null card with a warning instead of failing.
    /// </summary>
    private static readonly InteractableSpawnCard[] duplicatorCards = new InteractableSpawnCard[4];

    static GameObject commandCubePrefab;
    const string ScrapperPath = "RoR2/Base/Scrapper/iscScrapper.asset";
    /// <summary>
    /// Loaded asynchronously and null until then; both the Bazaar scrappers and the Commencement
    /// scrapper read it, and SetUpMoonScrapper polls for it.
    /// </summary>
    static InteractableSpawnCard scrapperCard;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        GuaranteeBluePortal = Config.Bind("General", "GuaranteeBluePortal", true, "Always spawn the Bazaar (blue) portal after every teleporter event.");
        FreeLunar = Config.Bind("General", "FreeLunarContent", true, "All Lunar Coin purchases cost 0 (lunar pods, bazaar shop, seers, newt altars, etc.).");
        DisableLunarRecycler = Config.Bind("General", "DisableLunarRecycler", true,
            "Block the Bazaar lunar shop reroll (Lunar Recycler).");
        // The upper bounds in these descriptions are enforced only by how many spots the matching
        // position string parses to, since each count is clamped to that list's length.
        PrinterCount = Config.Bind("Printers", "Count", 4, "Regular printers added to the Bazaar (0-4).");
        PrinterWhite = Config.Bind("Printers", "WhiteWeight", 60f, "Relative chance of a white printer.");
        PrinterGreen = Config.Bind("Printers", "GreenWeight", 30f, "Relative chance of a green printer.");
        PrinterRed = Config.Bind("Printers", "RedWeight", 5f, "Relative chance of a red printer.");
        PrinterBoss = Config.Bind("Printers", "BossWeight", 5f, "Relative chance of a boss (yellow) printer.");
        QualityPrinterCount = Config.Bind("QualityPrinters", "Count", 2, "Quality printers added to the Bazaar when the Quality mod is installed (0-2).");
        QualityWhite = Config.Bind("QualityPrinters", "WhiteWeight", 60f, "Relative chance of a white quality printer.");
        QualityGreen = Config.Bind("QualityPrinters", "GreenWeight", 30f, "Relative chance of a green quality printer.");
        QualityRed = Config.Bind("QualityPrinters", "RedWeight", 5f, "Relative chance of a red quality printer.");
        QualityBoss = Config.Bind("QualityPrinters", "BossWeight", 5f, "Relative chance of a boss quality printer.");
        ScrapperCount = Config.Bind("Scrappers", "Count", 4, "Scrappers added to the Bazaar (0-4).");
        PrinterSpots = Config.Bind("Placement", "PrinterPositions",
            "-133.3,-25.7,-17.9,72.6; -143.8,-24.7,-23.6,61; -110.7,-26.7,-46.4,32.2; -132,-25,-29.7,60",
            "Positions for regular printers as x,y,z,yaw separated by ';'. The y value is snapped to the floor.");
        QualityPrinterSpots = Config.Bind("Placement", "QualityPrinterPositions",
            "-138.5,-25.2,-20.7,66; -121.4,-25.8,-38,45",
            "Positions for quality printers as x,y,z,yaw separated by ';'.");
        ScrapperSpots = Config.Bind("Placement", "ScrapperPositions",
            "-87.1,-24,-7.2,72.6; -65.7,-23.5,-18.9,72.6; -82.1,-23.7,-5.2,72.6; -71.3,-24.7,-29.2,291",
            "Positions for scrappers as x,y,z,yaw separated by ';'.");
        BazaarQualityScrapper = Config.Bind("Scrappers", "QualityScrapper", true,
            "Also add the Quality mod's Quality Scrapper (turns Quality Scrap into normal scrap) to the Bazaar, next to the other scrappers. Needs the Quality mod.");
        QualityScrapperSpot = Config.Bind("Placement", "QualityScrapperPosition",
            "-84.6,-23.9,-6.2",
            "Where to look for a spot for the Quality Scrapper in the Bazaar (x,y,z). The nearest clear, level floor within 10 m that isn't on top of another interactable is used, so it ends up beside the scrappers.");
        MoonScrapper = Config.Bind("Moon", "NormalScrapper", true,
            "Add a normal scrapper on Commencement, beside the Quality mod's Quality Scrapper (which only takes Quality Scrap). Placed at the same spot without the Quality mod.");
        EssenceEnabled = Config.Bind("CommandEssence", "Enabled", true,
            "Spawn one Command Essence in front of the Newt when entering the Bazaar.");
        EssenceTiers = Config.Bind("CommandEssence", "TiersAfterStage", "white,green,green,red",
            "Tier of the essence when entering the Bazaar after stage 1,2,3,4 (white/green/red/boss/none). Stages beyond the list get nothing.");
        EssenceOnLoops = Config.Bind("CommandEssence", "ApplyOnLoops", false,
            "If true, the list repeats every loop (after stage 6-9 etc.). If false, only after the first 4 stages.");
        EssenceDistance = Config.Bind("CommandEssence", "ForwardDistanceFromCauldrons", 15f,
            "How far in front of the midpoint between the two Bazaar cauldrons the essence appears. Use a negative value to place it behind instead.");
        EssenceFallbackPosition = Config.Bind("CommandEssence", "FallbackPosition", "-81.5,-23.6,-46.3",
            "Used if the cauldrons cannot be found (x,y,z).");

        NoKickOut = Config.Bind("Newt", "DisableKickOut", true,
            "The Newt never kicks players out of the Bazaar.");
        NewtHealthMult = Config.Bind("Newt", "HealthMultiplier", 10f,
            "Multiplier for the Newt's max health (1 = vanilla).");
        NewtArmor = Config.Bind("Newt", "Armor", 0f,
            "The Newt's armor. Vanilla is 100. Armor-reducing debuffs still lower it further.");
        CompExchangeNoKickOut = Config.Bind("Computational Exchange", "DisableKickOut", true,
            "The Solus vendor's Extractor never kicks players out of the Computational Exchange after stealing (and no Karma is gained for it, same as the Bazaar no-kick).");
        // Each load completes later on Unity's side, so the results land in static fields that the
        // stage coroutines read or poll.
        Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Command/CommandCube.prefab").Completed += (h) => { commandCubePrefab = h.Result; };
        for (int i = 0; i < 4; i++)
        {
            // The copy gives each callback its own index; the lambdas run after the loop ends,
            // when a captured loop variable would already be 4 and index past the array.
            int idx = i;
            Addressables.LoadAssetAsync<InteractableSpawnCard>(DuplicatorPaths[i]).Completed += (h) => { duplicatorCards[idx] = h.Result; };
        }
        Addressables.LoadAssetAsync<InteractableSpawnCard>(ScrapperPath).Completed += (h) => { scrapperCard = h.Result; };

        // Each patch is found by method name through AccessTools, so a renamed game method makes
        // that Patch call throw; the later groups sit in their own try blocks so one failure does
        // not stop the others.
        var harmony = new Harmony("custom.BazaarOverhaul");
        var m = AccessTools.Method(typeof(TeleporterInteraction), "Start");
        harmony.Patch(m, postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(TeleporterStartPostfix)));

        // Awake runs on every copy of a purchasable, client or server, so the local cost shows as
        // zero even before the networked value arrives.
        m = AccessTools.Method(typeof(PurchaseInteraction), "Awake");
        harmony.Patch(m, postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(PurchaseCostPostfix)));
        m = AccessTools.Method(typeof(PurchaseInteraction), "Start");
        harmony.Patch(m, postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(PurchaseStartPostfix)));
        harmony.Patch(AccessTools.Method(typeof(PurchaseInteraction), "GetInteractability"),
            prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(InteractabilityPrefix)));

        // All three KickFromShop hooks are prefixes: OnEnter redirects the state machine, while
        // FixedUpdate and OnExit are skipped outright when the option is on.
        Type kickState = typeof(EntityStates.NewtMonster.KickFromShop);
        harmony.Patch(AccessTools.Method(kickState, "OnEnter"), prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickOnEnterPrefix)));
        harmony.Patch(AccessTools.Method(kickState, "FixedUpdate"), prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickSkipPrefix)));
        harmony.Patch(AccessTools.Method(kickState, "OnExit"), prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KickSkipPrefix)));

        CharacterBody.onBodyStartGlobal += OnBodyStart;
        // Deferred to onLoad because BodyCatalog lookups by name only succeed once the catalogs
        // are built.
        RoR2Application.onLoad += SetNewtArmor;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(NewtArmorPostfix)));
        }
        catch (Exception e) { Log.LogError("Newt armor hook failed: " + e); }

        // Computational Exchange: Extractor never kicks out (no Karma either)
        try
        {
            // The finalizer is paired with the prefix so the renamed kick-out object and the
            // suppression flag are restored even when OnExit throws.
            harmony.Patch(AccessTools.Method(typeof(EntityStates.SolusVendor.StealItem), "OnExit"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(StealExitPrefix)),
                finalizer: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(StealExitFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(Util), "KarmaEventTrigger"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(KarmaPrefix)));
            harmony.Patch(AccessTools.Method(typeof(RoR2.CharacterSpeech.SolusVendorShrineSpeechDriver), "SayGetOut"),
                prefix: new HarmonyMethod(typeof(BazaarOverhaulPlugin), nameof(SayGetOutPrefix)));
        }
        catch (Exception e) { Log.LogError("Computational Exchange no-kick hook failed: " + e); }

        // Setting the flag again when charging starts is a second chance, in case something
        // cleared it after the Start postfix ran.
        TeleporterInteraction.onTeleporterBeginChargingGlobal += (tp) => ForceShopPortal(tp);
        Stage.onServerStageBegin += OnServerStageBegin;
    }

    static void TeleporterStartPostfix(TeleporterInteraction __instance)
    {
        // Harmony calls this after TeleporterInteraction.Start, so the teleporter's own
        // initialisation has already run when the flag is set.
        ForceShopPortal(__instance);
    }

    static void ForceShopPortal(TeleporterInteraction tp)
    {
        // Only the server decides whether the shop portal spawns, so clients return early; a
        // destroyed or null teleporter is also skipped.
        if (!GuaranteeBluePortal.Value || !NetworkServer.active || !tp) return;
        try { tp.shouldAttemptToSpawnShopPortal = true; }
        catch (Exception e) { Log.LogError(e); }
    }

    static void PurchaseCostPostfix(PurchaseInteraction __instance)
    {
        // Plain field write with no network sync; the server-side copy is synced in
        // PurchaseStartPostfix.
        if (FreeLunar.Value && __instance && __instance.costType == CostTypeIndex.LunarCoin)
            __instance.cost = 0;
    }

    static void PurchaseStartPostfix(PurchaseInteraction __instance)
    {
        if (!FreeLunar.Value || !NetworkServer.active || !__instance) return;
        // Networkcost is the networked setter, so connected clients receive the zero cost; the
        // check avoids a redundant write when the cost is already zero.
        if (__instance.costType == CostTypeIndex.LunarCoin && __instance.cost != 0)
            __instance.Networkcost = 0;
        // Marks the recycler unavailable on the server as soon as it starts; InteractabilityPrefix
        // also blocks it per query.
        if (DisableLunarRecycler.Value && IsRecycler(__instance))
            __instance.SetAvailable(false);
    }

    static bool IsRecycler(PurchaseInteraction pi)
    {
        // Matches on the object name prefix, ignoring case, so spawned clones such as a name with
        // "(Clone)" appended still match.
        return pi && pi.gameObject.name.StartsWith("LunarRecycler", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returning false skips the game's own GetInteractability, so the Disabled result set here is
    /// what callers see.
    /// </summary>
    static bool InteractabilityPrefix(PurchaseInteraction __instance, ref Interactability __result)
    {
        if (DisableLunarRecycler.Value && IsRecycler(__instance))
        {
            __result = Interactability.Disabled;
            return false;
        }
        return true;
    }

    static void OnServerStageBegin(Stage stage)
    {
        // Compared by cachedName; the two checks are independent, and Commencement is handled only
        // when the MoonScrapper option is on.
        var scene = SceneCatalog.mostRecentSceneDef;
        if (scene && scene.cachedName == "bazaar")
        {
            Instance.StartCoroutine(SetUpBazaar());
        }
        if (scene && scene.cachedName == "moon2" && MoonScrapper.Value)
        {
            Instance.StartCoroutine(SetUpMoonScrapper());
        }
    }

    // Normal scrapper on Commencement, beside the Quality Scrapper if there is one, otherwise
    // near the default moon spot.
    static IEnumerator SetUpMoonScrapper()
    {
        // The delay lets the stage's own interactables, including the Quality Scrapper, finish
        // spawning before the search.
        yield return new WaitForSeconds(1f);
        if (!NetworkServer.active || !Run.instance) yield break;
        // Polls at most 10 times, half a second apart, so the card gets about 5 extra seconds to
        // load before the scrapper is given up.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (scrapperCard) break;
            yield return new WaitForSeconds(0.5f);
        }
        if (!scrapperCard) { Log.LogWarning("Moon scrapper: scrapper spawn card not loaded."); yield break; }
        try
        {
            // Without a Quality Scrapper in the scene, the fixed default spot becomes the search
            // centre instead.
            Vector3 qualitySpot = MoonQualityScrapperSpot;
            var qualityScrapper = FindQualityScrapper();
            if (qualityScrapper) qualitySpot = qualityScrapper.transform.position;
            var avoid = InteractablePositions();
            avoid.Add(qualitySpot);
            Vector3 spot;
            // minRadius 4.5 starts the search just beyond the 3.5 m clearance around qualitySpot,
            // which was added to avoid just above.
            if (!FindClearSpot(qualitySpot, 4.5f, 16f, 3f, avoid, out spot))
            {
                Log.LogWarning("Moon scrapper: no clear floor near " + qualitySpot + "; not spawned.");
                yield break;
            }
            // Seeded from the run seed XORed with a fixed constant, so the same run seed always
            // yields the same stream.
            var rng = new Xoroshiro128Plus(Run.instance.seed ^ 0x5C4A99E5ul);
            var scrapper = Spawn(scrapperCard, spot, 0f, rng);
            if (scrapper) Log.LogInfo("Moon: spawned a normal scrapper at " + spot +
                (qualityScrapper ? " beside the Quality Scrapper." : "."));
        }
        catch (Exception e) { Log.LogError(e); }
    }

    // The Quality mod's Quality Scrapper, found by its controller type so the mod stays optional.
    static GameObject FindQualityScrapper()
    {
        // An assembly-qualified name yields null when the Quality mod's assembly is not loaded, so
        // the method returns null without any hard reference.
        var type = Type.GetType("ItemQualities.QualityScrapperController, ItemQualities");
        if (type == null) return null;
        // FindObjectOfType returns just the first active instance of the controller type, or null
        // if there is none.
        var ctrl = UnityEngine.Object.FindObjectOfType(type) as Component;
        return ctrl ? ctrl.gameObject : null;
    }

    /// <summary>
    /// Walks the Quality mod's AllSpawnCards collection by reflection and returns the card named
    /// iscQualityScrapper; a missing type, property or card gives null, and reflection errors are
    /// logged.
    /// </summary>
    static InteractableSpawnCard GetQualityScrapperCard()
    {
        try
        {
            var content = Type.GetType("ItemQualities.ItemQualitiesContent+SpawnCards, ItemQualities");
            // The null-conditional operators let a missing nested type or property fall through to
            // the null return instead of throwing.
            var prop = content?.GetProperty("AllSpawnCards", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (prop?.GetValue(null) is System.Collections.IEnumerable all)
            {
                foreach (object o in all)
                {
                    var c = o as InteractableSpawnCard;
                    if (c && c.name == "iscQualityScrapper") return c;
                }
            }
        }
        catch (Exception e) { Log.LogError(e); }
        return null;
    }

    /// <summary>
    /// Fallback source for the Quality Scrapper: reads the QualityScrapper static field of the
    /// mod's networked-prefab class, or returns null.
    /// </summary>
    static GameObject GetQualityScrapperPrefab()
    {
        try
        {
            var np = Type.GetType("ItemQualities.ItemQualitiesContent+NetworkedPrefabs, ItemQualities");
            var field = np?.GetField("QualityScrapper", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return field?.GetValue(null) as GameObject;
        }
        catch (Exception e) { Log.LogError(e); return null; }
    }

    /// <summary>
    /// Places the Quality Scrapper on the nearest clear floor around the configured point, avoiding
    /// every interactable already present plus everything spawned earlier in this Bazaar setup, and
    /// adds it to the spawned list.
    /// </summary>
    static void SpawnBazaarQualityScrapper(Xoroshiro128Plus rng, List<GameObject> spawned)
    {
        // If the setting cannot be parsed as three numbers, the built-in default coordinates are
        // used.
        Vector3 centre = ParseVector(QualityScrapperSpot.Value, new Vector3(-84.6f, -23.9f, -6.2f));
        var avoid = InteractablePositions();
        foreach (var go in spawned)
            if (go) avoid.Add(go.transform.position);

        // A minimum radius of zero lets the configured point itself be tried first; the 2 m rise
        // limit keeps the result on the same floor level.
        if (!FindClearSpot(centre, 0f, 10f, 2f, avoid, out Vector3 spot))
        {
            Log.LogWarning("Quality Scrapper: no clear floor near " + centre + "; not spawned.");
            return;
        }

        // Prefer the spawn card; otherwise instantiate the networked prefab directly.
        var card = GetQualityScrapperCard();
        GameObject spawnedObj = null;
        if (card)
        {
            spawnedObj = Spawn(card, spot, 0f, rng);
        }
        else
        {
            var prefab = GetQualityScrapperPrefab();
            if (!prefab)
            {
                Log.LogWarning("Quality Scrapper not found in the Quality mod; not spawned.");
                return;
            }
            // Instantiate only creates the object locally; NetworkServer.Spawn is what makes it
            // appear on clients.
            spawnedObj = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f));
            NetworkServer.Spawn(spawnedObj);
        }

        if (spawnedObj)
        {
            spawned.Add(spawnedObj);
            Log.LogInfo("Spawned the Quality Scrapper at " + spot);
        }
    }

    /// <summary>
    /// Only active objects are found; an object with several interactable components adds its
    /// position once per component, which is harmless for distance checks.
    /// </summary>
    static List<Vector3> InteractablePositions()
    {
        // Positions of every behaviour that implements IInteractable.
        var result = new List<Vector3>();
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (mb && mb is IInteractable) result.Add(mb.transform.position);
        return result;
    }

    // Spiral out from the given point up to maxRadius for the nearest spot that is level floor with headroom and
    // isn't within 3.5m of something already there.
    static bool FindClearSpot(Vector3 centre, float minRadius, float maxRadius, float maxRise, List<Vector3> avoid, out Vector3 spot)
    {
        // Rings are 1.5 m apart; the small tolerance keeps the last ring when float steps land
        // just past maxRadius. With min 0 and max 10, the radii are 0, 1.5, 3 and so on up to 9.
        for (float r = minRadius; r <= maxRadius + 0.01f; r += 1.5f)
        {
            // Roughly one probe every 1.5 m of circumference, never fewer than 8 per ring. For
            // example, r = 4.5 gives round(28.27 / 1.5) = 19 probes, while r = 0 gives one probe
            // at the centre.
            int steps = r < 0.5f ? 1 : Mathf.Max(8, Mathf.RoundToInt((Mathf.PI * 2f) * r / 1.5f));
            for (int i = 0; i < steps; i++)
            {
                float a = i * (Mathf.PI * 2f) / steps;
                // The probe starts 5 m above the ring point and the ray reaches 10 m down, so
                // floor is found from 5 m above to 5 m below the centre height.
                Vector3 probe = centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r) + Vector3.up * 5f;
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 10f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (hit.normal.y < 0.93f) continue;                     // walls and ramps no
                if (Mathf.Abs(hit.point.y - centre.y) > maxRise) continue; // different floor / a roof
                Vector3 p = hit.point;
                // The capsule spans about 0.6 m to 4.4 m above the floor point, so any world
                // geometry in that space rejects the spot.
                if (Physics.CheckCapsule(p + Vector3.up * 2f, p + Vector3.up * 3f, 1.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue; // no headroom
                bool busy = false;
                foreach (var o in avoid)
                {
                    Vector3 d = o - p;
                    // A spot counts as busy when an avoided position is within 3.5 m horizontally
                    // and 4 m vertically; the vertical limit keeps objects on other floors from
                    // blocking it.
                    if (Mathf.Abs(d.y) < 4f && d.x * d.x + d.z * d.z < 3.5f * 3.5f) { busy = true; break; }
                }
                if (busy) continue;
                spot = p;
                return true;
            }
        }
        // When nothing qualifies, spot still has to be assigned for the out parameter; callers
        // check the false return and do not spawn.
        spot = centre;
        return false;
    }

    static IEnumerator SetUpBazaar()
    {
        // The short delay lets the Bazaar's own interactables start, so the recycler and cauldron
        // searches below can find them.
        yield return new WaitForSeconds(0.5f);
        if (!NetworkServer.active || !Run.instance) yield break;

        if (DisableLunarRecycler.Value)
        {
            foreach (var pi in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                if (IsRecycler(pi)) pi.SetAvailable(false);
        }

        // One generator, drawn from the stage RNG, is shared by the essence, every tier roll and
        // every spawn request, so the order of calls below fixes which result each one gets.
        var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);

        // Waits up to about 5 seconds for both cauldrons; if they never appear, the essence still
        // spawns, at the fallback position.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (FindCauldrons().Count >= 2) break;
            yield return new WaitForSeconds(0.5f);
        }

        try { SpawnCommandEssence(rng); }
        catch (Exception e) { Log.LogError(e); }

        var spawned = new List<GameObject>();
        var prs = ParseSpots(PrinterSpots.Value);
        // Clamped to both zero and the number of parsed spots. For example, a Count of 4 with only
        // 2 valid spots spawns 2 printers.
        int count = Mathf.Min(Mathf.Max(0, PrinterCount.Value), prs.Count);
        for (int i = 0; i < count; i++)
        {
            SpawnAt(duplicatorCards[PickTier(rng, PrinterWhite.Value, PrinterGreen.Value, PrinterRed.Value, PrinterBoss.Value)], prs[i], rng, spawned);
        }

        var qs = ParseSpots(QualityPrinterSpots.Value);
        int qCount = Mathf.Min(Mathf.Max(0, QualityPrinterCount.Value), qs.Count);
        // The count check comes first, so with a count of zero the plugin table is not consulted.
        if (qCount > 0 && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QualityGUID))
        {
            var qCards = GetQualityCards();
            for (int i = 0; i < qCount; i++)
            {
                // A tier whose card field was missing leaves a null slot, which is skipped with a
                // warning while the remaining quality printers still spawn.
                var card = qCards[PickTier(rng, QualityWhite.Value, QualityGreen.Value, QualityRed.Value, QualityBoss.Value)];
                if (!card) { Log.LogWarning("Quality printer spawn card not found."); continue; }
                SpawnAt(card, qs[i], rng, spawned);
            }
        }

        var scs = ParseSpots(ScrapperSpots.Value);
        int sCount = Mathf.Min(Mathf.Max(0, ScrapperCount.Value), scs.Count);
        for (int i = 0; i < sCount; i++)
        {
            SpawnAt(scrapperCard, scs[i], rng, spawned);
        }

        if (BazaarQualityScrapper.Value && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QualityGUID))
        {
            try { SpawnBazaarQualityScrapper(rng, spawned); }
            catch (Exception e) { Log.LogError(e); } // never let this kill the Bazaar setup
        }

        // A further wait before filling terminals, so freshly spawned printers have had time to
        // initialise their shop terminal first.
        yield return new WaitForSeconds(1f);
        foreach (var go in spawned)
        {
            if (!go) continue;
            var stb = go.GetComponent<ShopTerminalBehavior>();
            if (stb)
            {
                try
                {
                    // Only terminals still without a pickup get one generated; objects without a
                    // ShopTerminalBehavior, such as scrappers, are skipped.
                    if (stb.CurrentPickupIndex() == PickupIndex.none)
                        stb.GenerateNewPickupServer();
                }
                catch (Exception e) { Log.LogError(e); }
            }
        }
        // The count includes every object that spawned successfully, the Quality Scrapper among
        // them.
        Log.LogInfo("Bazaar: spawned " + spawned.Count + " interactables.");
    }

    // Newt: never kick players out.
    static bool KickOnEnterPrefix(EntityStates.NewtMonster.KickFromShop __instance)
    {
        // Returning false skips the game's OnEnter; the state machine is sent straight back to its
        // main state instead of running the kick.
        if (!NoKickOut.Value) return true;
        try { if (__instance.outer) __instance.outer.SetNextStateToMain(); }
        catch (Exception e) { Log.LogError(e); }
        return false;
    }

    static bool KickSkipPrefix()
    {
        // Skips the kick state's FixedUpdate and OnExit only while the option is on; otherwise the
        // game's code runs normally.
        return !NoKickOut.Value;
    }

    static void SetNewtArmor()
    {
        try
        {
            // The index is cached for NewtArmorPostfix; the prefab change below affects Newt
            // bodies spawned afterwards.
            newtIndex = BodyCatalog.FindBodyIndex("ShopkeeperBody");
            var bp = BodyCatalog.FindBodyPrefab("ShopkeeperBody");
            var cb = bp ? bp.GetComponent<CharacterBody>() : null;
            if (cb)
            {
                Log.LogInfo("Newt armor " + cb.baseArmor + " (+" + cb.levelArmor + "/level) -> " + NewtArmor.Value);
                // Level armor is zeroed so the configured value does not grow with the Newt's
                // level.
                cb.baseArmor = NewtArmor.Value;
                cb.levelArmor = 0f;
            }
            else Log.LogWarning("Newt body not found; its armor is unchanged.");
        }
        catch (Exception e) { Log.LogError(e); }
    }

    static void NewtArmorPostfix(CharacterBody __instance)
    {
        // Clamps only downward after each stat recalculation, so any armor gain is capped at the
        // setting while armor-reducing debuffs can still push it lower.
        if (newtIndex != (BodyIndex)(-1) && __instance && __instance.bodyIndex == newtIndex && __instance.armor > NewtArmor.Value)
            __instance.armor = NewtArmor.Value;
    }

    // Computational Exchange: while the Extractor's steal state exits, the "get out" line and the
    // matching Karma event are suppressed.
    static bool suppressCompKick;
    /// <summary>
    /// The transform renamed by StealExitPrefix, held so the finalizer can restore its exact name.
    /// </summary>
    static Transform hiddenKickObject;
    /// <summary>
    /// Makes the block log once per game session rather than on every steal.
    /// </summary>
    static bool compKickLogged;

    /// <summary>
    /// The prefix returns void, so the game's OnExit always runs; it only sets the flag and hides
    /// the kick-out object for the duration of that call.
    /// </summary>
    static void StealExitPrefix()
    {
        if (!CompExchangeNoKickOut.Value) return;
        suppressCompKick = true;
        try
        {
            // Rename the scene's KickOutOfShop child so it can't be found while the state exits;
            // the finalizer restores the name.
            var kickOut = SceneInfo.instance ? SceneInfo.instance.transform.Find("KickOutOfShop") : null;
            if (kickOut)
            {
                kickOut.name = "KickOutOfShop (blocked by BazaarOverhaul)";
                hiddenKickObject = kickOut;
            }
            if (!compKickLogged)
            {
                compKickLogged = true;
                Log.LogInfo("Computational Exchange: kick-out blocked.");
            }
        }
        catch (Exception e) { Log.LogError(e); }
    }

    static Exception StealExitFinalizer(Exception __exception)
    {
        // Runs after OnExit whether or not it threw, and clears the flag even when the option is
        // off, so it cannot stay set into later Karma events.
        if (hiddenKickObject) hiddenKickObject.name = "KickOutOfShop";
        hiddenKickObject = null;
        suppressCompKick = false;
        // Returning the exception unchanged makes Harmony rethrow it as if no finalizer were
        // present.
        return __exception; // don't change any exceptions
    }

    static bool KarmaPrefix(string identifier, ref bool __result)
    {
        // Only the Computational Exchange kick event is cancelled, and only during the steal-state
        // exit; every other Karma identifier runs the game's method.
        if (suppressCompKick && identifier == "KickedOutOfCompExchange") { __result = false; return false; }
        return true;
    }

    static bool SayGetOutPrefix()
    {
        // Returning false skips the vendor's "get out" line while the steal state is exiting.
        return !suppressCompKick;
    }

    static void OnBodyStart(CharacterBody body)
    {
        try
        {
            // Runs on the server only and does nothing for multipliers of 1 or less, which leaves
            // the Newt at vanilla health.
            if (!NetworkServer.active || !body || !body.master || NewtHealthMult.Value <= 1f) return;
            if (body.bodyIndex != BodyCatalog.FindBodyIndex("ShopkeeperBody")) return;
            // The marker component makes the boost happen once per master, so a respawned or
            // restarted body does not stack the items again.
            if (body.master.GetComponent<NewtBuffed>()) return;
            body.master.gameObject.AddComponent<NewtBuffed>();
            // Each BoostHp adds 10% max health, so add enough boosts to reach the multiplier.
            var inv = body.master.inventory;
            if (inv)
            {
                int boosts = inv.GetItemCountPermanent(RoR2Content.Items.BoostHp);
                float current = 1f + 0.1f * boosts;
                // Scales whatever boost is already there. For example, 5 existing boosts give 1.5;
                // with a multiplier of 10, extra = round((15 - 1.5) * 10) = 135, for a total of
                // 140 boosts, which is 15, ten times 1.5.
                int extra = Mathf.RoundToInt((current * NewtHealthMult.Value - current) * 10f);
                if (extra > 0) inv.GiveItemPermanent(RoR2Content.Items.BoostHp, extra);
            }
        }
        catch (Exception e) { Log.LogError(e); }
    }

    static void SpawnCommandEssence(Xoroshiro128Plus rng)
    {
        if (!EssenceEnabled.Value) return;
        // Zero cleared stages means the Bazaar is reached before any teleporter, so no essence is
        // given.
        int stages = Run.instance.stageClearCount;
        if (stages < 1) return;
        string[] tiers = EssenceTiers.Value.Split(',');
        int idx = stages - 1;
        // With looping, indices wrap every 5 stages. For example, 7 cleared stages give idx 6 % 5
        // = 1, the second tier in the list. An index past the list, such as 4 with the default
        // four entries, gives nothing.
        if (EssenceOnLoops.Value) idx = idx % 5;
        if (idx >= tiers.Length) return;
        List<PickupIndex> drops;
        // Entries are trimmed and lower-cased; "none" or any unknown word falls to the default
        // branch and spawns no essence.
        switch (tiers[idx].Trim().ToLowerInvariant())
        {
            case "white":  drops = Run.instance.availableTier1DropList; break;
            case "green":  drops = Run.instance.availableTier2DropList; break;
            case "red":    drops = Run.instance.availableTier3DropList; break;
            case "boss":   drops = Run.instance.availableBossDropList; break;
            default:       return;
        }
        if (drops == null || drops.Count == 0) return;

        // RangeInt's upper bound is exclusive, so every entry in the drop list can be chosen and
        // none past its end.
        PickupIndex pickup = drops[rng.RangeInt(0, drops.Count)];
        Vector3 pos; Quaternion rot;
        GetEssencePosition(out pos, out rot);

        // The COMMAND artifact flag makes the droplet land as a Command Essence; it is launched
        // upward at 10 units per second from the chosen point.
        PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
        {
            pickupIndex = pickup,
            position = pos,
            rotation = Quaternion.identity,
            artifactFlag = GenericPickupController.PickupArtifactFlag.COMMAND,
        }, pos, Vector3.up * 10f);

        Log.LogInfo("Spawned " + tiers[idx].Trim() + " Command Essence at " + pos);
    }

    /// <summary>
    /// Collects the transform of every purchasable whose name contains LunarCauldron, ignoring
    /// case; the callers need at least two.
    /// </summary>
    static List<Transform> FindCauldrons()
    {
        var list = new List<Transform>();
        foreach (var pi in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
        {
            if (!pi) continue;
            if (pi.gameObject.name.IndexOf("LunarCauldron", StringComparison.OrdinalIgnoreCase) >= 0)
                list.Add(pi.gameObject.transform);
        }
        return list;
    }

    // Places the Command Essence a bit in front of the midpoint between the two closest Bazaar cauldrons.
    static void GetEssencePosition(out Vector3 pos, out Quaternion rot)
    {
        var cauldrons = FindCauldrons();
        if (cauldrons.Count >= 2)
        {
            // Start with the first two cauldrons, then replace them with the closest pair by
            // squared distance.
            Transform a = cauldrons[0];
            Transform b = cauldrons[1];
            float best = float.MaxValue;
            for (int i = 0; i < cauldrons.Count; i++)
                for (int j = i + 1; j < cauldrons.Count; j++)
                {
                    float d = (cauldrons[i].position - cauldrons[j].position).sqrMagnitude;
                    if (d < best) { best = d; a = cauldrons[i]; b = cauldrons[j]; }
                }

            Vector3 center = (a.position + b.position) * 0.5f;
            Vector3 forward = a.forward + b.forward;
            forward.y = 0f;
            // If the two forward vectors nearly cancel (length under 0.1), the direction
            // perpendicular to the line between the cauldrons is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                Vector3 across = b.position - a.position;
                across.y = 0f;
                forward = Vector3.Cross(Vector3.up, across);
            }
            forward.Normalize();

            // For example, cauldrons at (0,0,0) and (4,0,0), both facing +z, give centre (2,0,0)
            // and forward (0,0,1). With distance 15 the probe starts at (2,5,15), and with floor
            // at y = 0 the essence is placed at (2,1,15).
            Vector3 p = center + forward * EssenceDistance.Value + Vector3.up * 5f;
            if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p = hit.point;
            // If the downward ray misses, p stays 5 m above the offset point, so the result ends
            // up 6 m up.
            pos = p + Vector3.up * 1f;
            rot = Quaternion.LookRotation(-forward);
            Log.LogInfo("Command Essence placed between cauldrons " + a.gameObject.name + " and " + b.gameObject.name);
            return;
        }

        Log.LogWarning("Bazaar cauldrons not found; using fallback position.");
        pos = ParseVector(EssenceFallbackPosition.Value, new Vector3(-81.5f, -23.6f, -46.3f));
        rot = Quaternion.identity;
    }

    /// <summary>
    /// Any failure, such as too few comma-separated parts or a non-number, returns the fallback;
    /// parts after the third are ignored. Invariant culture keeps a decimal point valid under every
    /// system locale.
    /// </summary>
    static Vector3 ParseVector(string s, Vector3 fallback)
    {
        try
        {
            var parts = s.Split(',');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return new Vector3(float.Parse(parts[0], inv), float.Parse(parts[1], inv), float.Parse(parts[2], inv));
        }
        catch { return fallback; }
    }

    static GameObject Spawn(InteractableSpawnCard card, Vector3 pos, float yaw, Xoroshiro128Plus rng)
    {
        try
        {
            // Direct placement puts the object at the given position rather than letting the
            // director search for a spot.
            var req = new DirectorSpawnRequest(card, new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Direct,
                position = pos
            }, rng);
            var result = card.DoSpawn(pos, Quaternion.Euler(0f, yaw, 0f), req);
            // Null on an exception, which SpawnAt and the other callers treat as a failed spawn.
            return result.spawnedInstance;
        }
        catch (Exception e)
        {
            Log.LogError(e);
            return null;
        }
    }

    /// <summary>
    /// Spot packs x, y, z and a yaw in w. The height is snapped to floor found from 6 m above down
    /// to 9 m below; if no floor is hit, the configured y is kept.
    /// </summary>
    static void SpawnAt(InteractableSpawnCard card, Vector4 spot, Xoroshiro128Plus rng, List<GameObject> spawned)
    {
        if (!card) { Log.LogWarning("Spawn card not loaded; skipped."); return; }
        Vector3 pos = new Vector3(spot.x, spot.y, spot.z);
        Vector3 start = pos + Vector3.up * 6f;
        if (Physics.Raycast(start, Vector3.down, out RaycastHit hit, 15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            pos = hit.point;

        var go = Spawn(card, pos, spot.w, rng);
        if (go)
        {
            spawned.Add(go);
            Log.LogInfo("Spawned " + card.name + " at " + pos);
        }
        else
        {
            Log.LogWarning("Failed to spawn " + card.name + " at " + pos);
        }
    }

    /// <summary>
    /// Splits on ';' and then ','. Entries with fewer than 3 fields are dropped silently, a missing
    /// yaw becomes 0, and an unparsable number logs the entry and skips it. An empty string yields
    /// an empty list.
    /// </summary>
    static List<Vector4> ParseSpots(string value)
    {
        var list = new List<Vector4>();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var part in value.Split(';'))
        {
            var f = part.Split(',');
            if (f.Length < 3) continue;
            try
            {
                list.Add(new Vector4(
                    float.Parse(f[0].Trim(), inv),
                    float.Parse(f[1].Trim(), inv),
                    float.Parse(f[2].Trim(), inv),
                    f.Length > 3 ? float.Parse(f[3].Trim(), inv) : 0f));
            }
            catch { Log.LogWarning("Bad position entry: " + part); }
        }
        return list;
    }

    // Returns 0=white 1=green 2=red 3=boss
    static int PickTier(Xoroshiro128Plus rng, float w, float g, float r, float b)
    {
        // Negative weights count as zero. For example, weights 60, 30, 5 and 5 total 100, and a
        // roll of 0.7 gives 70: 70 - 60 = 10 is not below zero, and 10 - 30 is, so the result is 1
        // (green).
        float total = Mathf.Max(0f, w) + Mathf.Max(0f, g) + Mathf.Max(0f, r) + Mathf.Max(0f, b);
        // With no positive weight, white is returned.
        if (total <= 0f) return 0;
        float roll = rng.nextNormalizedFloat * total;
        if ((roll -= Mathf.Max(0f, w)) < 0f) return 0;
        if ((roll -= Mathf.Max(0f, g)) < 0f) return 1;
        if ((roll -= Mathf.Max(0f, r)) < 0f) return 2;
        return 3;
    }

    static InteractableSpawnCard[] GetQualityCards()
    {
        // Slots stay null for any field that is missing or not a spawn card; the caller warns and
        // skips those.
        var cards = new InteractableSpawnCard[4];
        try
        {
            var content = Type.GetType("ItemQualities.ItemQualitiesContent+SpawnCards, ItemQualities");
            if (content == null) return cards;
            for (int i = 0; i < 4; i++)
            {
                var field = content.GetField(QualityFields[i], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) cards[i] = field.GetValue(null) as InteractableSpawnCard;
            }
        }
        catch (Exception e) { Log.LogError(e); }
        return cards;
    }
}
