/*
 * Defers removal of managed inventory objects until a shared operation retires them, and keeps
 * matching building pieces from dropping resources twice. When the server is about to destroy a
 * tracked object, the object is queued with its token and a snapshot. Each tick sends a few queued
 * items to the shared operation host. Plan marks the chest image retired, and a committed result
 * finishes the destruction. Every public entry forwards through one delegate table kept in
 * SharedState, so every caller reaching that key drives the same Lifecycle queue.
 */
using System.Globalization;
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
namespace RunicAutomation.Operations
{
    internal static class InventoryWorldLifecycle
    {
        const string Kind="inventory.retire-chest.v2";
        /// <summary>
        /// The table is looked up by key, and the factory builds a new Lifecycle only for the
        /// SharedState.Get call that creates it; all routes below close over that single instance's
        /// fields.
        /// </summary>
        static Dictionary<string,Delegate> Routes=>SharedState.Get("operations.lifecycle.v2",()=>new Lifecycle().Routes());
        internal static void Tick(){((Action)Routes["tick"])(); RetiredChestContents.Tick();}
        internal static void Clear(){((Action)Routes["clear"])(); RetiredChestContents.Clear();}
        internal static bool BeforeDestroyed(ZDOID id)=>((Func<ZDOID,bool>)Routes["destroy"])(id);
        /// <summary>
        /// The identity delegate returns null for objects the adapter does not own; otherwise it
        /// returns (operation kind, token). The recover action runs once during the next tick's
        /// recovery pass.
        /// </summary>
        internal static void RegisterAdapter(string name,Func<ZDO,Tuple<string,string>> identity,Action recover)=>((Action<string,Func<ZDO,Tuple<string,string>>,Action>)Routes["adapter"])(name,identity,recover);
        internal static void RegisterRemovalSnapshot(string name,Func<ZDO,byte[]> capture)=>((Action<string,Func<ZDO,byte[]>>)Routes["snapshot-adapter"])(name,capture);
        internal static byte[] PendingSnapshot(string kind,string token)=>((Func<string,string,byte[]>)Routes["pending-snapshot"])(kind,token);
        internal static bool RemovalPending(string kind,string token)=>((Func<string,string,bool>)Routes["removal-pending"])(kind,token);
        internal static bool ChestRemovalPending(string token)=>RemovalPending(Kind,token);
        internal static bool Managed(ZDO zdo)=>((Func<ZDO,bool>)Routes["managed"])(zdo);
        /// <summary>
        /// The first assembly to read this under SharedState.Sync records its full name as owner,
        /// and afterwards only that assembly gets true; Prepare uses this so only one copy of the
        /// drop patch is applied.
        /// </summary>
        internal static bool OwnsPatches{get{var owners=SharedState.Get("operations.lifecycle.patch-owner.v1",()=>new Dictionary<string,string>()); string assembly=typeof(InventoryWorldLifecycle).Assembly.FullName; lock(SharedState.Sync){if(!owners.TryGetValue("owner",out var owner))owners["owner"]=owner=assembly; return owner==assembly;}}}
        internal static void RecoverRemoved(ZDOID id,string kind,string token)=>((Action<ZDOID,string,string>)Routes["recover"])(id,kind,token);
        internal static ZDO PendingObject(string kind,string token)=>((Func<string,string,ZDO>)Routes["pending-object"])(kind,token);
        /// <summary>
        /// This queues a chest already marked as recovered, with this file's own operation kind.
        /// </summary>
        internal static void RetireMissingChest(ZDOID id,string token)=>RecoverRemoved(id,Kind,token);
        /// <summary>
        /// OperationKind defaults to the chest kind, so entries created without it are handled by
        /// Plan below. NativeRecord is filled only when the typed snapshot throws.
        /// </summary>
        sealed class Pending{internal string Token;internal bool Submitted,Recovered;internal string OperationKind=Kind;internal byte[] NativeSnapshot,NativeRecord;}
        sealed class Lifecycle{
            readonly Dictionary<ZDOID,Pending> pending=new Dictionary<ZDOID,Pending>();
            readonly Dictionary<string,Tuple<Func<ZDO,Tuple<string,string>>,Action>> adapters=new Dictionary<string,Tuple<Func<ZDO,Tuple<string,string>>,Action>>();
            readonly Dictionary<string,Func<ZDO,byte[]>> snapshots=new Dictionary<string,Func<ZDO,byte[]>>();
            /// <summary>
            /// completing is true only while a committed result re-runs destruction, so
            /// BeforeDestroyed lets that call through without queuing it again.
            /// </summary>
            bool completing,registered,recovered;
            internal Dictionary<string,Delegate> Routes()=>new Dictionary<string,Delegate>{
                ["tick"]=new Action(Tick),["clear"]=new Action(()=>{pending.Clear();completing=false;recovered=false;}),
                ["destroy"]=new Func<ZDOID,bool>(BeforeDestroyed),
                ["pending-object"]=new Func<string,string,ZDO>((kind,token)=>ZDOMan.instance?.GetZDO(pending.FirstOrDefault(p=>p.Value.OperationKind==kind&&p.Value.Token==token).Key)),["pending-snapshot"]=new Func<string,string,byte[]>((kind,token)=>pending.Values.FirstOrDefault(p=>p.OperationKind==kind&&p.Token==token)?.NativeSnapshot),["removal-pending"]=new Func<string,string,bool>((kind,token)=>pending.Values.Any(p=>p.OperationKind==kind&&p.Token==token)),
                ["managed"]=new Func<ZDO,bool>(zdo=>zdo!=null&&(ManagedChestLedger.Managed(zdo)||adapters.Values.Any(a=>a.Item1(zdo)!=null))),
                ["adapter"]=new Action<string,Func<ZDO,Tuple<string,string>>,Action>((name,identity,recover)=>adapters[name]=Tuple.Create(identity,recover)),
                ["snapshot-adapter"]=new Action<string,Func<ZDO,byte[]>>((name,capture)=>snapshots[name]=capture),
                ["recover"]=new Action<ZDOID,string,string>((id,kind,token)=>pending[id]=new Pending{Token=token,OperationKind=kind,Recovered=true})
            };

