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
    /// A peer with no resolvable host name is never skipped.
    /// </summary>
    internal static bool IsBypassedPeer(ZNetPeer? peer)
    {
        return TryGetPeerHostId(peer, out string hostId) && IsBypassedHost(hostId);
    }

    internal static bool IsLocalUserBypassed()
    {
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
            // The local user matches either the full PlatformUserID string or, on the Steam
            // platform, the bare numeric user ID.
            PlatformUserID platformUserID = ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID;
            if (!platformUserID.IsValid)
            {
                return false;
            }
            HashSet<string> bypassSet = GetBypassSet();
            string text = platformUserID.ToString().Trim();
            if (bypassSet.Contains(text))
            {
                return true;
            }
            if (platformUserID.m_platform == ZNet.instance.m_steamPlatform)
            {
                string text2 = platformUserID.m_userID.ToString().Trim();
                if (bypassSet.Contains(text2))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
        }
        // Any exception while reading platform state yields false, so reports still go out.
        return false;
    }

    internal static bool IsBypassedHost(string? hostId)
    {
        if (string.IsNullOrWhiteSpace(hostId))
        {
            return false;
        }
        HashSet<string> bypassSet = GetBypassSet();
        // Matching is ordinal and case-sensitive after trimming; the aliases built from the
        // setting supply the prefixed forms.
        return bypassSet.Contains(hostId!.Trim());
    }

    internal static bool TryGetPeerHostId(ZNetPeer? peer, out string hostId)
    {
        // The socket behind m_rpc is tried first, then m_socket. Each attempt swallows its own
        // exceptions.
        hostId = string.Empty;
        if (peer is null)
        {
            return false;
        }
        try
        {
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
                string hostName2 = peer.m_socket.GetHostName();
                if (!string.IsNullOrWhiteSpace(hostName2))
                {
                    hostId = hostName2.Trim();
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Rebuilt only when the raw setting text changes; otherwise the cached set is reused.
    /// </summary>
    private static HashSet<string> GetBypassSet()
    {
        string text = VikingsWebHookPlugin.CE_GlobalBypassSteamIDs?.Value ?? "";
        if (string.Equals(_cachedRaw, text, StringComparison.Ordinal))
        {
            return _cachedSet;
        }
        _cachedRaw = text;
        _cachedSet = BuildBypassSet(text);
        return _cachedSet;
    }

    private static HashSet<string> BuildBypassSet(string raw)
    {
        HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return hashSet;
        }
        // Commas, semicolons, tabs, newlines and spaces all separate entries; for example "V_1,
        // 2;x" yields V_1, 2 and x.
        string[] array = raw.Split(new char[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string text in array)
        {
            string text2 = text.Trim();
            if (!string.IsNullOrWhiteSpace(text2))
            {
                AddPlatformIdAliases(hashSet, text2);
            }
        }
        return hashSet;
    }

    /// <summary>
    /// The entry is always kept as written. For example "steam_42" also adds "42", "V_42" and
    /// "Steam_42", while "abc" adds only itself.
    /// </summary>
    private static void AddPlatformIdAliases(HashSet<string> set, string value)
    {
        set.Add(value);
        string text = value;
        // The prefix test ignores case, but the set compares ordinally, so the written spelling is
        // kept alongside the canonical forms.
        if (text.StartsWith("V_", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(2);
        }
        else if (text.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(6);
        }
        // A remainder that is not a ulong gets no aliases.
        if (!ulong.TryParse(text, out _))
        {
            return;
        }
        set.Add(text);
        set.Add("V_" + text);
        set.Add("Steam_" + text);
    }

    private static string _cachedRaw = string.Empty;

    private static HashSet<string> _cachedSet = new HashSet<string>(StringComparer.Ordinal);
}
