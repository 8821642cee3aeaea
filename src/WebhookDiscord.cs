using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace VikingsWebHook;

/// <summary>
/// Posts embeds to Discord webhooks from one worker thread, in the order sent.
/// </summary>
internal static class WebhookDiscord
{
    private static readonly HttpClient Client = new HttpClient();

    private static readonly Queue<KeyValuePair<string, string>> Pending = new Queue<KeyValuePair<string, string>>();

    private static bool _posting;

    /// <summary>
    /// The game thread never waits. The worker is not a background thread, so messages queued
    /// during shutdown still go out before the process ends; it stops once the queue is empty.
    /// </summary>
    internal static void Send(string content, string title, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        string body = "{\"embeds\":[{\"title\":" + Quote(title) + ",\"description\":" + Quote(LimitContent(content)) + "}]}";
        lock (Pending)
        {
            Pending.Enqueue(new KeyValuePair<string, string>(url.Trim(), body));
            if (_posting)
            {
                return;
            }
            _posting = true;
        }
        new Thread(PostPending) { Name = "VikingsWebHook" }.Start();
    }

    internal static string SafeFormat(string format, object[] args)
    {
        try
        {
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// Discord's message limit, and the bound that the chat receiver checks.
    /// </summary>
    internal static string LimitContent(string text)
    {
        return text.Length <= 2000 ? text : text.Substring(0, 2000);
    }

    private static void PostPending()
    {
        while (true)
        {
            KeyValuePair<string, string> message;
            lock (Pending)
            {
                if (Pending.Count == 0)
                {
                    _posting = false;
                    return;
                }
                message = Pending.Dequeue();
            }
            try
            {
                using HttpResponseMessage response = Client.Send(new HttpRequestMessage(HttpMethod.Post, message.Key) { Content = new StringContent(message.Value, Encoding.UTF8, "application/json") });
                if (!response.IsSuccessStatusCode)
                {
                    VikingsWebHookPlugin.Log.LogWarning("Webhook post failed: " + (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                VikingsWebHookPlugin.Log.LogWarning("Webhook post failed: " + ex.GetType().Name);
            }
        }
    }

    private static string Quote(string text)
    {
        StringBuilder builder = new StringBuilder("\"");
        foreach (char c in text)
        {
            if (c == '"' || c == '\\')
            {
                builder.Append('\\').Append(c);
            }
            else if (c < ' ')
            {
                builder.Append("\\u").Append(((int)c).ToString("x4"));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.Append('"').ToString();
    }
}
