// Stand-in for the game's own types, as the plug-in calls them; not the game. One process plays the
// server and its clients: ZNet.GetUID() is the session acting now, and the console switches it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    internal static long s_uid;

    internal static long s_serverUID = 1;

    public string m_steamPlatform = "Steam";

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static long GetUID() => s_uid;

    // This process always hosts; clients act through GetUID.
    public bool IsServer() => true;

    public void Awake()
    {
        instance = this;
        s_uid = s_serverUID;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
    }

    public void OpenServer() => Console.WriteLine("Server open");

    public void Shutdown() => Console.WriteLine("Server shut down");

    public void ShutdownWithoutSave() => Console.WriteLine("Server shut down without saving");

    public void RPC_PeerInfo(ZRpc rpc, long uid, string playerName)
    {
        ZNetPeer peer = GetPeer(rpc);
        peer.m_uid = uid;
        peer.m_playerName = playerName;
    }

    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public List<ZNetPeer> GetPeers() => m_peers;
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => m_functions[name] = f;

    // The handler runs on the server, with the acting session as the sender.
    public void InvokeRoutedRPC(string name, params object[] parameters)
    {
        // The handler runs at once, inside this call, whereas in the game a client's call is sent
        // over the network and handled on the server later.
        long sender = ZNet.s_uid;
        if (m_functions.TryGetValue(name, out Delegate f))
        {
            ZNet.s_uid = ZNet.s_serverUID;
            try
            {
                f.DynamicInvoke([sender, .. parameters]);
            }
            finally
            {
                ZNet.s_uid = sender;
            }
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None;
}

public class ZDO
{
    public readonly ZDOID m_uid;
    private readonly long m_owner;
    private readonly int m_prefab;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public ZDO(ZDOID uid, long owner, int prefab)
    {
        m_uid = uid;
        m_owner = owner;
        m_prefab = prefab;
    }

    public long GetOwner() => m_owner;

    public int GetPrefab() => m_prefab;

    public bool GetBool(int hash, bool defaultValue) => m_bools.GetValueOrDefault(hash, defaultValue);

    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public static class ZDOVars
{
    /// <summary>
    /// Hashes here come from string.GetHashCode, which .NET randomizes per process, while the
    /// game's hashes use its own stable string hash, so these values match only within one run.
    /// </summary>
    public static readonly int s_dead = "dead".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    private uint m_nextID;

    // The new ZDO is owned by the session acting now.
    public ZDO CreateNewZDO(int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextID), ZNet.GetUID(), prefab);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.GetValueOrDefault(id);
}

public class ZNetScene
{
    public static ZNetScene instance;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetHashCode()] = prefab;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(gameObject.name.GetHashCode());

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";
    public HitData m_lastHit;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    // Drops, global keys and removal are not stood in.
    public virtual void OnDeath() => Console.WriteLine(m_name + " died");
}

public class Player : Character
{
    public static Player m_localPlayer;

    public string GetPlayerName() => m_name;

    public override void OnDeath()
    {
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        base.OnDeath();
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        Fall,
        Drowning,
        Burning,
        Poisoned,
        Freezing,
        Smoke,
        Water,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean,
        PlayerHit
    }

    public HitType m_hitType;

    /// <summary>
    /// The game stores the attacker's ZDOID here and GetAttacker looks the character up; this stub
    /// holds the Character itself.
    /// </summary>
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Talker
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}

// Delivery of chat to the other players is not stood in.
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public void Awake() => instance = this;

    public void SendText(Talker.Type type, string text) => Console.WriteLine(type + ": " + text);

    public void SendPing(Vector3 position) => Console.WriteLine("Ping at " + position.x + ", " + position.z);
}

public class Localization
{
    public static Localization instance = new Localization();

    // There are no translations here, so every text comes back as it is.
    public string Localize(string text) => text;
}
