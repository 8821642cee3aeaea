/*
 * Forwards chat lines and map pings sent by the local client to the server as a routed RPC, where
 * Receive validates them and posts them to Discord. The client side trims the text and caps its
 * length before sending. The server side rejects blank or overlong text and unknown message types,
 * and takes the player name from the server's own record of the sender, not from the payload.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsWebHook;

/// <summary>
/// Public and proximity chat observed by the client that owns the Chat script.
/// </summary>
internal static class WebhookChatEvents
{
    [HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
    private static class Chat_SendText_ReportChat
    {
        [HarmonyPostfix]
        private static void Postfix(Talker.Type type, string text)
        {
            // As a postfix, this reports only after the game has handled the send, and Guard
            // swallows any error.
            WebhookNetwork.Guard(delegate() { WebhookChatEvents.Report(type, text); });
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
    private static class Chat_SendPing_ReportPing
    {
        private static void Postfix(Vector3 position)
        {
            WebhookNetwork.Guard(delegate() { WebhookChatEvents.ReportPing(position); });
        }
    }

    internal static void Report(Talker.Type type, string text)
    {
        // Whitespace-only messages are not sent. LimitContent caps the trimmed text before it goes
        // over the network.
        if (VikingsWebHookPlugin.CE_Chat_Enabled?.Value == true && !string.IsNullOrWhiteSpace(text) && ZRoutedRpc.instance is not null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(WebhookNetwork.ChatRpc, new object[] {
                (int)type,
                WebhookDiscord.LimitContent(text.Trim())
            });
        }
    }

    internal static void ReportPing(Vector3 position)
    {
        // Only the horizontal x and z are shown. For example, (12.6, 40, -3.4) becomes "Ping (13,
        // -3)".
        Report(Talker.Type.Ping, string.Format("Ping ({0}, {1})", Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.z)));
    }

    internal static void Receive(long sender, int type, string text)
    {
        // Text over 2000 characters is dropped rather than shortened, since the client already
        // limits what it sends.
        if (VikingsWebHookPlugin.CE_Chat_Enabled?.Value != true || string.IsNullOrWhiteSpace(text) || text.Length > 2000)
        {
            return;
        }
        // Only the numeric types 0 through 3 pass. Any other value ends handling.
        switch (type)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                break;
            default:
                return;
        }
        // The name shown comes from the server's lookup of the sender. A sender that cannot be
        // resolved produces no message.
        if (!WebhookIdentity.TryGetSender(sender, out _, out string playerName))
        {
            return;
        }
        WebhookDiscord.Send(WebhookDiscord.SafeFormat(VikingsWebHookPlugin.CE_Chat_Message?.Value ?? "[{0}] **{1}**: {2}", new object[] {
            GetTypeLabel((Talker.Type)type),
            playerName,
            text.Trim()
        }), VikingsWebHookPlugin.CE_Chat_Title?.Value ?? "Chat", VikingsWebHookPlugin.CE_Chat_Url?.Value ?? "");
    }

    internal static string GetTypeLabel(Talker.Type type)
    {
        // Shout, Ping and Whisper get their own labels. Every other type, including normal chat,
        // is labelled "**Chat**".
        return (type is Talker.Type.Shout) ? "**Grito**" : ((type is Talker.Type.Ping) ? "**Ping**" : ((type != Talker.Type.Whisper) ? "**Chat**" : "**Sussurro**"));
    }
}
