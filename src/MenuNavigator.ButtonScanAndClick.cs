/*
 * Finds the game's clickable buttons for the current scene through reflection, gives them spoken
 * names, and presses them by calling whichever handler the button object carries. ScanButtons is
 * the entry point. When the active scene changes it resets per-scene state. It hands chart
 * selection to ScanChartSelectButtons, and otherwise fills the shared _buttons list, sorts it, and
 * announces the first entry whenever the list's count changes. Option rows are read back from the
 * SaveData Common object; _saveDataType and _commonField are resolved once and cached for all
 * three readers. The Esc path looks up a scene's ShortcutCancel button and presses it through the
 * same ClickGameButton.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RagingLoopAccessibility.Core
{
    public static partial class MenuNavigator
    {
        /// <summary>
        /// Reads a bool field of SaveData.Common by name. It returns true only when the field
        /// exists and holds a boxed true. A missing type, field or object, a value of another type,
        /// or any exception all give false. Unlike GetSaveDataValue, it also finds non-public
        /// fields.
        /// </summary>
        private static bool GetSaveDataCommonBool(string fieldName)
        {
            try
            {
                // The SaveData type and its static Common field are looked up once and cached in
                // shared fields. Later calls from this method, GetSaveDataValue or
                // GetRealValueIndex then skip the lookup.
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return false;

                if (IsNull(_commonField))
                    _commonField = _saveDataType.GetField("Common", BindingFlags.Public | BindingFlags.Static);
                if (IsNull(_commonField))
                    return false;

                // Common is static, so GetValue takes null as the instance. The object it returns
                // can still be null, and that is checked before any field is read.
                var common = _commonField.GetValue(null);
                if (IsNull(common))
                    return false;

                var field = common.GetType().GetField(fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (IsNull(field))
                    return false;

                var raw = field.GetValue(common);
                // The type test comes first, so a field of another type, such as an int, gives
                // false instead of a cast exception.
                return raw is bool && (bool)raw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps an option row to the SaveData field behind it. It scans the row's children in order
        /// and returns on the first child whose name is one of five known labels. A null row, a row
        /// with none of them, or a failure during the scan gives the sentinel "Unknown", which
        /// GetSaveDataValue treats as unreadable.
        /// </summary>
        private static string GetSettingFieldName(Component optionRow)
        {
            if (IsNull(optionRow)) return "Unknown";

            try
            {
                for (int i = 0; i < optionRow.transform.childCount; i++)
                {
                    var child = optionRow.transform.GetChild(i);
                    if (IsNull(child)) continue;
                    switch (child.name)
                    {
                        case "opt_sys_l03":
                            return "MessageSpeed";
                        case "opt_sys_l04":
                            return "AutoSpeed";
                        case "opt_sys_l07":
                            return "Opacity";
                        case "opt_sou_l02":
                            return "BgmVolume";
                        case "opt_sou_l03":
                            return "SeVolume";
                    }
                }
            }
            catch { }

            return "Unknown";
        }

        /// <summary>
        /// Returns the named Common field as text; for example, an int field holding 3 becomes "3".
        /// The failure results are kept distinct: "unknown" for a blank or "Unknown" name or
        /// anything missing, "null" when the field holds null, and "error" when reflection throws.
        /// Only public instance fields are searched.
        /// </summary>
        private static string GetSaveDataValue(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || fieldName == "Unknown")
                return "unknown";

            try
            {
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return "unknown";

                if (IsNull(_commonField))
                    _commonField = _saveDataType.GetField("Common", BindingFlags.Public | BindingFlags.Static);
                if (IsNull(_commonField))
                    return "unknown";

                var common = _commonField.GetValue(null);
                if (IsNull(common))
                    return "unknown";

                var field = common.GetType().GetField(fieldName,
                    BindingFlags.Public | BindingFlags.Instance);
                if (IsNull(field))
                    return "unknown";

                var val = field.GetValue(common);
                return NotNull(val) ? val.ToString() : "null";
            }
            catch
            {
                return "error";
            }
        }

        /// <summary>
        /// Works out which of five steps, 0 to 4, an option row shows by reading the saved value
        /// behind it. The row's first child whose name starts with the system, sound or character
        /// prefix picks the setting. Every path clamps the result to 0..4. It returns 0 when the
        /// row, its children, SaveData or the field cannot be read.
        /// </summary>
        private static int GetRealValueIndex(Component optionRow)
        {
            if (IsNull(optionRow)) return 0;
            try
            {
                // Reading gameObject is wrapped so that an exception from a torn-down row returns
                // 0 instead of escaping.
                if (IsNull(optionRow.gameObject)) return 0;
            }
            catch { return 0; }

            string settingName = null;
            try
            {
                for (int i = 0; i < optionRow.transform.childCount; i++)
                {
                    var child = optionRow.transform.GetChild(i);
                    if (IsNull(child)) continue;
                    string childName = child.name;
                    // Only the first matching child counts, so a row with several labelled
                    // children is identified by the earliest one in hierarchy order.
                    if (childName.StartsWith("opt_sys_l") || childName.StartsWith("opt_sou_l") || childName.StartsWith("opt_cha_l"))
                    {
                        settingName = childName;
                        break;
                    }
                }
            }
            catch { return 0; }

            if (IsNull(settingName)) return 0;

            if (IsNull(_saveDataType))
                _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
            if (IsNull(_saveDataType)) return 0;

            if (IsNull(_commonField))
                _commonField = _saveDataType.GetField("Common", BindingFlags.Public | BindingFlags.Static);
            if (IsNull(_commonField)) return 0;

            var common = _commonField.GetValue(null);
            if (IsNull(common)) return 0;

            // These three record what the switch chose: a named field, whether its stored scale
            // runs backwards, or a slot in the per-character voice list. A prefixed label the
            // switch does not list leaves fieldName null and characterIndex at -1, which ends in
            // 0.
            string fieldName = null;
            bool inverted = false;
            int characterIndex = -1;

            switch (settingName)
            {
                case "opt_sys_l03": // Message speed (inverted)
                    fieldName = "MessageSpeed";
                    inverted = true;
                    break;
                case "opt_sys_l04": // Auto speed (inverted)
                    fieldName = "AutoSpeed";
                    inverted = true;
                    break;
                case "opt_sys_l17": // Voice volume of the first character
                    // This row returns straight from the switch with
                    // GetFirstCharacterVoiceVolume's level clamped to 0..4. For example, a level
                    // of 7 reads as 4 and -1 reads as 0.
                    int voiceAllLevel = GetFirstCharacterVoiceVolume();
                    if (voiceAllLevel < 0) voiceAllLevel = 0;
                    if (voiceAllLevel > 4) voiceAllLevel = 4;
                    return voiceAllLevel;
                case "opt_sys_l07": // Opacity
                    fieldName = "Opacity";
                    inverted = false;
                    break;
                case "opt_sou_l02": // BGM volume
                    fieldName = "BgmVolume";
                    inverted = false;
                    break;
                case "opt_sou_l03": // SE volume
                    fieldName = "SeVolume";
                    inverted = false;
                    break;
                // Each character label selects a fixed slot in the VoiceVolume list. The slots are
                // not in label order, so this table is the only link between a row and the slot it
                // reads.
                case "opt_cha_l01": characterIndex = 1; break;
                case "opt_cha_l02": characterIndex = 16; break;
                case "opt_cha_l03": characterIndex = 17; break;
                case "opt_cha_l04": characterIndex = 10; break;
                case "opt_cha_l05": characterIndex = 9; break;
                case "opt_cha_l06": characterIndex = 6; break;
                case "opt_cha_l07": characterIndex = 7; break;
                case "opt_cha_l08": characterIndex = 8; break;
                case "opt_cha_l09": characterIndex = 4; break;
                case "opt_cha_l10": characterIndex = 11; break;
                case "opt_cha_l11": characterIndex = 13; break;
                case "opt_cha_l12": characterIndex = 15; break;
                case "opt_cha_l13": characterIndex = 2; break;
                case "opt_cha_l14": characterIndex = 5; break;
                case "opt_cha_l15": characterIndex = 12; break;
                case "opt_cha_l16": characterIndex = 14; break;
                case "opt_cha_l17": characterIndex = 3; break;
                case "opt_cha_l18": characterIndex = 0; break;
            }

            int rawVal = 0;
            if (characterIndex >= 0)
            {
                try
                {
                    // VoiceVolume is read through its Item indexer property, so its concrete list
                    // type need not be known here. The element is cast to int.
                    var voiceVolumeField = common.GetType().GetField("VoiceVolume", BindingFlags.Public | BindingFlags.Instance);
                    if (NotNull(voiceVolumeField))
                    {
                        var voiceVolume = voiceVolumeField.GetValue(common);
                        if (NotNull(voiceVolume))
                        {
                            var itemProp = voiceVolume.GetType().GetProperty("Item");
                            if (NotNull(itemProp))
                            {
                                try
                                {
                                    // If the indexer throws, for example for an index past the end
                                    // of the list, the level falls back to 2, the middle step. The
                                    // outer catch does the same. A missing field, null list or
                                    // null element instead leaves it at 0.
                                    var valObj = itemProp.GetValue(voiceVolume, new object[] { characterIndex });
                                    if (NotNull(valObj))
                                        rawVal = (int)valObj;
                                }
                                catch { rawVal = 2; }
                            }
                        }
                    }
                }
                catch { rawVal = 2; }

                // The stored voice level is clamped like the others; for example, a stored 5 reads
                // as step 4.
                int clampedIndex = rawVal;
                if (clampedIndex < 0) clampedIndex = 0;
                if (clampedIndex > 4) clampedIndex = 4;
                
                return clampedIndex;
            }

            if (IsNull(fieldName)) return 0;

            var field = common.GetType().GetField(fieldName,
                BindingFlags.Public | BindingFlags.Instance);
            if (IsNull(field)) return 0;

            var rawObj = field.GetValue(common);
            if (IsNull(rawObj)) return 0;

            rawVal = (int)rawObj;
            // Speed settings are stored on a reversed scale, so the step is 4 minus the stored
            // value. A stored 1 reads as step 3 and a stored 0 as step 4. A result outside 0..4,
            // such as 4 - 6 = -2, is clamped to 0.
            int finalIndex = inverted ? 4 - rawVal : rawVal;
            if (finalIndex < 0) finalIndex = 0;
            if (finalIndex > 4) finalIndex = 4;

            return finalIndex;
        }

        /// <summary>
        /// Presses a game button without real input by trying its handlers in a fixed order and
        /// stopping at the first that is set. The order is an ActionTarget object plus ActionMethod
        /// name, then the OnPressed and OnReleased delegates, then OnClicked, then CenterkeyTask.
        /// Only OnClicked's exceptions are caught and logged. If nothing is found, a warning names
        /// the button.
        /// </summary>
        private static void ClickGameButton(Component btn)
        {
            if (IsNull(btn)) return;

            // ActionTarget + ActionMethod fields
            var actionTargetField = _buttonType.GetField("ActionTarget",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var actionMethodField = _buttonType.GetField("ActionMethod",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (NotNull(actionTargetField) && NotNull(actionMethodField))
            {
                var targetObj = actionTargetField.GetValue(btn);
                var target = targetObj as GameObject;
                var methodName = actionMethodField.GetValue(btn) as string;
                if (NotNull(target) && !string.IsNullOrEmpty(methodName))
                {
                    // SendMessage calls the named method on every script attached to the target
                    // object. DontRequireReceiver keeps Unity from raising an error when no script
                    // defines that method.
                    target.SendMessage(methodName, SendMessageOptions.DontRequireReceiver);
                    return;
                }
            }

            // OnPressed and OnReleased delegates
            var pressedField = _buttonType.GetField("OnPressed",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var releasedField = _buttonType.GetField("OnReleased",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // invoked records whether either delegate ran. When both are set, both fire in one
            // call, pressed before released.
            bool invoked = false;

            if (NotNull(pressedField))
            {
                var del = pressedField.GetValue(btn) as Delegate;
                if (NotNull(del))
                {
                    // DynamicInvoke runs every handler added to a multicast delegate.
                    del.DynamicInvoke();
                    invoked = true;
                }
            }

            if (NotNull(releasedField))
            {
                var del = releasedField.GetValue(btn) as Delegate;
                if (NotNull(del))
                {
                    del.DynamicInvoke();
                    invoked = true;
                }
            }

            // OnPressed or OnReleased, or both, end the search, so OnClicked does not fire as well.
            if (invoked) return;

            // Fallback: OnClicked
            var clickedField = _buttonType.GetField("OnClicked",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (NotNull(clickedField))
            {
                var del = clickedField.GetValue(btn) as Delegate;
                if (NotNull(del))
                {
                    // OnClicked runs only when its Method resolves. An exception from the handler
                    // is passed to LogErrorThrottled under a key built from the button's object
                    // name, so repeats for the same button share one key.
                    var method = del.Method;
                    if (NotNull(method))
                    {
                        try
                        {
                            del.DynamicInvoke();
                        }
                        catch (Exception ex)
                        {
                            LogErrorThrottled("onclick_exception_" + btn.gameObject.name,
                                "OnClicked exception for " + btn.gameObject.name + ": " + ex.Message,
                                5f);
                        }
                        return;
                    }
                }
            }

            // Fallback: CenterkeyTask
            var centerField = _buttonType.GetField("CenterkeyTask",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (NotNull(centerField))
            {
                var del = centerField.GetValue(btn) as Delegate;
                if (NotNull(del))
                {
                    del.DynamicInvoke();
                    return;
                }
            }

            // Reached only when none of the handler fields gave a usable target or delegate.
            Log.LogWarning($"Could not click {btn.gameObject.name}");
        }

        /// <summary>
        /// Returns the button's caption. The Text field must hold a GameObject that has a TextMesh
        /// with non-empty text, and that text goes through DecodeTextCharByChar. Any missing link
        /// gives null, which lets callers fall back to another name.
        /// </summary>
        private static string GetButtonTextTitle(Component btn)
        {
            if (IsNull(btn) || IsNull(_buttonType)) return null;
            var textField = _buttonType.GetField("Text", BindingFlags.Public | BindingFlags.Instance);
            if (IsNull(textField)) return null;
            var textObj = textField.GetValue(btn);
            var textGo = textObj as GameObject;
            if (IsNull(textGo)) return null;

            var tm = textGo.GetComponent<TextMesh>();
            if (NotNull(tm) && !string.IsNullOrEmpty(tm.text))
            {
                return DecodeTextCharByChar(tm.text);
            }
            return null;
        }

        /// <summary>
        /// Builds the navigation list for the chapter chart screen from the scene's own buttonList,
        /// keeping that list's order instead of sorting by position. If the scene, the field or a
        /// non-empty list is missing, it returns before clearing, so the previous _buttons stay in
        /// place.
        /// </summary>
        private static void ScanChartSelectButtons()
        {
            var sceneType = Type.GetType("ChartSelectScene, Assembly-CSharp");
            if (IsNull(sceneType))
            {
                return;
            }

            var scene = UnityEngine.Object.FindObjectOfType(sceneType);
            if (IsNull(scene))
            {
                return;
            }

            var buttonListField = sceneType.GetField("buttonList",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (IsNull(buttonListField))
            {
                return;
            }

            // Casting to the non-generic IList lets the list be walked without knowing its element
            // type. Entries that are not Components are skipped below.
            var buttonListObj = buttonListField.GetValue(scene) as System.Collections.IList;
            if (IsNull(buttonListObj) || buttonListObj.Count == 0)
            {
                return;
            }

            _buttons.Clear();
            _chartButtonTitles.Clear();
            // idx only advances for accepted buttons, so a title stored under key n belongs to
            // _buttons[n] even when destroyed or non-component entries were skipped. Buttons
            // without a caption get no key.
            int idx = 0;
            foreach (var btnRaw in buttonListObj)
            {
                var btn = btnRaw as Component;
                if (NotNull(btn) && !IsDestroyed(btn))
                {
                    _buttons.Add(btn);
                    string title = GetButtonTextTitle(btn);
                    if (!string.IsNullOrEmpty(title))
                    {
                        _chartButtonTitles[idx] = title;
                    }
                    idx++;
                }
            }

            // Announcement happens only when the count changes, so repeated scans of the same
            // chapters neither reset the cursor nor repeat speech. _lastButtonCount is -1 after a
            // scene change, so the first scan there always speaks.
            if (_buttons.Count != _lastButtonCount)
            {
                _lastButtonCount = _buttons.Count;

                if (_buttons.Count > 0)
                {
                    _currentIndex = 0;
                    ReadChartButton();
                }
            }
        }

        /// <summary>
        /// Speaks the chart button under the cursor with its position. For example, index 2 of 8
        /// buttons with the title "Prologue" becomes "Prologue, 3/8". Without a stored title, a
        /// chapter label built from index + 1 stands in. A cursor outside the list says nothing.
        /// </summary>
        private static void ReadChartButton()
        {
            if (_currentIndex >= 0 && _currentIndex < _buttons.Count)
            {
                string name;
                if (!_chartButtonTitles.TryGetValue(_currentIndex, out name) || string.IsNullOrEmpty(name))
                {
                    name = L("Chapter ", "章节 ", "チャプター ") + (_currentIndex + 1);
                }
                string text = name + ", " + (_currentIndex + 1) + "/" + _buttons.Count;
                TolkWrapper.Output(text, true);
            }
        }

        /// <summary>
        /// Rebuilds _buttons for the active scene. Scene-change bookkeeping runs first, so every
        /// branch below sees reset state. Chart selection and several special screens return early.
        /// Other scenes collect either a visible dialog's buttons or every enabled, named button
        /// sorted by position.
        /// </summary>
        private static void ScanButtons()
        {
            var activeScene = SceneManager.GetActiveScene();
            string sceneName = activeScene.name;

            // On entering a new scene, the count is set to -1 so the next scan always counts as a
            // change, and the option-scan and key-list flags are cleared. Leaving the option or
            // main scene tears down their state. Entering any scene other than the save/load scene
            // resets the save/load state.
            if (!string.Equals(sceneName, _lastSceneName))
            {
                string oldScene = _lastSceneName;
                _lastSceneName = sceneName;
                _lastButtonCount = -1;
                _optionSceneScanned = false;
                _optionIndex = -1;
                _keylistInitialized = false;
                if (oldScene == "OptionScene" && sceneName != "OptionScene")
                {
                    ReleaseOptionSceneNativeInputLock();
                }
                if (oldScene == "MainScene" && sceneName != "MainScene")
                    ResetMainSceneDateCardState();
                if (sceneName != "SaveLoadScene")
                    ResetSaveLoadScene();
            }

            if (sceneName == "ChartSelectScene")
            {
                ScanChartSelectButtons();
                return;
            }

            // Save/load, the key list, chart detail, the main scene while its menu UI exists, and
            // the backlog all clear the list and stop, so no generic buttons are collected or
            // announced there.
            if (IsSaveLoadSceneActive())
            {
                _buttons.Clear();
                return;
            }

            if (sceneName == "KeylistScene")
            {
                _buttons.Clear();
                return;
            }

            if (IsChartDetailSceneActive())
            {
                _buttons.Clear();
                return;
            }

            if (sceneName == "MainScene" && IsMenuUIExists())
            {
                _buttons.Clear();
                return;
            }

            if (sceneName == "BacklogScene")
            {
                _buttons.Clear();
                return;
            }

            // The list is cleared before the _buttonType check, so without that type it ends empty
            // instead of holding the previous scene's buttons.
            _buttons.Clear();

            if (IsNull(_buttonType))
                return;

            // Announcement and option row discovery for OptionScene on activation
            if (sceneName == "OptionScene")
            {
                // _lastButtonCount is still -1 only on the first scan after entering, so the help
                // text is spoken once per visit. _pendingRescanTime is set half a second ahead,
                // and the cached option rows are dropped.
                if (_lastButtonCount == -1)
                {
                    TolkWrapper.Output(L(
                        "Settings. Tab to switch category, Up/Down to select, Left/Right to adjust, ESC to go back.",
                        "设置界面。Tab切换分类，上下选择项目，左右调整值，ESC返回。",
                        "設定。Tabでカテゴリ切替、上下で選択、左右で値調整、ESCで戻る。"), true);
                    _pendingRescanTime = Time.time + 0.5f;
                    _optionButtons.Clear();
                }
                if (!_optionSceneScanned)
                {
                    // The flag is set before the lookup, so the row scan and hierarchy dump run
                    // once per visit even when nothing is found. Rows come from the scene's
                    // DummyButton list through its Count and Item members, capped at 20. A row
                    // that fails to read is skipped, and the scene instance and type are kept in
                    // shared fields.
                    _optionSceneScanned = true;
                    var optType = Type.GetType("OptionScene, Assembly-CSharp");
                    if (NotNull(optType))
                    {
                        var optObj = UnityEngine.Object.FindObjectOfType(optType);
                        if (NotNull(optObj))
                        {
                            var dummyButtonField = optType.GetField("DummyButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            if (NotNull(dummyButtonField))
                            {
                                var dummyListObj = dummyButtonField.GetValue(optObj);
                                if (NotNull(dummyListObj))
                                {
                                    var countProp = dummyListObj.GetType().GetProperty("Count");
                                    var itemProp = dummyListObj.GetType().GetProperty("Item");
                                    if (NotNull(countProp))
                                    {
                                        int count = (int)countProp.GetValue(dummyListObj, null);
                                        _optionButtons.Clear();
                                        _optionSceneInstance = optObj;
                                        _optionSceneType = optType;
                                        for (int i = 0; i < count && i < 20; i++)
                                        {
                                            try
                                            {
                                                var item = itemProp.GetValue(dummyListObj, new object[] { i });
                                                var comp = item as Component;
                                                if (NotNull(comp))
                                                {
                                                    _optionButtons.Add(comp);
                                                    GetOptionLabel(comp);
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Dump the scene hierarchy for debugging
                    var allGos = UnityEngine.Object.FindObjectsOfType<GameObject>();
                    // Each active root object's subtree is passed to LogChildren for the debug
                    // dump.
                    foreach (var go in allGos)
                    {
                        if (go.activeInHierarchy && IsNull(go.transform.parent))
                        {
                            LogChildren(go.transform, 1, 3);
                        }
                    }
                }
            }

            // A visible Dialog takes over: only its No and Yes buttons are listed, No first, and
            // the general search and sorting below are skipped.
            bool dialogHandled = false;
            var dialogType = Type.GetType("Dialog, Assembly-CSharp");
            if (NotNull(dialogType))
            {
                var dialog = UnityEngine.Object.FindObjectOfType(dialogType);
                var dialogComp = dialog as Component;
                if (NotNull(dialogComp) && dialogComp.gameObject.activeInHierarchy)
                {
                    dialogHandled = true;
                    var yesField = dialogType.GetField("YesButton", BindingFlags.Public | BindingFlags.Instance);
                    var noField = dialogType.GetField("NoButton", BindingFlags.Public | BindingFlags.Instance);

                    if (NotNull(noField))
                    {
                        var noBtn = noField.GetValue(dialogComp) as Component;
                        if (NotNull(noBtn) && noBtn.gameObject.activeInHierarchy)
                            _buttons.Add(noBtn);
                    }

                    if (NotNull(yesField))
                    {
                        var yesBtn = yesField.GetValue(dialogComp) as Component;
                        if (NotNull(yesBtn) && yesBtn.gameObject.activeInHierarchy)
                            _buttons.Add(yesBtn);
                    }
                }
            }

            if (!dialogHandled)
            {
                // Every instance of the game's button type is considered. Inactive objects, those
                // whose Enabled field is false, and names containing black, background or dummy
                // are dropped.
                var foundAllObjects = UnityEngine.Object.FindObjectsOfType(_buttonType);

                foreach (var obj in foundAllObjects)
                {
                    var comp = obj as Component;
                    if (IsNull(comp) || !comp.gameObject.activeInHierarchy)
                        continue;

                    var enabledField = _buttonType.GetField("Enabled");
                    if (NotNull(enabledField))
                    {
                        bool isEnabled = (bool)enabledField.GetValue(comp);
                        if (!isEnabled)
                            continue;
                    }

                    string goName = comp.gameObject.name.ToLower();
                    if (goName.Contains("black") || goName.Contains("background") || goName.Contains("dummy"))
                        continue;
                    // The b01 name, which GetButtonReadableName reads as Back, is left out on the
                    // main and extras screens.
                    if (sceneName == "MainScene" && goName.Contains("b01"))
                        continue;
                    if (sceneName == "ExtraScene" && goName.Contains("b01"))
                        continue;

                    // A button stays only if it gets a spoken name. The name can come from its
                    // object name, or, on the end list, bonus and extras screens, also from the
                    // overload that takes the component.
                    bool isExtra = IsExtraContentScene(sceneName);
                    bool hasName = !string.IsNullOrEmpty(GetButtonReadableName(comp.gameObject.name)) || (isExtra && !string.IsNullOrEmpty(GetButtonReadableName(comp)));
                    if (!hasName)
                        continue;

                    _buttons.Add(comp);
                }
            }

            // Sort buttons
            if (!dialogHandled && sceneName == "ExtraScene")
            {
                // On the extras screen buttons are ordered by ascending world y; everywhere else
                // they are ordered left to right by x. A dialog's buttons keep their No-first order.
                _buttons.Sort((a, b) =>
                {
                    return a.transform.position.y.CompareTo(b.transform.position.y);
                });
            }
            else if (!dialogHandled)
            {
                _buttons.Sort((a, b) =>
                {
                    return a.transform.position.x.CompareTo(b.transform.position.x);
                });
            }

            // As in chart selection, a changed count resets the cursor to 0 and reads that button.
            // On the option screen the count is still recorded, but nothing is read.
            if (_buttons.Count != _lastButtonCount)
            {
                _lastButtonCount = _buttons.Count;
                
                // Never announce or read generic standard buttons in OptionScene context.
                if (_buttons.Count > 0 && sceneName != "OptionScene")
                {
                    _currentIndex = 0;
                    ReadButton();
                }
            }
        }

        /// <summary>
        /// Turns a GameObject name into a spoken label using case-insensitive substring tests in a
        /// fixed order. The first match wins, so order settles overlaps; for example, "b02h_end"
        /// reads as End, and "yes" is tested before "no". It returns null when nothing matches, and
        /// ScanButtons then drops the button.
        /// </summary>
        private static string GetButtonReadableName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string lower = name.ToLower();

            if (lower.Contains("ls_en")) return "English";
            if (lower.Contains("ls_zh")) return "简体中文";
            if (lower.Contains("ls_jp")) return "日本語";
            if (lower.Contains("ls_ste")) return "Start";
            if (lower.Contains("ls_stz")) return "Start";

            if (lower.Contains("tb01")) return L("Read", "阅读", "読む");
            if (lower.Contains("tb02")) return L("Options", "选项", "オプション");
            if (lower.Contains("tb03")) return L("Extra", "附加内容", "エクストラ");
            if (lower.Contains("tb04")) return L("Album", "相册", "アルバム");
            if (lower.Contains("tb05")) return L("Exit", "退出", "終了");

            if (lower.Contains("b_load")) return L("Load", "读档", "ロード");
            if (lower.Contains("b_save")) return L("Save", "存档", "セーブ");
            if (lower.Contains("c03b")) return L("Read", "阅读", "読む");
            if (lower.Contains("c03a")) return L("Locked", "未解锁", "未解除");
            if (lower.Contains("b01")) return L("Back", "返回", "戻る");
            // "next" must equal the whole name, unlike the substring tests around it.
            if (lower.Equals("next")) return L("Next", "下一步", "次へ");

            // Auto save is tested before the numbered slots, and any name holding both "slot" and
            // "00" counts as auto save.
            if (lower.Contains("slot_auto") || lower.Contains("auto_save") || lower.Contains("autosave") || (lower.Contains("slot") && lower.Contains("00")))
                return L("Auto Save", "自动存档", "オートセーブ");
            if (lower.Contains("slot_01") || lower.Contains("save_01") || lower.Contains("slot01"))
                return L("Save Slot 1", "存档 1", "セーブ 1");
            if (lower.Contains("slot_02") || lower.Contains("save_02") || lower.Contains("slot02"))
                return L("Save Slot 2", "存档 2", "セーブ 2");
            if (lower.Contains("slot_03") || lower.Contains("save_03") || lower.Contains("slot03"))
                return L("Save Slot 3", "存档 3", "セーブ 3");
            if (lower.Contains("slot_04") || lower.Contains("save_04") || lower.Contains("slot04"))
                return L("Save Slot 4", "存档 4", "セーブ 4");
            if (lower.Contains("slot_05") || lower.Contains("save_05") || lower.Contains("slot05"))
                return L("Save Slot 5", "存档 5", "セーブ 5");
            if (lower.Contains("slot_06") || lower.Contains("save_06") || lower.Contains("slot06"))
                return L("Save Slot 6", "存档 6", "セーブ 6");

            if (lower.Contains("slot") || lower.Contains("save_slot"))
            {
                // Generic numbered slots
                var match = System.Text.RegularExpressions.Regex.Match(lower, @"(\d+)");
                // Uses the first run of digits in the name. For example, "save_slot12" gives 12
                // and reads Save Slot 12, while a 0 there reads as auto save.
                if (match.Success)
                {
                    int num = int.Parse(match.Groups[1].Value);
                    if (num == 0) return L("Auto Save", "自动存档", "オートセーブ");
                    return L("Save Slot " + num, "存档 " + num, "セーブ " + num);
                }
            }

            if (lower.Contains("route") || lower.Contains("detail") || lower.Contains("chart_btn"))
                return L("View Route Details", "查看路线详情", "ルート詳細を見る");
            if (lower.Contains("b03") || lower.Contains("b02i") || lower.Contains("cancel")) return L("Cancel", "取消", "キャンセル");
            // "end" counts only when it is not part of "legend".
            if (lower.Contains("b02h") || (lower.Contains("end") && !lower.Contains("legend"))) return L("End", "结束", "終了");
            if (lower.Contains("yes") || lower.Contains("b02a")) return L("Yes", "是", "はい");
            if (lower.Contains("b02g")) return L("Confirm", "确定", "確定");
            if (lower.Contains("b02d")) return L("Confirm", "确定", "確定");
            if (lower.Contains("no") || lower.Contains("b02b")) return L("No", "否", "いいえ");

            // Chapter buttons
            if (lower.Contains("chrt_l"))
            {
                int chapterNum = -1;
                // chrt_l00 to chrt_l07 read as chapters 1 to 8, one above the number in the name.
                // Other chrt_l names read as a plain chapter label.
                if (lower.Contains("chrt_l00")) chapterNum = 1;
                else if (lower.Contains("chrt_l01")) chapterNum = 2;
                else if (lower.Contains("chrt_l02")) chapterNum = 3;
                else if (lower.Contains("chrt_l03")) chapterNum = 4;
                else if (lower.Contains("chrt_l04")) chapterNum = 5;
                else if (lower.Contains("chrt_l05")) chapterNum = 6;
                else if (lower.Contains("chrt_l06")) chapterNum = 7;
                else if (lower.Contains("chrt_l07")) chapterNum = 8;

                if (chapterNum > 0)
                    return L("Chapter ", "章节 ", "チャプター ") + chapterNum;
                return L("Chapter", "章节", "チャプター");
            }

            return null;
        }

        /// <summary>
        /// True only for the end list, bonus and extras scenes, where ScanButtons also accepts a
        /// name taken from the component.
        /// </summary>
        private static bool IsExtraContentScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return false;
            return sceneName == "EndlistScene" || sceneName == "BonusScene" || sceneName == "ExtraScene";
        }

        /// <summary>
        /// Handles Esc on the extras screen. The frame is marked handled before anything is tried,
        /// so even a failed attempt counts as this frame's Esc. The scene's ShortcutCancel is
        /// pressed first, then the back-button fallback. A missing target and an exception are both
        /// logged under the same throttle key.
        /// </summary>
        private static void HandleExtraSceneEsc()
        {
            _escHandledThisFrame = true;
            _lastEscFrame = Time.frameCount;

            try
            {
                if (TryClickSceneShortcutCancel("ExtraScene"))
                {
                    LogVerbose("Extra ESC -> ShortcutCancel");
                    return;
                }

                if (TryClickBackButtonFallback())
                {
                    LogVerbose("Extra ESC -> fallback b01");
                    return;
                }

                LogErrorThrottled("extra_scene_esc", "ExtraScene ESC cancel target not found.", 5f);
            }
            catch (Exception ex)
            {
                LogErrorThrottled("extra_scene_esc", "HandleExtraSceneEsc error: " + ex.Message, 5f);
            }
        }

        /// <summary>
        /// Finds the scene component by type name and reads its key object from a field named key,
        /// looking on that type and its direct base only. It presses the ShortcutCancel component
        /// that key holds. It returns true once the press is attempted, even if ClickGameButton
        /// then finds no handler.
        /// </summary>
        private static bool TryClickSceneShortcutCancel(string sceneTypeName)
        {
            if (string.IsNullOrEmpty(sceneTypeName))
                return false;

            var sceneType = Type.GetType(sceneTypeName + ", Assembly-CSharp");
            if (IsNull(sceneType))
                return false;

            var scene = UnityEngine.Object.FindObjectOfType(sceneType);
            if (IsNull(scene))
                return false;

            var keyField = sceneType.GetField("key",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (IsNull(keyField) && NotNull(sceneType.BaseType))
                keyField = sceneType.BaseType.GetField("key",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (IsNull(keyField))
                return false;

            var keyObj = keyField.GetValue(scene);
            if (IsNull(keyObj))
                return false;

            var shortcutField = keyObj.GetType().GetField("ShortcutCancel",
                BindingFlags.Public | BindingFlags.Instance);
            if (IsNull(shortcutField))
                return false;

            var shortcutObj = shortcutField.GetValue(keyObj);
            var btn = shortcutObj as Component;
            if (IsNull(btn) || IsDestroyed(btn))
                return false;

            ClickGameButton(btn);
            return true;
        }
    }
}
