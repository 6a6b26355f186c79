/*
 * Speaks save slot details, decodes stored text, and drives keyboard navigation of the options
 * screen for a screen reader. It reaches the game types SaveData, StrList, GameInitialize and
 * OptionScene only through reflection, so a missing member usually gives a shorter announcement
 * instead of an exception. A save slot announcement starts from a title. The chapter label and
 * chapter title are added by whole-string lookup in StrList arrays, and the last message is added
 * through a per-character map loaded once from a JSON file beside the plugin assembly. Options
 * navigation is driven by HandleOptionSceneInput, which reads Input.GetKeyDown and Time.time and
 * shares _optionButtons, _optionIndex and _optionValueIndex with the rescan and read methods.
 * Clearing _optionButtons and setting _pendingRescanTime is how a page switch or a destroyed row
 * triggers a delayed rebuild, and paired pending flags with due times delay read-backs after a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// 菜单和开始画面导航系统
    /// 处理语言选择界面和主菜单的无障碍支持
    /// </summary>
    public static partial class MenuNavigator
    {
        #region 存档界面导航

        /// <summary>
        /// 读取当前选中存档的信息
        /// </summary>
        private static void ReadCurrentSaveSlot()
        {
            // Guards against an index left over from an older or shorter list; an out-of-range
            // index announces nothing at all.
            if (_saveSlotIndex < 0 || _saveSlotIndex >= _saveSlotButtons.Count)
                return;
            
            // List position 0 is the auto save entry and is looked up as game slot 20; every other
            // position uses its own number, so position 3 queries slot 3. The spoken position
            // still comes from _saveSlotIndex, not from slotIndex.
            int slotIndex = _saveSlotIndex == 0 ? 20 : _saveSlotIndex;
            string title = _saveSlotIndex == 0 ? L("Auto Save", "自动存档", "オートセーブ") : L("Save Slot ", "存档 ", "セーブ ") + _saveSlotIndex;
            
            // Without the SaveData type the slot cannot be checked, so only the title and 1-based
            // position are spoken, e.g. index 3 of 21 buttons gives "Save Slot 3, 4/21".
            Type saveDataType = Type.GetType("SaveData, Assembly-CSharp");
            if (IsNull(saveDataType))
            {
                TolkWrapper.Output(title + ", " + (_saveSlotIndex + 1) + "/" + _saveSlotButtons.Count, true);
                return;
            }
            
            // 检查存档是否存在
            MethodInfo isActiveMethod = saveDataType.GetMethod("IsActive", BindingFlags.Static | BindingFlags.Public);
            if (IsNull(isActiveMethod))
            {
                TolkWrapper.Output(title + ", " + (_saveSlotIndex + 1) + "/" + _saveSlotButtons.Count, true);
                return;
            }
            
            try
            {
                // IsActive is called with the game slot number, not the list position. A non-bool
                // return makes the cast throw, and the outer catch then reports the slot as having
                // no data.
                bool isActive = (bool)isActiveMethod.Invoke(null, new object[] { slotIndex });
                
                if (isActive)
                {
                    // 获取存档描述
                    string saveDesc = "";
                    // Any reflection failure while gathering metadata is swallowed here, so an
                    // existing slot is still announced as existing, just with fewer details.
                    try
                    {
                        // Common is a static field whose object holds SlotMeta; each step below
                        // stops quietly on a missing member or null value instead of throwing.
                        FieldInfo commonField = saveDataType.GetField("Common", BindingFlags.Static | BindingFlags.Public);
                        if (NotNull(commonField))
                        {
                            object commonData = commonField.GetValue(null);
                            if (NotNull(commonData))
                            {
                                FieldInfo slotMetaField = commonData.GetType().GetField("SlotMeta", BindingFlags.Instance | BindingFlags.Public);
                                if (NotNull(slotMetaField))
                                {
                                    // SlotMeta is read as a plain Array and indexed by the game
                                    // slot number, so the auto save at slot 20 needs at least 21
                                    // entries or all of its details are skipped.
                                    Array slotMetaArray = slotMetaField.GetValue(commonData) as Array;
                                    if (NotNull(slotMetaArray) && slotIndex < slotMetaArray.Length)
                                    {
                                        object slotMeta = slotMetaArray.GetValue(slotIndex);
                                        if (NotNull(slotMeta))
                                        {
                                            // 提取日期 (DateStringMeta)
                                            FieldInfo dateField = slotMeta.GetType().GetField("DateStringMeta", BindingFlags.Instance | BindingFlags.Public);
                                            // The date is held back and appended after everything
                                            // else, so the spoken order is title, chapter label,
                                            // chapter title, last message, then date.
                                            saveDesc = NotNull(dateField) ? dateField.GetValue(slotMeta) as string : "";
                                            
                                            // 提取并解码章节标签 (LastChartLabelMeta)
                                            FieldInfo chartLabelField = slotMeta.GetType().GetField("LastChartLabelMeta", BindingFlags.Instance | BindingFlags.Public);
                                            if (NotNull(chartLabelField))
                                            {
                                                string garbledLabel = chartLabelField.GetValue(slotMeta) as string;
                                                if (!string.IsNullOrEmpty(garbledLabel))
                                                {
                                                    // Labels are matched as whole strings against
                                                    // StrList arrays; a null or empty result means no
                                                    // match, and the piece is left out rather than
                                                    // speaking the stored text.
                                                    string decodedLabel = DecodeUsingStrList(garbledLabel);
                                                    if (!string.IsNullOrEmpty(decodedLabel))
                                                    {
                                                        title += ", " + decodedLabel;
                                                    }
                                                }
                                            }
                                            
                                            // 解码章节标题
                                            FieldInfo chartTitleField = slotMeta.GetType().GetField("ChartTitleMeta", BindingFlags.Instance | BindingFlags.Public);
                                            if (NotNull(chartTitleField))
                                            {
                                                string garbled = chartTitleField.GetValue(slotMeta) as string;
                                                if (!string.IsNullOrEmpty(garbled))
                                                {
                                                    // The chapter title goes through the same
                                                    // whole-string table lookup as the label, so both
                                                    // can add a part to the title independently.
                                                    string decoded = DecodeUsingStrList(garbled);
                                                    if (!string.IsNullOrEmpty(decoded))
                                                    {
                                                        title += ", " + decoded;
                                                    }
                                                }
                                            }
                                            
                                            // 解码最后对白
                                            FieldInfo lastMesField = slotMeta.GetType().GetField("LastMesMeta", BindingFlags.Instance | BindingFlags.Public);
                                            if (NotNull(lastMesField))
                                            {
                                                string garbled = lastMesField.GetValue(slotMeta) as string;
                                                if (!string.IsNullOrEmpty(garbled))
                                                {
                                                    // The last message is free text with no table entry,
                                                    // so it uses the per-character map instead. That
                                                    // call returns null when no character was mapped,
                                                    // which drops the line, and it returns the input
                                                    // unchanged when no patch is detected.
                                                    string decoded = DecodeTextCharByChar(garbled);
                                                    if (!string.IsNullOrEmpty(decoded))
                                                    {
                                                        title += ", " + decoded;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    
                    // A null date from the "as string" cast counts as empty and adds nothing.
                    if (!string.IsNullOrEmpty(saveDesc))
                    {
                        title += ", " + saveDesc;
                    }
                }
                else
                {
                    // IsActive returned false, so the slot is empty and no metadata is read.
                    title += L(", no data", ", 无数据", ", データなし");
                }
            }
            catch (Exception ex)
            {
                // After logging, the slot is spoken as having no data, so the user still hears its
                // title and position.
                LogErrorThrottled("read_save_slot", "ReadCurrentSaveSlot error: " + ex.Message, 5f);
                title += L(", no data", ", 无数据", ", データなし");
            }
            
            // Every path past the index guard ends in exactly one announcement. For example, index
            // 0 of 10 buttons with no details gives "Auto Save, 1/10".
            TolkWrapper.Output(title + ", " + (_saveSlotIndex + 1) + "/" + _saveSlotButtons.Count, true);
        }

        /// <summary>
        /// 点击当前选中的存档
        /// </summary>
        private static void ClickSaveSlot()
        {
            // Clicks by invoking the slot button's public OnClicked delegate directly rather than
            // simulating input. An out-of-range index, a null button, a missing field or a null
            // delegate makes it do nothing.
            if (_saveSlotIndex < 0 || _saveSlotIndex >= _saveSlotButtons.Count)
                return;
            
            Component slotButton = _saveSlotButtons[_saveSlotIndex];
            if (IsNull(slotButton))
                return;
            
            FieldInfo onClickedField = slotButton.GetType().GetField("OnClicked", BindingFlags.Instance | BindingFlags.Public);
            if (IsNull(onClickedField))
                return;
            
            // DynamicInvoke below passes no arguments, so a delegate that takes parameters throws,
            // and that error is only logged.
            Delegate onClicked = onClickedField.GetValue(slotButton) as Delegate;
            if (IsNull(onClicked))
                return;
            
            try
            {
                // The delegate is invoked with all its handlers, which is the same call the game's
                // own click would make.
                onClicked.DynamicInvoke();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("click_save_slot", "ClickSaveSlot error: " + ex.Message, 5f);
            }
        }

        #endregion

        #region 字符级汉化支持

        /// <summary>
        /// 从外部映射文件加载字符映射表
        /// </summary>
        private static void LoadCharMapping()
        {
            // The loaded flag is set before the file is read, so a missing or unreadable file is
            // tried only once. Later calls keep whatever map was built, which may be empty.
            if (_charMappingLoaded) return;
            _charMappingLoaded = true;
            
            _charMapping = new Dictionary<char, char>();
            
            try
            {
                // The map file is looked up in the folder of the plugin assembly, not the game
                // folder.
                string dllFolder = System.IO.Path.GetDirectoryName(typeof(MenuNavigator).Assembly.Location);
                string mappingFilePath = System.IO.Path.Combine(dllFolder, "char_mapping_full.json");
                
                if (!System.IO.File.Exists(mappingFilePath))
                {
                    Log.LogWarning("Character mapping file not found: " + mappingFilePath);
                    return;
                }
                
                string json = System.IO.File.ReadAllText(mappingFilePath);
                int count = 0;
                
                // The JSON is scanned with string searches rather than parsed. Each "garbled": key
                // is followed to its quoted value, and a "correct": key must then start within 50
                // characters after that value or the entry is skipped.
                int searchPos = 0;
                while ((searchPos = json.IndexOf("\"garbled\":", searchPos)) >= 0)
                {
                    // The +10 skips the ten characters of the "garbled": key before looking for
                    // the opening quote. When no quote is found, IndexOf returns -1 and
                    // garbledStart becomes 0, which the check below rejects.
                    int garbledStart = json.IndexOf("\"", searchPos + 10) + 1;
                    int garbledEnd = json.IndexOf("\"", garbledStart);
                    
                    // Malformed entries move the search on by one character, so the next IndexOf
                    // finds the following key and the loop cannot stall on the same one.
                    if (garbledStart <= 0 || garbledEnd <= garbledStart)
                    {
                        searchPos++;
                        continue;
                    }
                    
                    // The value is taken verbatim between the quotes, with no JSON unescaping.
                    string garbled = json.Substring(garbledStart, garbledEnd - garbledStart);
                    
                    // The 50-character window keeps a "correct" key belonging to a later entry
                    // from pairing with this garbled value.
                    int correctKeyPos = json.IndexOf("\"correct\":", garbledEnd);
                    if (correctKeyPos < 0 || correctKeyPos > garbledEnd + 50)
                    {
                        searchPos++;
                        continue;
                    }
                    
                    // The same +10 offset skips the "correct": key; a missing quote again gives a
                    // start of 0, which is rejected.
                    int correctStart = json.IndexOf("\"", correctKeyPos + 10) + 1;
                    int correctEnd = json.IndexOf("\"", correctStart);
                    
                    if (correctStart <= 0 || correctEnd <= correctStart)
                    {
                        searchPos++;
                        continue;
                    }
                    
                    string correct = json.Substring(correctStart, correctEnd - correctStart);
                    
                    // Only one-to-one character pairs are stored, and longer strings are ignored.
                    // A garbled character that appears twice keeps the last value read.
                    if (garbled.Length == 1 && correct.Length == 1)
                    {
                        _charMapping[garbled[0]] = correct[0];
                        count++;
                    }
                    
                    // Resuming after the correct value keeps its text from being mistaken for the
                    // next key.
                    searchPos = correctEnd;
                }
            }
            catch (Exception ex)
            {
                // A read failure keeps any pairs already added, so the map can be partial.
                Log.LogError("Failed to load character mapping: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 逐字符解码乱码文本
        /// </summary>
        public static string DecodeTextCharByChar(string garbledText)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(garbledText))
                return garbledText;
            
            // Without a detected patch no mapping applies, and the text is returned unchanged.
            if (!IsChinesePatchInstalled())
                return garbledText;
            
            // The map loads on the first call that gets this far; an empty map returns the input
            // unchanged.
            LoadCharMapping();
            if (_charMapping == null || _charMapping.Count == 0)
                return garbledText;
            
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool hasChineseChar = false;
            
            // Each character is replaced when mapped and kept otherwise. For example, in a
            // five-character string with one mapped character, four characters stay as they were
            // and one is swapped.
            foreach (char c in garbledText)
            {
                if (_charMapping.ContainsKey(c))
                {
                    sb.Append(_charMapping[c]);
                    hasChineseChar = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
            
            // Returns null, not the input, when no character was mapped, so callers treat fully
            // unmapped text as undecodable and omit it.
            return hasChineseChar ? sb.ToString() : null;
        }

        #endregion

        #region 汉化补丁检测与StrList解码

        /// <summary>
        /// 检测是否安装了中文汉化补丁
        /// </summary>
        public static bool IsChinesePatchInstalled()
        {
            // The result is cached in a nullable after the first call. This includes the false set
            // on an error, so detection runs only once.
            if (_isChinesePatchInstalled.HasValue)
                return _isChinesePatchInstalled.Value;

            try
            {
                // First test: whether GameInitialize.DirectoryNames contains the exact entry "ZH".
                Type gameInitType = Type.GetType("GameInitialize, Assembly-CSharp");
                if (NotNull(gameInitType))
                {
                    FieldInfo dirNamesField = gameInitType.GetField("DirectoryNames", BindingFlags.Static | BindingFlags.Public);
                    if (NotNull(dirNamesField))
                    {
                        string[] dirNames = dirNamesField.GetValue(null) as string[];
                        if (NotNull(dirNames))
                        {
                            foreach (string name in dirNames)
                            {
                                if (name == "ZH")
                                {
                                    _isChinesePatchInstalled = true;
                                    return true;
                                }
                            }
                        }
                    }
                }
                
                // Fallback test: if the first English title in StrList contains any character
                // above code 255, the patch counts as installed. An empty array or missing field
                // leads to false.
                Type strListType = Type.GetType("StrList, Assembly-CSharp");
                if (NotNull(strListType))
                {
                    FieldInfo titleField = strListType.GetField("TITLE_NAME_en", BindingFlags.Static | BindingFlags.Public);
                    if (NotNull(titleField))
                    {
                        string[] titleArray = titleField.GetValue(null) as string[];
                        if (NotNull(titleArray) && titleArray.Length > 0)
                        {
                            string firstTitle = titleArray[0];
                            foreach (char c in firstTitle)
                            {
                                if (c > 255)
                                {
                                    _isChinesePatchInstalled = true;
                                    return true;
                                }
                            }
                        }
                    }
                }

                _isChinesePatchInstalled = false;
                return false;
            }
            catch (Exception ex)
            {
                // Any exception means the patch is treated as absent, and that false is cached
                // like a normal result.
                LogErrorThrottled("is_chinese_patch", "IsChinesePatchInstalled error: " + ex.Message, 30f);
                _isChinesePatchInstalled = false;
                return false;
            }
        }

        /// <summary>
        /// 使用 StrList 解码文本
        /// </summary>
        private static string DecodeUsingStrList(string garbledText)
        {
            // Null or empty input gives null, which callers treat as nothing to add.
            if (string.IsNullOrEmpty(garbledText))
                return null;
                
            try
            {
                Type strListType = Type.GetType("StrList, Assembly-CSharp");
                if (IsNull(strListType))
                    return null;
                
                // isEnglish is true only when the string form of GameInitialize.Lang is exactly
                // "en". A missing type or field, or a null value, leaves it false.
                bool isEnglish = false;
                Type gameInitType = Type.GetType("GameInitialize, Assembly-CSharp");
                if (NotNull(gameInitType))
                {
                    FieldInfo langField = gameInitType.GetField("Lang", BindingFlags.Static | BindingFlags.Public);
                    if (NotNull(langField))
                    {
                        object langValue = langField.GetValue(null);
                        isEnglish = langValue != null && langValue.ToString() == "en";
                    }
                }
                
                // Chinese replacement applies only in English mode with the patch. In English mode
                // without the patch nothing is decoded. In any other language the lookup still
                // runs and returns Japanese entries.
                bool useZh = isEnglish && IsChinesePatchInstalled();
                
                if (isEnglish && !IsChinesePatchInstalled())
                {
                    return null;
                }
                
                // Tables are tried in order: title names, chart titles, then the general str
                // table, which has no Chinese counterpart. The first non-empty result wins.
                string result = TryDecodeFromArraysWithZh(strListType, "TITLE_NAME_en", "TITLE_NAME_ja", TITLE_NAME_zh, garbledText, useZh);
                if (!string.IsNullOrEmpty(result))
                    return result;
                
                result = TryDecodeFromArraysWithZh(strListType, "CHART_TITLE_en", "CHART_TITLE_ja", CHART_TITLE_zh, garbledText, useZh);
                if (!string.IsNullOrEmpty(result))
                    return result;
                
                result = TryDecodeFromArrays(strListType, "str_en", "str_ja", garbledText);
                if (!string.IsNullOrEmpty(result))
                    return result;

                return null;
            }
            catch (Exception ex)
            {
                LogErrorThrottled("decode_strlist", "DecodeUsingStrList error: " + ex.Message, 5f);
                return null;
            }
        }
        
        /// <summary>
        /// 尝试使用指定的数组对进行解码（支持中文数组替换）
        /// </summary>
        private static string TryDecodeFromArraysWithZh(Type strListType, string enArrayName, string jaArrayName, string[] zhArray, string garbledText, bool useZh)
        {
            // Finds an index whose English entry equals the text exactly. It returns the Chinese
            // entry at that index when allowed and in range, otherwise the Japanese entry.
            // Example: a match at index 4 with useZh set and a 3-entry Chinese array falls back to
            // Japanese entry 4.
            try
            {
                FieldInfo enField = strListType.GetField(enArrayName, BindingFlags.Static | BindingFlags.Public);
                if (IsNull(enField))
                    return null;
                    
                string[] enArray = enField.GetValue(null) as string[];
                if (enArray == null)
                    return null;
                
                for (int i = 0; i < enArray.Length; i++)
                {
                    // If a match has no usable counterpart the loop keeps going, so a later
                    // duplicate English entry can still produce a result.
                    if (enArray[i] == garbledText)
                    {
                        if (useZh && zhArray != null && i < zhArray.Length)
                        {
                            return zhArray[i];
                        }
                        
                        // The Japanese field is looked up only after a match, and again for each
                        // matching index.
                        FieldInfo jaField = strListType.GetField(jaArrayName, BindingFlags.Static | BindingFlags.Public);
                        if (NotNull(jaField))
                        {
                            string[] jaArray = jaField.GetValue(null) as string[];
                            if (jaArray != null && i < jaArray.Length)
                            {
                                return jaArray[i];
                            }
                        }
                    }
                }
                
                return null;
            }
            catch
            {
                // Any reflection or cast failure counts as no match.
                return null;
            }
        }

        /// <summary>
        /// 尝试使用指定的数组对进行解码
        /// </summary>
        private static string TryDecodeFromArrays(Type strListType, string enArrayName, string jaArrayName, string garbledText)
        {
            // Both fields must exist and hold string arrays. The scan stops at the shorter array,
            // so a match past the end of the Japanese array counts as no match.
            try
            {
                FieldInfo enField = strListType.GetField(enArrayName, BindingFlags.Static | BindingFlags.Public);
                FieldInfo jaField = strListType.GetField(jaArrayName, BindingFlags.Static | BindingFlags.Public);
                
                if (IsNull(enField) || IsNull(jaField))
                    return null;
                    
                string[] enArray = enField.GetValue(null) as string[];
                string[] jaArray = jaField.GetValue(null) as string[];
                
                if (enArray == null || jaArray == null)
                    return null;
                
                for (int i = 0; i < enArray.Length && i < jaArray.Length; i++)
                {
                    // The first equal English entry decides the result, even if a later index also
                    // matches.
                    if (enArray[i] == garbledText)
                        return jaArray[i];
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region 选项界面导航

        /// <summary>
        /// 处理选项界面输入
        /// </summary>
        private static void HandleOptionSceneInput()
        {
            // Each call first runs the lock helper, then fires any due deferred announcements,
            // then handles at most one navigation key.
            EnsureOptionSceneNativeInputLocked();

            // A deferred read fires once when Time.time reaches its due time. Clearing the flag
            // first stops it repeating on later calls.
            if (_pendingStateRead && Time.time >= _stateReadTime)
            {
                _pendingStateRead = false;
                ReadOptionItem();
            }
            
            if (_pendingToggleRead && Time.time >= _toggleReadTime)
            {
                _pendingToggleRead = false;
                ReadToggleState();
            }
            
            if (_pendingValueRead && Time.time >= _valueReadTime)
            {
                _pendingValueRead = false;
                ReadSliderValue();
            }
            
            // An empty list means a page switch or a stale row cleared it. Keys are ignored until
            // the scheduled rescan refills it, and a _pendingRescanTime of zero means no rescan is
            // pending.
            if (_optionButtons.Count == 0)
            {
                if (_pendingRescanTime > 0 && Time.time >= _pendingRescanTime)
                {
                    _pendingRescanTime = 0f;
                    RescanOptionButtons();
                }
                return;
            }
            
            float currentTime = Time.time;
            
            // The else-if chain handles one key per call, with Tab checked first. Each key has its
            // own debounce timestamp, so repeating one key does not block a different one.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                if (currentTime - _lastTabTime >= KEY_DEBOUNCE_TIME)
                {
                    _lastTabTime = currentTime;
                    SwitchOptionCategory();
                }
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (currentTime - _lastUpArrowTime >= KEY_DEBOUNCE_TIME)
                {
                    _lastUpArrowTime = currentTime;
                    // Up wraps from the first row to the last; with 6 rows, index 0 becomes 5.
                    _optionIndex--;
                    if (_optionIndex < 0)
                        _optionIndex = _optionButtons.Count - 1;
                    
                    try
                    {
                        // The value cursor is resynced from the row's highlighted value button; if
                        // that throws it restarts at 0.
                        _optionValueIndex = GetCurrentValueIndex();
                    }
                    catch
                    {
                        _optionValueIndex = 0;
                    }
                    
                    ReadOptionItem();
                }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (currentTime - _lastDownArrowTime >= KEY_DEBOUNCE_TIME)
                {
                    _lastDownArrowTime = currentTime;
                    // Down wraps from the last row to the first; with 6 rows, index 5 becomes 0.
                    _optionIndex++;
                    if (_optionIndex >= _optionButtons.Count)
                        _optionIndex = 0;
                    
                    try
                    {
                        _optionValueIndex = GetCurrentValueIndex();
                    }
                    catch
                    {
                        _optionValueIndex = 0;
                    }
                    
                    ReadOptionItem();
                }
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (currentTime - _lastLeftArrowTime >= KEY_DEBOUNCE_TIME)
                {
                    _lastLeftArrowTime = currentTime;
                    try
                    {
                        // Adjustment errors are swallowed so one bad row cannot stop navigation.
                        AdjustOptionValue(-1);
                    }
                    catch
                    {
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (currentTime - _lastRightArrowTime >= KEY_DEBOUNCE_TIME)
                {
                    _lastRightArrowTime = currentTime;
                    try
                    {
                        AdjustOptionValue(1);
                    }
                    catch
                    {
                    }
                }
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape clicks the first object of the game's button type whose GameObject name
                // contains "b01"; if there is none, nothing happens. Which object counts as first
                // depends on the order FindObjectsOfType returns.
                UnityEngine.Object[] allButtons = UnityEngine.Object.FindObjectsOfType(_buttonType);
                foreach (UnityEngine.Object obj in allButtons)
                {
                    Component btn = obj as Component;
                    if (NotNull(btn) && btn.gameObject.name.Contains("b01"))
                    {
                        ClickGameButton(btn);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 切换选项界面类别
        /// </summary>
        private static void SwitchOptionCategory()
        {
            // Reads the page field, public or not, and clicks the button for the other page:
            // "System" leads to the sound page, and any other value leads to the system page.
            if (IsNull(_optionSceneInstance) || IsNull(_optionSceneType))
                return;
                
            FieldInfo pageField = _optionSceneType.GetField("page", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pageField == null)
                return;
                
            // The page value is compared by its ToString form, so an enum member named System
            // matches.
            string currentPage = pageField.GetValue(_optionSceneInstance).ToString();

            Component targetButton = null;
            string categoryName = "";
            
            if (currentPage == "System")
            {
                FieldInfo soundButtonField = _optionSceneType.GetField("SoundButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (soundButtonField != null)
                {
                    targetButton = soundButtonField.GetValue(_optionSceneInstance) as Component;
                    categoryName = L("Sound Settings", "声音设置", "サウンド設定");
                }
            }
            else
            {
                FieldInfo systemButtonField = _optionSceneType.GetField("SystemButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (systemButtonField != null)
                {
                    targetButton = systemButtonField.GetValue(_optionSceneInstance) as Component;
                    categoryName = L("System Settings", "系统设置", "システム設定");
                }
            }
            
            // After the click the row list is emptied and a rescan is scheduled 0.2 s later. The
            // category name is spoken right away, and the first row is read once the rescan finds
            // rows.
            if (NotNull(targetButton))
            {
                ClickGameButton(targetButton);
                
                _optionIndex = 0;
                _optionValueIndex = 0;
                
                _optionButtons.Clear();
                
                _pendingRescanTime = Time.time + 0.2f;
                
                TolkWrapper.Output(categoryName, true);
            }
        }
        
        /// <summary>
        /// 重新扫描选项界面按钮
        /// </summary>
        private static void RescanOptionButtons()
        {
            // If the scene references are missing they are found again with FindObjectOfType and
            // cached for later calls and for SwitchOptionCategory.
            if (IsNull(_optionSceneInstance) || IsNull(_optionSceneType))
            {
                Type optionSceneType = Type.GetType("OptionScene, Assembly-CSharp");
                if (IsNull(optionSceneType))
                    return;
                    
                UnityEngine.Object optionScene = UnityEngine.Object.FindObjectOfType(optionSceneType);
                if (IsNull(optionScene))
                    return;
                
                _optionSceneType = optionSceneType;
                _optionSceneInstance = optionScene;
            }
            
            // Rows come from the scene's DummyButton collection, read through its Count and Item
            // properties, so any type with an integer indexer works.
            FieldInfo dummyButtonField = _optionSceneType.GetField("DummyButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (IsNull(dummyButtonField))
                return;
                
            object dummyButton = dummyButtonField.GetValue(_optionSceneInstance);
            if (IsNull(dummyButton))
                return;
            
            PropertyInfo countProperty = dummyButton.GetType().GetProperty("Count");
            PropertyInfo itemProperty = dummyButton.GetType().GetProperty("Item");
            
            if (IsNull(countProperty) || IsNull(itemProperty))
                return;
            
            int count = (int)countProperty.GetValue(dummyButton, null);
            // The list is cleared only after Count is read, so an early return above leaves the
            // previous rows in place.
            _optionButtons.Clear();
            
            for (int i = 0; i < count; i++)
            {
                try
                {
                    // Entries that are not Components, or that throw, are skipped, so the list can
                    // be shorter than Count and later rows shift up.
                    Component item = itemProperty.GetValue(dummyButton, new object[] { i }) as Component;
                    if (NotNull(item))
                    {
                        _optionButtons.Add(item);
                    }
                }
                catch
                {
                }
            }
            
            // An index past the end of the new list resets to 0 rather than moving to the last
            // row. The row is then read aloud, which is how a page switch announces its first
            // option.
            if (_optionButtons.Count > 0)
            {
                if (_optionIndex < 0)
                    _optionIndex = 0;
                if (_optionIndex >= _optionButtons.Count)
                    _optionIndex = 0;
                    
                _optionValueIndex = GetCurrentValueIndex();
                ReadOptionItem();
            }
        }
        
        /// <summary>
        /// 读取选项项内容
        /// </summary>
        private static void ReadOptionItem()
        {
            if (_optionIndex < 0 || _optionIndex >= _optionButtons.Count)
                return;
            
            Component optionRow = _optionButtons[_optionIndex];
            // IsNull is checked first; the Unity equality test and the name read below then catch
            // rows destroyed since the last scan.
            bool isNull = IsNull(optionRow);
            
            if (!isNull)
            {
                try
                {
                    // Unity's overloaded equality catches rows that were destroyed but are still
                    // referenced. Reading the name will throw on such objects, which also marks
                    // the row as gone.
                    if (optionRow == null)
                    {
                        isNull = true;
                    }
                    else
                    {
                        _ = optionRow.name;
                    }
                }
                catch
                {
                    isNull = true;
                }
            }
            
            // A stale row empties the list and schedules a rescan in 0.1 s. The rescan reads the
            // row itself, so nothing is spoken now.
            if (isNull)
            {
                _optionButtons.Clear();
                _pendingRescanTime = Time.time + 0.1f;
                return;
            }
            
            // The announcement is the label, an optional ": value" and the 1-based position, e.g.
            // "label: 3, 2/8".
            string label = GetOptionLabel(optionRow);
            string value = GetOptionValueSimple(optionRow);
            
            string output = label;
            if (!string.IsNullOrEmpty(value))
                output += ": " + value;
            output += ", " + (_optionIndex + 1) + "/" + _optionButtons.Count;
            
            TolkWrapper.Output(output, true);
        }
        
        /// <summary>
        /// 安全版本的获取选项值
        /// </summary>
        private static string GetOptionValueSimple(Component optionRow)
        {
            // Returns empty for a null row or one whose gameObject cannot be read, so callers
            // simply leave the value out.
            if (IsNull(optionRow))
                return "";
            
            try
            {
                UnityEngine.GameObject go = optionRow.gameObject;
                if (IsNull(go))
                    return "";
            }
            catch
            {
                return "";
            }
            
            try
            {
                string optionRowName = null;
                int b10Count = 0;
                
                // Only direct children are examined: an opt_sys_l or opt_sou_l child names the
                // row, and b10_ children are counted.
                for (int i = 0; i < optionRow.transform.childCount; i++)
                {
                    Transform child = optionRow.transform.GetChild(i);
                    if (IsNull(child))
                        continue;
                    
                    string name = child.name;
                    
                    if (name.StartsWith("opt_sys_l") || name.StartsWith("opt_sou_l"))
                        optionRowName = name;
                    
                    if (name.StartsWith("b10_"))
                        b10Count++;
                }
                
                // The opt_sys_l17 row gets its own display text built from the first character's
                // voice volume, before any toggle check.
                if (optionRowName == "opt_sys_l17")
                {
                    int voiceVol = GetFirstCharacterVoiceVolume();
                    return GetVoiceAllDisplayText(voiceVol);
                }
                
                // One or two b10_ children mark a toggle row. Its state is read from save data by
                // row name rather than from the visible buttons, and a row with more b10_ children
                // is not treated as a toggle.
                if (b10Count > 0 && b10Count <= 2)
                {
                    bool isOn = GetToggleStateFromSaveData(optionRowName);
                    return isOn ? L("ON", "开启", "オン") : L("OFF", "关闭", "オフ");
                }
            }
            catch
            {
                return "";
            }
            
            // Otherwise a row with Button12 children is a stepped value, spoken 1-based, so a real
            // index of 2 is read as "3". This part runs outside the try above.
            List<Component> valueButtons = GetValueButtons(optionRow);
            if (valueButtons.Count > 0)
            {
                int actualIndex = GetRealValueIndex(optionRow);
                return (actualIndex + 1).ToString();
            }
            
            return "";
        }

        /// <summary>
        /// 获取选项值
        /// </summary>
        private static string GetOptionValue(Component optionRow)
        {
            // Toggle text comes from the first b10_ child ending in _on or _off; a b10_ row with
            // neither suffix gives empty. A stepped row gives position and count, e.g. index 1 of
            // 5 buttons reads "2/5".
            if (IsNull(optionRow))
                return "";
                
            bool isToggleButton = false;
            for (int i = 0; i < optionRow.transform.childCount; i++)
            {
                Transform child = optionRow.transform.GetChild(i);
                string name = child.name;
                
                if (name.StartsWith("b10_"))
                {
                    isToggleButton = true;
                    if (name.EndsWith("_on"))
                        return L("ON", "开启", "オン");
                    else if (name.EndsWith("_off"))
                        return L("OFF", "关闭", "オフ");
                }
            }
            
            if (isToggleButton)
                return "";
            
            List<Component> valueButtons = GetValueButtons(optionRow);
            if (valueButtons.Count > 0)
            {
                int actualIndex = GetRealValueIndex(optionRow);
                return (actualIndex + 1) + "/" + valueButtons.Count;
            }
            
            return "";
        }

        /// <summary>
        /// 点击选项项
        /// </summary>
        private static void ClickOptionItem()
        {
            // Tries three ways in order and stops at the first that runs: the scene's non-public
            // DidSelectButton with the row's ButtonName value, then the button component's
            // CenterkeyTask delegate, then a generic game button click.
            if (_optionIndex < 0 || _optionIndex >= _optionButtons.Count)
                return;
                
            Component optionRow = _optionButtons[_optionIndex];

            string buttonName = GetButtonNameForLabel(optionRow);
            if (!string.IsNullOrEmpty(buttonName) && NotNull(_optionSceneType) && NotNull(_optionSceneInstance))
            {
                // GetNestedType with only NonPublic finds the ButtonName enum only if it is not
                // public; otherwise this path is skipped.
                Type buttonNameEnumType = _optionSceneType.GetNestedType("ButtonName", BindingFlags.NonPublic);
                if (NotNull(buttonNameEnumType))
                {
                    try
                    {
                        // Enum.Parse throws on a name the enum lacks, and the empty catch then
                        // falls through to the CenterkeyTask path.
                        object buttonNameEnum = Enum.Parse(buttonNameEnumType, buttonName);
                        
                        MethodInfo didSelectButtonMethod = _optionSceneType.GetMethod("DidSelectButton", 
                            BindingFlags.Instance | BindingFlags.NonPublic, null, 
                            new Type[] { buttonNameEnumType }, null);
                        
                        if (NotNull(didSelectButtonMethod))
                        {
                            didSelectButtonMethod.Invoke(_optionSceneInstance, new object[] { buttonNameEnum });
                            
                            // Instead of reading now, ReadOptionItem is scheduled for 0.1 s later
                            // through the pending flag polled in HandleOptionSceneInput.
                            _pendingStateRead = true;
                            _stateReadTime = Time.time + 0.1f;
                            return;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            
            Component button = optionRow.GetComponent(_buttonType);
            if (NotNull(button))
            {
                FieldInfo centerkeyTaskField = _buttonType.GetField("CenterkeyTask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (NotNull(centerkeyTaskField))
                {
                    Delegate centerkeyTask = centerkeyTaskField.GetValue(button) as Delegate;
                    if (NotNull(centerkeyTask))
                    {
                        // Invoked with no arguments; a successful call schedules the same delayed
                        // read-back as the first path.
                        centerkeyTask.DynamicInvoke();
                        
                        _pendingStateRead = true;
                        _stateReadTime = Time.time + 0.1f;
                        return;
                    }
                }
            }
            
            // Last resort when neither selection path ran; no read-back is scheduled here.
            ClickGameButton(optionRow);
        }
        
        /// <summary>
        /// 获取选项名称对应的按钮名字（用于调用 DidSelectButton）
        /// </summary>
        private static string GetButtonNameForLabel(Component optionRow)
        {
            // Returns the ButtonName member name for the first child whose name is in the table,
            // for use by ClickOptionItem. Rows with none of these children, or a failure while
            // reading children, give null.
            if (IsNull(optionRow))
                return null;
            
            try
            {
                for (int i = 0; i < optionRow.transform.childCount; i++)
                {
                    Transform child = optionRow.transform.GetChild(i);
                    if (IsNull(child))
                        continue;
                    
                    string name = child.name;
                    
                    switch (name)
                    {
                        case "opt_sys_l02": return "SECRET";
                        case "opt_sys_l03": return "TEXT_SPEED";
                        case "opt_sys_l04": return "AUTO_SPEED";
                        case "opt_sys_l05": return "HORROR";
                        case "opt_sys_l06": return "SKIP_ALL";
                        case "opt_sys_l07": return "TEXTBOX";
                        case "opt_sys_l08": return "BUTTON_HIDE";
                        case "opt_sys_l14": return "INITIALIZE";
                        case "opt_sys_l22": return "UNLOCK";
                        case "opt_sys_l24": return "FULL_SCREEN";
                        case "opt_sou_l02": return "SOUND_BGM";
                        case "opt_sou_l03": return "SOUND_SE";
                        case "opt_sou_l15": return "SOUND_SYSTEM";
                        case "opt_sou_l16": return "RUBY";
                        case "opt_sys_l17": return "VOICE_ALL";
                    }
                }
            }
            catch
            {
            }
            
            return null;
        }

        /// <summary>
        /// 读取 Toggle 按钮状态
        /// </summary>
        private static void ReadToggleState()
        {
            // Speaks only the value, with no label or position, for a delayed read after a toggle
            // change. A stale row or an empty value produces no speech.
            if (_optionIndex < 0 || _optionIndex >= _optionButtons.Count)
                return;
                
            Component optionRow = _optionButtons[_optionIndex];
            
            try
            {
                if (IsNull(optionRow) || IsNull(optionRow.gameObject))
                    return;
            }
            catch
            {
                return;
            }
                
            string value = GetOptionValueSimple(optionRow);
            
            if (!string.IsNullOrEmpty(value))
            {
                TolkWrapper.Output(value, true);
            }
        }

        /// <summary>
        /// 获取当前值按钮的索引
        /// </summary>
        private static int GetCurrentValueIndex()
        {
            // The highlighted value is the first Button12 button whose GameObject name contains
            // "_on". With none, or with an invalid row index, it returns 0.
            if (_optionIndex < 0 || _optionIndex >= _optionButtons.Count)
                return 0;
                
            Component optionRow = _optionButtons[_optionIndex];
            List<Component> valueButtons = GetValueButtons(optionRow);
            
            for (int i = 0; i < valueButtons.Count; i++)
            {
                Component btn = valueButtons[i];
                if (btn.gameObject.name.Contains("_on"))
                    return i;
            }
            
            return 0;
        }

        /// <summary>
        /// 获取选项项对应的按钮名字
        /// </summary>
        private static string GetButtonNameForOptionRow(Component optionRow)
        {
            // Uses its own child-name table, which maps several names differently from
            // GetButtonNameForLabel, so the two cannot replace each other; null means no child
            // matched.
            if (IsNull(optionRow))
                return null;
            
            for (int i = 0; i < optionRow.transform.childCount; i++)
            {
                Transform child = optionRow.transform.GetChild(i);
                string name = child.name;
                
                switch (name)
                {
                    case "opt_sys_l03": return "TEXT_SPEED";
                    case "opt_sys_l04": return "AUTO_SPEED";
                    case "opt_sys_l06": return "TEXTBOX";
                    case "opt_sys_l07": return "BUTTON_HIDE";
                    case "opt_sys_l08": return "SKIP_ALL";
                    case "opt_sys_l14": return "OPERATION_GUIDE";
                    case "opt_sys_l22": return "EFFECT_CUT";
                    case "opt_sys_l24": return "ANALYTICS";
                    case "opt_sys_l09": return "VOICE_CH1";
                    case "opt_sys_l10": return "VOICE_CH2";
                    case "opt_sys_l11": return "VOICE_CH1";
                }
            }
            
            return null;
        }

        /// <summary>
        /// 获取选项项中的所有值按钮
        /// </summary>
        private static List<Component> GetValueButtons(Component optionRow)
        {
            // Collects direct children named exactly Button12 that carry the game's button
            // component, in child order. A null row gives an empty list, never null.
            List<Component> valueButtons = new List<Component>();
            
            if (IsNull(optionRow))
                return valueButtons;
            
            for (int i = 0; i < optionRow.transform.childCount; i++)
            {
                Transform child = optionRow.transform.GetChild(i);
                if (child.name == "Button12")
                {
                    Component btn = child.GetComponent(_buttonType);
                    if (NotNull(btn))
                    {
                        valueButtons.Add(btn);
                    }
                }
            }
            
            return valueButtons;
        }

        #endregion
    }
}