            /// <summary>
            /// This always returns true, so the Harmony prefix never stops the native destruction;
            /// it only records the object for a later retirement.
            /// </summary>
            bool BeforeDestroyed(ZDOID id)
            {
                if(completing||!InventoryOperationNetwork.Ready||ZNet.instance==null||!ZNet.instance.IsServer())return true;
                // Already-queued ids are not captured a second time, so the first snapshot is the
                // one kept.
                ZDO zdo=ZDOMan.instance.GetZDO(id); if(pending.ContainsKey(id)||zdo is null)return true;
                Pending item; Func<ZDO,byte[]> snapshot=null;
                if(ManagedChestLedger.Managed(zdo)){item=new Pending{Token=zdo.GetString(ManagedChestLedger.Marker,"")};snapshot=ManagedChestLedger.CaptureRemoval;}
                else{
                    // Adapters are tried in dictionary order, and the first one whose identity is
                    // non-null claims the object.
                    var adapter=adapters.Select(a=>Tuple.Create(a.Key,a.Value.Item1(zdo))).FirstOrDefault(x=>x.Item2!=null);
                    if(adapter==null)return true;
                    item=new Pending{OperationKind=adapter.Item2.Item1,Token=adapter.Item2.Item2};snapshots.TryGetValue(adapter.Item1,out snapshot);
                }
                pending.Add(id,item);
                // When the typed capture throws, a fallback record is written: version 1, id,
                // position, owner, owner revision, data revision, then the serialized ZDO bytes.
                // If that also fails, both errors are reported and the entry stays queued.
                try{item.NativeSnapshot=snapshot!=null?snapshot(zdo):null;}catch(Exception e){try{var pkg=new ZPackage();zdo.Serialize(pkg);var native=new ZPackage();native.Write(1);native.Write(id);native.Write(zdo.GetPosition());native.Write(zdo.GetOwner());native.Write((int)zdo.OwnerRevision);native.Write(zdo.DataRevision);native.Write(pkg.GetArray());item.NativeRecord=native.GetArray();}catch(Exception recordError){MutationGate.Report("Removed inventory native record capture failed: "+recordError.Message);}MutationGate.Report("Removed inventory retained for recovery; typed snapshot unavailable: "+e.Message);}
                return true;
            }
            void Tick()
            {
                if(!InventoryOperationNetwork.Ready||ZNet.instance==null||!ZNet.instance.IsServer())return;
                // The authorizer returns null, meaning allowed, only for the "world-destruction"
                // actor; any other actor gets a reason string.
                if(!registered){SharedOperationHost.Register(Kind,(actor,_)=>actor=="world-destruction"?null:"internal-world-operation-only",Plan);registered=true;}
                if(!recovered)
                {
                    // On the first tick after start or Clear, ledger chests already marked Retired
                    // are re-queued. Only ZDOs within 1 unit of the recorded position that carry
                    // the same token are matched.
                    foreach(var v in SharedOperationHost.Enumerate("chest:"))
                    {
                        var body=ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(v.Item2));
                        if(!body.Retired)continue;
                        foreach(ZDO z in NetworkInventoryAccess.Nearby(body.Position,1f).Where(z=>z.GetString(ManagedChestLedger.Marker,"")==body.Token))pending[z.m_uid]=new Pending{Token=body.Token,Recovered=true};
                    }
                    foreach(var a in adapters.Values)a.Item2();
                    recovered=true;
                }
                // At most 8 unsubmitted items go out per tick. ToArray copies them first because
                // observe may remove entries from pending while this loop runs.
                foreach(var item in pending.Where(p=>!p.Value.Submitted).Take(8).ToArray())
                {
                    var payload=new ZPackage();payload.Write(item.Value.Token);item.Value.Submitted=true;
                    // On Committed, the object is destroyed for real through the private
                    // HandleDestroyedZDO and a DestroyZDO RPC is broadcast, with completing
                    // guarding re-entry. On Denied or RecoveryPending, Submitted stays true, so
                    // the item is parked and reported. Any other status clears Submitted, so the
                    // item is retried on the next tick.
                    Action<int,string,byte[]> observe=(status,reason,_)=>{if(status==(int)OperationStatus.Committed){completing=true;try{if(ZDOMan.instance.GetZDO(item.Key)!=null)AccessTools.Method(typeof(ZDOMan),"HandleDestroyedZDO").Invoke(ZDOMan.instance,new object[]{item.Key});pending.Remove(item.Key);var d=new ZPackage();d.Write(1);d.Write(item.Key);ZRoutedRpc.instance.InvokeRoutedRPC(0L,"DestroyZDO",d);}finally{completing=false;}}else{bool needsRecovery=status==(int)OperationStatus.Denied||status==(int)OperationStatus.RecoveryPending;item.Value.Submitted=needsRecovery;if(needsRecovery)MutationGate.Report("Removed inventory needs recovery: "+reason);}};
                    var started=SharedOperationHost.Submit(ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),"world-destruction","retire:"+item.Value.Token,item.Value.OperationKind,payload.GetArray(),observe);
                    // A submission that is not Accepted right away delivers its status through
                    // observe at once, with the same handling as a later callback.
                    if(started.Item1!=(int)OperationStatus.Accepted)observe(started.Item1,started.Item2,started.Item3);
                }
            }
            Tuple<Tuple<string,byte[],byte[]>[],byte[]> Plan(string actor,byte[] payload,Func<string,byte[]>read)
            {
                var p=new ZPackage(payload);string token=p.ReadString();OperationPacket.End(p);
                // The token must be a 32-digit hex GUID, as written by the "N" format.
                if(!Guid.TryParseExact(token,"N",out _))throw new OperationRejectedException("invalid-chest-identity");
                string name="chest:"+token;
                byte[] current=read(name);
                // When the ledger no longer has the chest, it is rebuilt from the queued typed
                // snapshot. Without such a snapshot the operation is rejected rather than retiring
                // an unknown chest.
                if(current==null){byte[] snapshot=pending.Values.FirstOrDefault(p0=>p0.Token==token&&p0.OperationKind==Kind)?.NativeSnapshot;if(snapshot==null)throw new OperationRejectedException("destroyed-chest-snapshot-unavailable");current=SharedOperationHost.Import(name,snapshot);}
                var body=ManagedChestLedger.Image.Decode(FileOperationEndpoints.Inventory(current));
                // An already retired chest yields no writes, so a repeated submit after a restart
                // commits with nothing to change.
                if(body.Retired)return Tuple.Create(Array.Empty<Tuple<string,byte[],byte[]>>(),Array.Empty<byte>());
                // Each write carries the name, the bytes read, and the replacement bytes; the
                // bytes read are presumably the expected current value.
                var next=new List<Tuple<string,byte[],byte[]>>();body.Retired=true;next.Add(Tuple.Create(name,current,FileOperationEndpoints.Next(current,body.Encode())));
                return Tuple.Create(next.ToArray(),Array.Empty<byte>());
            }
        }
    }
    /// <summary>
    /// When an earlier prefix has already cancelled the call, nothing is queued.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan),"HandleDestroyedZDO")] internal static class RetireManagedInventoryBeforeWorldRemoval{static bool Prefix(ZDOID uid,bool __runOriginal)=>!__runOriginal||InventoryWorldLifecycle.BeforeDestroyed(uid);}
    /// <summary>
    /// While the network is ready, managed chests skip native OnDestroyed so their inventory does
    /// not drop items into the world.
    /// </summary>
    [HarmonyPatch(typeof(Container),"OnDestroyed")] internal static class PreventStaleNativeChestDrops{static bool Prefix(Container __instance)=>!InventoryOperationNetwork.Ready||!ManagedChestLedger.Managed(ContainerAuthority.View(__instance)?.GetZDO());}
    [HarmonyPatch(typeof(Piece),"DropResources")] internal static class SalvageDoesNotCreateBuildingResources
    {
        const string DroppedKey="runic.inventory.building-resources-dropped.v1";
        static bool Prepare()=>InventoryWorldLifecycle.OwnsPatches;
        /// <summary>
        /// Priority 0 places this prefix after higher-priority ones, so it sees their __runOriginal
        /// decision.
        /// </summary>
        [HarmonyPriority(0)] static bool Prefix(Piece __instance,bool __runOriginal,out ZDO __state)
        {
            __state=null;
            if(!__runOriginal)return true;
            ZDO zdo=__instance.GetComponent<ZNetView>()?.GetZDO();
            if(zdo==null)return true;
            // Salvaged pieces never drop building resources.
            if(zdo.GetBool(ManagedChestLedger.SalvageKey,false))return false;
            if(!InventoryWorldLifecycle.Managed(zdo))return true;
            // A managed piece drops its resources at most once; __state carries the ZDO so the
            // postfix can set the flag.
            if(zdo.GetBool(DroppedKey,false))return false;
            __state=zdo;
            return true;
        }
        /// <summary>
        /// The flag is set only when the original drop actually ran.
        /// </summary>
        static void Postfix(bool __runOriginal,ZDO __state){if(__runOriginal&&__state!=null)__state.Set(DroppedKey,true);}
    }
}
