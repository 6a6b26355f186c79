/*
 * Reads the game's story text and menus aloud through TolkWrapper, as a BepInEx plugin. Awake
 * binds three config entries, can hide the console window, starts TolkWrapper, installs the
 * TextPatches hooks, subscribes to scene loads and starts MenuNavigator. Each frame, Update runs
 * menu navigation, lets TextPatches speak any dialog line it has queued, and checks for the R key.
 * Lines reach speech through OnNewDialogText, which also caches the latest name and line in static
 * properties. The R handler first reads the live MainScene object by reflection and falls back to
 * that cache. OnDestroy undoes the scene hook, the patches and TolkWrapper.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using RagingLoopAccessibility.Patches;

namespace RagingLoopAccessibility.Core
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so OnDestroy's UnpatchAll removes only the patches
        /// this plugin added.
        /// </summary>
        public const string PluginGUID = "com.accessibility.ragingloop";
        public const string PluginName = "RagingLoopAccessibility";
        public const string PluginVersion = "1.0.0";
        private Harmony _harmony;
        private ConfigEntry<bool> _cfgVerboseLogging;
        private ConfigEntry<bool> _cfgEnableAutoStateAnnounce;
        private ConfigEntry<bool> _cfgHideConsoleWindow;
        /// <summary>
        /// Starts far in the past so the first R press is never swallowed by the 0.1 second
        /// debounce.
        /// </summary>
        private float _lastManualRepeatTime = -999f;

        public static Main Instance { get; private set; }
        /// <summary>
        /// Written by OnNewDialogText and by the R handler; read back by the R handler when the
        /// game object cannot be read.
        /// </summary>
        public static string CurrentCharacterName { get; set; } = "";
        public static string CurrentDialogText { get; set; } = "";
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// False until Awake has bound the entry, so logging calls made before then stay quiet.
        /// </summary>
        public static bool VerboseLoggingEnabled =>
            Instance != null && Instance._cfgVerboseLogging != null && Instance._cfgVerboseLogging.Value;
        /// <summary>
        /// Treated as enabled before Awake binds the entry, which matches the entry's default of
        /// true.
        /// </summary>
        public static bool AutoStateAnnounceEnabled =>
            Instance == null || Instance._cfgEnableAutoStateAnnounce == null || Instance._cfgEnableAutoStateAnnounce.Value;
        
        public static bool DebugMode = false;
        /// <summary>
        /// Static and never reset, so the Space-menu hint is prefixed to only the first spoken line
        /// of the process, even across scene loads.
        /// </summary>
        private static bool _shownReadingHelp = false;

        private const int SW_HIDE = 0;

        /// <summary>
        /// GetConsoleWindow returns zero when the process has no console, which the hide step
        /// checks before calling ShowWindow.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private void Awake()
        {
            // Set before anything else so that the static accessors and any helper that logs
            // during the rest of Awake can reach them.
            Instance = this;
            Log = Logger;

            _cfgVerboseLogging = Config.Bind(
                "Logging",
                "VerboseLogging",
                false,
                "Enable additional diagnostic logging.");
            _cfgEnableAutoStateAnnounce = Config.Bind(
                "Accessibility",
                "EnableAutoStateAnnounce",
                true,
                "Announce Auto/Skip mode state after selecting those actions in the space menu.");
            _cfgHideConsoleWindow = Config.Bind(
                "Accessibility",
                "HideConsoleWindow",
                true,
                "Hide the BepInEx console window on game start.");

            if (_cfgHideConsoleWindow.Value)
            {
                // Failing native calls, for example on a system without these DLLs, only log a
                // warning and do not stop plugin startup.
                try
                {
                    IntPtr consoleWindow = GetConsoleWindow();
                    if (consoleWindow != IntPtr.Zero)
                    {
                        ShowWindow(consoleWindow, SW_HIDE);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"Failed to hide console window: {ex.Message}");
                }
            }
            
            // Initialize TTS first
            TolkWrapper.Initialize();
            
            // Initialize Harmony patches
            _harmony = new Harmony(PluginGUID);
            TextPatches.ApplyPatches(_harmony);
            
            // Register scene change handler
            SceneManager.sceneLoaded += OnSceneLoaded;
            
            // Initialize menu navigator
            try
            {
                // A failure here is logged and not rethrown, so the load announcement and the
                // summary log below still run.
                MenuNavigator.Initialize();
            }
            catch (Exception initEx)
            {
                Log.LogError($"MenuNavigator init failed: {initEx.Message}\n{initEx.StackTrace}");
            }
            
            // Auto-announce mod loaded
            if (TolkWrapper.IsAvailable)
            {
                TolkWrapper.Output("Raging Loop Accessibility Mod Loaded", true);
            }
            
            Log.LogInfo(
                $"Loaded {PluginName} v{PluginVersion} | " +
                $"SystemLanguage={Application.systemLanguage} | " +
                $"TolkAvailable={TolkWrapper.IsAvailable} | " +
                $"VerboseLogging={VerboseLoggingEnabled} | " +
                $"AutoStateAnnounce={AutoStateAnnounceEnabled} | " +
                $"HideConsole={_cfgHideConsoleWindow.Value}");
        }

        private void Update()
        {
            // Update menu navigator (keyboard navigation of the game's screens).
            MenuNavigator.DoUpdate();

            // Flush deferred dialogs after Update so engine UI updates can settle,
            // and Name/Message can be paired reliably.
            TextPatches.ProcessPendingDialog();
            // Runs after the pending flush, so a line spoken this frame is already in the cache
            // when R falls back to it.
            HandleRepeatCurrentTextInput();
        }

        private void HandleRepeatCurrentTextInput()
        {
            if (!UnityEngine.Input.GetKeyDown(KeyCode.R)) return;

            float now = Time.unscaledTime;
            // Debounce on unscaled time, so pausing or changing the time scale does not affect it;
            // presses at 5.00 s and 5.05 s speak once.
            if (now - _lastManualRepeatTime < 0.1f) return;
            _lastManualRepeatTime = now;

            try
            {
                var scene = SceneManager.GetActiveScene();
                // Repeat only works in the scene named MainScene; elsewhere the key does nothing.
                if (scene.name != "MainScene") return;

                string name;
                string text;
                if (!TryGetLatestDialogFromGame(out name, out text))
                {
                    // Fallback to mod-cached values if game-state lookup failed.
                    name = CurrentCharacterName;
                    text = CurrentDialogText;
                }

                // Both the live and the cached values pass through the same tag stripping as
                // OnNewDialogText, so a repeat sounds like the original announcement.
                name = CleanText(name);
                text = CleanText(text);

                if (string.IsNullOrEmpty(text))
                {
                    TolkWrapper.Output(MenuNavigator.L(
                        "No text to repeat",
                        "当前没有可重读文本",
                        "再読できるテキストがありません"), true);
                    return;
                }

                // Keep cached values in sync with latest game state.
                CurrentCharacterName = name ?? "";
                CurrentDialogText = text ?? "";

                // Same "Name: text" format as OnNewDialogText, but without the one-time hint, and
                // interrupting current speech.
                TolkWrapper.Output(string.IsNullOrEmpty(name) ? text : $"{name}: {text}", true);
            }
            catch (Exception ex)
            {
                Log?.LogWarning($"Repeat text by R failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the game's current line by reflection from the first MainScene object found. It
        /// uses the LastMes of the message field, decoded where that succeeds. It fills in a name
        /// only when showName is true: first from nameMessage, then from charaName. It returns true
        /// only when dialog text was found; the name may still be empty. Any exception returns
        /// false with both outputs empty.
        /// </summary>
        private static bool TryGetLatestDialogFromGame(out string characterName, out string dialogText)
        {
            characterName = "";
            dialogText = "";

            try
            {
                // Yields null rather than throwing when the type or Assembly-CSharp cannot be
                // resolved, and the method then reports failure.
                var mainSceneType = Type.GetType("MainScene, Assembly-CSharp");
                if (mainSceneType == null) return false;

                var mainScene = UnityEngine.Object.FindObjectOfType(mainSceneType);
                if (mainScene == null) return false;

                var messageField = mainSceneType.GetField("message", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (messageField != null)
                {
                    var messageObj = messageField.GetValue(mainScene);
                    dialogText = ReadMessageLastMes(messageObj);
                }

                if (!string.IsNullOrEmpty(dialogText))
                {
                    // The decoded form replaces the raw text only when decoding returns something;
                    // otherwise the raw LastMes is kept.
                    string decoded = MenuNavigator.DecodeTextCharByChar(dialogText);
                    if (!string.IsNullOrEmpty(decoded))
                    {
                        dialogText = decoded;
                    }
                }

                bool showName = false;
                var showNameField = mainSceneType.GetField("showName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (showNameField != null)
                {
                    var showNameVal = showNameField.GetValue(mainScene);
                    // A missing field or a non-bool value leaves showName false, so the line is
                    // treated as narration with no name.
                    if (showNameVal is bool) showName = (bool)showNameVal;
                }

                if (showName)
                {
                    var nameMessageField = mainSceneType.GetField("nameMessage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (nameMessageField != null)
                    {
                        var nameObj = nameMessageField.GetValue(mainScene);
                        characterName = ReadMessageLastMes(nameObj);
                    }

                    if (!string.IsNullOrEmpty(characterName))
                    {
                        string decodedName = MenuNavigator.DecodeTextCharByChar(characterName);
                        if (!string.IsNullOrEmpty(decodedName))
                        {
                            characterName = decodedName;
                        }
                    }

                    // charaName is used only when nameMessage gave nothing, and any object there
                    // is converted with ToString.
                    if (string.IsNullOrEmpty(characterName))
                    {
                        var charaNameField = mainSceneType.GetField("charaName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (charaNameField != null)
                        {
                            var charaNameObj = charaNameField.GetValue(mainScene);
                            if (charaNameObj != null) characterName = charaNameObj.ToString();
                        }
                    }
                }

                return !string.IsNullOrEmpty(dialogText);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries a LastMes field first, then a LastMes property, with any visibility, and returns
        /// its ToString. A null object, a missing member, a null value or an exception all yield
        /// "".
        /// </summary>
        private static string ReadMessageLastMes(object messageObj)
        {
            if (messageObj == null) return "";

            try
            {
                var msgType = messageObj.GetType();
                var lastMesField = msgType.GetField("LastMes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (lastMesField != null)
                {
                    var v = lastMesField.GetValue(messageObj);
                    if (v != null) return v.ToString();
                }

                var lastMesProp = msgType.GetProperty("LastMes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (lastMesProp != null)
                {
                    var v = lastMesProp.GetValue(messageObj, null);
                    if (v != null) return v.ToString();
                }
            }
            catch {}

            return "";
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Null-conditional because Awake may not have reached Harmony creation.
            _harmony?.UnpatchAll(PluginGUID);
            TolkWrapper.Shutdown();
        }
        
        /// <summary>
        /// Each scene load makes TextPatches speak any queued line and forget the remembered
        /// speaker and repeat state.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Reset dialog state on scene change
            TextPatches.Reset();
        }
        
        /// <summary>
        /// Called by TextPatches when it decides a line should be spoken. It cleans both strings
        /// and always updates the cache, even to "". It speaks only when text remains after
        /// cleaning, as "Name: text", or as plain text for narration.
        /// </summary>
        public static void OnNewDialogText(string characterName, string dialogText)
        {
            // Clean up erroneous tags from NVL
            characterName = CleanText(characterName);
            dialogText = CleanText(dialogText);

            // Null from CleanText becomes "", so the cached properties never hold null.
            CurrentCharacterName = characterName ?? "";
            CurrentDialogText = dialogText ?? "";

            // Announce dialog via TTS
            if (!string.IsNullOrEmpty(dialogText))
            {
                string announcement;
                if (!string.IsNullOrEmpty(characterName))
                {
                    announcement = $"{characterName}: {dialogText}";
                }
                else
                {
                    announcement = dialogText;
                }
                
                // The hint is added in front of the first spoken line only, and the flag is set
                // before output.
                if (!_shownReadingHelp)
                {
                    _shownReadingHelp = true;
                    announcement = MenuNavigator.L(
                        "Press Space to open menu. ",
                        "按下空格弹出菜单。",
                        "スペースでメニューを開く。") + announcement;
                }
                
                TolkWrapper.Output(announcement, true);
            }
        }
        
        /// <summary>
        /// Removes [..], {..} and &lt;..&gt; segments with non-greedy matches, then trims. For
        /// example "[c]Hi{w}&lt;b&gt;!&lt;/b&gt; " becomes "Hi&lt;b&gt;!&lt;/b&gt; ", then "Hi! ",
        /// then "Hi!". An unmatched bracket is left in place. Null or empty input is returned
        /// unchanged, which is why callers add ?? "".
        /// </summary>
        private static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            // Remove markup tags
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\[.*?\]", "");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\{.*?\}", "");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"<.*?>", "");
            
            // Trim whitespace
            text = text.Trim();
            
            return text;
        }
    }
}
