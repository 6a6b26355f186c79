/*
 * Turns the game's chart and save/load screens into spoken, keyboard-driven lists. Chart nodes are
 * described by matching them to nearby TextMesh labels and key/lock sprites by local-position
 * offsets. On the save/load screen, HandleSaveLoadSceneInput builds the chapter and save-slot
 * button lists once through reflection, then handles Tab, arrow, Enter and Escape presses against
 * the shared static indices. A confirmation Dialog, when one is active, takes over input through
 * HandleSaveLoadDialog until one of its buttons is clicked. While these lists are navigated, the
 * game's KeyInput.AllLock is held on so the game ignores the same keys, and it is released just
 * before a click or exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;
using BepInEx;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// Menu navigation helpers: title menu browsing, item selection, mode/announcement utilities.
    /// </summary>
    public static partial class MenuNavigator
    {
        /// <summary>
        /// Extract node label text from nearby TextMesh in parent container.
        /// </summary>
        static string GetNodeLabelFromTextMesh(Component node)
        {
            // Returns null for missing or destroyed nodes, and for any failure inside the search,
            // so callers can simply test the result for null.
            if (IsNull(node) || IsDestroyed(node)) return null;
            try
            {
                string nodeName = node.gameObject.name;
                // Nodes whose names contain element04 or element07 never get a label from this
                // search.
                if (nodeName.Contains("element04") || nodeName.Contains("element07")) return null;
                Transform t = node.transform;
                Vector3 nodeLocalPos = t.localPosition;
                Transform parent = t.parent;
                if (IsNull(parent)) return null;
                // Searches every TextMesh under the node's parent, so sibling labels are compared
                // in the same local coordinate space as the node.
                TextMesh[] meshes = parent.GetComponentsInChildren<TextMesh>();
                string foundLabel = null;
                float minDist = float.MaxValue;
                foreach (TextMesh tm in meshes)
                {
                    if (IsDestroyed(tm)) continue;
                    string text = tm.text;
                    if (string.IsNullOrEmpty(text)) continue;
                    Vector3 tmPos = tm.transform.localPosition;
                    float dx = tmPos.x - nodeLocalPos.x;
                    float dy = tmPos.y - nodeLocalPos.y;
                    // Only text in a box to the right of and above the node counts: dx 50 to 100
                    // and dy 30 to 55. For a node at (0, 0), text at (60, 40) passes at distance
                    // sqrt(3600 + 1600) ≈ 72.1, while text at (120, 40) is rejected.
                    if (dx < 50f || dx > 100f) continue;
                    if (dy > 55f || dy < 30f) continue;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // If several candidates fall inside the box, the nearest one wins. If none
                    // does, foundLabel stays null.
                    if (dist < minDist)
                    {
                        minDist = dist;
                        foundLabel = text;
                    }
                }
                return foundLabel;
            }
            catch { return null; }
        }

        /// <summary>
        /// Get child node info for chart detail scene.
        /// Returns type (normal/choice/ending) and child text.
        /// </summary>
        static string GetChartDetailNodeInfo(Component node)
        {
            // Returns an empty string for a missing node. Every other path returns at least a type
            // word.
            if (IsNull(node) || IsDestroyed(node)) return "";
            try
            {
                string nodeName = node.gameObject.name;
                
                // Handle navigation elements
                if (nodeName.Contains("element04")) return L("Previous chapter", "上一章", "前章");
                if (nodeName.Contains("element07")) return L("Next chapter", "下一章", "次章");
                
                
                // The type word comes from the object name alone, so it is available even when no
                // nearby text is found.
                string nodeType = GetNodeTypeString(nodeName);
                Transform t = node.transform;
                Vector3 nodeLocalPos = t.localPosition;
                Transform parent = t.parent;
                // With no parent there are no siblings to search, so only the type word is
                // returned.
                if (IsNull(parent)) return nodeType;

                // The texts are sorted into two buckets by vertical offset, each keeping its own
                // nearest match. This lets the text level with the node outrank text above it.
                string foundTextAbove = "";
                string foundTextSameLevel = "";
                float minDistAbove = float.MaxValue;
                float minDistSameLevel = float.MaxValue;

                foreach (TextMesh tm in parent.GetComponentsInChildren<TextMesh>())
                {
                    if (IsDestroyed(tm)) continue;
                    string text = tm.text;
                    if (string.IsNullOrEmpty(text)) continue;
                    
                    Vector3 tmPos = tm.transform.localPosition;
                    float dx = tmPos.x - nodeLocalPos.x;
                    float dy = tmPos.y - nodeLocalPos.y;
                    
                    // Skip items with zero local position (page indicators like "1/40")
                    if (Mathf.Abs(tmPos.x) < 1f && Mathf.Abs(tmPos.y) < 1f) continue;
                    
                    // Horizontally only text 50 to 150 units to the right of the node is
                    // considered. Vertically there is no limit here: dy decides the bucket
                    // instead.
                    if (dx < 50f || dx > 150f) continue; 
                    
                    string displayText = text;
                    // With the Chinese patch installed, the raw TextMesh text is run through
                    // DecodeTextCharByChar. An empty decode result keeps the raw text.
                    if (IsChinesePatchInstalled())
                    {
                        string decodedText = DecodeTextCharByChar(text);
                        if (!string.IsNullOrEmpty(decodedText))
                            displayText = decodedText;
                    }

                    // Placeholder "NO DATA" text is checked after decoding and dropped, in any
                    // letter case and with surrounding spaces ignored.
                    if (displayText.Trim().Equals("NO DATA", StringComparison.OrdinalIgnoreCase)) continue;

                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Text more than 50 units above the node goes to the "above" bucket. Anything
                    // at dy 50 or less, including text below the node, counts as same level.
                    if (dy > 50f)
                    {
                        // Text above node (lower priority)
                        if (dist < minDistAbove)
                        {
                            minDistAbove = dist;
                            foundTextAbove = displayText;
                        }
                    }
                    else
                    {
                        // Text at same level as node - this is the main text
                        if (dist < minDistSameLevel)
                        {
                            minDistSameLevel = dist;
                            foundTextSameLevel = displayText;
                        }
                    }
                }
                
                // Check for key/lock info
                string keyLockInfo = GetKeyLockInfo(parent, nodeLocalPos);
                
                // Build final string: same-level text first (priority), then above text, then node type, then lock status
                var sb = new System.Text.StringBuilder();
                // Pieces are joined as "same, above (type) locks". For example, same-level
                // "Chapter 1", above "A", type Normal and a key icon give "Chapter 1, A (Normal)
                // [Key]". With no text at all the result is just "Normal [Key]".
                if (!string.IsNullOrEmpty(foundTextSameLevel))
                    sb.Append(foundTextSameLevel);
                if (!string.IsNullOrEmpty(foundTextAbove))
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(foundTextAbove);
                }
                if (sb.Length > 0)
                {
                    sb.Append(" (");
                    sb.Append(nodeType);
                    sb.Append(")");
                }
                else
                {
                    sb.Append(nodeType);
                }
                if (!string.IsNullOrEmpty(keyLockInfo))
                {
                    sb.Append(" ");
                    sb.Append(keyLockInfo);
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                // Errors are logged through LogErrorThrottled under a fixed key, and a generic
                // "Node" label is still returned, so the user always hears something.
                LogErrorThrottled("chart_detail_info", "GetChartDetailNodeInfo error: " + e.Message, 5f);
                return L("Node", "节点", "ノード");
            }
        }
        
        /// <summary>
        /// Checks run in order element01, element02, element03. The first substring found decides
        /// the type, and any other name falls back to the generic "Node".
        /// </summary>
        static string GetNodeTypeString(string btnName)
        {
            if (btnName.Contains("element01")) return L("Normal", "普通节点", "通常");
            if (btnName.Contains("element02")) return L("Choice", "选择节点", "選択");
            if (btnName.Contains("element03")) return L("Ending", "结局节点", "エンド");
            return L("Node", "节点", "ノード");
        }
        
        /// <summary>
        /// Returns an empty string when no icon is found, when the parent is missing, or on any
        /// exception. The caller appends the result only when it is non-empty.
        /// </summary>
        static string GetKeyLockInfo(Transform parent, Vector3 nodeLocalPos)
        {
            if (IsNull(parent)) return "";
            try
            {
                // Scans every SpriteBase under the node's parent for icons placed at a fixed
                // offset from the node.
                SpriteBase[] sprites = parent.GetComponentsInChildren<SpriteBase>();
                bool hasKey = false;
                bool hasUnlockedLock = false;
                bool hasLockedLock = false;
                
                foreach (SpriteBase sprite in sprites)
                {
                    if (IsDestroyed(sprite)) continue;
                    string spriteName = sprite.gameObject.name;
                    Vector3 spritePos = sprite.transform.localPosition;
                    float dx = spritePos.x - nodeLocalPos.x;
                    float dy = spritePos.y - nodeLocalPos.y;
                    
                    // Key/lock icons are positioned to the right of the node (x+100 to +300)
                    // and above the node (y+60 to +120)
                    if (dx < 100f || dx > 300f) continue;
                    if (dy < 60f || dy > 120f) continue;
                    
                    // Each sprite sets at most one flag, because of the else-if chain. Separate
                    // sprites can set several flags, so a key and a lock can both be reported.
                    if (spriteName.Contains("element06a"))
                        hasKey = true;
                    else if (spriteName.Contains("element06c"))
                        hasUnlockedLock = true;  // unlocked lock
                    else if (spriteName.Contains("element06b"))
                        hasLockedLock = true;  // locked lock
                }
                
                // Tags are emitted in a fixed order, key then unlocked lock then locked lock,
                // separated by spaces. For example: "[Key] [Lock (Locked)]".
                StringBuilder result = new StringBuilder();
                if (hasKey) result.Append("[").Append(L("Key", "Key", "鍵")).Append("]");
                if (hasUnlockedLock) { if (result.Length > 0) result.Append(" "); result.Append("[").Append(L("Lock (Unlocked)", "锁 (已解锁)", "錠 (解除済)")).Append("]"); }
                if (hasLockedLock) { if (result.Length > 0) result.Append(" "); result.Append("[").Append(L("Lock (Locked)", "锁 (未解锁)", "錠 (未解除)")).Append("]"); }
                
                return result.ToString();
            }
            catch { return ""; }
        }
        
        /// <summary>
        /// Handle SaveLoadScene navigation - browse chapter and save buttons.
        /// </summary>
        static void HandleSaveLoadSceneInput()
        {
            // Uses GetKeyDown, so this relies on being called once per frame. An active
            // confirmation Dialog is checked first and takes all input for that frame.
            Type dialogType = Type.GetType("Dialog, Assembly-CSharp");
            if (NotNull(dialogType))
            {
                UnityEngine.Object dialogObj = UnityEngine.Object.FindObjectOfType(dialogType);
                Component dialog = dialogObj as Component;
                if (NotNull(dialog) && dialog.gameObject.activeInHierarchy)
                {
                    HandleSaveLoadDialog(dialog, dialogType);
                    return;
                }
                else if (_saveLoadDialogActive)
                {
                    _saveLoadDialogActive = false;
                    _saveLoadDialogButtons.Clear();
                }
            }

            // The chapter and slot lists are built once and reused until ResetSaveLoadScene clears
            // the flag.
            if (!_saveLoadSceneInitialized)
            {
                InitializeSaveLoadScene();
            }

            Type chartSelectType = Type.GetType("ChartSelectScene, Assembly-CSharp");
            // Chart-select presence is captured before handling keys, because Escape uses it to
            // decide whether to leave for the title screen.
            bool isChartSelectActive = NotNull(chartSelectType) && NotNull(UnityEngine.Object.FindObjectOfType(chartSelectType));

            Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");
            if (NotNull(keyInputType))
            {
                // AllLock is set on every frame the list is being browsed, so the game's own input
                // handler ignores these key presses.
                FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(allLockField)) allLockField.SetValue(null, true);
            }

            bool isSaveMode = false;
            Type saveLoadType = Type.GetType("SaveLoadScene, Assembly-CSharp");
            if (NotNull(saveLoadType))
            {
                FieldInfo modeField = saveLoadType.GetField("SaveLoadMode", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(modeField))
                {
                    // The mode is read as an enum or value through ToString and compared with
                    // "Save". If the field is missing or null, load mode is assumed.
                    isSaveMode = (modeField.GetValue(null)?.ToString() ?? "") == "Save";
                }
            }

            // Tab flips _saveLoadCategory between 0 (chapters) and 1 (save slots), but only in
            // load mode. In save mode only the slot list is used, and Tab falls through to the
            // other key checks.
            if (Input.GetKeyDown(KeyCode.Tab) && !isSaveMode)
            {
                _saveLoadCategory = 1 - _saveLoadCategory;
                TolkWrapper.Output(_saveLoadCategory == 0 ? L("Chapter List", "章节列表", "チャプター一覧") : L("Save List", "档案列表", "セーブ一覧"), true);
                if (_saveLoadCategory == 0) ReadSaveLoadButton();
                else ReadCurrentSaveSlot();
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Up moves to the previous entry of the current list and wraps from the first
                // entry to the last. For example, with 5 buttons, index 0 becomes 4.
                if (_saveLoadCategory == 0 && _saveLoadButtons.Count > 0)
                {
                    _saveLoadBtnIndex--;
                    if (_saveLoadBtnIndex < 0) _saveLoadBtnIndex = _saveLoadButtons.Count - 1;
                    ReadSaveLoadButton();
                }
                else if (_saveLoadCategory == 1 && _saveSlotButtons.Count > 0)
                {
                    _saveSlotIndex--;
                    if (_saveSlotIndex < 0) _saveSlotIndex = _saveSlotButtons.Count - 1;
                    ReadCurrentSaveSlot();
                }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Down moves forward and wraps from the last entry back to 0. An empty list leaves
                // the index untouched and says nothing.
                if (_saveLoadCategory == 0 && _saveLoadButtons.Count > 0)
                {
                    _saveLoadBtnIndex++;
                    if (_saveLoadBtnIndex >= _saveLoadButtons.Count) _saveLoadBtnIndex = 0;
                    ReadSaveLoadButton();
                }
                else if (_saveLoadCategory == 1 && _saveSlotButtons.Count > 0)
                {
                    _saveSlotIndex++;
                    if (_saveSlotIndex >= _saveSlotButtons.Count) _saveSlotIndex = 0;
                    ReadCurrentSaveSlot();
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // The lock is released before clicking so the game can react to the selection.
                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField)) allLockField.SetValue(null, false);
                }

                if (_saveLoadCategory == 0) ClickSaveLoadButton();
                else ClickSaveSlot();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField)) allLockField.SetValue(null, false);
                }

                // The lists are cleared so that the screen is rebuilt the next time it is entered.
                ResetSaveLoadScene();
                
                // When ChartSelectScene is present, the title scene is loaded with the SceneMode
                // value named Single. Otherwise only the lock and cached lists are reset.
                if (isChartSelectActive)
                {
                    Type gameType = Type.GetType("Game, Assembly-CSharp");
                    if (NotNull(gameType))
                    {
                        Type sceneModeType = gameType.GetNestedType("SceneMode");
                        if (NotNull(sceneModeType))
                        {
                            object singleMode = Enum.Parse(sceneModeType, "Single");
                            MethodInfo changeSceneMethod = gameType.GetMethod("ChangeScene", BindingFlags.Public | BindingFlags.Static);
                            if (NotNull(changeSceneMethod)) 
                                changeSceneMethod.Invoke(null, new object[] { "TitleScene", singleMode });
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Handle Dialog (confirmation popup) navigation.
        /// </summary>
        static void HandleSaveLoadDialog(Component dialogObj, Type dialogType)
        {
            // Setup runs only on the first frame of a dialog. _saveLoadDialogActive stays true
            // until a button is clicked or the dialog disappears.
            if (!_saveLoadDialogActive)
            {
                _saveLoadDialogActive = true;
                _saveLoadDialogButtons.Clear();
                _saveLoadDialogIndex = 0;
                
                // Buttons are added No first, then Yes, and only when active. So index 0 is the No
                // button whenever that button was found.
                FieldInfo noButtonField = dialogType.GetField("NoButton", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo yesButtonField = dialogType.GetField("YesButton", BindingFlags.Public | BindingFlags.Instance);
                
                if (NotNull(noButtonField))
                {
                    Component btn = noButtonField.GetValue(dialogObj) as Component;
                    if (NotNull(btn) && btn.gameObject.activeInHierarchy)
                        _saveLoadDialogButtons.Add(btn);
                }
                
                if (NotNull(yesButtonField))
                {
                    Component btn = yesButtonField.GetValue(dialogObj) as Component;
                    if (NotNull(btn) && btn.gameObject.activeInHierarchy)
                        _saveLoadDialogButtons.Add(btn);
                }
                
                // The announcement names the first button and the count, for example "Confirmation
                // dialog. Cancel, 1/2".
                string announce = L("Confirmation dialog. ", "确认对话框。", "確認ダイアログ。");
                if (_saveLoadDialogButtons.Count > 0)
                {
                    string btnName = GetDialogButtonName(_saveLoadDialogButtons[0]);
                    announce += btnName + ", 1/" + _saveLoadDialogButtons.Count;
                }
                TolkWrapper.Output(announce, true);
                // The list screen's lock is released once, so input falls through to the game.
                if (_saveLoadDialogButtons.Count == 0) SetKeyInputAllLock(false);
            }
            
            // With no usable buttons, this code leaves the dialog to the game on every frame.
            if (_saveLoadDialogButtons.Count == 0) return;
            
            Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");
            if (NotNull(keyInputType))
            {
                // Re-asserted every frame the dialog is navigated, so arrow keys move only this
                // code's selection.
                FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(allLockField)) allLockField.SetValue(null, true);
            }
            
            // Left and Up both move back, and Right and Down both move forward, wrapping at either
            // end.
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.UpArrow))
            {
                _saveLoadDialogIndex--;
                if (_saveLoadDialogIndex < 0) _saveLoadDialogIndex = _saveLoadDialogButtons.Count - 1;
                ReadSaveLoadDialogButton();
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.DownArrow))
            {
                _saveLoadDialogIndex++;
                if (_saveLoadDialogIndex >= _saveLoadDialogButtons.Count) _saveLoadDialogIndex = 0;
                ReadSaveLoadDialogButton();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField)) allLockField.SetValue(null, false);
                }
                ClickSaveLoadDialogButton();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape selects index 0 and clicks it, which picks the No button when it was
                // captured first.
                _saveLoadDialogIndex = 0;
                if (NotNull(keyInputType))
                {
                    FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(allLockField)) allLockField.SetValue(null, false);
                }
                ClickSaveLoadDialogButton();
            }
        }

        /// <summary>
        /// Matching is done on the lowercased object name. The first matching code wins.
        /// </summary>
        static string GetDialogButtonName(Component btn)
        {
            if (IsNull(btn)) return "";
            string name = btn.gameObject.name.ToLower();
            
            if (name.Contains("b02a")) return L("Load", "载入", "ロード");
            if (name.Contains("b03")) return L("Cancel", "取消", "キャンセル");
            if (name.Contains("b02b") || name.Contains("b02c")) return L("Save", "保存", "セーブ");
            if (name.Contains("b02h")) return L("End", "结束", "終了");
            if (name.Contains("b02d")) return L("Confirm", "确定", "確定");
            
            // Try direct readable name
            return GetButtonReadableName(btn.gameObject.name) ?? btn.gameObject.name;
        }

        /// <summary>
        /// Announces "name, position/count". For example, the second of two buttons is read as
        /// "Load, 2/2".
        /// </summary>
        static void ReadSaveLoadDialogButton()
        {
            if (_saveLoadDialogIndex >= 0 && _saveLoadDialogIndex < _saveLoadDialogButtons.Count)
            {
                string btnName = GetDialogButtonName(_saveLoadDialogButtons[_saveLoadDialogIndex]);
                TolkWrapper.Output(btnName + ", " + (_saveLoadDialogIndex + 1) + "/" + _saveLoadDialogButtons.Count, true);
            }
        }

        static void ClickSaveLoadDialogButton()
        {
            // Returns without clearing the dialog state if the index is out of range. A null
            // button also returns early, before the state is cleared.
            if (_saveLoadDialogIndex < 0 || _saveLoadDialogIndex >= _saveLoadDialogButtons.Count) return;
            Component btn = _saveLoadDialogButtons[_saveLoadDialogIndex];
            if (IsNull(btn)) return;

            Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");

            // Reflection reads the button's OnClicked delegate and invokes it without
            // parameters.
            FieldInfo onClickedField = btn.GetType().GetField("OnClicked", BindingFlags.Public | BindingFlags.Instance);
            if (NotNull(onClickedField))
            {
                Delegate del = onClickedField.GetValue(btn) as Delegate;
                if (NotNull(del))
                {
                    try
                    {
                        // DynamicInvoke runs every handler in a multicast delegate.
                        del.DynamicInvoke();
                        if (NotNull(keyInputType))
                        {
                            FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                            if (NotNull(allLockField))
                            {
                                // After a click, the lock is re-applied and _unlockInputTime is
                                // set 0.2 seconds ahead, so the Enter press that made the click
                                // does not also reach the game.
                                allLockField.SetValue(null, true);
                                _unlockInputTime = Time.time + 0.2f;
                            }
                        }
                    }
                    catch (Exception e) { LogErrorThrottled("save_load_dialog_click", "ClickSaveLoadDialogButton error: " + e.Message, 5f); }
                }
            }
            // The dialog state is cleared in every case that reaches here. If the dialog is still
            // on screen next frame, it is rebuilt and announced again.
            _saveLoadDialogActive = false;
            _saveLoadDialogButtons.Clear();
            
        }

        /// <summary>
        /// Looks up the first loaded SaveLoadScene object. It counts as active only if its
        /// GameObject is active in the hierarchy. A missing type or object gives false.
        /// </summary>
        static bool IsSaveLoadSceneActive()
        {
            Type type = Type.GetType("SaveLoadScene, Assembly-CSharp");
            if (NotNull(type))
            {
                UnityEngine.Object obj = UnityEngine.Object.FindObjectOfType(type);
                Component comp = obj as Component;
                return NotNull(comp) && comp.gameObject.activeInHierarchy;
            }
            return false;
        }

        /// <summary>
        /// Same test as above, for the chart detail scene.
        /// </summary>
        static bool IsChartDetailSceneActive()
        {
            Type type = Type.GetType("ChartDetailScene, Assembly-CSharp");
            if (NotNull(type))
            {
                UnityEngine.Object obj = UnityEngine.Object.FindObjectOfType(type);
                Component comp = obj as Component;
                return NotNull(comp) && comp.gameObject.activeInHierarchy;
            }
            return false;
        }

        /// <summary>
        /// Builds both button lists and all indices from scratch. -1 for
        /// _currentProgressChapterIndex means no chapter is marked as current.
        /// </summary>
        static void InitializeSaveLoadScene()
        {
            _saveLoadButtons.Clear();
            _saveSlotButtons.Clear();
            _saveLoadBtnIndex = 0;
            _saveSlotIndex = 0;
            _saveLoadCategory = 0;
            _currentProgressChapterIndex = -1;
            
            string currentChartLabel = null;
            Type chartSelectType = Type.GetType("ChartSelectScene, Assembly-CSharp");
            // The chapter list and the current-progress marker are built only when the
            // ChartSelectScene type exists.
            if (NotNull(chartSelectType))
            {
                // Get current progress chart label
                string lastChartLabelMeta = null;
                Type saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (NotNull(saveDataType))
                {
                    // The progress label is read first from SaveData.Slot.LastChartLabel.
                    FieldInfo slotField = saveDataType.GetField("Slot", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(slotField))
                    {
                        object slotObj = slotField.GetValue(null);
                        if (NotNull(slotObj))
                        {
                            FieldInfo lastChartLabelField = slotObj.GetType().GetField("LastChartLabel", BindingFlags.Public | BindingFlags.Instance);
                            if (NotNull(lastChartLabelField))
                            {
                                lastChartLabelMeta = lastChartLabelField.GetValue(slotObj) as string;
                            }
                        }
                    }
                    
                    // If that is empty, the code falls back to LastChartLabelMeta of element 20 in
                    // SaveData.Common.SlotMeta. The array must be longer than 20 for this to be
                    // read.
                    if (string.IsNullOrEmpty(lastChartLabelMeta))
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
                                    Array slotMeta = slotMetaField.GetValue(commonObj) as Array;
                                    if (NotNull(slotMeta) && slotMeta.Length > 20)
                                    {
                                        object slot00Meta = slotMeta.GetValue(20);
                                        if (NotNull(slot00Meta))
                                        {
                                            FieldInfo lastChartLabelMetaField = slot00Meta.GetType().GetField("LastChartLabelMeta", BindingFlags.Public | BindingFlags.Instance);
                                            if (NotNull(lastChartLabelMetaField))
                                            {
                                                lastChartLabelMeta = lastChartLabelMetaField.GetValue(slot00Meta) as string;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(lastChartLabelMeta))
                {
                    FieldInfo currentPointField = chartSelectType.GetField("CurrentPoint", BindingFlags.Public | BindingFlags.Static);
                    if (NotNull(currentPointField))
                    {
                        // The saved label is a key into ChartSelectScene.CurrentPoint. The mapped
                        // value is the display text compared with chapter titles below, decoded
                        // first when the Chinese patch is installed.
                        IDictionary currentPoint = currentPointField.GetValue(null) as IDictionary;
                        if (NotNull(currentPoint) && currentPoint.Contains(lastChartLabelMeta))
                        {
                            string csLabel = currentPoint[lastChartLabelMeta] as string;
                            currentChartLabel = IsChinesePatchInstalled() ? DecodeTextCharByChar(csLabel) : csLabel;
                        }
                    }
                }

                UnityEngine.Object csObj = UnityEngine.Object.FindObjectOfType(chartSelectType);
                if (NotNull(csObj))
                {
                    // The chapter buttons come from the scene's buttonList field. Count and the
                    // Item indexer are read by reflection, so any list type with those members
                    // works.
                    FieldInfo buttonListField = chartSelectType.GetField("buttonList", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (NotNull(buttonListField))
                    {
                        object buttonListObj = buttonListField.GetValue(csObj);
                        if (NotNull(buttonListObj))
                        {
                            PropertyInfo countProp = buttonListObj.GetType().GetProperty("Count");
                            PropertyInfo itemProp = buttonListObj.GetType().GetProperty("Item");
                            if (NotNull(countProp) && NotNull(itemProp))
                            {
                                int count = (int)countProp.GetValue(buttonListObj, null);
                                Type strListType = Type.GetType("StrList, Assembly-CSharp");
                                MethodInfo getChartTitleMethod = null;
                                if (NotNull(strListType))
                                {
                                    // StrList.getChartTitle, when found, gives the title for each
                                    // loop index i. That title is used only to find the
                                    // current-progress chapter.
                                    getChartTitleMethod = strListType.GetMethod("getChartTitle", BindingFlags.Public | BindingFlags.Static);
                                }

                                for (int i = 0; i < count; i++)
                                {
                                    object btnObj = itemProp.GetValue(buttonListObj, new object[] { i });
                                    Component btnComp = btnObj as Component;
                                    if (NotNull(btnComp))
                                    {
                                        _saveLoadButtons.Add(btnComp);

                                        string chartTitle = null;
                                        if (NotNull(getChartTitleMethod))
                                        {
                                            string rawTitle = getChartTitleMethod.Invoke(null, new object[] { i }) as string;
                                            chartTitle = IsChinesePatchInstalled() ? DecodeTextCharByChar(rawTitle) : rawTitle;
                                        }

                                        // The current index is the button's position in
                                        // _saveLoadButtons. If several titles match, the last
                                        // match wins.
                                        if (!string.IsNullOrEmpty(currentChartLabel) && !string.IsNullOrEmpty(chartTitle) && chartTitle == currentChartLabel)
                                        {
                                            _currentProgressChapterIndex = _saveLoadButtons.Count - 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Type saveLoadType = Type.GetType("SaveLoadScene, Assembly-CSharp");
            if (NotNull(saveLoadType))
            {
                UnityEngine.Object slObj = UnityEngine.Object.FindObjectOfType(saveLoadType);
                if (NotNull(slObj))
                {
                    // The save-slot buttons are taken in order from the SaveLoadScene's
                    // DummyButtons field, skipping null entries.
                    FieldInfo dummyButtonsField = saveLoadType.GetField("DummyButtons", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (NotNull(dummyButtonsField))
                    {
                        object dummyObj = dummyButtonsField.GetValue(slObj);
                        if (NotNull(dummyObj))
                        {
                            PropertyInfo countProp = dummyObj.GetType().GetProperty("Count");
                            PropertyInfo itemProp = dummyObj.GetType().GetProperty("Item");
                            if (NotNull(countProp) && NotNull(itemProp))
                            {
                                int count = (int)countProp.GetValue(dummyObj, null);
                                for (int i = 0; i < count; i++)
                                {
                                    object btnObj = itemProp.GetValue(dummyObj, new object[] { i });
                                    Component btnComp = btnObj as Component;
                                    if (NotNull(btnComp))
                                    {
                                        _saveSlotButtons.Add(btnComp);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The flag is set even if both lists came out empty, so setup is not retried on every
            // frame.
            _saveLoadSceneInitialized = true;

            bool isSaveMode = false;
            if (NotNull(saveLoadType))
            {
                FieldInfo modeField = saveLoadType.GetField("SaveLoadMode", BindingFlags.Public | BindingFlags.Static);
                if (NotNull(modeField))
                {
                    isSaveMode = (modeField.GetValue(null)?.ToString() ?? "") == "Save";
                }
            }

            // In save mode the slot list is the only one used, and its first entry is read out at
            // once.
            if (isSaveMode)
            {
                _saveLoadCategory = 1;
                _saveSlotIndex = 0;
                if (_saveSlotButtons.Count > 0) ReadCurrentSaveSlot();
            }
            else
            {
                string announce = "";
                
                // In load mode the first chapter is announced by its object-derived name, with "
                // (Current)" added when it is the progress chapter. For example: "Prologue
                // (Current), 1/12".
                if (_saveLoadButtons.Count > 0)
                {
                    Component firstBtn = _saveLoadButtons[0];
                    if (NotNull(firstBtn) && !IsDestroyed(firstBtn))
                    {
                        string text = GetButtonReadableName(firstBtn.gameObject.name);
                        if (string.IsNullOrEmpty(text)) text = firstBtn.gameObject.name;
                        string suffix = (_currentProgressChapterIndex == 0 ? L(" (Current)", " (当前进度)", " (現在地)") : "");
                        announce = text + suffix + ", 1/" + _saveLoadButtons.Count;
                    }
                }
                else if (_saveSlotButtons.Count > 0)
                {
                    _saveLoadCategory = 1;
                    announce = L("Auto Save", "自动存档", "オートセーブ") + ", 1/" + _saveSlotButtons.Count;
                }
                
                // The key help is spoken once, before the first announcement. _shownSaveLoadHelp
                // is static and is not cleared by ResetSaveLoadScene, so the help stays silent
                // after that.
                if (!_shownSaveLoadHelp)
                {
                    _shownSaveLoadHelp = true;
                    string help = L("Load. Tab to switch between chapters and saves, Up/Down to select, Enter to confirm, ESC to go back. ", "读档。Tab切换章节和档案列表，上下选择，回车确定，ESC返回。", "ロード。Tabでチャプターとセーブを切替、上下で選択、Enterで決定、ESCで戻る。");
                    TolkWrapper.Output(help + announce, true);
                }
                else
                {
                    TolkWrapper.Output(announce, true);
                }
            }
        }

        /// <summary>
        /// Clearing the initialized flag makes the next HandleSaveLoadSceneInput call rebuild
        /// everything. Indices and category are left as they are until InitializeSaveLoadScene sets
        /// them.
        /// </summary>
        static void ResetSaveLoadScene()
        {
            _saveLoadSceneInitialized = false;
            _saveLoadButtons.Clear();
            _saveSlotButtons.Clear();
            _currentProgressChapterIndex = -1;
        }

        /// <summary>
        /// The name comes from GetButtonTextTitle first, then the readable object name, then the
        /// raw object name. It is read as "text, position/count", with " (Current)" added for the
        /// progress chapter.
        /// </summary>
        static void ReadSaveLoadButton()
        {
            if (_saveLoadBtnIndex >= 0 && _saveLoadBtnIndex < _saveLoadButtons.Count)
            {
                Component btn = _saveLoadButtons[_saveLoadBtnIndex];
                if (NotNull(btn) && !IsDestroyed(btn))
                {
                    string text = GetButtonTextTitle(btn);
                    if (string.IsNullOrEmpty(text)) text = GetButtonReadableName(btn.gameObject.name);
                    if (string.IsNullOrEmpty(text)) text = btn.gameObject.name;
                    
                    string suffix = (_saveLoadBtnIndex == _currentProgressChapterIndex ? L(" (Current)", " (当前进度)", " (現在地)") : "");
                    TolkWrapper.Output(text + suffix + ", " + (_saveLoadBtnIndex + 1) + "/" + _saveLoadButtons.Count, true);
                }
            }
        }

        /// <summary>
        /// Only a live button within range is clicked. The cached lists are cleared first, so a
        /// rebuilt screen starts fresh after ClickGameButton acts.
        /// </summary>
        static void ClickSaveLoadButton()
        {
            if (_saveLoadBtnIndex >= 0 && _saveLoadBtnIndex < _saveLoadButtons.Count)
            {
                Component btn = _saveLoadButtons[_saveLoadBtnIndex];
                if (NotNull(btn) && !IsDestroyed(btn))
                {
                    ResetSaveLoadScene();
                    ClickGameButton(btn);
                }
            }
        }
    }
}
