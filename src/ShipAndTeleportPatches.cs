/*
 * Keeps ships and teleports out of locked biomes. The ship postfix acts only when the barrier is
 * active, this client owns the vessel and the local player is aboard. It remembers each vessel's
 * last unobstructed position and steers back toward it if the ship's centre is already locked;
 * otherwise it cancels velocity toward locked ground found around or ahead of the ship. The
 * teleport prefix refuses any local-player teleport whose target is locked.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiomeBarrier
{
    // ---------------------------------------------------------------------
    // Ships: keep the boat out of locked biomes.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class Ship_CustomFixedUpdate_Patch
    {
        static readonly AccessTools.FieldRef<Ship, Rigidbody> BodyRef =
            AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

        // Vessel -> last legal point
        private static readonly Dictionary<int, Vector3> _safe = new Dictionary<int, Vector3>();

        static void Postfix(Ship __instance)
        {
            if (!Gate.Active) return;
            if (!__instance.IsOwner()) return; // only push our own vessel; the synced
                                               // transform would yo-yo against another
                                               // owner's correction.

            Player local = Player.m_localPlayer;
            if (local == null || !__instance.IsPlayerInBoat(local)) return;

            Rigidbody body = BodyRef(__instance);
            if (body == null) return;

            Vector3 pos = __instance.transform.position;
            // Unity instance id, used as this vessel's key into _safe.
            int id = __instance.GetInstanceID();

            // A locked *centre* can't be escaped by nudging the ship - steer
            // it back toward its last legal position instead.
            if (Gate.IsLocked(pos))
            {
                Vector3 back;
                // With no recorded safe point, such as a ship already locked when first seen, only
                // the message is shown.
                if (_safe.TryGetValue(id, out back))
                {
                    Vector3 d = back - pos;
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.01f)
                    {
                        d.Normalize();
                        Vector3 v = body.linearVelocity;
                        // Vertical velocity is kept; horizontal speed becomes 4 m/s straight
                        // toward the safe point.
                        body.linearVelocity = new Vector3(d.x * 4f, v.y, d.z * 4f);
                    }
                }
                Gate.BlockedMessage(Gate.GameBiome(pos));
                return;
            }

            // Horizontal motion only.
            Vector3 boatVel = body.linearVelocity;
            boatVel.y = 0f;

            Heightmap.Biome hitBiome;
            Vector3 pushDir = Gate.ProbeRing(pos, 7f, out hitBiome);

            // Look where we're going, not just where we are.
            if (boatVel.sqrMagnitude > 0.25f)
            {
                Vector3 along = boatVel.normalized;
                // Example: at 5 m/s the look-ahead point is 9 + 3 = 12 m along the heading.
                Vector3 ahead = pos + along * (9f + boatVel.magnitude * 0.6f); // ~1-2 s of travel
                if (Gate.IsLocked(ahead))
                {
                    // Weighted 2 so that, once negated, the push opposes travel more strongly than
                    // a single ring probe.
                    pushDir += along * 2f;
                    if (hitBiome == Heightmap.Biome.None) hitBiome = Gate.GameBiome(ahead);
                }
            }

            if (pushDir == Vector3.zero)
            {
                // Saved only when neither the ring nor the look-ahead point touches locked ground.
                _safe[id] = pos;
                return;
            }
            Vector3 dir = -pushDir; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();

            Vector3 v2 = body.linearVelocity;
            float intoWall = -Vector3.Dot(new Vector3(v2.x, 0, v2.z), dir);
            if (intoWall > 0f) v2 += dir * intoWall;
            // Example: v2 = (3, 0, 0) and dir = (-1, 0, 0) give intoWall = 3, so the velocity
            // drops to zero and then to 1 m/s away.
            v2 += dir * 1f;
            body.linearVelocity = v2;

            if (intoWall > 0.5f)
            {
                Gate.BlockedMessage(hitBiome);
                // The hit sound is placed on the wall side, 7 m opposite the push direction.
                BarrierSounds.PlayHit(pos - dir * 7f + Vector3.up * 1.5f);
            }
        }
    }

    // Refuse teleports into a locked biome.
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class Player_TeleportTo_Patch
    {
        static bool Prefix(Player __instance, Vector3 pos, ref bool __result)
        {
            if (__instance != Player.m_localPlayer) return true;
            if (__instance.InDebugFlyMode()) return true;
            // Gate.IsLocked already returns false when the barrier is off or the admin bypass
            // applies.
            if (!Gate.IsLocked(pos)) return true;

            Gate.BlockedMessage(Gate.GameBiome(pos));
            BarrierSounds.PlayHit(__instance.transform.position + Vector3.up * 1.0f);
            __result = false;
            // Returning false skips the game's TeleportTo, and __result tells the caller the
            // teleport was refused.
            return false;
        }
    }
}
