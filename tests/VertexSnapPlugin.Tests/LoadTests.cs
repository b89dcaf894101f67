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
            Assert.Contains("[Info: BRC Vertex Snap] BRC Vertex Snap 0.4.3 loaded, 2 shaders in the bundle, hotkey F9", World.Log(plugin));

            plugin = World.Start(bundle: "");
            Material env = World.Mesh<MeshRenderer>("Reptile/Ambient Environment");
            World.Frames(120);
            Assert.Contains("[Error: BRC Vertex Snap] vertexsnap.bundle not found in ", World.Log(plugin));
            Assert.Equal("Reptile/Ambient Environment", env.shader.name);
        }
    }
}
