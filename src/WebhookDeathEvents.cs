/*
 * On the client that owns a dying player, sends a death RPC with the victim, the attacker, the hit
 * type and a rising sequence number. The server turns it into a kill-feed message. Receive accepts
 * the RPC only when the victim matches the sender's own character and the sequence is higher than
 * the last one seen from that sender, which drops replays and duplicates. The player name comes
 * from the attacker's character, or else from a label for the hit type. Per-peer sequences are
 * dropped on disconnect and everything resets on ZNet.Awake.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace VikingsWebHook;

/// <summary>
/// Sends one kill-feed RPC from the client whose local player was killed.
/// </summary>
internal static class WebhookDeathEvents
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Player_OnDeath_ReportDeath
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            WebhookNetwork.Guard(delegate() { WebhookDeathEvents.Report(__instance); });
        }
    }

    internal static void Reset()
    {
        // Both the server's per-peer map and this client's counter are cleared, so a counter
        // restarting at 1 in a new session is not rejected.
        DeathSequences.Clear();
        _deathSequence = 0;
    }

    /// <summary>
    /// Called from WebhookPlayerEvents.LeftServer so a reconnecting peer can start its sequence
    /// again from 1.
    /// </summary>
    internal static void RemovePeer(long sender)
    {
        DeathSequences.Remove(sender);
    }

    internal static void Report(Player player)
    {
        // Runs only on the owner, and not when the ZDO already carries the dead flag, so a
        // repeated OnDeath on a dead player sends nothing.
        if (VikingsWebHookPlugin.CE_KillFeed_Enabled?.Value == true && player.m_nview && player.m_nview.IsOwner() && !player.m_nview.GetZDO().GetBool(ZDOVars.s_dead, false) && ZRoutedRpc.instance is not null)
        {
            HitData lastHit = player.m_lastHit;
            Character attacker = lastHit?.GetAttacker();
            ZRoutedRpc.instance.InvokeRoutedRPC(WebhookNetwork.DeathRpc, new object[] {
                player.GetZDOID(),
                (attacker == null) ? ZDOID.None : attacker.GetZDOID(),
                lastHit != null ? ((int)lastHit.m_hitType) : 0,
                ++ _deathSequence
            });
        }
    }

    internal static void Receive(long sender, ZDOID victim, ZDOID attacker, int cause, int sequence)
    {
        // The victim ID must equal the sender's own character, so a client can only report its own
        // death. Example: with a stored sequence of 3 for this sender, a sequence of 3 is rejected
        // and 4 is accepted.
        if (VikingsWebHookPlugin.CE_KillFeed_Enabled?.Value == true && sequence > 0 && WebhookIdentity.TryGetSender(sender, out ZDOID characterId, out string victimName) && characterId == victim && (!DeathSequences.TryGetValue(sender, out int lastSequence) || sequence > lastSequence))
        {
            // The sequence is stored before the local-attacker check, so even a death that posts
            // nothing uses up its number.
            DeathSequences[sender] = sequence;
            // The non-short-circuit & always runs TryGetPlayer. The result is true only when a
            // player was found and isLocal is set.
            if (WebhookIdentity.TryGetPlayer(attacker, out _, out var isLocal) & isLocal)
            {
                return;
            }
            string killer = WebhookIdentity.GetCharacterName(attacker);
            // When no character name resolves, for example ZDOID.None or a despawned attacker, the
            // hit-type label names the killer instead.
            if (string.IsNullOrEmpty(killer))
            {
                killer = GetCause(cause);
            }
            WebhookDiscord.Send(WebhookDiscord.SafeFormat(VikingsWebHookPlugin.CE_KillFeed_Message?.Value ?? "**{0}** foi morto por **{1}**", new object[] { victimName, killer }), VikingsWebHookPlugin.CE_KillFeed_Title?.Value ?? "Mortes", VikingsWebHookPlugin.CE_KillFeed_Url?.Value ?? "");
        }
    }

    internal static string GetCause(int cause)
    {
        // Any hit type not listed, including Undefined, falls to "Ambiente".
        switch ((HitData.HitType)cause)
        {
            case HitData.HitType.Fall:
                return "Queda";
            case HitData.HitType.Drowning:
                return "Afogamento";
            case HitData.HitType.Burning:
                return "Queimadura";
            case HitData.HitType.Poisoned:
                return "Envenenamento";
            case HitData.HitType.Freezing:
                return "Congelamento";
            case HitData.HitType.Smoke:
                return "Inalação de fumaça";
            case HitData.HitType.Water:
                return "Água";
            case HitData.HitType.EdgeOfWorld:
                return "Fim do mundo";
            case HitData.HitType.Impact:
                return "Impacto";
            case HitData.HitType.Cart:
                return "Carroça";
            case HitData.HitType.Tree:
                return "Árvore";
            case HitData.HitType.Self:
                return "ele mesmo";
            case HitData.HitType.Structural:
                return "Colapso estrutural";
            case HitData.HitType.Turret:
                return "Torreta";
            case HitData.HitType.Boat:
                return "Barco";
            case HitData.HitType.Stalagtite:
                return "Estalactite";
            case HitData.HitType.Catapult:
                return "Catapulta";
            case HitData.HitType.CinderFire:
                return "Queimadura por cinzas";
            case HitData.HitType.AshlandsOcean:
                return "Oceano de Ashlands";
            case HitData.HitType.PlayerHit:
                return "Jogador";
            default:
                return "Ambiente";
        }
    }

    /// <summary>
    /// Stores, per sender UID, the highest death sequence accepted so far.
    /// </summary>
    private static readonly Dictionary<long, int> DeathSequences = new Dictionary<long, int>();

    /// <summary>
    /// Counts this client's death reports. It is raised once for each RPC sent.
    /// </summary>
    private static int _deathSequence;
}
