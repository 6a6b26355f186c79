// Stand-in for the game's scene and UI components (global namespace, as in the game). Fields hold
// what a test or the example puts there; non-public members are internal so that reflection sees
// them as NonPublic. No scenes, no story, no art.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The game's button component (the plugin's _buttonType).</summary>
public class GameButton : MonoBehaviour
{
    public bool Enabled = true;
    public GameObject Text;
    public Action OnClicked;
    public Action OnPressed;
    public Action OnReleased;
    public Action CenterkeyTask;
    public GameObject ActionTarget;
    public string ActionMethod;
}

/// <summary>A story choice button: Enabled and Text are properties here.</summary>
public class ChoiceButton : GameButton
{
    public new bool Enabled { get { return base.Enabled; } set { base.Enabled = value; } }
    public new TextMesh Text => base.Text == null ? null : base.Text.GetComponent<TextMesh>();
}

public class SpriteBase : MonoBehaviour { }

public class Message : MonoBehaviour
{
    public string LastMes;
    private bool _skip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Mes(string message, bool skip)
    {
        LastMes = message;
        _skip = skip;
    }

    public bool IsSkipping() => _skip;
}

public class ScriptData
{
    public string FileName;
}

public class MainScene : MonoBehaviour
{
    public enum SpeedMode { Normal, Auto, Skip }

    internal Message message;
    public Message nameMessage;
    public bool showName;
    public string charaName;
    internal List<GameObject> dialogList = new List<GameObject>();
    public SpeedMode speed;
    internal bool voiceWait;
    internal float waiting;
    public bool already;
    public ScriptData script;
}

public class MenuUI : MonoBehaviour
{
    internal List<GameButton> buttonList = new List<GameButton>();
    internal string[] ActionList = new string[0];
}

public class Dialog : MonoBehaviour
{
    public GameButton YesButton;
    public GameButton NoButton;
}

public class KeylistScene : MonoBehaviour
{
    public List<GameButton> KeylistButtons = new List<GameButton>();
}

public class LogEntry
{
    public GameObject TextSprite;
    public GameButton VoiceButton;
}

public class BacklogScene : MonoBehaviour
{
    internal List<LogEntry> LogList = new List<LogEntry>();
    internal int IndexCount;
    internal GameButton close;
}

public class SceneKey
{
    public GameButton ShortcutCancel;
}

public class ChartSelectScene : MonoBehaviour
{
    public static Dictionary<string, string> CurrentPoint = new Dictionary<string, string>();
    public List<GameButton> buttonList = new List<GameButton>();
}

public class ChartDetailScene : MonoBehaviour
{
    internal List<GameButton> ButtonList = new List<GameButton>();
    public GameButton SaveButton;
    public GameButton LoadButton;
    internal SceneKey key;
}

public class SaveLoadScene : MonoBehaviour
{
    public enum Mode { Save, Load }

    public static Mode SaveLoadMode = Mode.Load;
    public List<GameButton> DummyButtons = new List<GameButton>();
}

public class ExtraScene : MonoBehaviour
{
    internal SceneKey key;
}

public class OptionScene : MonoBehaviour
{
    public enum Page { System, Sound }

    internal enum ButtonName
    {
        SECRET, TEXT_SPEED, AUTO_SPEED, HORROR, SKIP_ALL, TEXTBOX, BUTTON_HIDE, INITIALIZE, UNLOCK,
        FULL_SCREEN, SOUND_BGM, SOUND_SE, SOUND_SYSTEM, RUBY, VOICE_ALL,
        VOICE_CH1, VOICE_CH2, VOICE_CH3, VOICE_CH4, VOICE_CH5, VOICE_CH6, VOICE_CH7, VOICE_CH8, VOICE_CH9,
        VOICE_CH10, VOICE_CH11, VOICE_CH12, VOICE_CH13, VOICE_CH14, VOICE_CH15, VOICE_CH16, VOICE_CH17, VOICE_CH18
    }

    public Page page;
    public GameButton SoundButton;
    public GameButton SystemButton;
    public List<GameButton> DummyButton = new List<GameButton>();

    /// <summary>An on/off row: flips the setting behind it.</summary>
    internal void DidSelectButton(ButtonName button)
    {
        var c = SaveData.Common;
        switch (button)
        {
            case ButtonName.SECRET: SaveData.SetFlag(FlagType.Global, 1025, !SaveData.GetFlag(FlagType.Global, 1025)); break;
            case ButtonName.HORROR: SaveData.SetFlag(FlagType.Global, 70, !SaveData.GetFlag(FlagType.Global, 70)); break;
            case ButtonName.SKIP_ALL: c.AllSkip = !c.AllSkip; break;
            case ButtonName.BUTTON_HIDE: c.ButtonHide = !c.ButtonHide; break;
            case ButtonName.SOUND_SYSTEM: c.SystemSound = !c.SystemSound; break;
            case ButtonName.RUBY: c.RubyMode = !c.RubyMode; break;
            case ButtonName.FULL_SCREEN: Screen.fullScreen = !Screen.fullScreen; break;
        }
    }

    /// <summary>Sets every voice to one level (VOICE_ALL).</summary>
    internal void DidSelectButton(ButtonName button, int index, string chara, string voice)
    {
        if (button != ButtonName.VOICE_ALL) return;
        for (int i = 0; i < SaveData.Common.VoiceVolume.Count; i++) SaveData.Common.VoiceVolume[i] = Step(index, 0);
    }

    /// <summary>Moves a slider one step; speeds are stored inverted.</summary>
    internal void DidSelectButton(ButtonName button, int index, string charaIds, string voice, int direction)
    {
        var c = SaveData.Common;
        switch (button)
        {
            case ButtonName.TEXT_SPEED: c.MessageSpeed = Step(c.MessageSpeed, -direction); break;
            case ButtonName.AUTO_SPEED: c.AutoSpeed = Step(c.AutoSpeed, -direction); break;
            case ButtonName.TEXTBOX: c.Opacity = Step(c.Opacity, direction); break;
            case ButtonName.SOUND_BGM: c.BgmVolume = Step(c.BgmVolume, direction); break;
            case ButtonName.SOUND_SE: c.SeVolume = Step(c.SeVolume, direction); break;
            default:
                foreach (string id in charaIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    c.VoiceVolume[int.Parse(id)] = Step(c.VoiceVolume[int.Parse(id)], direction);
                break;
        }
    }

    private static int Step(int value, int delta) => Math.Clamp(value + delta, 0, 4);
}

public static class KeyInput
{
    public static bool AllLock;

    /// <summary>Stand-in only: the button the game has selected.</summary>
    public static GameButton Selected;

    /// <summary>Clicks the button that the game has selected, if any.</summary>
    public static void Submit()
    {
        if (Selected != null && Selected.OnClicked != null) Selected.OnClicked();
    }
}

public static class Game
{
    public enum SceneMode { Single }

    public static void ChangeScene(string sceneName, SceneMode mode) => SceneManager.LoadScene(sceneName);
    public static void ReturnScene(string sceneName) => SceneManager.LoadScene(sceneName);
}
