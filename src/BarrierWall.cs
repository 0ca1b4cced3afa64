/*
 * Builds and animates a translucent wall mesh along the boundaries between locked and unlocked
 * cells near the local player. Update decides visibility, reruns Rebuild every 0.2 s, and scrolls
 * UVs and pulses material alpha every frame. Rebuild samples a square window of cells into _grid,
 * then emits quads through Seg wherever neighbouring cells differ. Seg reads terrain through
 * GroundRange and records the closest segment. HasNearest, NearestPoint and NearestDist are the
 * shared state BarrierHum reads to place and scale its sound.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using static BiomeBarrier.BiomeBarrierPlugin;

namespace BiomeBarrier
{
    // The wall: quads along every border cell edge, clipped to a circle around the player.
    // Rebuilt on a 5 Hz timer; cheap enough because the border is sparse.
    internal class BarrierWall : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; BarrierHum reads the wall through this and sees null until then.
        /// </summary>
        internal static BarrierWall Instance;
        internal bool HasNearest;
        /// <summary>
        /// Midpoint of the closest wall segment, lifted 1.5 m above the higher of ground and water
        /// level; meaningful only while HasNearest is true.
        /// </summary>
        internal Vector3 NearestPoint;

        private GameObject _go;
        private Mesh _mesh;
        private Material _mat;
        /// <summary>
        /// Time.time of the next allowed Rebuild; starts at zero, so the first visible frame
        /// rebuilds at once.
        /// </summary>
        private float _nextRebuild;

        private readonly List<Vector3> _verts = new List<Vector3>();
        /// <summary>
        /// _baseUv holds each vertex's unscrolled UV, and _uv is the per-frame scrolled copy; both
        /// match _verts in length once Rebuild finishes.
        /// </summary>
        private readonly List<Vector2> _baseUv = new List<Vector2>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Color> _cols = new List<Color>();
        private readonly List<int> _tris = new List<int>();

        // Scratch for the current rebuild, kept as fields so Seg can reach them.
        private bool[] _grid = new bool[0];
        /// <summary>
        /// Horizontal distance from the player to the closest segment midpoint found by the last
        /// Rebuild; float.MaxValue when none was in range.
        /// </summary>
        internal float NearestDist = float.MaxValue;

        private void Awake() { Instance = this; }

        /// <summary>
        /// Creates the wall object, mesh and material only on first use, and later calls return at
        /// once. DontDestroyOnLoad keeps them across scene loads, and MarkDynamic suits a mesh
        /// refilled five times a second.
        /// </summary>
        private void EnsureObjects()
        {
            if (_go != null) return;
            _go = new GameObject("TelmeRa_BiomeBarrierWall");
            DontDestroyOnLoad(_go);
            _mesh = new Mesh { name = "BiomeBarrierWall" };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = _go.AddComponent<MeshRenderer>();
            // Render queue 3100 draws the wall after the standard transparent queue at 3000.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            _mat = new Material(shader) { name = "BiomeBarrierWall", mainTexture = MakeTexture(), renderQueue = 3100 };
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // 64x64 tileable lattice: bright lines over a soft translucent fill, with faint scanlines.
        private static Texture2D MakeTexture()
        {
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear, name = "BiomeBarrierHex" };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance to two diagonal edge lines.
                    float u = x / (float)n, v = y / (float)n;
                    // Repeat wraps each diagonal coordinate into [0,1), so d is 0.5 on the wrap
                    // line and 0 halfway between. SmoothStep(0.42, 0.5) therefore lights a narrow
                    // band along each line; at x = 0, y = 0 both d are 0.5, giving lattice 1.
                    float d1 = Mathf.Abs(Mathf.Repeat(u * 2f + v, 1f) - 0.5f);
                    float d2 = Mathf.Abs(Mathf.Repeat(u * 2f - v, 1f) - 0.5f);
                    float lattice = Mathf.Max(Mathf.SmoothStep(0.42f, 0.50f, d1), Mathf.SmoothStep(0.42f, 0.50f, d2));
                    float scan = (y % 4 == 0) ? 0.15f : 0f;   // faint scanlines
                    // Alpha runs from 0.18 in the open fill to 1 on the lines; red and green run
                    // from 191 to 255, and blue stays at 255.
                    float alpha = Mathf.Clamp01(0.18f + lattice * 0.75f + scan);
                    byte c = (byte)(255f * Mathf.Clamp01(0.75f + lattice * 0.25f));
                    px[y * n + x] = new Color32(c, c, 255, (byte)(alpha * 255f));
                }
            t.SetPixels32(px);
            // Apply(true) rebuilds the mip levels the texture was created with.
            t.Apply(true);
            return t;
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // Visible when gated + near the surface.
            bool show = CfgShowWall.Value && p != null && Gate.Active && p.transform.position.y < 3000f;
            // Hidden when the wall setting is off, there is no local player, Gate is inactive, or
            // the player is at y 3000 or above. Clearing HasNearest here lets BarrierHum fade out.
            if (!show)
            {
                HasNearest = false;
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            EnsureObjects();
            if (!_go.activeSelf) _go.SetActive(true);

            // Rebuild runs at most every 0.2 s (5 Hz); the scrolling and shimmer below run every
            // frame on the last mesh built.
            if (Time.time >= _nextRebuild)
            {
                _nextRebuild = Time.time + 0.2f;
                Rebuild(p.transform.position);
            }

            // UVs scroll upward on the wall, so the lattice flows like a curtain.
            if (_uv.Count > 0)
            {
                float t = Time.time;
                for (int i = 0; i < _uv.Count; i++)
                {
                    var b = _baseUv[i];
                    // At t = 10 s each UV shifts by (0.5, 2.5); the Repeat wrap mode keeps the
                    // growing offsets tiling.
                    _uv[i] = new Vector2(b.x + t * 0.05f, b.y + t * 0.25f);
                }
                _mesh.SetUVs(0, _uv);
            }
            var c = CfgWallColor.Value;
            // The sine keeps the factor within 0.85 ± 0.15, so alpha pulses between 70% and 100%
            // of the configured colour alpha.
            float shimmer = 0.85f + 0.15f * Mathf.Sin(Time.time * 2.6f);
            _mat.color = new Color(c.r, c.g, c.b, c.a * shimmer);
        }

        /// <summary>
        /// Clears all buffers and the nearest-point state, samples lock state in a square around
        /// center, then calls Seg for each boundary piece. Mesh data is written only after every
        /// segment is collected.
        /// </summary>
        private void Rebuild(Vector3 center)
        {
            _verts.Clear(); _baseUv.Clear(); _uv.Clear(); _cols.Clear(); _tris.Clear();
            HasNearest = false;
            NearestDist = float.MaxValue;
            float dist = CfgWallDistance.Value;
            float wallH = CfgWallHeight.Value;

            // Only scan the cells inside the wall radius - never the whole world.
            int reach = Mathf.CeilToInt((dist + Gate.CellSize) / Gate.CellSize) + 1;
            // Window half-size in cells, using the same 12 m cell as the edge subdivision below.
            // With a wall distance of 40, ceil(52 / 12) = 5 plus 1 gives 6, so w = 13 and 169
            // cells are sampled.
            int w = reach * 2 + 1;
            // Reallocated only when the window size changes, that is, when the distance setting
            // changes.
            if (_grid.Length != w * w) _grid = new bool[w * w];
            // cx, cz is the cell index of the window's lowest corner, so _grid entry (i, j) is
            // world cell (cx + i, cz + j).
            int cx = Gate.CellIndex(center.x) - reach;
            int cz = Gate.CellIndex(center.z) - reach;
            bool any = false;
            for (int j = 0; j < w; j++)
                for (int i = 0; i < w; i++)
                {
                    bool l = Gate.IsLocked(new Vector3(Gate.CellCenter(cx + i), 0, Gate.CellCenter(cz + j)));
                    _grid[j * w + i] = l;
                    any |= l;
                }
            // With no locked cell in the window no boundary can exist, so the mesh is emptied and
            // the pass ends early.
            if (!any) { _mesh.Clear(); return; }

            for (int j = 0; j < w; j++)
                for (int i = 0; i < w; i++)
                {
                    // Each cell compares only with its +x and +z neighbours, so every shared
                    // boundary is visited once and no wall is doubled.
                    bool me = _grid[j * w + i];
                    // An edge between two cells exists only where lock state CHANGES, on the
                    // boundary line between them. Subdivide that line so the wall can follow terrain.
                    if (i < w - 1 && me != _grid[j * w + i + 1])
                    {
                        // The boundary lies on the lower edge of the neighbour cell; it is split
                        // into four 3 m pieces, each its own quad.
                        float x = Gate.CellMin(cx + i + 1), z0 = Gate.CellMin(cz + j);
                        for (int s = 0; s < 4; s++)
                            Seg(new Vector2(x, z0 + Gate.CellSize * s / 4f), new Vector2(x, z0 + Gate.CellSize * (s + 1) / 4f), center, dist, wallH);
                    }
                    if (j < w - 1 && me != _grid[(j + 1) * w + i])
                    {
                        float z = Gate.CellMin(cz + j + 1), x0 = Gate.CellMin(cx + i);
                        for (int s = 0; s < 4; s++)
                            Seg(new Vector2(x0 + Gate.CellSize * s / 4f, z), new Vector2(x0 + Gate.CellSize * (s + 1) / 4f, z), center, dist, wallH);
                    }
                }

            // Cleared before the new arrays are set, so a smaller vertex count never meets stale
            // triangle indices. When every piece was beyond range, the mesh stays empty.
            _mesh.Clear();
            if (_verts.Count == 0) return;
            _mesh.SetVertices(_verts);
            // Seed UVs from the base UVs; Update() scrolls them.
            _uv.AddRange(_baseUv);
            _mesh.SetUVs(0, _uv);
            _mesh.SetColors(_cols);
            _mesh.SetTriangles(_tris, 0);
            _mesh.RecalculateBounds();
        }

        // ----- terrain-following wall -----
        // Each wall segment's vertices take their OWN terrain height, so the wall tops and
        // bottoms run along the land instead of cutting through it.
        private static void GroundRange(float x, float z, out float lo, out float hi)
        {
            // Lowest and highest of the generator height and the loaded ground height.
            float h = WorldGenerator.instance.GetHeight(x, z);
            // If the ground here is loaded, the two heights bound the range; otherwise only the
            // generator height is used, so lo equals hi.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z), out float zh))
            {
                lo = Mathf.Min(zh, h);
                hi = Mathf.Max(zh, h);
                return;
            }
            lo = hi = h;
        }

        // One quad per segment; the bottom sits BELOW local ground so there is no gap at its foot.
        private void Seg(Vector2 a, Vector2 b, Vector3 player, float viewDist, float height)
        {
            // Distance is measured from the segment midpoint in the x-z plane; mid.y holds world
            // z.
            var mid = (a + b) * 0.5f;
            float d = Vector2.Distance(mid, new Vector2(player.x, player.z));
            if (d > viewDist) return;

            // SmoothStep fade: d = 0 gives alpha 1, d = viewDist / 2 gives 0.5, and d = viewDist
            // gives 0.
            float alpha = 1f - Mathf.SmoothStep(0f, 1f, d / viewDist);
            // Tracks the closest segment over the whole Rebuild, which reset NearestDist to
            // float.MaxValue beforehand.
            if (d < NearestDist)
            {
                NearestDist = d;
                HasNearest = true;
                float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                GroundRange(mid.x, mid.y, out _, out float midHi);
                NearestPoint = new Vector3(mid.x, Mathf.Max(midHi, waterLevel) + 1.5f, mid.y);
            }

            // The top of the wall is never below sea level.
            float waterLevelB = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            GroundRange(a.x, a.y, out float aLo, out float aHi);
            GroundRange(b.x, b.y, out float bLo, out float bHi);
            GroundRange(mid.x, mid.y, out float midLo, out float midHi2);
            // bottom is already no higher than aLo or bLo, so both lower corners land at bottom −
            // 4 m, giving a level foot across the piece.
            float bottom = Mathf.Min(midLo, Mathf.Min(aLo, bLo)); // the segment's lowest point
            int v = _verts.Count;
            // bottom follows the LOWEST the wall reaches at this cross-section, top the highest.
            _verts.Add(new Vector3(a.x, Mathf.Min(aLo, bottom) - 4f, a.y));
            _verts.Add(new Vector3(b.x, Mathf.Min(bLo, bottom) - 4f, b.y));
            // Each top corner takes the higher of its own end's ground and the midpoint's ground,
            // never below water level, plus the wall height. For example, an end at 35, a midpoint
            // at 38, water at 30 and a height of 10 give 48.
            _verts.Add(new Vector3(b.x, Mathf.Max(Mathf.Max(bHi, midHi2), waterLevelB) + height, b.y));
            _verts.Add(new Vector3(a.x, Mathf.Max(Mathf.Max(aHi, midHi2), waterLevelB) + height, a.y));

            // Synthetic base UVs (before scroll).
            float ua = (a.x + a.y) / 6f;
            // u follows x + z at 6 m per texture repeat, so adjacent pieces share a coordinate at
            // their common end. v spans (height + 3) / 6 repeats regardless of the actual corner
            // heights.
            float ub = (b.x + b.y) / 6f;
            float va = (height + 3f) / 6f;
            _baseUv.Add(new Vector2(ua, 0));
            _baseUv.Add(new Vector2(ub, 0));
            _baseUv.Add(new Vector2(ub, va));
            _baseUv.Add(new Vector2(ua, va));

            // Lower corners carry the distance fade and upper corners alpha 0, so the wall thins
            // toward its top and overall with distance.
            var solid = new Color(1f, 1f, 1f, alpha);
            var faded = new Color(1f, 1f, 1f, 0f);
            _cols.Add(solid); _cols.Add(solid); _cols.Add(faded); _cols.Add(faded);
            // Two triangles, (0,1,2) and (0,2,3), over the four corners added above, offset by v,
            // the vertex count before this piece.
            _tris.Add(v); _tris.Add(v + 1); _tris.Add(v + 2);
            _tris.Add(v); _tris.Add(v + 2); _tris.Add(v + 3);
        }
    }
}
