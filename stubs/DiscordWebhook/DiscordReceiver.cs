// Stand-in for Discord's webhook endpoint: listens on 127.0.0.1, answers each POST with 204 as
// Discord does (400 for a body it can't read), and keeps each message as "TITLE: DESCRIPTION". Not Discord.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

public class DiscordReceiver
{
    public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

    private readonly HttpListener m_listener = new HttpListener();

    public DiscordReceiver(int port)
    {
        m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        m_listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    private void Listen()
    {
        while (true)
        {
            HttpListenerContext context = m_listener.GetContext();
            try
            {
                using JsonDocument body = JsonDocument.Parse(context.Request.InputStream);
                JsonElement embed = body.RootElement.GetProperty("embeds")[0];
                Messages.Add(embed.GetProperty("title").GetString() + ": " + embed.GetProperty("description").GetString());
                context.Response.StatusCode = 204;
            }
            catch (Exception)
            {
                // Discord answers a body it can't read with 400 Bad Request.
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5005;
        DiscordReceiver receiver = new DiscordReceiver(port);
        Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
        foreach (string message in receiver.Messages.GetConsumingEnumerable())
        {
            Console.WriteLine(message);
        }
    }
}
