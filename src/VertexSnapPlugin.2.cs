/*
 * Loads a bundle of replacement shaders and post effects, then swaps the shaders of game materials
 * for matching bundle shaders whose names carry the prefix, and drives them through global shader
 * vectors. Awake binds config and loads the bundle. Every frame Update reads the hotkey, pushes
 * the globals, toggles the color-depth effects and character texture filtering, and runs a sweep
 * at a fixed interval. Each sweep patches new materials, attaches effects to cameras and refreshes
 * character textures. The originals map records every swapped material's shader, so turning the
 * plugin off or destroying it can put every shader back.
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
    /// <summary>
    /// Registers the plugin with BepInEx under the constants below.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class VertexSnapPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "brcvertexsnap.plugin";
        public const string PluginName = "BRC Vertex Snap";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// Looked up next to the plugin's own file; without it Awake stops early and the plugin
        /// stays inert.
        /// </summary>
        private const string BundleFileName = "vertexsnap.bundle";
        /// <summary>
        /// Bundle shaders named with this prefix become replacements, keyed by the rest of the
        /// name, so "VertexSnap/X" replaces a game shader named "X".
        /// </summary>
        private const string ReplacementPrefix = "VertexSnap/";
        /// <summary>
        /// Shaders under this prefix are post effects and are never used as material replacements.
        /// </summary>
        private const string PostPrefix = "VertexSnap/Post/";
        private const string FallbackShaderName = "VertexSnap/Fallback Unlit";
        private const string ColorDepthShaderName = "VertexSnap/Post/ColorDepth";
        /// <summary>
        /// A replacement under this folder is also registered under its name without the folder,
        /// unless that shorter name already has one.
        /// </summary>
        private const string AliasFolder = "Pupsi/";
        /// <summary>
        /// Materials whose original shader has this name count as character materials for point
        /// filtering.
        /// </summary>
        private const string VanillaCharacterShader = "Reptile/Ambient Character";

        /// <summary>
        /// Texture slots on character materials whose filter mode is switched to Point.
        /// </summary>
        private static readonly string[] CharacterTextureProps = { "_MainTex", "_Emission" };
        /// <summary>
        /// Checked in this order; the first property the material has supplies the cull value.
        /// </summary>
        private static readonly string[] CullProps = { "_Cull", "_CullMode", "_Culling" };
        /// <summary>
        /// Shader name prefixes the fallback sweep never touches, whatever their render queue.
        /// </summary>
        private static readonly string[] FallbackBlockedPrefixes =
        {
            "Hidden/", "UI/", "Sprites/", "GUI/", "TextMeshPro", "Particles/",
            "Legacy Shaders/Particles", "Mobile/Particles", "Skybox/", "Unlit/Swirl",
            "Reptile/Water"
        };

        /// <summary>
        /// Property IDs are resolved once so the per-frame global pushes avoid string lookups.
        /// </summary>
        private static readonly int SnapParamsId = Shader.PropertyToID("_BRCSnapParams");
        private static readonly int SnapParams2Id = Shader.PropertyToID("_BRCSnapParams2");
        private static readonly int FogParamsId = Shader.PropertyToID("_BRCFogParams");
        private static readonly int FogColorId = Shader.PropertyToID("_BRCFogColor");
        private static readonly int ShadowParamsId = Shader.PropertyToID("_BRCShadowParams");
        private static readonly int VertexColorId = Shader.PropertyToID("_BRCVertexColor");
        private static readonly int ColorParamsId = Shader.PropertyToID("_BRCColorParams");

        // config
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
        private ConfigEntry<float> cfgSweepInterval;

        // state
        private AssetBundle bundle;
        private Shader fallbackShader;
        /// <summary>
        /// Effects added to cameras; entries turn null when their camera is destroyed and are
        /// pruned in UpdatePostEffect.
        /// </summary>
        private List<ColorDepthEffect> effects = new List<ColorDepthEffect>();
        private Material colorDepthMaterial;
        /// <summary>
        /// Game shader name to bundle replacement, filled once in LoadBundle; ordinal comparison
        /// makes matching exact and case-sensitive.
        /// </summary>
        private Dictionary<string, Shader> replacements = new Dictionary<string, Shader>(StringComparer.Ordinal);
        /// <summary>
        /// Patched material to its original shader. Presence in this map is what marks a material
        /// as done, so each material is swapped at most once until restored.
        /// </summary>
        private Dictionary<Material, Shader> originals = new Dictionary<Material, Shader>();
        /// <summary>
        /// Materials found to use the vanilla character shader, collected only from materials
        /// already in originals.
        /// </summary>
        private HashSet<Material> characterMaterials = new HashSet<Material>();
        /// <summary>
        /// First-seen filter mode of each texture forced to Point, used to restore it later.
        /// </summary>
        private Dictionary<Texture, FilterMode> textureOriginals = new Dictionary<Texture, FilterMode>();
        /// <summary>
        /// Shader names already logged as unrecognized, so each is printed only once.
        /// </summary>
        private HashSet<string> reportedShaders = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Whether Point filtering is currently applied; UpdateCharacterTextures acts only when the
        /// wanted state differs from this.
        /// </summary>
        private bool texturesPoint;
        /// <summary>
        /// Set on scene load when diagnostics are on; consumed by the next sweep, so it waits while
        /// the plugin is inactive.
        /// </summary>
        private bool diagPending;
        /// <summary>
        /// Unscaled time at which Update runs the next sweep.
        /// </summary>
        private float nextSweepTime;
        /// <summary>
        /// Counts sweeps so destroyed materials are purged on every tenth one.
        /// </summary>
        private int sweepCounter;
        /// <summary>
        /// True only after the bundle loaded; SetActive, Update's work and OnDestroy's cleanup
        /// depend on it.
        /// </summary>
        private bool ready;
        private bool active;
        /// <summary>
        /// Set once an input backend throws, so it is not tried again on later frames.
        /// </summary>
        private bool legacyInputBroken;
        private bool rewiredBroken;
        /// <summary>
        /// Starts well in the past so the first press is never blocked by the debounce.
        /// </summary>
        private float lastToggleTime = -10f;

        /// <summary>
        /// Binds every setting first so they exist in the config file even when the bundle is
        /// missing.
        /// </summary>
        private void Awake()
        {
            cfgEnabled = Config.Bind("General", "Enabled", true, "master switch");
            cfgToggleKey = Config.Bind("General", "Toggle Hotkey",
                new KeyboardShortcut(KeyCode.F9),
                "toggles the master switch in game");

            // Grid size is sent raw to the shaders as snap steps; with 320 by 180, vertices land
            // on 320 horizontal and 180 vertical screen positions.
            cfgGridWidth = Config.Bind("Snap", "Grid Width", 320,
                new ConfigDescription("snap steps across the screen, lower = more wobble",
                    new AcceptableValueRange<int>(8, 7680)));
            cfgGridHeight = Config.Bind("Snap", "Grid Height", 180,
                new ConfigDescription("same but vertical",
                    new AcceptableValueRange<int>(8, 4320)));
            cfgDepthCorrection = Config.Bind("Snap", "Surface Depth Correction", true,
                "keeps snapped vertices on their surface plane so floors and decals dont z-fight");
            cfgOverlayBias = Config.Bind("Snap", "Overlay Depth Bias", 0f,
                new ConfigDescription("pushes decals/transparent overlays towards the camera if they still flicker, 0 = off",
                    new AcceptableValueRange<float>(0f, 200f)));

            cfgAffineEnabled = Config.Bind("Affine Textures", "Enabled", true, "ps1 style swimming textures (vanilla shaders only)");
            cfgAffineStrength = Config.Bind("Affine Textures", "Strength", 1f,
                new ConfigDescription("0 = normal, 1 = full affine", new AcceptableValueRange<float>(0f, 1f)));

            cfgColorEnabled = Config.Bind("Color Depth", "Enabled", true, "reduces color depth with dithering, ui is not affected");
            cfgColorBits = Config.Bind("Color Depth", "Bits Per Channel", 5,
                new ConfigDescription("5 = ps1 15 bit color", new AcceptableValueRange<int>(1, 8)));
            // The enum value is later cast to float and passed to the color-depth shader as the
            // pattern selector.
            cfgDitherPattern = Config.Bind("Color Depth", "Dither Pattern", DitherPattern.PS1,
                "PS1 = the real ps1 matrix, Bayer = classic ordered, Noise = interleaved gradient noise, White = random");
            cfgDitherStrength = Config.Bind("Color Depth", "Dither Strength", 1f,
                new ConfigDescription("0 = no dither", new AcceptableValueRange<float>(0f, 1f)));
            cfgDitherCell = Config.Bind("Color Depth", "Dither Cell Size", 2,
                new ConfigDescription("dither dot size in pixels", new AcceptableValueRange<int>(1, 8)));

            cfgPointFilter = Config.Bind("Characters", "Point Filtering", true,
                "no texture smoothing on vanilla characters, custom ones are left alone");

            cfgFogEnabled = Config.Bind("Fog", "Enabled", false, "short distance fog, match the color to the sky");
            cfgFogColor = Config.Bind("Fog", "Color", new Color(0.55f, 0.6f, 0.7f), "fog color");
            cfgFogStart = Config.Bind("Fog", "Start Distance", 25f,
                new ConfigDescription("where the fog starts", new AcceptableValueRange<float>(0f, 500f)));
            cfgFogEnd = Config.Bind("Fog", "End Distance", 120f,
                new ConfigDescription("fully fogged here", new AcceptableValueRange<float>(1f, 1000f)));

            cfgEnvShadows = Config.Bind("Lighting", "Environment Shadows", true,
                "off = environment shaders ignore shadows completely");
            cfgVertexLighting = Config.Bind("Lighting", "Vertex Lighting", false,
                "lighting is calculated per vertex instead of per pixel (no shadows in this mode)");

            cfgVertexColors = Config.Bind("Vertex Colors", "Enabled", true,
                "multiply environment/standard/fallback shaders by the mesh vertex color, meshes without vertex colors are unaffected");
            cfgVertexColorMax = Config.Bind("Vertex Colors", "Max Value", 2f,
                new ConfigDescription("vertex colors are clamped to 0..this (1 = normal range)",
                    new AcceptableValueRange<float>(1f, 4f)));

            cfgKeepCull = Config.Bind("Materials", "Keep Original Culling", true,
                "copies the cull mode of the original material to the replacement shader");

            cfgApplyToUnrecognized = Config.Bind("Coverage", "Apply To Unrecognized Shaders", false,
                "experimental, swaps unknown opaque shaders for a plain unlit one");
            cfgLogUnrecognized = Config.Bind("Coverage", "Log Unrecognized Shaders", true,
                "print unknown shader names to the log");

            cfgShadowDiagnostics = Config.Bind("Advanced", "Shadow Diagnostics", false,
                "prints light and shadow settings to the log on every scene load");
            // Clamped to 0.25..10 seconds; with 1, new materials loaded mid-scene are patched
            // within about a second.
            cfgSweepInterval = Config.Bind("Advanced", "Sweep Interval Seconds", 1f,
                new ConfigDescription("how often new materials get patched", new AcceptableValueRange<float>(0.25f, 10f)));

            // Without a loaded bundle ready stays false, events are not hooked, and Update only
            // reads the hotkey.
            if (!LoadBundle())
            {
                return;
            }

            // Taken directly rather than through SetActive, which would do nothing here because
            // ready is still false.
            active = cfgEnabled.Value;
            // Editing the master switch in config goes through SetActive, which swaps or restores
            // shaders and pushes globals.
            cfgEnabled.SettingChanged += (sender, args) => SetActive(cfgEnabled.Value);
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Must be set before the first Sweep and before any SetActive call can take effect.
            ready = true;
            PushGlobals(active);
            if (active) Sweep();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded, " + replacements.Count + " shaders in the bundle, hotkey " + cfgToggleKey.Value);
        }

        /// <summary>
        /// Returns false only when the file is missing or fails to load; a missing color-depth
        /// shader only logs a warning.
        /// </summary>
        private bool LoadBundle()
        {
            string folder = Path.GetDirectoryName(Info.Location);
            string path = Path.Combine(folder, BundleFileName);
            if (!File.Exists(path))
            {
                Logger.LogError(BundleFileName + " not found in " + folder + ", nothing will happen");
                return false;
            }

            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                // The bundle must target the game's engine build and platform, or LoadFromFile
                // returns null.
                Logger.LogError("couldnt load " + path + " (needs to be built with unity 2021.3.20f1, windows 64 bit)");
                return false;
            }

            foreach (string assetName in bundle.GetAllAssetNames())
            {
                // Asset paths from the bundle are checked lowercase; only .shader assets inside a
                // vertexsnap folder are considered.
                if (!assetName.Contains("/vertexsnap/") || !assetName.EndsWith(".shader"))
                {
                    continue;
                }
                Shader shader = bundle.LoadAsset<Shader>(assetName);
                if (shader == null)
                {
                    continue;
                }
                // Unsupported shaders are skipped so no material is ever switched to a shader that
                // cannot render.
                if (!shader.isSupported)
                {
                    Logger.LogWarning("shader failed to compile or isnt supported: " + shader.name);
                    continue;
                }

                string shaderName = shader.name;
                // The fallback and color-depth shaders are matched by full name before the prefix
                // checks, because both also start with the replacement prefix.
                if (shaderName == FallbackShaderName)
                {
                    fallbackShader = shader;
                    continue;
                }
                if (shaderName == ColorDepthShaderName)
                {
                    colorDepthMaterial = new Material(shader);
                    // Hidden and not saved so the material survives scene changes without being
                    // unloaded with a scene; OnDestroy destroys it.
                    colorDepthMaterial.hideFlags = HideFlags.HideAndDontSave;
                    continue;
                }
                // Any other post shader is ignored rather than treated as a replacement.
                if (shaderName.StartsWith(PostPrefix))
                {
                    continue;
                }
                if (shaderName.StartsWith(ReplacementPrefix))
                {
                    string key = shaderName.Substring(ReplacementPrefix.Length);
                    replacements[key] = shader;
                    // Example: "VertexSnap/Pupsi/Toon" registers key "Pupsi/Toon" and also "Toon",
                    // unless "Toon" was already added by an earlier asset.
                    if (key.StartsWith(AliasFolder) && !replacements.ContainsKey(key.Substring(AliasFolder.Length)))
                    {
                        replacements[key.Substring(AliasFolder.Length)] = shader;
                    }
                }
            }

            // Reaching here the bundle is usable; post effects just stay off when this material is
            // missing.
            if (colorDepthMaterial == null)
            {
                Logger.LogWarning("color depth shader is missing, that effect wont work");
            }
            return true;
        }

        /// <summary>
        /// Returns true at most once per 0.35 seconds of unscaled time, so one key press read by
        /// several backends toggles only once.
        /// </summary>
        private bool TogglePressed()
        {
            // sometimes legacy input is gone while rewired still works, try both
            if (Time.unscaledTime - lastToggleTime < 0.35f)
            {
                return false;
            }

            KeyboardShortcut shortcut = cfgToggleKey.Value;
            bool pressed = false;

            // Exceptions from the shortcut check are ignored and the next backends are tried.
            try
            {
                pressed = shortcut.IsDown();
            }
            catch (Exception)
            {
            }

            // Falls back to the engine's key-down on the main key only, ignoring any modifiers of
            // the shortcut.
            if (!pressed && !legacyInputBroken)
            {
                try
                {
                    pressed = Input.GetKeyDown(shortcut.MainKey);
                }
                catch (Exception ex)
                {
                    legacyInputBroken = true;
                    Logger.LogWarning("unity input not available: " + ex.Message);
                }
            }

            // Last try goes through Rewired's keyboard, also on the main key only.
            if (!pressed && !rewiredBroken)
            {
                try
                {
                    pressed = RewiredKeyDown(shortcut.MainKey);
                }
                catch (Exception ex)
                {
                    rewiredBroken = true;
                    Logger.LogWarning("rewired keyboard not available: " + ex.Message);
                }
            }

            // Only a real press starts the debounce window.
            if (pressed)
            {
                lastToggleTime = Time.unscaledTime;
            }
            return pressed;
        }

        /// <summary>
        /// Returns false until Rewired reports it is ready, so early frames are not mistaken for
        /// failures.
        /// </summary>
        private static bool RewiredKeyDown(KeyCode key)
        {
            if (!Rewired.ReInput.isReady)
            {
                return false;
            }
            return Rewired.ReInput.controllers.Keyboard.GetKeyDown(key);
        }

        /// <summary>
        /// The hotkey is read even before ready, but SetActive ignores it in that case.
        /// </summary>
        private void Update()
        {
            if (TogglePressed())
            {
                SetActive(!active);
                Logger.LogInfo("vertex snap " + (active ? "on" : "off") + " (hotkey)");
            }
            if (!ready)
            {
                return;
            }

            bool master = active;
            // Globals are pushed every frame so config edits take effect live without waiting for
            // a sweep.
            PushGlobals(master);
            UpdatePostEffect(master);
            UpdateCharacterTextures(master);

            // Sweeps run only while active, so an inactive plugin leaves new materials untouched.
            if (master && Time.unscaledTime >= nextSweepTime)
            {
                Sweep();
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Brings the next sweep to 0.1 seconds after load so the new scene's materials are
            // patched almost at once.
            nextSweepTime = Time.unscaledTime + 0.1f;
            if (cfgShadowDiagnostics.Value)
            {
                diagPending = true;
            }
        }

        /// <summary>
        /// Does nothing when unready or when the state is unchanged, so repeated calls cannot sweep
        /// or restore twice.
        /// </summary>
        private void SetActive(bool on)
        {
            if (!ready || on == active)
            {
                return;
            }
            active = on;
            // Turning on sweeps at once; turning off restores every recorded shader and empties
            // the maps, so a later sweep starts fresh.
            if (active)
            {
                Sweep();
            }
            else
            {
                RestoreOriginals();
            }
            PushGlobals(active);
        }

        /// <summary>
        /// The master flag gates snapping, affine strength, vertex colors and fog, while shadow
        /// settings are sent regardless of it.
        /// </summary>
        private void PushGlobals(bool master)
        {
            // X and Y are the grid size, Z is the on flag and W the depth correction flag.
            Shader.SetGlobalVector(SnapParamsId, new Vector4(
                cfgGridWidth.Value, cfgGridHeight.Value,
                master ? 1f : 0f,
                cfgDepthCorrection.Value ? 1f : 0f));
            // Affine strength is zeroed when off, so shaders see 0 as normal texturing.
            Shader.SetGlobalVector(SnapParams2Id, new Vector4(
                cfgOverlayBias.Value,
                master && cfgAffineEnabled.Value ? cfgAffineStrength.Value : 0f,
                0f, 0f));
            Shader.SetGlobalVector(ShadowParamsId, new Vector4(
                cfgEnvShadows.Value ? 1f : 0f,
                cfgVertexLighting.Value ? 1f : 0f,
                0f, 0f));
            Shader.SetGlobalVector(VertexColorId, new Vector4(
                master && cfgVertexColors.Value ? 1f : 0f,
                cfgVertexColorMax.Value,
                0f, 0f));

            // In linear color space the configured color is converted, so the fog matches the
            // color picked in gamma space.
            Color fog = cfgFogColor.Value;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                fog = fog.linear;
            }
            // End is kept at least 0.01 past start; with start 25 and end 10, 25.01 is sent so the
            // fog range is never zero or negative.
            Shader.SetGlobalVector(FogParamsId, new Vector4(
                master && cfgFogEnabled.Value ? 1f : 0f,
                cfgFogStart.Value,
                Mathf.Max(cfgFogEnd.Value, cfgFogStart.Value + 0.01f),
                0f));
            Shader.SetGlobalVector(FogColorId, new Vector4(fog.r, fog.g, fog.b, 1f));
        }

        private void UpdatePostEffect(bool master)
        {
            bool enablePost = master && cfgColorEnabled.Value && colorDepthMaterial != null;

            if (enablePost)
            {
                // Number of steps per channel: 5 bits give 2^5 - 1 = 31, 8 bits give 255.
                float levels = Mathf.Pow(2f, cfgColorBits.Value) - 1f;
                colorDepthMaterial.SetVector(ColorParamsId, new Vector4(
                    levels,
                    cfgDitherStrength.Value,
                    cfgDitherCell.Value,
                    (float)cfgDitherPattern.Value));
            }

            // Walks backward so removing effects whose camera was destroyed does not skip the next
            // entry.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                if (effects[i] == null)
                {
                    effects.RemoveAt(i);
                    continue;
                }
                if (effects[i].enabled != enablePost)
                {
                    effects[i].enabled = enablePost;
                }
            }
        }

        /// <summary>
        /// Matches the component by type name only, so the game's type need not be referenced.
        /// </summary>
        private static bool HasGamePostProcessing(Camera cam)
        {
            foreach (MonoBehaviour behaviour in cam.GetComponents<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.GetType().Name == "PostProssesing")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the effect to the main camera and to cameras carrying the game's post processing
        /// component, skipping cameras that render into textures.
        /// </summary>
        private void AttachPostEffects()
        {
            if (colorDepthMaterial == null)
            {
                return;
            }

            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                // Disabled cameras and render-texture cameras are skipped; they are checked again
                // on every sweep.
                if (cam == null || !cam.enabled || cam.targetTexture != null)
                {
                    continue;
                }

                bool main = cam == Camera.main;
                if (!main && !HasGamePostProcessing(cam))
                {
                    continue;
                }
                // An existing effect on the camera prevents a duplicate being added by later
                // sweeps.
                if (cam.GetComponent<ColorDepthEffect>() != null)
                {
                    continue;
                }

                ColorDepthEffect effect = cam.gameObject.AddComponent<ColorDepthEffect>();
                // All effects share the single color-depth material, so UpdatePostEffect's
                // parameters reach every camera.
                effect.EffectMaterial = colorDepthMaterial;
                effects.Add(effect);
                Logger.LogInfo("color depth attached to camera " + cam.name);
            }
        }

        /// <summary>
        /// Acts only on a change of the wanted state; turning off restores the saved filter modes.
        /// </summary>
        private void UpdateCharacterTextures(bool master)
        {
            bool want = master && cfgPointFilter.Value;
            if (want == texturesPoint)
            {
                return;
            }
            texturesPoint = want;

            if (want)
            {
                RefreshCharacterMaterials();
                ApplyCharacterTextures();
            }
            else
            {
                RestoreCharacterTextures();
            }
        }

        /// <summary>
        /// Character detection needs the material to be patched already, since it reads the
        /// original shader from originals.
        /// </summary>
        private void RefreshCharacterMaterials()
        {
            SkinnedMeshRenderer[] renderers = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer smr = renderers[i];
                // Renderers not in a loaded scene, such as those of prefabs or assets, are
                // skipped.
                if (smr == null || !smr.gameObject.scene.IsValid())
                {
                    continue;
                }
                Material[] mats = smr.sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    Material mat = mats[j];
                    if (mat == null)
                    {
                        continue;
                    }
                    Shader original;
                    // Adding to a set keeps each material once however many renderers share it.
                    if (originals.TryGetValue(mat, out original) && original != null && original.name == VanillaCharacterShader)
                    {
                        characterMaterials.Add(mat);
                    }
                }
            }
        }

        /// <summary>
        /// Can run every sweep; already-Point textures are simply set again.
        /// </summary>
        private void ApplyCharacterTextures()
        {
            foreach (Material mat in characterMaterials)
            {
                if (mat == null)
                {
                    continue;
                }
                foreach (string prop in CharacterTextureProps)
                {
                    if (!mat.HasProperty(prop))
                    {
                        continue;
                    }
                    Texture tex = mat.GetTexture(prop);
                    if (tex == null)
                    {
                        continue;
                    }
                    // Only the first filter mode seen is kept, so later passes never record Point
                    // as the original.
                    if (!textureOriginals.ContainsKey(tex))
                    {
                        textureOriginals[tex] = tex.filterMode;
                    }
                    tex.filterMode = FilterMode.Point;
                }
            }
        }

        /// <summary>
        /// Destroyed textures are skipped; the map is cleared so the next apply records fresh
        /// originals.
        /// </summary>
        private void RestoreCharacterTextures()
        {
            foreach (KeyValuePair<Texture, FilterMode> entry in textureOriginals)
            {
                if (entry.Key != null)
                {
                    entry.Key.filterMode = entry.Value;
                }
            }
            textureOriginals.Clear();
        }

        /// <summary>
        /// Schedules the next sweep first, so the interval runs from the start of this one.
        /// </summary>
        private void Sweep()
        {
            nextSweepTime = Time.unscaledTime + cfgSweepInterval.Value;
            sweepCounter++;
            // With the default one second interval, destroyed materials are purged about every ten
            // seconds.
            if (sweepCounter % 10 == 0)
            {
                PurgeDestroyed();
            }

            // Includes every loaded material, in scenes or not, so materials used later are
            // patched ahead of time.
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < materials.Length; i++)
            {
                PatchMaterial(materials[i]);
            }

            // Fallback runs after normal patching, so materials with a real replacement are
            // already in originals and skipped.
            if (cfgApplyToUnrecognized.Value && fallbackShader != null)
            {
                SweepFallback();
            }

            AttachPostEffects();

            // Runs after patching so characters loaded since the last sweep get Point filtering
            // too.
            if (texturesPoint)
            {
                RefreshCharacterMaterials();
                ApplyCharacterTextures();
            }

            // Diagnostics wait for a sweep so the patched-environment count reflects the new
            // scene.
            if (diagPending)
            {
                diagPending = false;
                LogShadowDiagnostics();
            }
        }

        /// <summary>
        /// Skips nulls, already-patched materials and materials already using a bundle shader;
        /// otherwise swaps on an exact name match or logs the name.
        /// </summary>
        private void PatchMaterial(Material material)
        {
            if (material == null || material.shader == null || originals.ContainsKey(material))
            {
                return;
            }
            Shader shader = material.shader;
            string shaderName = shader.name;
            if (shaderName.StartsWith(ReplacementPrefix))
            {
                return;
            }

            Shader replacement;
            if (replacements.TryGetValue(shaderName, out replacement))
            {
                SwapShader(material, shader, replacement);
                return;
            }

            // The log check runs first, so names are only remembered in reportedShaders while
            // logging is on.
            if (cfgLogUnrecognized.Value && reportedShaders.Add(shaderName))
            {
                Logger.LogInfo("unrecognized shader, not patched: " + shaderName);
            }
        }

        /// <summary>
        /// Records the original before swapping, so RestoreOriginals can undo every shader set
        /// here.
        /// </summary>
        private void SwapShader(Material material, Shader original, Shader replacement)
        {
            float cullValue = 2f;
            bool copyCull = false;
            // When the material has "_Cull" itself, copyCull stays false and the value is left as
            // the material holds it; a value from "_CullMode" or "_Culling" is copied to "_Cull".
            if (cfgKeepCull.Value)
            {
                for (int i = 0; i < CullProps.Length; i++)
                {
                    if (material.HasProperty(CullProps[i]))
                    {
                        cullValue = material.GetFloat(CullProps[i]);
                        copyCull = CullProps[i] != "_Cull";
                        break;
                    }
                }
            }

            // The original shader is saved before the change, since the material's shader property
            // is overwritten next.
            originals[material] = original;
            material.shader = replacement;

            // Written only when the replacement declares "_Cull", so shaders without it are not
            // given an unused float.
            if (copyCull && replacement.FindPropertyIndex("_Cull") >= 0)
            {
                material.SetFloat("_Cull", cullValue);
            }
        }

        /// <summary>
        /// Walks scene renderers rather than all materials, so only meshes actually placed in a
        /// scene get the fallback.
        /// </summary>
        private void SweepFallback()
        {
            Renderer[] renderers = Resources.FindObjectsOfTypeAll<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.gameObject.scene.IsValid())
                {
                    continue;
                }
                // Only plain and skinned meshes qualify; other renderer types keep their shaders.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                Material[] mats = renderer.sharedMaterials;
                for (int j = 0; j < mats.Length; j++)
                {
                    TryFallback(mats[j]);
                }
            }
        }

        /// <summary>
        /// Swaps to the fallback only for unknown, unblocked, textured materials at or below the
        /// alpha-test queue.
        /// </summary>
        private void TryFallback(Material material)
        {
            if (material == null || material.shader == null || originals.ContainsKey(material))
            {
                return;
            }
            string shaderName = material.shader.name;
            // Shaders with a real replacement are left to PatchMaterial.
            if (shaderName.StartsWith(ReplacementPrefix) || replacements.ContainsKey(shaderName))
            {
                return;
            }
            for (int i = 0; i < FallbackBlockedPrefixes.Length; i++)
            {
                if (shaderName.StartsWith(FallbackBlockedPrefixes[i]))
                {
                    return;
                }
            }
            // fallback only covers opaque and alpha tested unknown shaders
            if (!material.HasProperty("_MainTex") || material.renderQueue > (int)RenderQueue.AlphaTest)
            {
                return;
            }
            SwapShader(material, material.shader, fallbackShader);
        }

        /// <summary>
        /// Reads quality settings, every light in a loaded scene, and the count of patched
        /// environment materials.
        /// </summary>
        private void LogShadowDiagnostics()
        {
            Logger.LogInfo("[shadow diag] quality: shadows=" + QualitySettings.shadows +
                " distance=" + QualitySettings.shadowDistance +
                " cascades=" + QualitySettings.shadowCascades +
                " mask=" + QualitySettings.shadowmaskMode +
                " lightmaps=" + LightmapSettings.lightmaps.Length);

            Light[] lights = Resources.FindObjectsOfTypeAll<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || !light.gameObject.scene.IsValid())
                {
                    continue;
                }
                Logger.LogInfo("[shadow diag] light '" + light.name + "' scene=" + light.gameObject.scene.name +
                    " type=" + light.type + " enabled=" + light.enabled + " shadows=" + light.shadows +
                    " bake=" + light.bakingOutput.lightmapBakeType + " baked=" + light.bakingOutput.isBaked +
                    " intensity=" + light.intensity);
            }

            // Counts patched materials whose original shader name starts with the environment
            // prefix, skipping destroyed ones.
            int envCount = 0;
            foreach (KeyValuePair<Material, Shader> entry in originals)
            {
                if (entry.Key != null && entry.Value != null && entry.Value.name.StartsWith("Reptile/Ambient Environment"))
                {
                    envCount++;
                }
            }
            Logger.LogInfo("[shadow diag] patched environment materials: " + envCount);
        }

        /// <summary>
        /// Destroyed materials are skipped; clearing both collections lets the next sweep re-patch
        /// everything from scratch.
        /// </summary>
        private void RestoreOriginals()
        {
            foreach (KeyValuePair<Material, Shader> entry in originals)
            {
                if (entry.Key != null && entry.Value != null)
                {
                    entry.Key.shader = entry.Value;
                }
            }
            originals.Clear();
            characterMaterials.Clear();
        }

        /// <summary>
        /// Destroyed materials compare equal to null but are still keys, so they are gathered first
        /// and removed afterwards to avoid changing the dictionary during enumeration.
        /// </summary>
        private void PurgeDestroyed()
        {
            List<Material> dead = new List<Material>();
            foreach (Material mat in originals.Keys)
            {
                if (mat == null)
                {
                    dead.Add(mat);
                }
            }
            for (int i = 0; i < dead.Count; i++)
            {
                originals.Remove(dead[i]);
            }
            characterMaterials.RemoveWhere(material => material == null);
        }

        /// <summary>
        /// Unhooks scene loads first so no sweep is scheduled while tearing down.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            // Cleanup runs only when setup finished, since otherwise nothing was patched or
            // attached.
            if (ready)
            {
                RestoreOriginals();
                RestoreCharacterTextures();
                for (int i = 0; i < effects.Count; i++)
                {
                    if (effects[i] != null)
                    {
                        Destroy(effects[i]);
                    }
                }
                // Zeroed globals turn off snapping, affine, fog and vertex colors in any shader
                // still reading them.
                Shader.SetGlobalVector(SnapParamsId, Vector4.zero);
                Shader.SetGlobalVector(SnapParams2Id, Vector4.zero);
                Shader.SetGlobalVector(FogParamsId, Vector4.zero);
                Shader.SetGlobalVector(VertexColorId, Vector4.zero);
            }

            if (colorDepthMaterial != null)
            {
                Destroy(colorDepthMaterial);
            }
            // Unloading with false releases the bundle but leaves shaders already loaded from it
            // in place for materials still using them.
            if (bundle != null)
            {
                bundle.Unload(false);
            }
        }
    }
}
