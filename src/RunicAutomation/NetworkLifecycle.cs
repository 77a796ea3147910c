/*
 * Hooks the game's network lifecycle to run and reset inventory operations. It also lets a client
 * confirm with the server that its copy of a chest's item bytes matches before it changes them.
 * The network start postfix registers two components, and the network destroy postfix clears many
 * static stores and ends the mutation session. The per-frame postfix ticks components in a fixed
 * order, but stops after the first one until the operation network reports ready. Loading
 * character data clears the escrow, and once ready each deserialized object is projected through
 * the chest ledger and world drops. The barrier keeps one pending check per object id, sends a
 * request, and treats a matching server reply as accepted for three seconds, during which Ready
 * confirms once and then forgets the check.
 */
#nullable disable
using System;
using System.Collections.Generic;
using RunicAutomation.Operations;
using UnityEngine;

namespace RunicAutomation
{
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Start")]
    internal static class RegisterSnapshotProtocol
    {
        private static void Postfix()
        {
            ManagedDrawerInteraction.Register();
            ServerSnapshotBarrier.Register();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class EndWorld
    {
        private static void Postfix()
        {
            InventoryOperationNetwork.Clear();
            ManagedChestLedger.Clear();
            CharacterOperationEscrow.Clear();
            NativeChestInterop.Clear();
            InventoryWorldLifecycle.Clear();
            WorldInventoryOrigin.Clear();
            ManagedWorldDrops.Clear();
            ManagedDrawerRetrieval.Clear();
            ManagedAnimalConsumption.Clear();
            ContainerAuthority.Clear();
            ServerSnapshotBarrier.Clear();
            // The session ends only after every store above has been cleared.
            MutationGate.EndSession();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")]
    internal static class InventoryOperationLoop
    {
        /// <summary>
        /// Keeps the text of the last logged exception, so a failure that repeats every frame
        /// reaches the Unity log once until a different one occurs; Report still receives every
        /// occurrence.
        /// </summary>
        private static string lastFailure;

        private static void Postfix()
        {
            try
            {
            InventoryOperationNetwork.Tick();
            // The remaining components tick only on frames where Ready is true after
            // InventoryOperationNetwork.Tick has run first.
            if (!InventoryOperationNetwork.Ready) return;
            ManagedChestLedger.Tick();
            NativeChestInterop.Tick();
            CharacterOperationEscrow.Tick();
            ManagedWorldDrops.Tick();
            WorldInventoryOrigin.Tick();
            InventoryWorldLifecycle.Tick();
            }
            catch (Exception exception)
            {
                // An exception from any tick skips the ticks after it for that frame, but it is
                // caught so the game's update keeps running.
                string text = exception.ToString();
                if (lastFailure != text)
                {
                    lastFailure = text;
                    Debug.LogError($"Runic inventory operation update failed: {text}");
                }

                MutationGate.Report("inventory operation update: " + exception);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
    internal static class ReloadCharacterOperation
    {
        private static void Postfix()
        {
            CharacterOperationEscrow.Clear();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class PreserveManagedChestProjection
    {
        private static void Postfix(ZDO __instance)
        {
            // Projection is skipped entirely until the operation network is ready.
            if (!InventoryOperationNetwork.Ready) return;

            try
            {
                ManagedChestLedger.Project(__instance);
                ManagedWorldDrops.Project(__instance);
            }
            catch (Exception failure)
            {
                MutationGate.Report("inventory projection reconciliation: " + failure);
            }
        }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it, and its
    /// message always carries the inspection prefix.
    /// </summary>
    public sealed class MutationIndeterminateException : InvalidOperationException
    {
        public MutationIndeterminateException(string detail, Exception inner = null)
            : base("Inventory recovery needs inspection: " + detail, inner) { }
    }

    internal static class ServerSnapshotBarrier
    {
        /// <summary>
        /// One pending confirmation per object: the nonce, revisions and digest that were sent,
        /// Retry as the earliest time another request may go out, and AcceptedUntil as the moment a
        /// matching reply stops counting, which is zero until a reply arrives.
        /// </summary>
        private sealed class Check
        {
            public string Nonce;
            public string Digest;
            public int OwnerRevision;
            public uint DataRevision;
            public float Retry;
            public float AcceptedUntil;
        }

        private const string RequestRpc = "RunicAutomation_SnapshotCheck_v2";
        private const string ReplyRpc = "RunicAutomation_SnapshotAck_v2";
        /// <summary>
        /// Checks is used on the client; Requests is used on the server and maps "sender:id" to the
        /// time before which repeat requests are ignored.
        /// </summary>
        private static readonly Dictionary<ZDOID, Check> Checks = new();
        private static readonly Dictionary<string, float> Requests = new();
        private static ZRoutedRpc Registered;
        /// <summary>
        /// Frame and Sent together limit outgoing requests to 32 per frame across all chests.
        /// </summary>
        private static int Frame = -1;
        private static int Sent;

        internal static void Register()
        {
            // Registration is tied to the current ZRoutedRpc instance, so a new instance gets the
            // handlers again, while repeated calls on the same instance do nothing.
            if (ZRoutedRpc.instance == null || Registered == ZRoutedRpc.instance) return;
            Registered = ZRoutedRpc.instance;
            Registered.Register<ZPackage>(RequestRpc, ReceiveRequest);
            Registered.Register<ZPackage>(ReplyRpc, ReceiveReply);
        }

        internal static void Clear()
        {
            Checks.Clear();
            Requests.Clear();
            Registered = null;
            Frame = -1;
            Sent = 0;
        }

        internal static void Remove(ZDOID id) => Checks.Remove(id);

        /// <summary>
        /// Hashes the raw item bytes with SHA-256 and returns them as Base64, always 44 characters;
        /// absent or empty items give null, which makes Ready return false.
        /// </summary>
        private static string Digest(ZDO zdo)
        {
            byte[] items = zdo.GetByteArray(ZDOVars.s_items);
            if (items == null || items.Length == 0) return null;
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha256.ComputeHash(items));
        }

        // Returns true only for the nonce request exchanged with the current server peer, after the
        // live client reload, while owner/revision/snapshot bytes remain unchanged.
        internal static bool Ready(Container chest, string nonce, Func<Container, bool> refresh)
        {
            Register();
            ZNet network = ZNet.instance;
            ZNetView view = ContainerAuthority.View(chest);
            ZDO zdo = view?.GetZDO();
            // Only a client that has a server peer, owns the chest's object and may write to it
            // can be confirmed; anything else returns false without sending.
            if (network == null || network.IsServer() || Registered == null ||
                network.GetServerPeer() == null || zdo == null || !view.IsOwner() ||
                !ContainerAuthority.Writable(chest, false)) return false;
            string digest = Digest(zdo);
            if (digest == null) return false;

            if (!Checks.TryGetValue(zdo.m_uid, out Check check))
            {
                // At most 16384 objects are tracked; a new one past that is refused, while tracked
                // ones still proceed.
                if (Checks.Count >= 16384) return false;
                Checks[zdo.m_uid] = check = new Check();
            }

            float now = Time.realtimeSinceStartup;
            // Confirmation needs the nonce passed now to be the one sent, unchanged revisions and
            // digest, and an accepted reply less than three seconds old.
            if (check.Nonce == nonce && check.OwnerRevision == zdo.OwnerRevision &&
                check.DataRevision == zdo.DataRevision && check.Digest == digest && now < check.AcceptedUntil)
            {
                if (!refresh(chest)) return false;
                // Everything is re-read after refresh, so a refresh that changes ownership, the
                // object or the items makes confirmation fail.
                if (!view.IsValid() || !view.IsOwner() || zdo != view.GetZDO() ||
                    !ContainerAuthority.Writable(chest, false) || check.OwnerRevision != zdo.OwnerRevision ||
                    check.DataRevision != zdo.DataRevision || check.Digest != Digest(zdo)) return false;
                MutationGate.Report("authority server-snapshot-confirmed; endpoint=" + zdo.m_uid +
                                    "; ownerRevision=" + zdo.OwnerRevision + "; dataRevision=" +
                                    zdo.DataRevision);
                // Removing the check makes each confirmation single-use; the next call sends a
                // fresh request.
                Checks.Remove(zdo.m_uid);
                return true;
            }

            // Requests for one object are spaced three seconds apart: if one is sent at 10.0,
            // calls before 13.0 return false unless a reply has already confirmed.
            if (now < check.Retry) return false;
            // Sent is reset on the first call in a new frame.
            if (Frame != Time.frameCount)
            {
                Frame = Time.frameCount;
                Sent = 0;
            }
            if (Sent >= 32) return false;
            Sent++;
            check.Nonce = nonce;
            check.OwnerRevision = zdo.OwnerRevision;
            check.DataRevision = zdo.DataRevision;
            check.Digest = digest;
            // A new request cancels any earlier acceptance, so an old reply cannot confirm the new
            // state.
            check.AcceptedUntil = 0f;
            check.Retry = now + 3f;
            ZPackage package = Pack(zdo.m_uid, check);
            Registered.InvokeRoutedRPC(network.GetServerPeer().m_uid, RequestRpc, package);
            MutationGate.Report("authority server-snapshot-requested; endpoint=" + zdo.m_uid);
            // Sending always returns false, so the caller must call again with the same nonce
            // after the reply arrives.
            return false;
        }

        /// <summary>
        /// Field order here must match the order Read uses.
        /// </summary>
        private static ZPackage Pack(ZDOID id, Check check)
        {
            var package = new ZPackage();
            package.Write(id);
            package.Write(check.Nonce);
            package.Write(check.OwnerRevision);
            package.Write(check.DataRevision);
            package.Write(check.Digest);
            return package;
        }

        private static bool Read(ZPackage package, out ZDOID id, out Check check)
        {
            id = ZDOID.None;
            check = null;
            // Oversized packages are rejected before any field is read.
            if (package == null || package.Size() > 256) return false;
            id = package.ReadZDOID();
            string nonce = package.ReadString();
            int owner = package.ReadInt();
            uint data = package.ReadUInt();
            string digest = package.ReadString();
            // The nonce must parse as a 32-digit Guid in "N" form, the owner revision must fit in
            // a ushort, and the digest must be 44 characters as Digest produces.
            if (id.IsNone() || nonce.Length != 32 ||
                !Guid.TryParseExact(nonce, "N", out Guid parsed) || parsed == Guid.Empty ||
                owner < 0 || owner > ushort.MaxValue || digest.Length != 44) return false;
            check = new Check { Nonce = nonce, OwnerRevision = owner, DataRevision = data, Digest = digest };
            return true;
        }

        private static void ReceiveRequest(long sender, ZPackage package)
        {
            try
            {
                // The server ignores requests from unknown peers, while a mutation is current, or
                // when the package is malformed.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == 0L ||
                    ZNet.instance.GetPeer(sender) == null || MutationGate.Current != null ||
                    !Read(package, out ZDOID id, out Check check)) return;
                // Each sender and object pair gets one request per two seconds; when the table is
                // full, expired entries are purged first, and the request is dropped if it is
                // still full.
                string limiter = sender + ":" + id;
                float now = Time.realtimeSinceStartup;
                if (Requests.TryGetValue(limiter, out float retry) && now < retry) return;
                if (Requests.Count >= 16384)
                {
                    var expired = new List<string>();
                    foreach (KeyValuePair<string, float> item in Requests)
                        if (now >= item.Value) expired.Add(item.Key);
                    foreach (string key in expired) Requests.Remove(key);
                    if (Requests.Count >= 16384) return;
                }
                Requests[limiter] = now + 2f;

                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                // The server answers only if the sender owns the object at the same owner
                // revision, the object is not in use, and neither block applies.
                if (zdo == null || zdo.GetOwner() != sender || zdo.OwnerRevision != check.OwnerRevision ||
                    zdo.GetInt(ZDOVars.s_inUse, 0) != 0 || MutationGate.IsBlocked(id) ||
                    MutationGate.IsBlocked("valheim.zdo:" + id)) return;
                // When the data differs, the server pushes its copy of the object to the sender
                // instead of replying, so a later request can match.
                if (zdo.DataRevision != check.DataRevision || Digest(zdo) != check.Digest)
                {
                    ZDOMan.instance.ForceSendZDO(sender, id);
                    return;
                }

                // The reply echoes the request's fields unchanged.
                Registered.InvokeRoutedRPC(sender, ReplyRpc, Pack(id, check));
            }
            catch (Exception exception)
            {
                MutationGate.Report("snapshot check deferred: " + exception.Message);
            }
        }

        private static void ReceiveReply(long sender, ZPackage package)
        {
            try
            {
                // The client accepts only replies from its server peer whose fields all match the
                // pending check, so replies to an older nonce or state are ignored.
                if (ZNet.instance == null || ZNet.instance.IsServer() ||
                    ZNet.instance.GetServerPeer()?.m_uid != sender ||
                    !Read(package, out ZDOID id, out Check reply) ||
                    !Checks.TryGetValue(id, out Check pending) || pending.Nonce != reply.Nonce ||
                    pending.OwnerRevision != reply.OwnerRevision ||
                    pending.DataRevision != reply.DataRevision || pending.Digest != reply.Digest) return;
                // Ready must be called again within three seconds to use this acceptance.
                pending.AcceptedUntil = Time.realtimeSinceStartup + 3f;
            }
            catch (Exception exception)
            {
                MutationGate.Report("snapshot confirmation deferred: " + exception.Message);
            }
        }
    }
}
