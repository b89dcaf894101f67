/*
 * Drives the vertex snap plugin through the World helper and reads its effects back from the
 * engine stubs: shader globals, the colour depth camera effect, texture filtering and Unity fog.
 * Each test hands World.Start the text of a .cfg file, advances with World.Frames, then reads
 * Shader.GetGlobalVector, Camera.lastFrame or RenderSettings. Pressing F9 switches the plugin off,
 * and the assertions after it show which values drop to zero and which go back to what the game
 * had.
 */
using UnityEngine;
using Xunit;

namespace BRCVertexSnap.Tests
{
    // The game's post processing component, matched by the plugin through its type name.
    public class PostProssesing : MonoBehaviour { }

    public class EffectTests
    {
        /// <summary>
        /// Colour 336699FF reads as 0x33, 0x66 and 0x99 over 255, that is 0.2, 0.4 and 0.6; the end
        /// distance of 40, below the start of 50, comes out as 50.01 in the assertions, just past
        /// the start.
        /// </summary>
        private const string FogOn = "[Fog]\nEnabled = true\nColor = 336699FF\nStart Distance = 50\nEnd Distance = 40\n";

        [Fact]
        public void PushesTheConfigsShaderGlobalsGatedByTheMasterSwitch()
        {
            World.Start("[Snap]\nGrid Width = 640\nGrid Height = 480\nSurface Depth Correction = false\nOverlay Depth Bias = 5\n" +
                        "[Affine Textures]\nStrength = 0.5\n[Lighting]\nEnvironment Shadows = false\nVertex Lighting = true\n" +
                        "[Vertex Colors]\nMax Value = 3\n" + FogOn);
            World.Frames(1);
            // The third component is 1 while the master switch is on and 0 after F9, though
            // Surface Depth Correction is false; grid width and height pass straight through.
            Assert.Equal(new Vector4(640f, 480f, 1f, 0f), Shader.GetGlobalVector("_BRCSnapParams"));
            Assert.Equal(new Vector4(5f, 0.5f, 0f, 0f), Shader.GetGlobalVector("_BRCSnapParams2"));
            Assert.Equal(new Vector4(0f, 1f, 0f, 0f), Shader.GetGlobalVector("_BRCShadowParams"));
            Assert.Equal(new Vector4(1f, 3f, 0f, 0f), Shader.GetGlobalVector("_BRCVertexColor"));
            // The first component is the fog switch, dropped to 0 by F9 while the distances stay.
            Assert.Equal(new Vector4(1f, 50f, 50.01f, 0f), Shader.GetGlobalVector("_BRCFogParams"));
            Assert.Equal(new Vector4(0.2f, 0.4f, 0.6f, 1f), Shader.GetGlobalVector("_BRCFogColor"));

            World.Press(KeyCode.F9);
            Assert.Equal(new Vector4(640f, 480f, 0f, 0f), Shader.GetGlobalVector("_BRCSnapParams"));
            Assert.Equal(new Vector4(5f, 0f, 0f, 0f), Shader.GetGlobalVector("_BRCSnapParams2"));
            Assert.Equal(new Vector4(0f, 1f, 0f, 0f), Shader.GetGlobalVector("_BRCShadowParams"));
            Assert.Equal(new Vector4(0f, 3f, 0f, 0f), Shader.GetGlobalVector("_BRCVertexColor"));
            Assert.Equal(new Vector4(0f, 50f, 50.01f, 0f), Shader.GetGlobalVector("_BRCFogParams"));
        }

        [Fact]
        public void ConvertsTheFogColourInLinearColourSpace()
        {
            World.Start("[Fog]\nColor = 808080FF\n");
            QualitySettings.activeColorSpace = ColorSpace.Linear;
            World.Frames(1);
            Vector4 fog = Shader.GetGlobalVector("_BRCFogColor");
            // 808080 gives 128/255, about 0.502, and the sRGB curve makes that ((0.502 + 0.055) /
            // 1.055)^2.4, about 0.2159; alpha stays 1.
            Assert.Equal(0.2159f, fog.x, 4);
            Assert.Equal(1f, fog.w);
        }

