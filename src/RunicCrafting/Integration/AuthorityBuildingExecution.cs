/*
 * Keeps a per-player store of building materials delivered by the server, persisted as Base64 in
 * the player's custom data, and lets Valheim's own piece placement consume from it. Begin asks
 * AuthorityCraftExecution for the missing amounts and records a pending placement, which is marked
 * ready once the delivery is accepted into the store. Enter and Exit open and close a scope in
 * which consumption draws from the store, and ArmPlacement writes a place press into the player.
 * The Harmony patch on TryPlacePiece reports each attempt and its result, and after the ghost
 * update lets ResumeAfterGhostUpdate abort a stale attempt. Tick cancels placements whose context
 * changed and returns stored items to the player's inventory once the player leaves place mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting.Integration
{
    // Routes only native placement consumption into the authoritative reservation.
    internal static class AuthorityBuildingExecution
    {
        const string Key = "runic.crafting.build-materials.v1";
        /// <summary>
        /// Encoded text last read or written under Key; comparing against it lets Materials skip
        /// decoding when the stored data has not changed.
        /// </summary>
        static string cached="";
        static Player owner;
        static Inventory reserved;
        /// <summary>
        /// True from Enter or RunReserved until Exit, while consumption is redirected to the store;
        /// it blocks nested scopes and holds back Tick.
        /// </summary>
        static bool scoped;
        static PlacementIntent placement;
        /// <summary>
        /// Encoding of the store taken when a scope opens; Exit compares against it to persist only
        /// after something was actually taken.
        /// </summary>
        static byte[] beforeScope;
        /// <summary>
        /// Ready is set when the server delivery is accepted, Armed when a place press has been
        /// written, Attempted when TryPlacePiece ran while armed, and Notice once the waiting
        /// message has shown; Started is realtime, for the 0.5 s notice.
        /// </summary>
        sealed class PlacementIntent
        {
            internal Player Player;
            internal Piece Piece;
            internal object Tool;
            internal long World;
            internal bool Ready;
            internal bool Armed;
            internal bool Attempted;
            internal bool Notice;
            internal float Started;
        }
        /// <summary>
        /// ArmPlacement writes the current time to m_placePressedTime and every cancel or disarm
        /// path writes -9999, so this field carries whether an injected place press is pending.
        /// </summary>
        static readonly FieldInfo Pressed=AccessTools.Field(typeof(Player), "m_placePressedTime");
        static readonly FieldInfo LastToolUse=AccessTools.Field(typeof(Player), "m_lastToolUseTime");
        static readonly MethodInfo RightItem=AccessTools.Method(typeof(Humanoid), "GetRightItem");

        internal static Inventory Materials(Player player)
        {
            // A null player or missing key yields the empty string, which means nothing is stored.
            string value=player!=null&&player.m_customData.TryGetValue(Key, out string found)?found:"";
            // A different player or changed stored text discards the cached inventory together
            // with any scope flag and placement, so no state carries over between players.
            if(owner!=player||value!=cached){owner=player;reserved=null;scoped=false;placement=null;cached=value;
                if(value.Length>0)reserved=NativeInventoryCodec.Load(Convert.FromBase64String(value),32,32,"Runic operation");}
            // With nothing stored, an empty 32 by 32 inventory is created lazily; it is not
            // written to custom data until Persist sees items in it.
            return reserved??(reserved=new Inventory("Reserved building materials",null,32,32));
        }

        static void Persist(Player player)
        {
            // An empty store removes the key rather than saving an empty encoding; cached is
            // re-read afterwards so the next Materials call sees no change and keeps this
            // instance.
            if(reserved.NrOfItems()==0)player.m_customData.Remove(Key);else player.m_customData[Key]=Convert.ToBase64String(NativeInventoryCodec.Save(reserved));
            cached=player.m_customData.TryGetValue(Key, out string value)?value:"";
        }

        internal static void Accept(Player player, Inventory delivery)
        {
            // Adding into a clone leaves the store untouched when the delivery does not fit; only
            // after every item fits is the clone swapped in and the delivery emptied, so the items
            // are never in both places.
            var copy=NativeInventoryCodec.Clone(Materials(player));
            if(!NativeInventoryCodec.AddAll(copy,delivery))throw new InvalidOperationException("Building reservation exceeds capacity");
            reserved=copy;delivery.GetAllItems().Clear();Persist(player);
        }

        internal static bool Begin(Player player,Piece piece,ZDOID station,IEnumerable<MaterialRequirement> requirements)
        {
            // The intent is tied to the world uid and ValidPlacement compares it again, so a
            // missing world or zero uid refuses the request.
            World world=ZNet.instance?.GetWorld();
            if(player==null||piece==null||world==null||world.m_uid==0)return false;
            Inventory target=Materials(player);
            // A repeated call for the same player and piece while the earlier intent is still
            // valid returns true without sending a second request.
            if(placement!=null&&placement.Player==player&&placement.Piece==piece&&ValidPlacement(placement))return true;
            // The right-hand item, world uid and realtime start are recorded; a later change to
            // the tool or world invalidates the placement.
            var intent=new PlacementIntent{Player=player,Piece=piece,Tool=RightItem.Invoke(player,null),World=world.m_uid,Started=Time.realtimeSinceStartup};
            if(!ValidPlacement(intent))return false;
            placement=intent;
            // The callback marks readiness only while this intent is still current, so an
            // acceptance arriving after a cancel or a newer Begin changes nothing.
            bool accepted=AuthorityCraftExecution.ReserveBuilding(player,station,requirements,target,()=>{
                if(placement!=intent)return;
                intent.Ready=true;CraftingDiagnostics.TraceAction("nearby-build-reservation","materials-ready",piece.name);
            });
            // A request that did not start, for example because nothing was missing or the escrow
            // was busy, drops the intent unless another one has already replaced it.
            if(!accepted&&placement==intent)placement=null;
            if(accepted)CraftingDiagnostics.TraceAction("nearby-build-reservation","requested",piece.name);
            return accepted;
        }

        static bool ValidPlacement(PlacementIntent intent)
        {
            Player player=intent.Player;World world=ZNet.instance?.GetWorld();
            // Valid only for the live local player, alive, not teleporting or in a cutscene, in
            // the same world, still in place mode with the same selected piece and the same
            // right-hand item.
            if(player==null||player!=Player.m_localPlayer||intent.Piece==null||player.IsDead()||
               player.IsTeleporting()||player.InCutscene()||world==null||world.m_uid!=intent.World||
               !player.InPlaceMode()||player.GetSelectedPiece()!=intent.Piece||
               RightItem.Invoke(player,null)!=intent.Tool)return false;
            return true;
        }

        static void CancelPlacement(string reason,bool notify)
        {
            var old=placement;placement=null;if(old==null)return;
            // An armed intent has written a press; resetting it keeps that press from leading to a
            // placement after the cancel.
            if(old.Armed&&old.Player!=null)Pressed.SetValue(old.Player,-9999f);
            CraftingDiagnostics.TraceAction("nearby-build-reservation","cancelled",reason);
            // The message is shown only to the local player, and only when the caller asks for it.
            if(notify&&old.Player==Player.m_localPlayer&&old.Player!=null)
                old.Player.Message(MessageHud.MessageType.TopLeft,"Pending build cancelled; reserved materials remain available.");
        }

        static void ArmPlacement(Player player)
        {
            var intent=placement;
            // Only a ready intent owned by this player is armed.
            if(intent==null||!intent.Ready||intent.Player!=player)return;
            if(!ValidPlacement(intent)){CancelPlacement("build-context-changed",true);return;}
            if(CancelInput()){CancelPlacement("cancel-input",false);return;}
            // Waits without cancelling while piece selection is open or the tool delay has not
            // passed; with m_placeDelay 0.25 and the last tool use at 10.0, arming happens on the
            // first call after Time.time passes 10.25.
            if(Hud.IsPieceSelectionVisible()||Time.time-(float)LastToolUse.GetValue(player)<=player.m_placeDelay)return;
            Pressed.SetValue(player,Time.time);
            intent.Armed=true;
            // Attempted is cleared so Exit can tell whether TryPlacePiece ran after this arming.
            intent.Attempted=false;
        }

        internal static void NativePlacementEntered(Player player)
        {
            // Recorded on entry so Exit can cancel an armed intent whose native call ended without
            // placing.
            if(placement!=null&&placement.Player==player&&placement.Armed)placement.Attempted=true;
        }
        internal static void NativePlacementReturned(Player player,bool succeeded)
        {
            // Success ends the placement; a failed call leaves it for Exit to cancel through the
            // Attempted flag.
            if(succeeded&&placement!=null&&placement.Player==player)CancelPlacement("placement-completed",false);
        }
        /// <summary>
        /// Called from the code injected after the ghost update; returning false makes
        /// TryPlacePiece return false before placing, while non-armed or foreign intents return
        /// true and leave the native call unchanged.
        /// </summary>
        internal static bool ResumeAfterGhostUpdate(Player player,Piece piece)
        {
            var intent=placement;
            if(intent==null||!intent.Armed||intent.Player!=player)return true;
            if(piece!=intent.Piece||!ValidPlacement(intent)){
                CancelPlacement("build-context-changed-during-native-update",true);return false;
            }
            if(CancelInput()){CancelPlacement("cancel-input",false);return false;}
            // The intent and press are cleared before the native placement continues, so one ready
            // reservation yields one attempt and NativePlacementReturned then finds nothing to
            // cancel.
            placement=null;Pressed.SetValue(player,-9999f);
            CraftingDiagnostics.TraceAction("nearby-build-reservation","native-attempt",piece.name);
            return true;
        }

        internal static void Enter(Player player,bool takeInput)
        {
            // Only the local player taking input, with the operation network ready and alive,
            // opens a scope.
            if(player!=Player.m_localPlayer||!InventoryOperationNetwork.Ready||!takeInput||player.IsDead())return;
            Inventory reserved=Materials(player);
            // No scope when the store is empty or another material scope or escrow operation is
            // running.
            if(reserved.NrOfItems()==0||AuthorityCraftExecution.Active||CharacterOperationEscrow.Busy)return;
            Piece piece=player.GetSelectedPiece();
            // Each requirement of the selected piece is checked against the player inventory plus
            // the store at GetAmount(0); needing 4 wood with 1 carried and 2 stored gives 3 < 4,
            // so no scope opens and a ready placement is cancelled.
            if(piece==null||(piece.m_resources??Array.Empty<Piece.Requirement>()).Any(r=>r!=null&&r.m_resItem!=null&&
               (ValheimReflection.CountRequirementItems(player.GetInventory(),ValheimReflection.ResourceId(r.m_resItem))+
                ValheimReflection.CountRequirementItems(reserved,ValheimReflection.ResourceId(r.m_resItem)))<r.GetAmount(0))){
                if(placement!=null&&placement.Ready)CancelPlacement("materials-or-piece-changed",true);
                return;
            }
            // The snapshot lets Exit persist only when the native update consumed something.
            beforeScope=NativeInventoryCodec.Save(reserved);
            AuthorityCraftExecution.EnterMaterials(reserved);scoped=true;
            ArmPlacement(player);
        }
        internal static void Exit(Player player)
        {
            // Exit is a no-op without an open scope, so an extra call does nothing.
            if(!scoped)return;
            scoped=false;
            AuthorityCraftExecution.ExitMaterials();
            var intent=placement;
            if(intent!=null&&intent.Armed&&intent.Player==player){
                // An armed, attempted intent still present means the native call ended without
                // placing, so it is cancelled; an armed intent that was never attempted is only
                // disarmed and can be armed again on the next Enter.
                if(intent.Attempted)CancelPlacement("native-attempt-rejected",false);
                else{intent.Armed=false;Pressed.SetValue(player,-9999f);}
            }
            // Writes to custom data only when the encoded bytes differ from the snapshot.
            if(!OwnerOperationQueue.Same(beforeScope,NativeInventoryCodec.Save(reserved)))Persist(player);
        }

        internal static void RunReserved(Player player,Action action)
        {
            Inventory inventory=Materials(player);
            // The action is silently skipped when a scope is already open, another operation is
            // busy or the player is dead; otherwise it runs with the store as material source and
            // finally always closes the scope.
            if(scoped||AuthorityCraftExecution.Active||CharacterOperationEscrow.Busy||player.IsDead())return;
            beforeScope=NativeInventoryCodec.Save(inventory);
            AuthorityCraftExecution.EnterMaterials(inventory);scoped=true;
            try{action();}finally{Exit(player);}
        }

        internal static void Tick()
        {
            Player player=Player.m_localPlayer;
            if(placement!=null&&!ValidPlacement(placement))CancelPlacement("build-context-changed",true);
            if(placement!=null&&CancelInput())CancelPlacement("cancel-input",false);
            // After 0.5 s of realtime waiting, a one-time message tells the player materials are
            // being prepared.
            if(placement!=null&&!placement.Notice&&Time.realtimeSinceStartup-placement.Started>=0.5f){
                placement.Notice=true;player.Message(MessageHud.MessageType.TopLeft,"Preparing nearby building materials…");}
            // Returning stored items and expiring unready placements wait while a scope is open or
            // the escrow is busy.
            if(player==null||player.IsDead()||scoped||CharacterOperationEscrow.Busy)return;
            Inventory inventory=Materials(player);
            // With the escrow idle, an intent that is not ready can no longer become ready, so it
            // is dropped quietly.
            if(placement!=null&&!placement.Ready)CancelPlacement("reservation-did-not-complete",false);
            // Stored items go back only outside place mode, so materials stay available while the
            // player is building.
            if(player.InPlaceMode()||inventory.NrOfItems()==0)return;
            bool changed=false;
            // A copied array is iterated because Transfer changes the list; each item moves up to
            // the free room, so a stack of 50 with room for 30 moves 30 and keeps 20 stored.
            foreach(ItemDrop.ItemData item in inventory.GetAllItems().ToArray()){
                int amount=Math.Min(item.m_stack,NativeInventoryCodec.CapacityFor(player.GetInventory(),item));
                if(amount>0)changed|=NativeInventoryCodec.Transfer(inventory,player.GetInventory(),item.m_gridPos,
                    NativeInventoryCodec.ItemIdentity(item),amount);
            }
            // Persists the smaller store and invalidates cached previews that counted the moved
            // items.
            if(changed){Persist(player);UiPreviewCache.Invalidate();}
        }

        /// <summary>
        /// Escape or the gamepad B button cancels a pending build.
        /// </summary>
        static bool CancelInput() => ZInput.GetKeyDown(KeyCode.Escape,false)||ZInput.GetButtonDown("JoyButtonB");
    }

    /// <summary>
    /// Hooks the native placement so AuthorityBuildingExecution sees each attempt, its result, and
    /// the point after the ghost update.
    /// </summary>
    [HarmonyPatch(typeof(Player),"TryPlacePiece")]
    internal static class AuthorityBuildingPlacementPatch
    {
        /// <summary>
        /// First priority records the attempt before other prefixes on TryPlacePiece run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Player __instance)=>AuthorityBuildingExecution.NativePlacementEntered(__instance);
        static void Postfix(Player __instance,bool __result)=>AuthorityBuildingExecution.NativePlacementReturned(__instance,__result);

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,ILGenerator generator)
        {
            var output=new List<CodeInstruction>(instructions);
            MethodInfo ghost=AccessTools.Method(typeof(Player),"UpdatePlacementGhost",new[]{typeof(bool)});
            int marker=-1;
            // Exactly one UpdatePlacementGhost(bool) call is required; more than one throws
            // because the insertion point would be ambiguous.
            for(int i=0;i<output.Count;i++)if(output[i].Calls(ghost)){
                if(marker>=0)throw new InvalidOperationException("TryPlacePiece contains multiple placement-ghost updates");
                marker=i;
            }
            // The call must be followed by an instruction that can carry the continue label.
            if(marker<0||marker+1>=output.Count)throw new MissingMethodException("TryPlacePiece placement-ghost update boundary is unavailable");
            Label proceed=generator.DefineLabel();
            // The label stays on the original next instruction, which ends up after the inserted
            // block, so a true result falls through to the unchanged native code.
            output[marker+1].labels.Add(proceed);
            // Inserts: load this and the first argument, call ResumeAfterGhostUpdate, branch to
            // the original code on true, otherwise return false from TryPlacePiece.
            output.InsertRange(marker+1,new[]{
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call,AccessTools.Method(
                    typeof(AuthorityBuildingExecution),nameof(AuthorityBuildingExecution.ResumeAfterGhostUpdate))),
                new CodeInstruction(OpCodes.Brtrue,proceed),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Ret)});
            return output;
        }
    }
}
