/*
 * Checks how the plugin speaks story text by asserting on the lines that Host reports as spoken.
 * Each test opens a Host, which the using statement disposes. It then loads a scene, fills
 * Message, TextMesh or UI Text objects as the game would, and steps frames or presses keys. Some
 * tests compare whole lists gathered by host.Said, others only Host.Last. The expected rules: the
 * first line carries the menu hint, a speaker prefixes the text, markup is stripped, a repeat
 * within 0.6 s or a one-character line is dropped, R repeats the current line, and the language is
 * read on scene change.
 */
using System.IO;
using UnityEngine;
using Xunit;
using UText = UnityEngine.UI.Text;

public class DialogueTests
{
    /// <summary>
    /// Expected only before the first line a Host speaks; the trailing space joins it to that line.
    /// </summary>
    private const string Hint = "Press Space to open menu. ";

    /// <summary>
    /// Loads MainScene, then returns the speaker box named "Name" and the text box named "Message",
    /// both under a "MessageWindow" object.
    /// </summary>
    private static (Message name, Message text) Box(Host host)
    {
        host.Load("MainScene");
        var window = Host.Go("MessageWindow");
        return (Host.Add<Message>("Name", window), Host.Add<Message>("Message", window));
    }

    [Fact]
    public void MesSpeaksSpeakerAndTextWithHintOnFirstLine()
    {
        using var host = new Host();
        var (name, text) = Box(host);
        var said = host.Said(() =>
        {
            name.Mes("Haruaki", false);
            // Expected to become "It's cold out here.": "[w]", "{v}" and the <b> tags are dropped
            // and "\n" turns into a space.
            text.Mes("It's [w]cold\nout {v}here<b>.</b>", false);
            // Five frames are 0.1 s at the stub's 0.02 s a frame; the second line is expected
            // without the hint.
            host.Step(5);
            text.Mes("Second line.", false);
            host.Step(5);
        });
        Assert.Equal(new[] { Hint + "Haruaki: It's cold out here.", "Haruaki: Second line." }, said);
    }

    [Fact]
    public void HiddenOrEmptyNameGivesNarration()
    {
        using var host = new Host();
        var (name, text) = Box(host);
        name.Mes("Haruaki", false);
        // An inactive name box counts as no speaker, though it still holds "Haruaki".
        name.gameObject.SetActive(false);
        text.Mes("Wind howls.", false);
        host.Step(5);
        Assert.Equal(Hint + "Wind howls.", Host.Last);

        name.gameObject.SetActive(true);
        name.Mes("", false);
        text.Mes("Silence.", false);
        host.Step(5);
        Assert.Equal("Silence.", Host.Last);
    }

    [Fact]
    public void RepeatWithinWindowIsDroppedAndOneCharacterIgnored()
    {
        using var host = new Host();
        var (_, text) = Box(host);
        var said = host.Said(() =>
        {
            text.Mes("Again.", false);
            host.Step(10);                 // 0.2 s
            text.Mes("Again.", false);     // inside 0.6 s: dropped
            host.Step(30);                 // 0.8 s after the first
            text.Mes("Again.", false);
            text.Mes("…", false);
            host.Step(5);
        });
        Assert.Equal(new[] { Hint + "Again.", "Again." }, said);
    }

    [Fact]
    public void SceneLoadFlushesPendingLineThenForgetsSpeaker()
    {
        using var host = new Host();
        var (name, text) = Box(host);
        name.Mes("Chiemi", false);
        text.Mes("Wait for me!", false);
        // Loading a scene without stepping must still speak the queued line.
        host.Load("ChartSelectScene");
        Assert.Equal(Hint + "Chiemi: Wait for me!", Host.Last);

        // The old speaker must not carry over to the new window's line.
        var (_, text2) = Box(host);
        text2.Mes("Later.", false);
        host.Step(5);
        Assert.Equal("Later.", Host.Last);
    }

    [Fact]
    public void UnityTextHooksReadNameAndDialogFields()
    {
        using var host = new Host();
        host.Load("MainScene");
        // "CharaName" is taken as the speaker and "BodyText" as the line, with no Message.Mes call
        // at all.
        Host.Add<UText>("CharaName").text = "Rikiya";
        Host.Add<TextMesh>("name").text = "Ignored";      // exactly "name": left to Message.Mes
        Host.Add<UText>("BodyText").text = "Over here.";
        Assert.Equal(Hint + "Rikiya: Over here.", Host.Last);
        // A TextMesh with an unrelated name is not read, so Last keeps the earlier line.
        Host.Add<TextMesh>("LogLabel").text = "Not dialogue";
        Assert.Equal(Hint + "Rikiya: Over here.", Host.Last);
    }

