/*
 * Paints locked areas onto a texture laid over both the large map and the minimap images.
 * BuildCells samples biome and deep-water state once per grid cell on a coroutine, spreading the
 * work over frames. It publishes the arrays and a fresh texture only when done. Update rebinds
 * overlays to the current Minimap, starts rebuilds when the world or resolution changes, enables
 * each overlay for its map mode, and calls Repaint on setting changes or on a timer. Repaint turns
 * cells into pixels, and LateUpdate keeps each overlay's view matched to its map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static BiomeBarrier.BiomeBarrierPlugin;
using Debug = UnityEngine.Debug;

namespace BiomeBarrier
{
    // Prints over the vanilla map: locked biomes are filled with a striped pattern and a border.
    // The fill respects exploration fog - an unexplored cell is left clear unless the config
    // switch shows it through the fog. The overlay is a child stretched over each map image.
    internal class MapOverlay : MonoBehaviour
    {
        /// <summary>
        /// Reads the minimap's private exploration bit arrays directly; Repaint indexes them as one
        /// bit per map texture pixel.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredRef =
            AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthersRef =
            AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");

        /// <summary>
        /// A cell byte stores an index into this table. IndexOf maps a biome back to its index, and
        /// index 0 also stands for any biome not listed.
        /// </summary>
        private static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.None, Heightmap.Biome.Meadows, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean,
            Heightmap.Biome.Mistlands
        };

        private Minimap _forMap;
        private RawImage _large, _small;
        private Texture2D _tex;
        private Color32[] _pix;
        private bool[] _locked;
        private byte[] _cells;      // biome per sampler cell; DeepFlag bit marks ground under sea
        /// <summary>
        /// Side length of the grid _cells was built at; a different clamped setting triggers a
        /// rebuild.
        /// </summary>
        private int _n;
        /// <summary>
        /// Generator the cache was built for; a different instance means a new world and a rebuild.
        /// </summary>
        private WorldGenerator _builtFor;
        private bool _building, _ready;
        private int _lastMask = -1;
        /// <summary>
        /// Next unscaled time a timed repaint may run while an overlay is shown, so newly explored
        /// areas appear without a setting change.
        /// </summary>
        private float _nextRepaint;
        private bool _lastSea, _lastFog;

        private void Update()
        {
            var mm = Minimap.instance;
            if (mm == null || WorldGenerator.instance == null) { _ready = false; return; }

            // Rebind when the minimap instance changes or the overlay was lost.
            if (_forMap != mm || _large == null)
            {
                _forMap = mm;
                // Fresh overlays are made under the new minimap. They get whatever texture exists,
                // which is null before the first build finishes.
                _large = MakeOverlay(mm.m_mapImageLarge);
                _small = MakeOverlay(mm.m_mapImageSmall);
                if (_large != null) _large.texture = _tex;
                if (_small != null) _small.texture = _tex;
            }

            // Resolution is clamped to 256–2048 cells per side; for example, 1024 means about a
            // million biome samples.
            int n = Mathf.Clamp(CfgMapResolution.Value, 256, 2048);
            // Only one build runs at a time. A world or resolution change during a build is picked
            // up after that build ends or aborts.
            if (!_building && (_builtFor != WorldGenerator.instance || _n != n)) StartCoroutine(BuildCells(mm, n));

            // Overlays stay disabled until the first build completes and while Gate is inactive,
            // and each shows only in its own map mode.
            bool show = _ready && Gate.Active;
            bool wantLarge = show && CfgShowOnMap.Value && mm.m_mode == Minimap.MapMode.Large;
            bool wantSmall = show && CfgShowOnMinimap.Value && mm.m_mode == Minimap.MapMode.Small;
            if (_large != null) _large.enabled = wantLarge;
            if (_small != null) _small.enabled = wantSmall;
            if (!show) return;

            bool shown = (_large != null && _large.enabled) || (_small != null && _small.enabled);
            int mask = Gate.LockedMask;
            bool sea = ConfigSync.SeaIsOpen;
            bool through = CfgShowThroughFog.Value;
            // Repaints at once when the mask, sea setting or fog setting changes. Otherwise it
            // repaints every 2 s on the large map and every 6 s on the minimap, and only while an
            // overlay is visible.
            if (mask != _lastMask || sea != _lastSea || through != _lastFog
                || (shown && Time.unscaledTime >= _nextRepaint))
            {
                _nextRepaint = Time.unscaledTime + (mm.m_mode == Minimap.MapMode.Large ? 2f : 6f);
                _lastMask = mask; _lastSea = sea; _lastFog = through;
                Repaint(mm, mask, sea, through);
            }
        }

        private void LateUpdate()
        {
            var mm = Minimap.instance;
            if (mm == null) return;
            // Follow the map's pan and zoom every frame.
            if (_large != null && _large.enabled) _large.uvRect = mm.m_mapImageLarge.uvRect;
            if (_small != null && _small.enabled) _small.uvRect = mm.m_mapImageSmall.uvRect;
        }

        /// <summary>
        /// Creates a child RawImage stretched over the map image's full rect and ignoring raycasts,
        /// so clicks still reach the map. It starts disabled, and the method returns null if the
        /// map image is missing.
        /// </summary>
        private RawImage MakeOverlay(RawImage map)
        {
            if (map == null) return null;
            var go = new GameObject("TelmeRa_BiomeBarrierOverlay", typeof(RectTransform));
            go.transform.SetParent(map.transform, false);
            go.transform.SetSiblingIndex(0);        // drawn beneath the map's other children
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var ri = go.AddComponent<RawImage>();
            ri.raycastTarget = false;
            ri.texture = _tex;
            ri.enabled = false;
            return ri;
        }

        // ----- cell cache -----
        // Sample the biome ONCE per sampler cell, on a coroutine budget, into a plain byte array.
        // The cache is keyed on the generator instance, so a new world rebuilds it.
        // Biome is stored as an index with a flag: bit 7 = ground more than 4 m under sea level.
        private const byte DeepFlag = 0x80;
        private const byte NoBiome = 0x7F;

        /// <summary>
        /// Samples each cell's centre. With world extent ws, cell = ws / n and the centre x is (ix
        /// + 0.5) * cell − ws / 2; for example, ws 20480 and n 1024 give 20 m cells and a first
        /// centre at −10230. Results go into a local array, so a half-built cache is never seen.
        /// </summary>
        private IEnumerator BuildCells(Minimap mm, int n)
        {
            _building = true; _ready = false;
            var wg = WorldGenerator.instance;
            var cells = new byte[n * n];
            // Map geometry from the live minimap.
            float ws = mm.m_textureSize * mm.m_pixelSize;   // world extent in metres
            float cell = ws / n; float half = ws * 0.5f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var sw = Stopwatch.StartNew();
            for (int iy = 0; iy < n; iy++)
            {
                float wz = (iy + 0.5f) * cell - half;
                for (int ix = 0; ix < n; ix++)
                {
                    // Cells whose centre lies beyond radius 10500 store NoBiome and are never
                    // locked.
                    float wx = (ix + 0.5f) * cell - half;
                    // The overlay spans the full square image; clip it to the world's edge circle.
                    if (wx * wx + wz * wz > 10500f * 10500f) { cells[iy * n + ix] = NoBiome; continue; }
                    var b = Gate.GameBiome(wg, wx, wz);
                    byte i = IndexOf(b);
                    if (wg.GetHeight(wx, wz) < water - 4f) i |= DeepFlag;   // 4 m under sea
                    cells[iy * n + ix] = i;
                }
                // Yields after any row that pushes past 6 ms. It then aborts if the world
                // generator changed, clearing _building so Update can start a fresh build.
                if (sw.ElapsedMilliseconds > 6) { yield return null; if (WorldGenerator.instance != wg) { _building = false; yield break; } sw.Reset(); sw.Start(); }
            }
            // Publishes all cache fields together and destroys the old texture, then points both
            // overlays at the new one.
            _cells = cells; _n = n; _builtFor = wg;
            _locked = new bool[n * n];
            _pix = new Color32[n * n];
            if (_tex != null) Destroy(_tex);
            _tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "BiomeBarrierMap" };
            if (_large != null) _large.texture = _tex;
            if (_small != null) _small.texture = _tex;
            _lastMask = -1;     // force repaint
            _ready = true; _building = false;
        }

        /// <summary>
        /// Pass 1 fills _locked from the cache. Pass 2 writes one pixel per cell from _locked, the
        /// exploration bits and the colour settings, then uploads the whole texture.
        /// </summary>
        private void Repaint(Minimap mm, int mask, bool seaOpen, bool throughFog)
        {
            if (!_ready) return;
            int n = _n;
            var explored = ExploredRef(mm);
            var exploredOthers = ExploredOthersRef(mm);
            int ts = mm.m_textureSize;      // texture pixels -> cell index scale
            float k = ts / (float)n;

            // Pass 1: classify every cell once.
            for (int i = 0; i < n * n; i++)
            {
                byte v = _cells[i];
                // The low seven bits are the biome index. NoBiome and indices past the table count
                // as unlocked, and the mask is tested against the biome's enum bits.
                int bi = v & NoBiome;
                bool locked = bi != NoBiome && bi < Biomes.Length && (mask & (int)Biomes[bi]) != 0;
                // With the sea open, cells deep under water are not locked.
                if (locked && seaOpen && (v & DeepFlag) != 0) locked = false;
                _locked[i] = locked;
            }

            // soft is the fill colour at 45% of its alpha. Interior stripes alternate every 6
            // cells along x + y, so x + y of 0–5 uses fill and 6–11 uses soft.
            Color32 fill = CfgMapFill.Value, soft = new Color32(fill.r, fill.g, fill.b, (byte)(fill.a * 0.45f));
            // Borders follow lock state alone: only an unlocked neighbour makes one, and the
            // grid's outer edge never does.
            Color32 border = CfgMapBorder.Value, clear = new Color32(0, 0, 0, 0);
            for (int y = 0; y < n; y++)
            {
                // Maps a cell row to the explored-bit row at the cell centre; for example, ts 2048
                // and n 1024 give k = 2, so y = 10 reads row 21. Min keeps the index inside the
                // texture.
                int ty = Mathf.Min(ts - 1, (int)((y + 0.5f) * k));
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    if (!_locked[i]) { _pix[i] = clear; continue; }
                    // If the local explored array is missing, the fog test is skipped and every
                    // locked cell is drawn.
                    if (!throughFog && explored != null)
                    {
                        int tx = Mathf.Min(ts - 1, (int)((x + 0.5f) * k));
                        int t = ty * ts + tx;
                        // A cell counts as seen if either the local or the others' explored bit is
                        // set.
                        bool seen = (t < explored.Length && explored[t])
                                 || (exploredOthers != null && t < exploredOthers.Length && exploredOthers[t]);
                        if (!seen) { _pix[i] = clear; continue; }
                    }
                    // Border where a locked cell touches an unlocked one.
                    bool edge = (x > 0 && !_locked[i - 1]) || (x < n - 1 && !_locked[i + 1])
                             || (y > 0 && !_locked[i - n]) || (y < n - 1 && !_locked[i + n]);
                    // Inside, diagonal stripes 6 cells wide alternate between full and soft fill.
                    _pix[i] = edge ? border : ((((x + y) / 6) & 1) == 0 ? fill : soft);
                }
            }
            _tex.SetPixels32(_pix);
            // Apply(false) uploads the pixels without mip levels, matching a texture created
            // without them.
            _tex.Apply(false);
        }

        /// <summary>
        /// Searches from index 1, so None and any unlisted biome both become 0.
        /// </summary>
        private static byte IndexOf(Heightmap.Biome b)
        {
            for (int i = 1; i < Biomes.Length; i++) if (Biomes[i] == b) return (byte)i;
            return 0;
        }
    }
}
