/*
 * Harmony patches let an optional agriculture module plant from the player's bag together with a
 * reserved build store. Each patch is applied only when the module's seed service type resolves,
 * and it acts only for the local player once the inventory network is ready. The planting prefix
 * limits the batch to what the sources can cover, reserves any shortfall, then reruns the original
 * batch inside a reserved run. The source patches make the reserved store a valid, current source
 * only while a craft is active, and the preview patch counts stock in nearby containers.
 */
namespace RunicCrafting.Integration;
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;
using HarmonyLib;using RunicAutomation.Operations;using RunicCrafting.Domain;using UnityEngine;
[HarmonyPatch] internal static class AgricultureAuthorityCompatibility
{
    static bool Prepare()=>Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",false)is not null;
    static IEnumerable<MethodBase> TargetMethods(){var r=Type.GetType("RunicAgriculture.Integration.AgricultureRuntime, RunicAgriculture",false);var m=r==null?null:AccessTools.Method(r,"ExecuteBatch");if(m!=null)yield return m;}
    static bool Prefix(object __instance,MethodBase __originalMethod,Player player,Piece piece,string expectedCropId,IReadOnlyList<Vector3>requested,Quaternion rotation,ref int __result)
    {
        if(!InventoryOperationNetwork.Ready||AuthorityCraftExecution.Active||player!=Player.m_localPlayer||piece==null||player.NoCostCheat()||ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())||requested.Count==0)return true;
        // Each requirement uses its level-0 amount with a floor of 1, and items whose resource id
        // resolves empty are dropped.
        var amounts=(piece.m_resources??Array.Empty<Piece.Requirement>()).Where(r=>r?.m_resItem!=null).Select(r=>new MaterialRequirement(ValheimReflection.ResourceId(r.m_resItem),Math.Max(1,r.GetAmount(0)))).Where(r=>!string.IsNullOrEmpty(r.ResourceId)).ToArray();
        var reserved=AuthorityBuildingExecution.Materials(player);
        // When the bag alone covers the whole batch, the original runs unchanged; for example, 1
        // seed per plant at 5 positions needs 5 seeds.
        if(amounts.All(r=>ValheimReflection.CountRequirementItems(player.GetInventory(),r.ResourceId)>=(long)r.Quantity*requested.Count))return true;
        // The result is zeroed first, so a busy escrow skips the original and reports no
        // plantings.
        __result=0;if(CharacterOperationEscrow.Busy)return false;
        var service=Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",true);
        int available=(int)AccessTools.Method(service,"AvailablePlantings").Invoke(null,new object[]{player,piece,Configuration.SafeStationlessBuildRange});
        // AvailablePlantings is itself replaced by the preview patch below, so this cap counts
        // nearby container stock; a cap of zero hands control back to the original.
        int count=Math.Min(requested.Count,available);if(count<=0)return true;
        // The checked product throws on overflow instead of wrapping; for example, 2 seeds per
        // plant over 3 plantings reserves 6.
        var total=amounts.Select(r=>new MaterialRequirement(r.ResourceId,checked(r.Quantity*count))).ToArray();var positions=requested.Take(count).ToArray();int completed=0;
        // The original batch is invoked by reflection on the same instance with the trimmed
        // positions, after its budget expiry field is set to zero; the replant memory is cleared
        // only when at least one crop was planted.
        Action run=()=>AuthorityBuildingExecution.RunReserved(player,()=>{AccessTools.Field(__instance.GetType(),"_seedBudgetExpiresAt")?.SetValue(__instance,0f);int result=(int)__originalMethod.Invoke(__instance,new object[]{player,piece,expectedCropId,positions,rotation});completed=result;if(result>0){var memory=AccessTools.Field(__instance.GetType(),"_replant")?.GetValue(__instance);if(memory!=null)AccessTools.Method(memory.GetType(),"Clear")?.Invoke(memory,null);}});
        // If the bag and the reserved store together already hold the totals, the run starts at
        // once; otherwise ReserveBuilding receives it as the callback.
        if(total.All(r=>ValheimReflection.CountRequirementItems(player.GetInventory(),r.ResourceId)+ValheimReflection.CountRequirementItems(reserved,r.ResourceId)>=r.Quantity))run();else AuthorityCraftExecution.ReserveBuilding(player,ZDOID.None,total,reserved,run);
        // The result is whatever the run recorded by the time ReserveBuilding returned, and stays
        // 0 if the run has not executed.
        __result=completed;return false;
    }
}

