/*
 * Sends RunicCrafting material requests through InventoryOperationNetwork in a TestWorld and
 * checks the (status, reason) each one gets and the wood left in the chests. Well-formed payloads
 * come from AuthorityMaterialRequest.Encode in Wants. Raw writes the fields by hand so that a
 * single field can be made invalid. Status 2 with an empty reason marks a served request and
 * status 3 a refusal. Configuration values are changed only inside the using scope of Set.
 */
using System;
using System.Globalization;
using System.Linq;
using RunicAutomation.Operations;
using RunicCrafting;
using RunicCrafting.Integration;
using UnityEngine;
using Xunit;
using static RunicAutomation.Tests.TestWorld;

namespace RunicAutomation.Tests;

/// <summary>
/// RunicCrafting's server material requests ("crafting.materials.v2") as a client sends them: what
/// the server refuses to decode, which containers it never draws from, and the limits it applies.
/// </summary>
public class MaterialTests
{
    /// <summary>
    /// The world UID in invariant-culture text, the same way for every run.
    /// </summary>
    private static string World => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// An empty 32 by 32 inventory, encoded, stands for a request that carries no items in.
    /// </summary>
    private static readonly byte[] EmptyEscrow = NativeInventoryCodec.Save(new Inventory("escrow", null, 32, 32));

    /// <summary>
    /// Wraps TestWorld.Chest so that tests can choose the prefab and get the chest's ZDO back.
    /// </summary>
    private static ZDO Chest(string prefab, Vector3 at, int wood) => Zdo(TestWorld.Chest(at, "Wood", wood, prefab));

    /// <summary>
    /// Counts wood in the chest's stored item bytes, which is where taken materials show.
    /// </summary>
    private static int Wood(ZDO chest) => NativeInventoryCodec.Load(chest.GetByteArray(ZDOVars.s_items), 5, 2).CountItems("$item_wood");

    // Building without a station (mode 1) searches around the player.
    private static byte[] Wants(int wood, int mode = 1, ZDOID station = default, byte[] escrow = null)
    {
        // Leaving the station at default means the request names no station.
        var request = new AuthorityMaterialRequest { Mode = mode, Station = station, Escrow = escrow ?? EmptyEscrow };
        request.Needed["Wood"] = wood;
        return request.Encode();
    }

    /// <summary>
    /// Writes version, mode, an empty station, the item count, the items, the empty escrow and an
    /// optional extra byte, in that order. The count is written separately from the pairs, so the
    /// two can disagree.
    /// </summary>
    private static byte[] Raw(int version, int mode, int count, Action<ZPackage> items, bool trailing = false)
    {
        var pkg = new ZPackage();
        pkg.Write(version);
        pkg.Write(mode);
        pkg.Write(ZDOID.None);
        pkg.Write(count);
        items(pkg);
        pkg.Write(EmptyEscrow);
        if (trailing) pkg.Write((byte)0);
        return pkg.GetArray();
    }

    /// <summary>
    /// Each pair is written as its item name followed by its quantity.
    /// </summary>
    private static Action<ZPackage> Pairs(params (string, int)[] pairs) => pkg => { foreach (var (item, quantity) in pairs) { pkg.Write(item); pkg.Write(quantity); } };

    /// <summary>
    /// All payloads are sent first, and the world then runs one second so that every callback has
    /// fired before the results are read.
    /// </summary>
    private static Tuple<int, string>[] Send(params byte[][] payloads)
    {
        var results = new Tuple<int, string>[payloads.Length];
        for (int i = 0; i < payloads.Length; i++)
        {
            // A C# for loop shares one variable across its iterations, so each callback captures
            // its own copy of the index.
            int index = i;
            // Send accepting the request only means it was queued; any refusal arrives through the
            // callback.
            Assert.True(InventoryOperationNetwork.Send(World, Guid.NewGuid().ToString("N"), AuthorityMaterials.Kind, payloads[i], (status, reason, _) => results[index] = Tuple.Create(status, reason)));
        }
        TestWorld.Run(1f);
        return results;
    }

    /// <summary>
    /// A refusal for missing materials names the item that could not be found.
    /// </summary>
    private static readonly Tuple<int, string> Insufficient = Tuple.Create(3, "insufficient-materials:Wood");

