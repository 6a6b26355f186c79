// Test host: starts the plugin as example/ does (BepInEx's and the engine's part) on a fresh set
// of stand-ins, and builds the game objects a test needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DavyKager;
using RagingLoopAccessibility.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host : IDisposable
{
    // Every static field of the plugin and the stand-ins as it was before the first test, so each
    // test starts from a new process's state.
    private static readonly List<(FieldInfo Field, object Value)> initial =
        new[] { typeof(Main), typeof(GameButton), typeof(GameObject), typeof(Tolk) }
            .SelectMany(t => t.Assembly.GetTypes())
            .Where(t => !t.IsGenericTypeDefinition)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(f => !f.IsLiteral)
            .Select(f => (f, f.GetValue(null))).ToList();

    public static readonly string PluginDir = Path.GetDirectoryName(typeof(Main).Assembly.Location);
    public readonly string Dir = Directory.CreateTempSubdirectory("rla").FullName;
    public GameObject Manager;

    public Host(bool start = true, string config = null)
    {
        EngineDriver.DestroyAll();
        foreach (var (field, value) in initial) Restore(field, value);
        Environment.CurrentDirectory = Dir;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(ConfigPath, config);
        }
        if (start) Start();
    }

    private static void Restore(FieldInfo field, object value)
    {
        bool fresh = value != null && !(value is string) && !(value is Array) && !field.FieldType.IsValueType
            && field.FieldType.GetConstructor(Type.EmptyTypes) != null;
        if (field.IsInitOnly)
        {
            if (fresh) field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(null), null);
            return;
        }
        field.SetValue(null, fresh ? Activator.CreateInstance(field.FieldType) : value);
    }

    public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", Main.PluginGUID + ".cfg");

    /// <summary>As example/ does: the [BepInPlugin] class on a kept GameObject, then frames.</summary>
    public void Start()
    {
        var pluginType = typeof(Main).Assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        Manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(Manager);
        Manager.AddComponent(pluginType);
        Step(5);
    }

    public void Dispose()
    {
        if (Manager != null) UnityEngine.Object.Destroy(Manager);
        EngineDriver.DestroyAll();
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(Dir, true);
    }

    public static List<string> Spoken => Tolk.Spoken;
    public static string Last => Tolk.Spoken.LastOrDefault();

    public void Step(int frames = 1) => EngineDriver.Step(frames);

    /// <summary>Presses the keys for one frame, then lets delayed reads run.</summary>
    public void Press(params KeyCode[] keys)
    {
        EngineDriver.Press(keys);
        Step(10);
    }

    /// <summary>What was spoken by the action, in order.</summary>
    public List<string> Said(Action action)
    {
        int before = Tolk.Spoken.Count;
        action();
        return Tolk.Spoken.Skip(before).ToList();
    }

    public void Load(string scene)
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
    }

    public static GameObject Go(string name, GameObject parent = null, float x = 0, float y = 0)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        go.transform.localPosition = new Vector3(x, y, 0);
        return go;
    }

    public static T Add<T>(string name, GameObject parent = null, float x = 0, float y = 0) where T : Component
        => Go(name, parent, x, y).AddComponent<T>();

    /// <summary>A game button with a TextMesh label object and a click counter.</summary>
    public static T Button<T>(string name, GameObject parent = null, float x = 0, float y = 0, string text = null, List<string> clicks = null) where T : GameButton
    {
        var b = Add<T>(name, parent, x, y);
        if (text != null)
        {
            var label = Go(name + "_text", b.gameObject);
            label.AddComponent<TextMesh>().text = text;
            b.Text = label;
        }
        if (clicks != null) b.OnClicked = () => clicks.Add(name);
        return b;
    }

    public static GameButton Button(string name, GameObject parent = null, float x = 0, float y = 0, string text = null, List<string> clicks = null)
        => Button<GameButton>(name, parent, x, y, text, clicks);
}
