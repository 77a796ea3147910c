/*
 * Routes tamed-animal feeding on managed world drops through the shared operation system instead
 * of removing the item locally. A transpiler swaps the RemoveOne call inside
 * MonsterAI.UpdateConsumeItem for Remove, which submits an operation carrying the animal and food
 * ids. Plan then checks ownership, diet and range, and consumes one unit of the drop. Eating
 * effects run only when the completion callback reports a commit. A per-animal pending set held in
 * SharedState keeps one request in flight per animal, and a prefix makes direct RemoveOne calls on
 * managed drops fail.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace RunicAutomation.Operations;

internal static class ManagedAnimalConsumption
{
    private const string Kind = "inventory.animal-consume.v1";
    /// <summary>
    /// Holds the ids of animals with an operation in flight. An id leaves the set when its
    /// operation completes or when sending fails.
    /// </summary>
    private static HashSet<ZDOID> Pending => SharedState.Get("operations.animal-consume.pending.v1", () => new HashSet<ZDOID>());
    internal static void Clear() => Pending.Clear();
    internal static void Register() => SharedOperationHost.RegisterBackground(Kind, (_, _) => null, Plan, false);

    /// <summary>
    /// Returns one consume entry for a single unit of the food drop, plus an empty result payload.
    /// Rejection exceptions stop the operation. The deferred exception is raised when the drop's
    /// value cannot be read yet.
    /// </summary>
    private static System.Tuple<System.Tuple<string, byte[], byte[]>[], byte[]> Plan(
        string actor,
        byte[] bytes,
        System.Func<string, byte[]> read)
    {
        var packet = new ZPackage(bytes);
        var animalId = packet.ReadZDOID();
        var foodId = packet.ReadZDOID();
        OperationPacket.End(packet);
        var animal = ZDOMan.instance.GetZDO(animalId);
        var foodZdo = ZDOMan.instance.GetZDO(foodId);
        if (animal == null || !ManagedWorldDrops.Managed(foodZdo))
            throw new OperationRejectedException("animal-or-food-unavailable");
        // An animal-scoped actor is accepted only if this session owns the animal's ZDO and the
        // actor names that same animal.
        var owned = animal.GetOwner() == ZDOMan.GetSessionID() &&
            actor == "server-animal:" + animal.m_uid;
        // Otherwise the actor must map to a player principal. That principal must be either the
        // local player on the owning session or a connected peer whose uid owns the animal.
        if (!owned && NetworkInventoryAccess.TryPosition(actor, out var principal, out _))
            owned = ((Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == principal &&
                animal.GetOwner() == ZDOMan.GetSessionID()) || System.Linq.Enumerable.Any(ZNet.instance.GetPeers(),
                    p => NetworkInventoryAccess.TryPeerPrincipal(p, out var candidate, out _) &&
                    candidate == principal && p.m_uid == animal.GetOwner()));
        var ai = ZNetScene.instance.GetPrefab(animal.GetPrefab())?.GetComponent<MonsterAI>();
        var food = ZNetScene.instance.GetPrefab(foodZdo.GetPrefab())?.GetComponent<ItemDrop>();
        // Diet is matched by shared item name. Range is compared squared with two units of slack:
        // with m_consumeRange 2 the limit is 16, so food 4 units away passes and food 4.1 units
        // away is rejected.
        if (!owned || ai == null || food == null ||
            !System.Linq.Enumerable.Any(ai.m_consumeItems, candidate => candidate != null &&
                candidate.m_itemData.m_shared.m_name == food.m_itemData.m_shared.m_name) ||
            (animal.GetPosition() - foodZdo.GetPosition()).sqrMagnitude >
            (ai.m_consumeRange + 2) * (ai.m_consumeRange + 2)) throw new OperationRejectedException("animal-cannot-consume-food");
        var value = ManagedWorldDrops.Read(foodZdo);
        if (value == null) throw new OperationDeferredException("food-enrollment-pending");
        return System.Tuple.Create(new[] { ManagedWorldDrops.Consume(foodZdo, value, 1) }, System.Array.Empty<byte>());
    }
    internal static bool Remove(ItemDrop item, MonsterAI ai, Humanoid humanoid)
    {
        var foodView = item?.GetComponent<ZNetView>();
        // Unmanaged food keeps the normal single-unit removal, which the prefix below lets
        // through.
        if (!ManagedWorldDrops.Managed(foodView?.GetZDO())) return item.RemoveOne();
        var animalView = ai.GetComponent<ZNetView>();
        if (!InventoryOperationNetwork.Ready || animalView == null ||
            !animalView.IsValid() || !animalView.IsOwner()) return false;
        var animalId = animalView.GetZDO().m_uid;
        // A second request for the same animal returns false until the first one completes.
        if (!Pending.Add(animalId)) return false;
        // Captured now so the callback still has an item to report if the drop is gone by then.
        var foodPrefab = item.m_itemData.m_dropPrefab.GetComponent<ItemDrop>();
        var body = new ZPackage();
        body.Write(animalId);
        body.Write(foodView.GetZDO().m_uid);
        // Runs on completion with any status. The effects, the consume animation and clearing the
        // target happen only for a committed operation while this session still owns the animal.
        System.Action<int, string, byte[]> complete = (status, _, _) =>
        {
            Pending.Remove(animalId);
            if (status != (int)OperationStatus.Committed || ai == null || humanoid == null ||
                !animalView.IsValid() || !animalView.IsOwner()) return;
            ai.m_onConsumedItem?.Invoke(item != null ? item : foodPrefab);
            humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null);
            ((ZSyncAnimation)AccessTools.Field(typeof(BaseAI), "m_animator").GetValue(ai)).SetTrigger("consume");
            AccessTools.Field(typeof(MonsterAI), "m_consumeTarget").SetValue(ai, null);
        };
        var world = ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var operationId = System.Guid.NewGuid().ToString("N");
        // A server with no local player submits in-process under the animal-scoped actor that Plan
        // accepts. Any status other than Accepted is final, so the callback runs at once to clear
        // the pending entry.
        if (ZNet.instance.IsServer() && Player.m_localPlayer == null)
        {
            var started = SharedOperationHost.Submit(world, "server-animal:" + animalId, operationId,
                Kind, body.GetArray(), complete);
            if (started.Item1 != (int)OperationStatus.Accepted) complete(started.Item1, started.Item2, started.Item3);
        }
        else if (!InventoryOperationNetwork.Send(world, operationId, Kind, body.GetArray(), complete))
            Pending.Remove(animalId);
        // Managed food is never reported as removed here; the outcome arrives through the
        // callback.
        return false;
    }
}
[HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
internal static class ManagedAnimalMeal
{
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Each RemoveOne call leaves its ItemDrop on the stack. Loading this (the MonsterAI)
            // and the first argument supplies the other two parameters of Remove, whose bool
            // result replaces RemoveOne's.
            if (instruction.Calls(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.RemoveOne))))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(ManagedAnimalConsumption), nameof(ManagedAnimalConsumption.Remove)));
            }
            else yield return instruction;
        }
    }
}
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.RemoveOne))]
internal static class ManagedOutputRemoveOne
{
    /// <summary>
    /// Skipping the original with a false result stops managed drops from being removed by any
    /// direct RemoveOne call.
    /// </summary>
    private static bool Prefix(ItemDrop __instance, ref bool __result)
    {
        if (!ManagedWorldDrops.Managed(__instance.GetComponent<ZNetView>()?.GetZDO())) return true;
        __result = false;
        return false;
    }
}
