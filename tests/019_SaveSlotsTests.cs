/*
 * Tests a save-slot plugin built on ProperSave through its lobby window and its hooks into the
 * game. Helpers build a one-player lobby and click the window's buttons, rows and pager by object
 * name. Other helpers stand in for the game with EngineLoop frames: they start runs and stages,
 * fire the game's static events directly, and create used or unused stage objects. Tests cover
 * listing, paging, loading, new-run choice, copy/paste, delete, ProperSave import and slot files
 * written at each stage start, plus reading older formats. Checkpoint tests capture a stage,
 * destroy it, load the slot and rebuild the stage fresh, then check that the saved state is
 * applied again. The plugin and game keep their state in static fields and events, so Dispose
 * resets all of it after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using ProperSave;
using RoR2;
using RoR2.UI;
using SaveSlots;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SaveSlotsTests : PartTest
{
    /// <summary>
    /// Set by Lobby; the two item indices are read back from the catalog because it assigns them.
    /// </summary>
    CharacterMaster ann;
    ItemIndex hoof, syringe;

    // The lobby, with one player, Ann, and two items in the catalog.
    void Lobby()
    {
        // Default configuration, with ProperSave's assembly loaded as well, since slot contents
        // are ProperSave save files.
        Load<SaveSlotsPlugin>(null, typeof(ProperSavePlugin).Assembly);
        new GameObject("PreGameController").AddComponent<PreGameController>();
        ItemCatalog.SetItemDefs(new[] { ItemDef("Hoof"), ItemDef("Syringe") });
        hoof = ItemCatalog.FindItemIndex("Hoof");
        syringe = ItemCatalog.FindItemIndex("Syringe");
        var go = new GameObject("AnnMaster");
        ann = go.AddComponent<CharacterMaster>();
        go.AddComponent<Inventory>();
        var pc = go.AddComponent<PlayerCharacterMasterController>();
        pc.networkUser = new GameObject("Ann").AddComponent<NetworkUser>();
        pc.networkUser.userName = "Ann";
        // Fixed user id; the stage-start test expects this number as the string key of the
        // player's item backup.
        pc.networkUser.id = new NetworkUserId(76561198000000001);
    }

    static ItemDef ItemDef(string name)
    {
        var def = ScriptableObject.CreateInstance<ItemDef>();
        def.name = name;
        return def;
    }

    static void StartStage()
    {
        // One frame lets the new Stage run its start, which is when the stage-start hooks save the
        // run to its slot.
        new GameObject("Stage").AddComponent<Stage>();
        EngineLoop.Frame();
    }

    // A new run of one stage, then back to the lobby.
    static void PlayStage()
    {
        new GameObject("Run").AddComponent<Run>();
        EngineLoop.Frame();
        StartStage();
        // Destroying the run returns to the lobby; the next frame is needed because Unity destroys
        // objects at the end of a frame.
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        EngineLoop.Frame();
    }

    /// <summary>
    /// A minimal stage 1 slot with the current content hash, so its row shows no mod-list warning.
    /// Its save data is an empty byte array, so loading it fails with "it holds no run".
    /// </summary>
    static void WriteSlot(int slot) => SlotStore.Write(slot, new SlotInfo { stage = 1, sceneLabel = "Distant Roost", contentHash = ProperSavePlugin.ContentHash }, null, new byte[0]);

    // The lobby's "Save Slots" button, pressed.
    static void OpenWindow()
    {
        new GameObject("Lobby").AddComponent<CharacterSelectController>();
        // The button exists only after a CharacterSelectController has appeared; it is found by
        // name and its click invoked directly.
        GameObject.Find("SaveSlotsButton").GetComponent<MPButton>().onClick.Invoke();
        Assert.True(SlotMenu.IsOpen);
    }

    /// <summary>
    /// Rows are numbered from 1 on the current page, while SlotStore slots start at 0: Row(1) shows
    /// slot 0, and the status text calls it "Slot 1".
    /// </summary>
    static Transform Row(int number) => GameObject.Find("Slot" + number).transform;
    /// <summary>
    /// line selects the child of the row's Info object; the tests read 0 for the stage and scene
    /// and 2 for warnings.
    /// </summary>
    static string Line(int number, int line) => Row(number).Find("Info").GetChild(line).GetComponent<TextMeshProUGUI>().text;
    // 0 Load, 1 New Run, 2 Copy, 3 Paste, 4 Delete.
    static MPButton Button(int number, int button) => Row(number).GetComponentsInChildren<MPButton>()[button];
    static string Label(MPButton button) => button.GetComponentInChildren<TextMeshProUGUI>().text;
    static string Status => GameObject.Find("Description").GetComponent<TextMeshProUGUI>().text;
    static string SlotFile(int slot) => SlotStore.PathFor(slot);

    public override void Dispose()
    {
        SlotMenu.Close();
        SaveSlotsPlugin.nextNewRunSlot = -1;
        SaveSlotsPlugin.activeSlot = -1;
        // Private static fields are cleared through reflection; if one is renamed, GetField
        // returns null and SetValue throws.
        typeof(SlotMenu).GetField("clipboard", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(Stage).GetField("onStageStartGlobal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Run.onRunStartGlobal = null;
        SceneDirector.onPostPopulateSceneServer = null;
        TeleporterInteraction.onTeleporterBeginChargingGlobal = null;
        CampDirector.onCampClearedServer = null;
        VoidlingRework.VoidlingReworkPlugin.CheckpointStartPhase9 = false;
        typeof(SaveSlotsPlugin).GetField("restore", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(Loading).GetField("OnLoadingEnded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Loading.IsLoading is set through its property so a load begun in one test does not stay
        // in progress for the next.
        typeof(Loading).GetProperty("IsLoading").SetValue(null, false);
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        BodyCatalog.SetBodyPrefabs(new GameObject[0]);
        SceneCatalog.SetSceneDefs(new SceneDef[0]);
        base.Dispose();
    }

    [Fact]
    public void TheLobbyWindowListsTheSlotsWithPortraitsAndTurnsPages()
    {
        Lobby();
        var commando = new GameObject("CommandoBody");
        var portrait = new Texture();
        commando.AddComponent<CharacterBody>().portraitIcon = portrait;
        BodyCatalog.SetBodyPrefabs(new[] { commando });
        // Slot 0 names a host body with a portrait in the body catalog and a different content
        // hash; slot 1 uses the current hash; slot 2 stays empty.
        SlotStore.Write(0, new SlotInfo { stage = 1, sceneLabel = "Distant Roost", hostBody = "CommandoBody", contentHash = "another mod list" }, null, new byte[0]);
        WriteSlot(1);
        OpenWindow();
        // The first line joins stage and scene label with colored separators.
        Assert.Equal("Stage 1  <color=#8f949c>·</color>  <color=#d6d9de>Distant Roost</color>", Line(1, 0));
        Assert.Same(portrait, Row(1).Find("Portrait").GetComponent<RawImage>().texture);
        Assert.Contains("mod list changed", Line(1, 2));
        Assert.DoesNotContain("mod list changed", Line(2, 2));
        Assert.Equal("<color=#7f8590>Empty</color>", Line(3, 0));
        Assert.True(Button(1, 0).interactable);
        // An empty slot's Load button is disabled.
        Assert.False(Button(3, 0).interactable);

        var pager = GameObject.Find("SaveSlotsPager").transform;
        // Child 0 of the pager is the back button; from page 1 it wraps to the last page, 10 of
        // 10. That page holds slots 91-100, ten per page, and its first row shows the number 91.
        pager.GetChild(0).GetComponent<MPButton>().onClick.Invoke();
        Assert.Equal("Page 10 / 10  <color=#8f949c>·</color>  slots 91-100", pager.GetChild(1).GetComponent<TextMeshProUGUI>().text);
        Assert.Equal("91", Row(1).GetChild(0).GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void LoadingASlotStartsItsRunAndGivesThePlayersTheirItems()
    {
        Lobby();
        // The hooves are given before the stage is played, so the slot written at stage start
        // holds 2. They are then removed, so only a load can bring them back.
        ann.inventory.GiveItem(hoof, 2);
        PlayStage();
        ann.inventory.RemoveItemPermanent(hoof, 2);
        OpenWindow();
        Button(1, 0).onClick.Invoke();
        Assert.False(SlotMenu.IsOpen);
        Assert.True(Run.instance);
        // The loaded run takes slot 0 as its active slot, so later stage starts write back to it.
        Assert.Equal(0, SaveSlotsPlugin.activeSlot);
        // Items come back only when the loaded run's stage starts, not when the run is created.
        StartStage();
        Assert.Equal(2, ann.inventory.GetItemCount(hoof));
    }

    [Fact]
    public void LoadingASlotWithoutARunSaysSoAndStaysInTheLobby()
    {
        Lobby();
        WriteSlot(0);
        OpenWindow();
        Button(1, 0).onClick.Invoke();
        Assert.True(SlotMenu.IsOpen);
        Assert.False(Run.instance);
        Assert.Equal("Slot 1 couldn't be loaded: it holds no run.", Status);
    }

    [Fact]
    public void NewRunChoosesTheNextRunsSlotAndAsksBeforeOverwriting()
    {
        Lobby();
        WriteSlot(0);
        OpenWindow();
        // Clicking New Run on an empty slot takes effect at once: row 3 is slot index 2.
        Button(3, 1).onClick.Invoke();
        Assert.Equal(2, SaveSlotsPlugin.nextNewRunSlot);
        Assert.Equal("Next new run", Label(Button(3, 1)));
        Assert.Equal("The next new run is saved in slot 3.", GameObject.Find("SaveSlotsButton").GetComponent<TooltipProvider>().overrideBodyText);
        // On a slot that holds a run, the first click only asks; the choice stays at 2 until a
        // second click confirms it, which moves it to 0 and resets row 3's label.
        Button(1, 1).onClick.Invoke();
        Assert.Equal("Overwrite it?", Label(Button(1, 1)));
        Assert.Equal(2, SaveSlotsPlugin.nextNewRunSlot);
        Button(1, 1).onClick.Invoke();
        Assert.Equal(0, SaveSlotsPlugin.nextNewRunSlot);
        Assert.Equal("New Run", Label(Button(3, 1)));
    }

    [Fact]
    public void CopyAndPasteCopiesTheSlotFile()
    {
        Lobby();
        WriteSlot(0);
        OpenWindow();
        // Copy keeps the slot in the window's static clipboard, which Dispose clears; pasting on
        // row 2 writes slot 1 as a byte-for-byte copy of the file.
        Button(1, 2).onClick.Invoke();
        Assert.Equal("Copied", Label(Button(1, 2)));
        Button(2, 3).onClick.Invoke();
        Assert.Equal(File.ReadAllBytes(SlotFile(0)), File.ReadAllBytes(SlotFile(1)));
        Assert.Equal("Pasted the copy of slot 1 into slot 2.", Status);
    }

    [Fact]
    public void DeleteTakesTwoClicksAndFreesTheActiveSlot()
    {
        Lobby();
        WriteSlot(0);
        SaveSlotsPlugin.activeSlot = 0;
        OpenWindow();
        // The first click only changes the label to Confirm and the file remains; the second
        // deletes it. Because slot 0 was the active slot, the active slot is also reset to -1.
        Button(1, 4).onClick.Invoke();
        Assert.Equal("Confirm", Label(Button(1, 4)));
        Assert.True(File.Exists(SlotFile(0)));
        Button(1, 4).onClick.Invoke();
        Assert.False(File.Exists(SlotFile(0)));
        Assert.Equal(-1, SaveSlotsPlugin.activeSlot);
        Assert.Equal("<color=#7f8590>Empty</color>", Line(1, 0));
    }

    [Fact]
    public void OpeningTheWindowImportsProperSavesNewerSaveOnce()
    {
        Lobby();
        // Two stages cleared, so the saved run is shown as "Stage 3". Saving.Save writes it
        // through ProperSave's own save, not through a slot.
        new GameObject("Run").AddComponent<Run>().stageClearCount = 2;
        Saving.Save();
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        EngineLoop.Frame();
        OpenWindow();
        Assert.Equal("Imported ProperSave's save into slot 1.", Status);
        Assert.StartsWith("Stage 3", Line(1, 0));
        Assert.Contains("ProperSave save", Line(1, 2));
        // Closing and reopening must not import the same save again: no status message, and no
        // second slot file.
        SlotMenu.Close();
        EngineLoop.Frame();
        SlotMenu.Open();
        Assert.Null(SlotMenu.status);
        Assert.False(File.Exists(SlotFile(1)));
    }

    [Fact]
    public void EachStageStartWritesTheRunToItsSlotInFormat4()
    {
        Lobby();
        ann.inventory.GiveItem(hoof, 2);
        // The run started next goes to slot 4, the fifth row.
        SaveSlotsPlugin.nextNewRunSlot = 4;
        new GameObject("Run").AddComponent<Run>();
        EngineLoop.Frame();
        StartStage();
        // With one stage cleared, the second stage start rewrites the slot as stage 2. The single
        // file in the folder shows the same file was overwritten.
        Run.instance.stageClearCount = 1;
        StartStage();
        // Starting the run consumes the chosen slot: nextNewRunSlot goes back to -1 and slot 4
        // becomes active.
        Assert.Equal(-1, SaveSlotsPlugin.nextNewRunSlot);
        Assert.Equal(4, SaveSlotsPlugin.activeSlot);
        var info = SlotStore.Read(4, true);
        Assert.True(info.exists);
        Assert.Equal(2, info.stage);
        Assert.Equal(new[] { "Ann" }, info.players);
        Assert.Equal(2, SaveFile.FromBytes(info.blob).Players.Single().Items.Single().Value);
        // The plugin's own backup lists items by name, keyed by the player's user id as a string,
        // beside ProperSave's data in the blob.
        Assert.Equal(("76561198000000001", "Hoof", 2), (info.backups.Single().key, info.backups.Single().items.Single().Key, info.backups.Single().items.Single().Value));
        Assert.Single(Directory.GetFiles(SaveSlotsPlugin.Folder));
    }

    // A version 2 file: no host body, the host's survivor taken from the first player's line.
    [Theory]
    [InlineData(2, true, "Commando", null)]
    [InlineData(5, false, "", "made by a newer version of SaveSlots")]
    public void SlotFilesOfOlderVersionsAreReadAndNewerOnesRefused(int version, bool exists, string survivor, string error)
    {
        Lobby();
        Directory.CreateDirectory(SaveSlotsPlugin.Folder);
        // BinaryWriter writes each string with a length prefix in UTF-8, the field order the
        // reader expects. The version number comes right after the header text.
        using (var w = new BinaryWriter(File.Create(SlotFile(0)), Encoding.UTF8))
        {
            w.Write("SAVESLOT"); w.Write(version); w.Write(DateTime.UtcNow.Ticks);
            foreach (var text in new[] { "golemplains", "Titanic Plains" }) w.Write(text);
            w.Write(1); w.Write(60);
            foreach (var text in new[] { "Rainstorm", "Classic", "Stage start", "" }) w.Write(text);
            w.Write(1); w.Write("Player 1 (Commando)"); w.Write(false);
        }
        // Version 2 is read, with the survivor taken from the "Player 1 (Commando)" line; version
        // 5 is refused with an error.
        var info = SlotStore.Read(0, false);
        Assert.Equal((exists, survivor, error), (info.exists, info.hostSurvivor, info.error));
    }

    [Fact]
    public void AfterALoadTheBackupRepairsWhatProperSaveLeftOut()
    {
        Lobby();
        ann.inventory.GiveItem(hoof, 2);
        // The backup is captured at 2 hooves. The inventory then changes to 1 hoof and 1 syringe
        // before ProperSave's blob is captured, so the two copies disagree.
        var backups = PlayerBackup.CaptureAll();
        ann.inventory.RemoveItemPermanent(hoof, 1);
        ann.inventory.GiveItem(syringe, 1);
        new GameObject("Run").AddComponent<Run>();
        var blob = SaveFile.Capture().ToBytes();
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        EngineLoop.Frame();
        SlotStore.Write(0, new SlotInfo(), null, blob, backups);
        Assert.True(SaveSlotsPlugin.LoadSlot(0));
        StartStage();
        // The backup wins: 2 hooves and no syringe. The warning counts 2 item types off (hoof and
        // syringe) and no equipment.
        Assert.Equal((2, 0), (ann.inventory.GetItemCount(hoof), ann.inventory.GetItemCount(syringe)));
        Assert.Contains("Restored Ann's items, equipment and money from SaveSlots' own copy (after loading slot 1; 2 item type(s) and 0 equipment off).", Lines(LogLevel.Warning));
    }

    /// <summary>
    /// Calls the post-populate event directly, standing in for the scene director finishing its
    /// spawns.
    /// </summary>
    static void Populate() => SceneDirector.onPostPopulateSceneServer(new GameObject("SceneDirector").AddComponent<SceneDirector>());

    static GameObject Chest(bool opened)
    {
        // Named like spawned instances and given a network identity; available is false when the
        // chest is used. The same builder makes the used chest before the checkpoint and the fresh
        // one after the load.
        var chest = new GameObject("Chest(Clone)", typeof(UnityEngine.Networking.NetworkIdentity), typeof(ChestBehavior));
        chest.transform.position = new Vector3(5f, 0f, 0f);
        chest.AddComponent<PurchaseInteraction>().available = !opened;
        return chest;
    }

    static GameObject Shop(bool bought)
    {
        var shop = new GameObject("ShopTerminal(Clone)", typeof(UnityEngine.Networking.NetworkIdentity), typeof(ShopTerminalBehavior));
        shop.AddComponent<PurchaseInteraction>().available = !bought;
        return shop;
    }

    /// <summary>
    /// Adds the symbol field that the checkpoint test expects hidden after a restore.
    /// </summary>
    class ShrineOfChance : ShrineBehavior { public Transform symbolTransform = new GameObject("Symbol").transform; }

    static GameObject Shrine(bool used)
    {
        var shrine = new GameObject("ShrineChance(Clone)", typeof(UnityEngine.Networking.NetworkIdentity), typeof(ShrineOfChance));
        shrine.transform.position = new Vector3(0f, 0f, 9f);
        shrine.AddComponent<PurchaseInteraction>().available = !used;
        return shrine;
    }

    static GameObject VoidSeed()
    {
        var seed = new GameObject("VoidCamp(Clone)", typeof(UnityEngine.Networking.NetworkIdentity));
        // The camp director sits on a child object; clearing it is reported by firing
        // onCampClearedServer with that child.
        new GameObject("Camp", typeof(CampDirector)).transform.SetParent(seed.transform);
        return seed;
    }

    static TeleporterInteraction Teleporter() => new GameObject("Teleporter", typeof(UnityEngine.Networking.NetworkIdentity)).AddComponent<TeleporterInteraction>();

    [Fact]
    public void ATeleporterCheckpointPutsThePlayersBackAndKeepsUsedChestsAndClearedSeedsUsed()
    {
        Lobby();
        ann.body = new GameObject("AnnBody").AddComponent<CharacterBody>();
        new GameObject("Run").AddComponent<Run>();
        EngineLoop.Frame();
        // Before the checkpoint the stage has a used chest, shop and shrine, a cleared void seed
        // and the player at (1, 2, 3). The teleporter has its shop portal flag set, and the next
        // stage is goolake.
        StartStage();
        Chest(true);
        Shop(true);
        Shrine(true);
        CampDirector.onCampClearedServer(VoidSeed().GetComponentInChildren<CampDirector>());
        Populate();
        ann.body.transform.position = new Vector3(1f, 2f, 3f);
        var tp = Teleporter();
        tp.shouldAttemptToSpawnShopPortal = true;
        var goolake = ScriptableObject.CreateInstance<SceneDef>();
        goolake.cachedName = "goolake";
        SceneCatalog.SetSceneDefs(new[] { goolake });
        Run.instance.nextStageScene = goolake;
        // The teleporter starting to charge writes a Teleporter checkpoint into the active slot 0.
        TeleporterInteraction.onTeleporterBeginChargingGlobal(tp);
        Assert.Equal("Teleporter", SlotStore.Read(0, false).kindLabel);
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        foreach (var name in new[] { "Chest(Clone)", "ShopTerminal(Clone)", "ShrineChance(Clone)", "VoidCamp(Clone)", "Teleporter" }) UnityEngine.Object.Destroy(GameObject.Find(name));
        EngineLoop.Frame();

        // The body is moved away so only the restore can put it back at (1, 2, 3).
        ann.body.transform.position = Vector3.zero;
        Assert.True(SaveSlotsPlugin.LoadSlot(0));
        StartStage();
        // The stage is rebuilt unused, as a fresh load would spawn it.
        var (chest, shop, shrine, seed, teleporter) = (Chest(false), Shop(false), Shrine(false), VoidSeed(), Teleporter());
        Populate();
        EngineLoop.Frame();
        // Used objects are destroyed after the populate and one frame, so Unity's overloaded bool
        // reports them as gone. The shrine is kept but made unusable: not available, symbol hidden
        // and not pingable.
        Assert.False(chest);
        Assert.False(shop);
        Assert.False(seed);
        var chance = shrine.GetComponent<ShrineOfChance>();
        Assert.Equal((false, false, false), (shrine.GetComponent<PurchaseInteraction>().available, chance.symbolTransform.gameObject.activeSelf, chance.pingable));
        Assert.True(teleporter.shouldAttemptToSpawnShopPortal);
        Assert.Equal(goolake, Run.instance.nextStageScene);
        Assert.Equal(new Vector3(1f, 2f, 3f), ann.body.transform.position);
        Assert.Contains("Checkpoint restored: Teleporter.", Lines(LogLevel.Info));
        // The checkpoint kind is still Teleporter after the reload's own stage start.
        Assert.Equal("Teleporter", SlotStore.Read(0, false).kindLabel);
    }

    // The stage as the checkpoint found it: a portal opened by the stage's spawner, one of two
    // Access Nodes hit and the code complete, two Mountain stacks and a hidden portal to come.
    static (PortalSpawner, AccessCodesMissionController, TeleporterInteraction) PortalsAndNodes(InteractableSpawnCard card, bool played)
    {
        var spawner = new GameObject("FrogInteractable").AddComponent<PortalSpawner>();
        (spawner.portalSpawnCard, spawner.WillSpawn) = (card, played);
        var mc = new GameObject("AccessCodes").AddComponent<AccessCodesMissionController>();
        mc.nodes = new[] { 0, 1 }.Select(id => new AccessCodesNodeData { node = new GameObject("Node" + id), id = id }).ToArray();
        (mc._finalCode, mc._currentCode) = (7, played ? 7 : 0);
        var tp = Teleporter();
        tp.shrineBonusStacks = played ? 2 : 0;
        if (played)
        {
            mc.nodes[1].node.SetActive(false);
            // This instance stands in for the portal the spawner opened, at (4, 0, 4).
            UnityEngine.Object.Instantiate(card.prefab, new Vector3(4f, 0f, 4f), Quaternion.identity);
        }
        return (spawner, mc, tp);
    }

    [Fact]
    public void ACheckpointOpensItsPortalsAgainAndSetsTheAccessNodesAndMountainStacksAsTheyWere()
    {
        Lobby();
        new GameObject("Run").AddComponent<Run>();
        new GameObject("DirectorCore").AddComponent<DirectorCore>();
        EngineLoop.Frame();
        StartStage();
        var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        card.prefab = new GameObject("PortalArena", typeof(UnityEngine.Networking.NetworkIdentity), typeof(SceneExitController));
        // The played state is captured at charge start, then all of it is destroyed.
        var (_, _, tp) = PortalsAndNodes(card, true);
        TeleporterInteraction.onTeleporterBeginChargingGlobal(tp);
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        foreach (var name in new[] { "FrogInteractable", "AccessCodes", "Teleporter", "PortalArena(Clone)" }) UnityEngine.Object.Destroy(GameObject.Find(name));
        EngineLoop.Frame();

        Assert.True(SaveSlotsPlugin.LoadSlot(0));
        StartStage();
        // Rebuilt unplayed: the spawner won't spawn, no stacks, both nodes active, code 0.
        var (spawner, mc, teleporter) = PortalsAndNodes(card, false);
        Populate();
        var portal = GameObject.Find("PortalArena(Clone)");
        Assert.Equal(new Vector3(4f, 0f, 4f), portal.transform.position);
        // After populate, the portal exists again at its saved spot. The spawner, stacks, nodes
        // and code are set back to the played values.
        Assert.Equal((true, 2, true, false, 7), (spawner.WillSpawn, teleporter.shrineBonusStacks, mc.nodes[0].node.activeSelf, mc.nodes[1].node.activeSelf, mc._currentCode));
    }

    [Theory]
    [InlineData(typeof(EntityStates.Missions.BrotherEncounter.Phase1), (int)CpKind.Mithrix)]
    [InlineData(typeof(EntityStates.MeridianEvent.Phase1), (int)CpKind.FalseSon)]
    [InlineData(typeof(EntityStates.ShrineHalcyonite.ShrineHalcyoniteActivatedState), (int)CpKind.Shrine)]
    public void AFightOrAHalcyonShrineStartingWritesACheckpointAtItsStateMachine(Type state, int kind)
    {
        Lobby();
        new GameObject("Run").AddComponent<Run>();
        EngineLoop.Frame();
        StartStage();
        var machine = new GameObject("Encounter").AddComponent<EntityStateMachine>();
        machine.transform.position = new Vector3(0f, 10f, 0f);
        // Entering any of these states writes a checkpoint of the matching kind, anchored at the
        // state machine's position (0, 10, 0).
        machine.SetState((EntityStates.EntityState)Activator.CreateInstance(state));
        var cp = SlotStore.Read(0, false).checkpoint;
        Assert.Equal((kind, new Vector3(0f, 10f, 0f)), ((int)cp.kind, cp.anchor));
    }

    // VoidlingRework reaching phase 9 (its stage 40) and the slot loaded again: the fight is told to start there.
    [Fact]
    public void AVoidlingPhaseCheckpointStartsTheFightAtThatPhaseAfterALoad()
    {
        Lobby();
        VoidlingRework.VoidlingReworkPlugin.Log = new ManualLogSource("VoidlingRework");
        new GameObject("Run").AddComponent<Run>();
        EngineLoop.Frame();
        StartStage();
        var voidling = new GameObject("Voidling").AddComponent<VoidlingRework.VLController>();
        // SetStage is private, so reflection invokes it with 40, which the slot then labels as
        // Voidling phase 9.
        typeof(VoidlingRework.VLController).GetMethod("SetStage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(voidling, new object[] { 40 });
        Assert.Equal("Voidling phase 9", SlotStore.Read(0, false).kindLabel);
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        EngineLoop.Frame();
        Assert.True(SaveSlotsPlugin.LoadSlot(0));
        StartStage();
        Populate();
        // After the load and populate, the flag is set that tells the fight to start at phase 9;
        // Dispose clears it.
        Assert.True(VoidlingRework.VoidlingReworkPlugin.CheckpointStartPhase9);
    }

    // BepInEx loads each plug-in's assembly in its turn: VoidlingRework's is there before SaveSlots looks up its phases.
    [Fact]
    public void VoidlingReworkLoadsBeforeSaveSlots()
    {
        // Chainloader.Start returns the plugins in the order it loaded them; the test compares
        // their GUIDs' positions in that list.
        var order = BepInEx.Bootstrap.Chainloader.Start(new[] { typeof(SaveSlotsPlugin).Assembly, typeof(ProperSavePlugin).Assembly,
            typeof(VoidlingRework.VoidlingReworkPlugin).Assembly }).Select(p => p.Metadata.GUID).ToList();
        Assert.True(order.IndexOf("custom.VoidlingRework") < order.IndexOf("custom.SaveSlots"));
    }

}
