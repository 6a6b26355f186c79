// Stand-in for the Unity engine's value types, text components, input, clocks, screen and
// resources: plain data, no rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public class TextMesh : Component
    {
        private string _text = "";
        /// <summary>The plugin hooks this setter with Harmony.</summary>
        public string text { get { return _text; } [MethodImpl(MethodImplOptions.NoInlining)] set { _text = value; } }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/&lt;path&gt;.txt under the working directory; null when absent.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Environment.CurrentDirectory, "Resources", path + ".txt");
            if (typeof(T) != typeof(TextAsset) || !File.Exists(file)) return null;
            return new TextAsset(File.ReadAllText(file)) as T;
        }
    }

    public enum KeyCode { None, Tab, Return, Escape, Space, R, UpArrow, DownArrow, RightArrow, LeftArrow, KeypadEnter, LeftShift, RightShift }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; } = true;
    }

    public enum SystemLanguage { Chinese, English, Japanese }

    public static class Application
    {
        public static SystemLanguage systemLanguage => SystemLanguage.English;
    }

    /// <summary>
    /// Stand-in only: the engine's main loop, driven by the example and the tests.
    /// </summary>
    public static class EngineDriver
    {
        /// <summary>Seconds of every clock per frame (simulated, so runs repeat exactly).</summary>
        public const float FrameSeconds = 0.02f;
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the keys are down (and held) during the next frame.</summary>
        public static void Press(params KeyCode[] keys) => pressed.UnionWith(keys);

        /// <summary>Stand-in only: advances the clocks, calls Update on every active MonoBehaviour, then clears the keys.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Input.down.UnionWith(pressed);
                pressed.Clear();
                Time.frameCount++;
                Time.time += FrameSeconds;
                foreach (var go in GameObject.all.ToArray())
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy) mb.Call("Update");
                Input.down.Clear();
            }
        }

        /// <summary>Stand-in only: destroys every object, for a fresh start.</summary>
        public static void DestroyAll()
        {
            foreach (var go in GameObject.all.ToArray()) Object.Destroy(go);
            pressed.Clear();
            SceneManagement.SceneManager.active = "";
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        private string _text = "";
        /// <summary>The plugin hooks this setter with Harmony.</summary>
        public string text { get { return _text; } [MethodImpl(MethodImplOptions.NoInlining)] set { _text = value; } }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Only here because plugin files import the namespace.</summary>
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static string active = "";
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene { name = active };

        /// <summary>Destroys the old scene's objects, then fires sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.all.ToArray())
                if (!go.keepOnLoad && go.transform.parent == null) Object.Destroy(go);
            active = sceneName;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
