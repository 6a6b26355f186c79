/*
 * Turns several of the game's screens into spoken text and keyboard navigation by reading the
 * game's own objects through reflection, with each game type looked up by name from
 * Assembly-CSharp at run time. A selection choice is described from its button and from the lock,
 * chosen and key-number sprites on the same row. The backlog is announced whenever the game's own
 * index moves, and Escape and Enter click the game's close and voice buttons. The chart detail
 * screen keeps its node lists, filter and focus in static fields, which are rebuilt when the scene
 * instance changes or after ResetChartDetailScene clears them. Every line goes to
 * TolkWrapper.Output, with fixed words chosen through L from English, Chinese and Japanese
 * strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RagingLoopAccessibility.Core
{
    public static partial class MenuNavigator
    {
        /// <summary>
        /// Returns the decoded visible form of a label. If DecodeTextCharByChar yields nothing, the
        /// raw string is returned instead, so the speech is not left blank just because decoding
        /// dropped every character.
        /// </summary>
        private static string DecodeForSelectionSpeech(string rawText)
        {
            if (string.IsNullOrEmpty(rawText))
            {
                // Null and empty both become "", so callers can test the result with
                // string.IsNullOrEmpty alone.
                return "";
            }

            string visibleText = DecodeTextCharByChar(rawText);
            return string.IsNullOrEmpty(visibleText) ? rawText : visibleText;
        }

        /// <summary>
        /// Replaces the two range labels with page words, but only while a chart-unlock script
        /// runs. Any other text, and all text outside that script, comes back unchanged.
        /// </summary>
        private static string NormalizeChartUnlockSelectionText(string text)
        {
            if (string.IsNullOrEmpty(text) || !IsChartUnlockScriptActive())
            {
                return text;
            }

            // Strips ASCII, ideographic and thin spaces, and maps the full-width tilde and the
            // digits 1 to 7 to ASCII. Both "１～４…" and "1 ~ 4…" therefore become "1~4…" before the
            // prefix tests. Only this folded copy is tested; the original text is what is returned
            // when nothing matches.
            string normalized = text.Trim()
                .Replace(" ", "")
                .Replace("　", "")
                .Replace("\u2009", "")
                .Replace("～", "~")
                .Replace("１", "1")
                .Replace("２", "2")
                .Replace("３", "3")
                .Replace("４", "4")
                .Replace("５", "5")
                .Replace("６", "6")
                .Replace("７", "7");

            // The ordinal test matches the already folded characters exactly. A label starting
            // with 1~4 is spoken as the previous page, and one starting with 5~7 as the next page.
            if (normalized.StartsWith("1~4", StringComparison.Ordinal))
            {
                return L("Previous Page", "上一页", "前のページ");
            }

            if (normalized.StartsWith("5~7", StringComparison.Ordinal))
            {
                return L("Next Page", "下一页", "次のページ");
            }

            return text;
        }

        /// <summary>
        /// Reports whether the running script's name contains "chart_unlock", ignoring case. It
        /// first asks the live MainScene for script.FileName. If any step there is missing or the
        /// name doesn't match, it falls through to the static SaveData.Slot.ScriptName. Any
        /// exception from reflection ends in false.
        /// </summary>
        private static bool IsChartUnlockScriptActive()
        {
            try
            {
                Type mainSceneType = Type.GetType("MainScene, Assembly-CSharp");
                if (NotNull(mainSceneType))
                {
                    UnityEngine.Object mainScene = UnityEngine.Object.FindObjectOfType(mainSceneType);
                    if (NotNull(mainScene))
                    {
                        FieldInfo scriptField = mainSceneType.GetField("script", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (NotNull(scriptField))
                        {
                            object script = scriptField.GetValue(mainScene);
                            if (NotNull(script))
                            {
                                FieldInfo fileNameField = script.GetType().GetField("FileName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                if (NotNull(fileNameField))
                                {
                                    object fileName = fileNameField.GetValue(script);
                                    string sceneScriptName = fileName as string;
                                    // A FileName value that is not a string is still tested
                                    // through its ToString text.
                                    if (string.IsNullOrEmpty(sceneScriptName) && NotNull(fileName))
                                    {
                                        sceneScriptName = fileName.ToString();
                                    }

                                    if (!string.IsNullOrEmpty(sceneScriptName) &&
                                        sceneScriptName.IndexOf("chart_unlock", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                // The SaveData type and its Slot field are cached in shared static fields after
                // the first successful lookup. A failed lookup leaves them null, so it is tried
                // again on the next call.
                if (IsNull(_saveDataType))
                {
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                }

                if (IsNull(_saveDataType))
                {
                    return false;
                }

                if (IsNull(_slotField))
                {
                    _slotField = _saveDataType.GetField("Slot", BindingFlags.Static | BindingFlags.Public);
                }

                if (IsNull(_slotField))
                {
                    return false;
                }

                // Slot is static, so GetValue takes null as the instance; a null slot gives false.
                object slot = _slotField.GetValue(null);
                if (IsNull(slot))
                {
                    return false;
                }

                FieldInfo scriptNameField = slot.GetType().GetField("ScriptName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (IsNull(scriptNameField))
                {
                    return false;
                }

                object scriptName = scriptNameField.GetValue(slot);
                string name = scriptName as string;
                // As with FileName above, a ScriptName value that is not a string is tested
                // through its ToString text.
                if (string.IsNullOrEmpty(name) && NotNull(scriptName))
                {
                    name = scriptName.ToString();
                }

                return !string.IsNullOrEmpty(name) && name.IndexOf("chart_unlock", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Speaks the focused choice as its text or "Locked", then its status tags, then its
        /// 1-based position. For example, the third of five enabled buttons, reading "Go" and
        /// already chosen, gives "Go [Chosen], 3/5". An index outside the list or a destroyed
        /// button says nothing.
        /// </summary>
        private static void ReadCurrentSelection()
        {
            if (_selectionIndex < 0 || _selectionIndex >= _selectionButtons.Count) return;

            try
            {
                Component btn = _selectionButtons[_selectionIndex];
                if (IsNull(btn) || IsDestroyed(btn)) return;

                // The button's public Enabled property is read by reflection. A type without that
                // property, or a null value, counts as enabled.
                PropertyInfo enabledProp = btn.GetType().GetProperty("Enabled", BindingFlags.Public | BindingFlags.Instance);
                bool isEnabled = true;
                if (NotNull(enabledProp))
                {
                    object enabledVal = enabledProp.GetValue(btn, null);
                    if (NotNull(enabledVal)) isEnabled = (bool)enabledVal;
                }

                string btnText = GetSelectionButtonText(btn);

                string statusInfo = GetSelectionStatusInfo(btn);

                StringBuilder sb = new StringBuilder();
                // A disabled button speaks "Locked" in place of its text, so its label is not read
                // out at all.
                if (!isEnabled)
                {
                    sb.Append(L("Locked", "已锁定", "ロック"));
                }
                else if (!string.IsNullOrEmpty(btnText))
                {
                    sb.Append(btnText);
                }

                if (!string.IsNullOrEmpty(statusInfo))
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(statusInfo);
                }

                // The separator and the position are appended in every case, whatever text or
                // status came before.
                sb.Append(", ");
                sb.Append(_selectionIndex + 1);
                sb.Append("/");
                sb.Append(_selectionButtons.Count);

                TolkWrapper.Output(sb.ToString(), true);
            }
            catch { }
        }

        /// <summary>
        /// Builds the bracketed status tags for one choice button by scanning MainScene.dialogList
        /// for marker sprites on the same row. Rows are matched by world position only: any
        /// "select_e…" GameObject within 50 units of the button vertically belongs to it, wherever
        /// it sits horizontally. Returns "" when the scene, the list or the button is missing, or
        /// on any exception.
        /// </summary>
        private static string GetSelectionStatusInfo(Component btn)
        {
            if (IsNull(btn) || IsDestroyed(btn)) return "";
            try
            {
                Type mainSceneType = Type.GetType("MainScene, Assembly-CSharp");
                if (IsNull(mainSceneType)) return "";

                UnityEngine.Object mainScene = UnityEngine.Object.FindObjectOfType(mainSceneType);
                if (IsNull(mainScene)) return "";

                FieldInfo dialogListField = mainSceneType.GetField("dialogList", BindingFlags.Instance | BindingFlags.NonPublic);
                if (IsNull(dialogListField)) return "";

                IList dialogList = dialogListField.GetValue(mainScene) as IList;
                if (IsNull(dialogList)) return "";

                Vector3 btnPos = btn.transform.position;

                bool isLocked = false;
                bool isChosen = false;
                List<CondLockInfo> condLocks = new List<CondLockInfo>();

                foreach (object item in dialogList)
                {
                    GameObject go = item as GameObject;
                    if (IsNull(go)) continue;

                    string name = go.name;
                    if (!name.StartsWith("select_e")) continue;

                    Vector3 elementPos = go.transform.position;
                    if (Mathf.Abs(elementPos.y - btnPos.y) > 50f) continue;

                    // The prefixes are tested in this order. e01 marks a lock, e02_off and e02_on
                    // mark a key lock that is still shut or already open, and e03 marks a choice
                    // already taken. Several e02 markers on one row each give their own entry.
                    if (name.StartsWith("select_e01"))
                    {
                        isLocked = true;
                    }
                    else if (name.StartsWith("select_e02_off"))
                    {
                        condLocks.Add(new CondLockInfo { Position = elementPos, IsUnlocked = false });
                    }
                    else if (name.StartsWith("select_e02_on"))
                    {
                        condLocks.Add(new CondLockInfo { Position = elementPos, IsUnlocked = true });
                    }
                    else if (name.StartsWith("select_e03"))
                    {
                        isChosen = true;
                    }
                }

                // For each key-lock marker, digit sprites named "chrt_el" plus one digit are
                // gathered from a box 5 to 20 units above the marker and within 20 units to either
                // side.
                foreach (CondLockInfo lockInfo in condLocks)
                {
                    List<KeyValuePair<float, int>> digits = new List<KeyValuePair<float, int>>();

                    foreach (object item in dialogList)
                    {
                        GameObject go = item as GameObject;
                        if (IsNull(go)) continue;

                        string name = go.name;
                        if (!name.StartsWith("chrt_el")) continue;

                        Vector3 digitPos = go.transform.position;

                        float relY = digitPos.y - lockInfo.Position.y;
                        float relX = digitPos.x - lockInfo.Position.x;

                        if (relY < 5f || relY > 20f) continue;
                        if (relX < -20f || relX > 20f) continue;

                        // "chrt_el" is seven characters long, so Substring(7) is the digit part.
                        // "chrt_el3" gives 3, while "chrt_el12" parses to 12 and is then dropped
                        // by the 0 to 9 check.
                        if (name.Length >= 8)
                        {
                            int digitValue;
                            if (int.TryParse(name.Substring(7), out digitValue) && digitValue >= 0 && digitValue <= 9)
                            {
                                digits.Add(new KeyValuePair<float, int>(digitPos.x, digitValue));
                            }
                        }
                    }

                    if (digits.Count >= 2)
                    {
                        // Digits are ordered left to right by x, and only the first two count.
                        // Sprites 4 at x 102 and 1 at x 98 sort to 1 then 4, giving key number 14.
                        // A lone sprite 7 gives 7, which is spoken as "07" through the D2 format
                        // below.
                        digits.Sort((a, b) => a.Key.CompareTo(b.Key));
                        int tens = digits[0].Value;
                        int ones = digits[1].Value;
                        lockInfo.KeyNumber = tens * 10 + ones;
                    }
                    else if (digits.Count == 1)
                    {
                        lockInfo.KeyNumber = digits[0].Value;
                    }
                }

                // Tags come out in a fixed order: lock, then chosen, then each key lock in the
                // order its marker was found, for example "[Locked] [Requires Key 07]".
                StringBuilder sb = new StringBuilder();
                if (isLocked)
                {
                    sb.Append("[");
                    sb.Append(L("Locked", "锁定", "ロック"));
                    sb.Append("]");
                }
                if (isChosen)
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append("[");
                    sb.Append(L("Chosen", "已选过", "選択済"));
                    sb.Append("]");
                }
                foreach (CondLockInfo lockInfo in condLocks)
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append("[");
                    if (lockInfo.IsUnlocked)
                    {
                        sb.Append(L("Key Unlocked", "Key已解锁", "鍵解除済"));
                    }
                    else
                    {
                        sb.Append(L("Requires Key", "需要Key", "鍵が必要"));
                    }
                    // The key number is spoken, padded to two digits, only when KeyNumber is not
                    // negative.
                    if (lockInfo.KeyNumber >= 0)
                    {
                        sb.Append(" ");
                        sb.Append(lockInfo.KeyNumber.ToString("D2"));
                    }
                    sb.Append("]");
                }

                return sb.ToString();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Handles the backlog screen and is meant to run once per frame, since it reads key-down
        /// state. It finds the live BacklogScene and speaks the entry at the game's own IndexCount
        /// whenever that index or the scene instance changes. It also maps Escape and Enter onto
        /// the game's close and voice buttons. Nothing is spoken or handled while the log is empty,
        /// and any reflection failure is swallowed for that frame.
        /// </summary>
        private static void HandleBacklogSceneInput()
        {
            try
            {
                if (IsNull(_backlogSceneType))
                {
                    // The BacklogScene type is looked up by name and cached once it has been
                    // found.
                    _backlogSceneType = Type.GetType("BacklogScene, Assembly-CSharp");
                }
                if (IsNull(_backlogSceneType)) return;

                UnityEngine.Object backlogScene = UnityEngine.Object.FindObjectOfType(_backlogSceneType);
                // When no backlog is open, the initialized flag is cleared, so the next opening is
                // announced again.
                if (IsNull(backlogScene))
                {
                    _backlogInitialized = false;
                    return;
                }

                FieldInfo logListField = _backlogSceneType.GetField("LogList", BindingFlags.Instance | BindingFlags.NonPublic);
                if (IsNull(logListField)) return;

                object logList = logListField.GetValue(backlogScene);
                if (IsNull(logList)) return;

                // LogList is held as an untyped object, so its Count and its indexer are reached
                // through reflection by the property names Count and Item.
                PropertyInfo countProp = logList.GetType().GetProperty("Count");
                if (IsNull(countProp)) return;
                int count = (int)countProp.GetValue(logList, null);

                // An empty log returns before the key checks, so Escape and Enter are not taken
                // over while the log is empty.
                if (count == 0) return;

                // The game's private IndexCount is the focused entry; if that field is missing,
                // the index stays 0.
                FieldInfo indexCountField = _backlogSceneType.GetField("IndexCount", BindingFlags.Instance | BindingFlags.NonPublic);
                int currentIndex = 0;
                if (NotNull(indexCountField))
                {
                    currentIndex = (int)indexCountField.GetValue(backlogScene);
                }

                // A new scene object or a fresh opening resets the tracking and speaks the current
                // entry. Because _backlogIndex is set to that same index here, the change check
                // below does not speak it a second time.
                if (!_backlogInitialized || _backlogSceneInstance != backlogScene)
                {
                    _backlogSceneInstance = backlogScene;
                    _backlogInitialized = true;
                    _backlogIndex = currentIndex;
                    _backlogCount = count;

                    ReadBacklogEntry(logList, currentIndex, count);
                }

                // Any move of the game's own index, by whatever key the game reacts to, is spoken
                // once, on the frame it is first seen.
                if (currentIndex != _backlogIndex)
                {
                    _backlogIndex = currentIndex;
                    ReadBacklogEntry(logList, currentIndex, count);
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // 直接调用 Close 按钮的点击，走游戏内部序列中正确的关闭路径
                    _escHandledThisFrame = true;
                    // The Escape flag and its frame number are set before the lookups, so they are
                    // set even when no close button is found.
                    _lastEscFrame = Time.frameCount;

                    FieldInfo closeField = _backlogSceneType.GetField("close", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (NotNull(closeField))
                    {
                        object closeObj = closeField.GetValue(backlogScene);
                        Component closeBtn = closeObj as Component;
                        if (NotNull(closeBtn) && !IsDestroyed(closeBtn))
                        {
                            ClickGameButton(closeBtn);
                            // Clearing the flag makes the next opening of the backlog announce its
                            // entry again, even if it is the same scene object.
                            _backlogInitialized = false;
                        }
                    }
                }

                // Enter 键：播放当前条目的语音
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    // As with Escape, the flag and the frame are recorded even when the current
                    // entry has no voice button.
                    _enterHandledThisFrame = true;
                    _lastEnterFrame = Time.frameCount;

                    PropertyInfo itemProp = logList.GetType().GetProperty("Item");
                    // The entry is fetched only when the index lies within 0 to count-1. An entry
                    // without a live VoiceButton does nothing.
                    if (!IsNull(itemProp) && currentIndex >= 0 && currentIndex < count)
                    {
                        object entry = itemProp.GetValue(logList, new object[] { currentIndex });
                        if (NotNull(entry))
                        {
                            FieldInfo voiceButtonField = entry.GetType().GetField("VoiceButton");
                            if (NotNull(voiceButtonField))
                            {
                                object voiceObj = voiceButtonField.GetValue(entry);
                                Component voiceButton = voiceObj as Component;
                                if (NotNull(voiceButton) && !IsDestroyed(voiceButton))
                                {
                                    ClickGameButton(voiceButton);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Speaks one backlog entry as its decoded TextMesh text, a voice tag when the entry has a
        /// live VoiceButton, and its 1-based position, for example "Hello (Voice), 3/10". It
        /// returns silently if any link from list item to TextSprite to TextMesh is missing, or if
        /// the text is empty.
        /// </summary>
        private static void ReadBacklogEntry(object logList, int index, int count)
        {
            try
            {
                PropertyInfo itemProp = logList.GetType().GetProperty("Item");
                if (IsNull(itemProp)) return;

                object entry = itemProp.GetValue(logList, new object[] { index });
                if (IsNull(entry)) return;

                FieldInfo textSpriteField = entry.GetType().GetField("TextSprite");
                if (IsNull(textSpriteField)) return;

                object textSpriteObj = textSpriteField.GetValue(entry);
                GameObject textSpriteGo = textSpriteObj as GameObject;
                if (IsNull(textSpriteGo)) return;

                TextMesh tm = textSpriteGo.GetComponent<TextMesh>();
                if (IsNull(tm)) return;

                string logText = tm.text;
                if (string.IsNullOrEmpty(logText)) return;

                logText = DecodeTextCharByChar(logText);

                FieldInfo voiceButtonField = entry.GetType().GetField("VoiceButton");
                bool hasVoice = false;
                if (NotNull(voiceButtonField))
                {
                    object voiceObj = voiceButtonField.GetValue(entry);
                    Component voiceButton = voiceObj as Component;
                    hasVoice = NotNull(voiceButton) && !IsDestroyed(voiceButton);
                }

                string position = (index + 1).ToString() + "/" + count.ToString();
                string voiceInfo = hasVoice ? " " + L("(Voice)", "(有语音)", "(ボイス)") : "";

                TolkWrapper.Output(logText + voiceInfo + ", " + position, true);
            }
            catch { }
        }

        /// <summary>
        /// Drives the chart detail screen for one frame. Focus is either in the node list (category
        /// 0), shown through the filter _chartDetailFilterCategory, or in the system buttons
        /// (category 1). Tab moves between filters and into or out of the buttons, the arrows move
        /// and wrap within the current list, Enter clicks the focused item, and Escape leaves
        /// through the game's cancel shortcut or Game.ReturnScene. The lists are rebuilt whenever
        /// the scene found differs from the stored one, or after a reset.
        /// </summary>
        private static void HandleChartDetailSceneInput()
        {
            Type sceneType = Type.GetType("ChartDetailScene, Assembly-CSharp");
            object scene = null;
            if (NotNull(sceneType))
            {
                scene = UnityEngine.Object.FindObjectOfType(sceneType);
            }

            // A scene that isn't found gives null here, so a change to or from null also triggers
            // a rebuild.
            if (!_chartDetailInitialized || _chartDetailInstance != scene)
            {
                _chartDetailInstance = scene;
                InitializeChartDetailScene();
            }

            // KeyInput.AllLock is set to true on every frame this handler runs. It is set back to
            // false only on Enter or Escape, just before a game button is clicked or the scene is
            // left.
            Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");
            if (NotNull(keyInputType))
            {
                FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(allLockField))
                {
                    allLockField.SetValue(null, true);
                }
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Holding either Shift key with Tab reverses the direction.
                bool forward = !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                if (_chartDetailCategory == 0 && forward && _chartDetailFilterCategory == 3 && _chartDetailSystemButtons.Count > 0)
                {
                    // Tab past the last filter moves to the Save, Load and Back buttons, and the
                    // filter starts again at All for the way back.
                    _chartDetailFilterCategory = 0;
                    _chartDetailIndex = 0;
                    _chartDetailCategory = 1;
                    _chartDetailSystemIndex = 0;
                    ReadChartDetailSystemButton();
                }
                else if (_chartDetailCategory == 0)
                {
                    SwitchFilterCategory(forward);
                }
                else
                {
                    // From the system buttons, Tab in either direction returns to the node list.
                    // The filter was reset to All when focus left, so focus lands on the first
                    // node of All.
                    _chartDetailCategory = 0;
                    AnnounceCurrentChartDetailNode(true);
                }
                // Returning after Tab stops the arrows, Enter and Escape from also acting in the
                // same frame.
                return;
            }

            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (_chartDetailCategory == 0)
                {
                    List<Component> currentNodes = GetCurrentFilteredNodes();
                    if (currentNodes.Count > 0)
                    {
                        // Up and Left step back and wrap from the first item to the last; Down and
                        // Right mirror this. For example, with 5 nodes, Up on index 0 moves to 4.
                        _chartDetailIndex--;
                        if (_chartDetailIndex < 0) _chartDetailIndex = currentNodes.Count - 1;
                        ReadChartDetailNode();
                    }
                }
                else
                {
                    if (_chartDetailSystemButtons.Count > 0)
                    {
                        _chartDetailSystemIndex--;
                        if (_chartDetailSystemIndex < 0) _chartDetailSystemIndex = _chartDetailSystemButtons.Count - 1;
                        ReadChartDetailSystemButton();
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (_chartDetailCategory == 0)
                {
                    List<Component> currentNodes = GetCurrentFilteredNodes();
                    if (currentNodes.Count > 0)
                    {
                        _chartDetailIndex++;
                        if (_chartDetailIndex >= currentNodes.Count) _chartDetailIndex = 0;
                        ReadChartDetailNode();
                    }
                }
                else
                {
                    if (_chartDetailSystemButtons.Count > 0)
                    {
                        _chartDetailSystemIndex++;
                        if (_chartDetailSystemIndex >= _chartDetailSystemButtons.Count) _chartDetailSystemIndex = 0;
                        ReadChartDetailSystemButton();
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter is recorded as handled before anything else, even when the focused list is
                // empty.
                _enterHandledThisFrame = true;
                _lastEnterFrame = Time.frameCount;

                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField))
                    {
                        allLockField.SetValue(null, false);
                    }
                }

                if (_chartDetailCategory == 0)
                {
                    List<Component> currentNodes = GetCurrentFilteredNodes();
                    if (currentNodes.Count > 0 && _chartDetailIndex < currentNodes.Count)
                    {
                        Component node = currentNodes[_chartDetailIndex];
                        if (NotNull(node) && !IsDestroyed(node))
                        {
                            // State is reset before the click, so on the next frame the handler
                            // finds itself uninitialized and rebuilds from whatever scene is then
                            // present.
                            ResetChartDetailScene();
                            ClickGameButton(node);
                        }
                    }
                }
                else
                {
                    if (_chartDetailSystemButtons.Count > 0 && _chartDetailSystemIndex < _chartDetailSystemButtons.Count)
                    {
                        Component sysBtn = _chartDetailSystemButtons[_chartDetailSystemIndex];
                        if (NotNull(sysBtn) && !IsDestroyed(sysBtn))
                        {
                            string sysName = sysBtn.gameObject.name;
                            // Only the button whose name contains "b01" resets state before its
                            // click. Save and Load are clicked with the lists kept.
                            if (sysName.Contains("b01"))
                            {
                                ResetChartDetailScene();
                            }
                            ClickGameButton(sysBtn);
                        }
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                _escHandledThisFrame = true;
                _lastEscFrame = Time.frameCount;

                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField))
                    {
                        allLockField.SetValue(null, false);
                    }
                }

                // Escape first looks for the scene's key object, on the scene type or its direct
                // base type, and clicks its ShortcutCancel button. It returns once it has clicked;
                // the reset before the click forces a rebuild if the screen stays open.
                Type chartSceneType = Type.GetType("ChartDetailScene, Assembly-CSharp");
                if (NotNull(chartSceneType))
                {
                    UnityEngine.Object chartScene = UnityEngine.Object.FindObjectOfType(chartSceneType);
                    if (NotNull(chartScene))
                    {
                        FieldInfo keyField = chartSceneType.GetField("key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (IsNull(keyField))
                        {
                            keyField = chartSceneType.BaseType?.GetField("key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        }
                        if (NotNull(keyField))
                        {
                            object keyObj = keyField.GetValue(chartScene);
                            if (NotNull(keyObj))
                            {
                                FieldInfo cancelField = keyObj.GetType().GetField("ShortcutCancel", BindingFlags.Public | BindingFlags.Instance);
                                if (NotNull(cancelField))
                                {
                                    object cancelObj = cancelField.GetValue(keyObj);
                                    Component cancelBtn = cancelObj as Component;
                                    if (NotNull(cancelBtn) && !IsDestroyed(cancelBtn))
                                    {
                                        ResetChartDetailScene();
                                        ClickGameButton(cancelBtn);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }

                // If no usable cancel button is found, state is reset and Game.ReturnScene is
                // invoked by reflection with "ChartSelectScene". If that method is missing,
                // nothing further happens.
                ResetChartDetailScene();

                Type gameType = Type.GetType("Game, Assembly-CSharp");
                if (NotNull(gameType))
                {
                    MethodInfo returnSceneMethod = gameType.GetMethod("ReturnScene", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(returnSceneMethod))
                    {
                        returnSceneMethod.Invoke(null, new object[] { "ChartSelectScene" });
                    }
                }
            }
        }

        /// <summary>
        /// Speaks the focused system button as Save, Load or Back, chosen by case-sensitive
        /// substrings of its GameObject name, with the raw name as a fallback. Its position
        /// follows, for example "Load, 2/3".
        /// </summary>
        private static void ReadChartDetailSystemButton()
        {
            if (_chartDetailSystemButtons.Count == 0 || _chartDetailSystemIndex >= _chartDetailSystemButtons.Count) return;
            Component sysBtn = _chartDetailSystemButtons[_chartDetailSystemIndex];
            if (!IsNull(sysBtn) && !IsDestroyed(sysBtn))
            {
                string name = sysBtn.gameObject.name;
                string btnName = name.Contains("save") ? L("Save", "存档", "セーブ") : (name.Contains("load") ? L("Load", "读档", "ロード") : (name.Contains("b01") ? L("Back", "返回", "戻る") : name));
                string position = (_chartDetailSystemIndex + 1).ToString() + "/" + _chartDetailSystemButtons.Count.ToString();
                TolkWrapper.Output(btnName + ", " + position, true);
            }
        }

        /// <summary>
        /// Rebuilds all chart detail state from the live scene. It clears the lists and indexes,
        /// finds the label of the chart position last reached, sorts the scene's ButtonList nodes
        /// into the filter lists, and collects Save, Load and the cancel shortcut as system
        /// buttons. It then announces the focused node, with the help sentence only while
        /// _shownChartDetailHelp is still false.
        /// </summary>
        private static void InitializeChartDetailScene()
        {
            _chartDetailNodes.Clear();
            _chartDetailSystemButtons.Clear();
            _chartDetailAllNodes.Clear();
            _chartDetailChoiceNodes.Clear();
            _chartDetailEndingNodes.Clear();
            _chartDetailNormalNodes.Clear();
            _chartDetailIndex = 0;
            _chartDetailSystemIndex = 0;
            _chartDetailCategory = 0;
            _chartDetailFilterCategory = 0;
            _currentProgressNodeIndex = -1;

            // The current label comes from SaveData.Slot.LastChartLabel. When that is empty, it
            // falls back to LastChartLabelMeta of element 20 of SaveData.Common.SlotMeta, which is
            // read only when the array has more than 20 elements.
            string currentChartLabel = null;
            Type saveDataType = Type.GetType("SaveData, Assembly-CSharp");
            if (NotNull(saveDataType))
            {
                FieldInfo slotField = saveDataType.GetField("Slot", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(slotField))
                {
                    object slotObj = slotField.GetValue(null);
                    if (NotNull(slotObj))
                    {
                        FieldInfo labelField = slotObj.GetType().GetField("LastChartLabel", BindingFlags.Public | BindingFlags.Instance);
                        if (NotNull(labelField))
                        {
                            currentChartLabel = labelField.GetValue(slotObj) as string;
                        }
                    }
                }

                if (string.IsNullOrEmpty(currentChartLabel))
                {
                    FieldInfo commonField = saveDataType.GetField("Common", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(commonField))
                    {
                        object commonObj = commonField.GetValue(null);
                        if (NotNull(commonObj))
                        {
                            FieldInfo slotMetaField = commonObj.GetType().GetField("SlotMeta", BindingFlags.Public | BindingFlags.Instance);
                            if (NotNull(slotMetaField))
                            {
                                Array slotMetaArray = slotMetaField.GetValue(commonObj) as Array;
                                if (NotNull(slotMetaArray) && slotMetaArray.Length > 20)
                                {
                                    object metaObj = slotMetaArray.GetValue(20);
                                    if (NotNull(metaObj))
                                    {
                                        FieldInfo metaLabelField = metaObj.GetType().GetField("LastChartLabelMeta", BindingFlags.Public | BindingFlags.Instance);
                                        if (NotNull(metaLabelField))
                                        {
                                            currentChartLabel = metaLabelField.GetValue(metaObj) as string;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Type sceneType = Type.GetType("ChartDetailScene, Assembly-CSharp");
            if (NotNull(sceneType))
            {
                UnityEngine.Object scene = UnityEngine.Object.FindObjectOfType(sceneType);
                if (NotNull(scene))
                {
                    FieldInfo buttonListField = sceneType.GetField("ButtonList", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (NotNull(buttonListField))
                    {
                        IList buttonList = buttonListField.GetValue(scene) as IList;
                        if (NotNull(buttonList))
                        {
                            int nodeIdx = 0;
                            foreach (object item in buttonList)
                            {
                                Component node = item as Component;
                                // Destroyed items and items that are not Components are skipped
                                // without counting. nodeIdx therefore equals the node's index in
                                // _chartDetailAllNodes, which is what _currentProgressNodeIndex is
                                // compared against.
                                if (IsNull(node) || IsDestroyed(node)) continue;

                                _chartDetailNodes.Add(node);
                                _chartDetailAllNodes.Add(node);

                                // The name tests run in the order element02, element03, element01.
                                // A node that matches none of them can be reached only under the
                                // All filter.
                                string nodeName = node.gameObject.name;
                                if (nodeName.Contains("element02"))
                                {
                                    _chartDetailChoiceNodes.Add(node);
                                }
                                else if (nodeName.Contains("element03"))
                                {
                                    _chartDetailEndingNodes.Add(node);
                                }
                                else if (nodeName.Contains("element01"))
                                {
                                    _chartDetailNormalNodes.Add(node);
                                }

                                // The first node whose TextMesh label equals the current chart
                                // label becomes the progress mark and the starting focus. The
                                // filter is All at this point, so that index is valid in the list
                                // being walked.
                                if (_currentProgressNodeIndex < 0 && !string.IsNullOrEmpty(currentChartLabel))
                                {
                                    string nodeLabel = GetNodeLabelFromTextMesh(node);
                                    if (!string.IsNullOrEmpty(nodeLabel) && nodeLabel == currentChartLabel)
                                    {
                                        _currentProgressNodeIndex = nodeIdx;
                                        _chartDetailIndex = nodeIdx;
                                    }
                                }

                                nodeIdx++;
                            }
                        }
                    }

                    // System buttons are added in a fixed order: Save, Load, then the cancel
                    // shortcut, which sets their spoken positions. Any button that is missing or
                    // destroyed is left out, and the rest move up.
                    FieldInfo saveField = sceneType.GetField("SaveButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (NotNull(saveField))
                    {
                        object saveObj = saveField.GetValue(scene);
                        Component saveButton = saveObj as Component;
                        if (NotNull(saveButton) && !IsDestroyed(saveButton))
                        {
                            _chartDetailSystemButtons.Add(saveButton);
                        }
                    }

                    FieldInfo loadField = sceneType.GetField("LoadButton", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (NotNull(loadField))
                    {
                        object loadObj = loadField.GetValue(scene);
                        Component loadButton = loadObj as Component;
                        if (NotNull(loadButton) && !IsDestroyed(loadButton))
                        {
                            _chartDetailSystemButtons.Add(loadButton);
                        }
                    }

                    FieldInfo keyField = sceneType.GetField("key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (IsNull(keyField))
                    {
                        keyField = sceneType.BaseType?.GetField("key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                    if (NotNull(keyField))
                    {
                        object keyObj = keyField.GetValue(scene);
                        if (NotNull(keyObj))
                        {
                            FieldInfo cancelField = keyObj.GetType().GetField("ShortcutCancel", BindingFlags.Public | BindingFlags.Instance);
                            if (NotNull(cancelField))
                            {
                                object cancelObj = cancelField.GetValue(keyObj);
                                Component cancelBtn = cancelObj as Component;
                                if (NotNull(cancelBtn) && !IsDestroyed(cancelBtn))
                                {
                                    _chartDetailSystemButtons.Add(cancelBtn);
                                }
                            }
                        }
                    }
                }
            }

            // The scene is marked initialized before the announcement. The flag set right after it
            // keeps the help prefix to the first announcement only.
            _chartDetailInitialized = true;
            AnnounceCurrentChartDetailNode(true, !_shownChartDetailHelp);
            _shownChartDetailHelp = true;
        }

        /// <summary>
        /// Clears every chart detail list and index and drops the stored scene. The next
        /// HandleChartDetailSceneInput call therefore rebuilds, even if the same scene object is
        /// still alive.
        /// </summary>
        private static void ResetChartDetailScene()
        {
            _chartDetailInitialized = false;
            _chartDetailNodes.Clear();
            _chartDetailSystemButtons.Clear();
            _chartDetailAllNodes.Clear();
            _chartDetailChoiceNodes.Clear();
            _chartDetailEndingNodes.Clear();
            _chartDetailNormalNodes.Clear();
            _chartDetailIndex = 0;
            _chartDetailSystemIndex = 0;
            _chartDetailCategory = 0;
            _chartDetailFilterCategory = 0;
            _currentProgressNodeIndex = -1;
            _chartDetailInstance = null;
        }

        /// <summary>
        /// Maps the filter index to its list: 1 gives choices, 2 endings, 3 normal nodes, and
        /// anything else All. The field's own list is returned, not a copy.
        /// </summary>
        private static List<Component> GetCurrentFilteredNodes()
        {
            switch (_chartDetailFilterCategory)
            {
                case 1: return _chartDetailChoiceNodes;
                case 2: return _chartDetailEndingNodes;
                case 3: return _chartDetailNormalNodes;
                default: return _chartDetailAllNodes;
            }
        }

        /// <summary>
        /// Uses the same numbering as GetCurrentFilteredNodes, so the spoken category matches the
        /// list being walked.
        /// </summary>
        private static string GetFilterCategoryName()
        {
            switch (_chartDetailFilterCategory)
            {
                case 1: return L("Choice", "选择", "選択");
                case 2: return L("Ending", "结局", "エンド");
                case 3: return L("Normal", "普通", "通常");
                default: return L("All", "全部", "全て");
            }
        }

        /// <summary>
        /// Speaks the focused node of the current filter. The line is made of the optional help,
        /// the optional category name, the node info from GetChartDetailNodeInfo, a
        /// current-progress mark and the position, for example "Ending, … (Current), 2/6". An empty
        /// filter speaks its name and "Empty" instead.
        /// </summary>
        private static void AnnounceCurrentChartDetailNode(bool includeCategory, bool includeHelp = false)
        {
            List<Component> currentNodes = GetCurrentFilteredNodes();
            string helpPrefix = includeHelp ? L("Tab to switch category, Up/Down to navigate, Enter to select. ", "Tab切换分类，上下键导航，回车选择。", "Tabで分類切替、上下で移動、Enterで選択。") : "";

            if (currentNodes.Count == 0)
            {
                string categoryName = GetFilterCategoryName();
                TolkWrapper.Output(helpPrefix + categoryName + ", " + L("Empty", "无节点", "なし"), true);
                return;
            }

            // An index beyond the end of the list is pulled back to the first node.
            if (_chartDetailIndex >= currentNodes.Count)
            {
                _chartDetailIndex = 0;
            }

            Component node = currentNodes[_chartDetailIndex];
            if (!IsNull(node) && !IsDestroyed(node))
            {
                string info = GetChartDetailNodeInfo(node);
                string position = (_chartDetailIndex + 1).ToString() + "/" + currentNodes.Count.ToString();

                // The progress mark is stored as an index into the All list, so the node is looked
                // up there; this works under every filter.
                int allIdx = _chartDetailAllNodes.IndexOf(node);
                string currentMark = (allIdx >= 0 && allIdx == _currentProgressNodeIndex) ? L(" (Current)", " (当前进度)", " (現在地)") : "";

                if (includeCategory)
                {
                    string categoryName = GetFilterCategoryName();
                    TolkWrapper.Output(helpPrefix + categoryName + ", " + info + currentMark + ", " + position, true);
                }
                else
                {
                    TolkWrapper.Output(helpPrefix + info + currentMark + ", " + position, true);
                }
            }
        }

        /// <summary>
        /// Cycles the filter through 0 to 3 in either direction, wrapping at both ends. Focus
        /// restarts at the first node, which is spoken with its category. For example, Shift+Tab on
        /// All (0) goes to Normal (3).
        /// </summary>
        private static void SwitchFilterCategory(bool forward)
        {
            if (forward)
            {
                _chartDetailFilterCategory++;
                if (_chartDetailFilterCategory > 3) _chartDetailFilterCategory = 0;
            }
            else
            {
                _chartDetailFilterCategory--;
                if (_chartDetailFilterCategory < 0) _chartDetailFilterCategory = 3;
            }

            _chartDetailIndex = 0;
            AnnounceCurrentChartDetailNode(true);
        }

        /// <summary>
        /// Arrow movement speaks the node without repeating the category name.
        /// </summary>
        private static void ReadChartDetailNode()
        {
            AnnounceCurrentChartDetailNode(false);
        }
    }
}