        [Fact]
        public void AddsTheColourDepthEffectOnceToTheMainAndPostProcessingCameras()
        {
            World.Start("[Color Depth]\nBits Per Channel = 3\nDither Strength = 0.5\nDither Cell Size = 4\nDither Pattern = Noise\n");
            Camera main = World.Camera("Main Camera", "MainCamera");
            Camera post = World.Camera("FX Camera");
            post.gameObject.AddComponent<PostProssesing>();
            Camera other = World.Camera("Other Camera");
            Camera minimap = World.Camera("Minimap Camera");
            minimap.gameObject.AddComponent<PostProssesing>();
            minimap.targetTexture = new RenderTexture(64, 64, 0);
            // Many frames pass, yet each chosen camera holds a single effect; the untagged camera
            // without PostProssesing and the minimap, which renders into a texture, get none.
            World.Frames(200);

            Assert.Single(main.GetComponents<ColorDepthEffect>());
            Assert.Single(post.GetComponents<ColorDepthEffect>());
            Assert.Null(other.GetComponent<ColorDepthEffect>());
            Assert.Null(minimap.GetComponent<ColorDepthEffect>());
            Material through = main.lastFrame.drawnThrough;
            Assert.Equal("VertexSnap/Post/ColorDepth", through.shader.name);
            // 3 bits per channel come through as 7, that is 2^3 - 1; dither strength and cell size
            // pass as they are, and the Noise pattern as 2.
            Assert.Equal(new Vector4(7f, 0.5f, 4f, 2f), through.GetVector("_BRCColorParams"));
        }

        [Fact]
        public void TheEffectIsOffWithThePluginOrColourDepthAndPassesFramesWithoutAMaterial()
        {
            World.Start();
            Camera main = World.Camera("Main Camera", "MainCamera");
            World.Frames(70);
            World.Press(KeyCode.F9);
            // F9 leaves the effect on the camera but disabled, and the last frame then has no
            // material.
            Assert.False(main.GetComponent<ColorDepthEffect>().enabled);
            Assert.Null(main.lastFrame.drawnThrough);

            World.Start("[Color Depth]\nEnabled = false\n");
            main = World.Camera("Main Camera", "MainCamera");
            World.Frames(70);
            Assert.False(main.GetComponent<ColorDepthEffect>().enabled);

            Camera plain = World.Camera("Plain Camera");
            plain.gameObject.AddComponent<ColorDepthEffect>();
            World.Frames(1);
            Assert.NotNull(plain.lastFrame.drawnFrom);
            // An effect added by hand to a camera the plugin did not choose still passes the frame
            // through, with no material in the way.
            Assert.Null(plain.lastFrame.drawnThrough);
        }

        [Fact]
        public void PointFiltersTheGamesCharacterTexturesUntilTurnedOff()
        {
            World.Start();
            Material character = World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Character");
            Texture2D main = new Texture2D(8, 8), emission = new Texture2D(8, 8) { filterMode = FilterMode.Trilinear }, other = new Texture2D(8, 8);
            character.SetTexture("_MainTex", main);
            character.SetTexture("_Emission", emission);
            World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Environment").SetTexture("_MainTex", other);
            World.Frames(130);
            // Only the character material's textures turn to Point; the environment texture keeps
            // Bilinear.
            Assert.Equal(new[] { FilterMode.Point, FilterMode.Point, FilterMode.Bilinear }, new[] { main.filterMode, emission.filterMode, other.filterMode });

            World.Press(KeyCode.F9);
            // Each texture goes back to its own earlier mode, Bilinear for one and Trilinear for
            // the other.
            Assert.Equal(new[] { FilterMode.Bilinear, FilterMode.Trilinear }, new[] { main.filterMode, emission.filterMode });
        }

        [Fact]
        public void OverridesUnityFogAndPutsTheScenesOwnBack()
        {
            World.Start();
            World.Frames(2);
            Assert.False(RenderSettings.fog);

            World.Start(FogOn);
            World.Frames(2);
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f), RenderSettings.fogColor);
            Assert.Equal((50f, 50.01f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));

            UnityEngine.SceneManagement.SceneManager.LoadScene("second");
            RenderSettings.fogColor = new Color(1f, 0f, 0f);
            RenderSettings.fogMode = FogMode.Exponential;
            World.Frames(2);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            World.Press(KeyCode.F9);
            Assert.False(RenderSettings.fog);
            Assert.Equal(FogMode.Exponential, RenderSettings.fogMode);
            Assert.Equal(new Color(1f, 0f, 0f), RenderSettings.fogColor);
            // After F9 the scene's own mode and colour return, and the distances are the new
            // scene's defaults, 0 and 300.
            Assert.Equal((0f, 300f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
        }
    }
}
