/*
 * Checks that the loaded plugin keeps Sonorous Whispers and its catalog copies out of play, so
 * that drop lists, dropped pickups, pickers, shops, inventory grants and crafting recipes end up
 * with another red item or with nothing. Each test builds fresh item and pickup catalogs through
 * Catalogs. Most tests then load the plugin and a run through Game, drive a game entry point, and
 * read the info log. Dispose clears the plugin's private static ban sets and its resolved flag by
 * reflection, so a ban set resolved in one test is not carried into the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ItemQualities;
using NoSonorousWhispers;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static RoR2.CraftableCatalog;

public class NoSonorousWhispersTests : PartTest
{
    /// <summary>
    /// Set by Game, or directly by the first test. They stay null in tests that do neither.
    /// </summary>
    Run run;
    Inventory inventory;

    // Red items in the catalogs: Sonorous Whispers, a copy of it, and the others named.
    static void Catalogs(params string[] others)
    {
        ItemDef whispers = DLC2Content.Items.ItemDropChanceOnKill;
        var defs = new List<ItemDef> { whispers };
        // The Gold-named copy is always created, ahead of the requested names. Every catalog
        // therefore holds the item plus one variant that the ban must also catch, as the "Banned
        // 2" log in the first test shows.
        foreach (string name in others.Prepend("ItemDropChanceOnKillGold"))
        {
            defs.Add(ScriptableObject.CreateInstance<ItemDef>());
            defs[defs.Count - 1].name = name;
        }
        // Every def is made red, Behemoth and Clover included, so a replacement is drawn from the
        // same tier as the banned item.
        defs.ForEach(d => d.tier = ItemTier.Tier3);
        ItemCatalog.SetItemDefs(defs.ToArray());
        // Pickups are built from the items' indices, one per item, so P can go from a name to its
        // item index and then to its pickup.
        PickupCatalog.SetEntries(defs.Select(d => new PickupDef { itemIndex = d.itemIndex }).ToArray());
    }

    static ItemIndex I(string name) => ItemCatalog.FindItemIndex(name);
    static PickupIndex P(string name) => PickupCatalog.FindPickupIndex(I(name));

    // The game loaded with the part, and a run whose red drop list holds Behemoth.
    void Game(string[] items = null, params Assembly[] others)
    {
        // Behemoth is the only entry on the run's red drop list, so it is the replacement most
        // tests expect. Clover is a red item that is never offered as a drop.
        Catalogs(items ?? new[] { "Behemoth", "Clover" });
        // The others parameter loads extra assemblies alongside the plugin, as the ItemQualities
        // test does.
        Load<NoSonorousWhispersPlugin>(null, others);
        // onLoad is invoked by hand after loading, so the plugin's load handling runs against the
        // catalogs built above.
        RoR2Application.onLoad();
        run = new GameObject("Run").AddComponent<Run>();
        run.availableTier3DropList.Add(P("Behemoth"));
        inventory = new GameObject("Master").AddComponent<Inventory>();
    }

    /// <summary>
    /// If a field is renamed, GetField returns null and Dispose then throws on it.
    /// </summary>
    static FieldInfo Field(string name) => typeof(NoSonorousWhispersPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    public override void Dispose()
    {
        ((IDictionary)Field("bannedItems").GetValue(null)).Clear();
        ((HashSet<PickupIndex>)Field("bannedPickups").GetValue(null)).Clear();
        Field("resolved").SetValue(null, false);
        // The shared Whispers def keeps the index the catalog gave it, so it is set back to None.
        // The first test relies on this, because it expects nothing to be banned at load time.
        DLC2Content.Items.ItemDropChanceOnKill.itemIndex = ItemIndex.None;
        // Drops run-start handlers so that one subscribed in this test is not called in a later
        // one.
        Run.onRunStartGlobal = null;
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        PickupCatalog.SetEntries(new PickupDef[0]);
        SetCraftableDefs(new CraftableDef[0]);
        base.Dispose();
    }

    [Fact]
    public void TheBanSetIsResolvedAtRunStartWhenTheItemHadNoIndexOnLoad()
    {
        // No catalog exists yet, so the Whispers def has no index and the load logs no ban.
        Load<NoSonorousWhispersPlugin>();
        RoR2Application.onLoad();
        Assert.DoesNotContain(Lines(LogLevel.Info), l => l.StartsWith("Banned"));

        Catalogs("Behemoth");
        run = new GameObject("Run").AddComponent<Run>();
        // Whispers and its Gold copy sit on both sides of Behemoth, showing that both are removed
        // wherever they are in the list.
        run.availableTier3DropList.AddRange(new[] { P("ItemDropChanceOnKill"), P("Behemoth"), P("ItemDropChanceOnKillGold") });
        // Firing run start by hand is what makes the plugin resolve the ban set now that the
        // catalog holds the items.
        Run.onRunStartGlobal(run);

        Assert.Contains("Banned 2 Sonorous Whispers item(s).", Lines(LogLevel.Info));
        Assert.Equal(new[] { P("Behemoth") }, run.availableTier3DropList);
    }

    [Fact]
    public void BuildingTheDropTableLeavesOutTheBannedPickupsAndItems()
    {
        Game();
        // The banned entries are added after Game, so BuildDropTable alone must strip them:
        // Whispers from the red list, its Gold copy even from the lunar list, and the item from
        // availableItems.
        run.availableTier3DropList.Insert(0, P("ItemDropChanceOnKill"));
        run.availableLunarItemDropList.Add(P("ItemDropChanceOnKillGold"));
        run.availableItems.Add(I("ItemDropChanceOnKill"));

        run.BuildDropTable();

        Assert.Equal(new[] { P("Behemoth") }, run.availableTier3DropList);
        Assert.Empty(run.availableLunarItemDropList);
        Assert.False(run.availableItems.Contains(I("ItemDropChanceOnKill")));
    }

    [Fact]
    public void ADroppedWhisperIsAnotherRedItemOrNothing()
    {
        Game();
        var info = new GenericPickupController.CreatePickupInfo { pickupIndex = P("ItemDropChanceOnKill") };
        // Behemoth is the only red drop, so the dropped Whispers becomes Behemoth.
        Assert.Equal(P("Behemoth"), GenericPickupController.CreatePickup(info).pickup.pickupIndex);

        // With the red list empty there is no replacement, so CreatePickup returns null and only
        // the controller made earlier exists.
        run.availableTier3DropList.Clear();
        Assert.Null(GenericPickupController.CreatePickup(info));
        Assert.Single(Object.FindObjectsOfType<GenericPickupController>());
    }

    [Fact]
    public void PickersDoNotOfferIt()
    {
        Game();
        var picker = new GameObject("Command").AddComponent<PickupPickerController>();
        // Whispers is taken out of the options, and Clover stays.
        picker.SetOptionsServer(new[] { P("ItemDropChanceOnKill"), P("Clover") }
            .Select(p => new PickupPickerController.Option { pickup = new UniquePickup(p) }).ToArray());
        Assert.Equal(new[] { P("Clover") }, picker.options.Select(o => o.pickup.pickupIndex));
    }

    [Fact]
    public void ShopsSellAnotherRedItem()
    {
        Game();
        var shop = new GameObject("Terminal").AddComponent<ShopTerminalBehavior>();
        // Both setters are covered: SetPickupIndex with the item and SetPickup with its Gold copy
        // each end up selling Behemoth.
        shop.SetPickupIndex(P("ItemDropChanceOnKill"));
        Assert.Equal(P("Behemoth"), shop.pickup.pickupIndex);
        shop.SetPickup(new UniquePickup(P("ItemDropChanceOnKillGold")));
        Assert.Equal(P("Behemoth"), shop.pickup.pickupIndex);
    }

    [Fact]
    public void GrantsGiveAnotherRedItemOnTheServerOnly()
    {
        Game();
        // The plain grant and the permanent grant of the Gold copy each give one Behemoth, so the
        // count is 2.
        inventory.GiveItem(I("ItemDropChanceOnKill"));
        inventory.GiveItemPermanent(I("ItemDropChanceOnKillGold"), 1);
        Assert.Equal(2, inventory.GetItemCount(I("Behemoth")));

        // With the server inactive the grant goes through unchanged. The finally block restores
        // the flag even if GiveItem throws, so later code runs as server.
        NetworkServer.active = false;
        try { inventory.GiveItem(I("ItemDropChanceOnKill")); }
        finally { NetworkServer.active = true; }
        Assert.Equal(1, inventory.GetItemCount(I("ItemDropChanceOnKill")));
    }

    /// <summary>
    /// Builds a def for the named item with one recipe per array, where each pickup in an array is
    /// one ingredient.
    /// </summary>
    static CraftableDef Craftable(string item, params PickupIndex[][] recipes)
    {
        var def = ScriptableObject.CreateInstance<CraftableDef>();
        def.itemIndex = I(item);
        def.recipes = recipes.Select(r => new CraftableDef.Recipe { ingredients = r.Select(p => new CraftableDef.Ingredient { pickupIndex = p }).ToArray() }).ToArray();
        return def;
    }

    [Fact]
    public void TheCraftingTablesLoseItsRecipesAndSlots()
    {
        Game();
        PickupIndex whispers = P("ItemDropChanceOnKill"), behemoth = P("Behemoth"), clover = P("Clover");
        // Clover has two recipes. The one using Whispers must go, and the one using Behemoth must
        // stay.
        CraftableDef cloverDef = Craftable("Clover", new[] { whispers }, new[] { behemoth });

        // Setting the defs is where the filtering shows: the def that makes Whispers leaves
        // craftableDefs, and Clover keeps only its Behemoth recipe.
        SetCraftableDefs(new[] { Craftable("ItemDropChanceOnKill", new[] { behemoth }), cloverDef });

        RecipeEntry kept = Assert.Single(allRecipes);
        Assert.Equal(clover, kept.result);
        Assert.Equal(new[] { cloverDef }, craftableDefs);
        Assert.Single(cloverDef.recipes);
        // Whispers must be absent from both search tables, both as a result and as an ingredient.
        Assert.False(resultToRecipeSearchTable.ContainsKey(whispers) || pickupToIngredientSearchTable.ContainsKey(whispers));
        Assert.Equal(new[] { kept }, pickupToIngredientSearchTable[behemoth]);
        Assert.Contains("Removed 3 Sonorous Whispers recipe(s).", Lines(LogLevel.Info));

        // Putting Whispers back into a kept slot and rerunning Init shows that Init filters the
        // slot's pickups again.
        kept.possibleIngredients[0].pickups = new[] { whispers, behemoth };
        Init();
        Assert.Equal(new[] { behemoth }, kept.possibleIngredients[0].pickups);
    }

    [Fact]
    public void CraftingQueriesLeaveOutItsRecipes()
    {
        Game();
        PickupIndex behemoth = P("Behemoth");
        SetCraftableDefs(new[] { Craftable("Clover", new[] { behemoth }) });
        RecipeEntry kept = allRecipes[0];
        // A Whispers recipe is injected into allRecipes and into Behemoth's ingredient table after
        // setup, so only the query methods can leave it out.
        var banned = new RecipeEntry { result = P("ItemDropChanceOnKill"), possibleIngredients = new[] { new IngredientSlotEntry { pickups = new[] { behemoth } } } };
        allRecipes.Add(banned);
        pickupToIngredientSearchTable[behemoth].Add(banned);

        // Every query returns just the Clover recipe.
        Assert.Equal(new[] { kept }, GetAllRecipes());
        Assert.Equal(new[] { kept }, FindApplicableRecipesByIngredients(new[] { behemoth }));
        Assert.Equal(new[] { kept }, FindRecipesThatCanAcceptIngredients(behemoth));
        Assert.Equal(new[] { kept }, FindAllRelatedRecipes(behemoth));
    }

    [Fact]
    public void WithItemQualitiesItsQualityVersionIsReplacedByOneOfTheSameQuality()
    {
        // The catalog holds Uncommon versions of Whispers and Behemoth, and the ItemQualities
        // assembly is loaded too. Three items are banned: the item, its Gold copy and its Uncommon
        // version.
        Game(new[] { "ItemDropChanceOnKillUncommon", "Behemoth", "BehemothUncommon" }, typeof(QualityCatalog).Assembly);
        Assert.Contains("Banned 3 Sonorous Whispers item(s).", Lines(LogLevel.Info));

        // Granting the Uncommon Whispers gives an Uncommon Behemoth, keeping the quality, and no
        // copy of the banned item.
        inventory.GiveItem(I("ItemDropChanceOnKillUncommon"));

        Assert.Equal(1, inventory.GetItemCount(I("BehemothUncommon")));
        Assert.Equal(0, inventory.GetItemCount(I("ItemDropChanceOnKillUncommon")));
    }
}
