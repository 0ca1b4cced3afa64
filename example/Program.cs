/*
 * The host's part, as the game and its mod loader do it: builds a small world of the game from
 * the stand-ins in stubs/, puts each [BepInPlugin] type of the plug-in's assembly onto a new
 * GameObject, and runs the engine's loop for 30 s while the player walks toward a target.
 * Usage: dotnet run --project example -- [x z [key ...]]   (default target: 200 0)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BiomeBarrier;
using UnityEngine;

public static class Program
{
    public const float SeaLevel = 30f;

    /// <summary>Meadows round the spawn, the Black Forest from x = 100, the Swamp from x = 300.</summary>
    public static Heightmap.Biome BiomeAt(float x, float z) =>
        x >= 300f ? Heightmap.Biome.Swamp : x >= 100f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;

    /// <summary>Land 2 m above the sea line; wherever z >= 50, deep sea 20 m under it.</summary>
    public static float HeightAt(float x, float z) => z >= 50f ? SeaLevel - 20f : SeaLevel + 2f;

    /// <summary>The game's world, its systems, and the local player at the origin.</summary>
    public static Player CreateWorld()
    {
        new WorldGenerator(BiomeAt, HeightAt);
        new GameObject("Game", typeof(ZoneSystem), typeof(ZNetScene), typeof(MessageHud), typeof(Minimap));
        Player.m_localPlayer = new GameObject("Player", typeof(Rigidbody), typeof(Player)).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    /// <summary>What the mod loader does: each [BepInPlugin] type goes onto a new GameObject.</summary>
    public static List<BaseUnityPlugin> LoadPlugins()
    {
        var plugins = new List<BaseUnityPlugin>();
        foreach (var type in Assembly.Load("BiomeBarrier").GetTypes())
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null) continue;
            Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
            plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
        }
        return plugins;
    }

    public static void Main(string[] args)
    {
        float Arg(int i, float otherwise) => args.Length > i ? float.Parse(args[i], CultureInfo.InvariantCulture) : otherwise;
        var target = new Vector3(Arg(0, 200f), 0f, Arg(1, 0f));

        Player player = CreateWorld();
        for (int i = 2; i < args.Length; i++) ZoneSystem.instance.SetGlobalKey(args[i]);
        LoadPlugins();

        // 30 s of game time at 50 frames a second; the player walks until it is at the target.
        for (int frame = 0; frame < 30 * 50; frame++)
        {
            Vector3 way = target - player.transform.position;
            way.y = 0f;
            player.SetMoveDir(way.magnitude > 0.5f ? way.normalized : Vector3.zero);
            EngineLoop.Step(1f / 50f);
        }

        Vector3 pos = player.transform.position;
        Console.WriteLine("Player at " + pos.ToString("F1") + " in " + Gate.FriendlyName(Gate.GameBiome(pos))
            + "; locked: " + (Heightmap.Biome)Gate.LockedMask);
    }
}
