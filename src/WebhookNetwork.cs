/*
 * Holds the RPC names shared by sender and receiver, resets the feature state on every ZNet.Awake,
 * and registers the server-side handlers. Guard wraps each patch and handler so an exception is
 * logged instead of reaching the game's code.
 */
using System;
using HarmonyLib;

namespace VikingsWebHook;

/// <summary>
/// Registers authenticated runtime RPCs. Domain handlers remain in feature files.
/// </summary>
internal static class WebhookNetwork
{
    /// <summary>
    /// Each name must be the same on client and server, because routed RPCs are matched by this
    /// string.
    /// </summary>
    internal const string DeathRpc = "VWH_PlayerDeath_106";

    internal const string BossRpc = "VWH_BossDeath_106";

    internal const string ChatRpc = "VWH_Chat_106";

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ZNet_Awake_InitializeNetwork
    {
        [HarmonyPostfix]
        private static void Postfix(ZNet __instance)
        {
            WebhookNetwork.Guard(delegate() { WebhookNetwork.Initialize(__instance); });
        }
    }

    internal static void Initialize(ZNet network)
    {
        // Resets run on every ZNet.Awake, on clients and servers alike, so no dedupe or sequence
        // state carries over between sessions.
        WebhookDeathEvents.Reset();
        WebhookBossEvents.Reset();
        WebhookPlayerEvents.Reset();
        WebhookServerEvents.Reset();
        // Only the server registers receivers. On clients these RPCs are only sent.
        if (network.IsServer() && ZRoutedRpc.instance is not null)
        {
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, int, int>(DeathRpc, (long sender, ZDOID victim, ZDOID attacker, int cause, int sequence) => WebhookNetwork.Guard(delegate() { WebhookDeathEvents.Receive(sender, victim, attacker, cause, sequence); }));
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(BossRpc, delegate (long sender, ZDOID boss, ZDOID attacker) {
                WebhookNetwork.Guard(delegate() { WebhookBossEvents.Receive(sender, boss, attacker); });
            });
            ZRoutedRpc.instance.Register<int, string>(ChatRpc, delegate (long sender, int type, string text) {
                WebhookNetwork.Guard(delegate() { WebhookChatEvents.Receive(sender, type, text); });
            });
        }
    }

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message or stack.
            VikingsWebHookPlugin.Log.LogWarning("Webhook event failed: " + ex.GetType().Name);
        }
    }
}
