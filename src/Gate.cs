using HarmonyLib;
using UnityEngine;

namespace BiomeBarrier
{
    /// <summary>
    /// Decides which biomes are locked and answers "is this point in one?".
    /// </summary>
    internal static class Gate
    {
        // Progression order: each biome needs the boss of the biome before it.
        internal static readonly Heightmap.Biome[] Order = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        internal static readonly string[]   BossNames = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        internal const float CellSize = 12f;

        internal static readonly Vector3[] Ring = BuildRing(8);

        private static int   _lockedMask;   // 0 = nothing locked
        private static float _nextCalc = -1f;
        private static bool  _bypass;

        public static void Invalidate() { _nextCalc = -1f; }

        private static void Recalc()
        {
            if (Time.unscaledTime < _nextCalc) return;
            _nextCalc = Time.unscaledTime + 0.5f;

            _bypass = ConfigSync.AdminBypass && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

            int mask = 0;
            if (ConfigSync.Enabled)
            {
                for (int i = 0; i < Order.Length; i++)
                    if (RequiredBossIndex(i) >= 0) mask |= (int)Order[i];
            }
            _lockedMask = mask;
        }

        /// <returns>Index of the boss guarding biome i, or -1 if it's open.</returns>
        private static int RequiredBossIndex(int i)
        {
            int bossIdx = i - ConfigSync.BiomesAhead; // biome i needs the boss of biome (i - BiomesAhead - 1)
            if (bossIdx <= 0) return -1;              // first biome: everyone spawns here
            int bi = bossIdx - 1;
            return HasKey(ConfigSync.BossKey(bi)) ? -1 : bi;
        }

        private static bool HasKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            bool world  = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
            bool player = Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(key);
            switch (ConfigSync.Mode)
            {
                case UnlockMode.World:    return world;
                case UnlockMode.Personal: return player;
                default:                  return world || player; // Either
            }
        }

        /// <summary>Bitmask of locked Heightmap.Biome values this client knows about right now.</summary>
        public static int LockedMask { get { Recalc(); return _lockedMask; } }

        public static bool Active
        {
            get { Recalc(); return _lockedMask != 0 && !_bypass && WorldGenerator.instance != null; }
        }

        /// <summary>Boss needed to unlock the biome if it is locked, else null.</summary>
        public static string BossNeededFor(Heightmap.Biome b)
        {
            for (int i = 0; i < Order.Length; i++)
                if (Order[i] == b)
                {
                    int bi = RequiredBossIndex(i);
                    return bi >= 0 ? BossNames[bi] : null;
                }
            return null;
        }

        public static bool IsDeepWater(float x, float z)
        {
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return WorldGenerator.instance.GetHeight(x, z) < sea - 4f;
        }

        /// <summary>
        /// The game's biome at a point.
        /// </summary>
        public static Heightmap.Biome GameBiome(Vector3 p) { return GameBiome(WorldGenerator.instance, p.x, p.z); }

        public static Heightmap.Biome GameBiome(WorldGenerator wg, float x, float z)
        {
            BiomeSector sec = wg.GetBiomeSector(x, z, raycast: false);
            if (sec != null
                && sec != BiomeSector.Empty
                && sec != BiomeSector.EmptyMeadows
                && sec != BiomeSector.EmptyBlackForest
                && sec != BiomeSector.EmptyEdge)
            {
                Heightmap.Biome b = sec.BiomeType != null ? sec.BiomeType.Biome : sec.Biome;
                if (b != Heightmap.Biome.None) return b;
            }
            return wg.GetBiome(new Vector3(x, 0f, z));
        }

