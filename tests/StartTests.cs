/*
 * Checks startup, config handling and shutdown. The first test captures console output around a
 * new Host to read the load summary and the written config. The second seeds a config file before
 * start. The third destroys the plugin's GameObject and checks that its Harmony postfixes and
 * speech are gone.
 */
using System.IO;
using DavyKager;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesConfigSpeaksAndLogsSummary()
    {
        // Console output is redirected before the Host starts so the summary line is captured, and
        // it is restored in finally.
        var output = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(output);
        try
        {
            using var host = new Host();
            string cfg = File.ReadAllText(host.ConfigPath);
            Assert.Contains("[Logging]", cfg);
            Assert.Contains("VerboseLogging = false", cfg);
            Assert.Contains("EnableAutoStateAnnounce = true", cfg);
            Assert.Contains("HideConsoleWindow = true", cfg);
            Assert.Equal("Raging Loop Accessibility Mod Loaded", Host.Spoken[0]);
            Assert.Contains("[Info:RagingLoopAccessibility] Loaded RagingLoopAccessibility v1.0.0 | SystemLanguage=English | TolkAvailable=True | VerboseLogging=False | AutoStateAnnounce=True | HideConsole=True", output.ToString());
        }
        finally { System.Console.SetOut(console); }
    }

    [Fact]
    public void ConfigValueChangedInFileIsReadBack()
    {
        // Only two keys are given. The missing EnableAutoStateAnnounce is read as true and written
        // into the file.
        using var host = new Host(config: "[Logging]\nVerboseLogging = true\n\n[Accessibility]\nHideConsoleWindow = false\n");
        Assert.True(RagingLoopAccessibility.Core.Main.VerboseLoggingEnabled);
        Assert.True(RagingLoopAccessibility.Core.Main.AutoStateAnnounceEnabled);
        Assert.Contains("HideConsoleWindow = false", File.ReadAllText(host.ConfigPath));
        Assert.Contains("EnableAutoStateAnnounce = true", File.ReadAllText(host.ConfigPath));
    }

    [Fact]
    public void QuitRemovesHooksAndUnloadsSpeech()
    {
        using var host = new Host();
        var mes = typeof(Message).GetMethod("Mes");
        Assert.NotEmpty(Harmony.GetPatchInfo(mes).Postfixes);

        Object.Destroy(host.Manager);
        // No hook is left, so a dialogue line set afterwards reaches no plugin code.
        Assert.Empty(Harmony.GetPatchInfo(mes).Postfixes);
        Assert.Empty(Harmony.GetPatchInfo(typeof(TextMesh).GetProperty("text").GetSetMethod()).Postfixes);
        Assert.False(Tolk.IsLoaded());
    }
}