[HarmonyPatch] internal static class AgricultureReservedSources
{
    static Type Service=>Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",false);
    static bool Prepare()=>Service is not null;
    static MethodBase TargetMethod()=>AccessTools.Method(Service,"ResolveSources");
    static bool Prefix(Player player,ref object __result)
    {
        if(!InventoryOperationNetwork.Ready||player!=Player.m_localPlayer)return true;
        // The whole source list is rebuilt: the bag always comes first, with no container, an
        // empty id and zero distance.
        var type=Service.GetNestedType("ResourceSource",BindingFlags.NonPublic|BindingFlags.Public)!;var list=(System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        var ctor=AccessTools.Constructor(type,new[]{typeof(Inventory),typeof(Container),typeof(ZDOID),typeof(float)},false);list.Add(ctor.Invoke(new object?[]{player.GetInventory(),null,ZDOID.None,0f}));
        // The reserved store counts as a source only while an authority craft is active.
        if(AuthorityCraftExecution.Active)list.Add(ctor.Invoke(new object?[]{AuthorityBuildingExecution.Materials(player),null,ZDOID.None,0f}));
        __result=list;return false;
    }
}

[HarmonyPatch] internal static class AgricultureReservedSourceAuthority
{
    static Type Service=>Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",false);
    static bool Prepare()=>Service is not null;
    static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(Service,"SourceIsCurrent");yield return AccessTools.Method(Service,"SourceAuthorityStillCurrent");}
    /// <summary>
    /// Only a source backed by the reserved store is judged here; it stays current while a craft is
    /// active and the player is alive, and every other source goes to the original check.
    /// </summary>
    static bool Prefix(object __0,Player player,ref bool __result){if(!InventoryOperationNetwork.Ready||player!=Player.m_localPlayer)return true;if(AccessTools.Property(__0.GetType(),"Inventory").GetValue(__0) as Inventory!=AuthorityBuildingExecution.Materials(player))return true;__result=AuthorityCraftExecution.Active&&!player.IsDead();return false;}
}

[HarmonyPatch] internal static class AgricultureAuthorityPreview
{
    static bool Prepare()=>Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",false)is not null;
    static IEnumerable<MethodBase> TargetMethods(){var t=Type.GetType("RunicAgriculture.Integration.NearbySeedResourceService, RunicAgriculture",false);var m=t==null?null:AccessTools.Method(t,"AvailablePlantings");if(m!=null)yield return m;}
    static bool Prefix(Player player,Piece piece,float rangeMeters,ref int __result)
    {
        if(!InventoryOperationNetwork.Ready||player!=Player.m_localPlayer||piece==null)return true;
        var amounts=(piece.m_resources??Array.Empty<Piece.Requirement>()).Where(r=>r?.m_resItem!=null).Select(r=>new MaterialRequirement(ValheimReflection.ResourceId(r.m_resItem),Math.Max(1,r.GetAmount(0)))).Where(r=>!string.IsNullOrEmpty(r.ResourceId)).ToArray();
        // The search range is capped at the stationless build range.
        var source=new ContainerQueryRuntime(new WorkshopAccessRuntime()).ResolveSources(player,null,player.transform.position,Math.Min(rangeMeters,Configuration.SafeStationlessBuildRange),amounts,"runic.crafting.agriculture-preview",true,out var _,false,true);
        var snapshots=source.Select(s=>s.Snapshot()).ToArray();
        // The count is the smallest whole number of plantings any material allows; for example, 7
        // seeds at 2 per plant gives 3, and a piece with no requirements gives int.MaxValue.
        __result=amounts.Length==0?int.MaxValue:amounts.Min(r=>(int)Math.Min(int.MaxValue,snapshots.Sum(s=>s.Available(r.ResourceId))/r.Quantity));
        return false;
    }
}
