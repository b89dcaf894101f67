// The host's part, on the stand-ins in stubs/: as the BepInEx loader, a kept GameObject with
// VertexSnapPlugin added to it (config in BepInEx/config under the working directory); as the game,
// scenes with cameras, a character, an environment mesh and a mesh on a shader the bundle doesn't
// know, frames at 60 a second, the F9 key pressed twice, and the plugin destroyed on quit.
// Everything the plugin changes is printed after each step.
using System;
using System.Linq;
using BRCVertexSnap;
using UnityEngine;
using UnityEngine.SceneManagement;

string[] globals = { "_BRCSnapParams", "_BRCSnapParams2", "_BRCShadowParams", "_BRCVertexColor", "_BRCFogParams", "_BRCFogColor" };
Material[] materials = null;

Material[] LoadScene(string name)
{
    SceneManager.LoadScene(name);
    new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
    new GameObject("Minimap Camera").AddComponent<Camera>().targetTexture = new RenderTexture(256, 256, 16);

    Material character = new Material(Shader.Find("Reptile/Ambient Character")) { name = name + " character" };
    character.SetTexture("_MainTex", new Texture2D(512, 512) { name = "skin" });
    new GameObject("Character").AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { character };

    Material environment = new Material(Shader.Find("Reptile/Ambient Environment")) { name = name + " environment", renderQueue = 2100 };
    environment.SetFloat("_CullMode", 0f);
    new GameObject("Environment").AddComponent<MeshRenderer>().sharedMaterials = new[] { environment };

    Material wall = new Material(Shader.Find("Custom/Map Wall")) { name = name + " wall" };
    wall.SetTexture("_MainTex", new Texture2D(64, 64));
    new GameObject("Wall").AddComponent<MeshRenderer>().sharedMaterials = new[] { wall };
    return new[] { character, environment, wall };
}

void Run(float seconds)
{
    for (int i = 0; i < (int)(seconds * 60); i++) EngineHost.Step(1f / 60f);
}

void Show(string step)
{
    Console.WriteLine("--- " + step);
    foreach (Material m in materials)
        Console.WriteLine("  material '" + m.name + "': " + m.shader.name + ", queue " + m.renderQueue);
    foreach (string g in globals) Console.WriteLine("  " + g + " = " + Shader.GetGlobalVector(g));
    Console.WriteLine("  RenderSettings fog: " + RenderSettings.fog + ", " + RenderSettings.fogMode + ", " + RenderSettings.fogColor + ", " + RenderSettings.fogStartDistance + " to " + RenderSettings.fogEndDistance);
    Console.WriteLine("  character _MainTex filter: " + materials[0].GetTexture("_MainTex").filterMode);
    ColorDepthEffect effect = Camera.main.GetComponent<ColorDepthEffect>();
    Console.WriteLine("  main camera ColorDepthEffect: " + (effect == null ? "none" : effect.enabled ? "enabled" : "disabled"));
    Material colorDepth = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.shader != null && m.shader.name == "VertexSnap/Post/ColorDepth");
    if (colorDepth != null) Console.WriteLine("  _BRCColorParams = " + colorDepth.GetVector("_BRCColorParams"));
    Material through = Camera.main.lastFrame == null ? null : Camera.main.lastFrame.drawnThrough;
    Console.WriteLine("  main camera's last frame drawn through: " + (through == null ? "nothing" : through.shader.name));
}

GameObject manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<VertexSnapPlugin>();

materials = LoadScene("Hideout");
Run(2f);
Show("first scene, after 2 s");

EngineHost.PressKey(KeyCode.F9);
Run(1f);
Show("F9 pressed");

EngineHost.PressKey(KeyCode.F9);
Run(1f);
Show("F9 pressed again");

materials = LoadScene("Downhill");
Run(1f);
Show("second scene, after 1 s");

UnityEngine.Object.Destroy(manager);
EngineHost.Step(1f / 60f);
Show("plugin destroyed on quit");
