using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRCVertexSnap.Tests
{
    // Does the loader's and the game's part for a test: an empty world with a scene loaded, a
    // config folder of the test's own and the plugin added to a kept GameObject.
    internal static class World
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vertexsnap-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // cfg holds .cfg lines; bundle, when given, is written to the plugin's own folder
        // instead of the placeholder (null there means the placeholder, "" means no bundle);
        // beforeScene makes objects that lie in no scene, as prefabs do.
        public static VertexSnapPlugin Start(string cfg = "", string bundle = null, Action beforeScene = null)
        {
            EngineHost.Reset();
            beforeScene?.Invoke();
            string config = NewFolder();
            File.WriteAllText(Path.Combine(config, VertexSnapPlugin.PluginGuid + ".cfg"), cfg);
            Loader.ConfigFolder = config;
            if (bundle != null)
            {
                string folder = NewFolder();
                if (bundle.Length > 0) File.WriteAllText(Path.Combine(folder, "vertexsnap.bundle"), bundle);
                Loader.PluginLocation = Path.Combine(folder, "VertexSnapPlugin.dll");
            }
            SceneManager.LoadScene("test");
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<VertexSnapPlugin>();
        }

        public static Material Mesh<T>(string shader, string name = "mat") where T : Renderer, new()
        {
            Material mat = new Material(Shader.Find(shader)) { name = name };
            new GameObject(name).AddComponent<T>().sharedMaterials = new[] { mat };
            return mat;
        }

        public static Camera Camera(string name, string tag = "Untagged")
            => new GameObject(name) { tag = tag }.AddComponent<Camera>();

        public static string Log(BaseUnityPlugin plugin) => string.Join("\n", plugin.Logger.Lines);

        // Presses the key for one frame, then lets the 0.35 s debounce pass.
        public static void Press(KeyCode key)
        {
            EngineHost.PressKey(key);
            Frames(30);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.Step(1f / 60f);
        }
    }
}
