// The start: does the host's part for the plugin and nothing more. Like BepInEx it finds the
// [BepInPlugin] class in RagingLoopAccessibility.dll and adds it to a new GameObject (Awake runs);
// like the engine it runs frames and loads scenes. Input lines: a KeyCode name presses that key for
// one frame, "load <Scene>" loads a scene; each line is followed by a second of frames. At the end
// of input the plugin object is destroyed (OnDestroy). It builds no game content.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

const int FramesPerLine = 50;

var pluginAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RagingLoopAccessibility.dll"));
var pluginType = pluginAssembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent(pluginType);
EngineDriver.Step(FramesPerLine);

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.StartsWith("load ")) SceneManager.LoadScene(line.Substring(5).Trim());
    else if (Enum.TryParse(line, out KeyCode key)) EngineDriver.Press(key);
    else if (line.Length > 0) Console.WriteLine("unknown input: " + line);
    EngineDriver.Step(FramesPerLine);
}

UnityEngine.Object.Destroy(manager);
