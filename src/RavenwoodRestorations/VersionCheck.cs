/*
 * Enforces matching mod versions between peers. On every new connection both sides register the
 * version RPC and send their own version; the handler stores a mismatch message for the
 * connect-error screen and, on the server, either rejects the peer or adds it to ValidatedPeers.
 * The server's RPC_PeerInfo prefix refuses any peer not in that list, and Disconnect removes peers
 * from it, so validation depends on the version packet arriving before peer info.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace RavenwoodRestorations;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public static class RegisterAndCheckVersion {
  private static void Prefix(ZNetPeer peer, ref ZNet __instance) {
    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug("Registering version RPC handler");
    // Registered before invoking, so the handler is in place when the other side's version arrives
    // on this connection.
    peer.m_rpc.Register<ZPackage>("RavenwoodRestorations_VersionCheck", RpcHandlers.RPC_RavenwoodRestorations_Version);
    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogInfo("Invoking version check");
    ZPackage package = new ZPackage();
    package.Write(MyPluginInfo.MOD_VERSION);
    peer.m_rpc.Invoke("RavenwoodRestorations_VersionCheck", package);
  }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
public static class VerifyClient {
  private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance) {
    // A peer with no validated version by the time its peer info arrives is sent ErrorVersion and
    // the original handler is skipped.
    if (__instance.IsServer() && !RpcHandlers.ValidatedPeers.Contains(rpc)) {
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(
          $"Peer ({rpc.m_socket.GetHostName()}) never sent version or couldn't due to previous disconnect, disconnecting");
      rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
      return false;
    }

    return true;
  }

  private static void Postfix(ZNet __instance) {
    // Sends an empty routed request to the server peer after peer info is handled.
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
        "RavenwoodRestorationsRequestAdminSync", new ZPackage());
  }
}

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public class ShowConnectionError {
  private static void Postfix(FejdStartup __instance) {
    if (!__instance.m_connectionFailedPanel.activeSelf) {
      return;
    }

    __instance.m_connectionFailedError.fontSizeMax = 25f;
    __instance.m_connectionFailedError.fontSizeMin = 15f;
    // Appends whatever the version handler last stored in ConnectionError.
    __instance.m_connectionFailedError.text += $"\n{RavenwoodRestorationsPlugin.ConnectionError}";
  }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class RemoveDisconnectedPeerFromVerified {
  private static void Prefix(ZNetPeer peer, ref ZNet __instance) {
    if (!__instance.IsServer()) {
      return;
    }

    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogInfo(
        $"Peer ({peer.m_rpc.m_socket.GetHostName()}) disconnected, removing from validated list");
    // Removing a peer that was never validated leaves the list unchanged.
    RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
  }
}

public static class RpcHandlers {
  /// <summary>
  /// Filled only by the server when a peer's version matches; checked by VerifyClient.
  /// </summary>
  public static readonly List<ZRpc> ValidatedPeers = new();

  public static void RPC_RavenwoodRestorations_Version(ZRpc rpc, ZPackage pkg) {
    string version = pkg.ReadString();
    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogInfo(
        $"Version check, local: {MyPluginInfo.MOD_VERSION},  remote: {version}");
    // Exact string comparison: "1.0.2" against "1.0.10" or any other text is a mismatch, whichever
    // side is newer.
    if (version != MyPluginInfo.MOD_VERSION) {
      RavenwoodRestorationsPlugin.ConnectionError =
          $"RavenwoodRestorations Installed: {MyPluginInfo.MOD_VERSION}\n Needed: {version}";
      // On a client the stored message is shown later by ShowConnectionError.
      if (!ZNet.instance.IsServer()) {
        // Just set an error message, client does not need to do anything
        return;
      }

      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(
          $"Peer ({rpc.m_socket.GetHostName()}) has incompatible version, disconnecting...");
      // The rejected peer is not added to ValidatedPeers, so its peer info is refused as well.
      rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
      return;
    }

    if (!ZNet.instance.IsServer()) {
      // Client got a version packet
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogInfo("Received same version from server!");
      return;
    }

    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogInfo(
        $"Adding peer ({rpc.m_socket.GetHostName()}) to validated list");
    // Only the server reaches this point, and only for a matching version.
    ValidatedPeers.Add(rpc);
  }
}
