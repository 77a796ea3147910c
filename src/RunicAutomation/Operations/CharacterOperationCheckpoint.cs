/*
 * Saves the local character's profile as a checkpoint, reads the file back to confirm the saved
 * bytes, and hides the HUD save notice while that save runs. A thread-local stack of scopes
 * decides whether the current save is silent, and the Hud patch checks it. When the
 * RunicCharacterVault assembly is loaded, Harmony patches on its transfer service carry that
 * silence into the queued save it makes after a save acknowledgement. In that case it may upload a
 * checkpoint already verified on disk instead of saving again. State is held in closures of a
 * delegate table fetched from SharedState under a versioned key, not in static fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using RunicAutomation.Core;
namespace RunicAutomation.Operations
{
    internal static class CharacterCheckpointPresentation
    {
        /// <summary>
        /// All vault patches use this Harmony id, so a failed install can remove them with one
        /// UnpatchSelf.
        /// </summary>
        private const string VaultHarmonyId = "lannenex.RunicInventoryCheckpointPresentation.Vault";
        private static readonly FieldInfo PlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
        private static readonly MethodInfo NativeSave = AccessTools.Method(typeof(Game), "SavePlayerProfile", new[] { typeof(bool), typeof(bool) });
        private static FieldInfo vaultPending;
        private static MethodInfo vaultUpload;
        private static bool vaultAckValidated;
        /// <summary>
        /// MakeRoutes is passed as the factory for this key; the scope stack, origin table,
        /// verified proofs and install flags exist only inside the returned dictionary.
        /// </summary>
        private static Dictionary<string, Delegate> Routes => SharedState.Get("operations.checkpoint-presentation.v1", MakeRoutes);
        /// <summary>
        /// True only when the innermost scope on the calling thread was entered as silent; a
        /// visible scope nested inside a silent one turns it off until disposed.
        /// </summary>
        internal static bool Active => ((Func<bool>)Routes["active"])();
        /// <summary>
        /// Tries to install the vault patches first, then opens a silent scope that stays in force
        /// until the returned object is disposed.
        /// </summary>
        internal static IDisposable Enter() { EnsureVaultCompatibility(); return EnterScope(true); }
        private static IDisposable EnterScope(bool silent) => ((Func<bool, IDisposable>)Routes["enter"])(silent);
        internal static void EnsureVaultCompatibility() => ((Action)Routes["vault-install"]).Invoke();
        internal static void RecordVaultUpload(object service, string before, string after, bool silent) =>
            ((Action<object, string, string, bool>)Routes["vault-record"])(service, before, after, silent);
        internal static void ClearVaultOrigin(object service) => ((Action<object>)Routes["vault-clear"])(service);
        /// <summary>
        /// True when the service's current pending request is the one recorded by a silent upload.
        /// </summary>
        internal static bool IsVaultFollowUpSilent(object service, string pending) =>
            ((Func<object, string, bool>)Routes["vault-silent"])(service, pending);
        /// <summary>
        /// Failures are logged and swallowed, so a checkpoint that passed readback still reports
        /// success even if its proof cannot be stored.
        /// </summary>
        internal static void Verified(PlayerProfile profile, byte[] playerData)
        {
            try { ((Action<PlayerProfile, byte[]>)Routes["verified"])(profile, playerData); }
            catch (Exception exception) { Warn("verified profile proof unavailable: " + exception.GetType().Name); }
        }
        private static Dictionary<string, Delegate> MakeRoutes()
        {
            // Each thread keeps its own stack; dispose removes its own node, so scopes closed out
            // of order only drop themselves.
            var scopes = new ThreadLocal<LinkedList<bool>>(() => new LinkedList<bool>());
            // Weak keys let service and profile instances be collected without explicit cleanup.
            var origins = new ConditionalWeakTable<object, StrongBox<string>>();
            // A proof holds filename, file source, player id, name and a cloned copy of the saved
            // bytes; verified-data returns the bytes only while all four identity fields still
            // match the profile.
            var verified = new ConditionalWeakTable<PlayerProfile, Tuple<string, int, long, string, byte[]>>();
            // A missing vault assembly sets none of these, so a later Enter retries; a failure
            // sets failed and stops all further attempts.
            bool installed = false, installing = false, failed = false;
            // vault-record keeps a silent origin only when a silent upload left a pending request
            // that is new or unchanged and already silent; any other upload forgets it. Example:
            // before null, after "r1", silent records "r1"; a later upload from "r1" to "r2"
            // removes it and records nothing.
            return new Dictionary<string, Delegate>
            {
                ["active"] = (Func<bool>)(() => scopes.Value.Last?.Value ?? false),
                ["verified"] = (Action<PlayerProfile, byte[]>)((profile, data) => { if (profile == null) return; verified.Remove(profile); if (data != null) verified.Add(profile, Tuple.Create(profile.GetFilename(), (int)profile.m_fileSource, profile.GetPlayerID(), profile.GetName(), (byte[])data.Clone())); }),
                ["verified-data"] = (Func<PlayerProfile, byte[]>)(profile => { Tuple<string, int, long, string, byte[]> proof; return profile != null && verified.TryGetValue(profile, out proof) && proof.Item1 == profile.GetFilename() && proof.Item2 == (int)profile.m_fileSource && proof.Item3 == profile.GetPlayerID() && proof.Item4 == profile.GetName() ? proof.Item5 : null; }),
                ["enter"] = (Func<bool, IDisposable>)(silent => { var list = scopes.Value; var entry = list.AddLast(silent); return new Scope(delegate { if (entry.List != null) list.Remove(entry); }); }),
                ["vault-record"] = (Action<object, string, string, bool>)((service, before, after, silent) => { if (service == null) return; bool ordinary = before != null && origins.TryGetValue(service, out var old) && old.Value == before; origins.Remove(service); if (silent && after != null && (before == null || (before == after && ordinary))) origins.Add(service, new StrongBox<string>(after)); }),
                ["vault-clear"] = (Action<object>)(service => { if (service != null) origins.Remove(service); }),
                ["vault-silent"] = (Func<object, string, bool>)((service, pending) => service != null && pending != null && origins.TryGetValue(service, out var value) && value.Value == pending),
                ["vault-install"] = (Action)(() =>
                {
                    // Serialised on the shared lock so concurrent callers cannot patch twice.
                    lock (SharedState.Sync)
                    {
                        if (installed || installing || failed) return;
                        // Only assemblies already loaded are searched; one loaded later is found
                        // on a later call.
                        var vaultAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "RunicCharacterVault");
                        if (vaultAssembly == null) return;
                        // Monitor locks are reentrant, so this flag is what stops a nested call on
                        // the same thread from starting a second install.
                        installing = true;
                        try
                        {
                            var service = vaultAssembly.GetType("RunicCharacterVault.ProfileTransferService", throwOnError: true);
                            InstallVault(service);
                            installed = true;
                        }
                        catch (Exception exception)
                        {
                            failed = true;
                            // Removes any patches applied before the failure; errors during
                            // removal are ignored.
                            try { new Harmony(VaultHarmonyId).UnpatchSelf(); } catch { }
                            Warn("optional Character Vault queued-save compatibility unavailable: " + exception.GetType().Name);
                        }
                        finally { installing = false; }
                    }
                })
            };
        }
        private static void InstallVault(Type service)
        {
            // Every required member is looked up and checked before patching, so a changed vault
            // layout fails before any patch is applied.
            vaultPending = AccessTools.Field(service, "_pendingRequest");
            vaultUpload = AccessTools.Method(service, "UploadSavedProfile", new[] { typeof(PlayerProfile) });
            var ack = AccessTools.Method(service, "ReceiveSaveAck", new[] { typeof(ZRpc), typeof(string) });
            var visibleBoundaries = new[] { "BeginFinalDisconnectSave", "ReceiveSaveRequest", "ResetClientState", "SaveManualClientProfile" }.Select(name => AccessTools.Method(service, name)).ToArray();
            if (vaultPending?.FieldType != typeof(string) || vaultUpload == null || ack == null || NativeSave == null || visibleBoundaries.Any(method => method == null)) throw new MissingMemberException("Character Vault save boundaries changed");
            var harmony = new Harmony(VaultHarmonyId);
            // Reset before patching because the transpiler sets it only when it rewrites exactly
            // one native save call.
            vaultAckValidated = false;
            harmony.Patch(ack, transpiler: PatchMethod("VaultAckTranspiler"));
            // The ack patch is still applied here; the throw reaches the catch that unpatches it.
            if (!vaultAckValidated) throw new MissingMethodException("Character Vault queued-save call changed");
            // The prefix captures the pending request and silence before upload, the postfix
            // records the outcome, and the finalizer forgets the origin if the upload throws.
            harmony.Patch(vaultUpload, prefix: PatchMethod("VaultUploadPrefix"), postfix: PatchMethod("VaultUploadPostfix"), finalizer: PatchMethod("VaultUploadFinalizer"));
            // These four methods get a visible scope, so saves they trigger show the HUD notice
            // even inside a silent checkpoint, and they drop any silent origin.
            foreach (var method in visibleBoundaries) harmony.Patch(method, prefix: PatchMethod("VaultVisiblePrefix"), finalizer: PatchMethod("VaultVisibleFinalizer"));
        }
        private static void Warn(string message) { try { Debug.LogWarning("Runic checkpoint presentation: " + message); } catch { } }
        /// <summary>
        /// Requires InstallVault to have set vaultPending.
        /// </summary>
        private static string Pending(object service) => (string)vaultPending.GetValue(service);
        private static void VaultUploadPrefix(object __instance, out Tuple<string, bool> __state)
        {
            __state = null;
            // The state pairs the pending request before upload with whether the caller is silent.
            try { __state = Tuple.Create(Pending(__instance), Active); }
            catch (Exception exception) { ClearVaultOrigin(__instance); Warn("upload origin capture failed: " + exception.GetType().Name); }
        }
        private static void VaultUploadPostfix(object __instance, Tuple<string, bool> __state)
        {
            // A null state means the capture failed, so the origin is dropped rather than guessed.
            try { if (__state == null) ClearVaultOrigin(__instance); else RecordVaultUpload(__instance, __state.Item1, Pending(__instance), __state.Item2); }
            catch (Exception exception) { ClearVaultOrigin(__instance); Warn("upload origin update failed: " + exception.GetType().Name); }
        }
        /// <summary>
        /// Returning the exception unchanged lets it propagate to the caller.
        /// </summary>
        private static Exception VaultUploadFinalizer(object __instance, Exception __exception) { if (__exception != null) ClearVaultOrigin(__instance); return __exception; }
        private static void VaultVisiblePrefix(object __instance, out IDisposable __state)
        {
            __state = null;
            // The origin is cleared before the scope opens, so a visible boundary cannot inherit a
            // silent queued save.
            try { ClearVaultOrigin(__instance); __state = EnterScope(false); }
            catch (Exception exception) { Warn("visible save scope failed: " + exception.GetType().Name); }
        }
        /// <summary>
        /// Disposing in the finalizer closes the scope even when the patched method throws.
        /// </summary>
        private static Exception VaultVisibleFinalizer(IDisposable __state, Exception __exception) { if (__state != null) __state.Dispose(); return __exception; }
        private static IEnumerable<CodeInstruction> VaultAckTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var source = instructions.ToList();
            // Zero or several native save calls leave the method untouched and vaultAckValidated
            // false, which makes the install fail.
            if (source.Count(instruction => instruction.Calls(NativeSave)) != 1) return source;
            var replacement = new List<CodeInstruction>(source.Count + 1);
            foreach (var instruction in source)
            {
                // The call instruction is reused so its labels and exception blocks stay. It
                // becomes ldarg_0, pushing the service instance after the game and both bools
                // already on the stack, and the added call passes all four to SaveVaultFollowUp.
                if (instruction.Calls(NativeSave)) { instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; replacement.Add(instruction); replacement.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CharacterCheckpointPresentation), "SaveVaultFollowUp"))); }
                else replacement.Add(instruction);
            }
            vaultAckValidated = true;
            return replacement;
        }
        /// <summary>
        /// Replaces the vault's Game.SavePlayerProfile call after an acknowledgement; the
        /// parameters must match the stack built by the transpiler.
        /// </summary>
        private static void SaveVaultFollowUp(Game game, bool setLogoutPoint, bool saveEvent, object service)
        {
            bool silent = false;
            // A lookup failure counts as visible and forgets the origin.
            try { silent = IsVaultFollowUpSilent(service, Pending(service)); }
            catch (Exception exception) { ClearVaultOrigin(service); Warn("queued save origin lookup failed: " + exception.GetType().Name); }
            // The scope covers both branches, so whether the HUD shows the save follows the origin
            // of the request.
            using (EnterScope(silent))
            {
                var profile = game?.GetPlayerProfile();
                // A silent follow-up whose profile still matches a verified checkpoint on disk is
                // uploaded directly, skipping a second disk save.
                if (silent && vaultUpload != null && ReusableVerifiedProfile(profile))
                {
                    try { vaultUpload.Invoke(service, new object[] { profile }); return; }
                    catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException ?? exception).Throw(); return; }
                }
                // Otherwise the native save runs as the vault would have called it, silent or
                // visible by scope.
                game.SavePlayerProfile(setLogoutPoint, saveEvent);
            }
        }
        private static bool ReusableVerifiedProfile(PlayerProfile profile)
        {
            // Any exception, including a failed load, means the profile is not reused and a normal
            // save happens.
            try
            {
                // Null when no proof exists or the profile's filename, source, id or name changed
                // since it was recorded.
                var before = ((Func<PlayerProfile, byte[]>)Routes["verified-data"])(profile);
                if (before == null || !OwnerOperationQueue.Same(before, (byte[])PlayerData.GetValue(profile))) return false;
                // A fresh profile loaded from the same file confirms the disk still holds the
                // verified bytes, id and name.
                var check = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
                return check.Load() && check.GetPlayerID() == profile.GetPlayerID() && check.GetName() == profile.GetName() && OwnerOperationQueue.Same(before, (byte[])PlayerData.GetValue(check));
            }
            catch { return false; }
        }
        internal static HarmonyMethod PatchMethod(string name) => new HarmonyMethod(AccessTools.Method(typeof(CharacterCheckpointPresentation), name));
        private sealed class Scope : IDisposable
        {
            private Action close;
            internal Scope(Action close) { this.close = close; }
            /// <summary>
            /// Clearing close before invoking it makes a second Dispose a no-op.
            /// </summary>
            public void Dispose() { var current = close; close = null; if (current != null) current(); }
        }
    }
    [HarmonyPatch(typeof(Hud), "ProfileSaveStarted")]
    internal static class SilentCharacterCheckpointHudPatch
    {
        /// <summary>
        /// Returning false skips the HUD save notice whenever the innermost scope on this thread is
        /// silent.
        /// </summary>
        private static bool Prefix() => !CharacterCheckpointPresentation.Active;
    }

    internal static class CharacterOperationCheckpoint
    {
        private static readonly FieldInfo PlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
        private const string ReceiptKey = "runic.operations.character.v2";

        /// <summary>
        /// A missing key reads as the empty string, matching how SetReceipt removes empty values.
        /// </summary>
        internal static string Receipt(Player player) => player.m_customData.TryGetValue(ReceiptKey, out var value) ? value : "";

        internal static void SetReceipt(Player player, string value)
        {
            // Null or more than 2097152 characters is rejected before any change; an empty value
            // removes the key instead of storing it.
            if (value == null || value.Length > 2097152) throw new InvalidDataException("Invalid character operation receipt");
            if (value.Length == 0) player.m_customData.Remove(ReceiptKey);
            else player.m_customData[ReceiptKey] = value;
        }

        internal static bool SaveAndVerify(Player player, out string error)
        {
            // Every failure returns false with a short code in error; exceptions become
            // "character-save-error:" plus the type name.
            error = "";
            try
            {
                // Only the local player, with a running game and saving enabled, can be
                // checkpointed.
                if (player == null || player != Player.m_localPlayer || Game.instance == null || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableSaving)) { error = "character-save-unavailable"; return false; }
                var profile = Game.instance.GetPlayerProfile();
                if (profile == null || string.IsNullOrEmpty(profile.GetFilename())) { error = "character-profile-unavailable"; return false; }
                // Copies the live player into the profile's player data, the byte array later
                // compared with disk.
                profile.SavePlayerData(player);
                var expected = (byte[])PlayerData.GetValue(profile);
                bool saved;
                // The save runs in a silent scope; null player data counts as a failed save
                // without calling Save.
                using (CharacterCheckpointPresentation.Enter()) saved = expected != null && profile.Save();
                if (!saved) { error = "character-save-failed"; return false; }
                // A separate profile instance reads the file back, so the comparison uses disk
                // contents, not the in-memory array.
                var check = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
                if (!check.Load() || !OwnerOperationQueue.Same(expected, (byte[])PlayerData.GetValue(check))) { error = "character-save-readback-mismatch"; return false; }
                // Recorded only after the readback matches, so the vault follow-up can reuse this
                // checkpoint.
                CharacterCheckpointPresentation.Verified(profile, expected);
                return true;
            }
            catch (Exception exception) { error = "character-save-error:" + exception.GetType().Name; return false; }
        }
    }
}