    [Fact]
    public void MalformedOrOversizedRequestsAreRefused()
    {
        using var world = new TestWorld();
        ZDO chest = Chest("piece_chest_wood", new Vector3(3, 0, 0), 10);
        var carried = new Inventory("escrow", null, 32, 32);
        // One stone in the escrow stands for items carried in with the request.
        carried.AddItem(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone());

        var results = Send(
            Raw(2, 1, 1, Pairs(("Wood", 1))),                                                   // unknown version
            Raw(1, 3, 1, Pairs(("Wood", 1))),                                                   // unknown mode
            Raw(1, 1, 0, Pairs()),                                                              // nothing asked for
            Raw(1, 1, 129, Pairs(Enumerable.Range(0, 129).Select(i => ("Item" + i, 1)).ToArray())), // over 128 items
            Raw(1, 1, 1, Pairs(("Wood", 70000))),                                               // over 65535 of one
            Raw(1, 1, 1, Pairs((new string('W', 129), 1))),                                     // a name over 128
            Raw(1, 1, 2, Pairs(("Wood", 1), ("Wood", 1))),                                      // one item twice
            Raw(1, 1, 1, Pairs(("Wood", 1)), trailing: true),                                   // bytes after the end
            Wants(1, escrow: NativeInventoryCodec.Save(carried)),                               // items carried in
            Wants(1));                                                                          // well formed

        // Each of the eight hand-built payloads breaks a single rule, and all eight get the same
        // reason.
        foreach (var refused in results.Take(8)) Assert.Equal(Tuple.Create(3, "invalid-material-request"), refused);
        Assert.Equal(Tuple.Create(3, "unexpected-carried-items"), results[8]);
        Assert.Equal(Tuple.Create(2, ""), results[9]);
        // Only the well-formed request took wood, so the chest goes from 10 to 9.
        Assert.Equal(9, Wood(chest));
    }

    [Fact]
    public void ContainersOutOfRangeWardedOrAnotherPlayersPrivateOnesAreNotUsed()
    {
        using var world = new TestWorld();
        ZDO far = Chest("piece_chest_wood", new Vector3(15, 0, 0), 10);
        // The ward at 30 m is enabled and belongs to creator 777. The chest at 8 m is expected to
        // count as warded by it.
        ZDO warded = Chest("piece_chest_wood", new Vector3(0, 0, 8), 10);
        ZDO ward = StandInGame.Spawn("guard_stone", new Vector3(0, 0, 30)).GetComponent<ZNetView>().GetZDO();
        ward.Set(ZDOVars.s_creator, 777L);
        ward.Set(ZDOVars.s_enabled, true);
        ZDO personal = Chest("piece_chest_private", new Vector3(0, 0, -8), 10);
        personal.Set(ZDOVars.s_creator, 777L);

        // None of the three chests is used, so even one wood is missing.
        Assert.Equal(Insufficient, Send(Wants(1))[0]);
        Assert.Equal(new[] { 10, 10, 10 }, new[] { Wood(far), Wood(warded), Wood(personal) });
    }

    [Fact]
    public void OnesOwnPrivateChestIsNotUsedWhilePersonalChestsAreExcluded()
    {
        using var world = new TestWorld();
        ZDO own = Chest("piece_chest_private", new Vector3(0, 0, -5), 10);

        // Excluding personal containers also covers the player's own private chest. The setting
        // reverts when the scope ends.
        using (Set(Configuration.ExcludePersonalContainers, true)) Assert.Equal(Insufficient, Send(Wants(1))[0]);
        Assert.Equal(10, Wood(own));
        // With the default setting back, the same chest supplies the wood and drops from 10 to 9.
        Assert.Equal(Tuple.Create(2, ""), Send(Wants(1))[0]);
        Assert.Equal(9, Wood(own));
    }

    [Fact]
    public void ARequestTheSettingsTurnOffOrAStationBeyondReachIsRefused()
    {
        using var world = new TestWorld();
        Chest("piece_chest_wood", new Vector3(3, 0, 0), 10);
        // The workbench at 12 m is the station for the request in mode 0.
        ZDOID bench = StandInGame.Spawn("piece_workbench", new Vector3(12, 0, 0)).GetComponent<ZNetView>().GetZDO().m_uid;

        Assert.Equal(Tuple.Create(3, "station-out-of-range"), Send(Wants(1, 0, bench))[0]);
        using (Set(Configuration.BuildFromContainers, false)) Assert.Equal(Tuple.Create(3, "nearby-materials-disabled"), Send(Wants(1))[0]);
    }

    [Fact]
    public void OutOfBoundsLimitSettingsAreClamped()
    {
        using var world = new TestWorld();
        // The range settings below ask for 300 m. Chests at 45 m and 60 m fall on either side of
        // the 50 m cap.
        ZDO inside = Chest("piece_chest_wood", new Vector3(45, 0, 0), 10);
        ZDO beyond = Chest("piece_chest_wood", new Vector3(60, 0, 0), 10);
        using (Set(Configuration.RangeCapMeters, 300f))
        using (Set(Configuration.StationlessBuildRangeMeters, 300f))
        {
            // The search stops at the 50 m cap: the chest at 60 m is never reached.
            Assert.Equal(Insufficient, Send(Wants(15))[0]);
            // A request for 10 empties the chest at 45 m, and the one at 60 m keeps all 10.
            Assert.Equal(Tuple.Create(2, ""), Send(Wants(10))[0]);
            Assert.Equal(new[] { 0, 10 }, new[] { Wood(inside), Wood(beyond) });
        }
        // The chest at 45 m is now empty, so this new 5-wood chest at 3 m is the only source.
        ZDO near = Chest("piece_chest_wood", new Vector3(3, 0, 0), 5);
        // No candidates at all is raised to one.
        using (Set(Configuration.MaximumCandidateContainers, 0)) Assert.Equal(Tuple.Create(2, ""), Send(Wants(2))[0]);
        // 5 minus the 2 taken leaves 3.
        Assert.Equal(3, Wood(near));
    }
}
