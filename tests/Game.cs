using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomeBarrier.Tests
{
    /// <summary>
    /// The example's world (Meadows at the spawn, the Black Forest from x = 100, the Swamp from
    /// x = 300, deep sea from z = 50) with the plug-in loaded as the example's loader loads it.
    /// Dispose destroys the plug-in, then every object; the engine's time goes on.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public readonly Player Player;
        public readonly GameObject Plugin;

        public Game(params string[] worldKeys)
        {
            Player = Program.CreateWorld();
            foreach (var key in worldKeys) ZoneSystem.instance.SetGlobalKey(key);
            Plugin = Program.LoadPlugins()[0].gameObject;
            Run(3f); // past the message, sound and lock-cache timers of the test before
        }

        public void Run(float seconds, Action eachFrame = null)
        {
            for (int i = 0; i < Math.Round(seconds * 50f); i++)
            {
                EngineLoop.Step(0.02f);
                eachFrame?.Invoke();
            }
        }

        public void Walk(float x, float z, float seconds, Action eachFrame = null)
        {
            Vector3 way = new Vector3(x, 0f, z) - Player.transform.position;
            way.y = 0f;
            Player.SetMoveDir(way.normalized);
            Run(seconds, eachFrame);
            Player.SetMoveDir(Vector3.zero);
        }

        /// <summary>From the spawn east toward the Black Forest, until the barrier holds.</summary>
        public void WalkToBorder(Action eachFrame = null) { Walk(200f, 0f, 12f, eachFrame); }

        /// <summary>The player's own ship, with the player aboard, sailing east at x = 40.</summary>
        public Ship Sail()
        {
            var ship = new GameObject("ship", typeof(Rigidbody), typeof(Ship)).GetComponent<Ship>();
            ship.m_players.Add(Player);
            ship.transform.position = new Vector3(40f, 0f, 0f);
            ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(8f, 0f, 0f);
            return ship;
        }

        /// <summary>The plug-in's overlay: the large map image's child.</summary>
        public static RawImage LargeMapOverlay() => Minimap.instance.m_mapImageLarge.GetComponentsInChildren<RawImage>(true)[1];

        /// <summary>The overlay's pixel over world (x, z): 1024 cells of 20 m.</summary>
        public static Color32 Pixel(RawImage overlay, float x, float z) =>
            ((Texture2D)overlay.texture).GetPixels32()[(int)((z + 10240f) / 20f) * 1024 + (int)((x + 10240f) / 20f)];

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin);
            EngineLoop.DestroyAll();
        }
    }
}
