using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RunicAutomation.Operations;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// RunicAutomation's jobs, one test each, in a hosted world of the stand-in game. What a remote session does is
/// delivered as the routed calls it would send; what the server sends it is read from the outbox.
/// </summary>
public class AutomationJobTests
{
    const string Hello = "RunicOperations_Hello_v2", Ready = "RunicOperations_Ready_v2", Request = "RunicOperations_Request_v2", Result = "RunicOperations_Result_v2";
    static string World => ZNet.instance.GetWorldUID().ToString();
    static long Actor(long peer) => peer * 7;

    /// <summary>A remote session whose player stands at a point (its character object is owned by it).</summary>
    static long Peer(Vector3 at, long uid = 0)
    {
        uid = uid != 0 ? uid : System.Random.Shared.NextInt64(1L << 40, 1L << 50);
        ZDO character = ZDOMan.instance.CreateNewZDO(at, "RemotePlayer".GetStableHashCode());
        character.Persistent = false;
        character.SetOwner(uid);
        character.Set(ZDOVars.s_playerID, Actor(uid));
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = uid, m_characterID = character.m_uid });
        return uid;
    }

    /// <summary>The peer says Hello with a build stamp; the server's reply says whether it matched, and its own stamp.</summary>
    static (bool match, string build) Greet(long peer, string build)
    {
        var hello = new ZPackage();
        hello.Write(2); hello.Write(World); hello.Write(build);
        ZRoutedRpc.instance.Deliver(peer, Hello, hello);
        ZPackage reply = Sent(peer, Ready);
        reply.ReadInt(); reply.ReadString();
        return (reply.ReadBool(), reply.ReadString());
    }

    /// <summary>A remote session with the server's own build.</summary>
    static long Compatible(Vector3 at, long uid = 0)
    {
        long peer = Peer(at, uid);
        Assert.True(Greet(peer, Greet(peer, "").build).match);
        return peer;
    }

    static ZPackage Sent(long to, string method) => ZRoutedRpc.instance.Outbox.LastOrDefault(m => m.Target == to && m.Method == method)?.Package;

    static void Ask(long peer, string id, string kind, byte[] payload)
    {
        var request = new ZPackage();
        request.Write(2); request.Write(World); request.Write(id); request.Write(kind); request.Write(payload);
        ZRoutedRpc.instance.Deliver(peer, Request, request);
    }

    /// <summary>The last answer the server sent the peer for a request id, if any.</summary>
    static (OperationStatus status, string reason, byte[] payload)? Answer(long peer, string id)
    {
        foreach (var message in ZRoutedRpc.instance.Outbox.Where(m => m.Target == peer && m.Method == Result).Reverse())
        {
            ZPackage reply = message.Package;
            reply.ReadInt(); reply.ReadString();
            if (reply.ReadString() != id) continue;
            return ((OperationStatus)reply.ReadInt(), reply.ReadString(), reply.ReadByteArray());
        }
        return null;
    }

    static string Id() => Guid.NewGuid().ToString("N");

    static byte[] Items(params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory("Escrow", null, 32, 32);
        foreach (var item in items) inventory.AddItem(item);
        return NativeInventoryCodec.Save(inventory);
    }

    /// <summary>What a drawer holds, as the drawer writes it to its object: (item, count).</summary>
    static (string, int) Drawer(ZDOID drawer)
    {
        string items = ZDOMan.instance.GetZDO(drawer).GetString("items", "");
        if (items.Length == 0) return ("", 0);
        var pkg = new ZPackage(items);
        pkg.ReadInt();
        string item = pkg.ReadString();
        return (item, item.Length == 0 ? 0 : pkg.ReadInt());
    }

    static ZDOID Id(Component component) => component.GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>A chest with a ledger token, as chests enrolled by the authority carry one.</summary>
    static Container Ledgered(Vector3 at, string item, int amount)
    {
        Container chest = Chest(at, item, amount);
        chest.GetComponent<ZNetView>().GetZDO().Set(ManagedChestLedger.Marker, Id());
        return chest;
    }

    static ItemDrop[] Drops(string item) => ItemDrop.s_instances.Where(d => d != null && d.m_itemData.m_dropPrefab?.name == item).ToArray();

    static bool Managed(ItemDrop drop) => ManagedWorldDrops.Managed(drop.GetComponent<ZNetView>().GetZDO());

    static T Find<T>(ZDOID id) where T : Component
    {
        GameObject instance = ZNetScene.instance.FindInstance(id);
        return instance == null ? null : instance.GetComponent<T>();
    }

    /// <summary>The local player's request to the server (its own session); the answer, once it came.</summary>
    static Func<(int status, string reason)?> Send(string id, string kind, byte[] payload)
    {
        (int, string)? answer = null;
        Assert.True(InventoryOperationNetwork.Send(World, id, kind, payload, (status, reason, _) => answer = (status, reason)));
        return () => answer;
    }

    /// <summary>A stationless build's request for materials from containers near the player (RunicCrafting's kind).</summary>
    static byte[] Take(string item, int amount)
    {
        var pkg = new ZPackage();
        pkg.Write(1); pkg.Write(1); pkg.Write(ZDOID.None); pkg.Write(1); pkg.Write(item); pkg.Write(amount); pkg.Write(Items());
        return pkg.GetArray();
    }

    static byte[] LastSave()
    {
        ZNet.instance.SaveWorld();
        return File.ReadAllBytes(ZNet.instance.GetWorld().GetDBPath());
    }

    /// <summary>
    /// A crash right after the authority journaled the requests: the world file is the one saved
    /// last, and each request's record is in the journal as it was before it was applied.
    /// </summary>
    static Player Crash(TestWorld world, byte[] lastSave, params (string actor, string id)[] requests)
    {
        string uid = World, db = ZNet.instance.GetWorld().GetDBPath(), folder = Path.Combine(world.SavePath, "RunicOperations", uid, "journal");
        StandInGame.EndWorld();
        File.WriteAllBytes(db, lastSave);
        OperationRecord[] records;
        using (var journal = new FileOperationJournal(folder, uid))
            records = requests.Select(r => journal.Find(new OperationRequest(uid, r.actor, r.id, "k", new byte[0]).Key)).ToArray();
        foreach (OperationRecord record in records) File.Delete(Path.Combine(folder, record.Request.Key + ".operation"));
        using (var journal = new FileOperationJournal(folder, uid))
            foreach (OperationRecord record in records) journal.Save(new OperationRecord(record.Request, record.Plan, new OperationResult(OperationStatus.RecoveryPending)));
        return world.Restart();
    }

    static int Count(Inventory inventory, string name) => inventory.GetAllItems().Where(i => i.m_dropPrefab?.name == name).Sum(i => i.m_stack);

    [Fact]
    public void PluginAwakeRegistersItsModuleWithTheNetworkAndPatchesTheGame()
    {
        using var world = new TestWorld();
        MethodBase[] hooks = { AccessTools.Method(typeof(ZNet), "Start"), AccessTools.Method(typeof(ZNet), "Update"), AccessTools.Method(typeof(ZNet), "OnDestroy"),
            AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO"), AccessTools.Method(typeof(Humanoid), "Pickup"), AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem"),
            AccessTools.Method(typeof(PlayerProfile), "LoadPlayerData"), AccessTools.Method(typeof(Container), "Load"), AccessTools.Method(typeof(Hud), "ProfileSaveStarted") };
        foreach (MethodBase hook in hooks) Assert.Contains("lannenex.RunicInventory", Harmony.GetPatchInfo(hook)?.Owners.ToArray() ?? new string[0]);
        // Peers compare a stamp made from every registered module with the build of the operation core it runs on.
        string build = typeof(global::RunicAutomation.Plugin).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        string stamp = OperationRequest.Hash("RunicAutomation=" + build + ";RunicCrafting=" + build);
        Assert.Equal((true, stamp), Greet(Peer(Vector3.zero), stamp));
    }

    [Fact]
    public void TheNetworkBecomesReadyOnAWorldAndOnlyAPeerWithTheSameBuildBecomesCompatible()
    {
        using var world = new TestWorld();
        Assert.True(InventoryOperationNetwork.Ready);
        Assert.True(File.Exists(Path.Combine(world.SavePath, "RunicOperations", World, "journal", "authority.lock")));
        long other = Peer(Vector3.zero), same = Peer(Vector3.zero);
        int logged = Debug.Lines.Count;
        (bool match, string build) = Greet(other, "another build");
        Assert.False(match);
        Assert.False(InventoryOperationNetwork.Compatible(other));
        Assert.Contains(Debug.Lines.Skip(logged), l => l.Contains("Runic peer uses native inventory handling"));
        Assert.True(Greet(same, build).match);
        Assert.True(InventoryOperationNetwork.Compatible(same));
        // A request from the other build is not taken at all; the same build's is answered.
        Ask(other, Id(), "drawer.interact.v1", new byte[1]);
        Assert.Null(Sent(other, Result));
        string id = Id();
        Ask(same, id, "drawer.interact.v1", new byte[1]);
        TestWorld.Run(0.1f);
        // Denied by the drawer kind registered at ZNet start, not as an unknown kind.
        Assert.Equal((OperationStatus.Denied, "invalid-drawer-request"), (Answer(same, id)?.status, Answer(same, id)?.reason));
    }

    [Fact]
    public void TheAuthorityAnswersAQueuedRequestOnceAndRecoversAnUnfinishedRecordAfterARestart()
    {
        using var world = new TestWorld();
        ZDOID drawer = Id(TestWorld.Spawn<Container>("piece_drawer", new Vector3(2, 0, 0)));
        long peer = Compatible(new Vector3(3, 0, 0));
        byte[] Deposit(int wood)
        {
            var pkg = new ZPackage();
            pkg.Write(drawer); pkg.Write(0); pkg.Write(0); pkg.Write(Items(Stack("Wood", wood)));
            return pkg.GetArray();
        }
        byte[] lastSave = LastSave();
        string id = Id();
        Ask(peer, id, "drawer.interact.v1", Deposit(5));
        Assert.Null(Answer(peer, id));
        TestWorld.Run(0.1f);
        Assert.Equal(OperationStatus.Committed, Answer(peer, id)?.status);
        Assert.Equal(("Wood", 5), Drawer(drawer));
        // The same id again is answered from the journal and not run twice; another payload under it is a conflict.
        ZRoutedRpc.instance.Outbox.Clear();
        Ask(peer, id, "drawer.interact.v1", Deposit(5));
        Assert.Equal(OperationStatus.Committed, Answer(peer, id)?.status);
        Ask(peer, id, "drawer.interact.v1", Deposit(6));
        Assert.Equal(OperationStatus.IdConflict, Answer(peer, id)?.status);
        TestWorld.Run(0.1f);
        Assert.Equal(("Wood", 5), Drawer(drawer));
        // One actor may have 16 mutations waiting; the next is answered Busy at once.
        string[] ids = Enumerable.Range(0, 17).Select(_ => Id()).ToArray();
        foreach (string each in ids) Ask(peer, each, "drawer.interact.v1", Deposit(1));
        Assert.Null(Answer(peer, ids[15]));
        Assert.Equal((OperationStatus.Busy, "queue-full"), (Answer(peer, ids[16])?.status, Answer(peer, ids[16])?.reason));

        // A crash right after the deposit was journaled, with the world file from before it: the
        // restarted authority applies it, and the peer asking again gets its result.
        Crash(world, lastSave, (Actor(peer).ToString(), id));
        Assert.Equal(("Wood", 5), Drawer(drawer));
        Compatible(new Vector3(3, 0, 0), peer);
        Ask(peer, id, "drawer.interact.v1", Deposit(5));
        Assert.Equal(OperationStatus.Committed, Answer(peer, id)?.status);
    }

    [Fact]
    public void DepositedItemsWaitInASavedReceiptThroughAReloadAndComeBackToTheirSlotOrWaitForRoom()
    {
        using var world = new TestWorld();
        var drawer = TestWorld.Drawer("Wood", 995);
        Assert.True(drawer.UseItem(world.Player, Put(world.Player.GetInventory(), "Wood", 10, 3, 1)));
        Assert.Equal(0, Count(world.Player.GetInventory(), "Wood"));
        Assert.True(world.Player.m_customData.ContainsKey("runic.operations.character.v2"));
        // The character is saved and loaded again before the server answers.
        Player player = world.Restart();
        TestWorld.Run(0.5f);
        Assert.Equal(("Wood", 999), Drawer(Id(drawer)));
        Assert.Equal(6, player.GetInventory().GetItemAt(3, 1)?.m_stack);
        Assert.False(CharacterOperationEscrow.Busy);

        // A rejection (a drawer out of reach) returns the items; into a full bag they wait for room.
        var far = TestWorld.Drawer("Wood", 1, 20);
        Assert.True(far.UseItem(player, player.GetInventory().GetItemAt(3, 1)));
        for (int slot = 0; slot < 32; slot++) Put(player.GetInventory(), "Stone", 50, slot % 8, slot / 8);
        TestWorld.Run(0.5f);
        Assert.Contains("Items are waiting for inventory space. You can deposit other items to make room.", MessageHud.instance.m_messages);
        Assert.Equal(0, Count(player.GetInventory(), "Wood"));
        player.GetInventory().RemoveItem(player.GetInventory().GetItemAt(5, 2), 50);
        TestWorld.Run(0.5f);
        Assert.Equal(6, Count(player.GetInventory(), "Wood"));
        Assert.Equal(("Wood", 1), Drawer(Id(far)));
        Assert.Contains("Drawer: drawer access denied", MessageHud.instance.m_messages);
    }

    [Fact]
    public void ACheckpointSavesTheCharacterSilentlyAndTheVaultsQueuedSaveReusesTheVerifiedBytes()
    {
        using var world = new TestWorld();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        int notices = Hud.instance.m_saveNotices;
        Assert.True(CharacterOperationCheckpoint.SaveAndVerify(world.Player, out string error), error);
        byte[] saved = File.ReadAllBytes(profile.GetPath());
        // The vault's queued save runs on the server's acknowledgement: it uploads the verified bytes
        // again instead of saving the character (which by now holds stone too), and shows no notice.
        Put(world.Player.GetInventory(), "Stone", 3, 1, 0);
        TestWorld.Run(0.5f);
        Assert.Null(AccessTools.Field(typeof(RunicCharacterVault.ProfileTransferService), "_pendingRequest").GetValue(RunicCharacterVault.VaultPlugin.Service));
        Assert.Equal(notices, Hud.instance.m_saveNotices);
        Assert.Equal(saved, File.ReadAllBytes(profile.GetPath()));
    }

    [Fact]
    public void OperationsChangeChestsInPlaceAndARecordLeftUnfinishedHoldsItsChestOrIsDenied()
    {
        using var world = new TestWorld();
        string actor = world.Player.GetPlayerID().ToString();
        ZDOID first = Id(Chest(new Vector3(2, 0, 0), "Wood", 10)), third = Id(Chest(new Vector3(-2, 0, 0), "Stone", 10));
        byte[] lastSave = LastSave();
        // Since the last save: a second chest was built and a player took 2 stone.
        ZDOID second = Id(Chest(new Vector3(3, 0, 0), "Wood", 5));
        Find<Container>(third).GetInventory().RemoveItem(Find<Container>(third).GetInventory().GetAllItems()[0], 2);
        string wood = Id(), stone = Id();
        var woodTaken = Send(wood, "crafting.materials.v2", Take("Wood", 12));
        var stoneTaken = Send(stone, "crafting.materials.v2", Take("Stone", 4));
        TestWorld.Run(0.2f);
        Assert.Equal((2, ""), woodTaken());
        Assert.Equal((2, ""), stoneTaken());
        Assert.Equal(0, Count(Find<Container>(first).GetInventory(), "Wood"));
        Assert.Equal(3, Count(Find<Container>(second).GetInventory(), "Wood"));
        Assert.Equal(4, Count(Find<Container>(third).GetInventory(), "Stone"));
        Assert.True(ContainerAuthority.Writable(Find<Container>(first), false));

        // After the crash the second chest is not there: the first stays as it was and held; the third holds neither before nor after.
        Crash(world, lastSave, (actor, wood), (actor, stone));
        TestWorld.Run(0.2f);
        Assert.Equal(10, Count(Find<Container>(first).GetInventory(), "Wood"));
        Assert.False(ContainerAuthority.Writable(Find<Container>(first), false));
        Assert.Equal(10, Count(Find<Container>(third).GetInventory(), "Stone"));
        woodTaken = Send(wood, "crafting.materials.v2", Take("Wood", 12));
        stoneTaken = Send(stone, "crafting.materials.v2", Take("Stone", 4));
        TestWorld.Run(0.2f);
        Assert.Equal(((int)OperationStatus.RecoveryPending, ""), woodTaken());
        Assert.Equal(((int)OperationStatus.Denied, "live-chest-changed"), stoneTaken());
    }

    [Fact]
    public void TheServerConfirmsAClientsChestBytesOnlyWhileOwnerRevisionsAndDigestMatch()
    {
        using var world = new TestWorld();
        long peer = Peer(new Vector3(3, 0, 0));
        ZDO chest = ZDOMan.instance.GetZDO(Id(Chest(new Vector3(2, 0, 0), "Wood", 10)));
        chest.SetOwner(peer);
        string nonce = Id();
        bool Confirmed(int ownerRevision, uint dataRevision, byte[] items)
        {
            TestWorld.Run(2.1f);
            ZRoutedRpc.instance.Outbox.Clear();
            var check = new ZPackage();
            check.Write(chest.m_uid); check.Write(nonce); check.Write(ownerRevision); check.Write(dataRevision);
            check.Write(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(items)));
            ZRoutedRpc.instance.Deliver(peer, "RunicAutomation_SnapshotCheck_v2", check);
            ZPackage reply = Sent(peer, "RunicAutomation_SnapshotAck_v2");
            return reply != null && reply.GetArray().AsSpan().SequenceEqual(check.GetArray());
        }
        byte[] items = chest.GetByteArray(ZDOVars.s_items);
        Assert.True(Confirmed(chest.OwnerRevision, chest.DataRevision, items));
        Assert.False(Confirmed(chest.OwnerRevision, chest.DataRevision, Items(Stack("Wood", 9))));
        Assert.False(Confirmed(chest.OwnerRevision, chest.DataRevision - 1, items));
        Assert.False(Confirmed(chest.OwnerRevision + 1, chest.DataRevision, items));
        chest.SetOwner(ZDOMan.GetSessionID());
        Assert.False(Confirmed(chest.OwnerRevision, chest.DataRevision, items));
    }

    [Fact]
    public void ManagedDropsArePickedUpThroughAnOperationAndRecreatedFromTheirLedgerAfterACrash()
    {
        using var world = new TestWorld();
        Container chest = Ledgered(new Vector3(2, 0, 0), "Stone", 60);
        // A ground item a drawer claimed (its marker) that no ledger took over.
        ItemDrop stray = ItemDrop.DropItem(Stack("Resin", 3), 3, new Vector3(-2, 0, 0), Quaternion.identity);
        stray.GetComponent<ZNetView>().GetZDO().Set(ManagedWorldDrops.Marker, Id());
        byte[] lastSave = LastSave();
        chest.GetComponent<WearNTear>().Remove();
        TestWorld.Run(1f);
        Assert.Equal(new[] { 10, 50 }, Drops("Stone").Where(Managed).Select(d => d.m_itemData.m_stack).OrderBy(n => n));
        ItemDrop full = Drops("Stone").First(d => d.m_itemData.m_stack == 50);
        Assert.True(world.Player.Pickup(full.gameObject));
        Assert.Equal(0, Count(world.Player.GetInventory(), "Stone"));
        TestWorld.Run(1f);
        Assert.Equal(50, Count(world.Player.GetInventory(), "Stone"));
        Assert.Equal(new[] { 10 }, Drops("Stone").Select(d => d.m_itemData.m_stack));

        // The world file lost the drops: the one not picked up comes back from its ledger; the stray marker is cleared.
        Player player = Crash(world, lastSave);
        TestWorld.Run(6f);
        Assert.Equal(new[] { 10 }, Drops("Stone").Select(d => d.m_itemData.m_stack));
        Assert.Equal(50, Count(player.GetInventory(), "Stone"));
        Assert.Null(Find<Container>(Id(chest)));
        ItemDrop resin = Drops("Resin").Single();
        Assert.False(Managed(resin));
        Assert.True(player.Pickup(resin.gameObject));
    }

    [Fact]
    public void AnAnimalEatingAManagedDropConsumesOneUnitPerOperation()
    {
        using var world = new TestWorld();
        Ledgered(new Vector3(2, 0, 0), "Carrot", 3).GetComponent<WearNTear>().Remove();
        TestWorld.Run(0.5f);
        ItemDrop carrots = Drops("Carrot").Single(Managed);
        ZDO food = carrots.GetComponent<ZNetView>().GetZDO();
        var boar = TestWorld.Spawn<MonsterAI>("Boar", new Vector3(3, 0, 0));
        var stacks = new System.Collections.Generic.List<int>();
        boar.m_onConsumedItem = _ => stacks.Add(food.GetInt(ZDOVars.s_stack));
        TestWorld.Run(2f);
        Assert.Equal(new[] { 3, 2, 1 }, stacks);
        Assert.Empty(Drops("Carrot"));
        Assert.Equal("consume", boar.GetComponent<ZSyncAnimation>().m_lastTrigger);
    }

    [Fact]
    public void DrawerDepositWithdrawAndClearGoThroughOperationsAndADrawerPullsNearbyMatchingItems()
    {
        using var world = new TestWorld();
        Player player = world.Player;
        var drawer = TestWorld.Spawn<DrawerContainer>("piece_drawer", new Vector3(2, 0, 0));
        Assert.True(drawer.UseItem(player, Put(player.GetInventory(), "Wood", 20, 0, 0)));
        TestWorld.Run(0.3f);
        Assert.Equal(("Wood", 20), Drawer(Id(drawer)));
        ItemDrop.DropItem(Stack("Wood", 5), 5, new Vector3(3, 1, 0), Quaternion.identity);
        ItemDrop.DropItem(Stack("Stone", 5), 5, new Vector3(3, 1, 1), Quaternion.identity);
        TestWorld.Run(1.5f);
        Assert.Equal(("Wood", 25), Drawer(Id(drawer)));
        Assert.Empty(Drops("Wood"));
        Assert.Single(Drops("Stone"));
        // The ground item went through the authority: its ledger took it over and handed it on.
        Assert.Single(SharedOperationHost.Enumerate("world-drop:"));
        Assert.True(drawer.ProcessInputInternal(player, false, true));
        TestWorld.Run(0.3f);
        Assert.True(drawer.ProcessInputInternal(player, false, false));
        TestWorld.Run(0.3f);
        Assert.Equal(("Wood", 0), Drawer(Id(drawer)));
        Assert.Equal(25, Count(player.GetInventory(), "Wood"));
        Assert.True(drawer.ProcessInputInternal(player, false, true));
        TestWorld.Run(0.3f);
        Assert.Equal(("", 0), Drawer(Id(drawer)));
    }

    [Fact]
    public void RemovingAManagedChestRetiresItsLedgerAndItsPiecesDropResourcesOnceAndSalvageNone()
    {
        using var world = new TestWorld();
        Container chest = Ledgered(new Vector3(2, 0, 0), "Stone", 5);
        // A destruction that did not finish already dropped the building resources once.
        chest.GetComponent<Piece>().DropResources();
        chest.GetComponent<WearNTear>().Remove();
        var salvage = TestWorld.Spawn<Container>("piece_chest_wood", new Vector3(-2, 0, 0));
        salvage.GetComponent<ZNetView>().GetZDO().Set(ManagedChestLedger.SalvageKey, true);
        salvage.GetComponent<WearNTear>().Remove();
        TestWorld.Run(1f);
        Assert.Equal(10, Drops("Wood").Sum(d => d.m_itemData.m_stack));
        ItemDrop contents = Drops("Stone").Single(Managed);
        Assert.Equal(5, contents.m_itemData.m_stack);
        // A managed drop that leaves the world retires its ledger too.
        string drop = "world-drop:" + contents.GetComponent<ZNetView>().GetZDO().GetString(ManagedWorldDrops.Marker);
        long revision = FileOperationEndpoints.Revision(SharedOperationHost.Read(drop));
        ZNetScene.instance.Destroy(contents.gameObject);
        TestWorld.Run(0.5f);
        Assert.Equal(revision + 1, FileOperationEndpoints.Revision(SharedOperationHost.Read(drop)));
        Assert.Empty(Drops("Stone"));
    }

    [Fact]
    public void LoadedChestsGetADurableOriginThatBindsTheirLedgerAgainAfterARollback()
    {
        using var world = new TestWorld();
        ZDOID chest = Id(Chest(new Vector3(2, 0, 0), "Wood", 10)), ward = Id(TestWorld.Spawn<Piece>("guard_stone", new Vector3(-2, 0, 0)));
        world.Restart();
        string origin = ZDOMan.instance.GetZDO(chest).GetString(WorldInventoryOrigin.Key);
        Assert.Equal(64, origin.Length);
        Assert.Equal("", ZDOMan.instance.GetZDO(ward).GetString(WorldInventoryOrigin.Key));
        byte[] lastSave = LastSave();
        string token = Id();
        ZDOMan.instance.GetZDO(chest).Set(ManagedChestLedger.Marker, token);
        var taken = Send(Id(), "crafting.materials.v2", Take("Wood", 3));
        TestWorld.Run(0.3f);
        Assert.Equal((2, ""), taken());
        // Rolled back to before the chest had its ledger: the ledger finds it by its origin.
        Crash(world, lastSave);
        Assert.Equal(origin, ZDOMan.instance.GetZDO(chest).GetString(WorldInventoryOrigin.Key));
        TestWorld.Run(0.3f);
        Assert.Equal(token, ZDOMan.instance.GetZDO(chest).GetString(ManagedChestLedger.Marker));
        Assert.Equal(7, Count(Find<Container>(chest).GetInventory(), "Wood"));
    }

    [Fact]
    public void ALedgerChestIsReadThroughItsLedgerAndPlayerEditsAreMergedAndKeptThroughALoadedSnapshot()
    {
        using var world = new TestWorld();
        Container chest = Ledgered(new Vector3(2, 0, 0), "Wood", 10);
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        Inventory Stored() => NativeInventoryCodec.Load(zdo.GetByteArray(ZDOVars.s_items), 5, 2);
        var taken = Send(Id(), "crafting.materials.v2", Take("Wood", 3));
        TestWorld.Run(0.3f);
        Assert.Equal(7, Count(chest.GetInventory(), "Wood"));
        // The server takes 2 wood while the player puts in stone, then resin: the chest loads the server's
        // snapshot before the edits are in it, and keeps showing them.
        taken = Send(Id(), "crafting.materials.v2", Take("Wood", 2));
        TestWorld.Run(0.05f);
        chest.GetInventory().AddItem(Stack("Stone", 5));
        chest.GetInventory().AddItem(Stack("Resin", 3));
        Assert.Equal((7, 0), (Count(Stored(), "Wood"), Count(Stored(), "Stone")));
        TestWorld.Run(0.05f);
        Assert.Equal((2, ""), taken());
        Assert.Equal((5, 0), (Count(Stored(), "Wood"), Count(Stored(), "Resin")));
        Assert.Equal((5, 5, 3), (Count(chest.GetInventory(), "Wood"), Count(chest.GetInventory(), "Stone"), Count(chest.GetInventory(), "Resin")));
        TestWorld.Run(0.3f);
        Assert.Equal((5, 5, 3), (Count(Stored(), "Wood"), Count(Stored(), "Stone"), Count(Stored(), "Resin")));
    }

    [Fact]
    public void LeavingAWorldDropsItsQueuedRequestsAndEndsTheAuthority()
    {
        using var world = new TestWorld();
        ZDOID chest = Id(Chest(new Vector3(2, 0, 0), "Wood", 10));
        string journal = Path.Combine(world.SavePath, "RunicOperations", World, "journal");
        var taken = Send(Id(), "crafting.materials.v2", Take("Wood", 3));
        Assert.Throws<IOException>(() => new FileOperationJournal(journal, World));
        string uid = World;
        StandInGame.EndWorld();
        Assert.False(InventoryOperationNetwork.Ready);
        new FileOperationJournal(journal, uid).Dispose();
        world.Restart();
        TestWorld.Run(1f);
        Assert.Null(taken());
        Assert.Equal(10, Count(Find<Container>(chest).GetInventory(), "Wood"));
    }
}
