using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingsWebHook.Tests;

// The plug-in is loaded into the stand-in game server once per run; what it posts is read from
// the stand-in Discord receiver.
public class PluginTests
{
    private static readonly DiscordReceiver Receiver;

    static PluginTests()
    {
        // Binding port 0 lets the system pick a free port; the listener stops at once so the
        // receiver can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Receiver = new DiscordReceiver(port);
        // Loading runs the plug-in's Awake, which binds the entries; the URL assignments below
        // need those fields set.
        Program.LoadPlugins(typeof(VikingsWebHookPlugin).Assembly.Location);
        string url = "http://127.0.0.1:" + port + "/";
        VikingsWebHookPlugin.CE_Server_Url.Value = VikingsWebHookPlugin.CE_Players_Url.Value = VikingsWebHookPlugin.CE_Chat_Url.Value = url;
        VikingsWebHookPlugin.CE_KillFeed_Url.Value = VikingsWebHookPlugin.CE_BossKill_Url.Value = url;
    }

    // Each test starts a new world, which clears the plug-in's state and reports online. Messages
    // go out in order, so whatever a failed test left comes before it.
    public PluginTests()
    {
        Program.StartWorld();
        // Next waits up to five seconds, so the loop ends on the online post or fails at the first
        // timeout instead of spinning.
        for (string message = Next(); message != "Servidor: 🟢 **Servidor online**"; message = Next())
        {
            Assert.NotEqual("(nothing)", message);
        }
    }

    private static string Next() => Receiver.Messages.TryTake(out string message, 5000) ? message : "(nothing)";

