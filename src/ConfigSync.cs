using HarmonyLib;
using UnityEngine;

namespace BiomeBarrier
{
    /// <summary>
    /// Keeps every client's barrier settings identical to the host's.
    ///
    ///  * Host: ships its values to each peer on connect, when a value
    ///    changes here, and every 20 s.
    ///  * Clients: use the host's values while connected, their own offline.
    /// </summary>
    internal static class ConfigSync
    {
        private const string RPC = "TelmeRa_BiomeBarrier_Config";

        private static bool _remote, _rEnabled, _rSeaOpen, _rAdminBypass;
        private static int  _rAhead;
        private static UnlockMode _rMode;
        private static readonly string[] _rKeys = new string[7];
        private static float _nextBroadcast;

        public static bool Enabled       { get { return _remote ? _rEnabled    : BiomeBarrierPlugin.CfgEnabled.Value; } }
        public static int  BiomesAhead   { get { return _remote ? _rAhead      : BiomeBarrierPlugin.CfgBiomesAhead.Value; } }
        public static bool SeaIsOpen     { get { return _remote ? _rSeaOpen    : BiomeBarrierPlugin.CfgSeaIsOpen.Value; } }
        public static UnlockMode Mode    { get { return _remote ? _rMode       : BiomeBarrierPlugin.CfgUnlockMode.Value; } }
        public static bool AdminBypass   { get { return _remote ? _rAdminBypass : BiomeBarrierPlugin.CfgAdminBypass.Value; } }
        public static string BossKey(int i) { return _remote ? _rKeys[i] : BiomeBarrierPlugin.CfgBossKeys[i].Value; }

        /// <summary>Call once from Plugin.Awake after config entries exist.</summary>
        public static void HookLocalChanges()
        {
            System.EventHandler h = (s, e) =>
            {
                Gate.Invalidate();
                BroadcastIfServer();
            };
            BiomeBarrierPlugin.CfgEnabled.SettingChanged     += h;
            BiomeBarrierPlugin.CfgBiomesAhead.SettingChanged += h;
            BiomeBarrierPlugin.CfgSeaIsOpen.SettingChanged   += h;
            BiomeBarrierPlugin.CfgUnlockMode.SettingChanged  += h;
            BiomeBarrierPlugin.CfgAdminBypass.SettingChanged += h;
            foreach (var e in BiomeBarrierPlugin.CfgBossKeys) e.SettingChanged += h;
        }

        /// <summary>
        /// Host re-sends its values every 20 s. Without a network the
        /// host's values are dropped and the local config applies again.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null)
            {
                if (_remote) { _remote = false; Gate.Invalidate(); }
                return;
            }
            if (ZNet.instance.IsServer() && Time.unscaledTime >= _nextBroadcast)
            {
                _nextBroadcast = Time.unscaledTime + 20f;
                BroadcastIfServer();
            }
        }

        private static ZPackage Build()
        {
            var p = new ZPackage();
            p.Write(1); // version
            p.Write(BiomeBarrierPlugin.CfgEnabled.Value);
            p.Write(BiomeBarrierPlugin.CfgBiomesAhead.Value);
            p.Write(BiomeBarrierPlugin.CfgSeaIsOpen.Value);
            p.Write((int)BiomeBarrierPlugin.CfgUnlockMode.Value);
            p.Write(BiomeBarrierPlugin.CfgAdminBypass.Value);
            for (int i = 0; i < 7; i++) p.Write(BiomeBarrierPlugin.CfgBossKeys[i].Value ?? "");
            return p;
        }

        private static void BroadcastIfServer()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) SendTo(peer);
        }

        public static void SendTo(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            try { peer.m_rpc.Invoke(RPC, Build()); } catch { }
        }

        /// <summary>Registers the config RPC on a newly connected peer.</summary>
        public static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(RPC, OnReceive);
        }

        private static void OnReceive(ZRpc rpc, ZPackage p)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // ignore if we are the host
            try
            {
                if (p.ReadInt() != 1) return;
                _rEnabled     = p.ReadBool();
                _rAhead       = p.ReadInt();
                _rSeaOpen     = p.ReadBool();
                _rMode        = (UnlockMode)p.ReadInt();
                _rAdminBypass = p.ReadBool();
                for (int i = 0; i < 7; i++) _rKeys[i] = p.ReadString();
                _remote = true;
                Gate.Invalidate();
            }
            catch (System.Exception e) { Debug.LogWarning("[BiomeBarrier] bad config package: " + e.Message); }
        }
    }

    /// <summary>Push our config to a peer the moment its ZNetPeer exists.</summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) })]
    internal static class ZNet_OnNewConnection_Patch
    {
        static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            ConfigSync.Register(peer);
            if (__instance.IsServer()) ConfigSync.SendTo(peer);
        }
    }
}
