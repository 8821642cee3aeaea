// Stand-in for the game's dedicated server with BepInEx: loads the plug-in DLL, starts the world and
// takes one command a line that makes the game's events happen. It posts nothing itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using Splatform;
using UnityEngine;

public static class Program
{
    public const string Commands = "Commands: host NAME PLATFORMID | join NAME HOSTID | chat NAME whisper|normal|shout TEXT... | ping NAME X Z | die NAME [KILLER] [HITTYPE] | boss NAME KEY | leave NAME | shutdown [nosave]";

    public static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);

    private static long s_lastUID = ZNet.s_serverUID;

    public static void Main(string[] args)
    {
        LoadPlugins(args[0]);
        StartWorld();
        Console.WriteLine(Commands);
        string line;
        while ((line = Console.ReadLine()) != null && Run(line))
        {
        }
    }

    // Each [BepInPlugin] class is created on a GameObject, as BepInEx does, so its Awake runs.
    public static void LoadPlugins(string path)
    {
        foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes())
        {
            if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin info)
            {
                Console.WriteLine("Loading [" + info.Name + " " + info.Version + "]");
                // Each plug-in gets its own GameObject here, where BepInEx adds every plug-in to
                // one shared manager object.
                new GameObject(info.Name).AddComponent(type);
            }
        }
    }

    public static void StartWorld()
    {
        Players.Clear();
        Player.m_localPlayer = null;
        new GameObject("_NetScene").AddComponent<ZNet>();
        new GameObject("Chat").AddComponent<Chat>();
        ZNet.instance.OpenServer();
    }

    // Returns false once the server has shut down.
    public static bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words[0])
            {
                case "host":
                    PlatformManager.DistributionPlatform.LocalUser = new User { PlatformUserID = new PlatformUserID(words[2]) };
                    SpawnPlayer(words[1], ZNet.s_serverUID);
                    return true;
                case "join":
                    ZNetPeer peer = new ZNetPeer(new ZSocket(words[2]));
                    ZNet.instance.m_peers.Add(peer);
                    ZNet.instance.RPC_PeerInfo(peer.m_rpc, ++s_lastUID, words[1]);
                    SpawnPlayer(words[1], s_lastUID);
                    return true;
                case "shutdown":
                    if (words.Length > 1 && words[1] == "nosave")
                    {
                        ZNet.instance.ShutdownWithoutSave();
                    }
                    else
                    {
                        ZNet.instance.Shutdown();
                    }
                    return false;
            }
            Player player = Players[words[1]];
            long uid = player.m_nview.GetZDO().GetOwner();
            switch (words[0])
            {
                case "chat":
                    As(uid, () => Chat.instance.SendText(Enum.Parse<Talker.Type>(words[2], true), string.Join(' ', words[3..])));
                    return true;
                case "ping":
                    As(uid, () => Chat.instance.SendPing(new Vector3(float.Parse(words[2], CultureInfo.InvariantCulture), 0f, float.Parse(words[3], CultureInfo.InvariantCulture))));
                    return true;
                case "die":
                    player.m_lastHit = new HitData();
                    foreach (string word in words[2..])
                    {
                        if (Enum.TryParse(word, true, out HitData.HitType hitType))
                        {
                            player.m_lastHit.m_hitType = hitType;
                        }
                        else
                        {
                            player.m_lastHit.m_attacker = Players.TryGetValue(word, out Player killer) ? killer : Spawn(word, uid, "");
                        }
                    }
                    As(uid, player.OnDeath);
                    // The player respawns at once with a new character and ZDO, where in the game
                    // respawning waits for the player.
                    SpawnPlayer(player.m_name, uid);
                    return true;
                case "boss":
                    Character boss = Spawn(words[2], uid, words[2]);
                    boss.m_lastHit = new HitData { m_attacker = player };
                    As(uid, boss.OnDeath);
                    return true;
                case "leave":
                    Players.Remove(words[1]);
                    ZNet.instance.Disconnect(ZNet.instance.GetPeer(uid));
                    return true;
            }
        }
        catch (Exception)
        {
        }
        Console.WriteLine(Commands);
        return true;
    }

    // Runs the action as the session with that UID, as that client would.
    public static void As(long uid, Action action)
    {
        long acting = ZNet.s_uid;
        ZNet.s_uid = uid;
        try
        {
            action();
        }
        finally
        {
            ZNet.s_uid = acting;
        }
    }

    // A character made from the prefab of that name, whose ZDO the session owns.
    public static Character Spawn(string prefab, long owner, string defeatKey)
    {
        if (!ZNetScene.instance.GetPrefab(prefab.GetHashCode()))
        {
            ZNetScene.instance.AddPrefab(Make(prefab, defeatKey).gameObject);
        }
        Character spawned = null;
        As(owner, () => spawned = Make(prefab, defeatKey));
        return spawned;
    }

    private static Character Make(string prefab, string defeatKey)
    {
        GameObject gameObject = new GameObject(prefab);
        gameObject.AddComponent<ZNetView>();
        Character character = gameObject.AddComponent<Character>();
        character.m_name = prefab;
        character.m_defeatSetGlobalKey = defeatKey;
        return character;
    }

    private static void SpawnPlayer(string name, long uid)
    {
        Player player = null;
        As(uid, () => {
            GameObject gameObject = new GameObject("Player");
            gameObject.AddComponent<ZNetView>();
            player = gameObject.AddComponent<Player>();
        });
        player.m_name = name;
        Players[name] = player;
        if (uid == ZNet.s_serverUID)
        {
            Player.m_localPlayer = player;
        }
        else
        {
            ZNet.instance.GetPeer(uid).m_characterID = player.GetZDOID();
        }
    }
}
