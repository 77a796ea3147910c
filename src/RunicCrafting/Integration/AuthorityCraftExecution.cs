/*
 * Redirects Valheim item consumption to a server-delivered inventory while a thread-local scope is
 * open, and drives the escrow requests that fetch nearby materials for building, staging and
 * crafting. Each request works out what the player lacks, starts a CharacterOperationEscrow
 * operation with encoded request bytes, and installs a single pending handler. Process, registered
 * for the AuthorityMaterials kind, hands each delivery to that handler and clears it once the
 * handler reports the delivery finished. Crafting that waits on the animation keeps an
 * AnimationIntent snapshot of the GUI until the boundary is reached, then opens the delivery as
 * the material source and runs DoCrafting; cancellations mark the intent and wake the delivery so
 * it is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RunicAutomation.Operations;
using RunicCrafting.Domain;
using UnityEngine;

namespace RunicCrafting.Integration
{
    // Scopes ordinary Valheim consumption locally, then reconciles the server's
    // inventory inside the lifecycle-owned crafting animation.
    internal static class AuthorityCraftExecution
    {
        /// <summary>
        /// Thread-static, so a scope opened on one thread is invisible to others; non-null means
        /// Active, and Sources exposes it as the reserved source.
        /// </summary>
        [ThreadStatic] static Inventory materials;
        internal static bool Active=>materials!=null;
        internal static void EnterMaterials(Inventory inventory){materials=inventory;}
        internal static void ExitMaterials(){materials=null;}
        internal static void Register()
        {
            CharacterOperationEscrow.RegisterDeliveryProcessor(AuthorityMaterials.Kind,Process);
        }

        /// <summary>
        /// Only one handler is held, so each new request replaces the previous one; it returns true
        /// when a delivery is finished with and false to keep it for a later wake.
        /// </summary>
        static Func<Player, byte[], Inventory, bool> pending;
        /// <summary>
        /// Snapshot of the GUI crafting state at request time, compared by Matches; ReachedBoundary
        /// starts true when not waiting for the animation, and Request keeps the encoded bytes used
        /// to wake the delivery.
        /// </summary>
        sealed class AnimationIntent
        {
            internal InventoryGui Gui;
            internal Player Player;
            internal Recipe Recipe;
            internal ItemDrop.ItemData Upgrade;
            internal CraftingStation Station;
            internal bool Multi;
            internal bool ReachedBoundary;
            internal bool Cancelled;
            internal int Amount;
            internal int Variant;
            internal byte[] Request;
        }
        static AnimationIntent animation;

        internal static bool ReserveBuilding(Player player,ZDOID station,
            IEnumerable<MaterialRequirement> requirements,Inventory reserved,Action completed)
        {
            // Returns false without sending anything when the network is not ready or another
            // escrow operation is running.
            if(!InventoryOperationNetwork.Ready||CharacterOperationEscrow.Busy)return false;
            var request=new AuthorityMaterialRequest{Mode=1,Station=station};
            foreach(var requirement in requirements){
                // Counts both the carried and stored amounts; needing 10 stone with 3 carried and
                // 4 stored requests 3.
                int missing=requirement.Quantity-ValheimReflection.CountRequirementItems(
                    player.GetInventory(),requirement.ResourceId)-
                    ValheimReflection.CountRequirementItems(reserved,requirement.ResourceId);
                if(missing>0)request.Needed[requirement.ResourceId]=missing;
            }
            if(request.Needed.Count==0)return false;
            // expected is filled inside the encoder callback, so the handler accepts only a
            // delivery whose payload equals the bytes actually sent.
            byte[] expected=null;
            // The handler returns true even on a mismatch, so a stale or foreign delivery is
            // finished without being added to the store.
            pending=(current,payload,delivery)=>{
                if(current==player&&OwnerOperationQueue.Same(expected,payload))
                    AuthorityBuildingExecution.Accept(current,delivery);
                return true;
            };
            bool started=CharacterOperationEscrow.Begin(AuthorityMaterials.Kind,escrow=>{
                request.Escrow=escrow;return expected=request.Encode();
            },Array.Empty<Tuple<ItemDrop.ItemData,int>>(),(accepted,reason)=>{
                // The completion does nothing once the local player has changed; on failure the
                // reason's hyphens become spaces in the message.
                if(Player.m_localPlayer!=player)return;
                if(accepted){completed();return;}
                player.Message(MessageHud.MessageType.Center,"Nearby building: "+reason.Replace('-',' '));
            });
            // A request that did not start clears the handler it just installed.
            if(!started)pending=null;return started;
        }

        internal static bool Stage(Player player,ZDOID station,int mode,IEnumerable<MaterialRequirement> requirements,
            Action resume=null)
        {
            // The message names the escrow status when the network is ready, otherwise the missing
            // server mods.
            if(!InventoryOperationNetwork.Ready||CharacterOperationEscrow.Busy){
                player.Message(MessageHud.MessageType.Center,InventoryOperationNetwork.Ready?
                    CharacterOperationEscrow.Status:"Waiting for matching Runic mods on the server.");
                return false;
            }
            var request=new AuthorityMaterialRequest{Mode=mode,Station=station};
            foreach(var requirement in requirements){
                // Staging counts only the player inventory, not the building store.
                int missing=requirement.Quantity-ValheimReflection.CountRequirementItems(
                    player.GetInventory(),requirement.ResourceId);
                if(missing>0)request.Needed[requirement.ResourceId]=missing;
            }
            if(request.Needed.Count==0)return false;
            // With no handler, Process reports the delivery finished without touching it here; the
            // caller hears back only through resume.
            pending=null;
            return CharacterOperationEscrow.Begin(AuthorityMaterials.Kind,escrow=>{
                request.Escrow=escrow;return request.Encode();
            },Array.Empty<Tuple<ItemDrop.ItemData,int>>(),(accepted,reason)=>{
                if(Player.m_localPlayer!=player)return;
                if(accepted){resume?.Invoke();return;}
                player.Message(MessageHud.MessageType.Center,
                    "Nearby materials: "+reason.Replace('-',' '));
            });
        }

        internal static IReadOnlyList<IMutableMaterialSource> Sources(Player player,
            IEnumerable<MaterialRequirement> requirements)
        {
            // Any item with m_pickedUp false triggers an inventory-changed notification before the
            // sources are built.
            if(player.GetInventory().GetAllItems().Any(item=>!item.m_pickedUp))
                ValheimReflection.NotifyInventoryChanged(player.GetInventory());
            string[] ids=requirements.Select(x=>x.ResourceId).Distinct(StringComparer.Ordinal).ToArray();
            return new IMutableMaterialSource[]{
                new ValheimMaterialSource("valheim.player:"+player.GetPlayerID(),player.GetInventory(),
                    MaterialSourceKind.PlayerInventory,0,ids,()=>player==Player.m_localPlayer),
                new ValheimMaterialSource("runic.reserved-materials",materials,MaterialSourceKind.NearbyContainer,
                    0,ids,()=>Active)};
        }

        internal static bool Begin(InventoryGui gui,Player player,Recipe recipe,ItemDrop.ItemData upgrade,
            bool multi,int amount,CraftingStation station,IReadOnlyList<MaterialRequirement> requirements)
            => BeginCore(gui,player,recipe,upgrade,multi,amount,station,requirements,false);

        internal static void BeginDuringAnimation(InventoryGui gui,Player player,Recipe recipe,
            ItemDrop.ItemData upgrade,bool multi,int amount,CraftingStation station,
            IReadOnlyList<MaterialRequirement> requirements)
            => BeginCore(gui,player,recipe,upgrade,multi,amount,station,requirements,true);

        static bool BeginCore(InventoryGui gui,Player player,Recipe recipe,ItemDrop.ItemData upgrade,
            bool multi,int amount,CraftingStation station,IReadOnlyList<MaterialRequirement> requirements,
            bool waitForAnimation)
        {
            if(CharacterOperationEscrow.Busy){
                player.Message(MessageHud.MessageType.Center,CharacterOperationEscrow.Status);return false;}
            var request=new AuthorityMaterialRequest{Mode=0};
            foreach(var requirement in requirements){
                int missing=requirement.Quantity-ValheimReflection.CountRequirementItems(player.GetInventory(),
                    requirement.ResourceId);if(missing>0)request.Needed.Add(requirement.ResourceId,missing);
            }
            // Returns true only when nothing is missing, so native crafting can go ahead now;
            // every path that sends or fails a request returns false.
            if(request.Needed.Count==0)return true;
            request.Station=ValheimReflection.StationZdo(station).m_uid;
            // The craft variant is read now so a later variant change is caught by Matches.
            byte[] encoded=null;int variant=(int)AccessTools.Field(typeof(InventoryGui),"m_craftVariant").GetValue(gui);
            AnimationIntent intent=new AnimationIntent{Gui=gui,Player=player,Recipe=recipe,Upgrade=upgrade,
                Station=station,Multi=multi,Amount=amount,Variant=variant,ReachedBoundary=!waitForAnimation};
            if(waitForAnimation)animation=intent;
            pending=(current,payload,delivery)=>{
                // The delivery is dropped when the payload, player or GUI state no longer match,
                // the intent was cancelled, or a waiting animation's craft timer went negative
                // before the boundary; returning true finishes it.
                if(!OwnerOperationQueue.Same(encoded,payload)||current!=player||intent.Cancelled||!Matches(intent)||
                   (waitForAnimation&&!intent.ReachedBoundary&&(float)AccessTools.Field(typeof(InventoryGui),"m_craftTimer").GetValue(gui)<0f)){
                    if(animation==intent)CancelAnimation(gui);return true;}
                // A valid delivery that arrives mid-animation returns false so the escrow keeps it
                // until ReachAnimationBoundary wakes it.
                if(!intent.ReachedBoundary)return false;
                // The delivery becomes the consumption source for this one DoCrafting call, and
                // finally clears it even if the call throws.
                materials=delivery;
                try{AccessTools.Method(typeof(InventoryGui),"DoCrafting").Invoke(gui,new object[]{player});}
                finally{materials=null;}
                return true;
            };
            bool accepted=CharacterOperationEscrow.Begin(AuthorityMaterials.Kind,escrow=>{
                request.Escrow=escrow;return encoded=intent.Request=request.Encode();},
                Array.Empty<Tuple<ItemDrop.ItemData,int>>(),(ok,reason)=>{
                    // Success only forgets the animation intent; failure cancels it, which also
                    // resets the GUI craft timer.
                    if(animation==intent){if(!ok)CancelAnimation(gui);else animation=null;}
                    if(!ok&&Player.m_localPlayer!=null)Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Nearby crafting: "+reason.Replace('-',' '));});
            // A request that did not start clears both the handler and the stored animation
            // intent.
            if(!accepted){pending=null;if(animation==intent)animation=null;}
            return false;
        }

        static bool Matches(AnimationIntent intent)
            => intent.Player!=null&&intent.Player==Player.m_localPlayer&&!intent.Player.IsDead()&&intent.Gui!=null&&
               intent.Player.GetCurrentCraftingStation()==intent.Station&&
               AccessTools.Field(typeof(InventoryGui),"m_craftRecipe").GetValue(intent.Gui)==(object)intent.Recipe&&
               AccessTools.Field(typeof(InventoryGui),"m_craftUpgradeItem").GetValue(intent.Gui)==(object)intent.Upgrade&&
               (bool)AccessTools.Field(typeof(InventoryGui),"m_multiCrafting").GetValue(intent.Gui)==intent.Multi&&
               (int)AccessTools.Field(typeof(InventoryGui),"m_multiCraftAmount").GetValue(intent.Gui)==intent.Amount&&
               (int)AccessTools.Field(typeof(InventoryGui),"m_craftVariant").GetValue(intent.Gui)==intent.Variant;

        internal static bool ReachAnimationBoundary(InventoryGui gui,Player player)
        {
            var intent=animation;
            // Returns false inside an open scope, where DoCrafting was called from the handler, or
            // when no intent belongs to this GUI and player.
            if(Active||intent==null||intent.Gui!=gui||intent.Player!=player)return false;
            // Before the boundary it returns true without waking the delivery.
            if(!intent.ReachedBoundary)return true;
            // After the boundary, a changed GUI cancels the intent, and the wake then lets the
            // handler either craft with the delivery or drop it.
            if(!Matches(intent))CancelAnimation(gui);
            if(intent.Request!=null)CharacterOperationEscrow.WakeDelivery(AuthorityMaterials.Kind,intent.Request);
            return true;
        }

        internal static void NativeAnimationCompleted(InventoryGui gui,Player player)
        {
            // The boundary is marked before DoCrafting runs, so the waiting handler may proceed
            // once woken.
            if(animation!=null&&animation.Gui==gui&&animation.Player==player)animation.ReachedBoundary=true;
            AccessTools.Method(typeof(InventoryGui),"DoCrafting").Invoke(gui,new object[]{player});
        }

        internal static void CancelAnimation(InventoryGui gui)
        {
            // Ignored inside an open scope or for another GUI.
            var intent=animation;if(Active||intent==null||gui!=intent.Gui)return;
            intent.Cancelled=true;animation=null;
            // A craft timer of -1 is the negative value the pending handler reads as the animation
            // having stopped.
            if(gui!=null)AccessTools.Field(typeof(InventoryGui),"m_craftTimer").SetValue(gui,-1f);
            // Waking makes the handler see Cancelled and finish the delivery without crafting.
            if(intent.Request!=null)CharacterOperationEscrow.WakeDelivery(AuthorityMaterials.Kind,intent.Request);
        }

        internal static void SelectionChanged(InventoryGui gui)
        {
            var intent=animation;if(Active||intent==null||gui!=intent.Gui)return;
            object selected=AccessTools.Field(typeof(InventoryGui),"m_selectedRecipe").GetValue(gui);
            // Cancels when the selected entry's Recipe or ItemData, read by reflection, or the
            // selected variant differs from the intent.
            if(AccessTools.Property(selected.GetType(),"Recipe").GetValue(selected)!=(object)intent.Recipe ||
               AccessTools.Property(selected.GetType(),"ItemData").GetValue(selected)!=(object)intent.Upgrade ||
               (int)AccessTools.Field(typeof(InventoryGui),"m_selectedVariant").GetValue(gui)!=intent.Variant)
                CancelAnimation(gui);
        }

        static bool Process(Player player,byte[] request,Inventory delivery)
        {
            // A delivery is finished when no handler is set or the handler returns true; pending
            // is cleared only if it still holds the same handler, because the handler may have
            // installed a newer one while running.
            var handler=pending;bool done=handler==null||handler(player,request,delivery);
            if(done&&pending==handler)pending=null;return done;
        }
    }
}
