// Stand-in for the RunicCharacterVault mod: every saved character file is uploaded to the server
// under a pending request id (a queued save); the server keeps the copy and acknowledges it on its
// next frame, and the acknowledgement saves the character again and uploads it, which ends the
// request. The plug-in hooks the game's profile save and runs the server's acknowledgements.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;

namespace RunicCharacterVault
{
    public class ProfileTransferService
    {
        private string _pendingRequest;
        private readonly Dictionary<long, byte[]> _stored = new Dictionary<long, byte[]>();
        private readonly List<KeyValuePair<long, string>> _acks = new List<KeyValuePair<long, string>>();
        private ZRoutedRpc _registered;

        /// <summary>Sends the saved character file to the server under the pending request.</summary>
        public void UploadSavedProfile(PlayerProfile profile)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || !File.Exists(profile.GetPath())) return;
            Register();
            _pendingRequest ??= System.Guid.NewGuid().ToString("N");
            var pkg = new ZPackage();
            pkg.Write(_pendingRequest);
            pkg.Write(File.ReadAllBytes(profile.GetPath()));
            ZRoutedRpc.instance.InvokeRoutedRPC("RunicCharacterVault_SaveRequest", pkg);
        }

        /// <summary>Server side: keeps the sender's character and acknowledges it on the next frame.</summary>
        public void ReceiveSaveRequest(long sender, ZPackage pkg)
        {
            string request = pkg.ReadString();
            _stored[sender] = pkg.ReadByteArray();
            _acks.Add(new KeyValuePair<long, string>(sender, request));
        }

        /// <summary>The server holds the upload: the queued save writes the character and uploads it.</summary>
        public void ReceiveSaveAck(ZRpc rpc, string request)
        {
            if (request != _pendingRequest) return;
            Game.instance.SavePlayerProfile(false, false);
            _pendingRequest = null;
        }

        public void BeginFinalDisconnectSave() => Game.instance.SavePlayerProfile(true, true);

        public void SaveManualClientProfile() => Game.instance.SavePlayerProfile(false, true);

        public void ResetClientState()
        {
            _pendingRequest = null;
            _acks.Clear();
        }

        internal void Tick()
        {
            if (ZRoutedRpc.instance == null) return;
            Register();
            var acks = _acks.ToArray();
            _acks.Clear();
            foreach (var ack in acks) ZRoutedRpc.instance.InvokeRoutedRPC(ack.Key, "RunicCharacterVault_SaveAck", ack.Value);
        }

        // Each world registers the calls once and starts with no request.
        private void Register()
        {
            if (_registered == ZRoutedRpc.instance) return;
            _registered = ZRoutedRpc.instance;
            ResetClientState();
            _registered.Register<ZPackage>("RunicCharacterVault_SaveRequest", ReceiveSaveRequest);
            _registered.Register<string>("RunicCharacterVault_SaveAck", (sender, request) => ReceiveSaveAck(null, request));
        }
    }

    [BepInPlugin("RunicCharacterVault", "RunicCharacterVault", "1.0.0")]
    public class VaultPlugin : BaseUnityPlugin
    {
        public static ProfileTransferService Service { get; } = new ProfileTransferService();

        private void Awake() => new Harmony("RunicCharacterVault").PatchAll(typeof(VaultPlugin).Assembly);

        private void Update() => Service.Tick();
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    internal static class ProfileSavedPatch
    {
        private static void Postfix(PlayerProfile __instance, bool __result)
        {
            if (__result) VaultPlugin.Service.UploadSavedProfile(__instance);
        }
    }
}
