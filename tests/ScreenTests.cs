/*
 * Checks the plugin's reading of the chart, save/load and options screens. The helpers build a
 * scene component, then place buttons and TextMesh labels so that each label's position relative
 * to a button decides what is read with it. The tests step frames and press keys, then compare
 * Host.Said output, click logs, the active scene name and the SaveData values the plugin changes.
 * Tab switches filters or lists, and a list's cursor is expected to survive switching away and
 * back.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ScreenTests
{
    /// <summary>
    /// Each label is a TextMesh object named t_ plus its text, placed at the given spot.
    /// </summary>
    private static void Text(GameObject parent, string text, float x, float y) => Host.Add<TextMesh>("t_" + text, parent, x, y).text = text;

    /// <summary>
    /// Builds three chart nodes, each with labels to its right and above. element06a and element06b
    /// sit beside nodes two and three, and the assertions expect [Key] on node two and [Lock
    /// (Locked)] on node three.
    /// </summary>
    private static ChartDetailScene Chart(Host host, List<string> clicks)
    {
        host.Load("ChartDetailScene");
        var scene = Host.Add<ChartDetailScene>("ChartDetailScene");
        var chart = Host.Go("Chart", scene.gameObject);
        // The 1/40 label at node one's own spot never appears in the expected speech, and neither
        // do the A01 and B02 code labels.
        Text(chart, "1/40", 0, 0);
        scene.ButtonList.Add(Host.Button("element01_a", chart, 0, 0, null, clicks));
        Text(chart, "Village", 60, 0);
        Text(chart, "A01", 70, 40);
        Text(chart, "Day 1", 80, 70);
        scene.ButtonList.Add(Host.Button("element02_b", chart, 400, -300, null, clicks));
        Text(chart, "Choose", 460, -300);
        Text(chart, "B02", 470, -260);
        Host.Add<SpriteBase>("element06a", chart, 550, -220);
        scene.ButtonList.Add(Host.Button("element03_c", chart, 800, -600, null, clicks));
        Text(chart, "Bad end", 860, -600);
        Host.Add<SpriteBase>("element06b", chart, 950, -520);
        return scene;
    }

    [Fact]
    public void ChartNodesSpokenFilteredAndChosen()
    {
        using var host = new Host();
        // This matches the B02 label placed by Chart, so node two is read as (Current) and the
        // screen opens on 2/3.
        SaveData.Slot.LastChartLabel = "B02";
        var clicks = new List<string>();
        Chart(host, clicks);
        // The first announcement puts the key help and the active filter, All, before the node.
        Assert.Equal(new[] { "Tab to switch category, Up/Down to navigate, Enter to select. All, Choose (Choice) [Key] (Current), 2/3" },
            host.Said(() => host.Step(2)));
        Assert.True(KeyInput.AllLock);
        // Down from 3/3 wraps to 1/3 on the next press.
        Assert.Equal(new[] { "Bad end (Ending) [Lock (Locked)], 3/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "Village, Day 1 (Normal), 1/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // Tab moves from All to Choice and then to Ending, naming the filter first each time;
        // Shift+Tab steps back.
        Assert.Equal(new[] { "Choice, Choose (Choice) [Key] (Current), 1/1" }, host.Said(() => host.Press(KeyCode.Tab)));
        Assert.Equal(new[] { "Ending, Bad end (Ending) [Lock (Locked)], 1/1" }, host.Said(() => host.Press(KeyCode.Tab)));
        Assert.Equal(new[] { "Choice, Choose (Choice) [Key] (Current), 1/1" }, host.Said(() => host.Press(KeyCode.LeftShift, KeyCode.Tab)));

        // With a single key frame and one Step, the click lands and the lock is already released
        // on that frame.
        EngineDriver.Press(KeyCode.Return);
        host.Step();
        Assert.Equal(new[] { "element02_b" }, clicks);
        Assert.False(KeyInput.AllLock);
    }

    [Fact]
    public void ChartEscapeUsesCancelElseReturnsToChapterSelect()
    {
        using var host = new Host();
        var clicks = new List<string>();
        var scene = Chart(host, clicks);
        scene.SaveButton = Host.Button("save", null, 0, 0, null, clicks);
        scene.SaveButton.OnPressed = () => clicks.Add("save pressed");
        scene.key = new SceneKey { ShortcutCancel = Host.Button("b01", null, 0, 0, null, clicks) };
        host.Step(2);
        // Tab past the last filter reaches the system buttons; a button is clicked once.
        host.Press(KeyCode.Tab);
        host.Press(KeyCode.Tab);
        host.Press(KeyCode.Tab);
        // The fourth Tab from All reaches Save.
        Assert.Equal(new[] { "Save, 1/2" }, host.Said(() => host.Press(KeyCode.Tab)));
        // Return on Save runs OnPressed only; OnClicked, which would log save, is not called.
        host.Press(KeyCode.Return);
        Assert.Equal(new[] { "save pressed" }, clicks);
        Assert.Equal(new[] { "Back, 2/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // Tab from the system buttons returns to the All filter at node one.
        Assert.Equal(new[] { "All, Village, Day 1 (Normal), 1/3" }, host.Said(() => host.Press(KeyCode.Tab)));
        clicks.Clear();
        // With SceneKey set, Escape clicks its ShortcutCancel.
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "b01" }, clicks);

        // Without a SceneKey, Escape loads ChartSelectScene instead.
        scene.key = null;
        host.Step(2);
        host.Press(KeyCode.Escape);
        Assert.Equal("ChartSelectScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Sets up the chapter titles, the current chapter (label L7 mapped to Fog) and the slot
    /// metadata. Entry 20 is read as Auto Save and entry 2 as Save Slot 2, while entry 1 is empty
    /// and read as no data. Three slot buttons are stacked downward.
    /// </summary>
    private static SaveLoadScene SaveLoad(Host host, List<string> clicks)
    {
        host.Load("SaveLoadScene");
        StrList.CHART_TITLE_en = new[] { "Beginning", "Fog" };
        SaveData.Slot.LastChartLabel = "L7";
        ChartSelectScene.CurrentPoint["L7"] = "Fog";
        var chapters = Host.Add<ChartSelectScene>("ChartSelectScene");
        chapters.buttonList.Add(Host.Button("chrt_l00", null, 0, 0, "Beginning", clicks));
        chapters.buttonList.Add(Host.Button("chrt_l01", null, 100, 0, "Fog", clicks));
        SaveData.Common.SlotMeta[20] = new SlotMetaData { DateStringMeta = "05/12 09:00" };
        SaveData.Common.SlotMeta[2] = new SlotMetaData { DateStringMeta = "05/13 21:30", LastMesMeta = "Who is it?" };
        var scene = Host.Add<SaveLoadScene>("SaveLoadScene");
        for (int i = 0; i < 3; i++) scene.DummyButtons.Add(Host.Button("slot" + i, scene.gameObject, 0, -i * 100, null, clicks));
        return scene;
    }

    [Fact]
    public void LoadScreenListsChaptersAndSlots()
    {
        using var host = new Host();
        var clicks = new List<string>();
        SaveLoad(host, clicks);
        // Load mode opens on the chapter list with the help text, and the first chapter button is
        // read as Chapter 1.
        Assert.Equal(new[] { "Load. Tab to switch between chapters and saves, Up/Down to select, Enter to confirm, ESC to go back. Chapter 1, 1/2" },
            host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Fog (Current), 2/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // Tab names the list it switches to before reading the item.
        Assert.Equal(new[] { "Save List", "Auto Save, 05/12 09:00, 1/3" }, host.Said(() => host.Press(KeyCode.Tab)));
        Assert.Equal(new[] { "Save Slot 1, no data, 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "Save Slot 2, Who is it?, 05/13 21:30, 3/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // Slot 3/3 is the third dummy button, slot2.
        host.Press(KeyCode.Return);
        Assert.Equal(new[] { "slot2" }, clicks);
        // Tabbing back restores the chapter cursor at Fog, 2/2, and Return then clicks that
        // chapter button.
        Assert.Equal(new[] { "Chapter List", "Fog (Current), 2/2" }, host.Said(() => host.Press(KeyCode.Tab)));
        host.Press(KeyCode.Return);
        Assert.Equal(new[] { "slot2", "chrt_l01" }, clicks);

        // Escape on the load screen goes to TitleScene.
        host.Press(KeyCode.Escape);
        Assert.Equal("TitleScene", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void SaveModeStartsOnSlotsAndConfirmationDialogStartsOnNo()
    {
        using var host = new Host();
        // Save mode opens on the save slot list, and Tab then says nothing.
        SaveLoadScene.SaveLoadMode = SaveLoadScene.Mode.Save;
        var clicks = new List<string>();
        var scene = SaveLoad(host, clicks);
        Assert.Equal(new[] { "Auto Save, 05/12 09:00, 1/3" }, host.Said(() => host.Step(2)));
        Assert.Empty(host.Said(() => host.Press(KeyCode.Tab)));

        var dialog = Host.Add<Dialog>("Dialog");
        dialog.YesButton = Host.Button("b02c", dialog.gameObject, 0, 0, null, clicks);
        dialog.NoButton = Host.Button("b03", dialog.gameObject, 0, 0, null, clicks);
        // Replaces the click handler so that No both logs and hides the dialog.
        dialog.NoButton.OnClicked = () => { clicks.Add("no"); dialog.gameObject.SetActive(false); };
        // A dialog opened over the list is read with a prefix and starts on No, read as Cancel.
        // Right moves to Yes, read as Save.
        Assert.Equal(new[] { "Confirmation dialog. Cancel, 1/2" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Save, 2/2" }, host.Said(() => host.Press(KeyCode.RightArrow)));
        // Escape in the dialog clicks No. Afterwards Down moves the slot list on from its old
        // place, 1/3, to 2/3.
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "no" }, clicks);
        Assert.Equal(new[] { "Save Slot 1, no data, 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
    }

    /// <summary>
    /// Builds an option row: a child named by the option key, then valueButtons Button12 children
    /// at x 0, 50 and so on, and for toggles the b10_on and b10_off children.
    /// </summary>
    private static GameButton Row(string label, int valueButtons, int toggles = 0)
    {
        var row = Host.Button("Row_" + label, null, 0, 0);
        Host.Go(label, row.gameObject);
        for (int i = 0; i < valueButtons; i++) Host.Add<GameButton>("Button12", row.gameObject, i * 50, 0);
        for (int i = 0; i < toggles; i++) Host.Go(i == 0 ? "b10_on" : "b10_off", row.gameObject);
        return row;
    }

    [Fact]
    public void OptionsRowsValuesAndPageSwitch()
    {
        using var host = new Host();
        host.Load("OptionScene");
        var clicks = new List<string>();
        // MessageSpeed 1 is read as 4, and after Right the value 0 is read as 5, so the spoken
        // text speed runs opposite to the stored value.
        SaveData.Common.MessageSpeed = 1;
        var scene = Host.Add<OptionScene>("OptionScene");
        scene.DummyButton.Add(Row("opt_sys_l03", 5));
        scene.DummyButton.Add(Row("opt_sys_l08", 0, 2));
        scene.DummyButton.Add(Row("opt_sys_l17", 0));
        Host.Button("b01", null, 0, 0, null, clicks);
        scene.SystemButton = Host.Button("system", null, 0, 0);
        scene.SoundButton = Host.Button("sound", null, 0, 0);
        // This stands in for the sound tab: it switches the page and replaces every row, so the
        // plugin has to pick up a new list.
        scene.SoundButton.OnClicked = () =>
        {
            scene.page = OptionScene.Page.Sound;
            foreach (var row in scene.DummyButton) Object.Destroy(row.gameObject);
            scene.DummyButton = new List<GameButton> { Row("opt_sou_l02", 5), Row("opt_cha_l13", 5) };
        };

        // Entering the screen reads only the help text and takes the input lock; Down then selects
        // the first row.
        Assert.Equal(new[] { "Settings. Tab to switch category, Up/Down to select, Left/Right to adjust, ESC to go back." }, host.Said(() => host.Step(2)));
        Assert.True(KeyInput.AllLock);
        Assert.Equal(new[] { "Text Speed: 4, 1/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "5" }, host.Said(() => host.Press(KeyCode.RightArrow)));
        Assert.Equal(0, SaveData.Common.MessageSpeed);
        Assert.Equal(new[] { "Hide Buttons: OFF, 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // After Right the toggle reads ON and sets ButtonHide. Only the last spoken line is
        // checked.
        Assert.Equal("ON", host.Said(() => host.Press(KeyCode.RightArrow))[^1]);
        Assert.True(SaveData.Common.ButtonHide);
        Assert.Equal(new[] { "All Voices: Max, 3/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        // The stored volume is changed outside the plugin before Left. The spoken steps then go
        // Mid, then None, and entry 7 ends at 0.
        SaveData.Common.VoiceVolume[1] = 3;
        Assert.Equal(new[] { "Mid" }, host.Said(() => host.Press(KeyCode.LeftArrow)));
        Assert.Equal(new[] { "None" }, host.Said(() => host.Press(KeyCode.LeftArrow)));
        Assert.Equal(0, SaveData.Common.VoiceVolume[7]);

        // Tab clicks the sound button, and five more frames let the new page's name and its first
        // row be read.
        Assert.Equal(new[] { "Sound Settings", "BGM Volume: 5, 1/2" }, host.Said(() => { host.Press(KeyCode.Tab); host.Step(5); }));
        host.Press(KeyCode.DownArrow);
        // Right on the second sound row reads 2 and stores 1 in VoiceVolume[2].
        Assert.Equal(new[] { "2" }, host.Said(() => host.Press(KeyCode.RightArrow)));
        Assert.Equal(1, SaveData.Common.VoiceVolume[2]);

        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "b01" }, clicks);
        // Leaving for TitleScene releases the lock the options screen took.
        host.Load("TitleScene");
        host.Step(2);
        Assert.False(KeyInput.AllLock);
    }
}
