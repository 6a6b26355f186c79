/*
 * Covers the story screen: choices listed in MainScene.dialogList, marker sprites beside them, the
 * in-story menu, auto and skip state messages, the backlog, and date cards taken from
 * SaveData.Slot.ImgBust. Choices and markers are plain objects whose names and positions the
 * plugin reads. The menu is shown or hidden by moving its transform, and while it is visible it
 * takes the arrow keys from the choices.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class StoryTests
{
    private static MainScene Scene(Host host)
    {
        host.Load("MainScene");
        return Host.Add<MainScene>("MainScene");
    }

    /// <summary>
    /// Adds a ChoiceButton with its label to dialogList, so the plugin treats it as a choice.
    /// </summary>
    private static ChoiceButton Choice(MainScene scene, string name, float y, string text, List<string> clicks)
    {
        var b = Host.Button<ChoiceButton>(name, null, 0, y, text, clicks);
        scene.dialogList.Add(b.gameObject);
        return b;
    }

    /// <summary>
    /// Marker sprites are plain objects added to the same list; only their names and positions
    /// matter.
    /// </summary>
    private static void Sprite(MainScene scene, string name, float x, float y) => scene.dialogList.Add(Host.Go(name, null, x, y));

    [Fact]
    public void ChoicesAreSpokenMovedAndChosen()
    {
        using var host = new Host();
        var scene = Scene(host);
        var clicks = new List<string>();
        Choice(scene, "choice_a", 100, "Go left", clicks);
        Choice(scene, "choice_b", 0, "Go right", clicks);
        // The one marker, at y = 110, goes to choice_a at y = 100 rather than choice_b at y = 0,
        // despite its x of -200.
        Sprite(scene, "select_e03", -200, 110);

        Assert.Equal(new[] { "Go left [Chosen], 1/2" }, host.Said(() => host.Step(2)));
        Assert.True(KeyInput.AllLock);
        Assert.Equal(new[] { "Go right, 2/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "Go left [Chosen], 1/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "Go right, 2/2" }, host.Said(() => host.Press(KeyCode.UpArrow)));

        // This uses a key frame plus one Step, so the lock is shown released right after the
        // choice.
        EngineDriver.Press(KeyCode.Return);
        host.Step();
        Assert.Equal(new[] { "choice_b" }, clicks);
        Assert.False(KeyInput.AllLock);
    }

    [Fact]
    public void StatusMarkersAndKeyDigits()
    {
        using var host = new Host();
        var scene = Scene(host);
        Choice(scene, "choice_a", 200, "Search the well", null);
        Choice(scene, "choice_b", 0, "Ask Chiemi", null);
        Choice(scene, "choice_c", -200, "Run", null);
        // Digit sprites sit near the first marker. chrt_el4 at x 295 comes before chrt_el7 at x
        // 305, so the key reads 47, not 74.
        Sprite(scene, "select_e02_off", 300, 200);
        Sprite(scene, "chrt_el7", 305, 210);
        Sprite(scene, "chrt_el4", 295, 210);
        Sprite(scene, "select_e02_on", 300, 0);
        // A single digit 5 is read as 05.
        Sprite(scene, "chrt_el5", 300, 15);
        // select_e01 is read as [Locked] on the third choice.
        Sprite(scene, "select_e01", 300, -200);
        host.Step(2);
        Assert.Equal("Search the well [Requires Key 47], 1/3", Host.Last);
        host.Press(KeyCode.DownArrow);
        Assert.Equal("Ask Chiemi [Key Unlocked 05], 2/3", Host.Last);
        host.Press(KeyCode.DownArrow);
        Assert.Equal("Run [Locked], 3/3", Host.Last);
    }

    [Fact]
    public void LockedChoiceIsRefused()
    {
        using var host = new Host();
        var scene = Scene(host);
        var clicks = new List<string>();
        // A disabled choice is read as Locked instead of its text.
        Choice(scene, "choice_a", 0, "Open the door", clicks).Enabled = false;
        host.Step(2);
        Assert.Equal("Locked, 1/1", Host.Last);
        // Return on a locked choice refuses with a message and rereads the item. It clicks nothing
        // and keeps the lock.
        Assert.Equal(new[] { "This option is locked", "Locked, 1/1" }, host.Said(() => host.Press(KeyCode.Return)));
        Assert.Empty(clicks);
        Assert.True(KeyInput.AllLock);
    }

    [Fact]
    public void SameListKeepsCursorNewListAnnouncesAgain()
    {
        using var host = new Host();
        var scene = Scene(host);
        Choice(scene, "choice_a", 100, "Yes", null);
        Choice(scene, "choice_b", 0, "No", null);
        host.Step(2);
        host.Press(KeyCode.DownArrow);
        // The same list is not read again, and the cursor stays where Down put it.
        Assert.Empty(host.Said(() => host.Step(30)));

        // A cleared and refilled list counts as new and is read from its first item.
        scene.dialogList.Clear();
        Choice(scene, "choice_c", 100, "Stay", null);
        Assert.Equal(new[] { "Stay, 1/1" }, host.Said(() => host.Step(2)));
    }

    /// <summary>
    /// Makes four buttons with the actions AUTO, SKIP, LOG and HELP. Only three items are read
    /// (Auto Advance, Skip (Read), Backlog), so the HELP button is left out.
    /// </summary>
    private static MenuUI Menu(List<string> clicks)
    {
        var menu = Host.Add<MenuUI>("MenuUI");
        string[] names = { "xb01", "xb02", "xb04", "xb10" };
        menu.ActionList = new[] { "AUTO", "SKIP", "LOG", "HELP" };
        for (int i = 0; i < names.Length; i++)
            menu.buttonList.Add(Host.Button(names[i], menu.gameObject, i * 100, 0, null, clicks));
        return menu;
    }

    [Fact]
    public void SpaceMenuSpeaksMovesAndAnnouncesAutoState()
    {
        using var host = new Host();
        var scene = Scene(host);
        var menu = Menu(new List<string>());
        menu.buttonList[0].OnClicked = () =>
        {
            scene.speed = MainScene.SpeedMode.Auto;
            // Moving the menu far down hides it, and that is when the auto state is spoken.
            menu.transform.localPosition = new Vector3(0, -1000, 0);
        };
        Assert.Equal(new[] { "Auto Advance, 1/3" }, host.Said(() => host.Step(2)));
        // Left from the first item wraps to Backlog, 3/3.
        Assert.Equal(new[] { "Backlog, 3/3" }, host.Said(() => host.Press(KeyCode.LeftArrow)));
        Assert.Equal(new[] { "Auto Advance, 1/3" }, host.Said(() => host.Press(KeyCode.RightArrow)));
        Assert.Equal(new[] { "Auto advance on" }, host.Said(() => host.Press(KeyCode.Return)));
    }

    [Fact]
    public void MenuFallsBackToButtonNamesWithoutActionList()
    {
        using var host = new Host();
        Scene(host);
        var menu = Host.Add<MenuUI>("MenuUI");
        // Without ActionList the button names alone decide the labels, and only two of these four
        // children are read.
        Host.Button("xb11", menu.gameObject, 200, 0);
        Host.Button("xb10", menu.gameObject, 100, 0);
        Host.Button("xb02", menu.gameObject, 0, 0);
        Host.Button("background", menu.gameObject, 50, 0);
        Assert.Equal(new[] { "Skip (Read), 1/2" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Return to Title, 2/2" }, host.Said(() => host.Press(KeyCode.RightArrow)));
    }

    [Fact]
    public void MenuTakesKeysFromChoicesAndClosesWithSpace()
    {
        using var host = new Host();
        var scene = Scene(host);
        Choice(scene, "choice_a", 100, "Go left", null);
        Choice(scene, "choice_b", 0, "Go right", null);
        var menu = Menu(new List<string>());
        host.Step(2);
        // While the menu is visible it takes the arrow keys, so Down moves within the menu to 2/3.
        Assert.Equal(new[] { "Skip (Read), 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));

        EngineDriver.Press(KeyCode.Space);
        host.Step();
        // After Space, moving the menu down to -700 hides it, and the choices are read again from
        // 1/2.
        menu.transform.localPosition = new Vector3(0, -700, 0);
        Assert.Equal(new[] { "Go left, 1/2" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Go right, 2/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
    }

    [Fact]
    public void ChoiceKeysStayOnStoryScreen()
    {
        using var host = new Host();
        var scene = Scene(host);
        Choice(scene, "choice_a", 100, "Cross the bridge", null);
        Choice(scene, "choice_b", 0, "Wait for dawn", null);
        Assert.Equal(new[] { "Cross the bridge, 1/2" }, host.Said(() => host.Step(2)));
        var menu = Host.Add<MenuUI>("MenuUI");
        Host.Button("xb01", menu.gameObject, 0, 0);
        // The menu takes over from the choices. Left wraps to xb11, and Return runs its scene
        // change.
        Host.Button("xb11", menu.gameObject, 100, 0).OnClicked = () => Game.ChangeScene("TitleScene", Game.SceneMode.Single);
        Assert.Equal(new[] { "Auto Advance, 1/2" }, host.Said(() => host.Step(2)));
        host.Press(KeyCode.LeftArrow);
        host.Press(KeyCode.Return);
        Assert.Equal("TitleScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

        for (int i = 1; i <= 3; i++) Host.Button("tb0" + i, null, i * 100, 0);
        Assert.Equal(new[] { "Read, 1/3" }, host.Said(() => host.Step(30)));
        // The lock is cleared by hand and must stay clear on the title screen, where Right then
        // moves through the title buttons.
        KeyInput.AllLock = false;
        host.Step(2);
        Assert.False(KeyInput.AllLock);
        Assert.Equal(new[] { "Options, 2/3" }, host.Said(() => host.Press(KeyCode.RightArrow)));
    }

    [Fact]
    public void AutoAndSkipStateMessages()
    {
        using var host = new Host();
        var scene = Scene(host);
        var menu = Menu(new List<string>());
        scene.message = Host.Add<Message>("Msg");

        // Opens the menu at y = 0, applies the state change, moves right index times (0 for auto,
        // 1 for skip), presses Return and returns the last spoken line. The scene state carries
        // over from one call to the next.
        string Choose(int index, System.Action before)
        {
            menu.transform.localPosition = new Vector3(0, 0, 0);
            host.Step(2);
            before();
            for (int i = 0; i < index; i++) host.Press(KeyCode.RightArrow);
            var said = host.Said(() => host.Press(KeyCode.Return));
            return said[said.Count - 1];
        }

        Assert.Equal("Auto advance off", Choose(0, () => scene.speed = MainScene.SpeedMode.Normal));
        // Auto with a voice wait and a positive waiting time appends both waiting notes.
        Assert.Equal("Auto advance on, waiting for voice, waiting for text", Choose(0, () =>
        {
            scene.speed = MainScene.SpeedMode.Auto;
            scene.voiceWait = true;
            scene.waiting = 1.5f;
        }));
        // With speed Normal and already still false, skip is unavailable. Setting already makes it
        // off, and speed Skip makes it on.
        Assert.Equal("Skip (read) unavailable", Choose(1, () => scene.speed = MainScene.SpeedMode.Normal));
        Assert.Equal("Skip (read) off", Choose(1, () => scene.already = true));
        Assert.Equal("Skip (read) on", Choose(1, () => scene.speed = MainScene.SpeedMode.Skip));
    }

    [Fact]
    public void HiddenMenuAndDisabledAnnounceSayNothing()
    {
        using var host = new Host(config: "[Accessibility]\nEnableAutoStateAnnounce = false\n");
        var scene = Scene(host);
        var clicks = new List<string>();
        var menu = Menu(clicks);
        // At y = -601 the menu counts as hidden and nothing is read; at -600 it is read.
        menu.transform.localPosition = new Vector3(0, -601, 0);
        Assert.Empty(host.Said(() => host.Step(5)));

        menu.transform.localPosition = new Vector3(0, -600, 0);
        Assert.Equal(new[] { "Auto Advance, 1/3" }, host.Said(() => host.Step(2)));
        scene.speed = MainScene.SpeedMode.Auto;
        menu.buttonList[0].OnClicked = () =>
        {
            clicks.Add("xb01");
            menu.transform.localPosition = new Vector3(0, -1000, 0);
        };
        // With auto state announcing turned off in the config, closing the menu says nothing,
        // though the click still happens.
        Assert.Empty(host.Said(() => host.Press(KeyCode.Return)));
        Assert.Equal(new[] { "xb01" }, clicks);
    }

    [Fact]
    public void BacklogSpeaksEntryAsIndexMovesPlaysVoiceAndCloses()
    {
        using var host = new Host();
        host.Load("BacklogScene");
        var log = Host.Add<BacklogScene>("BacklogScene");
        var clicks = new List<string>();
        string[] lines = { "First.", "Second.", "Third." };
        for (int i = 0; i < lines.Length; i++)
        {
            var sprite = Host.Go("log" + i, log.gameObject);
            sprite.AddComponent<TextMesh>().text = lines[i];
            log.LogList.Add(new LogEntry { TextSprite = sprite, VoiceButton = i == 2 ? Host.Button("voice", sprite, 0, 0, null, clicks) : null });
        }
        // IndexCount 2 selects the third entry, and its voice button adds (Voice).
        log.IndexCount = 2;
        log.close = Host.Button("close", log.gameObject, 0, 0, null, clicks);

        Assert.Equal(new[] { "Third. (Voice), 3/3" }, host.Said(() => host.Step(2)));
        log.IndexCount = 1;
        // A changed IndexCount is read again, while an unchanged one reads nothing.
        Assert.Equal(new[] { "Second., 2/3" }, host.Said(() => host.Step(2)));
        Assert.Empty(host.Said(() => host.Step(5)));
        log.IndexCount = 2;
        host.Step();
        // Return plays the selected entry's voice button, and Escape clicks close.
        host.Press(KeyCode.Return);
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "voice", "close" }, clicks);
    }

    [Fact]
    public void DateCardSpokenOnceAndParsed()
    {
        using var host = new Host();
        Scene(host);
        var bust = SaveData.Slot.ImgBust;
        // Writes a date card command into slot 8 of ImgBust. It is read once and not repeated over
        // the next ten frames.
        Assert.Equal(new[] { "May 12, Monday" }, host.Said(() => { bust[8] = "SetSpriteStudio(8, 367, 0)"; host.Step(2); }));
        Assert.Empty(host.Said(() => host.Step(10)));
        // Another command showing the same date within 1.5 s is not spoken again.
        Assert.Empty(host.Said(() => { bust[8] = "setspritestudio(8, 367, 1)"; host.Step(2); }));
        // These commands, with other arguments, another first number or another command name, are
        // expected to say nothing.
        Assert.Empty(host.Said(() => { bust[8] = "SetSpriteStudio(8, 12, 0)"; host.Step(2); }));
        Assert.Empty(host.Said(() => { bust[8] = "SetSpriteStudio(7, 368, 0)"; host.Step(2); }));
        Assert.Empty(host.Said(() => { bust[8] = "ShowBust(8, 368, 0)"; host.Step(2); }));

        ViewController.SS_PATH[900] = "SpriteStudio/Day_Move_0601_Control";
        // A path registered in SS_PATH at 900 gives a date with no weekday.
        Assert.Equal(new[] { "June 1" }, host.Said(() => { bust[8] = "SetSpriteStudio(8, 900)"; host.Step(2); }));
        // The first card is read again because the last card shown was a different date.
        Assert.Equal(new[] { "May 12, Monday" }, host.Said(() => { bust[8] = "SetSpriteStudio(8, 367, 0)"; host.Step(2); }));
    }
}
