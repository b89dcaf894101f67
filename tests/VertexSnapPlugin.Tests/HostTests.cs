/*
 * Each test starts a fresh plugin with optional config text, builds objects in the simulated scene
 * and advances frames so the periodic sweep runs. It then checks shader names, texture filtering,
 * fog, shader globals and log lines. The hotkey tests show that F9 rewrites Enabled in the config
 * file and undoes or reapplies every swap. The unload test shows that destroying the plugin object
 * restores the same state.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BRCVertexSnap.Tests
{
    public class HostTests
    {
        /// <summary>
        /// Counts matching log lines rather than testing presence, so a test can assert that a
        /// message was written exactly once.
        /// </summary>
        private static int Count(VertexSnapPlugin plugin, string text) => plugin.Logger.Lines.Count(l => l.Contains(text));

        [Fact]
        public void HotkeyTurnsThePluginOffAndOnThroughTheConfig()
        {
            var plugin = World.Start("[Fog]\nEnabled = true\n");
            Material character = World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Character");
            Texture2D skin = new Texture2D(8, 8);
            character.SetTexture("_MainTex", skin);
            // Seventy frames give the first sweep time to swap the shader, point-filter the
            // texture and turn fog on, so the first F9 has something to undo.
            World.Frames(70);

            World.Press(KeyCode.F9);
            // Carriage returns are stripped so the expected config text matches on either
            // line-ending convention.
            Assert.Contains("[General]\n\n## master switch\n# Default value: true\nEnabled = false", File.ReadAllText(plugin.Config.ConfigFilePath).Replace("\r", ""));
            Assert.Contains("vertex snap off (hotkey)", World.Log(plugin));
            Assert.Equal(("Reptile/Ambient Character", FilterMode.Bilinear, false), (character.shader.name, skin.filterMode, RenderSettings.fog));

            World.Press(KeyCode.F9);
            Assert.Contains("vertex snap on (hotkey)", World.Log(plugin));
            Assert.Equal(("VertexSnap/Reptile/Ambient Character", FilterMode.Point, true), (character.shader.name, skin.filterMode, RenderSettings.fog));

            // Two presses 0.1 s apart: the first logs a second 'off', but the second logs no 'on',
            // so a press this soon after the previous one is ignored.
            EngineHost.PressKey(KeyCode.F9);
            EngineHost.Step(0.1f);
            EngineHost.PressKey(KeyCode.F9);
            EngineHost.Step(0.1f);
            Assert.Equal(2, Count(plugin, "vertex snap off (hotkey)"));
            Assert.Equal(1, Count(plugin, "vertex snap on (hotkey)"));
        }

        [Fact]
        public void HotkeyFallsBackToRewiredWhenUnityInputThrows()
        {
            var plugin = World.Start();
            // Unity input now throws, so the hotkey must come from Rewired; the warning is
            // expected once across both presses, and both presses still toggle.
            EngineHost.InputUnavailable = true;
            Rewired.ReInput.isReady = true;
            World.Press(KeyCode.F9);
            World.Press(KeyCode.F9);
            Assert.Equal(1, Count(plugin, "unity input not available: "));
            Assert.Equal((1, 1), (Count(plugin, "vertex snap off (hotkey)"), Count(plugin, "vertex snap on (hotkey)")));

            // With Rewired not ready as well, no input source remains, so this press toggles
            // nothing.
            Rewired.ReInput.isReady = false;
            World.Press(KeyCode.F9);
            Assert.Equal(1, Count(plugin, "vertex snap off (hotkey)"));
        }

        [Fact]
        public void DiagnosticsLogLightsAfterASceneLoadAndEachSwap()
        {
            // This light exists before the first scene, and the check below shows that diagnostics
            // never list it.
            var plugin = World.Start("[Advanced]\nShadow Diagnostics = true\nMaterial Diagnostics = true\n",
                beforeScene: () => new GameObject("Prefab Light").AddComponent<Light>());
            World.Frames(70);
            // Startup alone produces no shadow report.
            Assert.DoesNotContain("[shadow diag]", World.Log(plugin));

            SceneManager.LoadScene("second");
            Light sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.bakingOutput = new LightBakingOutput { isBaked = true, lightmapBakeType = LightmapBakeType.Mixed };
            Material env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment", "ground");
            env.shaderKeywords = new[] { "FOG_ON", "_EMISSION" };
            env.renderQueue = 2100;
            World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Character");
            World.Frames(130);

            string log = World.Log(plugin);
            // The quality line is expected once even though 130 frames run several sweeps.
            Assert.Equal(1, Count(plugin, "[shadow diag] quality: shadows=All distance=150 cascades=4 mask=DistanceShadowmask lightmaps=0"));
            Assert.Contains("[shadow diag] light 'Sun' scene=second type=Directional enabled=True shadows=Soft bake=Mixed baked=True intensity=1", log);
            Assert.DoesNotContain("Prefab Light", log);
            Assert.Contains("[shadow diag] patched environment materials: 1", log);
            Assert.Contains("[material diag] 'ground' Reptile/Ambient Environment -> VertexSnap/Reptile/Ambient Environment | keywords before: [FOG_ON _EMISSION] after: [FOG_ON _EMISSION] | queue 2100 -> 2100", log);
        }

        [Fact]
        public void UnloadingPutsEverythingBack()
        {
            var plugin = World.Start("[Fog]\nEnabled = true\n");
            Camera main = World.Camera("Main Camera", "MainCamera");
            Material character = World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Character");
            character.renderQueue = 2100;
            Texture2D skin = new Texture2D(8, 8);
            character.SetTexture("_MainTex", skin);
            World.Frames(70);

            // One frame lets the destroy take effect before restoration is checked.
            Object.Destroy(plugin.gameObject);
            World.Frames(1);
            Assert.Equal(("Reptile/Ambient Character", 2100, FilterMode.Bilinear, false), (character.shader.name, character.renderQueue, skin.filterMode, RenderSettings.fog));
            foreach (string global in new[] { "_BRCSnapParams", "_BRCSnapParams2", "_BRCFogParams", "_BRCVertexColor" })
                Assert.Equal(Vector4.zero, Shader.GetGlobalVector(global));
            // The color depth component is gone from the camera, and the last frame was not drawn
            // through it.
            Assert.Null(main.GetComponent<ColorDepthEffect>());
            Assert.Null(main.lastFrame.drawnThrough);
        }
    }
}
