/*
 * Posts join and leave messages on the server for each peer, tracking joined UIDs so each one is
 * announced once per connection. A join is recorded when the peer-info RPC leaves the peer ready
 * and named. A leave is reported from a prefix on Disconnect, while the peer's data is still
 * there. Bypassed peers are tracked but not announced.
 */
#nullable enable
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace VikingsWebHook;

/// <summary>
/// Detects successful joins and disconnects only for the reporting server.
/// </summary>
internal static class WebhookPlayerEvents
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class ZNet_RPC_PeerInfo_ReportJoin
    {
        [HarmonyPostfix]
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            WebhookNetwork.Guard(delegate() { WebhookPlayerEvents.JoinedServer(__instance, rpc); });
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class ZNet_Disconnect_ReportLeave
    {
        [HarmonyPrefix]
        private static void Prefix(ZNet __instance, ZNetPeer peer)
        {
            WebhookNetwork.Guard(delegate() { WebhookPlayerEvents.LeftServer(__instance, peer); });
        }
    }

    internal static void Reset()
    {
        Joined.Clear();
    }

    internal static void JoinedServer(ZNet network, ZRpc rpc)
    {
        // Joined.Add comes before the enabled and bypass checks, so a peer is recorded even when
        // nothing is posted. A repeated peer-info for the same UID posts nothing.
        if (network.IsServer() && network.GetPeer(rpc) is ZNetPeer peer && peer.IsReady() && peer.m_uid != 0L && !string.IsNullOrWhiteSpace(peer.m_playerName) && Joined.Add(peer.m_uid) && VikingsWebHookPlugin.CE_Players_Enabled?.Value == true && !WebhookBypass.IsBypassedPeer(peer))
        {
            WebhookDiscord.Send(WebhookDiscord.SafeFormat(VikingsWebHookPlugin.CE_Players_MessageJoin?.Value ?? "✅ **{0}** conectou", new object[] { peer.m_playerName.Trim() }), VikingsWebHookPlugin.CE_Players_Title?.Value ?? "Jogador", VikingsWebHookPlugin.CE_Players_Url?.Value ?? "");
        }
    }

    internal static void LeftServer(ZNet network, ZNetPeer? peer)
    {
        if (network.IsServer() && peer is not null)
        {
            // Death sequences are dropped for every disconnecting peer, whether or not its join
            // was ever recorded.
            WebhookDeathEvents.RemovePeer(peer.m_uid);
            // A leave is posted only for a UID recorded by JoinedServer, so peers that never
            // finished joining stay silent.
            if (Joined.Remove(peer.m_uid) && VikingsWebHookPlugin.CE_Players_Enabled?.Value == true && !WebhookBypass.IsBypassedPeer(peer))
            {
                WebhookDiscord.Send(WebhookDiscord.SafeFormat(VikingsWebHookPlugin.CE_Players_MessageLeave?.Value ?? "❌ **{0}** desconectou", new object[] { peer.m_playerName.Trim() }), VikingsWebHookPlugin.CE_Players_Title?.Value ?? "Jogador", VikingsWebHookPlugin.CE_Players_Url?.Value ?? "");
            }
        }
    }

    private static readonly HashSet<long> Joined = new HashSet<long>();
}
