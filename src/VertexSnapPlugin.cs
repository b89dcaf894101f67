/*
 * Swaps the shaders of loaded materials for counterparts from a bundled asset file, then drives
 * those shaders through global shader vectors, a color-depth post effect on cameras, Unity fog and
 * point filtering of character textures. Awake binds the config and loads the bundle into a map
 * from original shader names to replacements; it sets ready and hooks scene loads and the Enabled
 * setting only after that load succeeds. Each frame, Update pushes the globals, syncs fog and
 * toggles the post effect and character filtering, and on a timer it runs Sweep, which patches
 * every Material in memory. The originals dictionary records each swapped material's previous
 * shader, which both marks it as patched and lets RestoreOriginals undo the swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BRCVertexSnap
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051", Justification = "Unity message methods")]
    public class VertexSnapPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "brcvertexsnap.plugin";
        public const string PluginName = "BRC Vertex Snap";
        public const string PluginVersion = "0.4.3";

        /// <summary>
        /// Looked up next to the plugin's own assembly; if it is missing, the plugin stays inert.
        /// </summary>
        private const string BundleFileName = "vertexsnap.bundle";
        /// <summary>
        /// Bundle shaders named with this prefix map to the shader whose name follows it, so
        /// "VertexSnap/Foo/Bar" replaces "Foo/Bar". Materials whose shader already starts with it
        /// count as patched.
        /// </summary>
        private const string ReplacementPrefix = "VertexSnap/";
        /// <summary>
        /// Shaders under this prefix are post-processing passes and are never registered as
        /// material replacements.
        /// </summary>
        private const string PostPrefix = "VertexSnap/Post/";
        private const string FallbackShaderName = "VertexSnap/Fallback Unlit";
        private const string ColorDepthShaderName = "VertexSnap/Post/ColorDepth";
        /// <summary>
        /// Replacement names under this folder are also registered without it, so a scene shader
        /// stored either way gets swapped.
        /// </summary>
        private const string AliasFolder = "Pupsi/";

        private const string VanillaCharacterShader = "Reptile/Ambient Character";

        /// <summary>
        /// Shader name prefixes that are never registered as swap targets and never given the
        /// fallback shader.
        /// </summary>
        private static readonly string[] UnityBuiltinPrefixes = new string[]
        {
            "Standard", "Particles/", "Legacy Shaders/", "Mobile/", "Unlit/",
            "Autodesk Interactive", "Sprites/", "UI/", "Hidden/"
        };

        /// <summary>
        /// Texture slots on vanilla character materials whose filter mode is switched to point.
        /// </summary>
        private static readonly string[] CharacterTextureProps = new string[] { "_MainTex", "_Emission" };

        // cull mode property names used by custom map shaders
        private static readonly string[] CullProps = new string[] { "_Cull", "_CullMode", "_Culling" };

        // shaders we never touch by default, either they are unlit already or the snap breaks them
        private static readonly string[] FallbackBlockedPrefixes = new string[]
        {
            "Hidden/", "UI/", "Sprites/", "GUI/", "TextMeshPro", "Particles/",
            "Legacy Shaders/Particles", "Mobile/Particles", "Skybox/", "Unlit/Swirl", "Reptile/Water"
        };

        /// <summary>
        /// Property IDs are resolved once here, so the per-frame SetGlobalVector calls skip the
        /// string lookup.
        /// </summary>
        private static readonly int SnapParamsId = Shader.PropertyToID("_BRCSnapParams");
        private static readonly int SnapParams2Id = Shader.PropertyToID("_BRCSnapParams2");
        private static readonly int FogParamsId = Shader.PropertyToID("_BRCFogParams");
        private static readonly int FogColorId = Shader.PropertyToID("_BRCFogColor");
        private static readonly int ShadowParamsId = Shader.PropertyToID("_BRCShadowParams");
        private static readonly int VertexColorId = Shader.PropertyToID("_BRCVertexColor");
        private static readonly int ColorParamsId = Shader.PropertyToID("_BRCColorParams");

        private ConfigEntry<bool> cfgEnabled;
        private ConfigEntry<KeyboardShortcut> cfgToggleKey;
        private ConfigEntry<int> cfgGridWidth;
        private ConfigEntry<int> cfgGridHeight;
        private ConfigEntry<bool> cfgDepthCorrection;
        private ConfigEntry<float> cfgOverlayBias;
        private ConfigEntry<bool> cfgAffineEnabled;
        private ConfigEntry<float> cfgAffineStrength;
        private ConfigEntry<bool> cfgColorEnabled;
        private ConfigEntry<int> cfgColorBits;
        private ConfigEntry<DitherPattern> cfgDitherPattern;
        private ConfigEntry<float> cfgDitherStrength;
        private ConfigEntry<int> cfgDitherCell;
        private ConfigEntry<bool> cfgPointFilter;
        private ConfigEntry<bool> cfgFogEnabled;
        private ConfigEntry<Color> cfgFogColor;
        private ConfigEntry<float> cfgFogStart;
        private ConfigEntry<float> cfgFogEnd;
        private ConfigEntry<bool> cfgEnvShadows;
        private ConfigEntry<bool> cfgVertexLighting;
        private ConfigEntry<bool> cfgVertexColors;
        private ConfigEntry<float> cfgVertexColorMax;
        private ConfigEntry<bool> cfgKeepCull;
        private ConfigEntry<bool> cfgApplyToUnrecognized;
        private ConfigEntry<bool> cfgLogUnrecognized;
        private ConfigEntry<bool> cfgShadowDiagnostics;
        private ConfigEntry<bool> cfgMaterialDiagnostics;
        private ConfigEntry<float> cfgSweepInterval;

        /// <summary>
        /// Kept until OnDestroy, which unloads it with false so the shaders and material loaded
        /// from it survive.
        /// </summary>
        private AssetBundle bundle;
        private Shader fallbackShader;
        /// <summary>
        /// Created from the bundle's color-depth shader; it stays null when that shader is absent
        /// or unsupported, and then no camera effects are attached.
        /// </summary>
        private Material colorDepthMaterial;
        /// <summary>
        /// Every effect component this plugin added; entries turn null when their camera is
        /// destroyed and are pruned in UpdatePostEffect.
        /// </summary>
        private readonly List<ColorDepthEffect> effects = new List<ColorDepthEffect>();
        /// <summary>
        /// Original shader name to replacement shader, filled only in LoadBundle.
        /// </summary>
        private readonly Dictionary<string, Shader> replacements = new Dictionary<string, Shader>();
        /// <summary>
        /// Material to the shader it had before the swap. A key here means "patched by us", and
        /// RestoreOriginals walks it to undo every swap.
        /// </summary>
        private readonly Dictionary<Material, Shader> originals = new Dictionary<Material, Shader>();
        /// <summary>
        /// Patched materials whose original shader was the vanilla character shader; only these get
        /// point-filtered textures.
        /// </summary>
        private readonly HashSet<Material> characterMaterials = new HashSet<Material>();
        /// <summary>
        /// First filter mode seen per texture, so repeated sweeps never record Point as the
        /// original.
        /// </summary>
        private readonly Dictionary<Texture, FilterMode> textureOriginals = new Dictionary<Texture, FilterMode>();
        /// <summary>
        /// Unrecognized shader names already logged, so each is reported once per session.
        /// </summary>
        private readonly HashSet<string> reportedShaders = new HashSet<string>();
        /// <summary>
        /// Every shader a material may hold after our swap, including the fallback; a patched
        /// material whose shader is not in here was reassigned by something else.
        /// </summary>
        private readonly HashSet<Shader> replacementSet = new HashSet<Shader>();

        /// <summary>
        /// Starts far in the past so the very first press passes the 0.35 second debounce.
        /// </summary>
        private float lastToggleTime = -10f;

        /// <summary>
        /// Whether point filtering is currently applied; UpdateCharacterTextures acts only when the
        /// wanted state differs from it.
        /// </summary>
        private bool texturesPoint;
        /// <summary>
        /// Set on scene load when shadow diagnostics are on, consumed by the next Sweep so the new
        /// scene's lights exist when logged.
        /// </summary>
        private bool diagPending;

        private float nextSweepTime;
        /// <summary>
        /// Counts sweeps; every tenth one purges destroyed materials first.
        /// </summary>
        private int sweepCounter;
        /// <summary>
        /// False until the bundle loaded; Update and SetActive do nothing past the hotkey check
        /// while it is false.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Effective master switch; it follows cfgEnabled through SetActive once ready.
        /// </summary>
        private bool active;

        /// <summary>
        /// True while RenderSettings fog holds our values and the saved fields below hold the
        /// scene's own, which SyncUnityFog puts back.
        /// </summary>
        private bool unityFogOverridden;
        private bool savedFog;
        private FogMode savedFogMode;
        private Color savedFogColor;
        private float savedFogStart;
        private float savedFogEnd;

        // the toggle key reads input too, some games enable the old input manager and some only the new one
        private bool legacyInputBroken;
        /// <summary>
        /// Set on the first exception from the Rewired keyboard so it is never queried again;
        /// legacyInputBroken does the same for Input.GetKeyDown.
        /// </summary>
        private bool rewiredBroken;

        /// <summary>
        /// Binds every config entry first, so they exist even when the bundle fails and Awake
        /// returns early.
        /// </summary>
        private void Awake()
        {
            cfgEnabled = Config.Bind("General", "Enabled", true, "master switch");
            cfgToggleKey = Config.Bind("General", "Toggle Hotkey", new KeyboardShortcut(KeyCode.F9), "toggles the master switch in game");

            cfgGridWidth = Config.Bind("Snap", "Grid Width", 320, new ConfigDescription("snap steps across the screen, lower = more wobble", new AcceptableValueRange<int>(8, 7680)));
            cfgGridHeight = Config.Bind("Snap", "Grid Height", 180, new ConfigDescription("same but vertical", new AcceptableValueRange<int>(8, 4320)));
            cfgDepthCorrection = Config.Bind("Snap", "Surface Depth Correction", true, "keeps snapped vertices on their surface plane so floors and decals dont z-fight");
            cfgOverlayBias = Config.Bind("Snap", "Overlay Depth Bias", 0f, new ConfigDescription("pushes decals/transparent overlays towards the camera if they still flicker, 0 = off", new AcceptableValueRange<float>(0f, 200f)));

            cfgAffineEnabled = Config.Bind("Affine Textures", "Enabled", true, "ps1 style swimming textures (vanilla shaders only)");
            cfgAffineStrength = Config.Bind("Affine Textures", "Strength", 1f, new ConfigDescription("0 = normal, 1 = full affine", new AcceptableValueRange<float>(0f, 1f)));

            cfgColorEnabled = Config.Bind("Color Depth", "Enabled", true, "reduces color depth with dithering, ui is not affected");
            cfgColorBits = Config.Bind("Color Depth", "Bits Per Channel", 5, new ConfigDescription("5 = ps1 15 bit color", new AcceptableValueRange<int>(1, 8)));
            cfgDitherPattern = Config.Bind("Color Depth", "Dither Pattern", DitherPattern.PS1, "PS1 = the real ps1 matrix, Bayer = classic ordered, Noise = interleaved gradient noise, White = random");
            cfgDitherStrength = Config.Bind("Color Depth", "Dither Strength", 1f, new ConfigDescription("0 = no dither", new AcceptableValueRange<float>(0f, 1f)));
            cfgDitherCell = Config.Bind("Color Depth", "Dither Cell Size", 2, new ConfigDescription("dither dot size in pixels", new AcceptableValueRange<int>(1, 8)));

            cfgPointFilter = Config.Bind("Characters", "Point Filtering", true, "no texture smoothing on vanilla characters, custom ones are left alone");

            cfgFogEnabled = Config.Bind("Fog", "Enabled", false, "short distance fog on everything (vanilla shaders, custom maps, props), match the color to the sky");
            cfgFogColor = Config.Bind("Fog", "Color", new Color(0.55f, 0.6f, 0.7f), "fog color");
            cfgFogStart = Config.Bind("Fog", "Start Distance", 25f, new ConfigDescription("where the fog starts", new AcceptableValueRange<float>(0f, 500f)));
            cfgFogEnd = Config.Bind("Fog", "End Distance", 120f, new ConfigDescription("fully fogged here", new AcceptableValueRange<float>(1f, 1000f)));

            cfgEnvShadows = Config.Bind("Lighting", "Environment Shadows", true, "off = environment shaders ignore shadows completely");
            cfgVertexLighting = Config.Bind("Lighting", "Vertex Lighting", false, "lighting is calculated per vertex instead of per pixel (no shadows in this mode)");

            cfgVertexColors = Config.Bind("Vertex Colors", "Enabled", true, "multiply environment/standard/fallback shaders by the mesh vertex color, meshes without vertex colors are unaffected");
            cfgVertexColorMax = Config.Bind("Vertex Colors", "Max Value", 2f, new ConfigDescription("vertex colors are clamped to 0..this (1 = normal range)", new AcceptableValueRange<float>(1f, 4f)));

            cfgKeepCull = Config.Bind("Materials", "Keep Original Culling", true, "copies the cull mode of the original material to the replacement shader");

            cfgApplyToUnrecognized = Config.Bind("Coverage", "Apply To Unrecognized Shaders", false, "experimental, swaps unknown opaque shaders for a plain unlit one");
            cfgLogUnrecognized = Config.Bind("Coverage", "Log Unrecognized Shaders", true, "print unknown shader names to the log");

            cfgShadowDiagnostics = Config.Bind("Advanced", "Shadow Diagnostics", false, "prints light and shadow settings to the log on every scene load");
            cfgMaterialDiagnostics = Config.Bind("Advanced", "Material Diagnostics", false, "logs every patched material with its keywords and render queue");
            cfgSweepInterval = Config.Bind("Advanced", "Sweep Interval Seconds", 1f, new ConfigDescription("how often new materials get patched", new AcceptableValueRange<float>(0.25f, 10f)));

            // Without the bundle there is nothing to swap in, so ready stays false and no handlers
            // are attached.
            if (!LoadBundle()) return;

            active = cfgEnabled.Value;
            // Flipping Enabled, from the config or the hotkey, goes through SetActive, which
            // sweeps or restores.
            cfgEnabled.SettingChanged += (sender, args) => SetActive(cfgEnabled.Value);

            SceneManager.sceneLoaded += OnSceneLoaded;

            // ready must be set before Sweep and before the SettingChanged handler can run, since
            // SetActive returns early while it is false.
            ready = true;
            PushGlobals(active);
            if (active) Sweep();

            if (!active)
            {
                Logger.LogWarning("starting disabled (Enabled = false in the config), press " + cfgToggleKey.Value + " in game to turn it on");
            }

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded, " + replacements.Count + " shaders in the bundle, hotkey " + cfgToggleKey.Value);
        }

        /// <summary>
        /// Registers every usable shader from the bundle. Assets are filtered by path, then each
        /// shader is sorted by name into the fallback, the color-depth material or the replacement
        /// map. Returns false only when the file is missing or will not load; a missing color-depth
        /// shader just logs a warning.
        /// </summary>
        private bool LoadBundle()
        {
            string dir = Path.GetDirectoryName(Info.Location);
            string path = Path.Combine(dir, BundleFileName);
            if (!File.Exists(path))
            {
                Logger.LogError(BundleFileName + " not found in " + dir + ", nothing will happen");
                return false;
            }

            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Logger.LogError("couldnt load " + path + " (needs to be built with unity 2021.3.20f1, windows 64 bit)");
                return false;
            }

            foreach (string assetName in bundle.GetAllAssetNames())
            {
                // unwanted editor helper stuff never registers
                if (!assetName.Contains("/vertexsnap/") || !assetName.EndsWith(".shader") || assetName.Contains("/shaders/unity/") || assetName.Contains("/shadersoptional/"))
                    continue;

                Shader shader = bundle.LoadAsset<Shader>(assetName);
                if (shader == null) continue;
                // Unsupported shaders are skipped so a material is never swapped onto a shader
                // that cannot draw.
                if (!shader.isSupported)
                {
                    Logger.LogWarning("shader failed to compile or isnt supported: " + shader.name);
                    continue;
                }

                string sname = shader.name;
                if (sname == FallbackShaderName)
                {
                    fallbackShader = shader;
                    // The fallback joins replacementSet so PatchMaterial treats fallback-swapped
                    // materials as already patched.
                    replacementSet.Add(shader);
                    continue;
                }

                // Checked before the PostPrefix test below, which would otherwise skip this shader
                // along with the other post shaders.
                if (sname == ColorDepthShaderName)
                {
                    colorDepthMaterial = new Material(shader)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    continue;
                }

                if (sname.StartsWith(PostPrefix) || !sname.StartsWith(ReplacementPrefix)) continue;

                string original = sname.Substring(ReplacementPrefix.Length);

                // never replace unity's own shaders, the game doesnt work right if they get swapped by mistake
                if (IsUnityBuiltin(original)) continue;

                // Assigned without a check, so a direct entry loaded later overwrites an alias
                // entry for the same name.
                replacements[original] = shader;
                replacementSet.Add(shader);

                // some scene shaders are still stored inside a Pupsi folder, swap those too
                if (original.StartsWith(AliasFolder) && !replacements.ContainsKey(original.Substring(AliasFolder.Length)))
                    replacements[original.Substring(AliasFolder.Length)] = shader;
            }

            if (colorDepthMaterial == null)
            {
                Logger.LogWarning("color depth shader is missing, that effect wont work");
            }

            return true;
        }

        /// <summary>
        /// Prefix match on the shader name, so "Legacy Shaders/Diffuse" and "Standard (Specular
        /// setup)" both count.
        /// </summary>
        private static bool IsUnityBuiltin(string name)
        {
            foreach (string p in UnityBuiltinPrefixes)
                if (name.StartsWith(p)) return true;
            return false;
        }

        private void Update()
        {
            // Setting the config value raises SettingChanged, which calls SetActive before the log
            // line reads active.
            if (TogglePressed())
            {
                cfgEnabled.Value = !cfgEnabled.Value;
                Logger.LogInfo("vertex snap " + (active ? "on" : "off") + " (hotkey)");
            }

            if (!ready) return;

            // Captured once so every step this frame sees the same switch state.
            bool master = active;
            // Pushed every frame so config edits made while running take effect without a restart.
            PushGlobals(master);
            SyncUnityFog(master && cfgFogEnabled.Value);
            UpdatePostEffect(master);
            UpdateCharacterTextures(master);

            // Sweeps only while active; new materials loaded while off are patched on the sweep
            // that SetActive runs when it turns back on.
            if (master && Time.unscaledTime >= nextSweepTime)
            {
                Sweep();
            }
        }

        // reads both input systems so the hotkey works whatever the game uses
        private bool TogglePressed()
        {
            // Debounce of 0.35 seconds of unscaled time, so one press does not toggle on several
            // sources or frames.
            if (Time.unscaledTime - lastToggleTime < 0.35f) return false;

            KeyboardShortcut shortcut = cfgToggleKey.Value;
            bool down = false;

            try
            {
                // KeyboardShortcut.IsDown checks the main key plus modifiers; its exception is
                // swallowed on every call, since this source is retried each frame.
                down = shortcut.IsDown();
            }
            catch (Exception)
            {
                // old input manager not enabled in this game, expected
            }

            if (!down && !legacyInputBroken)
            {
                try
                {
                    // Fallback checks only the main key, without modifiers.
                    down = Input.GetKeyDown(shortcut.MainKey);
                }
                catch (Exception e)
                {
                    legacyInputBroken = true;
                    Logger.LogWarning("unity input not available: " + e.Message);
                }
            }

            if (!down && !rewiredBroken)
            {
                try
                {
                    down = RewiredKeyDown(shortcut.MainKey);
                }
                catch (Exception e)
                {
                    rewiredBroken = true;
                    Logger.LogWarning("rewired keyboard not available: " + e.Message);
                }
            }

            if (down) lastToggleTime = Time.unscaledTime;
            return down;
        }

        // kept in its own method so the references only load when the new input system exists
        private static bool RewiredKeyDown(KeyCode key)
        {
            // Returns false while Rewired is not initialized, which is not treated as a failure.
            if (!Rewired.ReInput.isReady) return false;
            return Rewired.ReInput.controllers.Keyboard.GetKeyDown(key);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Sweeps 0.1 seconds after a scene loads, so its materials get patched right away
            // instead of waiting a full interval.
            nextSweepTime = Time.unscaledTime + 0.1f;
            // The new scene brings its own RenderSettings, so the next SyncUnityFog saves those
            // fresh rather than restoring the previous scene's.
            unityFogOverridden = false;
            if (cfgShadowDiagnostics.Value) diagPending = true;
        }

        /// <summary>
        /// Ignores calls before ready and calls that match the current state, so a repeated value
        /// does not sweep or restore twice.
        /// </summary>
        private void SetActive(bool on)
        {
            if (!ready || on == active) return;

            active = on;
            // Turning off restores every recorded shader and empties originals, so turning on
            // again re-patches from scratch.
            if (active) Sweep();
            else RestoreOriginals();

            PushGlobals(active);
        }

        // the game turns its own fog off, so turn it on while ours is active and back off afterwards
        private void SyncUnityFog(bool want)
        {
            // Saves the scene's fog settings only on the first frame of an override, then each
            // frame writes only the values that differ.
            if (want)
            {
                if (!unityFogOverridden)
                {
                    savedFog = RenderSettings.fog;
                    savedFogMode = RenderSettings.fogMode;
                    savedFogColor = RenderSettings.fogColor;
                    savedFogStart = RenderSettings.fogStartDistance;
                    savedFogEnd = RenderSettings.fogEndDistance;
                    unityFogOverridden = true;
                }

                float s = cfgFogStart.Value;
                // Keeps the end past the start: start 25 and end 20 give end 25.01, so the fog
                // range never has zero width.
                float e = Mathf.Max(cfgFogEnd.Value, s + 0.01f);
                if (!RenderSettings.fog) RenderSettings.fog = true;
                if (RenderSettings.fogMode != FogMode.Linear) RenderSettings.fogMode = FogMode.Linear;
                if (RenderSettings.fogColor != cfgFogColor.Value) RenderSettings.fogColor = cfgFogColor.Value;
                if (!Mathf.Approximately(RenderSettings.fogStartDistance, s)) RenderSettings.fogStartDistance = s;
                if (!Mathf.Approximately(RenderSettings.fogEndDistance, e)) RenderSettings.fogEndDistance = e;
            }
            else if (unityFogOverridden)
            {
                RenderSettings.fog = savedFog;
                RenderSettings.fogMode = savedFogMode;
                RenderSettings.fogColor = savedFogColor;
                RenderSettings.fogStartDistance = savedFogStart;
                RenderSettings.fogEndDistance = savedFogEnd;
                unityFogOverridden = false;
            }
        }

        // snap params xy = grid size, z = master on, w = correction on
        // params2 x = overlay bias, y = affine strength (0 when affine is off)
        private void PushGlobals(bool master)
        {
            // The grid and correction values are pushed even when master is off; z = 0 tells the
            // shaders not to snap.
            Shader.SetGlobalVector(SnapParamsId, new Vector4(cfgGridWidth.Value, cfgGridHeight.Value, master ? 1f : 0f, cfgDepthCorrection.Value ? 1f : 0f));
            Shader.SetGlobalVector(SnapParams2Id, new Vector4(cfgOverlayBias.Value, master && cfgAffineEnabled.Value ? cfgAffineStrength.Value : 0f, 0f, 0f));

            // shadows: on/off, vertex lighting
            Shader.SetGlobalVector(ShadowParamsId, new Vector4(cfgEnvShadows.Value ? 1f : 0f, cfgVertexLighting.Value ? 1f : 0f, 0f, 0f));
            Shader.SetGlobalVector(VertexColorId, new Vector4(master && cfgVertexColors.Value ? 1f : 0f, cfgVertexColorMax.Value, 0f, 0f));

            // convert the picked color when the project renders in linear space
            Color fc = cfgFogColor.Value;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) fc = fc.linear;

            // fog params: x = on (master gated), y = start, z = end, w unused
            Shader.SetGlobalVector(FogParamsId, new Vector4(master && cfgFogEnabled.Value ? 1f : 0f, cfgFogStart.Value, Mathf.Max(cfgFogEnd.Value, cfgFogStart.Value + 0.01f), 0f));
            Shader.SetGlobalVector(FogColorId, new Vector4(fc.r, fc.g, fc.b, 1f));
        }

        private void UpdatePostEffect(bool master)
        {
            // The effect runs only with the master switch, the Color Depth setting and the
            // material all present.
            bool on = master && cfgColorEnabled.Value && colorDepthMaterial != null;

            if (on)
            {
                // Levels per channel minus one: 5 bits give 2^5 - 1 = 31, 8 bits give 255.
                float maxValue = Mathf.Pow(2f, cfgColorBits.Value) - 1f;
                colorDepthMaterial.SetVector(ColorParamsId,
                    new Vector4(maxValue, cfgDitherStrength.Value, cfgDitherCell.Value, (float)cfgDitherPattern.Value));
            }

            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                if (effects[i] == null) { effects.RemoveAt(i); continue; }
                // Writes enabled only on change, so the component does not get a redundant write
                // every frame.
                if (effects[i].enabled != on) effects[i].enabled = on;
            }
        }

        // FXCamera exists on every scene but it is translucent only, the main camera is what matters
        private static bool HasGamePostProcessing(Camera cam)
        {
            // Detects the game's post-processing component by its type name alone.
            foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().Name == "PostProssesing") return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one color-depth effect to each enabled on-screen camera that is the main camera or
        /// carries the game's post-processing; cameras rendering into a texture are skipped.
        /// </summary>
        private void AttachPostEffects()
        {
            if (colorDepthMaterial == null) return;

            foreach (Camera cam in Camera.allCameras)
            {
                if (cam == null || !cam.enabled || cam.targetTexture != null) continue;
                if (cam != Camera.main && !HasGamePostProcessing(cam)) continue;

                // Skips cameras that already carry the effect, so repeated sweeps do not stack
                // components.
                if (cam.GetComponent<ColorDepthEffect>() != null) continue;

                ColorDepthEffect efx = cam.gameObject.AddComponent<ColorDepthEffect>();
                efx.EffectMaterial = colorDepthMaterial;
                effects.Add(efx);
                Logger.LogInfo("color depth attached to camera " + cam.name);
            }
        }

        /// <summary>
        /// Acts only on transitions: turning on collects character materials and applies point
        /// filtering, turning off puts back the recorded filter modes.
        /// </summary>
        private void UpdateCharacterTextures(bool master)
        {
            bool want = master && cfgPointFilter.Value;
            if (want == texturesPoint) return;
            texturesPoint = want;

            if (want) { RefreshCharacterMaterials(); ApplyCharacterTextures(); }
            else RestoreCharacterTextures();
        }

        /// <summary>
        /// Adds patched materials whose original shader was the vanilla character shader and that
        /// are used by skinned renderers in a loaded scene; renderers outside a valid scene are
        /// skipped.
        /// </summary>
        private void RefreshCharacterMaterials()
        {
            foreach (SkinnedMeshRenderer smr in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            {
                if (smr == null || !smr.gameObject.scene.IsValid()) continue;

                foreach (Material m in smr.sharedMaterials)
                {
                    // Only materials already in originals qualify, so a character is
                    // point-filtered after the sweep that swapped its shader.
                    if (m != null && originals.TryGetValue(m, out Shader o) && o != null && o.name == VanillaCharacterShader)
                        characterMaterials.Add(m);
                }
            }
        }

        private void ApplyCharacterTextures()
        {
            foreach (Material m in characterMaterials)
            {
                if (m == null) continue;
                foreach (string prop in CharacterTextureProps)
                {
                    if (!m.HasProperty(prop)) continue;
                    Texture t = m.GetTexture(prop);
                    if (t == null) continue;
                    // Records the mode only on first sight; otherwise a second pass would save
                    // Point as the original.
                    if (!textureOriginals.ContainsKey(t)) textureOriginals[t] = t.filterMode;
                    t.filterMode = FilterMode.Point;
                }
            }
        }

        /// <summary>
        /// Destroyed textures are skipped, and the record is cleared so the next apply captures
        /// fresh originals.
        /// </summary>
        private void RestoreCharacterTextures()
        {
            foreach (KeyValuePair<Texture, FilterMode> kv in textureOriginals)
                if (kv.Key != null) kv.Key.filterMode = kv.Value;
            textureOriginals.Clear();
        }

        /// <summary>
        /// Schedules the next run first, so a sweep that SetActive or a scene load triggers early
        /// also pushes the next one back by a full interval.
        /// </summary>
        private void Sweep()
        {
            nextSweepTime = Time.unscaledTime + cfgSweepInterval.Value;
            sweepCounter++;

            // With the default one second interval, the purge runs about every ten seconds.
            if (sweepCounter % 10 == 0) PurgeDestroyed();

            // FindObjectsOfTypeAll also returns materials not used by any scene object, so assets
            // loaded but not yet shown get patched too.
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < all.Length; i++)
                PatchMaterial(all[i]);

            // Runs after the normal patch pass, so materials that have a real replacement are
            // already recorded and TryFallback skips them.
            if (cfgApplyToUnrecognized.Value && fallbackShader != null)
                SweepFallback();

            AttachPostEffects();

            // Reapplied each sweep so characters that appeared since the last one are
            // point-filtered too.
            if (texturesPoint)
            {
                RefreshCharacterMaterials();
                ApplyCharacterTextures();
            }

            if (diagPending)
            {
                diagPending = false;
                LogShadowDiagnostics();
            }
        }

        /// <summary>
        /// Swaps a material's shader when its name is in the replacement map, otherwise logs the
        /// name once. A recorded material still on a replacement is left alone.
        /// </summary>
        private void PatchMaterial(Material material)
        {
            if (material == null || material.shader == null) return;

            if (originals.ContainsKey(material))
            {
                // Still on one of our shaders, so it is already patched.
                if (replacementSet.Contains(material.shader)) return;
                // assigned from outside since last sweep
                originals.Remove(material);
                characterMaterials.Remove(material);
            }

            Shader current = material.shader;
            string name = current.name;

            // Catches replacement, fallback and post shaders that reach here without a record, so
            // they are never treated as unrecognized.
            if (name.StartsWith(ReplacementPrefix)) return;

            if (replacements.TryGetValue(name, out Shader replacement))
            {
                SwapShader(material, current, replacement);
            }
            else if (cfgLogUnrecognized.Value && reportedShaders.Add(name))
            {
                Logger.LogInfo("unrecognized shader, not patched: " + name + " (material '" + material.name + "')");
            }
        }

        /// <summary>
        /// Replaces one material's shader and records the original. The order matters: the cull
        /// value is read and the original and render queue are saved before the shader changes, and
        /// the cull is written after, onto the new shader's _Cull.
        /// </summary>
        private void SwapShader(Material material, Shader original, Shader replacement)
        {
            // keep the cull toggle working, some map shaders (nuclear disposal) have doors with no backsides
            float cullValue = (float)CullMode.Back;
            bool copyCull = false;

            if (cfgKeepCull.Value)
            {
                // The first name found wins in the order _Cull, _CullMode, _Culling; if none
                // exists, nothing is copied.
                foreach (string p in CullProps)
                {
                    if (material.HasProperty(p))
                    {
                        cullValue = material.GetFloat(p);
                        copyCull = p != "_Cull";
                        break;
                    }
                }
            }

            // vanilla sorts translucent surfaces by the shader render queue, custom replacements dont have it
            originals[material] = original;
            string diagBefore = cfgMaterialDiagnostics.Value ? string.Join(" ", material.shaderKeywords) : null;
            // Read before the swap, then written back if assigning the shader changed it.
            int queue = material.renderQueue;

            material.shader = replacement;

            if (material.renderQueue != queue)
                material.renderQueue = queue;

            if (cfgMaterialDiagnostics.Value)
                Logger.LogInfo("[material diag] '" + material.name + "' " + original.name + " -> " + replacement.name +
                               " | keywords before: [" + diagBefore + "] after: [" + string.Join(" ", material.shaderKeywords) +
                               "] | queue " + queue + " -> " + material.renderQueue);

            // a _Cull value carries over by itself, other cull property names get copied into _Cull
            if (copyCull && replacement.FindPropertyIndex("_Cull") >= 0)
                material.SetFloat("_Cull", cullValue);
        }

        /// <summary>
        /// Gives the fallback shader to materials on mesh and skinned mesh renderers in loaded
        /// scenes; other renderer types, and unused materials, are not visited.
        /// </summary>
        private void SweepFallback()
        {
            Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || !r.gameObject.scene.IsValid()) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;

                foreach (Material m in r.sharedMaterials) TryFallback(m);
            }
        }

        private void TryFallback(Material material)
        {
            // Recorded materials are skipped, which also keeps a fallback swap from happening
            // twice.
            if (material == null || material.shader == null || originals.ContainsKey(material)) return;

            string name = material.shader.name;
            // Shaders that have a real replacement are left to PatchMaterial.
            if (name.StartsWith(ReplacementPrefix) || replacements.ContainsKey(name) || IsUnityBuiltin(name)) return;

            foreach (string p in FallbackBlockedPrefixes)
                if (name.StartsWith(p)) return;

            // transparent shaders like flames need blending, the plain fallback would draw them as solid planes
            if (!material.HasProperty("_MainTex") || material.renderQueue > (int)RenderQueue.AlphaTest) return;

            // Recorded in originals like any swap, so RestoreOriginals also undoes fallback swaps.
            SwapShader(material, material.shader, fallbackShader);
        }

        /// <summary>
        /// Logs quality shadow settings, every light in a loaded scene, and how many patched
        /// materials came from environment shaders.
        /// </summary>
        private void LogShadowDiagnostics()
        {
            Logger.LogInfo("[shadow diag] quality: shadows=" + QualitySettings.shadows + " distance=" + QualitySettings.shadowDistance +
                           " cascades=" + QualitySettings.shadowCascades + " mask=" + QualitySettings.shadowmaskMode +
                           " lightmaps=" + LightmapSettings.lightmaps.Length);

            Light[] lights = Resources.FindObjectsOfTypeAll<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (l == null || !l.gameObject.scene.IsValid()) continue;
                Logger.LogInfo("[shadow diag] light '" + l.name + "' scene=" + l.gameObject.scene.name + " type=" + l.type +
                               " enabled=" + l.enabled + " shadows=" + l.shadows + " bake=" + l.bakingOutput.lightmapBakeType +
                               " baked=" + l.bakingOutput.isBaked + " intensity=" + l.intensity);
            }

            int env = 0;
            foreach (KeyValuePair<Material, Shader> kv in originals)
            {
                // Counts by original shader name prefix; destroyed materials and null shaders are
                // not counted.
                if (kv.Key != null && kv.Value != null && kv.Value.name.StartsWith("Reptile/Ambient Environment")) env++;
            }
            Logger.LogInfo("[shadow diag] patched environment materials: " + env);
        }

        /// <summary>
        /// Puts back every recorded shader and forgets all records, including the character set, so
        /// a later sweep starts from scratch. Destroyed materials are skipped.
        /// </summary>
        private void RestoreOriginals()
        {
            foreach (KeyValuePair<Material, Shader> kv in originals)
            {
                if (kv.Key == null || kv.Value == null) continue;
                // Assigning the shader resets the render queue, so it is kept as SwapShader keeps it.
                int queue = kv.Key.renderQueue;
                kv.Key.shader = kv.Value;
                kv.Key.renderQueue = queue;
            }
            originals.Clear();
            characterMaterials.Clear();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null but remain usable as dictionary keys,
        /// which is how they are found and removed here.
        /// </summary>
        private void PurgeDestroyed()
        {
            // Collected first because removing keys during the foreach would break the
            // enumeration.
            var removeList = new List<Material>();
            foreach (Material m in originals.Keys)
            {
                if (m == null) removeList.Add(m);
            }
            foreach (Material m in removeList) originals.Remove(m);
            characterMaterials.RemoveWhere(m => m == null);
        }

        private void OnDestroy()
        {
            // Unhooked whether or not the bundle loaded, since Awake may have subscribed before a
            // later failure would matter.
            SceneManager.sceneLoaded -= OnSceneLoaded;

            // Undo steps run only when the plugin got as far as patching.
            if (ready)
            {
                SyncUnityFog(false);
                RestoreOriginals();
                RestoreCharacterTextures();
                foreach (ColorDepthEffect efx in effects)
                    if (efx != null) Destroy(efx);
                // Zeroing the snap vector clears the master flag, so any material still on a
                // replacement stops snapping.
                Shader.SetGlobalVector(SnapParamsId, Vector4.zero);
                Shader.SetGlobalVector(SnapParams2Id, Vector4.zero);
                Shader.SetGlobalVector(FogParamsId, Vector4.zero);
                Shader.SetGlobalVector(VertexColorId, Vector4.zero);
            }

            if (colorDepthMaterial != null) Destroy(colorDepthMaterial);
            // Passing false leaves loaded assets in memory, so materials still holding bundle
            // shaders keep working.
            if (bundle != null) bundle.Unload(false);
        }
    }
}
