/*
 * Each test builds a fresh Game, which is a world with the plug-in loaded, and drives it in fixed
 * 20 ms frames through Run, Walk or Sail. It then checks three things: the static settings, the
 * Gate queries, and the scene objects the plug-in creates. Disposing the Game at the end of each
 * test destroys the plug-in and every object before the next test starts.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BiomeBarrier.BiomeBarrierPlugin;
using Biome = Heightmap.Biome;

namespace BiomeBarrier.Tests
{
    /// <summary>One test for each job of ../shared/JOBS.md, read as a player meets it.</summary>
    public class JobTests
    {
        /// <summary>
        /// x = 200 lies inside the Black Forest band (100 to 300), which stays locked while no boss
        /// key is set.
        /// </summary>
        private static readonly Vector3 InForest = new Vector3(200f, 0f, 0f);

        /// <summary>
        /// The tests read a false result as the barrier refusing the jump.
        /// </summary>
        private static bool Teleport(Player p, Vector3 to) => p.TeleportTo(to, Quaternion.identity, true);

        [Fact]
        public void Load_binds_the_settings_adds_the_parts_and_patches_until_destroyed()
        {
            // Console output is captured only while the Game is constructed, because the load line
            // is written as the plug-in loads.
            var stdout = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            using var game = new Game();
            Console.SetOut(stdout);

            Assert.Contains("Biome Barrier 1.0.0 loaded", log.ToString());
            var keys = Instance.Config.Keys;
            // The plug-in binds 26 settings, spread over the five numbered sections checked on the
            // next line.
            Assert.Equal(26, keys.Count);
            Assert.Equal(new[] { "1 - Server", "2 - Wall", "3 - Map", "4 - Messages", "5 - Sound" }, keys.Select(k => k.Section).Distinct());
            // CfgBossKeys[6] is the seventh boss key.
            Assert.Equal((true, 0, true, UnlockMode.Either, false, "defeated_fader"),
                (CfgEnabled.Value, CfgBiomesAhead.Value, CfgSeaIsOpen.Value, CfgUnlockMode.Value, CfgAdminBypass.Value, CfgBossKeys[6].Value));
            Assert.Equal((true, 18, 14, 1024, true, HitSoundSource.Ward, 60),
                (CfgShowWall.Value, CfgWallDistance.Value, CfgWallHeight.Value, CfgMapResolution.Value, CfgShowMessages.Value, CfgHitSound.Value, CfgHumVolume.Value));
            Assert.NotNull(game.Plugin.GetComponent<BarrierWall>());
            Assert.NotNull(game.Plugin.GetComponent<MapOverlay>());
            Assert.NotNull(game.Plugin.GetComponent<BarrierHum>());

            // The same teleport is refused while the plug-in lives and succeeds once it is
            // destroyed, so destroying the plug-in must remove its patches.
            Assert.False(Teleport(game.Player, InForest));
            UnityEngine.Object.Destroy(game.Plugin);
            Assert.True(Teleport(game.Player, InForest));
            // Out-of-range values are clamped: biomes ahead 9 becomes 3, wall distance 1 becomes
            // 6, map resolution 9000 becomes 2048, and hum volume -5 becomes 0.
            CfgBiomesAhead.Value = 9; CfgWallDistance.Value = 1; CfgMapResolution.Value = 9000; CfgHumVolume.Value = -5;
            Assert.Equal((3, 6, 2048, 0), (CfgBiomesAhead.Value, CfgWallDistance.Value, CfgMapResolution.Value, CfgHumVolume.Value));
        }

        [Fact]
        public void Progression_lock_opens_a_biome_once_the_boss_before_it_is_dead()
        {
            // With no keys, every listed biome after the Meadows is locked; neither the Meadows
            // nor the ocean is in the mask.
            using (new Game())
                Assert.Equal(Biome.BlackForest | Biome.Swamp | Biome.Mountain | Biome.Plains | Biome.Mistlands | Biome.AshLands | Biome.DeepNorth,
                    (Biome)Gate.LockedMask);
            using (var game = new Game("defeated_eikthyr"))
            {
                Assert.Equal(0, Gate.LockedMask & (int)(Biome.Meadows | Biome.BlackForest));
                // Eikthyr's key opens the Black Forest only, so the Swamp still names the next
                // boss.
                Assert.Equal("The Elder", Gate.BossNeededFor(Biome.Swamp));
                // One biome ahead opens the first locked biome past the earned ones, here the
                // Swamp, without The Elder.
                CfgBiomesAhead.Value = 1;
                Assert.Null(Gate.BossNeededFor(Biome.Swamp));
                Assert.Equal(0, Gate.LockedMask & (int)Biome.Swamp);
            }
        }

        [Fact]
        public void Foot_barrier_stops_the_player_at_the_edge()
        {
            using var game = new Game();
            float furthest = 0f;
            // The largest x over all frames is kept, so even a one-frame overshoot past x = 100
            // fails the range.
            game.WalkToBorder(() => furthest = Math.Max(furthest, game.Player.transform.position.x));
            Assert.InRange(furthest, 99f, 100f);
            // The player must end at most 1.5 m short of the border.
            Assert.InRange(game.Player.transform.position.x, 98.5f, 100f);
        }

        [Fact]
        public void Ship_barrier_turns_your_ship_before_it_enters()
        {
            using var game = new Game();
            Ship ship = game.Sail();
            float furthest = 0f;
            // Starting at x = 40 and moving at 8 m/s, the ship would reach x = 100 after 60 m, or
            // 7.5 s.
            game.Run(10f, () => furthest = Math.Max(furthest, ship.transform.position.x));
            Assert.InRange(furthest, 80f, 90f); // turned 1-2 s of travel before the border
            // Negative x velocity means the ship is now heading back west.
            Assert.True(ship.GetComponent<Rigidbody>().linearVelocity.x < 0f);
        }

        [Fact]
        public void Teleport_into_a_locked_biome_is_refused()
        {
            using var game = new Game();
            Assert.False(Teleport(game.Player, InForest));
            // A refused teleport leaves the player at the spawn, the origin.
            Assert.Equal(Vector3.zero, game.Player.transform.position);
            // x = 50 is still Meadows, so this jump is allowed.
            Assert.True(Teleport(game.Player, new Vector3(50f, 0f, 0f)));
            // Debug flying lifts the refusal for the same target.
            game.Player.m_debugFly = true;
            Assert.True(Teleport(game.Player, InForest));
        }

        [Fact]
        public void Open_sea_is_open_over_a_locked_biome_but_its_shore_is_not()
        {
            using var game = new Game();
            var sea = new Vector3(200f, 0f, 200f);
            // With the sea-open setting at its default of true, deep water over the forest band is
            // not locked.
            Assert.False(Gate.IsLocked(sea));
            // The lock is read per 20 m map cell: z = 52 gives (52 + 10240) / 20 = 514.6, which is
            // cell 514 spanning z = 40 to 60 and covering shore below z = 50.
            Assert.True(Gate.IsLocked(new Vector3(200f, 0f, 52f))); // deep, but on the shore's cell
            CfgSeaIsOpen.Value = false;
            Assert.True(Gate.IsLocked(sea));
        }

        [Fact]
        public void Wall_stands_on_the_border_near_the_player()
        {
            using var game = new Game();
            game.WalkToBorder();
            // The extra 0.3 s lets the wall rebuild around the player's final spot.
            game.Run(0.3f);
            Vector3 p = game.Player.transform.position;
            var wall = GameObject.Find("TelmeRa_BiomeBarrierWall");
            Mesh mesh = wall.GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(mesh.vertices);
            // The border runs on the cell edge at x = 102; quads end within 1.5 m past the view distance.
            Assert.All(mesh.vertices, v => Assert.Equal(102f, v.x));
            Assert.All(mesh.vertices, v => Assert.InRange(Vector2.Distance(new Vector2(v.x, v.z), new Vector2(p.x, p.z)), 0f, 18f + 1.5f));
            // The top of the wall sits at the ground height at the border plus the default wall
            // height of 14.
            Assert.Equal(Program.HeightAt(102f, 0f) + 14f, mesh.vertices.Max(v => v.y));

            // Far from every border, the same Mesh read earlier must drop to zero vertices, so the
            // wall rebuilds into that Mesh rather than replacing it.
            game.Player.transform.position = new Vector3(-300f, 0f, -300f);
            game.Run(0.3f);
            Assert.Equal(0, mesh.vertexCount);
            CfgShowWall.Value = false;
            game.Run(0.1f);
            // Switching the wall off deactivates its object within a tenth of a second.
            Assert.False(wall.activeSelf);
        }

        [Fact]
        public void Map_overlay_hatches_explored_locked_ground_and_edges_it()
        {
            using var game = new Game();
            var map = Minimap.instance;
            // An explored radius of 150 m around (100, -100) covers ground on both sides of the
            // border.
            map.Explore(new Vector3(100f, 0f, -100f), 150f);
            map.m_mode = Minimap.MapMode.Large;
            map.m_mapImageLarge.uvRect = new Rect(0.25f, 0.25f, 0.5f, 0.5f);
            // The wait is just over six seconds, so the test expects an overlay redraw within that
            // time.
            game.Run(6.1f);
            RawImage overlay = Game.LargeMapOverlay();
            Assert.True(overlay.enabled);
            // The overlay copies the map image's uvRect, so it pans and zooms with the map.
            Assert.Equal(map.m_mapImageLarge.uvRect, overlay.uvRect);

            // x = 150 falls in column (150 + 10240) / 20 = 519, which spans x = 140 to 160 and
            // lies wholly inside the forest.
            Color32 fill = CfgMapFill.Value, inside = Game.Pixel(overlay, 150f, -100f);
            Assert.Equal((fill.r, fill.g, fill.b), (inside.r, inside.g, inside.b));
            Assert.NotEqual(0, inside.a);
            Assert.Equal(0, Game.Pixel(overlay, 50f, -100f).a);
            // x = 110 falls in column 517, which spans x = 100 to 120: the first locked cell,
            // painted exactly in the border colour.
            Assert.Equal((Color32)CfgMapBorder.Value, Game.Pixel(overlay, 110f, -100f));
        }

        [Fact]
        public void Hit_sound_plays_the_ward_effect_where_the_barrier_stops_you()
        {
            using var game = new Game();
            CfgHitSound.Value = HitSoundSource.Off;
            game.WalkToBorder();
            // With the sound off, reaching the barrier spawns no ward hit effect.
            Assert.Null(GameObject.Find("ward_hit(Clone)"));

            CfgHitSound.Value = HitSoundSource.Ward;
            // A 0.1 s push into the barrier triggers the hit again, now with the ward sound.
            game.Walk(200f, 0f, 0.1f);
            var hit = GameObject.Find("ward_hit(Clone)");
            Assert.InRange(Vector3.Distance(hit.transform.position, new Vector3(100f, 1f, 0f)), 0f, 0.5f);
        }

        [Fact]
        public void Hum_plays_louder_near_the_wall_and_fades_out_away_from_it()
        {
            using var game = new Game();
            game.WalkToBorder();
            var hum = GameObject.Find("TelmeRa_BiomeBarrierHum").GetComponent<AudioSource>();
            // The nearest wall piece: 3 m pieces on x = 102, centred on z = 1.5 + 3k.
            Vector3 p = game.Player.transform.position;
            // Example: a piece 3 m away gives a volume of (1 - 3 / 18) * 0.6 = 0.5.
            float d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(102f, (float)Math.Floor(p.z / 3f) * 3f + 1.5f));
            Assert.True(hum.isPlaying);
            // Here 18 is the default wall distance and 0.6 is the default hum volume of 60 as a
            // fraction; the check uses 2 decimal places.
            Assert.Equal((1f - d / 18f) * 0.6f, hum.volume, 2);

            // Four seconds of walking west leaves the wall far behind, so the hum stops.
            game.Walk(-200f, 0f, 4f);
            Assert.False(hum.isPlaying);
        }

        [Fact]
        public void Message_names_the_sealed_biome_and_its_boss()
        {
            using var game = new Game();
            game.WalkToBorder();
            Assert.Equal("A shimmering barrier seals the Black Forest.\nDefeat Eikthyr to pass.", MessageHud.instance.m_lastMessage);
        }

        [Fact]
        public void Config_sync_gives_a_client_the_hosts_settings_while_connected()
        {
            // This process plays both ends: ZNet.instance says which one runs.
            using var game = new Game();
            // Both ZNet objects live in one process, linked by the RPC pair from ZRpc.Connect;
            // setting ZNet.instance chooses whose settings are read and written.
            var host = new GameObject("host", typeof(ZNet)).GetComponent<ZNet>();
            host.m_isServer = true;
            var client = new GameObject("client", typeof(ZNet)).GetComponent<ZNet>();
            ZRpc.Connect(out var toClient, out var toHost);

            ZNet.instance = host;
            CfgBiomesAhead.Value = 1;
            host.Connect(new ZNetPeer(toClient));
            ZNet.instance = client;
            // The client's own value is 0, so reading 1 after connecting shows the host's value
            // overrides it.
            CfgBiomesAhead.Value = 0;
            client.Connect(new ZNetPeer(toHost));
            game.Run(0.1f);
            Assert.Equal(1, ConfigSync.BiomesAhead);

            ZNet.instance = host;
            // A later change on the host reaches the connected client without a new connection.
            CfgBiomesAhead.Value = 2;
            ZNet.instance = client;
            CfgBiomesAhead.Value = 0;
            game.Run(0.1f);
            Assert.Equal(2, ConfigSync.BiomesAhead);

            UnityEngine.Object.Destroy(client.gameObject); // offline: no ZNet.instance
            game.Run(0.1f);
            // With no ZNet left, the synced value falls back to the local setting of 0.
            Assert.Equal(0, ConfigSync.BiomesAhead);
        }
    }
}
