/*
 * The client's view of the materials near a point: the accessible containers that the server's
 * planner would consider (same candidate order and limits, drawer list and access rules), each read
 * from its replicated item bytes as a countable source. Preview queries are kept briefly in
 * UiPreviewCache. WorkshopAccessRuntime judges whether an actor may use a station and draw its local
 * materials, on the server for an actor id and on a client for the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting.Integration;

internal sealed class ContainerQueryRuntime
{
    readonly WorkshopAccessRuntime access;
    internal ContainerQueryRuntime(WorkshopAccessRuntime access) { this.access = access; }

    /// <summary>
    /// With requireStation, nothing is returned unless the station may be used as the server's
    /// Scope would check it. With includePlayer, the player's own inventory comes first. reason is
    /// the first denial met, or null.
    /// </summary>
    internal IReadOnlyList<IMutableMaterialSource> ResolveSources(Player player, ZDO station, Vector3 origin, float range, IReadOnlyList<MaterialRequirement> requirements, string purpose, bool preview, out string reason, bool requireStation, bool includePlayer)
    {
        string[] ids = requirements.Select(r => r.ResourceId).Distinct(StringComparer.Ordinal).ToArray();
        string key = preview ? string.Join("|", purpose, player.GetPlayerID(), station?.m_uid.ToString(), (int)origin.x, (int)origin.y, (int)origin.z, range, requireStation, includePlayer, string.Join(",", ids)) : null;
        if (key != null && UiPreviewCache.TryGet(key, out var cached, out reason)) return cached;
        var sources = new List<IMutableMaterialSource>(); reason = null;
        if (includePlayer) sources.Add(new ValheimMaterialSource("valheim.player:" + player.GetPlayerID(), player.GetInventory(), MaterialSourceKind.PlayerInventory, 0, ids, () => player == Player.m_localPlayer));
        foreach (var action in requireStation ? new[] { WorkshopAction.StationUse, WorkshopAction.LocalMaterialUse } : Array.Empty<WorkshopAction>())
        {
            var decision = station == null ? new WorkshopAccessRuntime.Decision { ReasonCode = "station-unavailable" } : access.Evaluate(station, player, action);
            if (!decision.Allowed) { reason = decision.ReasonCode; CraftingDiagnostics.TraceAction(purpose, "denied", reason); return sources; }
        }
        Vector3 position = player.transform.position; int containers = 0;
        foreach (var zdo in AuthorityMaterials.Candidates(origin, range))
        {
            var descriptor = NetworkInventoryAccess.Descriptor(zdo); bool drawer = ManagedDrawerInventory.IsDrawer(descriptor);
            if (!NetworkInventoryAccess.CanAccessPrincipal(player.GetPlayerID(), position, zdo, Math.Min(100f, range + Vector3.Distance(origin, position)), Configuration.RequireWardAccess.Value, Configuration.ExcludePersonalContainers.Value, out string denied)) { reason ??= denied; continue; }
            byte[] items = drawer ? ManagedDrawerInventory.ReadNative(zdo) : zdo.GetByteArray(ZDOVars.s_items, null);
            if (items == null) continue;
            sources.Add(new ValheimMaterialSource("valheim.zdo:" + zdo.m_uid, NativeChestInterop.LoadFlexible(items, drawer ? 1 : descriptor.m_width, drawer ? 1 : descriptor.m_height), MaterialSourceKind.NearbyContainer, ++containers, ids, () => true));
            if (containers >= Configuration.SafeMaximumReturned) break;
        }
        if (key != null) UiPreviewCache.Store(key, sources, reason);
        return sources;
    }
}

internal sealed class WorkshopAccessRuntime
{
    internal sealed class Decision { internal bool Allowed; internal string ReasonCode; }

    internal static Decision EvaluateAuthority(ZDO station, string actor, WorkshopAction action) =>
        NetworkInventoryAccess.TryPosition(actor, out long principal, out _) ? Decide(station, principal, action) : new Decision { ReasonCode = "actor-unavailable" };

    internal Decision Evaluate(ZDO station, Player player, WorkshopAction action) => Decide(station, player.GetPlayerID(), action);

    /// <summary>
    /// A ward that does not admit the actor bars using the station; drawing its local materials is
    /// barred by it too when RequireWardAccess is on.
    /// </summary>
    static Decision Decide(ZDO station, long principal, WorkshopAction action) =>
        (action == WorkshopAction.StationUse || Configuration.RequireWardAccess.Value) && !NetworkInventoryAccess.WardAllows(station.GetPosition(), principal)
            ? new Decision { ReasonCode = action == WorkshopAction.StationUse ? "station-ward-denied" : "material-ward-denied" }
            : new Decision { Allowed = true };
}

/// <summary>
/// Holds the last preview query for one second, so a preview redrawn every frame does not scan the
/// world every frame.
/// </summary>
internal static class UiPreviewCache
{
    static string key;
    static float expires;
    static IReadOnlyList<IMutableMaterialSource> sources;
    static string reason;

    internal static bool TryGet(string query, out IReadOnlyList<IMutableMaterialSource> found, out string denied)
    {
        bool hit = query == key && Time.realtimeSinceStartup < expires;
        found = hit ? sources : null; denied = hit ? reason : null;
        return hit;
    }

    internal static void Store(string query, IReadOnlyList<IMutableMaterialSource> found, string denied)
    {
        key = query; expires = Time.realtimeSinceStartup + 1f; sources = found; reason = denied;
    }

    internal static void Invalidate() { key = null; sources = null; reason = null; }
}
