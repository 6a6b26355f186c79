using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// Menu navigation system.
    /// </summary>
    public static partial class MenuNavigator
    {
        // Button navigation
        private static List<Component> _buttons = new List<Component>();
        /// <summary>
        /// Index into _buttons of the focused entry; -1 means nothing is focused, and ReadButton
        /// and ClickButton do nothing for any value outside 0.._buttons.Count-1.
        /// </summary>
        private static int _currentIndex = -1;
        private static float _lastScanTime = 0;
        private static int _lastButtonCount = -1;
        private static string _lastSceneName = "";

        // Language detection
        private static bool _isChinese = false;
        private static bool _isJapanese = false;

        private static bool _initialized = false;
        private static bool _optionSceneScanned = false;

        // Flag to track if Enter was handled this frame
        private static bool _enterHandledThisFrame = false;
        private static int _lastEnterFrame = -1;
        private static bool _escHandledThisFrame = false;
        private static int _lastEscFrame = -1;
        private static bool _escPressedThisFrame = false;
        private static int _escPressedFrame = -1;

        // Time-based delay to unlock input (uses Time.time instead of frame counting)
        private static float _unlockInputTime = 0f;

        // OptionScene slider support
        private static List<Component> _optionButtons = new List<Component>();
        private static int _optionIndex = -1;
        private static int _optionValueIndex = 0;
        private static object _optionSceneInstance = null;
        private static Type _optionSceneType = null;

        private static float _pendingRescanTime = 0f;

        // Debounce for arrow keys
        private static float _lastLeftArrowTime = 0f;
        private static float _lastRightArrowTime = 0f;
        private static float _lastUpArrowTime = 0f;
        private static float _lastDownArrowTime = 0f;
        private static float _lastTabTime = 0f;
        private static float _lastUpdateTime = 0f;
        private static int _lastProcessedFrame = -1;
        private static bool _firstUpdate = true;

        private static bool _languageDetected = false;

        // Chart detail support
        private static bool _shownChartDetailHelp = false;
        private static List<Component> _chartDetailNodes = new List<Component>();
        private static List<Component> _chartDetailSystemButtons = new List<Component>();
        private static List<Component> _chartDetailAllNodes = new List<Component>();
        private static List<Component> _chartDetailChoiceNodes = new List<Component>();
        private static List<Component> _chartDetailEndingNodes = new List<Component>();
        private static List<Component> _chartDetailNormalNodes = new List<Component>();
        private static int _chartDetailFilterCategory = 0;
        private static int _chartDetailIndex = 0;
        private static int _chartDetailSystemIndex = 0;
        private static int _chartDetailCategory = 0;
        private static bool _chartDetailInitialized = false;
        private static int _currentProgressNodeIndex = -1;
        private static object _chartDetailInstance = null;

        // KeyList support
        private static List<Component> _keylistButtons = new List<Component>();
        private static List<string> _keylistTitles = new List<string>();
        private static List<string> _keylistBodies = new List<string>();
        private static int _keylistIndex = 0;
        private static bool _keylistInitialized = false;
        private static string _pendingKeylistBody = null;
        private static float _pendingKeylistBodyTime = 0f;

        // Selection button tracking
        private static List<Component> _selectionButtons = new List<Component>();
        private static int _selectionIndex = 0;
        private static bool _isSelectionActive = false;
        private static int _lastSelectionCount = 0;

        // MenuUI overlay
        private static bool _menuUIActive = false;
        private static List<Component> _menuUIButtons = new List<Component>();
        private static int _menuUIIndex = 0;
        private static int _menuUILastCount = 0;
        private static Type _menuUIType = null;
        private static Dictionary<UnityEngine.Component, string> _menuUIButtonActions = new Dictionary<UnityEngine.Component, string>();

        private static bool _pendingMenuActionRead = false;
        private static float _pendingMenuActionReadTime = 0f;
        private static string _pendingMenuAction = null;

        // BacklogScene support
        private static Type _backlogSceneType = null;
        private static object _backlogSceneInstance = null;
        private static int _backlogIndex = -1;
        private static int _backlogCount = 0;
        private static bool _backlogInitialized = false;

        // SaveLoadScene support
        private static int _saveLoadCategory = 0;
        private static List<Component> _saveLoadButtons = new List<Component>();
        private static List<Component> _saveSlotButtons = new List<Component>();
        private static int _saveLoadBtnIndex = 0;
        private static int _saveSlotIndex = 0;
        private static bool _saveLoadSceneInitialized = false;
        private static bool _shownSaveLoadHelp = false;
        private static int _currentProgressChapterIndex = -1;

        private static bool _saveLoadDialogActive = false;
        private static List<Component> _saveLoadDialogButtons = new List<Component>();
        private static int _saveLoadDialogIndex = 0;

        private static readonly string[] TITLE_NAME_zh = {
            "0. 导入",
            "1. 起点",
            "2. 浓雾",
            "3. 黄泉",
            "4. 潜入",
            "5. 机智",
            "6. 黑暗",
            "7. 神话"
        };

        private static readonly string[] CHART_TITLE_zh = {
            "新手引导", "起点", "放弃回忆", "明暗",
            "回到惨剧前夜", "黄昏的……", "不要残缺", "魔窟脱出"
        };

        private static Dictionary<char, char> _charMapping = null;
        private static bool _charMappingLoaded = false;
        private static bool? _isChinesePatchInstalled = null;

        private static bool _pendingStateRead = false;
        private static float _stateReadTime = 0f;
        private static bool _pendingToggleRead = false;
        private static float _toggleReadTime = 0f;
        private static bool _pendingValueRead = false;
        private static float _valueReadTime = 0f;
        private static Component _valueReadOptionRow = null;
        private static float _lastOptionSliderVerboseLogTime = -999f;
        private static float _lastVoiceAllQuantizeWarnTime = -999f;
        private static bool _optionSceneNativeInputLocked = false;

        private static Type _saveDataType = null;
        private static FieldInfo _commonField = null;
        private static FieldInfo _slotField = null;
        private static string _lastMainSceneSlot8Command = null;
        private static string _lastAnnouncedDateKey = null;
        private static float _lastDateCardAnnounceTime = -999f;
        private static Dictionary<int, string> _chartButtonTitles = new Dictionary<int, string>();
        private static readonly Dictionary<string, float> _throttledLogTimes = new Dictionary<string, float>();
        private static bool _menuUIBindingFallbackWarned = false;
        private static bool _menuUIBindingSuccessLogged = false;

        /// <summary>
        /// Returns `zh` when the game UI is in Chinese mode, `ja` in Japanese mode
        /// and `en` otherwise.
        /// </summary>
        public static string L(string en, string zh, string ja)
        {
            // Chinese wins over Japanese if both flags are set, and English is returned whenever
            // neither is set.
            if (_isChinese) return zh;
            if (_isJapanese) return ja;
            return en;
        }

        private class CondLockInfo
        {
            public UnityEngine.Vector3 Position;
            public bool IsUnlocked;
            public int KeyNumber = -1;
        }

        /// <summary>
        /// Returns true only when a button was clicked, so the caller can tell whether the press
        /// went anywhere.
        /// </summary>
        private static bool TryClickBackButtonFallback()
        {
            if (IsNull(_buttonType)) return false;

            // Looked up once before the loop; when the field is absent, the enabled check is
            // skipped and every active button counts.
            var enabledField = _buttonType.GetField("Enabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(_buttonType))
            {
                var btn = obj as Component;
                if (IsNull(btn) || IsDestroyed(btn) || !btn.gameObject.activeInHierarchy) continue;
                // Skip buttons the game has disabled so a greyed-out back button is never pressed.
                if (NotNull(enabledField) && !(bool)enabledField.GetValue(btn)) continue;

                // The back button's GameObject name contains "b01"
                if (btn.gameObject.name.ToLower().Contains("b01"))
                {
                    // Only the first matching button in FindObjectsOfType order is clicked, so
                    // with several "b01" buttons the one chosen is not fixed.
                    ClickGameButton(btn);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null rather than an empty string when no name can be found, so callers can fall
        /// back with a single IsNullOrEmpty check.
        /// </summary>
        private static string GetButtonReadableName(Component btn)
        {
            if (IsNull(btn) || IsDestroyed(btn)) return null;

            // A mapped name for the GameObject takes priority over whatever text the button shows.
            string mappedName = GetButtonReadableName(btn.gameObject.name);
            if (!string.IsNullOrEmpty(mappedName)) return mappedName;

            // Fall back to the button's own text
            string rawText = GetSelectionButtonRawText(btn);
            if (string.IsNullOrEmpty(rawText)) return null;

            // If decoding yields nothing, the raw text is spoken as is rather than being dropped.
            string text = DecodeTextCharByChar(rawText);
            if (string.IsNullOrEmpty(text))
            {
                text = rawText;
            }

            // Line breaks become spaces so a label on two lines is read as one phrase; text that
            // is only whitespace ends up empty and returns null.
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (!string.IsNullOrEmpty(text)) return text;
            return null;
        }

        private static void ReadButton()
        {
            if (_currentIndex < 0 || _currentIndex >= _buttons.Count) return;

            var btn = _buttons[_currentIndex];
            if (IsNull(btn)) return;

            // Try to get descriptive name from button text object
            string btnName = GetButtonReadableName(btn);

            // If no descriptive name, use the GameObject name
            if (string.IsNullOrEmpty(btnName))
            {
                btnName = btn.gameObject.name;
            }

            // The position is 1-based for the listener, so index 0 of 5 is spoken as "1/5".
            TolkWrapper.Output($"{btnName}, {_currentIndex + 1}/{_buttons.Count}");
        }

        /// <summary>
        /// Tries three click paths in order: a direct click while a Dialog is open, then
        /// KeyInput.Submit, then the button's OnClicked delegate.
        /// </summary>
        private static void ClickButton()
        {
            if (_currentIndex < 0 || _currentIndex >= _buttons.Count)
            {
                Log.LogWarning("ClickButton: Invalid index");
                return;
            }

            if (IsNull(_buttonType))
            {
                Log.LogWarning("ClickButton: buttonType is null");
                return;
            }

            var btn = _buttons[_currentIndex];
            if (IsNull(btn))
            {
                Log.LogWarning("ClickButton: button is null");
                return;
            }

            try
            {
                // Get KeyInput type
                Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");

                if (NotNull(keyInputType))
                {
                    bool dialogActive = false;

                    // Check Dialog
                    Type dialogType = Type.GetType("Dialog, Assembly-CSharp");
                    if (NotNull(dialogType))
                    {
                        var dialog = UnityEngine.Object.FindObjectOfType(dialogType) as Component;
                        // A Dialog component that exists but is inactive does not count as open.
                        dialogActive = NotNull(dialog) && dialog.gameObject.activeInHierarchy;
                    }

                    if (dialogActive && NotNull(btn))
                    {
                        // Lock game input and unlock it again shortly afterwards.
                        try
                        {
                            var allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                            if (NotNull(allLockField))
                            {
                                // AllLock is set before the click so the game's own input handling
                                // cannot also act on the same Enter press; _unlockInputTime lets
                                // the lock be lifted 0.2 s later, for example at Time.time 10.0 it
                                // is released at 10.2.
                                allLockField.SetValue(null, true);
                                _unlockInputTime = Time.time + 0.2f;
                            }
                        }
                        catch { }

                        ClickGameButton(btn);
                        return;
                    }

                    // No dialog: let the game handle the press through KeyInput.Submit
                    var submitMethod = keyInputType.GetMethod("Submit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (NotNull(submitMethod))
                    {
                        try
                        {
                            // Submit acts on whatever the game itself has selected, not on btn;
                            // the return skips the OnClicked fallback so the press is never
                            // handled twice.
                            submitMethod.Invoke(null, new object[0]);
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Throttled to one entry every 5 seconds so a repeating failure does
                            // not flood the log; on failure it falls through to OnClicked.
                            LogErrorThrottled("keyinput_submit", $"KeyInput.Submit failed: {ex.Message}", 5f);
                        }
                    }
                }

                // Fallback: invoke OnClicked directly
                // Reached when KeyInput is missing, when it has no Submit method, or when Submit
                // threw.
                var onClickedField = _buttonType.GetField("OnClicked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (IsNull(onClickedField)) return;

                var onClicked = onClickedField.GetValue(btn);
                if (!IsNull(onClicked))
                {
                    var invokeMethod = onClicked.GetType().GetMethod("Invoke");
                    if (!IsNull(invokeMethod))
                    {
                        // Calls the delegate's own Invoke with no arguments, so it only works if
                        // OnClicked takes no parameters.
                        invokeMethod.Invoke(onClicked, new object[] { });
                    }
                }
            }
            catch (Exception ex)
            {
                LogErrorThrottled("click_error", $"Click error: {ex.Message}\n{ex.StackTrace}", 5f);
            }
        }

        // ==================== Core: start, per-frame update and shared helpers ====================

        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MenuNavigator");

        /// <summary>
        /// Minimum seconds between two handled presses of the same key on the options screen.
        /// </summary>
        private const float KEY_DEBOUNCE_TIME = 0.1f;

        /// <summary>
        /// The script command that shows a SpriteStudio card in a bust slot, written as
        /// "SetSpriteStudio(slot, id, ...)"; date cards use slot 8.
        /// </summary>
        private const string DateCardCommandPrefix = "SetSpriteStudio";

        /// <summary>
        /// The game's button component type, resolved by name in Initialize. Every scan and click
        /// reads its fields, so nothing can be listed or clicked while it is null.
        /// </summary>
        private static Type _buttonType = null;

        public static void Initialize()
        {
            _buttonType = Type.GetType("GameButton, Assembly-CSharp");
            if (IsNull(_buttonType))
            {
                Log.LogWarning("Button type GameButton not found; menus cannot be listed.");
            }
            _initialized = true;
            _firstUpdate = true;
            LogVerbose("MenuNavigator initialized.");
        }

        /// <summary>
        /// Called from Main.Update every frame. The active screen's own handler gets the keys; the
        /// generic button list only takes what no screen handler claims.
        /// </summary>
        public static void DoUpdate()
        {
            if (!_initialized) return;

            // A second call in the same frame would handle the same key press twice.
            int frame = Time.frameCount;
            if (frame == _lastProcessedFrame) return;
            _lastProcessedFrame = frame;
            float now = Time.time;
            _lastUpdateTime = now;

            if (_lastEnterFrame != frame) _enterHandledThisFrame = false;
            if (_lastEscFrame != frame) _escHandledThisFrame = false;
            _escPressedThisFrame = Input.GetKeyDown(KeyCode.Escape);
            if (_escPressedThisFrame) _escPressedFrame = frame;

            try
            {
                string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

                // The language is read again on every scene change, so a choice made on the
                // language screen takes effect on the next screen.
                if (_firstUpdate || !_languageDetected || sceneName != _lastSceneName)
                {
                    _firstUpdate = false;
                    DetectGameLanguage();
                }

                // The lock taken around a dialog click is lifted once its time has passed.
                if (_unlockInputTime > 0f && now >= _unlockInputTime)
                {
                    _unlockInputTime = 0f;
                    SetKeyInputAllLock(false);
                }

                // Buttons are rescanned at once on a scene change and then twice a second.
                if (sceneName != _lastSceneName || now - _lastScanTime >= 0.5f)
                {
                    _lastScanTime = now;
                    ScanButtons();
                }

                ProcessPendingMenuActionStateRead();
                if (sceneName == "MainScene")
                {
                    ProcessMainSceneDateCardAnnounce();
                }
                HandleBacklogSceneInput();

                if (IsChartDetailSceneActive())
                {
                    HandleChartDetailSceneInput();
                }
                else if (IsSaveLoadSceneActive())
                {
                    HandleSaveLoadSceneInput();
                }
                else if (sceneName == "OptionScene")
                {
                    HandleOptionSceneInput();
                }
                else if (sceneName == "KeylistScene")
                {
                    HandleKeylistSceneInput();
                }
                else if (sceneName == "MainScene" && IsMenuUIActive())
                {
                    HandleMenuUIInput();
                }
                else
                {
                    if (sceneName == "MainScene")
                    {
                        CheckForSelectionChoices();
                    }

                    if (sceneName == "MainScene" && _isSelectionActive)
                    {
                        HandleSelectionInput();
                    }
                    else if (sceneName == "ExtraScene" && _escPressedThisFrame && !_escHandledThisFrame)
                    {
                        HandleExtraSceneEsc();
                    }
                    else
                    {
                        HandleButtonListInput(sceneName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogErrorThrottled("do_update", "DoUpdate error: " + ex.Message, 5f);
            }
        }

        /// <summary>
        /// Arrows move through _buttons with wrap-around and speak the new button; Enter clicks it
        /// unless another handler took Enter this frame.
        /// </summary>
        private static void HandleButtonListInput(string sceneName)
        {
            if (_buttons.Count == 0) return;

            int step = 0;
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow)) step = -1;
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow)) step = 1;

            if (step != 0)
            {
                _currentIndex = (Math.Max(_currentIndex, 0) + step + _buttons.Count) % _buttons.Count;
                if (sceneName == "ChartSelectScene") ReadChartButton();
                else ReadButton();
            }
            else if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && !_enterHandledThisFrame)
            {
                _enterHandledThisFrame = true;
                _lastEnterFrame = Time.frameCount;
                ClickButton();
            }
        }

        /// <summary>
        /// Key list screen: the list is built once per visit, Up/Down move with wrap-around, Enter
        /// opens the key in the game and reads its body shortly after, Escape presses the back
        /// button.
        /// </summary>
        private static void HandleKeylistSceneInput()
        {
            if (!_keylistInitialized)
            {
                InitializeKeylistScene();
            }

            // The body is read after a short delay so the game's own screen change comes first.
            if (_pendingKeylistBody != null && Time.time >= _pendingKeylistBodyTime)
            {
                string body = _pendingKeylistBody;
                _pendingKeylistBody = null;
                TolkWrapper.Output(body, true);
            }

            int count = _keylistButtons.Count;
            if (count == 0) return;

            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                _keylistIndex = (_keylistIndex - 1 + count) % count;
                ReadKeylistItem();
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                _keylistIndex = (_keylistIndex + 1) % count;
                ReadKeylistItem();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                _enterHandledThisFrame = true;
                _lastEnterFrame = Time.frameCount;

                Component btn = _keylistButtons[_keylistIndex];
                if (NotNull(btn) && !IsDestroyed(btn))
                {
                    ClickGameButton(btn);
                }

                // Locked keys have an empty body, so nothing is read for them.
                string keyBody = _keylistIndex < _keylistBodies.Count ? _keylistBodies[_keylistIndex] : "";
                if (!string.IsNullOrEmpty(keyBody))
                {
                    _pendingKeylistBody = keyBody;
                    _pendingKeylistBodyTime = Time.time + 0.3f;
                }
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                _escHandledThisFrame = true;
                _lastEscFrame = Time.frameCount;
                if (!TryClickBackButtonFallback())
                {
                    LogErrorThrottled("keylist_esc", "KeylistScene ESC back button not found.", 5f);
                }
            }
        }

        /// <summary>
        /// Sets _isChinese and _isJapanese from GameInitialize.Lang. The Chinese patch replaces
        /// the English text, so it counts as Chinese whatever the game reports.
        /// </summary>
        private static void DetectGameLanguage()
        {
            _languageDetected = true;
            string lang = "";
            try
            {
                Type gameInitType = Type.GetType("GameInitialize, Assembly-CSharp");
                FieldInfo langField = NotNull(gameInitType) ? gameInitType.GetField("Lang", BindingFlags.Public | BindingFlags.Static) : null;
                object langValue = NotNull(langField) ? langField.GetValue(null) : null;
                if (NotNull(langValue)) lang = langValue.ToString().ToLowerInvariant();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("detect_language", "DetectGameLanguage error: " + ex.Message, 30f);
            }

            _isChinese = lang.StartsWith("zh") || IsChinesePatchInstalled();
            _isJapanese = !_isChinese && (lang.StartsWith("ja") || lang.StartsWith("jp"));
        }

        /// <summary>
        /// The spoken name of an option row, from its opt_sys_l*, opt_sou_l* or opt_cha_l* child.
        /// A row without one is spoken by its object name.
        /// </summary>
        private static string GetOptionLabel(Component optionRow)
        {
            string label = GetLabelNameFromOptionRow(optionRow);
            if (string.IsNullOrEmpty(label))
            {
                return IsNull(optionRow) ? "" : optionRow.gameObject.name;
            }

            switch (label)
            {
                case "opt_sys_l02": return L("Secret", "秘密", "シークレット");
                case "opt_sys_l03": return L("Text Speed", "文字速度", "テキスト速度");
                case "opt_sys_l04": return L("Auto Speed", "自动速度", "オート速度");
                case "opt_sys_l05": return L("Horror Effects", "恐怖演出", "ホラー演出");
                case "opt_sys_l06": return L("Skip All", "全部快进", "全てスキップ");
                case "opt_sys_l07": return L("Text Box Opacity", "文本框透明度", "テキストボックス透明度");
                case "opt_sys_l08": return L("Hide Buttons", "隐藏按钮", "ボタン非表示");
                case "opt_sys_l14": return L("Reset Settings", "初始化设置", "設定を初期化");
                case "opt_sys_l17": return L("All Voices", "全部语音", "全ボイス");
                case "opt_sys_l22": return L("Unlock All", "全部解锁", "全て解放");
                case "opt_sys_l24": return L("Full Screen", "全屏", "フルスクリーン");
                case "opt_sou_l02": return L("BGM Volume", "背景音乐音量", "BGM音量");
                case "opt_sou_l03": return L("Sound Effect Volume", "音效音量", "効果音音量");
                case "opt_sou_l15": return L("System Sound", "系统音效", "システム音");
                case "opt_sou_l16": return L("Ruby Text", "注音", "ルビ");
            }

            int voiceRow;
            if (label.StartsWith("opt_cha_l") && int.TryParse(label.Substring(9), out voiceRow))
            {
                // The last character row holds every remaining voice.
                if (voiceRow == 18) return L("Other Voices", "其他语音", "その他のボイス");
                return L("Character Voice ", "角色语音 ", "キャラクターボイス ") + voiceRow;
            }
            return label;
        }

        /// <summary>
        /// Verbose-only dump of a hierarchy, one object per line, indented by depth.
        /// </summary>
        private static void LogChildren(Transform parent, int depth, int maxDepth)
        {
            if (!Main.VerboseLoggingEnabled || IsNull(parent) || depth > maxDepth) return;

            LogVerbose(new string(' ', depth * 2) + parent.name + (parent.gameObject.activeInHierarchy ? "" : " (inactive)"));
            for (int i = 0; i < parent.childCount; i++)
            {
                LogChildren(parent.GetChild(i), depth + 1, maxDepth);
            }
        }

        private static void LogVerbose(string message)
        {
            if (Main.VerboseLoggingEnabled)
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>
        /// Logs an error at most once per interval (seconds of real time) for each key.
        /// </summary>
        private static void LogErrorThrottled(string key, string message, float interval)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            if (_throttledLogTimes.TryGetValue(key, out last) && now - last < interval) return;

            _throttledLogTimes[key] = now;
            Log.LogError(message);
        }

        /// <summary>
        /// True for a null reference and for a destroyed Unity object, which only compares equal
        /// to null through Unity's own operator.
        /// </summary>
        private static bool IsNull(object obj)
        {
            UnityEngine.Object unityObj = obj as UnityEngine.Object;
            return obj == null || (!ReferenceEquals(unityObj, null) && unityObj == null);
        }

        private static bool NotNull(object obj)
        {
            return !IsNull(obj);
        }

        private static bool IsDestroyed(UnityEngine.Object obj)
        {
            return obj == null;
        }
    }
}
