/*
 * Stand-in for the engine's meshes, materials, textures, UI images and audio sources
 * (UnityEngine, UnityEngine.UI, UnityEngine.Rendering, UnityEngine.Audio). They keep what they
 * are given so a reader can see it; nothing is drawn and no sound is played.
 */
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps assigned data readable: each Set call stores a copy of its list, and textures copy
    /// pixel arrays in and out. Shader.Find always returns a new shader, whereas Unity returns null
    /// for a name it cannot find.
    /// </summary>
    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Color[] colors { get; private set; } = new Color[0];
        public int[] triangles { get; private set; } = new int[0];
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        /// <summary>
        /// The channel is ignored and every call overwrites uv, unlike Unity, which stores each
        /// channel separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public Texture mainTexture;
        public int renderQueue;
        public Color color;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { _pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply(bool updateMipmaps) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float spatialBlend, volume = 1f, pitch = 1f, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that does not loop, and playOnAwake
        /// never starts a source. Both differ from Unity.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public bool raycastTarget = true;
    }
}