        /// <summary>
        /// Searches outward in rings from <paramref name="from"/> for a point
        /// that is not locked and has no locked ground within 2 m.
        /// </summary>
        public static bool FindNearestOpen(Vector3 from, float maxRadius, out Vector3 result)
        {
            for (float r = 4f; r <= maxRadius; r += 4f)
            {
                int n = Mathf.Clamp(Mathf.CeilToInt(2 * Mathf.PI * r / 4f), 12, 96);
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 p = new Vector3(from.x + Mathf.Cos(a) * r, 0f, from.z + Mathf.Sin(a) * r);
                    if (IsLocked(p)) continue;
                    if (ProbeRing(p, 2f, out _) != Vector3.zero) continue;
                    // Prefer the real ground height so we don't end up in the sky.
                    float gh;
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out gh))
                        gh = WorldGenerator.instance.GetHeight(p.x, p.z);
                    float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                    p.y = Mathf.Max(gh, sea) + 0.5f;
                    result = p;
                    return true;
                }
            }
            result = from;
            return false;
        }

        internal static int   CellIndex(float w) { return (int)((w - 6f) / CellSize + 1024f); }
        internal static float CellMin(int k)     { return CellSize * (k - 1024) + 6f; }
        internal static float CellCenter(int k)  { return CellMin(k) + CellSize / 2f; }

        public static bool IsLocked(Vector3 p)
        {
            if (!Active) return false;
            if (p.y > 3000f) return false; // above any reachable terrain
            Heightmap.Biome b = GameBiome(p);
            if ((_lockedMask & (int)b) == 0) return false;
            // Deep water (GetHeight well under the sea line) is never
            // locked. The 4 m margin keeps the coastal transition band itself
            // walled so shores still can't be crossed on foot.
            if (ConfigSync.SeaIsOpen)
            {
                float cx = CellCenter(CellIndex(p.x));
                float cz = CellCenter(CellIndex(p.z));
                if (IsDeepWater(cx, cz)) return false;
            }
            return true;
        }

        private static Vector3[] BuildRing(int n)
        {
            Vector3[] r = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                r[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            return r;
        }

        /// <summary>
        /// Probes 8 directions around <paramref name="p"/> at the given
        /// radius. Returns the sum of the unit vectors pointing into a locked
        /// area (zero when there isn't one nearby). <paramref name="hitBiome"/>
        /// is a locked biome reached by any of those probes, for the message.
        /// </summary>
        public static Vector3 ProbeRing(Vector3 p, float radius, out Heightmap.Biome hitBiome)
        {
            Vector3 sum = Vector3.zero;
            hitBiome = Heightmap.Biome.None;
            for (int i = 0; i < Ring.Length; i++)
            {
                Vector3 probe = p + Ring[i] * radius;
                if (!IsLocked(probe)) continue;
                sum += Ring[i];
                if (hitBiome == Heightmap.Biome.None) hitBiome = GameBiome(probe);
            }
            return sum;
        }

        internal static string FriendlyName(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.AshLands:    return "Ashlands";
                case Heightmap.Biome.DeepNorth:   return "Deep North";
                default:                          return b.ToString();
            }
        }

        public static void BlockedMessage(Heightmap.Biome b)
        {
            string boss = BossNeededFor(b);
            string name = FriendlyName(b);
            BiomeBarrierPlugin.Msg(boss != null
                ? "A shimmering barrier seals the " + name + ".\nDefeat " + boss + " to pass."
                : "A shimmering barrier blocks your path.");
        }
    }

    // ---------------------------------------------------------------------
    // Block foot travel.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class Character_CustomFixedUpdate_Patch
    {
        static readonly AccessTools.FieldRef<Character, Rigidbody> BodyRef =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        private static Vector3 _safe;       // last unlocked position
        private static bool    _haveSafe;
        private static float   _nextExpel;
        private static float   _nextLog;

        private const float ProbeRadius   = 0.6f;

        /// <summary>Rate-limited log while inside a locked biome.</summary>
        private static void LogInside(Vector3 pos, Heightmap.Biome sectorBiome)
        {
            if (Time.time < _nextLog) return;
            _nextLog = Time.time + 5f;
            WorldGenerator wg = WorldGenerator.instance;
            Debug.Log("[BiomeBarrier] player inside locked biome at "
                + pos.ToString("F1") + " sector=" + sectorBiome + " generator=" + wg.GetBiome(pos)
                + " terrain=" + Heightmap.FindBiome(pos) + " lockedMask=" + Gate.LockedMask);
        }

        static void Postfix(Character __instance)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;

            if (!Gate.Active || player.IsDead() || player.InDebugFlyMode() || player.InIntro())
            { _haveSafe = false; return; }

            // Teleports are judged by Player_TeleportTo_Patch, not here.
            if (player.IsTeleporting()) { _haveSafe = false; return; }

            Vector3 pos = player.transform.position;

            // Far above the terrain: don't judge it, and forget _safe (such a
            // position must never become a teleport destination).
            if (pos.y > 3000f) { _haveSafe = false; return; }

            Rigidbody body = BodyRef(player);
            if (body == null) return;

            // On a ship the push lives in Ship_CustomFixedUpdate_Patch where it
            // can move the vessel instead. Here we only keep the last legal
            // position fresh, and never touch the body.
            if (player.IsAttachedToShip() || player.GetStandingOnShip() != null)
            {
                if (!Gate.IsLocked(pos)) { _safe = pos; _haveSafe = true; }
                return;
            }

            if (Gate.IsLocked(pos))
            {
                Heightmap.Biome current = Gate.GameBiome(pos);

                // Just stepped in from nearby safe ground: put us back there.
                if (_haveSafe && (_safe - pos).sqrMagnitude < 60f * 60f)
                {
                    body.position = _safe;
                    player.transform.position = _safe;
                    body.linearVelocity = Vector3.zero;
                    Gate.BlockedMessage(current);
                    BarrierSounds.PlayHit(pos + Vector3.up * 1.0f);
                    return;
                }

                // Too far from the last safe spot: at most once a second, move
                // us to the nearest open ground.
                if (Time.time >= _nextExpel)
                {
                    _nextExpel = Time.time + 1f;
                    LogInside(pos, current);
                    Vector3 open;
                    if (Gate.FindNearestOpen(pos, 400f, out open))
                    {
                        body.position = open;
                        player.transform.position = open;
                        body.linearVelocity = Vector3.zero;
                        _safe = open; _haveSafe = true;
                        BarrierSounds.PlayHit(open + Vector3.up * 1f);
                        BiomeBarrierPlugin.Msg("The barrier rejects you from the " + Gate.FriendlyName(current) + ".");
                    }
                    else
                    {
                        BiomeBarrierPlugin.Msg("You are deep inside a sealed biome.\nNo open ground nearby - leave the way you came.");
                    }
                }
                return;
            }

            // Not in a locked biome - remember this as a safe place and make sure
            // none of the area around us is.
            Heightmap.Biome hitBiome;
            Vector3 pushDir = Gate.ProbeRing(pos, ProbeRadius, out hitBiome);

            if (pushDir == Vector3.zero)
            {
                _safe = pos; _haveSafe = true;
                return;
            }

            // Something locked is right next to us: cancel the velocity toward
            // it and push back out.
            Vector3 dir = -pushDir; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();

            Vector3 v = body.linearVelocity;
            float intoWall = -Vector3.Dot(new Vector3(v.x, 0, v.z), dir);
            if (intoWall > 0f) v += dir * intoWall;
            v += dir * 0.3f; // steering override stops sliding back in
            body.linearVelocity = v;

            if (intoWall > 0.5f)
            {
                Gate.BlockedMessage(hitBiome);
                BarrierSounds.PlayHit(pos - dir * ProbeRadius + Vector3.up * 1.0f);
            }
        }
    }
}
