/*
 * Gives keyboard navigation and spoken feedback for three game screens: the key list, the in-game
 * MenuUI menu and story selection choices. It reaches into game types by name through reflection.
 * Each screen's code finds a live game object, reads its button list through reflection, and
 * stores Component references, index positions and display text in static fields shared across
 * this partial class. Repeated polling calls (IsMenuUIActive, CheckForSelectionChoices) rebuild
 * those caches when the scene changes, and input handlers move an index, announce through
 * TolkWrapper.Output and click the chosen game button. Pressing AUTO or SKIP queues a state
 * announcement that only goes out when ProcessPendingMenuActionStateRead is polled after its due
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// Menu and UI navigation system.
    /// Handles keyboard navigation for:
    /// - KeylistScene (key/password list)
    /// - MenuUI (pause menu)
    /// - Selection choices
    /// </summary>
    public static partial class MenuNavigator
    {
        // ==================== Keylist Initialization ====================
        
        /// <summary>
        /// Initialize KeylistScene with actual game button components.
        /// </summary>
        private static void InitializeKeylistScene()
        {
            // The three parallel lists and the index are reset before any early return, so a
            // failed lookup leaves an empty key list rather than entries from an earlier scene;
            // _keylistInitialized is only set further down, after the button list has been read.
            _keylistButtons.Clear();
            _keylistTitles.Clear();
            _keylistBodies.Clear();
            _keylistIndex = 0;
            
            // Type.GetType with an assembly-qualified name yields null when the game assembly or
            // type cannot be found, and then nothing is built.
            Type keylistType = Type.GetType("KeylistScene, Assembly-CSharp");
            if (IsNull(keylistType))
            {
                return;
            }
            
            // Find the actual game scene object
            UnityEngine.Object keylistObj = UnityEngine.Object.FindObjectOfType(keylistType);
            // FindObjectOfType returns a loaded, active instance of the scene type, or null when
            // the key list scene is not open.
            if (IsNull(keylistObj))
            {
                return;
            }
            
            // Get the actual button list from the game
            System.Reflection.FieldInfo buttonsField = keylistType.GetField("KeylistButtons", 
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // NonPublic is included in the flags because the button list field may be private;
            // without the field there is nothing to navigate.
            if (IsNull(buttonsField))
            {
                return;
            }
            
            // The `as IList` cast gives null if the field holds some other type; a null or empty
            // list ends initialization without marking it done.
            IList gameButtons = buttonsField.GetValue(keylistObj) as IList;
            if (IsNull(gameButtons) || gameButtons.Count == 0)
            {
                return;
            }
            
            // Read keylist text data
            Type strListType = Type.GetType("StrList, Assembly-CSharp");
            // This folder name is the default when StrList, its static getScriptFolder method, or
            // a string result is missing.
            string scriptFolder = "Script_EN";
            if (NotNull(strListType))
            {
                MethodInfo getScriptFolderMethod = strListType.GetMethod("getScriptFolder", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (NotNull(getScriptFolderMethod))
                {
                    scriptFolder = getScriptFolderMethod.Invoke(null, null) as string ?? "Script_EN";
                }
            }
            
            // With the default folder the resource path becomes "Script_EN/keylist", loaded as a
            // TextAsset from Resources; a missing asset leaves both text lists empty and every key
            // reads as locked.
            string titlePath = scriptFolder + "/keylist";
            TextAsset titleData = Resources.Load<TextAsset>(titlePath);
            
            List<string> titleList = new List<string>();
            List<string> bodyList = new List<string>();
            
            if (NotNull(titleData) && !string.IsNullOrEmpty(titleData.text))
            {
                // Lines are split only on CRLF pairs, and empty lines are skipped.
                string[] lines = titleData.text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    // Each row is comma-separated: field 0 is ignored, field 1 is the title and
                    // field 2 the body, and any further fields are dropped. A row "7,Title,Body"
                    // adds "Title" and "Body"; a row with fewer than three fields adds nothing, so
                    // list positions follow kept rows only.
                    string[] parts = line.Split(',');
                    if (parts.Length >= 3)
                    {
                        titleList.Add(parts[1]);
                        bodyList.Add(parts[2]);
                    }
                }
            }
            
            // Get SaveData flag method
            Type saveDataType = Type.GetType("SaveData, Assembly-CSharp");
            Type flagTypeType = Type.GetType("FlagType, Assembly-CSharp");
            MethodInfo getFlagMethod = null;
            object globalFlag = null;
            
            // GetFlag and the FlagType value are resolved only when both types exist; otherwise
            // getFlagMethod stays null and every key is treated as locked.
            if (NotNull(saveDataType) && NotNull(flagTypeType))
            {
                getFlagMethod = saveDataType.GetMethod("GetFlag", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Enum.Parse turns the member name into a boxed FlagType value, passed as the
                // first GetFlag argument for every key.
                globalFlag = Enum.Parse(flagTypeType, "Global");
            }
            
            // Iterate through actual game buttons
            int keyNumber = 1;
            // keyNumber is 1-based and follows the game's button order, so the first button is key
            // 1.
            foreach (object btnObj in gameButtons)
            {
                Component btn = btnObj as Component;
                // Null or destroyed buttons are skipped but still consume a key number, because
                // keyNumber is incremented outside this block. Titles therefore stay aligned with
                // key numbers, while list positions can run shorter than the key count.
                if (NotNull(btn) && !IsDestroyed(btn))
                {
                    _keylistButtons.Add(btn);
                    
                    // Check if this key is unlocked
                    bool isUnlocked = false;
                    if (NotNull(getFlagMethod) && NotNull(globalFlag))
                    {
                        try
                        {
                            // GetFlag is called statically with (Global, keyNumber). An exception
                            // from the call or from the bool cast is swallowed, and the key stays
                            // locked.
                            isUnlocked = (bool)getFlagMethod.Invoke(null, new object[] { globalFlag, keyNumber });
                        }
                        catch { }
                    }
                    
                    // Key n reads text row n - 1. For example, key 3 uses titleList[2]; if only
                    // two rows were parsed, key 3 is announced as locked even when its flag is
                    // set.
                    if (isUnlocked && (keyNumber - 1) < titleList.Count)
                    {
                        string rawTitle = titleList[keyNumber - 1];
                        string rawBody = bodyList[keyNumber - 1];
                        // The decoded text is used, but if decoding returns an empty string the
                        // raw field text is kept so the entry is never blank.
                        string title = DecodeTextCharByChar(rawTitle);
                        string body = DecodeTextCharByChar(rawBody);
                        _keylistTitles.Add(string.IsNullOrEmpty(title) ? rawTitle : title);
                        _keylistBodies.Add(string.IsNullOrEmpty(body) ? rawBody : body);
                    }
                    else
                    {
                        // A locked entry is built from the localized word for Key, the key number
                        // and the locked marker; with the English strings, key 4 gives "Key 4
                        // (Locked)".
                        _keylistTitles.Add(L("Key", "Key", "キー") + " " + keyNumber + " " + L("(Locked)", "(未解锁)", "(未解除)"));
                        // An empty body keeps _keylistBodies the same length as _keylistTitles and
                        // _keylistButtons, so one index addresses all three.
                        _keylistBodies.Add("");
                    }
                }
                
                keyNumber++;
            }
            
            // Set even when every game button was null or destroyed, in which case the lists stay
            // empty and no entry is read.
            _keylistInitialized = true;
            
            if (_keylistButtons.Count > 0)
            {
                ReadKeylistItem();
            }
        }
        
        /// <summary>
        /// Announces the entry at _keylistIndex as "title, position/count". Index 0 of 12 buttons
        /// gives "Title, 1/12". An out-of-range index announces nothing, and a missing title is
        /// spoken as "???".
        /// </summary>
        private static void ReadKeylistItem()
        {
            if (_keylistIndex < 0 || _keylistIndex >= _keylistButtons.Count)
            {
                return;
            }
            
            string title = (_keylistIndex < _keylistTitles.Count) ? _keylistTitles[_keylistIndex] : "???";
            string position = (_keylistIndex + 1) + "/" + _keylistButtons.Count;
            
            TolkWrapper.Output(title + ", " + position, interrupt: true);
        }
        
        // ==================== Selection Choices ====================
        private static void CheckForSelectionChoices()
        {
            // Polls MainScene.dialogList for choice objects and keeps _selectionButtons in step
            // with it, announcing the first choice whenever the set changes. Any exception is
            // logged through LogErrorThrottled under the "selection_scan" key, so a repeating
            // failure does not flood the log.
            try
            {
                Type mainSceneType = Type.GetType("MainScene, Assembly-CSharp");
                if (IsNull(mainSceneType))
                {
                    return;
                }
                
                UnityEngine.Object mainSceneObj = UnityEngine.Object.FindObjectOfType(mainSceneType);
                Component mainScene = mainSceneObj as Component;
                if (IsNull(mainScene))
                {
                    return;
                }
                
                System.Reflection.FieldInfo dialogListField = mainSceneType.GetField("dialogList", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (IsNull(dialogListField))
                {
                    return;
                }
                
                IList dialogList = dialogListField.GetValue(mainScene) as IList;
                
                // When the game has no dialogs, state is cleared only if a selection was active,
                // so repeated empty polls change nothing.
                if (IsNull(dialogList) || dialogList.Count == 0)
                {
                    if (_isSelectionActive)
                    {
                        _isSelectionActive = false;
                        _selectionButtons.Clear();
                        _lastSelectionCount = 0;
                    }
                    return;
                }
                
                // Only entries that are GameObjects carrying a _buttonType component count. The
                // dialogList order is kept and a component seen twice is added once.
                List<Component> foundButtons = new List<Component>();
                foreach (object dialog in dialogList)
                {
                    GameObject dialogGo = dialog as GameObject;
                    if (IsNull(dialogGo))
                        continue;

                    Component btn = null;
                    // If _buttonType is null no buttons are found, and an active selection is then
                    // cleared by the branch below.
                    if (NotNull(_buttonType))
                    {
                        btn = dialogGo.GetComponent(_buttonType);
                    }

                    if (NotNull(btn) && !foundButtons.Contains(btn))
                    {
                        foundButtons.Add(btn);
                    }
                }
                
                if (foundButtons.Count > 0)
                {
                    // The lists are compared by reference and order. If the same buttons are still
                    // there in the same order, the chosen index is kept and nothing is
                    // re-announced. A new set or a reordered one resets the index to 0 and reads
                    // the first choice.
                    bool listChanged = !_isSelectionActive || !AreSelectionButtonListsEqual(_selectionButtons, foundButtons);
                    if (listChanged)
                    {
                        LogVerbose("Selection choices refreshed: " + BuildSelectionDebugList(foundButtons));
                        _isSelectionActive = true;
                        _selectionButtons = foundButtons;
                        _selectionIndex = 0;
                        _lastSelectionCount = foundButtons.Count;
                        ReadCurrentSelection();
                    }
                }
                else if (_isSelectionActive)
                {
                    // Dialog objects exist but none carries a button component, so navigation over
                    // choices is switched off.
                    LogVerbose("Selection choices cleared.");
                    _isSelectionActive = false;
                    _selectionButtons.Clear();
                    _lastSelectionCount = 0;
                }
            }
            catch (Exception ex)
            {
                LogErrorThrottled("selection_scan", "CheckForSelectionChoices error: " + ex.Message, interval: 5f);
            }
        }

        /// <summary>
        /// Two lists are equal when they are the same list object, or when they have the same count
        /// and hold the same component instance at every position; one null list against a non-null
        /// one is unequal.
        /// </summary>
        private static bool AreSelectionButtonListsEqual(List<Component> a, List<Component> b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (!ReferenceEquals(a[i], b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a one-line log string such as "count=2 | #0:Choice1 enabled=1 y=12.5 text="Go";
        /// #1:&lt;destroyed&gt;; ". The text part is added only when it is non-empty.
        /// </summary>
        private static string BuildSelectionDebugList(List<Component> buttons)
        {
            if (buttons == null || buttons.Count == 0)
            {
                return "count=0";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("count=");
            sb.Append(buttons.Count);
            sb.Append(" | ");

            for (int i = 0; i < buttons.Count; i++)
            {
                Component btn = buttons[i];
                if (IsNull(btn) || IsDestroyed(btn))
                {
                    sb.Append("#");
                    sb.Append(i);
                    sb.Append(":<destroyed>; ");
                    continue;
                }

                bool enabled = IsSelectionButtonEnabled(btn);
                float y = btn.transform.position.y;
                string text = GetSelectionButtonText(btn);

                sb.Append("#");
                sb.Append(i);
                sb.Append(":");
                sb.Append(btn.gameObject.name);
                sb.Append(" enabled=");
                sb.Append(enabled ? "1" : "0");
                sb.Append(" y=");
                // The invariant culture keeps a period as the decimal mark whatever the system
                // locale, with one decimal place.
                sb.Append(y.ToString("F1", CultureInfo.InvariantCulture));

                if (!string.IsNullOrEmpty(text))
                {
                    sb.Append(" text=\"");
                    // Carriage returns and newlines become spaces so that each button's entry
                    // stays on one log line.
                    sb.Append(text.Replace("\r", " ").Replace("\n", " "));
                    sb.Append("\"");
                }

                sb.Append("; ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reports whether any MenuUI component is loaded, without the position check
        /// IsMenuUIActive applies. _menuUIType is resolved lazily and cached in the field shared
        /// with IsMenuUIActive and TryBindMenuUIActions. Any exception gives false.
        /// </summary>
        private static bool IsMenuUIExists()
        {
            try
            {
                if (IsNull(_menuUIType))
                {
                    _menuUIType = Type.GetType("MenuUI, Assembly-CSharp");
                }

                if (IsNull(_menuUIType))
                {
                    return false;
                }

                UnityEngine.Object menuObj = UnityEngine.Object.FindObjectOfType(_menuUIType);
                return NotNull(menuObj as Component);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether the menu is open and owns the menu navigation state. It scans and
        /// announces the buttons on the first call after opening, keeps the list and index on later
        /// calls, and clears state when the menu is gone or parked off to one side.
        /// </summary>
        private static bool IsMenuUIActive()
        {
            try
            {
                if (IsNull(_menuUIType))
                {
                    _menuUIType = Type.GetType("MenuUI, Assembly-CSharp");
                }
                if (IsNull(_menuUIType))
                {
                    return false;
                }
                
                UnityEngine.Object menuObj = UnityEngine.Object.FindObjectOfType(_menuUIType);
                Component menuUI = menuObj as Component;
                
                // With no MenuUI in the scene the action map is always emptied, while the button
                // list and flag are reset only if the menu was active.
                if (IsNull(menuUI))
                {
                    _menuUIButtonActions.Clear();
                    if (_menuUIActive)
                    {
                        _menuUIActive = false;
                        _menuUIButtons.Clear();
                        _menuUILastCount = 0;
                    }
                    return false;
                }
                
                GameObject menuGo = menuUI.gameObject;
                float y = menuGo.transform.position.y;
                // A MenuUI whose world Y is below -600 is treated as closed; at y = -700 the state
                // is cleared, at y = 0 the menu counts as open.
                if (y < -600)
                {
                    _menuUIButtonActions.Clear();
                    if (_menuUIActive)
                    {
                        _menuUIActive = false;
                        _menuUIButtons.Clear();
                        _menuUILastCount = 0;
                    }
                    return false;
                }
                
                // Scanning happens only on first opening or after the state was cleared (count 0).
                // While the menu stays active, later calls reuse the list so arrow navigation
                // keeps its index. If a scan finds no buttons the flag stays false, and the next
                // call scans again.
                if (!_menuUIActive || _menuUILastCount == 0)
                {
                    ScanMenuUIButtons(menuGo);
                    
                    if (_menuUIButtons.Count > 0)
                    {
                        // Opening sets the index to the first button and announces its name with
                        // "1/N", for example "Save, 1/9".
                        _menuUIActive = true;
                        _menuUIIndex = 0;
                        
                        // MenuUI ガイド音としてシステムナレーションを再生
                        TolkWrapper.Output(GetMenuUIButtonName(_menuUIButtons[0]) + ", 1/" + _menuUIButtons.Count, interrupt: true);
                    }
                }
                
                // Returns true only while a non-empty scanned list is held.
                return _menuUIActive && _menuUIButtons.Count > 0;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Rebuilds _menuUIButtons from the active _buttonType children of the menu root, drops
        /// disabled and decorative buttons, sorts them into reading order, binds game actions, then
        /// filters for accessibility. Both the list and the action map are cleared first, so a
        /// missing _buttonType leaves the menu empty.
        /// </summary>
        private static void ScanMenuUIButtons(GameObject menuUI)
        {
            _menuUIButtons.Clear();
            _menuUIButtonActions.Clear();
            
            if (IsNull(_buttonType))
            {
                return;
            }
            
            // With includeInactive false only active objects are returned. The activeInHierarchy
            // test below skips any that are still inactive.
            Component[] allButtons = menuUI.GetComponentsInChildren(_buttonType, false);
            foreach (Component btn in allButtons)
            {
                if (IsNull(btn) || !btn.gameObject.activeInHierarchy)
                    continue;
                
                // Enabled is looked up as a public instance field here, not the property
                // IsSelectionButtonEnabled reads. When the field is absent every button passes,
                // and when present its value is cast straight to bool.
                FieldInfo enabledField = _buttonType.GetField("Enabled");
                if (NotNull(enabledField))
                {
                    bool enabled = (bool)enabledField.GetValue(btn);
                    if (!enabled)
                        continue;
                }
                
                // Names are lowercased and matched by substring, except "button0", which must
                // match exactly, so "button01" is kept.
                string name = btn.gameObject.name.ToLower();
                if (name.Contains("black") || name.Contains("background") || name.Contains("dummy") || name == "button0")
                    continue;
                
                _menuUIButtons.Add(btn);
            }
            
            // Sort by Y position (top to bottom), then X (left to right)
            _menuUIButtons.Sort((a, b) => {
                // Buttons more than 30 units apart in Y are ordered top first, and closer ones
                // count as one row ordered by X. For example, A at (100, 200) and B at (50, 185)
                // differ by 15, so B comes first on X; C at y 150 follows both.
                float yA = a.transform.position.y;
                float yB = b.transform.position.y;
                if (Mathf.Abs(yA - yB) > 30)
                    return yB.CompareTo(yA); // Higher Y first (top)
                
                // Same row - sort by X
                Vector3 posA = a.transform.position;
                Vector3 posB = b.transform.position;
                return posA.x.CompareTo(posB.x);
            });

            // Each outcome is logged once per process, through the two flags, however often the
            // menu is rescanned.
            if (!TryBindMenuUIActions(menuUI))
            {
                if (!_menuUIBindingFallbackWarned)
                {
                    _menuUIBindingFallbackWarned = true;
                    Log.LogWarning("MenuUI action binding unavailable; falling back to texture-name mapping.");
                }
            }
            else if (!_menuUIBindingSuccessLogged)
            {
                _menuUIBindingSuccessLogged = true;
                LogVerbose("MenuUI action binding active via MenuUI.ActionList.");
            }

            // Filtering runs after binding so that buttons whose bound action is HELP can be
            // dropped and the map pruned to the survivors.
            FilterMenuUIButtonsForAccessibility();

            // The recorded count is the filtered size; zero makes IsMenuUIActive scan again on its
            // next call.
            _menuUILastCount = _menuUIButtons.Count;
        }

        /// <summary>
        /// Pairs MenuUI's private buttonList and ActionList by index into _menuUIButtonActions. The
        /// component on the given object is preferred, with any MenuUI in the scene as the
        /// fallback. Entries are added without clearing, since ScanMenuUIButtons clears the map
        /// beforehand. Returns true only when at least one pair was stored, and false on any
        /// exception.
        /// </summary>
        private static bool TryBindMenuUIActions(GameObject menuUI)
        {
            if (IsNull(menuUI))
            {
                return false;
            }

            try
            {
                if (IsNull(_menuUIType))
                {
                    _menuUIType = Type.GetType("MenuUI, Assembly-CSharp");
                }

                if (IsNull(_menuUIType))
                {
                    return false;
                }

                Component menuComp = menuUI.GetComponent(_menuUIType);
                if (IsNull(menuComp))
                {
                    UnityEngine.Object menuObj = UnityEngine.Object.FindObjectOfType(_menuUIType);
                    menuComp = menuObj as Component;
                }
                if (IsNull(menuComp))
                {
                    return false;
                }

                FieldInfo buttonListField = _menuUIType.GetField("buttonList", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo actionListField = _menuUIType.GetField("ActionList", BindingFlags.Instance | BindingFlags.NonPublic);
                if (IsNull(buttonListField) || IsNull(actionListField))
                {
                    return false;
                }

                IList buttonList = buttonListField.GetValue(menuComp) as IList;
                string[] actionList = actionListField.GetValue(menuComp) as string[];
                // ActionList must be a string array; any other value gives null through `as`, and
                // binding fails.
                if (IsNull(buttonList) || actionList == null)
                {
                    return false;
                }

                // Only positions present in both lists are paired; 12 buttons and 10 actions map
                // the first 10. Null, destroyed or action-less entries are skipped, and the map
                // may hold buttons that were not scanned until filtering prunes them.
                int count = Math.Min(buttonList.Count, actionList.Length);
                for (int i = 0; i < count; i++)
                {
                    object obj = buttonList[i];
                    Component btn = obj as Component;
                    if (NotNull(btn) && !IsDestroyed(btn) && !string.IsNullOrEmpty(actionList[i]))
                    {
                        _menuUIButtonActions[btn] = actionList[i];
                    }
                }

                return _menuUIButtonActions.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes destroyed buttons and those whose action is HELP from bound names or texture
        /// names, plus unmapped xb10 buttons. It then drops action-map entries for buttons no
        /// longer in the list so the map keys match _menuUIButtons.
        /// </summary>
        private static void FilterMenuUIButtonsForAccessibility()
        {
            if (_menuUIButtons.Count == 0)
            {
                return;
            }

            // The set gives fast membership checks when pruning the action map below.
            List<Component> filtered = new List<Component>(_menuUIButtons.Count);
            HashSet<Component> filteredSet = new HashSet<Component>();

            foreach (Component btn in _menuUIButtons)
            {
                if (IsNull(btn) || IsDestroyed(btn))
                {
                    continue;
                }

                string action = GetMenuActionForButton(btn);
                if (action == "HELP")
                {
                    continue;
                }

                string name = btn.gameObject.name.ToLower();
                // KeyList can remain as an unmapped xb10 texture button in some screens.
                // Exclude xb10 when no action mapping is available.
                if (string.IsNullOrEmpty(action) && name.Contains("xb10"))
                {
                    continue;
                }

                filtered.Add(btn);
                filteredSet.Add(btn);
            }

            _menuUIButtons = filtered;

            if (_menuUIButtonActions.Count == 0)
            {
                return;
            }

            // Stale keys are collected first and removed afterwards because removing from a
            // Dictionary while enumerating it throws.
            List<Component> staleActionKeys = new List<Component>();
            foreach (var kv in _menuUIButtonActions)
            {
                if (!filteredSet.Contains(kv.Key))
                {
                    staleActionKeys.Add(kv.Key);
                }
            }

            foreach (Component staleKey in staleActionKeys)
            {
                _menuUIButtonActions.Remove(staleKey);
            }
        }

        /// <summary>
        /// Returns the bound game action when the map has a non-empty one, otherwise infers it from
        /// the lowercased GameObject name. The first matching code in the listed order wins:
        /// "xb05_on" gives CHART, and a name with none of the codes gives null.
        /// </summary>
        private static string GetMenuActionForButton(Component btn)
        {
            if (IsNull(btn))
            {
                return null;
            }

            string action;
            if (_menuUIButtonActions.TryGetValue(btn, out action) && !string.IsNullOrEmpty(action))
            {
                return action;
            }

            string name = btn.gameObject.name.ToLower();
            if (name.Contains("xb01")) return "AUTO";
            if (name.Contains("xb02")) return "SKIP";
            if (name.Contains("xb03")) return "HIDE";
            if (name.Contains("xb04")) return "LOG";
            if (name.Contains("xb05")) return "CHART";
            if (name.Contains("xb13")) return "KEY";
            if (name.Contains("xb06")) return "SAVE";
            if (name.Contains("xb07")) return "LOAD";
            if (name.Contains("xb08")) return "NEXT";
            if (name.Contains("xb09")) return "CONFIG";
            if (name.Contains("xb10")) return "HELP";
            if (name.Contains("xb11")) return "TITLE";
            return null;
        }

        /// <summary>
        /// Turns an action code into a localized label by passing English, Chinese and Japanese
        /// variants to L. HELP is labelled as the license entry. Null, empty or unknown codes give
        /// null so the caller can fall back to the object name.
        /// </summary>
        private static string GetMenuActionLabel(string action)
        {
            if (string.IsNullOrEmpty(action))
            {
                return null;
            }

            switch (action)
            {
                case "AUTO":
                    return L("Auto Advance", "自动推进", "オート進行");
                case "SKIP":
                    return L("Skip (Read)", "已读快进", "既読スキップ");
                case "HIDE":
                    return L("Hide UI", "隐藏界面", "非表示");
                case "LOG":
                    return L("Backlog", "对话回看", "バックログ");
                case "CHART":
                    return L("Scenario Chart", "剧情导图", "チャート");
                case "KEY":
                    return L("Key List", "Key列表", "キーリスト");
                case "SAVE":
                    return L("Save", "存档", "セーブ");
                case "LOAD":
                    return L("Load", "读档", "ロード");
                case "NEXT":
                    return L("Jump to Next Choice", "跳至下个选择点", "次の選択肢へジャンプ");
                case "CONFIG":
                    return L("Options", "选项设置", "オプション");
                case "HELP":
                    return L("License", "许可信息", "ライセンス");
                case "TITLE":
                    return L("Return to Title", "返回标题", "タイトルへ戻る");
                default:
                    return null;
            }
        }

        private static string GetMenuUIButtonName(Component btn)
        {
            if (IsNull(btn))
            {
                return "";
            }

            // The action label is preferred. Without one, a name containing "cancel" gets the
            // localized Cancel, and any other button is spoken by its raw GameObject name.
            string action = GetMenuActionForButton(btn);
            string actionLabel = GetMenuActionLabel(action);
            if (!string.IsNullOrEmpty(actionLabel))
            {
                return actionLabel;
            }

            string goName = btn.gameObject.name;
            // "cancel" in any case, also inside longer names such as "BtnCancel", is spoken as
            // Cancel.
            if (goName.ToLower().Contains("cancel")) return L("Cancel", "取消", "キャンセル");
            return goName;
        }

        /// <summary>
        /// Queues a state announcement only for AUTO and SKIP, and only when
        /// Main.AutoStateAnnounceEnabled is set. The read is due 0.1 seconds of game time later. A
        /// second press before then replaces the pending action and due time, so only one
        /// announcement is made.
        /// </summary>
        private static void ScheduleMenuActionStateRead(string action)
        {
            if (!Main.AutoStateAnnounceEnabled)
            {
                return;
            }

            if (string.IsNullOrEmpty(action))
            {
                return;
            }

            if (action != "AUTO" && action != "SKIP")
            {
                return;
            }

            _pendingMenuAction = action;
            _pendingMenuActionRead = true;
            _pendingMenuActionReadTime = Time.time + 0.1f;
        }

        /// <summary>
        /// Must be polled to deliver the queued announcement. It does nothing until the due time,
        /// then clears the pending flag and action before building the message, so each press is
        /// announced at most once even if building fails.
        /// </summary>
        private static void ProcessPendingMenuActionStateRead()
        {
            if (!_pendingMenuActionRead || Time.time < _pendingMenuActionReadTime)
            {
                return;
            }

            _pendingMenuActionRead = false;
            string action = _pendingMenuAction;
            _pendingMenuAction = null;

            string msg = BuildAutoOrSkipStateMessage(action);
            if (!string.IsNullOrEmpty(msg))
            {
                TolkWrapper.Output(msg, interrupt: true);
            }
        }

        /// <summary>
        /// Generic "toggled" wording used when MainScene or its fields cannot be read, so the user
        /// still hears that the press took effect.
        /// </summary>
        private static string GetFallbackMenuActionStateMessage(string action)
        {
            if (action == "AUTO") return L("Auto advance toggled", "已切换自动推进", "オート進行を切り替え");
            if (action == "SKIP") return L("Skip (read) toggled", "已切换已读快进", "既読スキップを切り替え");
            return null;
        }

        /// <summary>
        /// Reads MainScene's speed, voiceWait, waiting, already and message.IsSkipping() by
        /// reflection and builds an on, off or waiting message. A field that is missing or null
        /// keeps its default. A type mismatch in a cast throws, and the catch returns the generic
        /// fallback message.
        /// </summary>
        private static string BuildAutoOrSkipStateMessage(string action)
        {
            if (string.IsNullOrEmpty(action))
            {
                return null;
            }

            try
            {
                Type mainSceneType = Type.GetType("MainScene, Assembly-CSharp");
                if (IsNull(mainSceneType))
                {
                    return GetFallbackMenuActionStateMessage(action);
                }

                UnityEngine.Object sceneObj = UnityEngine.Object.FindObjectOfType(mainSceneType);
                Component mainScene = sceneObj as Component;
                if (IsNull(mainScene))
                {
                    return GetFallbackMenuActionStateMessage(action);
                }

                FieldInfo speedField = mainSceneType.GetField("speed", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo voiceWaitField = mainSceneType.GetField("voiceWait", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo waitingField = mainSceneType.GetField("waiting", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo alreadyField = mainSceneType.GetField("already", BindingFlags.Public | BindingFlags.Instance);

                // speed is compared by its ToString text, so a value whose name is "Auto" or
                // "Skip" selects the matching branch.
                string speedMode = "";
                if (NotNull(speedField))
                {
                    object speedObj = speedField.GetValue(mainScene);
                    if (NotNull(speedObj))
                    {
                        speedMode = speedObj.ToString();
                    }
                }

                bool voiceWaiting = false;
                if (NotNull(voiceWaitField))
                {
                    object voiceWaitObj = voiceWaitField.GetValue(mainScene);
                    if (NotNull(voiceWaitObj))
                    {
                        voiceWaiting = (bool)voiceWaitObj;
                    }
                }

                float waitTimer = 0f;
                if (NotNull(waitingField))
                {
                    object waitingObj = waitingField.GetValue(mainScene);
                    if (NotNull(waitingObj))
                    {
                        waitTimer = (float)waitingObj;
                    }
                }

                bool mainAlreadyRead = false;
                if (NotNull(alreadyField))
                {
                    object alreadyObj = alreadyField.GetValue(mainScene);
                    if (NotNull(alreadyObj))
                    {
                        mainAlreadyRead = (bool)alreadyObj;
                    }
                }

                bool textStillWaiting = false;
                // IsSkipping is called on whatever object the message field holds. A true result
                // is treated as text still waiting for the AUTO report.
                FieldInfo messageField = mainSceneType.GetField("message", BindingFlags.NonPublic | BindingFlags.Instance);
                if (NotNull(messageField))
                {
                    object messageObj = messageField.GetValue(mainScene);
                    if (NotNull(messageObj))
                    {
                        Type messageType = messageObj.GetType();
                        MethodInfo isSkippingMethod = messageType.GetMethod("IsSkipping", BindingFlags.Public | BindingFlags.Instance);
                        if (NotNull(isSkippingMethod))
                        {
                            object skippingResult = isSkippingMethod.Invoke(messageObj, null);
                            if (NotNull(skippingResult))
                            {
                                textStillWaiting = (bool)skippingResult;
                            }
                        }
                    }
                }

                // For AUTO, any speed other than Auto reports off. Otherwise wait reasons are
                // appended: with voiceWait true and waiting 0.5 the English result is "Auto
                // advance on, waiting for voice, waiting for text".
                if (action == "AUTO")
                {
                    if (speedMode != "Auto")
                    {
                        return L("Auto advance off", "自动推进已关闭", "オート進行オフ");
                    }

                    List<string> waitingParts = new List<string>();
                    if (voiceWaiting)
                    {
                        waitingParts.Add(L("waiting for voice", "等待语音", "音声待機中"));
                    }
                    if (waitTimer > 0f || textStillWaiting)
                    {
                        waitingParts.Add(L("waiting for text", "等待文本", "テキスト待機中"));
                    }

                    string autoOn = L("Auto advance on", "自动推进已开启", "オート進行オン");
                    if (waitingParts.Count == 0)
                    {
                        return autoOn;
                    }

                    // The joiner is passed through L in three variants, so the list punctuation
                    // comes from the same call as the rest of the text.
                    string waitingState = string.Join(L(", ", "，", "、"), waitingParts.ToArray());
                    return autoOn + L(", ", "，", "、") + waitingState;
                }

                // For SKIP, speed Skip reports on. Otherwise an unread line (already false)
                // reports that skipping is unavailable, and only a read line reports off.
                if (action == "SKIP")
                {
                    if (speedMode == "Skip")
                    {
                        return L("Skip (read) on", "已读快进已开启", "既読スキップオン");
                    }

                    if (!mainAlreadyRead)
                    {
                        return L("Skip (read) unavailable", "已读快进当前不可用", "既読スキップは現在使用できません");
                    }

                    return L("Skip (read) off", "已读快进已关闭", "既読スキップオフ");
                }

                return GetFallbackMenuActionStateMessage(action);
            }
            catch
            {
                return GetFallbackMenuActionStateMessage(action);
            }
        }
        
        /// <summary>
        /// Handles menu keys while buttons are held: Space closes navigation without clicking, the
        /// arrows move with wrap-around, and Enter clicks the current button. Up and Left both move
        /// back and Down and Right both move forward. On a five-button menu at index 0, Up moves to
        /// index 4.
        /// </summary>
        private static void HandleMenuUIInput()
        {
            if (_menuUIButtons.Count == 0)
                return;
            
            // Space = Close menu (not the action)
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Only this class's navigation state is cleared; no game button is clicked. The
                // next IsMenuUIActive call rescans if the menu is still present.
                _menuUIActive = false;
                _menuUIButtons.Clear();
                _menuUIButtonActions.Clear();
                _menuUILastCount = 0;
                return;
            }
            
            // Arrow Left/Right - 上下左右で移動
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _menuUIIndex--;
                if (_menuUIIndex < 0) _menuUIIndex = _menuUIButtons.Count - 1;
                ReadMenuUIButton();
                return;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                _menuUIIndex++;
                if (_menuUIIndex >= _menuUIButtons.Count) _menuUIIndex = 0;
                ReadMenuUIButton();
                return;
            }
            
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // These are set on every Enter press, even when the index is out of range and
                // nothing gets clicked.
                _enterHandledThisFrame = true;
                _lastEnterFrame = Time.frameCount;
                
                if (_menuUIIndex >= 0 && _menuUIIndex < _menuUIButtons.Count)
                {
                    Component currentBtn = _menuUIButtons[_menuUIIndex];
                    // The action is read before the click and before the maps are cleared, because
                    // clearing _menuUIButtonActions would lose a bound action and leave only the
                    // texture-name guess.
                    string pressedAction = GetMenuActionForButton(currentBtn);
                    ClickGameButton(currentBtn);
                    ScheduleMenuActionStateRead(pressedAction);
                    
                    // ボタンを押したら、完全にクローズ
                    // 次回 IsMenuUIActive() が再スキャン・再ナレーションを行う
                    _menuUIActive = false;
                    // State is cleared after every press so the next IsMenuUIActive call rescans
                    // and announces the menu afresh if it is still visible.
                    _menuUIButtons.Clear();
                    _menuUIButtonActions.Clear();
                    _menuUILastCount = 0;
                }
            }
        }
        
        /// <summary>
        /// Announces the current menu button as "label, index/count", for example "Load, 3/9"; an
        /// out-of-range index says nothing.
        /// </summary>
        private static void ReadMenuUIButton()
        {
            if (_menuUIIndex >= 0 && _menuUIIndex < _menuUIButtons.Count)
            {
                string nameToSpeak = GetMenuUIButtonName(_menuUIButtons[_menuUIIndex]);
                string position = (_menuUIIndex + 1) + "/" + _menuUIButtons.Count;
                
                TolkWrapper.Output(nameToSpeak + ", " + position, interrupt: true);
            }
        }
        
        // ==================== Selection Input ====================
        private static void HandleSelectionInput()
        {
            // Handles choice keys while a selection is active. Each call sets the static
            // KeyInput.AllLock to true, and the lock is released only just before an enabled
            // choice is clicked. Up and Down wrap around the list; unlike the menu, Left and Right
            // are not handled.
            if (!_isSelectionActive || _selectionButtons.Count == 0)
            {
                return;
            }
            
            // シーンのKeyInputを取得 - 実行中にロック
            Type keyInputType = Type.GetType("KeyInput, Assembly-CSharp");
            if (NotNull(keyInputType))
            {
                FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Static | BindingFlags.Public);
                if (NotNull(allLockField))
                {
                    allLockField.SetValue(null, true);
                }
            }
            
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                _selectionIndex--;
                if (_selectionIndex < 0)
                {
                    _selectionIndex = _selectionButtons.Count - 1;
                }
                LogVerbose("Selection move: index=" + _selectionIndex + ", total=" + _selectionButtons.Count);
                ReadCurrentSelection();
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                _selectionIndex++;
                if (_selectionIndex >= _selectionButtons.Count)
                {
                    _selectionIndex = 0;
                }
                LogVerbose("Selection move: index=" + _selectionIndex + ", total=" + _selectionButtons.Count);
                ReadCurrentSelection();
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (_selectionIndex >= 0 && _selectionIndex < _selectionButtons.Count)
                {
                    Component btn = _selectionButtons[_selectionIndex];
                    if (NotNull(btn) && !IsDestroyed(btn))
                    {
                        LogVerbose("Selection submit: index=" + _selectionIndex + ", name=" + btn.gameObject.name + ", enabled=" + IsSelectionButtonEnabled(btn) + ", text=\"" + GetSelectionButtonText(btn) + "\"");
                        // A disabled choice is not clicked. Its locked state and the current
                        // choice are announced, and AllLock stays set.
                        if (!IsSelectionButtonEnabled(btn))
                        {
                            TolkWrapper.Output(L("This option is locked", "该选项已锁定", "この選択肢はロックされています"), interrupt: true);
                            ReadCurrentSelection();
                            return;
                        }

                        // ゲーム内クリックを行うため、フラグ解除してからクリック
                        if (NotNull(keyInputType))
                        {
                            FieldInfo allLockField = keyInputType.GetField("AllLock", BindingFlags.Static | BindingFlags.Public);
                            if (NotNull(allLockField))
                            {
                                allLockField.SetValue(null, false);
                            }
                        }
                        
                        ClickGameButton(btn);
                        // The state is dropped after the click. If the game still lists choices on
                        // the next CheckForSelectionChoices poll, the inactive flag makes it count
                        // as a change and announce them again.
                        _isSelectionActive = false;
                        _selectionButtons.Clear();
                        _lastSelectionCount = 0;
                    }
                }
            }
        }
        /// <summary>
        /// Reads a public instance Enabled property on the button's runtime type. It returns false
        /// only for a null or destroyed button or an explicit false value. A missing property, a
        /// null or non-bool value, or an exception counts as enabled.
        /// </summary>
        private static bool IsSelectionButtonEnabled(Component btn)
        {
            if (IsNull(btn) || IsDestroyed(btn))
            {
                return false;
            }

            try
            {
                PropertyInfo enabledProp = btn.GetType().GetProperty("Enabled", BindingFlags.Public | BindingFlags.Instance);
                if (IsNull(enabledProp))
                {
                    return true;
                }

                object enabledObj = enabledProp.GetValue(btn, null);
                if (IsNull(enabledObj))
                {
                    return true;
                }

                if (enabledObj is bool)
                {
                    return (bool)enabledObj;
                }

                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the raw text, passes it through DecodeForSelectionSpeech, then
        /// NormalizeChartUnlockSelectionText. An empty raw text returns "" without calling either.
        /// </summary>
        private static string GetSelectionButtonText(Component btn)
        {
            if (IsNull(btn) || IsDestroyed(btn))
            {
                return "";
            }

            string raw = GetSelectionButtonRawText(btn);
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            return NormalizeChartUnlockSelectionText(DecodeForSelectionSpeech(raw));
        }

        /// <summary>
        /// Tries text sources in order and returns the first non-empty one. The order is a Text
        /// property holding a TextMesh, then a Text field holding a TextMesh, then a Text field
        /// holding a GameObject with a TextMesh or a "Text" component. The last resort is the first
        /// TextMesh under the button. An exception at any stage moves on to the next, and "" comes
        /// back when none yields text.
        /// </summary>
        private static string GetSelectionButtonRawText(Component btn)
        {
            if (IsNull(btn) || IsDestroyed(btn))
            {
                return "";
            }

            try
            {
                PropertyInfo textProp = btn.GetType().GetProperty("Text", BindingFlags.Public | BindingFlags.Instance);
                if (NotNull(textProp))
                {
                    object propVal = textProp.GetValue(btn, null);
                    TextMesh propMesh = propVal as TextMesh;
                    if (NotNull(propMesh) && !string.IsNullOrEmpty(propMesh.text))
                    {
                        return propMesh.text;
                    }
                }

                FieldInfo textField = btn.GetType().GetField("Text", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (NotNull(textField))
                {
                    object fieldVal = textField.GetValue(btn);
                    TextMesh fieldMesh = fieldVal as TextMesh;
                    if (NotNull(fieldMesh) && !string.IsNullOrEmpty(fieldMesh.text))
                    {
                        return fieldMesh.text;
                    }

                    GameObject fieldGo = fieldVal as GameObject;
                    if (NotNull(fieldGo) && !IsDestroyed(fieldGo))
                    {
                        TextMesh goMesh = fieldGo.GetComponent<TextMesh>();
                        if (NotNull(goMesh) && !string.IsNullOrEmpty(goMesh.text))
                        {
                            return goMesh.text;
                        }

                        try
                        {
                            // The component is found by its type name "Text" and its "text"
                            // property is read by reflection, so any component type of that name
                            // qualifies.
                            Component uiText = fieldGo.GetComponent("Text");
                            if (NotNull(uiText))
                            {
                                PropertyInfo uiTextProp = uiText.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                                if (NotNull(uiTextProp))
                                {
                                    string uiTextVal = uiTextProp.GetValue(uiText, null) as string;
                                    if (!string.IsNullOrEmpty(uiTextVal))
                                    {
                                        return uiTextVal;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                // GetComponentsInChildren includes the button's own object and, by default, only
                // active children. The first mesh found is the only one checked.
                TextMesh[] meshes = btn.GetComponentsInChildren<TextMesh>();
                if (NotNull(meshes) && meshes.Length > 0 && NotNull(meshes[0]) && !string.IsNullOrEmpty(meshes[0].text))
                {
                    return meshes[0].text;
                }
            }
            catch { }

            return "";
        }
    }
}
