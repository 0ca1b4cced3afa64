/*
 * Stand-in for the game's own types (global namespace, as the game declares them), not the game:
 * only the members the plug-in calls, plus the few a host needs to build a world and read what
 * the plug-in did. The world is two functions of (x, z) given by the host; the network is two
 * connected ends in one process; prefabs and clips are blank placeholders; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds just enough game state to run the plug-in in one process. WorldGenerator.instance answers
/// biome and height queries from the host's two functions. ZoneSystem, ZNet, MessageHud, ZNetScene
/// and Minimap set their static instance in Awake and clear it in OnDestroy, so each must be
/// created through a GameObject before it is used. A call sent over ZRpc waits in the other end's
/// queue until that end's Update runs, and ZNet.Update does this only for peers it has connected.
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance?.GetBiome(point) ?? Biome.None;
}

/// <summary>The world: a biome and a ground height for each (x, z), given by its creator.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly Func<float, float, Heightmap.Biome> _biome;
    private readonly Func<float, float, float> _height;

    public WorldGenerator(Func<float, float, Heightmap.Biome> biome, Func<float, float, float> height)
    {
        _biome = biome; _height = height;
        instance = this;
    }

    public float GetHeight(float wx, float wy) => _height(wx, wy);
    public Heightmap.Biome GetBiome(Vector3 point) => _biome(point.x, point.z);

    public BiomeSector GetBiomeSector(float wx, float wy, bool raycast)
    {
        var b = _biome(wx, wy);
        return b == Heightmap.Biome.None ? BiomeSector.Empty : new BiomeSector(b);
    }
}

public class BiomeType { public Heightmap.Biome Biome; }

public class BiomeSector
{
    public static readonly BiomeSector Empty = new BiomeSector(Heightmap.Biome.None);
    public static readonly BiomeSector EmptyMeadows = new BiomeSector(Heightmap.Biome.Meadows);
    public static readonly BiomeSector EmptyBlackForest = new BiomeSector(Heightmap.Biome.BlackForest);
    public static readonly BiomeSector EmptyEdge = new BiomeSector(Heightmap.Biome.None);

    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
    public Heightmap.Biome Biome;
    public BiomeType BiomeType;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
}

/// <summary>Moves its body at a fixed speed along the direction it is given.</summary>
public class Character : MonoBehaviour
{
    private Rigidbody m_body;
    private Vector3 m_moveDir;
    public float m_speed = 10f;
    public bool m_dead, m_debugFly, m_intro, m_teleporting, m_attachedToShip;
    public Ship m_standingOnShip;

    private void Awake() { m_body = GetComponent<Rigidbody>(); }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_body == null) return;
        Vector3 v = m_moveDir * m_speed;
        m_body.linearVelocity = new Vector3(v.x, m_body.linearVelocity.y, v.z);
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public bool IsDead() => m_dead;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InIntro() => m_intro;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttachedToShip() => m_attachedToShip;
    public Ship GetStandingOnShip() => m_standingOnShip;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly HashSet<string> m_uniqueKeys = new HashSet<string>();

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) { m_uniqueKeys.Add(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        return true;
    }
}

/// <summary>Keeps its sailing velocity; the players aboard are listed in m_players.</summary>
public class Ship : MonoBehaviour
{
    private Rigidbody m_body;
    public bool m_owner = true;
    public readonly List<Player> m_players = new List<Player>();

    private void Awake() { m_body = GetComponent<Rigidbody>(); }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt) { }

    public bool IsOwner() => m_owner;
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>One end of a connection; Invoke queues a copy of the call at the other end.</summary>
public class ZRpc
{
    private ZRpc m_other;
    private readonly Dictionary<string, Action<ZRpc, object>> m_handlers = new Dictionary<string, Action<ZRpc, object>>();
    private readonly Queue<(string method, object[] args)> m_inbox = new Queue<(string, object[])>();

    public static void Connect(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc(); b = new ZRpc();
        a.m_other = b; b.m_other = a;
    }

    /// <summary>
    /// A handler takes one argument, because Update passes only the first parameter of each call. A
    /// call to a name with no handler is dropped without notice.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) { m_handlers[name] = (rpc, arg) => f(rpc, (T)arg); }

    public void Invoke(string method, params object[] parameters)
    {
        m_other.m_inbox.Enqueue((method, parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).ToArray()));
    }

    /// <summary>Hands each call that arrived to the handler registered under its name.</summary>
    public void Update()
    {
        while (m_inbox.Count > 0)
        {
            var (method, args) = m_inbox.Dequeue();
            if (m_handlers.TryGetValue(method, out var handler)) handler(this, args.FirstOrDefault());
        }
    }
}

public class ZNetPeer
{
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
    public ZRpc m_rpc;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer, m_isAdmin;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { foreach (var peer in m_peers.ToArray()) peer.m_rpc.Update(); }

    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>A peer connects.</summary>
    public void Connect(ZNetPeer peer) { OnNewConnection(peer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Prints a message as it appears; the same text shown again is not printed twice.</summary>
    public void ShowMessage(MessageType type, string text)
    {
        if (text != m_lastMessage) Console.WriteLine(text);
        m_lastMessage = text;
    }
}

public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips; }

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class PrivateArea : MonoBehaviour { public EffectList m_flashEffect = new EffectList(); }

public class ShieldGenerator : MonoBehaviour
{
    public EffectList m_shieldHitEffects = new EffectList();
    public EffectList m_shieldLowLoop = new EffectList();
}

/// <summary>Holds a ward and a shield generator prefab, with their effects and blank clips.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        var wardHit = new GameObject("ward_hit", typeof(ZSFX));
        wardHit.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = "ward_hit" } };
        var ward = new GameObject("ward", typeof(PrivateArea));
        ward.GetComponent<PrivateArea>().m_flashEffect = Effects(wardHit);

        var shield = new GameObject("shield_generator", typeof(ShieldGenerator));
        var gen = shield.GetComponent<ShieldGenerator>();
        gen.m_shieldHitEffects = Effects(Sound("shield_hit", false));
        gen.m_shieldLowLoop = Effects(Sound("shield_low_loop", true));
        Sound("shield_hum", true).transform.SetParent(shield.transform, false);
        m_prefabs.Add(ward);
        m_prefabs.Add(shield);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static GameObject Sound(string name, bool loop)
    {
        var go = new GameObject(name, typeof(AudioSource));
        var src = go.GetComponent<AudioSource>();
        src.clip = new AudioClip { name = name };
        src.loop = loop;
        return go;
    }

    private static EffectList Effects(GameObject prefab) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
}

/// <summary>
/// The map: m_textureSize² pixels of m_pixelSize metres centred on the world's origin, with one
/// explored bit a pixel.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public MapMode m_mode;
    public int m_textureSize = 2048;
    public float m_pixelSize = 10f;
    private BitArray m_explored, m_exploredOthers;

    private void Awake()
    {
        instance = this;
        m_mapImageLarge = new GameObject("map_large", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        m_mapImageSmall = new GameObject("map_small", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Marks explored each pixel whose centre lies within radius of p.</summary>
    public void Explore(Vector3 p, float radius)
    {
        float half = m_textureSize * m_pixelSize / 2f;
        for (int y = 0; y < m_textureSize; y++)
        {
            float dz = (y + 0.5f) * m_pixelSize - half - p.z;
            if (Math.Abs(dz) > radius) continue;
            for (int x = 0; x < m_textureSize; x++)
            {
                float dx = (x + 0.5f) * m_pixelSize - half - p.x;
                if (dx * dx + dz * dz <= radius * radius) m_explored[y * m_textureSize + x] = true;
            }
        }
    }
}
