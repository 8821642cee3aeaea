/*
 * Decides whether a peer or the local user is excluded from reports, by matching platform IDs
 * against a list kept in a config setting. The raw setting is split into entries, and each numeric
 * entry is expanded into bare, "V_" and "Steam_" aliases. Peers are matched by the host name of
 * their socket. The local user is matched by the full platform ID, and for Steam also by the bare
 * user number. The built set is cached and rebuilt only when the setting text changes.
 */
#nullable enable
using System.Collections.Generic;
using System;
using Splatform;

namespace VikingsWebHook;

/// <summary>
/// Skips reports for peers whose platform IDs are listed in the bypass setting.
/// Platform IDs are matched with and without the V_ and Steam_ prefixes.
/// </summary>
internal static class WebhookBypass
{
    /// <summary>
    /// Fails closed: a peer whose host ID cannot be read is not bypassed.
    /// </summary>
    internal static bool IsBypassedPeer(ZNetPeer? peer)
    {
        return TryGetPeerHostId(peer, out string hostId) && IsBypassedHost(hostId);
    }

    internal static bool IsLocalUserBypassed()
    {
        // Any exception, for example from the platform layer, makes the method return false
        // instead of throwing into the caller.
        try
        {
            if (ZNet.instance == null || PlatformManager.DistributionPlatform is null)
            {
                return false;
            }
            if (PlatformManager.DistributionPlatform.LocalUser is null)
            {
                return false;
            }
            PlatformUserID platformUserID = ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID;
            if (!platformUserID.IsValid)
            {
                return false;
            }
            HashSet<string> bypassSet = GetBypassSet();
            // The full ID string is tried first. The aliases in the set let it match entries
            // written with either prefix.
            string fullId = platformUserID.ToString().Trim();
            if (bypassSet.Contains(fullId))
            {
                return true;
            }
            // The bare numeric user ID is only tried for Steam users, so a plain number in the
            // list cannot match a user on another platform.
            if (platformUserID.m_platform == ZNet.instance.m_steamPlatform)
            {
                string userId = platformUserID.m_userID.ToString().Trim();
                if (bypassSet.Contains(userId))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
        }
        return false;
    }

    internal static bool IsBypassedHost(string? hostId)
    {
        if (string.IsNullOrWhiteSpace(hostId))
        {
            return false;
        }
        HashSet<string> bypassSet = GetBypassSet();
        // Matching is ordinal, so case matters here, although prefixes are stripped
        // case-insensitively when the set is built.
        return bypassSet.Contains(hostId!.Trim());
    }

    internal static bool TryGetPeerHostId(ZNetPeer? peer, out string hostId)
    {
        // hostId is always assigned, and it stays empty whenever the method returns false.
        hostId = string.Empty;
        if (peer is null)
        {
            return false;
        }
        try
        {
            // The RPC's socket is tried first. If it is missing, has no host name, or throws, the
            // peer's own m_socket is tried next.
            if (peer.m_rpc is not null)
            {
                ISocket socket = peer.m_rpc.GetSocket();
                if (socket is not null)
                {
                    string hostName = socket.GetHostName();
                    if (!string.IsNullOrWhiteSpace(hostName))
                    {
                        hostId = hostName.Trim();
                        return true;
                    }
                }
            }
        }
        catch
        {
        }
        try
        {
            if (peer.m_socket != null)
            {
                string hostName = peer.m_socket.GetHostName();
                if (!string.IsNullOrWhiteSpace(hostName))
                {
                    hostId = hostName.Trim();
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static HashSet<string> GetBypassSet()
    {
        string raw = VikingsWebHookPlugin.CE_GlobalBypassSteamIDs?.Value ?? "";
        // Rebuilds only when the setting text changes, so repeated checks reuse one set. The
        // initial cache already fits an unset setting.
        if (string.Equals(_cachedRaw, raw, StringComparison.Ordinal))
        {
            return _cachedSet;
        }
        _cachedRaw = raw;
        _cachedSet = BuildBypassSet(raw);
        return _cachedSet;
    }

    private static HashSet<string> BuildBypassSet(string raw)
    {
        HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return set;
        }
        // Commas, semicolons and whitespace all separate entries, so "1,2; 3" yields three
        // entries.
        string[] entries = raw.Split(new char[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string entry in entries)
        {
            string trimmed = entry.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                AddPlatformIdAliases(set, trimmed);
            }
        }
        return set;
    }

    /// <summary>
    /// Example: "Steam_123" adds "Steam_123", "123" and "V_123". A non-numeric entry such as "abc"
    /// is added only as itself.
    /// </summary>
    private static void AddPlatformIdAliases(HashSet<string> set, string value)
    {
        set.Add(value);
        string userId = value;
        // Only one prefix is stripped. If the rest does not parse as ulong, only the original
        // entry stays in the set.
        if (userId.StartsWith("V_", StringComparison.OrdinalIgnoreCase))
        {
            userId = userId.Substring(2);
        }
        else if (userId.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase))
        {
            userId = userId.Substring(6);
        }
        if (!ulong.TryParse(userId, out _))
        {
            return;
        }
        set.Add(userId);
        set.Add("V_" + userId);
        set.Add("Steam_" + userId);
    }

    private static string _cachedRaw = string.Empty;

    private static HashSet<string> _cachedSet = new HashSet<string>(StringComparer.Ordinal);
}
