/*
 * Supplies the barrier's audio: a rate-limited hit effect and a looping hum whose volume tracks
 * the wall. BarrierSounds scans the networked prefab list once, keeping the ward's flash effects
 * and the shield generator's hit effects that carry audio. It also takes the generator's first
 * eligible looping source as the hum clip and template. BarrierHum reads BarrierWall's
 * nearest-point state each frame, lazily creates one 3D AudioSource from that template, glides it
 * toward the nearest wall point and fades its volume.
 */
using System.Collections.Generic;
using UnityEngine;
using static BiomeBarrier.BiomeBarrierPlugin;

namespace BiomeBarrier
{
    // Hit sounds come from the ward and shield generator prefabs' effect lists, so both effects
    // are spatialized as the game does it. Resolve once from ZNetScene prefabs.
    internal static class BarrierSounds
    {
        /// <summary>
        /// Set before scanning, so a scan that finds nothing is not repeated; it stays false while
        /// ZNetScene is missing, so a later call retries.
        /// </summary>
        private static bool _resolved;
        private static readonly List<GameObject> _wardHit = new List<GameObject>();
        private static readonly List<GameObject> _domeHit = new List<GameObject>();
        internal static AudioClip HumClip;
        internal static AudioSource HumTemplate;

        private static void Resolve()
        {
            if (_resolved || ZNetScene.instance == null) return;
            _resolved = true;
            PrivateArea ward = null;
            ShieldGenerator shield = null;
            // Takes the first prefab holding each component and stops once both are found.
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p == null) continue;
                if (ward == null) ward = p.GetComponent<PrivateArea>();
                if (shield == null) shield = p.GetComponent<ShieldGenerator>();
                if (ward != null && shield != null) break;
            }
            if (ward != null) CollectSfx(ward.m_flashEffect, _wardHit);
            if (shield != null)
            {
                CollectSfx(shield.m_shieldHitEffects, _domeHit);
                FindHum(shield);
            }
            Debug.Log("[BiomeBarrier] sounds: ward hit " + _wardHit.Count + ", dome hit " + _domeHit.Count
                + ", hum " + (HumClip != null ? HumClip.name : "not found"));
        }

        /// <summary>
        /// Adds enabled effect prefabs that have a ZSFX or AudioSource anywhere below them,
        /// inactive children included; a null list adds nothing.
        /// </summary>
        private static void CollectSfx(EffectList list, List<GameObject> into)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (var e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                // Admit only entries that carry audio somewhere in their hierarchy.
                if (e.m_prefab.GetComponentInChildren<ZSFX>(true) == null
                    && e.m_prefab.GetComponentInChildren<AudioSource>(true) == null) continue;
                into.Add(e.m_prefab);
            }
        }

        private static void FindHum(ShieldGenerator gen)
        {
            // Exclude the low-shield loop, then treat the first looping audio source not on
            // that list as the dome hum.
            var exclude = new HashSet<string>();
            if (gen.m_shieldLowLoop != null && gen.m_shieldLowLoop.m_effectPrefabs != null)
                foreach (var e in gen.m_shieldLowLoop.m_effectPrefabs)
                    if (e != null && e.m_prefab != null) exclude.Add(e.m_prefab.name);
            var dump = new List<string>();
            foreach (var src in gen.GetComponentsInChildren<AudioSource>(true))
            {
                if (src == null) continue;
                var zs = src.GetComponent<ZSFX>();
                // Prefers the source's own clip, otherwise the first clip of a ZSFX on the same
                // object.
                AudioClip clip = src.clip ?? (zs != null && zs.m_audioClips != null && zs.m_audioClips.Length > 0 ? zs.m_audioClips[0] : null);
                // Every source is recorded for the diagnostic log below, whether or not it is
                // chosen.
                dump.Add(src.gameObject.name + (src.loop ? "(loop)" : "") + ":" + (clip != null ? clip.name : "none"));
                if (clip == null || exclude.Contains(src.gameObject.name)) continue;
                // Non-looping sources are skipped, and once a hum is chosen later sources are only
                // logged.
                if (!src.loop || HumClip != null) continue;
                HumClip = clip;
                HumTemplate = src;
            }
            if (HumClip == null) Debug.Log("[BiomeBarrier] no looping hum on shield generator. Audio sources: " + string.Join(", ", dump.ToArray()));
        }

        internal static void EnsureResolved() { Resolve(); }
        /// <summary>
        /// Does nothing when the setting is Off or within 0.6 s of the last hit, so repeated
        /// contacts give at most one effect set per 0.6 s. Otherwise it spawns every collected
        /// prefab at pos and destroys each copy after 6 s.
        /// </summary>
        public static void PlayHit(Vector3 pos)
        {
            var mode = CfgHitSound.Value;
            if (mode == HitSoundSource.Off) return;
            if (Time.time < _nextHit) return;
            _nextHit = Time.time + 0.6f;
            Resolve();
            // Fall back to the other resolved effect if the chosen one has no prefabs.
            var list = mode == HitSoundSource.Ward ? _wardHit : _domeHit;
            if (list.Count == 0) list = mode == HitSoundSource.Ward ? _domeHit : _wardHit;
            foreach (var prefab in list)
            {
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(go, 6f);
            }
        }
        private static float _nextHit;
    }

    // Constant dome hum near the wall, falling off linearly with distance. The volume fades
    // rather than cutting, so it doesn't pop.
    internal class BarrierHum : MonoBehaviour
    {
        private AudioSource _src;
        private float _vol;

        /// <summary>
        /// The target volume is the closeness fraction times the volume setting: a wall distance of
        /// 40, nearest 10 and setting 50 give 0.75 × 0.5 = 0.375.
        /// </summary>
        private void Update()
        {
            var wall = BarrierWall.Instance;
            bool want = CfgHum.Value && wall != null && wall.HasNearest && Gate.Active;
            float dist = CfgWallDistance.Value;
            float target = 0f;
            if (want)
            {
                BarrierSounds.EnsureResolved();
                if (BarrierSounds.HumClip == null) want = false;
                else target = Mathf.Clamp01(1f - wall.NearestDist / dist) * CfgHumVolume.Value / 100f;
            }
            // The source is created on first need and kept afterwards. When it is unwanted, target
            // 0 fades it and Stop runs once it is silent.
            if (want && _src == null) Create();
            if (_src == null) return;

            // Volume changes by at most 0.8 per second, so silence to full takes 1.25 s. The
            // source eases toward the nearest point at rate 6 and keeps its last position while
            // unwanted.
            _vol = Mathf.MoveTowards(_vol, target, Time.deltaTime * 0.8f);
            if (want) _src.transform.position = Vector3.Lerp(_src.transform.position, wall.NearestPoint, Time.deltaTime * 6f);
            _src.volume = _vol;
            if (_vol > 0.001f && !_src.isPlaying) _src.Play();
            else if (_vol <= 0.001f && _src.isPlaying) _src.Stop();
        }

        /// <summary>
        /// Spawns at the current nearest point when known, so the first frames don't glide in from
        /// the world origin.
        /// </summary>
        private void Create()
        {
            var go = new GameObject("TelmeRa_BiomeBarrierHum");
            DontDestroyOnLoad(go);
            if (BarrierWall.Instance != null && BarrierWall.Instance.HasNearest)
                go.transform.position = BarrierWall.Instance.NearestPoint;
            _src = go.AddComponent<AudioSource>();
            // Borrow the shield generator's hum source so the mixer routing and rolloff match it.
            var tmpl = BarrierSounds.HumTemplate;
            _src.clip = BarrierSounds.HumClip;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 1f;
            _src.volume = 0f;
            if (tmpl != null)
            {
                _src.outputAudioMixerGroup = tmpl.outputAudioMixerGroup;
                _src.rolloffMode = tmpl.rolloffMode;
                // Distances are floored at 2 m and 30 m, and Doppler is off so the moving source
                // does not shift pitch.
                _src.minDistance = Mathf.Max(2f, tmpl.minDistance);
                _src.maxDistance = Mathf.Max(30f, tmpl.maxDistance);
                _src.dopplerLevel = 0f;
                _src.pitch = tmpl.pitch;
            }
            else
            {
                _src.rolloffMode = AudioRolloffMode.Linear;
                _src.minDistance = 2f;
                _src.maxDistance = 30f;
            }
        }
    }
}
