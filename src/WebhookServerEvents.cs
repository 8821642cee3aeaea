/*
 * Posts one online message when a server opens and one offline message when it shuts down. Two
 * flags pair the messages. Offline needs a prior online and fires once, so running both shutdown
 * paths does not post twice. Clients never post, because each report checks
 * ZNet.instance.IsServer().
 */
using HarmonyLib;

namespace VikingsWebHook;

/// <summary>
/// Reports a dedicated or listen server becoming hostable and closing.
/// Clients and incoming join/leave callbacks do not emit server state.
/// </summary>
internal static class WebhookServerEvents
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OpenServer))]
    private static class ZNet_OpenServer_ReportOnline
    {
        private static void Postfix()
        {
            WebhookServerEvents.ReportOnline();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ZNet_Shutdown_ReportOffline
    {
        private static void Prefix()
        {
            WebhookServerEvents.ReportOffline();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ShutdownWithoutSave))]
    private static class ZNet_ShutdownWithoutSave_ReportOffline
    {
        private static void Prefix()
        {
            WebhookServerEvents.ReportOffline();
        }
    }

    /// <summary>
    /// Set by the first ReportOnline of a session. Cleared only by Reset.
    /// </summary>
    private static bool _online;

    /// <summary>
    /// Set once offline has been reported, so a second shutdown path stays silent.
    /// </summary>
    private static bool _offline;

    internal static void Reset()
    {
        _online = _offline = false;
    }

    internal static void ReportOnline()
    {
        if (!_online && ZNet.instance != null && ZNet.instance.IsServer())
        {
            _online = true;
            // Clearing _offline here lets the next shutdown report again after this online
            // message.
            _offline = false;
            if (VikingsWebHookPlugin.CE_Server_Enabled?.Value == true)
            {
                WebhookDiscord.Send(VikingsWebHookPlugin.CE_Server_MessageOnline?.Value ?? "🟢 **Servidor online**", VikingsWebHookPlugin.CE_Server_Title?.Value ?? "Servidor", VikingsWebHookPlugin.CE_Server_Url?.Value ?? "");
            }
        }
    }

    internal static void ReportOffline()
    {
        // With no prior online report, for example when OpenServer never ran, shutdown posts
        // nothing.
        if (_online && !_offline && ZNet.instance != null && ZNet.instance.IsServer())
        {
            _offline = true;
            if (VikingsWebHookPlugin.CE_Server_Enabled?.Value == true)
            {
                WebhookDiscord.Send(VikingsWebHookPlugin.CE_Server_MessageOffline?.Value ?? "🔴 **Servidor offline**", VikingsWebHookPlugin.CE_Server_Title?.Value ?? "Servidor", VikingsWebHookPlugin.CE_Server_Url?.Value ?? "");
            }
        }
    }
}
