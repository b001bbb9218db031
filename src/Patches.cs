using HarmonyLib;

namespace ValheimPlayerCards
{
    /// <summary>
    /// The game's network object is where both halves start: the server half opens with the
    /// world, each new link opens the exchange on its side, and joins, leaves and shutdown are
    /// reported from here.
    /// </summary>
    [HarmonyPatch(typeof(ZNet))]
    internal static class ZNetPatches
    {
        [HarmonyPostfix, HarmonyPatch("Awake")]
        private static void Awake(ZNet __instance)
        {
            if (__instance.IsServer()) ServerSide.Start();
        }

        [HarmonyPostfix, HarmonyPatch("OnNewConnection")]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer()) ServerSide.RegisterPeer(peer);
            else ClientSide.RegisterPeer(peer);
        }

        // The peer info carries the player's name, so a join is only known from here on.
        [HarmonyPostfix, HarmonyPatch("RPC_PeerInfo")]
        private static void RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer()) PlayerStore.OnPlayerJoined(ServerSide.FindPeer(rpc));
        }

        [HarmonyPostfix, HarmonyPatch("Disconnect")]
        private static void Disconnect(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer()) ServerSide.OnPeerLeft(peer);
        }

        [HarmonyPostfix, HarmonyPatch("OnDestroy")]
        private static void OnDestroy()
        {
            ServerSide.Stop();
            ClientSide.Reset();
        }
    }
}