    [Fact]
    public void RSpeaksCurrentLineFromMainScene()
    {
        using var host = new Host();
        host.Load("MainScene");
        var scene = Host.Add<MainScene>("MainScene");
        scene.message = Host.Add<Message>("Msg");
        scene.message.LastMes = "The fog is thick.";
        scene.nameMessage = Host.Add<Message>("Nm");
        scene.nameMessage.LastMes = "Kei";
        scene.showName = true;
        // R speaks without the menu hint; with showName true the speaker comes from
        // nameMessage.LastMes.
        Assert.Equal(new[] { "Kei: The fog is thick." }, host.Said(() => host.Press(KeyCode.R)));

        scene.showName = false;
        Assert.Equal(new[] { "The fog is thick." }, host.Said(() => host.Press(KeyCode.R)));

        scene.showName = true;
        // An empty name box makes charaName the fallback speaker.
        scene.nameMessage.LastMes = "";
        scene.charaName = "Haruaki";
        Assert.Equal(new[] { "Haruaki: The fog is thick." }, host.Said(() => host.Press(KeyCode.R)));
    }

    [Fact]
    public void RFallsBackToLastSpokenLineThenNothing()
    {
        using var host = new Host();
        host.Load("MainScene");
        // With no MainScene component yet, R gives the notice.
        Assert.Equal(new[] { "No text to repeat" }, host.Said(() => host.Press(KeyCode.R)));

        var window = Host.Go("MessageWindow");
        Host.Add<Message>("Name", window).Mes("Chiemi", false);
        Host.Add<Message>("Message", window).Mes("Hello.", false);
        host.Step(5);
        Assert.Equal(new[] { "Chiemi: Hello." }, host.Said(() => host.Press(KeyCode.R)));

        host.Load("TitleScene");
        // In TitleScene, R is expected to say nothing, not even the notice.
        Assert.Empty(host.Said(() => host.Press(KeyCode.R)));
    }

    [Fact]
    public void LanguageFollowsGameAndIsReadOnSceneChange()
    {
        using var host = new Host();
        host.Load("MainScene");
        Assert.Equal("No text to repeat", host.Said(() => host.Press(KeyCode.R))[0]);

        // Setting Lang alone does not switch the notice; the scene loads below do.
        GameInitialize.Lang = "ja";
        Assert.Equal("No text to repeat", host.Said(() => host.Press(KeyCode.R))[0]);
        host.Load("TitleScene");
        host.Step();
        host.Load("MainScene");
        host.Step();
        Assert.Equal("再読できるテキストがありません", host.Said(() => host.Press(KeyCode.R))[0]);

        GameInitialize.Lang = "zh";
        host.Load("TitleScene");
        host.Step();
        host.Load("MainScene");
        host.Step();
        Assert.Equal("当前没有可重读文本", host.Said(() => host.Press(KeyCode.R))[0]);
    }

    [Fact]
    public void ChinesePatchCountsAsChineseAndMapsGarbledText()
    {
        // The mapping file must exist before the plugin starts, hence start: false.
        string mapping = Path.Combine(Host.PluginDir, "char_mapping_full.json");
        File.WriteAllText(mapping, "[{\"garbled\": \"Ａ\", \"correct\": \"你\"}, {\"garbled\": \"Ｂ\", \"correct\": \"好\"}]");
        // The finally removes the mapping file even when the test fails, so later tests do not
        // start as Chinese.
        try
        {
            using var host = new Host(start: false);
            // A ZH folder among the game's directories is expected to make the plugin count the
            // game as Chinese.
            GameInitialize.DirectoryNames = new[] { "EN", "ZH" };
            host.Start();
            var (_, text) = Box(host);
            host.Step();
            text.Mes("ＡＢ!", false);
            host.Step(5);
            // Both mapped characters are replaced, "!" passes through unchanged, and the hint is
            // in Chinese.
            Assert.Equal("按下空格弹出菜单。你好!", Host.Last);
        }
        finally { File.Delete(mapping); }
    }
}
