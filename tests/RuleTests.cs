/*
 * Each test sets up one branch of the barrier's rules and checks what it leads to. Those branches
 * are the unlock-mode choice, the disable and admin switches, renamed boss keys, putting a
 * stranded player or ship back, map fog, message pacing, hit-sound fallback and malformed config
 * packages. Some tests reach into static plug-in state, through reflection or settings, and the
 * hit-sound test restores what it changes before finishing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static BiomeBarrier.BiomeBarrierPlugin;
using Biome = Heightmap.Biome;

namespace BiomeBarrier.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Unlock_mode_chooses_between_world_and_personal_keys()
        {
            using (var game = new Game())
            {
                // Only the player holds the key; the world has none.
                game.Player.AddUniqueKey("defeated_eikthyr");
                CfgUnlockMode.Value = UnlockMode.World;
                // World mode ignores the player's own key.
                Assert.Equal("Eikthyr", Gate.BossNeededFor(Biome.BlackForest));
                CfgUnlockMode.Value = UnlockMode.Personal;
                Assert.Null(Gate.BossNeededFor(Biome.BlackForest));
                CfgUnlockMode.Value = UnlockMode.Either;
                Assert.Null(Gate.BossNeededFor(Biome.BlackForest));
            }
            using (new Game("defeated_eikthyr"))
            {
                // Here only the world holds the key, so Personal mode ignores it.
                CfgUnlockMode.Value = UnlockMode.Personal;
                Assert.Equal("Eikthyr", Gate.BossNeededFor(Biome.BlackForest));
            }
        }

        [Fact]
        public void Disabled_barrier_and_admin_bypass_lift_the_lock()
        {
            using var game = new Game();
            CfgEnabled.Value = false;
            // Disabling the barrier empties the mask and also reports the gate as inactive.
            Assert.Equal((0, false), (Gate.LockedMask, Gate.Active));
            CfgEnabled.Value = true;
            var net = new GameObject("net", typeof(ZNet)).GetComponent<ZNet>();
            net.m_isServer = true;
            // Being the server alone does not switch the gate off.
            Assert.True(Gate.Active);
            CfgAdminBypass.Value = true;
            Assert.False(Gate.Active);
            // The bypass turns the gate inactive but still leaves the mask computed.
            Assert.NotEqual(0, Gate.LockedMask);
            net.m_isServer = false;
            // After the server flag clears, the test expects the gate to turn active again within
            // 0.6 s.
            game.Run(0.6f);
            Assert.True(Gate.Active);
        }

        [Fact]
        public void Renamed_boss_key_is_the_one_that_counts()
        {
            using var game = new Game("defeated_eikthyr");
            // Renaming the key makes the old key, though still set, stop counting.
            CfgBossKeys[0].Value = "first_boss_down";
            Assert.Equal("Eikthyr", Gate.BossNeededFor(Biome.BlackForest));
            ZoneSystem.instance.SetGlobalKey("first_boss_down");
            Assert.Null(Gate.BossNeededFor(Biome.BlackForest));
        }

        [Fact]
        public void Foot_barrier_puts_you_back_moves_you_out_or_tells_you_to_leave()
        {
            using var game = new Game();
            Transform player = game.Player.transform;
            game.WalkToBorder();
            Vector3 edge = player.position;
            // This is a 10 m jump into the forest; after one frame the player must be back within
            // 0.5 m of the last allowed spot.
            player.position = new Vector3(110f, 0f, 0f);
            game.Run(0.02f);
            Assert.InRange(Vector3.Distance(player.position, edge), 0f, 0.5f);

            // Waiting 3 s outlasts the 2.5 s message gap, so the next message can show.
            game.Run(3f);
            player.position = new Vector3(200f, 0f, -100f);
            game.Run(0.02f);
            Assert.False(Gate.IsLocked(player.position));
            // From (200, -100), the player is moved to open ground 0 to 10 m west of the border.
            Assert.InRange(player.position.x, 90f, 100f);
            Assert.Equal("The barrier rejects you from the Black Forest.", MessageHud.instance.m_lastMessage);

            player.position = new Vector3(700f, 0f, -500f);
            game.Run(3.1f);
            // At (700, -500) the player is not moved, only told to leave.
            Assert.Equal(new Vector3(700f, 0f, -500f), player.position);
            Assert.StartsWith("You are deep inside a sealed biome.", MessageHud.instance.m_lastMessage);
        }

        [Fact]
        public void Ship_inside_a_locked_biome_is_steered_back()
        {
            using var game = new Game();
            Ship ship = game.Sail();
            // After 3 s at 8 m/s the ship is at x = 64, still short of the border.
            game.Run(3f);
            ship.transform.position = new Vector3(110f, 0f, 0f);
            game.Run(0.02f);
            Vector3 v = ship.GetComponent<Rigidbody>().linearVelocity;
            // Inside the locked biome, the eastward 8 m/s is reversed and halved to 4 m/s
            // westward.
            Assert.Equal(new Vector3(-4f, 0f, 0f), v);
        }

        [Fact]
        public void Map_leaves_unexplored_locked_ground_clear_unless_shown_through_fog()
        {
            using var game = new Game();
            var map = Minimap.instance;
            map.m_mode = Minimap.MapMode.Large;
            game.Run(0.1f);
            var overlay = Game.LargeMapOverlay();
            // z = -1000 was never explored, so its pixel stays clear until fog display is switched
            // on.
            Assert.Equal(0, Game.Pixel(overlay, 150f, -1000f).a);
            CfgShowThroughFog.Value = true;
            game.Run(0.1f);
            Assert.NotEqual(0, Game.Pixel(overlay, 150f, -1000f).a);
        }

        [Fact]
        public void Messages_wait_two_and_a_half_seconds_and_can_be_switched_off()
        {
            using var game = new Game();
            Msg("first");
            Msg("second");
            game.Run(2.4f);
            Msg("third");
            // Within 2.5 s of "first", later calls do not replace it; at 2.6 s the next call
            // shows.
            Assert.Equal("first", MessageHud.instance.m_lastMessage);
            game.Run(0.2f);
            Msg("third");
            Assert.Equal("third", MessageHud.instance.m_lastMessage);
            game.Run(2.6f);
            CfgShowMessages.Value = false;
            Msg("fourth");
            // With messages off, nothing replaces the last one.
            Assert.Equal("third", MessageHud.instance.m_lastMessage);
        }

        [Fact]
        public void Hit_sound_falls_back_to_the_other_effect()
        {
            using var game = new Game();
            BarrierSounds.EnsureResolved();
            // The private dome-hit list is emptied through reflection so that the ShieldDome
            // choice finds no effect; the finally block refills it because the list is static.
            var dome = (List<GameObject>)typeof(BarrierSounds).GetField("_domeHit", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var found = dome.ToList();
            dome.Clear();
            try
            {
                CfgHitSound.Value = HitSoundSource.ShieldDome;
                BarrierSounds.PlayHit(Vector3.one);
                Assert.NotNull(GameObject.Find("ward_hit(Clone)"));
            }
            finally { dome.AddRange(found); }
        }

        [Fact]
        public void Config_packages_of_another_version_or_cut_short_are_ignored()
        {
            using var game = new Game();
            ZRpc.Connect(out var host, out var self);
            new GameObject("client", typeof(ZNet)).GetComponent<ZNet>().Connect(new ZNetPeer(self));

            var newer = new ZPackage();
            newer.Write(2);
            newer.Write(false);
            newer.Write(3);
            newer.Write(true);
            newer.Write(0);
            newer.Write(false);
            for (int i = 0; i < 7; i++) newer.Write("");
            var cut = new ZPackage();
            cut.Write(1);
            cut.Write(false);
            // Both packages carry false in the second slot, so Enabled staying true shows that
            // neither the version-2 package nor the one cut short after two values was applied.
            host.Invoke("TelmeRa_BiomeBarrier_Config", newer);
            host.Invoke("TelmeRa_BiomeBarrier_Config", cut);
            game.Run(0.1f);
            Assert.True(ConfigSync.Enabled);
        }
    }
}
