// Stand-in for the game's static data: save data, string tables, language and sprite paths. Plain
// fields that a test or the example fills.
using System;
using System.Collections.Generic;
using System.Linq;

public enum FlagType { Global }

public class SlotData
{
    public string ScriptName = "";
    public string LastChartLabel = "";
    public List<string> ImgBust = Enumerable.Repeat("", 10).ToList();
}

public class SlotMetaData
{
    public string LastChartLabelMeta;
    public string DateStringMeta;
    public string ChartTitleMeta;
    public string LastMesMeta;
}

public class CommonData
{
    /// <summary>Index 20 is the auto save; null means the slot is empty.</summary>
    public SlotMetaData[] SlotMeta = new SlotMetaData[21];
    public List<int> VoiceVolume = Enumerable.Repeat(4, 33).ToList();
    public int MessageSpeed = 2, AutoSpeed = 2, Opacity = 2, BgmVolume = 4, SeVolume = 4;
    public bool AllSkip, ButtonHide, SystemSound = true, RubyMode = true;
}

public static class SaveData
{
    public static SlotData Slot = new SlotData();
    public static CommonData Common = new CommonData();
    private static readonly HashSet<(FlagType, int)> flags = new HashSet<(FlagType, int)>();

    public static bool GetFlag(FlagType type, int id) => flags.Contains((type, id));

    /// <summary>Stand-in only: sets a flag, as the game does while playing.</summary>
    public static void SetFlag(FlagType type, int id, bool value)
    {
        if (value) flags.Add((type, id)); else flags.Remove((type, id));
    }

    public static bool IsActive(int slot) => slot >= 0 && slot < Common.SlotMeta.Length && Common.SlotMeta[slot] != null;
}

public static class GameInitialize
{
    public static string[] DirectoryNames = { "EN", "JP" };
    public static string Lang = "en";
}

public static class StrList
{
    public static string[] TITLE_NAME_en = new string[0];
    public static string[] TITLE_NAME_ja = new string[0];
    public static string[] CHART_TITLE_en = new string[0];
    public static string[] CHART_TITLE_ja = new string[0];
    public static string[] str_en = new string[0];
    public static string[] str_ja = new string[0];

    public static string getScriptFolder() => "Script_" + GameInitialize.Lang.ToUpperInvariant();

    public static string getChartTitle(int index)
    {
        string[] titles = GameInitialize.Lang == "ja" ? CHART_TITLE_ja : CHART_TITLE_en;
        return index >= 0 && index < titles.Length ? titles[index] : null;
    }
}

public static class ViewController
{
    public static Dictionary<int, string> SS_PATH = new Dictionary<int, string>();
}
