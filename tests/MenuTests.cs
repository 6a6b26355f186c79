/*
 * Drives the plugin's menu reading on the title, language, chapter-select, extras and key-list
 * scenes. Each test makes a fresh Host, loads a scene, builds buttons with the Host helpers, then
 * steps frames or presses keys. It compares what Host.Said captured and which buttons were
 * clicked. host.Press already runs ten frames after the key, so a test that must see state on the
 * very next frame calls EngineDriver.Press with a single Step instead.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void TitleButtonsSpokenMovedAndClicked()
    {
        using var host = new Host();
        host.Load("TitleScene");
        var clicks = new List<string>();
        // The buttons are made in the order 3, 1, 5, 2, 4 at x = i * 100, so the expected 1/5 to
        // 5/5 numbering shows the plugin orders the list itself rather than keeping creation
        // order.
        foreach (int i in new[] { 3, 1, 5, 2, 4 })
            Host.Button("tb0" + i, null, i * 100, 0, null, clicks);
        // Two frames are enough for the scene's first announcement, and Said keeps only the lines
        // spoken inside the action.
        Assert.Equal(new[] { "Read, 1/5" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Options, 2/5" }, host.Said(() => host.Press(KeyCode.RightArrow)));
        // Left brings the cursor back to item 1, and Up from the first item then wraps to the
        // last, 5/5.
        host.Press(KeyCode.LeftArrow);
        Assert.Equal(new[] { "Exit, 5/5" }, host.Said(() => host.Press(KeyCode.UpArrow)));

        // This sets the selection directly, skipping the cursor. The third object returned here is
        // tb05, the third one created, and Return clicks exactly that button.
        KeyInput.Selected = (GameButton)Object.FindObjectsOfType(typeof(GameButton))[2];
        host.Press(KeyCode.Return);
        Assert.Equal(new[] { "tb05" }, clicks);
    }

    [Fact]
    public void NameMappingAndSkippedButtons()
    {
        using var host = new Host();
        host.Load("LanguageScene");
        // These are created out of x order, yet the expected reading is ls_en, ls_zh, ls_jp, then
        // tb02_cancel spoken as Options, which is their x order.
        Host.Button("ls_jp", null, 300);
        Host.Button("ls_en", null, 100);
        Host.Button("ls_zh", null, 200);
        Host.Button("tb02_cancel", null, 400);
        // These three sit at x 0, 50 and 60, left of ls_en, yet the count is 4. So the dummy_ and
        // background_ names and the unmapped name are all left out.
        Host.Button("dummy_ls_en", null, 0);
        Host.Button("background_tb01", null, 50);
        Host.Button("decoration", null, 60);
        // A disabled button and a button on an inactive GameObject are left out as well, even
        // though they sit before ls_en.
        Host.Button("ls_ste", null, 70).Enabled = false;
        Host.Button("ls_stz", null, 80).gameObject.SetActive(false);
        host.Step(2);
        Assert.Equal("English, 1/4", Host.Last);
        host.Press(KeyCode.DownArrow);
        Assert.Equal("简体中文, 2/4", Host.Last);
        host.Press(KeyCode.DownArrow);
        Assert.Equal("日本語, 3/4", Host.Last);
        host.Press(KeyCode.DownArrow);
        Assert.Equal("Options, 4/4", Host.Last);
    }

    [Fact]
    public void YesNoDialogListsNoFirstAndLocksInput()
    {
        using var host = new Host();
        host.Load("TitleScene");
        var clicks = new List<string>();
        for (int i = 1; i <= 3; i++) Host.Button("tb0" + i, null, i * 100, 0, null, clicks);
        host.Step(2);
        var dialog = Host.Add<Dialog>("Dialog");
        dialog.YesButton = Host.Button("b02a", dialog.gameObject, -120, 0, null, clicks);
        dialog.NoButton = Host.Button("b02b", dialog.gameObject, 120, 0, null, clicks);
        // The dialog opens on No even though Yes is further left, and the title buttons read
        // earlier are not spoken again within these 30 frames.
        Assert.Equal(new[] { "No, 1/2" }, host.Said(() => host.Step(30)));

        // This uses one key frame and one Step, not Press, so the lock can be seen on the frame
        // right after the click. The lock clears within the next 12 frames.
        EngineDriver.Press(KeyCode.Return);
        host.Step();
        Assert.Equal(new[] { "b02b" }, clicks);
        Assert.True(KeyInput.AllLock);
        host.Step(12);
        Assert.False(KeyInput.AllLock);
    }

    [Fact]
    public void ChapterSelectReadsTitlesInListOrder()
    {
        using var host = new Host();
        host.Load("ChartSelectScene");
        var scene = Host.Add<ChartSelectScene>("ChartSelectScene");
        // The right-hand button is listed first, and the reading follows buttonList order, not x.
        // A button without a TextMesh is read as Chapter 2.
        scene.buttonList.Add(Host.Button("chrt_l01", null, 500, 0, "Fog"));
        scene.buttonList.Add(Host.Button("chrt_l00", null, 0, 0));
        var clicks = new List<string>();
        scene.buttonList[1].OnClicked = () => clicks.Add("chapter 2");
        // Even with the second button preselected, the first announcement starts at item 1/2.
        KeyInput.Selected = scene.buttonList[1];
        Assert.Equal(new[] { "Fog, 1/2" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Chapter 2, 2/2" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        host.Press(KeyCode.Return);
        Assert.Equal(new[] { "chapter 2" }, clicks);
    }

    [Fact]
    public void ExtrasSortByHeightAndEscapeGoesBack()
    {
        using var host = new Host();
        host.Load("ExtraScene");
        var scene = Host.Add<ExtraScene>("ExtraScene");
        var clicks = new List<string>();
        // b01 is kept out of the list (two items, not three), and Escape clicks it while scene.key
        // is unset. The other buttons are read top down, so tb04 at y = 100 comes first.
        Host.Button("b01", null, 0, -300, null, clicks);
        Host.Button("tb04", null, 0, 100, null, clicks);
        Host.Button("c03b", null, 0, -100, null, clicks);
        Assert.Equal(new[] { "Read, 1/2" }, host.Said(() => host.Step(2)));
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "b01" }, clicks);

        // Once SceneKey has a ShortcutCancel, Escape clicks that button instead of b01.
        scene.key = new SceneKey { ShortcutCancel = Host.Button("cancel_key", null, 0, 0, null, clicks) };
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "b01", "cancel_key" }, clicks);
    }

    private static KeylistScene Keylist(Host host, string rows, List<string> clicks)
    {
        // Host sets the working directory to Dir, so this relative Resources/Script_EN path is
        // where the key list is read from; each row is id,title,body.
        Directory.CreateDirectory(Path.Combine(host.Dir, "Resources", "Script_EN"));
        File.WriteAllText(Path.Combine(host.Dir, "Resources", "Script_EN", "keylist.txt"), rows);
        host.Load("KeylistScene");
        var scene = Host.Add<KeylistScene>("KeylistScene");
        // Three key buttons are stacked downward at y = -50, -100 and -150.
        for (int i = 1; i <= 3; i++) scene.KeylistButtons.Add(Host.Button("key" + i, scene.gameObject, 0, -i * 50, null, clicks));
        return scene;
    }

    [Fact]
    public void KeyListSpeaksMovesOpensAndLeaves()
    {
        using var host = new Host();
        // Flags 1 and 3 are set and flag 2 is not, so key 2 is read as Key 2 (Locked) instead of
        // its title.
        SaveData.SetFlag(FlagType.Global, 1, true);
        SaveData.SetFlag(FlagType.Global, 3, true);
        var clicks = new List<string>();
        Keylist(host, "1,Hut,The hut by the river.\r\n2,Well,Deep.\r\n3,Shrine,Old stones.\r\n", clicks);
        Host.Button("b01", null, 0, 0, null, clicks);
        Assert.Equal(new[] { "Hut, 1/3" }, host.Said(() => host.Step(2)));
        Assert.Equal(new[] { "Key 2 (Locked), 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        host.Press(KeyCode.DownArrow);
        // From Shrine at 3/3, Down wraps to 1/3, and Up from there wraps back to 3/3.
        Assert.Equal(new[] { "Hut, 1/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));
        Assert.Equal(new[] { "Shrine, 3/3" }, host.Said(() => host.Press(KeyCode.UpArrow)));

        // Opening a key says nothing within Press's ten frames; its body is spoken in the next
        // ten.
        Assert.Empty(host.Said(() => host.Press(KeyCode.Return)));
        Assert.Equal(new[] { "Old stones." }, host.Said(() => host.Step(10)));
        host.Press(KeyCode.UpArrow);
        // The locked key is still clicked (key2 appears in the click log), but no body is spoken
        // even after 20 frames.
        Assert.Empty(host.Said(() => { host.Press(KeyCode.Return); host.Step(20); }));
        host.Press(KeyCode.Escape);
        Assert.Equal(new[] { "key3", "key2", "b01" }, clicks);
    }

    [Fact]
    public void KeyListRowFormatAndNewVisitRebuilds()
    {
        using var host = new Host();
        SaveData.SetFlag(FlagType.Global, 1, true);
        SaveData.SetFlag(FlagType.Global, 2, true);
        // The short row is dropped; rows split on CRLF only, so the LF row stays in one body.
        Keylist(host, "note,only two\r\n1,Hut,Body\n2,Well,Deep\r\n2,Well,Deep\r\n", null);
        Assert.Equal(new[] { "Hut, 1/3" }, host.Said(() => host.Step(2)));
        // In the LF row the third comma field runs on to the next comma, so the body read for Hut
        // is Body\n2.
        Assert.Equal(new[] { "Body\n2" }, host.Said(() => { host.Press(KeyCode.Return); host.Step(20); }));
        // Key 2 still gets the title Well from the later CRLF rows.
        Assert.Equal(new[] { "Well, 2/3" }, host.Said(() => host.Press(KeyCode.DownArrow)));

        Keylist(host, "1,Hut,Body\r\n", null);
        // Leaving for TitleScene and stepping makes the next load a new visit. The Keylist call
        // just before this one is never stepped.
        host.Load("TitleScene");
        host.Step(2);
        Keylist(host, "1,Cabin,Body\r\n", null);
        // The rewritten file is read, so the title is Cabin, not Hut.
        Assert.Equal(new[] { "Cabin, 1/3" }, host.Said(() => host.Step(2)));
    }
}
