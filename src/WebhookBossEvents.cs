/*
 * On the client that owns a dying boss, sends the boss and attacker IDs as a routed RPC, and on
 * the server turns that RPC into one Discord message. Report runs from a prefix on
 * Character.OnDeath and needs the boss's defeat key to be in BossNames. Receive checks that the
 * sender owns the boss ZDO and takes the boss name from the server's own prefab, not from the RPC
 * data. Reported and ReportOrder stop a boss ID from being announced twice.
 * WebhookNetwork.Initialize clears them through Reset on every ZNet.Awake.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsWebHook;

/// <summary>
/// Boss-kill reporter run by the client that owns the boss.
/// </summary>
internal static class WebhookBossEvents
{
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class Character_OnDeath_ReportBoss
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            // Guard catches any exception from Report, so a reporting failure never stops the
            // game's own death handling.
            WebhookNetwork.Guard(delegate() { WebhookBossEvents.Report(__instance); });
        }
    }

    internal static void Reset()
    {
        // Reported and ReportOrder are cleared together so the eviction queue never names IDs the
        // set no longer holds.
        Reported.Clear();
        ReportOrder.Clear();
    }

    internal static void Report(Character character)
    {
        // Only the owning client sends, so each boss death gives one RPC. The defeat key doubles
        // as the boss filter: characters whose key is empty or missing from BossNames are ignored.
        if (VikingsWebHookPlugin.CE_BossKill_Enabled?.Value == true && character is not Player && character.m_nview && character.m_nview.IsOwner() && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey) && BossNames.ContainsKey(character.m_defeatSetGlobalKey) && ZRoutedRpc.instance is not null)
        {
            Character attacker = character.m_lastHit?.GetAttacker();
            // With no known attacker, ZDOID.None is sent and the server later shows the killer as
            // "Unknown".
            ZRoutedRpc.instance.InvokeRoutedRPC(WebhookNetwork.BossRpc, character.GetZDOID(), (attacker == null) ? ZDOID.None : attacker.GetZDOID());
        }
    }

    internal static void Receive(long sender, ZDOID bossId, ZDOID attackerId)
    {
        // The sender must be the server itself (a listen host) or a peer the server knows. RPCs
        // from unknown connections are dropped.
        if (VikingsWebHookPlugin.CE_BossKill_Enabled?.Value == true && ZNet.instance != null && ZNet.instance.IsServer() && (sender == ZNet.GetUID() || ZNet.instance.GetPeer(sender) is not null))
        {
            ZDO zdo;
            GameObject gameObject;
            // Each clause must pass in order. The boss ZDO exists and is owned by the sender, its
            // prefab has a Character, and that Character's defeat key maps to a name. Reported.Add
            // comes last, so only new IDs get past.
            if ((zdo = ZDOMan.instance?.GetZDO(bossId)) != null && zdo.GetOwner() == sender && (gameObject = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())) != null && gameObject.TryGetComponent(out Character character) && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey) && BossNames.TryGetValue(character.m_defeatSetGlobalKey, out string bossName) && Reported.Add(bossId))
            {
                ReportOrder.Enqueue(bossId);
                // The queue caps dedupe memory at 512 IDs. When a 513th boss is added, the oldest
                // ID leaves the set and could be announced again.
                if (ReportOrder.Count > 512)
                {
                    Reported.Remove(ReportOrder.Dequeue());
                }
                string killerName = "Unknown";
                if (WebhookIdentity.TryGetPlayer(attackerId, out string playerName, out bool isLocal))
                {
                    // Returning here leaves the boss marked as reported, so a later RPC for the
                    // same boss is also silent.
                    if (isLocal)
                    {
                        return;
                    }
                    killerName = playerName;
                }
                // SafeFormat fills {0} with the killer and {1} with the display name from
                // BossNames. Each setting falls back to its built-in default when unset.
                WebhookDiscord.Send(WebhookDiscord.SafeFormat(VikingsWebHookPlugin.CE_BossKill_Message?.Value ?? "**{0}** matou **{1}**", new object[] { killerName, bossName }), VikingsWebHookPlugin.CE_BossKill_Title?.Value ?? "Morte de Chefes", VikingsWebHookPlugin.CE_BossKill_Url?.Value ?? "");
            }
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively against m_defeatSetGlobalKey. Keys not listed here are
    /// never reported as boss kills.
    /// </summary>
    private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {
            "defeated_eikthyr",
            "Eikthyr"
        },
        {
            "defeated_gdking",
            "Ancião"
        },
        {
            "defeated_bonemass",
            "Massa Óssea"
        },
        {
            "defeated_dragon",
            "Moder"
        },
        {
            "defeated_goblinking",
            "Yagluth"
        },
        {
            "defeated_queen",
            "Rainha"
        },
        {
            "defeated_fader",
            "Fader"
        }
    };

    /// <summary>
    /// Holds the boss ZDOIDs already announced, in step with ReportOrder.
    /// </summary>
    private static readonly HashSet<ZDOID> Reported = new HashSet<ZDOID>();

    /// <summary>
    /// Keeps the order of insertion into Reported, so the oldest entry can be evicted first.
    /// </summary>
    private static readonly Queue<ZDOID> ReportOrder = new Queue<ZDOID>();
}
