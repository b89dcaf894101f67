// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, game objects,
// components, scenes, time and key input, just enough for the plugin to run outside the game.
// Nothing is rendered. Host.cs holds the host's side: the frame step and the reset.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        // Every object that is not destroyed, in the order it was made.
        internal static readonly List<Object> Live = new List<Object>();

        private string objectName = "";
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destruction takes effect at once in this stub, while Unity's Destroy delays it until
        /// after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            obj.OnDestroying();
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.keptOnLoad = true;
            else if (target is Component c && c.gameObject != null) c.gameObject.keptOnLoad = true;
        }

        internal virtual void OnDestroying() { }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        /// <summary>
        /// No Transform is added here, while Unity gives every new game object one as its first
        /// component.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
        }

        public string tag { get; set; } = "Untagged";
        public Scene scene { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Messages.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : class
            => components.Where(c => c != null).OfType<T>().ToArray();

        internal override void OnDestroying()
        {
            foreach (Component c in components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set => base.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();

        internal override void OnDestroying()
        {
            if (this is MonoBehaviour) Messages.Send(this, "OnDestroy");
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static bool Unavailable;

        public static bool GetKeyDown(KeyCode key)
        {
            if (Unavailable)
                throw new InvalidOperationException("the UnityEngine.Input class is switched off in this game's player settings");
            return Pressed.Contains(key);
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        internal string sceneName;

        public string name => sceneName;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static Scene active;
        private static int lastHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // The previous scene's game objects go, but those kept by DontDestroyOnLoad, and the new
        // scene brings its own render settings.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.scene.IsValid() && !go.keptOnLoad) Object.Destroy(go);
            active = new Scene { handle = ++lastHandle, sceneName = sceneName };
            RenderSettings.Reset();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            active = default;
            sceneLoaded = null;
        }
    }
}
