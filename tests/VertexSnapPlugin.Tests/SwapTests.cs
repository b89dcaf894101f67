/*
 * Covers how sweeps swap game shaders for their VertexSnap replacements: keeping the render queue,
 * copying cull values, logging unknown shaders, re-swapping after a reset, sweep timing, and the
 * optional unlit fallback. Each test starts the plugin, sometimes with a custom bundle, creates
 * materials through World.Mesh, then advances frames before asserting.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BRCVertexSnap.Tests
{
    public class SwapTests
    {
        [Fact]
        public void SwapsAGameShaderForItsReplacementKeepingTheRenderQueue()
        {
            World.Start();
            Material env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            // A non-default queue shows that the swap keeps the material's own queue instead of
            // taking the replacement's.
            env.renderQueue = 2100;
            World.Frames(70);
            Assert.Equal("VertexSnap/Reptile/Ambient Environment", env.shader.name);
            Assert.Equal(2100, env.renderQueue);
        }

        [Fact]
        public void CopiesOtherCullPropertiesIntoCullOnlyWhenTheReplacementHasIt()
        {
            // Only the Ambient Environment replacement declares _Cull, so the Glass material swaps
            // but gains no _Cull.
            World.Start(bundle: "# test bundle\nassets/vertexsnap/a.shader | VertexSnap/Reptile/Ambient Environment | _MainTex _Cull\nassets/vertexsnap/b.shader | VertexSnap/Reptile/Glass | _MainTex\n");
            Material cullMode = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            // Both _CullMode and _Culling are read as sources, and each value lands in _Cull
            // unchanged.
            cullMode.SetFloat("_CullMode", 1f);
            Material culling = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            culling.SetFloat("_Culling", 2f);
            Material noCull = World.Mesh<MeshRenderer>("Reptile/Glass");
            noCull.SetFloat("_CullMode", 1f);
            World.Frames(70);
            Assert.Equal(1f, cullMode.GetFloat("_Cull"));
            Assert.Equal(2f, culling.GetFloat("_Cull"));
            Assert.Equal("VertexSnap/Reptile/Glass", noCull.shader.name);
            Assert.False(noCull.HasProperty("_Cull"));

            // With Keep Original Culling off, the shader still swaps but _Cull reads 0 instead of
            // the copied 1.
            World.Start("[Materials]\nKeep Original Culling = false\n");
            Material off = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            off.SetFloat("_CullMode", 1f);
            World.Frames(70);
            Assert.Equal("VertexSnap/Reptile/Ambient Environment", off.shader.name);
            Assert.Equal(0f, off.GetFloat("_Cull"));
        }

        [Fact]
        public void LogsAnUnknownShaderOnceWithTheMaterialsName()
        {
            var plugin = World.Start();
            // Two materials share the unknown shader; only the first is named, and 200 frames of
            // sweeps add no second line.
            World.Mesh<MeshRenderer>("Custom/Wall", "wall a");
            World.Mesh<MeshRenderer>("Custom/Wall", "wall b");
            World.Frames(200);
            Assert.Equal(new[] { "[Info: BRC Vertex Snap] unrecognized shader, not patched: Custom/Wall (material 'wall a')" },
                plugin.Logger.Lines.Where(l => l.Contains("Custom/Wall")));
        }

        [Fact]
        public void SwapsAgainWhenTheGameSetsItsShaderBack()
        {
            World.Start();
            Material character = World.Mesh<SkinnedMeshRenderer>("Reptile/Ambient Character");
            World.Frames(70);
            // Restoring the game shader, as the game might, must be caught by later sweeps and
            // swapped again.
            character.shader = Shader.Find("Reptile/Ambient Character");
            World.Frames(70);
            Assert.Equal("VertexSnap/Reptile/Ambient Character", character.shader.name);
        }

        [Fact]
        public void NewMaterialsWaitForTheSweepIntervalOrASceneLoad()
        {
            // With a 2 second interval, a material made after the first sweep stays original for
            // 110 more frames and is swapped within the next 12.
            World.Start("[Advanced]\nSweep Interval Seconds = 2\n");
            World.Frames(6);
            Material later = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(110);
            Assert.Equal("Reptile/Ambient Environment", later.shader.name);
            World.Frames(12);
            Assert.Equal("VertexSnap/Reptile/Ambient Environment", later.shader.name);

            // A scene load brings a sweep without waiting for the interval: unswapped after 5
            // frames, swapped by 7.
            SceneManager.LoadScene("second");
            Material inScene = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(5);
            Assert.Equal("Reptile/Ambient Environment", inScene.shader.name);
            World.Frames(2);
            Assert.Equal("VertexSnap/Reptile/Ambient Environment", inScene.shader.name);
        }

        [Fact]
        public void FallsBackToThePlainUnlitShaderForUnknownOpaqueMeshes()
        {
            // With this option on, textured unknown shaders on both mesh and skinned renderers get
            // the fallback.
            World.Start("[Coverage]\nApply To Unrecognized Shaders = true\n");
            Material mesh = World.Mesh<MeshRenderer>("Custom/Wall");
            Material skinned = World.Mesh<SkinnedMeshRenderer>("Custom/Cloth");
            mesh.SetTexture("_MainTex", new Texture2D(8, 8));
            skinned.SetTexture("_MainTex", new Texture2D(8, 8));
            World.Frames(70);
            Assert.Equal("VertexSnap/Fallback Unlit", mesh.shader.name);
            Assert.Equal("VertexSnap/Fallback Unlit", skinned.shader.name);
        }

        [Fact]
        public void FallbackSkipsBlockedBuiltinTransparentUntexturedAndSceneLessMaterials()
        {
            Material prefab = null;
            // Created before any scene exists, this material has no scene and must be skipped.
            World.Start("[Coverage]\nApply To Unrecognized Shaders = true\n", beforeScene: () => prefab = World.Mesh<MeshRenderer>("Custom/Prefab"));
            Material[] skipped = { World.Mesh<MeshRenderer>("Reptile/Water"), World.Mesh<MeshRenderer>("Standard"), World.Mesh<MeshRenderer>("Custom/Flame"), prefab };
            foreach (Material m in skipped) m.SetTexture("_MainTex", new Texture2D(8, 8));
            // The queue cutoff sits between these values: 2451 counts as transparent and is
            // skipped, while the cutout at exactly 2450 still gets the fallback.
            skipped[2].renderQueue = 2451;
            Material cutout = World.Mesh<MeshRenderer>("Custom/Leaves");
            cutout.SetTexture("_MainTex", new Texture2D(8, 8));
            cutout.renderQueue = 2450;
            // Without a _MainTex texture, this material keeps its own shader.
            Material untextured = World.Mesh<MeshRenderer>("Custom/Plain");
            World.Frames(250);

            Assert.Equal(new[] { "Reptile/Water", "Standard", "Custom/Flame", "Custom/Prefab" }, skipped.Select(m => m.shader.name));
            Assert.Equal("Custom/Plain", untextured.shader.name);
            Assert.Equal("VertexSnap/Fallback Unlit", cutout.shader.name);
            // Still recorded as patched after several sweeps, so turning off puts it back.
            World.Press(KeyCode.F9);
            Assert.Equal("Custom/Leaves", cutout.shader.name);
        }
    }
}
