/*
 * Checks how the plugin loads its shader bundle: the banner with shader count and hotkey, the
 * failure paths, and which bundle entries become replacements. The bundle argument gives the
 * bundle as text lines of the form asset path | shader name | properties. In every failing case,
 * game materials must keep their shaders.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BRCVertexSnap.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsThePlaceholderBundleAndIsInertWithoutOne()
        {
            var plugin = World.Start();
            // The default test bundle holds two shaders, hence the count of 2.
            Assert.Contains("[Info: BRC Vertex Snap] BRC Vertex Snap 0.4.3 loaded, 2 shaders in the bundle, hotkey F9", World.Log(plugin));

            // The second start replaces the plugin; 120 frames of sweeps still leave the
            // environment shader unchanged.
            plugin = World.Start(bundle: "");
            Material env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(120);
            Assert.Contains("[Error: BRC Vertex Snap] vertexsnap.bundle not found in ", World.Log(plugin));
            Assert.Equal("Reptile/Ambient Environment", env.shader.name);
        }

        [Fact]
        public void RegistersOnlyTheBundlesGameShaderReplacements()
        {
            var plugin = World.Start(bundle: string.Join("\n",
                "# test bundle",
                "assets/vertexsnap/a.shader | VertexSnap/Broken | _MainTex | unsupported",
                "assets/vertexsnap/b.shader | VertexSnap/Standard (Specular setup) | _MainTex",
                "assets/vertexsnap/c.shader | VertexSnap/Unlit/Texture | _MainTex",
                "assets/vertexsnap/shaders/unity/d.shader | VertexSnap/Game/Unity | _MainTex",
                "assets/vertexsnap/shadersoptional/e.shader | VertexSnap/Game/Optional | _MainTex",
                "assets/vertexsnap/f.shader | VertexSnap/Post/Blur | _MainTex",
                "assets/other/g.shader | VertexSnap/Game/Outside | _MainTex",
                "assets/vertexsnap/h.shader | VertexSnap/Pupsi/Foo | _MainTex",
                "assets/vertexsnap/i.shader | VertexSnap/Bar | _MainTex",
                "assets/vertexsnap/j.shader | VertexSnap/Pupsi/Bar | _MainTex"));
            // These are the game-side names of entries a through g; all must keep their shaders,
            // so none of those entries became a replacement.
            string[] kept = { "Broken", "Standard (Specular setup)", "Unlit/Texture", "Game/Unity", "Game/Optional", "Post/Blur", "Game/Outside" };
            Material[] keptMats = kept.Select(n => World.Mesh<MeshRenderer>(n)).ToArray();
            // 'Foo' maps to VertexSnap/Pupsi/Foo, while 'Bar' takes VertexSnap/Bar over
            // VertexSnap/Pupsi/Bar.
            Material foo = World.Mesh<MeshRenderer>("Foo"), bar = World.Mesh<MeshRenderer>("Bar");
            World.Frames(70);

            Assert.Equal(kept, keptMats.Select(m => m.shader.name));
            Assert.Equal("VertexSnap/Pupsi/Foo", foo.shader.name);
            Assert.Equal("VertexSnap/Bar", bar.shader.name);
            string log = World.Log(plugin);
            Assert.Contains("shader failed to compile or isnt supported: VertexSnap/Broken", log);
            // No color depth shader is in this bundle, so its warning appears alongside the failed
            // entry.
            Assert.Contains("color depth shader is missing, that effect wont work", log);
            Assert.Contains("loaded, 4 shaders in the bundle", log);
        }

        [Fact]
        public void AnUnreadableBundleOrEnabledFalsePatchesNothing()
        {
            // An unparsable bundle logs its full path next to the plugin's assembly, and leaves
            // shaders and _BRCSnapParams untouched.
            var plugin = World.Start(bundle: "UnityFS\0\u0007 binary bundle");
            Material env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(70);
            Assert.Contains("couldnt load " + Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "vertexsnap.bundle"), World.Log(plugin));
            Assert.Equal("Reptile/Ambient Environment", env.shader.name);
            Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_BRCSnapParams"));

            // Enabled = false starts with a hint about F9 and patches nothing; only the z
            // component of _BRCSnapParams is checked, and it stays 0.
            plugin = World.Start("[General]\nEnabled = false\n");
            env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(70);
            Assert.Contains("starting disabled (Enabled = false in the config), press F9 in game to turn it on", World.Log(plugin));
            Assert.Equal("Reptile/Ambient Environment", env.shader.name);
            Assert.Equal(0f, Shader.GetGlobalVector("_BRCSnapParams").z);
        }
    }
}
