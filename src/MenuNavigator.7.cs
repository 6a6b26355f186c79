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
        private static bool _loggedMethods = false;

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

            var btnCheck = _buttons[_currentIndex];
            if (IsNull(btnCheck)) return;

            // Try to get descriptive name from button text object
            string btnName = GetButtonReadableName(btnCheck);

            // If no descriptive name, use the GameObject name
            if (string.IsNullOrEmpty(btnName))
            {
                btnName = btnCheck.gameObject.name;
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
                var buttonType = _buttonType;
                // Reached when KeyInput is missing, when it has no Submit method, or when Submit
                // threw.
                var onClickedField = buttonType.GetField("OnClicked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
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
    }
}
