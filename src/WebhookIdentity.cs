using UnityEngine;

namespace VikingsWebHook;

/// <summary>
/// Server-side player lookups. Names come from the server's own peers, local player and prefabs,
/// never from what a client sent.
/// </summary>
internal static class WebhookIdentity
{
    /// <summary>
    /// The server's own UID is its local player (a listen server); any other sender is a peer.
    /// Bypassed players do not resolve, so their chat and deaths are not reported.
    /// </summary>
    internal static bool TryGetSender(long sender, out ZDOID characterId, out string playerName)
    {
        characterId = ZDOID.None;
        playerName = "";
        if (ZNet.instance == null)
        {
            return false;
        }
        if (sender == ZNet.GetUID())
        {
            Player player = Player.m_localPlayer;
            if (!player || string.IsNullOrWhiteSpace(player.GetPlayerName()) || WebhookBypass.IsLocalUserBypassed())
            {
                return false;
            }
            characterId = player.GetZDOID();
            playerName = player.GetPlayerName().Trim();
            return true;
        }
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer is null || string.IsNullOrWhiteSpace(peer.m_playerName) || WebhookBypass.IsBypassedPeer(peer))
        {
            return false;
        }
        characterId = peer.m_characterID;
        playerName = peer.m_playerName.Trim();
        return true;
    }

    internal static bool TryGetPlayer(ZDOID characterId, out string playerName, out bool isLocal)
    {
        playerName = "";
        isLocal = false;
        if (characterId == ZDOID.None || ZNet.instance == null)
        {
            return false;
        }
        if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == characterId)
        {
            playerName = Player.m_localPlayer.GetPlayerName();
            isLocal = true;
            return true;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_characterID == characterId)
            {
                playerName = peer.m_playerName;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A player's name, else the creature's from its prefab; "" when nothing resolves.
    /// </summary>
    internal static string GetCharacterName(ZDOID characterId)
    {
        if (TryGetPlayer(characterId, out string playerName, out _))
        {
            return playerName;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(characterId);
        GameObject gameObject;
        if (zdo == null || (gameObject = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())) == null || !gameObject.TryGetComponent(out Character character) || string.IsNullOrEmpty(character.m_name))
        {
            return "";
        }
        return Localization.instance.Localize(character.m_name);
    }
}