    private static void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            Program.Run(line);
        }
    }

    private static long Uid(string name) => Program.Players[name].m_nview.GetZDO().GetOwner();

    /// <summary>
    /// Runs the routed call as that player's session, so the plug-in sees that player's UID as the
    /// sender, as a forging client would appear.
    /// </summary>
    private static void Rpc(string name, string rpc, params object[] parameters) => Program.As(Uid(name), () => ZRoutedRpc.instance.InvokeRoutedRPC(rpc, parameters));

    [Fact]
    public void ShutdownReportsOffline()
    {
        Run("shutdown");
        Assert.Equal("Servidor: 🔴 **Servidor offline**", Next());
    }

    [Fact]
    public void OfflineIsReportedOnceAndOnlyAfterOnline()
    {
        // Two shutdowns give one offline post. On a fresh ZNet that never opened,
        // ShutdownWithoutSave posts nothing, so the next post is the online one.
        ZNet.instance.ShutdownWithoutSave();
        ZNet.instance.Shutdown();
        Assert.Equal("Servidor: 🔴 **Servidor offline**", Next());
        new GameObject("_NetScene").AddComponent<ZNet>();
        ZNet.instance.ShutdownWithoutSave();
        ZNet.instance.OpenServer();
        Assert.Equal("Servidor: 🟢 **Servidor online**", Next());
    }

    [Fact]
    public void JoinAndLeaveAreReported()
    {
        Run("join Alice Steam_1", "leave Alice");
        Assert.Equal("Jogador: ✅ **Alice** conectou", Next());
        Assert.Equal("Jogador: ❌ **Alice** desconectou", Next());
    }

    [Fact]
    public void RepeatedPeerInfoReportsOneJoin()
    {
        Run("join Bob Steam_2");
        ZNetPeer peer = ZNet.instance.GetPeer(Uid("Bob"));
        ZNet.instance.RPC_PeerInfo(peer.m_rpc, peer.m_uid, "Bob");
        Run("leave Bob");
        Assert.Equal("Jogador: ✅ **Bob** conectou", Next());
        Assert.Equal("Jogador: ❌ **Bob** desconectou", Next());
    }

    [Fact]
    public void ChatAndPingsAreReported()
    {
        Run("join Alice Steam_1", "chat Alice shout say \"hi\" \\o/", "ping Alice 12.6 -4.4");
        Next();
        Assert.Equal("Chat: [**Grito**] **Alice**: say \"hi\" \\o/", Next());
        // The ping at 12.6, -4.4 is reported by its rounded x and z, (13, -4), with Ping as the
        // chat type.
        Assert.Equal("Chat: [**Ping**] **Alice**: Ping (13, -4)", Next());
    }

    [Fact]
    public void ChatReceiverDropsBadTypesLongTextsAndUnknownSenders()
    {
        Run("join Alice Steam_1");
        Next();
        // Three forged calls are dropped: type 7 lies outside Talker.Type, 2001 characters are too
        // long, and UID 999 has no peer. So the first post is the later whisper.
        Rpc("Alice", WebhookNetwork.ChatRpc, 7, "bad type");
        Rpc("Alice", WebhookNetwork.ChatRpc, 1, new string('x', 2001));
        Program.As(999, () => ZRoutedRpc.instance.InvokeRoutedRPC(WebhookNetwork.ChatRpc, 1, "unknown"));
        Run("chat Alice whisper ok");
        Assert.Equal("Chat: [**Sussurro**] **Alice**: ok", Next());
    }

    [Fact]
    public void KillFeedNamesThePlayerTheCreatureOrTheCause()
    {
        // Bob is a player, while Greyling is not and is spawned as a creature. Fall parses as a
        // hit type, so it is named as the cause, translated as Queda.
        Run("join Alice Steam_1", "join Bob Steam_2", "die Alice Bob", "die Alice Greyling", "die Alice Fall");
        Next();
        Next();
        Assert.Equal("Mortes: **Alice** foi morto por **Bob**", Next());
        Assert.Equal("Mortes: **Alice** foi morto por **Greyling**", Next());
        Assert.Equal("Mortes: **Alice** foi morto por **Queda**", Next());
    }

    [Fact]
    public void ReplayedDeathsAndOtherPlayersDeathsAreRejected()
    {
        Run("join Alice Steam_1", "join Bob Steam_2", "die Alice Fall");
        Next();
        Next();
        Next();
        ZDOID alice = Program.Players["Alice"].GetZDOID();
        // Only the third forged call is posted. The first replays Alice's death, as the test name
        // says, and the second comes from Bob for Alice's character.
        Rpc("Alice", WebhookNetwork.DeathRpc, alice, ZDOID.None, (int)HitData.HitType.Fall, 1);
        Rpc("Bob", WebhookNetwork.DeathRpc, alice, ZDOID.None, (int)HitData.HitType.Fall, 9);
        Rpc("Alice", WebhookNetwork.DeathRpc, alice, ZDOID.None, (int)HitData.HitType.Drowning, 2);
        Assert.Equal("Mortes: **Alice** foi morto por **Afogamento**", Next());
    }

    [Fact]
    public void BossKillIsReported()
    {
        Run("join Alice Steam_1", "boss Alice defeated_eikthyr");
        Next();
        Assert.Equal("Morte de Chefes: **Alice** matou **Eikthyr**", Next());
    }

    [Fact]
    public void BossIsReportedOnceAndOnlyByItsOwner()
    {
        Run("join Alice Steam_1", "join Bob Steam_2");
        Next();
        Next();
        Character boss = Program.Spawn("Bonemass", Uid("Alice"), "defeated_bonemass");
        // Bob does not own the boss, so his claim is dropped. The owner's two deaths give one
        // post, with Unknown as killer because Spawn leaves m_lastHit unset.
        Rpc("Bob", WebhookNetwork.BossRpc, boss.GetZDOID(), Program.Players["Bob"].GetZDOID());
        Program.As(Uid("Alice"), boss.OnDeath);
        Program.As(Uid("Alice"), boss.OnDeath);
        Run("boss Alice defeated_eikthyr");
        Assert.Equal("Morte de Chefes: **Unknown** matou **Massa Óssea**", Next());
        Assert.Equal("Morte de Chefes: **Alice** matou **Eikthyr**", Next());
    }

    [Fact]
    public void BypassedPlayersAreNotReported()
    {
        // The host's Steam-prefixed ID and Carl's bare 42 are both exempt, so none of their events
        // is posted and Dan's join comes first.
        VikingsWebHookPlugin.CE_GlobalBypassSteamIDs.Value = "76561198000000009 steam_42";
        Run("host Hera Steam_76561198000000009", "chat Hera normal hi", "join Carl 42", "chat Carl normal hi", "die Carl Fall", "leave Carl", "join Dan 7");
        VikingsWebHookPlugin.CE_GlobalBypassSteamIDs.Value = "";
        Assert.Equal("Jogador: ✅ **Dan** conectou", Next());
    }

    [Fact]
    public void BypassAliasesAreAddedOnlyForNumbers()
    {
        VikingsWebHookPlugin.CE_GlobalBypassSteamIDs.Value = "steam_42;abc";
        Run("join Carl V_42", "join Cid Steam_42", "join Dan abc", "join Eve V_abc");
        VikingsWebHookPlugin.CE_GlobalBypassSteamIDs.Value = "";
        Assert.Equal("Jogador: ✅ **Eve** conectou", Next());
    }

    [Fact]
    public void DisabledEventsAndBadTemplates()
    {
        Run("join Alice Steam_1");
        Next();
        // With chat off nothing is posted. The next template asks for a fourth argument the chat
        // report does not supply, so it is posted unformatted.
        VikingsWebHookPlugin.CE_Chat_Enabled.Value = false;
        Run("chat Alice normal disabled");
        VikingsWebHookPlugin.CE_Chat_Enabled.Value = true;
        VikingsWebHookPlugin.CE_Chat_Message.Value = "**{0}** {3}";
        Run("chat Alice normal hi");
        VikingsWebHookPlugin.CE_Chat_Message.Value = "[{0}] **{1}**: {2}";
        Assert.Equal("Chat: **{0}** {3}", Next());
    }
}
