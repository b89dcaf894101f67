// Stand-in for Unity's rendering side (UnityEngine): shaders, materials, textures, cameras,
// renderers, lights, render and quality settings, asset bundles and the maths types the plugin
// uses. No shader runs and nothing is drawn: materials keep their properties, Blit records what a
// texture was drawn from and through, and the asset bundle is a plain text list of shaders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowmaskMode { Shadowmask, DistanceShadowmask }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightmapBakeType { Mixed = 1, Baked = 2, Realtime = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> Globals = new Dictionary<int, Vector4>();
        private readonly string[] properties;

        internal Shader(string name, bool isSupported, string[] properties)
        {
            this.name = name;
            this.isSupported = isSupported;
            this.properties = properties;
        }

        public bool isSupported { get; }
        public int renderQueue { get; set; } = 2000;

        public int FindPropertyIndex(string propertyName) => Array.IndexOf(properties, propertyName);

        // The game's own shaders: one object per name, made on first ask.
        public static Shader Find(string name)
            => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader(name, true, new string[0]);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id) => Ids.First(kv => kv.Value == id).Key;

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        internal static void ResetGlobals() => Globals.Clear();
    }

    public class Material : Object
    {
        private Shader current;
        private int? customQueue;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();

        public Material(Shader shader) { current = shader; }

        // Assigning a shader puts the render queue back to that shader's own.
        public Shader shader { get => current; set { current = value; customQueue = null; } }
        public int renderQueue { get => customQueue ?? (current != null ? current.renderQueue : 2000); set => customQueue = value; }
        public string[] shaderKeywords { get; set; } = new string[0];

        /// <summary>
        /// Values set on the material count as properties in this stub, while Unity's HasProperty
        /// looks only at the material's shader.
        /// </summary>
        public bool HasProperty(string name)
            => floats.ContainsKey(name) || textures.ContainsKey(name) || vectors.ContainsKey(name)
               || (current != null && current.FindPropertyIndex(name) >= 0);

        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The size is dropped in this stub; Unity's texture reports it through width and height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Size and depth are dropped in this stub; Unity's render texture keeps them as width,
        /// height and depth.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { }

        // Host side: what the last Blit into this texture was drawn from, and through which material.
        public Texture drawnFrom { get; internal set; }
        public Material drawnThrough { get; internal set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            // A null destination does nothing here, while Unity's Blit then draws to the screen.
            if (dest == null) return;
            dest.drawnFrom = source;
            dest.drawnThrough = mat;
        }
    }

    public class Camera : Behaviour
    {
        private RenderTexture frame;
        private RenderTexture screen;

        public RenderTexture targetTexture { get; set; }

        // Host side: where the last frame ended up, the target texture or the screen.
        public RenderTexture lastFrame { get; private set; }

        public static Camera[] allCameras
            => Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.enabled && c.gameObject != null && c.gameObject.scene.IsValid()).ToArray();

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        // The camera draws its frame, then every enabled component with OnRenderImage passes it on
        // to the next, the last one into the output.
        internal void Render()
        {
            if (frame == null) frame = new RenderTexture(320, 240, 24) { name = name + " frame" };
            RenderTexture output = targetTexture;
            if (output == null) output = screen ?? (screen = new RenderTexture(320, 240, 0) { name = name + " screen" });
            Behaviour[] effects = gameObject.GetComponents<Behaviour>().Where(b => b.enabled && Messages.Has(b, "OnRenderImage")).ToArray();
            RenderTexture source = frame;
            if (effects.Length == 0) Graphics.Blit(source, output);
            for (int i = 0; i < effects.Length; i++)
            {
                RenderTexture dest = i == effects.Length - 1 ? output : new RenderTexture(320, 240, 0);
                Messages.Send(effects[i], "OnRenderImage", source, dest);
                if (source != frame) Destroy(source);
                source = dest;
            }
            lastFrame = output;
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public struct LightBakingOutput
    {
        public bool isBaked;
        public LightmapBakeType lightmapBakeType;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public class LightmapData { }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; }
        public static float shadowDistance { get; set; }
        public static int shadowCascades { get; set; }
        public static ShadowmaskMode shadowmaskMode { get; set; }
        public static ColorSpace activeColorSpace { get; set; }

        static QualitySettings() => Reset();

        internal static void Reset()
        {
            shadows = ShadowQuality.All;
            shadowDistance = 150f;
            shadowCascades = 4;
            shadowmaskMode = ShadowmaskMode.DistanceShadowmask;
            activeColorSpace = ColorSpace.Gamma;
        }
    }

    // Each scene brings its own; a new scene's have fog off.
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }

        static RenderSettings() => Reset();

        internal static void Reset()
        {
            fog = false;
            fogMode = FogMode.ExponentialSquared;
            fogColor = new Color(0.5f, 0.5f, 0.5f);
            fogStartDistance = 0f;
            fogEndDistance = 300f;
        }
    }

    // The stand-in's bundle is a text file: '#' comment lines, then one line an asset,
    // "asset path | shader name | declared properties | unsupported" (the last field only for a
    // shader that does not compile). A file in any other format does not load.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> entries = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws from File.ReadAllLines in this stub, while Unity's
            // LoadFromFile returns null and logs an error.
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("#")) return null;
            AssetBundle bundle = new AssetBundle();
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
                if (fields.Length < 3 || fields.Length > 4 || (fields.Length == 4 && fields[3] != "unsupported") || fields[0] != fields[0].ToLowerInvariant())
                {
                    Destroy(bundle);
                    return null;
                }
                bundle.entries[fields[0]] = fields;
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => entries.Keys.ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!entries.TryGetValue(name.ToLowerInvariant(), out string[] f)) return null;
            if (!loaded.TryGetValue(f[0], out Shader shader) || shader == null)
                loaded[f[0]] = shader = new Shader(f[1], f.Length < 4, f[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Every asset here is a shader, so asking for any other type gives null, while Unity
            // loads assets of any type.
            return shader as T;
        }

        // The plugin only unloads with false, which keeps the shaders already loaded alive.
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        // Gamma to linear per colour channel (the sRGB curve); alpha stays.
        public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);

        private static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => a > b ? a : b;
        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { AlphaTest = 2450 }
}
