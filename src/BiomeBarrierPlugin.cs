/*
 * Loads the barrier mod. It binds every setting, wires host-to-client syncing, adds the wall,
 * map-overlay and hum components, and applies every Harmony patch in this assembly. Other code
 * reads the server-section entries through ConfigSync, which swaps in the host's values while
 * connected; the other sections stay per-client. Awake must bind all entries before
 * HookLocalChanges subscribes to them and before any patch reads them. Update drives
 * ConfigSync.Tick, and Msg is the shared, throttled way the patches tell the player they were
 * stopped.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BiomeBarrier
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BiomeBarrierPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy removes exactly the patches applied under it.
        /// </summary>
        public const string GUID    = "TelmeRa.BiomeBarrier";
        public const string NAME    = "Biome Barrier";
        public const string VERSION = "1.0.0";

        internal static BiomeBarrierPlugin Instance;

        // --- server -------------------------------------------------------
        internal static ConfigEntry<bool> CfgEnabled;
        /// <summary>
        /// Clamped to 0-3 by the range in Awake; Gate subtracts it from a biome's place in the
        /// progression order to find the boss that biome needs.
        /// </summary>
        internal static ConfigEntry<int> CfgBiomesAhead;
        internal static ConfigEntry<bool> CfgSeaIsOpen;
        internal static ConfigEntry<UnlockMode> CfgUnlockMode;
        internal static ConfigEntry<bool> CfgAdminBypass;
        /// <summary>
        /// One entry per boss in progression order, Eikthyr at index 0 through Fader at 6; Gate
        /// reads the key for biome i at index i - BiomesAhead - 1, and ConfigSync sends all seven.
        /// </summary>
        internal static ConfigEntry<string>[] CfgBossKeys = new ConfigEntry<string>[7];

        // --- wall ---------------------------------------------------------
        internal static ConfigEntry<bool> CfgShowWall;
        /// <summary>
        /// Wall, map and feedback settings are never written into ConfigSync's package, so each
        /// player keeps their own.
        /// </summary>
        internal static ConfigEntry<int> CfgWallDistance;
        internal static ConfigEntry<int> CfgWallHeight;
        internal static ConfigEntry<Color> CfgWallColor;

        // --- map ----------------------------------------------------------
        internal static ConfigEntry<bool> CfgShowOnMap;
        internal static ConfigEntry<bool> CfgShowOnMinimap;
        internal static ConfigEntry<bool> CfgShowThroughFog;
        internal static ConfigEntry<int>  CfgMapResolution;
        internal static ConfigEntry<Color> CfgMapFill;
        internal static ConfigEntry<Color> CfgMapBorder;

        // --- feedback -----------------------------------------------------
        internal static ConfigEntry<bool> CfgShowMessages;
        internal static ConfigEntry<HitSoundSource> CfgHitSound;
        internal static ConfigEntry<bool> CfgHum;
        internal static ConfigEntry<int> CfgHumVolume;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            CfgEnabled        = Config.Bind("1 - Server", "Enabled",           true,       "Turn the biome barrier on or off. Synced from the server.");
            CfgBiomesAhead    = Config.Bind("1 - Server", "BiomesAheadAllowed", 0, new ConfigDescription("0 = you can't enter a biome until the previous biome's boss is dead (Black Forest needs Eikthyr, Swamp needs The Elder...). 1 = you may enter one biome further (killing Eikthyr opens Black Forest AND Swamp). Synced from the server.", new AcceptableValueRange<int>(0, 3)));
            CfgSeaIsOpen      = Config.Bind("1 - Server", "SeaIsOpen",          true,       "Deep water is never blocked, even over a locked biome, so you can sail anywhere but can't land on locked shores. Synced from the server.");
            CfgUnlockMode     = Config.Bind("1 - Server", "UnlockMode",         UnlockMode.Either, "World = boss kill counts for everyone (world key). Personal = each player must kill the boss themselves. Either = whichever is set. Synced from the server.");
            CfgAdminBypass    = Config.Bind("1 - Server", "AdminBypass",        false,      "Admins (and the host) ignore the barrier. Off by default so you can test it in a local game. Synced from the server.");

            // names and defs are parallel arrays, so index i must name the same boss in both and
            // follow Gate.BossNames order, because the index is what Gate maps to a biome.
            string[] names = { "Eikthyr", "TheElder", "Bonemass", "Moder", "Yagluth", "TheQueen", "Fader" };
            string[] defs  = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
            for (int i = 0; i < 7; i++)
                CfgBossKeys[i] = Config.Bind("1 - Server", "Key_" + names[i], defs[i], "Global/player key set when " + names[i] + " is defeated. Only change this if a mod or update renames the key. Synced from the server.");

            CfgShowWall     = Config.Bind("2 - Wall", "ShowWall",      true, "Draw the shimmering wall when you get close to a locked biome.");
            CfgWallDistance = Config.Bind("2 - Wall", "WallViewDistance", 18, new ConfigDescription("How close (metres) you have to be before the wall fades in.", new AcceptableValueRange<int>(6, 40)));
            CfgWallHeight   = Config.Bind("2 - Wall", "WallHeight",       14, new ConfigDescription("Height of the wall in metres.", new AcceptableValueRange<int>(4, 40)));
            CfgWallColor    = Config.Bind("2 - Wall", "WallColor",        new Color(0.35f, 0.8f, 1f, 0.6f), "Colour of the force field.");

            CfgShowOnMap       = Config.Bind("3 - Map", "ShowOnMap",     true,  "Shade locked biomes and draw the barrier line on the large map.");
            CfgShowOnMinimap   = Config.Bind("3 - Map", "ShowOnMinimap", true,  "Shade locked biomes and draw the barrier line on the minimap.");
            CfgShowThroughFog  = Config.Bind("3 - Map", "ShowThroughFog", false, "Show locked areas even where you haven't explored yet. Off = only explored ground is marked, so the overlay doesn't reveal the map.");
            CfgMapResolution   = Config.Bind("3 - Map", "MapResolution",  1024, new ConfigDescription("Overlay detail. Higher = sharper border but slower to build when the world loads.", new AcceptableValueRange<int>(256, 2048)));
            CfgMapFill         = Config.Bind("3 - Map", "LockedFillColor",  new Color(0.85f, 0.1f, 0.1f, 0.35f), "Hatch colour for locked areas on the map.");
            CfgMapBorder       = Config.Bind("3 - Map", "BarrierLineColor", new Color(0.35f, 0.85f, 1f, 0.95f),  "Colour of the barrier line on the map.");

            CfgShowMessages = Config.Bind("4 - Messages", "ShowMessages", true, "Show a centre-screen message when the barrier stops you.");
            CfgHitSound     = Config.Bind("5 - Sound", "HitSound", HitSoundSource.Ward, "Sound when the barrier stops you. Ward = the zap from hitting a ward-protected build. ShieldDome = the shield generator dome being hit.");
            CfgHum          = Config.Bind("5 - Sound", "Hum", true, "Play the shield generator's hum from the nearest part of the barrier.");
            CfgHumVolume    = Config.Bind("5 - Sound", "HumVolume", 60, new ConfigDescription("Hum volume in percent (still follows the game's sound volume).", new AcceptableValueRange<int>(0, 100)));

            // Must run after every entry above is bound, since it subscribes to their
            // SettingChanged events; a change then clears Gate's cached lock mask and, on a host,
            // resends the values to all peers.
            ConfigSync.HookLocalChanges();

            // Added to the plugin's own GameObject, so they share its lifetime.
            gameObject.AddComponent<BarrierWall>();
            gameObject.AddComponent<MapOverlay>();
            gameObject.AddComponent<BarrierHum>();

            _harmony = new Harmony(GUID);
            // Patching comes last because the postfixes read these config entries on their first
            // call.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Logger.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            // Runs every frame: a host resends its settings every 20 s, and with no network the
            // client falls back to its local values.
            ConfigSync.Tick();
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's id; the null check covers an
            // Awake that stopped before creating the Harmony instance.
            _harmony?.UnpatchAll(GUID);
        }

        /// <summary>
        /// Time.time before which further messages are dropped; it starts at zero, so the first
        /// message is not throttled.
        /// </summary>
        private static float _nextMsg;

        /// <summary>
        /// Shared by all the patches; any text arriving inside the throttle window is discarded,
        /// not queued, whatever it says.
        /// </summary>
        internal static void Msg(string text)
        {
            if (!CfgShowMessages.Value) return;
            // Throttle - these can fire a lot while sailing along the coast.
            if (Time.time < _nextMsg) return;
            // Example: a message at t = 10 s suppresses all others until t = 12.5 s, and the
            // window starts even when MessageHud is missing and nothing is shown.
            _nextMsg = Time.time + 2.5f;
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }
}
