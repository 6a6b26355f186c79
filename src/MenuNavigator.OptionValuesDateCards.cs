/*
 * Lets keyboard users change option menu values and hear the result, and speaks date cards shown
 * in the main scene. For option rows, AdjustOptionValue calls the option scene's non-public
 * DidSelectButton by reflection. It then sets _pendingValueRead, _valueReadTime and
 * _valueReadOptionRow so that ReadSliderValue can later read the new value back from
 * SaveData.Common and speak it. For date cards, ProcessMainSceneDateCardAnnounce polls element 8
 * of the save slot's ImgBust list and parses a sprite id out of the command. It turns that id into
 * date text, from a fixed table or from the ViewController.SS_PATH path, and suppresses repeats.
 * The reflected SaveData type and its Slot and Common fields are cached in static fields shared by
 * these helpers, and KeyInput.AllLock is toggled through a flag that records whether this code
 * took the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// Handles keyboard navigation for option menu (title screen / pause).
    /// Up/Down: navigate between controls (buttons and sliders) and read their state
    /// Left/Right: adjust slider values or cycle setting options
    /// </summary>
    public static partial class MenuNavigator
    {
        /// <summary>
        /// Moves the focused option row one step in the sign of direction and takes one of three
        /// routes. The row labelled opt_sys_l17 gets an absolute VOICE_ALL index. Rows labelled
        /// opt_cha_l send a delta along with character ids and a voice sample id. All other rows
        /// are either clicked as toggles or sent a delta by button name. None of these routes reads
        /// the value right away; each one schedules a deferred read.
        /// </summary>
        private static void AdjustOptionValue(int direction)
        {
            // A stale or empty focus list makes the index invalid, so nothing is adjusted.
            if (_optionIndex < 0 || _optionIndex >= _optionButtons.Count)
                return;

            if (direction == 0)
                return;

            // Reading gameObject on a destroyed Unity component throws, so the check is wrapped
            // and any exception simply ends the call.
            var row = _optionButtons[_optionIndex];
            try
            {
                if (IsNull(row) || IsNull(row.gameObject))
                    return;
            }
            catch
            {
                return;
            }

            // The label comes from a child object's name and is null when no child matches, which
            // sends the row to the generic value-button route.
            string rowLabel = GetLabelNameFromOptionRow(row);
            // These before-values exist only for the verbose log and keep their defaults when the
            // read fails.
            int beforeRawIndex = -1;
            string beforeReadSource = "unknown";
            string beforeDisplay = L("unknown", "未知", "不明");

            if (rowLabel == "opt_sys_l17")
            {
                // The VOICE_ALL row has no stored value of its own, so character 1's voice volume
                // stands in for it.
                int beforeRaw = GetFirstCharacterVoiceVolume();
                bool beforeQuantized;
                // Snaps the raw value to 0, 2 or 4; for example, a raw value of 3 becomes 4 and
                // sets beforeQuantized.
                int beforeIndex = QuantizeVoiceAllIndex(beforeRaw, out beforeQuantized);
                if (beforeQuantized)
                {
                    LogVoiceAllQuantizeVerbose(beforeRaw, beforeIndex, "before");
                }
                LogOptionSliderVerbose("Option slider before: label=" + rowLabel +
                    ", direction=" + direction +
                    ", route=absolute" +
                    ", beforeRaw=" + beforeRaw +
                    ", beforeDisplay=" + GetVoiceAllDisplayText(beforeRaw));

                // VOICE_ALL only uses 0, 2 and 4, so one press moves two steps and the result is
                // clamped. From 2, pressing right gives 4; from 4, pressing right gives 6, which
                // is clamped to 4; from 0, pressing left gives -2, which is clamped to 0.
                int targetIndex = beforeIndex + (direction > 0 ? 2 : -2);
                if (targetIndex < 0) targetIndex = 0;
                if (targetIndex > 4) targetIndex = 4;
                // Sends an absolute index through the four-parameter DidSelectButton with empty
                // chara and voice arguments.
                if (TryInvokeOptionDidSelectAbsolute("VOICE_ALL", targetIndex, "", ""))
                {
                    // A readback is scheduled only when the call was made; after a failure nothing
                    // is scheduled and nothing is spoken.
                    _pendingValueRead = true;
                    _valueReadTime = Time.time + 0.1f;
                    _valueReadOptionRow = row;
                }
                else
                {
                    LogErrorThrottled("option_voice_all_absolute", "VOICE_ALL absolute adjust failed.", 5f);
                }
                return;
            }

            // Display values are one-based, so a stored index of 2 is spoken and logged as 3.
            if (TryGetOptionValueIndexForRead(row, out beforeRawIndex, out beforeReadSource))
                beforeDisplay = (beforeRawIndex + 1).ToString();

            // The null check comes first because rowLabel is null when no labelled child was
            // found.
            if (rowLabel != null && rowLabel.StartsWith("opt_cha_l"))
            {
                LogOptionSliderVerbose("Option slider before: label=" + rowLabel +
                    ", direction=" + direction +
                    ", route=delta" +
                    ", beforeRaw=" + (beforeRawIndex >= 0 ? beforeRawIndex.ToString() : "n/a") +
                    ", beforeDisplay=" + beforeDisplay +
                    ", readSource=" + beforeReadSource);

                // Character voice volume - use DidSelectButton with delta
                string charButtonName = GetButtonNameForCharacterVoice(rowLabel);
                // For opt_cha_l18 this is a comma-separated list of ids rather than a single id.
                string charId = GetCharaIdString(rowLabel);
                var charVoice = GetCharacterVoiceSampleId(rowLabel);
                // With no mapped button name the call is skipped, but the readback below still
                // runs, so the user hears the unchanged value.
                if (!string.IsNullOrEmpty(charButtonName))
                {
                    bool invoked = TryInvokeOptionDidSelectWithDelta(charButtonName, direction, charId, charVoice ?? "");
                    if (!invoked)
                    {
                        LogErrorThrottled("option_slider_delta_" + charButtonName, "Delta adjust failed for " + charButtonName + ".", 5f);
                    }
                }

                // The read is scheduled whether or not the delta call succeeded.
                _pendingValueRead = true;
                _valueReadTime = Time.time + 0.1f;
                _valueReadOptionRow = row;
                return;
            }

            // A row with no value buttons is treated as an on/off toggle rather than a stepped
            // slider.
            var buttons = GetValueButtons(row);
            if (buttons.Count == 0)
            {
                // Toggle button with no value buttons - click to toggle
                ClickOptionItem();
                // Toggles use their own pending flag and timer and leave _valueReadOptionRow
                // unset, so ReadSliderValue is not involved.
                _pendingToggleRead = true;
                _toggleReadTime = Time.time + 0.1f;
            }
            else
            {
                LogOptionSliderVerbose("Option slider before: label=" + (rowLabel ?? "unknown") +
                    ", direction=" + direction +
                    ", route=delta" +
                    ", beforeRaw=" + (beforeRawIndex >= 0 ? beforeRawIndex.ToString() : "n/a") +
                    ", beforeDisplay=" + beforeDisplay +
                    ", readSource=" + beforeReadSource);

                // The button name is looked up from the row itself rather than from its label
                // string.
                string buttonName = GetButtonNameForLabel(row);
                if (!string.IsNullOrEmpty(buttonName))
                {
                    bool invoked = TryInvokeOptionDidSelectWithDelta(buttonName, direction, "", "");
                    if (!invoked)
                    {
                        LogErrorThrottled("option_slider_delta_" + buttonName, "Delta adjust failed for " + buttonName + ".", 5f);
                    }
                }

                _pendingValueRead = true;
                // This route waits 0.05 s before reading, while the voice routes wait 0.1 s.
                _valueReadTime = Time.time + 0.05f;
                _valueReadOptionRow = row;
            }
        }

        /// <summary>
        /// Speaks the current value of the row stored by AdjustOptionValue. It is the consumer half
        /// of the deferred read: the VOICE_ALL row is spoken as None, Mid or Max, other rows as a
        /// one-based number, and a generic "Adjusted" text is used when no value can be read.
        /// </summary>
        private static void ReadSliderValue()
        {
            if (IsNull(_valueReadOptionRow))
                return;

            var row = _valueReadOptionRow;
            // The stored row is cleared before the liveness check, so each scheduled read runs at
            // most once even if the row has been destroyed.
            _valueReadOptionRow = null;
            try
            {
                if (IsNull(row.gameObject))
                    return;
            }
            catch
            {
                return;
            }

            string rowLabel = GetLabelNameFromOptionRow(row);
            string readSource = "fallback";
            string valueText = null;
            int afterRaw = -1;

            if (rowLabel == "opt_sys_l17")
            {
                // Reads the same character 1 volume that AdjustOptionValue used, so the before and
                // after values are comparable.
                int raw = GetFirstCharacterVoiceVolume();
                afterRaw = raw;
                bool quantized;
                int actualIndex = QuantizeVoiceAllIndex(raw, out quantized);
                if (quantized)
                {
                    LogVoiceAllQuantizeVerbose(raw, actualIndex, "after");
                }
                valueText = GetVoiceAllDisplayText(raw);
                readSource = "voice_volume[1]";
            }
            else if (TryGetOptionValueIndexForRead(row, out afterRaw, out readSource))
            {
                valueText = (afterRaw + 1).ToString();
            }

            // Reached for labels that have no value mapping or when the reflection read fails.
            if (string.IsNullOrEmpty(valueText))
            {
                valueText = L("Adjusted", "已调整", "調整済み");
            }

            LogOptionSliderVerbose("Option slider after: label=" + (rowLabel ?? "unknown") +
                ", afterRaw=" + (afterRaw >= 0 ? afterRaw.ToString() : "n/a") +
                ", afterDisplay=" + valueText +
                ", readSource=" + readSource);

            // Passes the text to TolkWrapper.Output with true as its second argument.
            TolkWrapper.Output(valueText, true);
        }

        /// <summary>
        /// Clears the date card memory; -999 puts the last announcement far enough in the past that
        /// the first new date is never caught by the 1.5 s dedupe window.
        /// </summary>
        private static void ResetMainSceneDateCardState()
        {
            _lastMainSceneSlot8Command = null;
            _lastAnnouncedDateKey = null;
            _lastDateCardAnnounceTime = -999f;
        }

        /// <summary>
        /// Meant to be polled. Only a slot-8 command that differs from the last one seen gets
        /// parsed, only sprite ids that resolve to a date are spoken, and the same date key is not
        /// spoken twice within 1.5 s. Any exception is logged at most once every 5 s and never
        /// propagates.
        /// </summary>
        private static void ProcessMainSceneDateCardAnnounce()
        {
            try
            {
                string currentCommand;
                if (!TryGetMainSceneSlot8Command(out currentCommand))
                    return;

                // TryGetMainSceneSlot8Command only succeeds with a non-empty string, so this
                // comparison never sees a null current command.
                if (string.Equals(currentCommand, _lastMainSceneSlot8Command, StringComparison.Ordinal))
                    return;

                // The command is remembered before parsing, so a non-date command is not parsed
                // again on every poll.
                _lastMainSceneSlot8Command = currentCommand;
                int spriteStudioId;
                if (!TryParseMainSceneDateCardSpriteStudioId(currentCommand, out spriteStudioId))
                    return;

                string announcement;
                string dateKey;
                string source;
                if (!TryBuildDateCardAnnouncement(spriteStudioId, out announcement, out dateKey, out source))
                {
                    LogVerbose("DateCard ignored (not date): id=" + spriteStudioId + ", cmd=" + currentCommand);
                    return;
                }

                // Uses real time, so the dedupe window is not affected by the game's time scale.
                float now = Time.realtimeSinceStartup;
                // For example, if key 0510 was spoken at 10.0 s, the same key at 11.0 s is dropped
                // and at 11.6 s it is spoken again; a different key is spoken at once.
                if (!string.IsNullOrEmpty(_lastAnnouncedDateKey) &&
                    string.Equals(dateKey, _lastAnnouncedDateKey, StringComparison.Ordinal) &&
                    (now - _lastDateCardAnnounceTime) < 1.5f)
                {
                    LogVerbose("DateCard dedupe: " + dateKey);
                    return;
                }

                _lastAnnouncedDateKey = dateKey;
                _lastDateCardAnnounceTime = now;
                LogVerbose("DateCard announce [" + source + "]: id=" + spriteStudioId + ", key=" + dateKey + ", text=" + announcement + ", cmd=" + currentCommand);
                TolkWrapper.Output(announcement, true);
            }
            catch (Exception e)
            {
                LogErrorThrottled("date_card_announce", "ProcessMainSceneDateCardAnnounce error: " + e.Message, 5f);
            }
        }

        /// <summary>
        /// Reads the static SaveData.Slot by reflection and returns element 8 of its ImgBust list
        /// as text. The type and Slot field are cached, but the ImgBust field is looked up again on
        /// every call. Any failure returns false with a null command.
        /// </summary>
        private static bool TryGetMainSceneSlot8Command(out string command)
        {
            command = null;
            try
            {
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return false;

                if (IsNull(_slotField))
                {
                    _slotField = _saveDataType.GetField("Slot",
                        BindingFlags.Public | BindingFlags.Static);
                }
                if (IsNull(_slotField))
                    return false;

                var slot = _slotField.GetValue(null);
                if (IsNull(slot))
                    return false;

                var imgBustField = slot.GetType().GetField("ImgBust",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (IsNull(imgBustField))
                    return false;

                var imgBust = imgBustField.GetValue(slot) as IList;
                // The list needs at least nine entries for index 8 to exist.
                if (IsNull(imgBust) || imgBust.Count <= 8)
                    return false;

                var raw = imgBust[8];
                command = raw as string;
                // Non-string elements fall back to their ToString text.
                if (string.IsNullOrEmpty(command) && NotNull(raw))
                    command = raw.ToString();

                return !string.IsNullOrEmpty(command);
            }
            catch (Exception e)
            {
                LogErrorThrottled("date_card_slot_read", "TryGetMainSceneSlot8Command error: " + e.Message, 5f);
                return false;
            }
        }

        /// <summary>
        /// Accepts a trimmed command that starts with DateCardCommandPrefix (ignoring case) and has
        /// a parenthesised argument list whose first argument is 8. For example, the prefix
        /// followed by "(8, 372)" yields 372, while "(3, 372)" is rejected. Arguments after the
        /// second are ignored.
        /// </summary>
        private static bool TryParseMainSceneDateCardSpriteStudioId(string command, out int spriteStudioId)
        {
            spriteStudioId = -1;
            if (string.IsNullOrEmpty(command))
                return false;

            string text = command.Trim();
            if (!text.StartsWith(DateCardCommandPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            int open = text.IndexOf('(');
            // Taking the last closing parenthesis keeps any nested parentheses inside the argument
            // text.
            int close = text.LastIndexOf(')');
            if (open < 0 || close <= open)
                return false;

            string args = text.Substring(open + 1, close - open - 1);
            string[] parts = args.Split(',');
            if (parts.Length < 2)
                return false;

            int slotNo;
            if (!int.TryParse(parts[0].Trim(), out slotNo) || slotNo != 8)
                return false;

            return int.TryParse(parts[1].Trim(), out spriteStudioId);
        }

        /// <summary>
        /// Tries the fixed id table first, then looks the id up in the static
        /// ViewController.SS_PATH dictionary and parses the date from that path. The source output
        /// records which route succeeded, for the log only.
        /// </summary>
        private static bool TryBuildDateCardAnnouncement(int spriteStudioId, out string text, out string dateKey, out string source)
        {
            text = null;
            dateKey = null;
            source = null;

            if (TryGetHardcodedDateCardAnnouncement(spriteStudioId, out text, out dateKey))
            {
                source = "hardcoded";
                return true;
            }

            try
            {
                var viewControllerType = Type.GetType("ViewController, Assembly-CSharp");
                if (IsNull(viewControllerType))
                    return false;

                var ssPathField = viewControllerType.GetField("SS_PATH",
                    BindingFlags.Public | BindingFlags.Static);
                if (IsNull(ssPathField))
                    return false;

                // If the field holds some other type, the cast gives null and the lookup fails
                // quietly.
                var dict = ssPathField.GetValue(null) as IDictionary<int, string>;
                if (IsNull(dict))
                    return false;

                string ssPath;
                if (!dict.TryGetValue(spriteStudioId, out ssPath) || string.IsNullOrEmpty(ssPath))
                    return false;

                if (!TryBuildDateCardAnnouncementFromPath(ssPath, out text, out dateKey))
                    return false;

                source = "dynamic";
                return true;
            }
            catch (Exception e)
            {
                LogErrorThrottled("date_card_path_read", "TryBuildDateCardAnnouncement error: " + e.Message, 5f);
                return false;
            }
        }

        /// <summary>
        /// Maps sprite ids 365 to 375 to fixed date texts with keys 0510 to 0520, and id 376 to the
        /// "Some day" text with key other. Any other id returns false so the caller can try the
        /// path route.
        /// </summary>
        private static bool TryGetHardcodedDateCardAnnouncement(int spriteStudioId, out string text, out string dateKey)
        {
            text = null;
            dateKey = null;

            switch (spriteStudioId)
            {
                case 365:
                    text = L("May 10, Saturday", "5月10日，星期六", "5月10日、土曜日");
                    dateKey = "0510";
                    return true;
                case 366:
                    text = L("May 11, Sunday", "5月11日，星期日", "5月11日、日曜日");
                    dateKey = "0511";
                    return true;
                case 367:
                    text = L("May 12, Monday", "5月12日，星期一", "5月12日、月曜日");
                    dateKey = "0512";
                    return true;
                case 368:
                    text = L("May 13, Tuesday", "5月13日，星期二", "5月13日、火曜日");
                    dateKey = "0513";
                    return true;
                case 369:
                    text = L("May 14, Wednesday", "5月14日，星期三", "5月14日、水曜日");
                    dateKey = "0514";
                    return true;
                case 370:
                    text = L("May 15, Thursday", "5月15日，星期四", "5月15日、木曜日");
                    dateKey = "0515";
                    return true;
                case 371:
                    text = L("May 16, Friday", "5月16日，星期五", "5月16日、金曜日");
                    dateKey = "0516";
                    return true;
                case 372:
                    text = L("May 17, Saturday", "5月17日，星期六", "5月17日、土曜日");
                    dateKey = "0517";
                    return true;
                case 373:
                    text = L("May 18, Sunday", "5月18日，星期日", "5月18日、日曜日");
                    dateKey = "0518";
                    return true;
                case 374:
                    text = L("May 19, Monday", "5月19日，星期一", "5月19日、月曜日");
                    dateKey = "0519";
                    return true;
                case 375:
                    text = L("May 20, Tuesday", "5月20日，星期二", "5月20日、火曜日");
                    dateKey = "0520";
                    return true;
                case 376:
                    text = L("Some day", "某日", "ある日");
                    dateKey = "other";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses a date from a sprite path. Any path containing day_move_other is "Some day".
        /// Otherwise the path needs day_move_ followed by four characters and then _control, read
        /// as MMDD. For example, ".../day_move_0513_control" gives key 0513 and the text "May 13"
        /// or 5月13日, with no weekday. "day_move_05_control" is rejected because the four characters
        /// "05_c" are not followed by _control.
        /// </summary>
        private static bool TryBuildDateCardAnnouncementFromPath(string path, out string text, out string dateKey)
        {
            text = null;
            dateKey = null;

            if (string.IsNullOrEmpty(path))
                return false;

            if (path.IndexOf("day_move_other", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = L("Some day", "某日", "ある日");
                dateKey = "other";
                return true;
            }

            string lower = path.ToLowerInvariant();
            // Only the first occurrence of day_move_ is examined.
            int pos = lower.IndexOf("day_move_", StringComparison.Ordinal);
            if (pos < 0)
                return false;

            int start = pos + "day_move_".Length;
            if (start + 4 > lower.Length)
                return false;

            string mmdd = lower.Substring(start, 4);
            if (start + 4 + "_control".Length > lower.Length || !lower.Substring(start + 4).StartsWith("_control", StringComparison.Ordinal))
                return false;

            if (mmdd.Length != 4)
                return false;

            // Non-numeric month or day characters fail the parse, and the path is ignored.
            int month;
            if (!int.TryParse(mmdd.Substring(0, 2), out month))
                return false;
            int day;
            if (!int.TryParse(mmdd.Substring(2, 2), out day))
                return false;

            text = BuildDateWithoutWeekdayText(month, day);
            if (string.IsNullOrEmpty(text))
                return false;

            dateKey = mmdd;
            return true;
        }

        /// <summary>
        /// Returns null when the month is outside 1–12 or the day is outside 1–31, which makes the
        /// path parse fail.
        /// </summary>
        private static string BuildDateWithoutWeekdayText(int month, int day)
        {
            if (month < 1 || month > 12 || day < 1 || day > 31)
                return null;

            // Chinese and Japanese share the same digit format, for example 5月13日.
            if (_isChinese || _isJapanese)
            {
                return month + "月" + day + "日";
            }

            return GetEnglishMonthName(month) + " " + day;
        }

        /// <summary>
        /// The "Month" default cannot be reached from BuildDateWithoutWeekdayText, because that
        /// method range-checks the month first.
        /// </summary>
        private static string GetEnglishMonthName(int month)
        {
            switch (month)
            {
                case 1: return "January";
                case 2: return "February";
                case 3: return "March";
                case 4: return "April";
                case 5: return "May";
                case 6: return "June";
                case 7: return "July";
                case 8: return "August";
                case 9: return "September";
                case 10: return "October";
                case 11: return "November";
                case 12: return "December";
                default: return "Month";
            }
        }

        /// <summary>
        /// Get toggle state by querying SaveData directly.
        /// </summary>
        private static bool GetToggleStateFromSaveData(string labelName)
        {
            // Returns false both for a switch that is off and for a label with no mapping, so
            // callers cannot tell the two apart.
            if (string.IsNullOrEmpty(labelName))
                return false;

            try
            {
                // Get SaveData type if not cached
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return false;

                // Map label name to SaveData property/flag
                switch (labelName)
                {
                    // Some labels are negated, so, for example, this row reads as on when global
                    // flag 70 is false.
                    case "opt_sys_l05":
                        return !GetSaveDataFlag(70);
                    case "opt_sys_l02":
                        return GetSaveDataFlag(1025);
                    case "opt_sys_l06":
                        return !GetSaveDataCommonBool("AllSkip");
                    case "opt_sys_l08":
                        return GetSaveDataCommonBool("ButtonHide");
                    case "opt_sou_l15":
                        return GetSaveDataCommonBool("SystemSound");
                    case "opt_sou_l16":
                        return GetSaveDataCommonBool("RubyMode");
                    case "opt_sys_l24": // Full Screen, use Screen.fullScreen directly
                        return Screen.fullScreen;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls the static SaveData.GetFlag with FlagType.Global and the given id by reflection.
        /// The FlagType enum and GetFlag method are looked up again on every call. A non-bool
        /// result, a missing member or any exception reads as false.
        /// </summary>
        private static bool GetSaveDataFlag(int flagId)
        {
            try
            {
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return false;

                var flagTypeType = Type.GetType("FlagType, Assembly-CSharp");
                if (IsNull(flagTypeType))
                    return false;

                var globalFlagType = Enum.Parse(flagTypeType, "Global");
                // If SaveData has more than one public static GetFlag, GetMethod throws, and the
                // catch turns that into false.
                var getFlagMethod = _saveDataType.GetMethod("GetFlag",
                    BindingFlags.Public | BindingFlags.Static);
                if (IsNull(getFlagMethod))
                    return false;

                var result = getFlagMethod.Invoke(null, new object[] { globalFlagType, flagId });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans only the direct children of the row and returns the first name starting with
        /// opt_sys_l, opt_sou_l or opt_cha_l. It returns null when none match or when enumerating
        /// the children throws.
        /// </summary>
        private static string GetLabelNameFromOptionRow(Component optionRow)
        {
            if (IsNull(optionRow))
                return null;

            try
            {
                for (int i = 0; i < optionRow.transform.childCount; i++)
                {
                    var child = optionRow.transform.GetChild(i);
                    if (IsNull(child))
                        continue;
                    string name = child.name;
                    if (name.StartsWith("opt_sys_l") ||
                        name.StartsWith("opt_sou_l") ||
                        name.StartsWith("opt_cha_l"))
                    {
                        return name;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Maps opt_cha_l01 to opt_cha_l18 onto VOICE_CH1 to VOICE_CH18, which are later parsed as
        /// ButtonName enum names. Unknown labels give null, which skips the DidSelectButton call.
        /// </summary>
        private static string GetButtonNameForCharacterVoice(string labelName)
        {
            switch (labelName)
            {
                case "opt_cha_l01": return "VOICE_CH1";
                case "opt_cha_l02": return "VOICE_CH2";
                case "opt_cha_l03": return "VOICE_CH3";
                case "opt_cha_l04": return "VOICE_CH4";
                case "opt_cha_l05": return "VOICE_CH5";
                case "opt_cha_l06": return "VOICE_CH6";
                case "opt_cha_l07": return "VOICE_CH7";
                case "opt_cha_l08": return "VOICE_CH8";
                case "opt_cha_l09": return "VOICE_CH9";
                case "opt_cha_l10": return "VOICE_CH10";
                case "opt_cha_l11": return "VOICE_CH11";
                case "opt_cha_l12": return "VOICE_CH12";
                case "opt_cha_l13": return "VOICE_CH13";
                case "opt_cha_l14": return "VOICE_CH14";
                case "opt_cha_l15": return "VOICE_CH15";
                case "opt_cha_l16": return "VOICE_CH16";
                case "opt_cha_l17": return "VOICE_CH17";
                case "opt_cha_l18": return "VOICE_CH18";
                default: return null;
            }
        }

        /// <summary>
        /// Supplies the chara argument for DidSelectButton; the ids do not follow label order. For
        /// the comma list, readback uses only the first entry, and "00" parses to 0. Unknown labels
        /// give an empty string.
        /// </summary>
        private static string GetCharaIdString(string labelName)
        {
            switch (labelName)
            {
                case "opt_cha_l01": return "1";
                case "opt_cha_l02": return "16";
                case "opt_cha_l03": return "17";
                case "opt_cha_l04": return "10";
                case "opt_cha_l05": return "9";
                case "opt_cha_l06": return "6";
                case "opt_cha_l07": return "7";
                case "opt_cha_l08": return "8";
                case "opt_cha_l09": return "4";
                case "opt_cha_l10": return "11";
                case "opt_cha_l11": return "13";
                case "opt_cha_l12": return "15";
                case "opt_cha_l13": return "2";
                case "opt_cha_l14": return "5";
                case "opt_cha_l15": return "12";
                case "opt_cha_l16": return "14";
                case "opt_cha_l17": return "3";
                case "opt_cha_l18": return "00,18,19,20,21,22,23,24,25,26,32"; // Everyone
                default: return "";
            }
        }

        /// <summary>
        /// Supplies the voice argument passed alongside the chara ids; unknown labels give an empty
        /// string.
        /// </summary>
        private static string GetCharacterVoiceSampleId(string labelName)
        {
            switch (labelName)
            {
                case "opt_cha_l01": return "00273_01";
                case "opt_cha_l02": return "00335_16";
                case "opt_cha_l03": return "00341_17";
                case "opt_cha_l04": return "00200_10";
                case "opt_cha_l05": return "00272_09";
                case "opt_cha_l06": return "03684_06";
                case "opt_cha_l07": return "00172_07";
                case "opt_cha_l08": return "00173_08";
                case "opt_cha_l09": return "01724_04";
                case "opt_cha_l10": return "00299_11";
                case "opt_cha_l11": return "00238_13";
                case "opt_cha_l12": return "00353_15";
                case "opt_cha_l13": return "07468_02";
                case "opt_cha_l14": return "00460_05";
                case "opt_cha_l15": return "00242_12";
                case "opt_cha_l16": return "00249_14";
                case "opt_cha_l17": return "00008_03";
                case "opt_cha_l18": return "03729_19";
                default: return "";
            }
        }

        /// <summary>
        /// Writes only when verbose logging is enabled. Any message within 0.02 s of the previous
        /// one written through here is dropped, including messages routed from
        /// LogVoiceAllQuantizeVerbose, because they share one timestamp.
        /// </summary>
        private static void LogOptionSliderVerbose(string message)
        {
            if (!Main.VerboseLoggingEnabled || IsNull(Log) || string.IsNullOrEmpty(message))
                return;

            float now = Time.realtimeSinceStartup;
            if ((now - _lastOptionSliderVerboseLogTime) < 0.02f)
                return;

            _lastOptionSliderVerboseLogTime = now;
            Log.LogInfo(message);
        }

        /// <summary>
        /// Has its own one-second throttle and then still passes through the 0.02 s throttle in
        /// LogOptionSliderVerbose.
        /// </summary>
        private static void LogVoiceAllQuantizeVerbose(int raw, int quantized, string phase)
        {
            if (!Main.VerboseLoggingEnabled || IsNull(Log))
                return;

            float now = Time.realtimeSinceStartup;
            if ((now - _lastVoiceAllQuantizeWarnTime) < 1.0f)
                return;

            _lastVoiceAllQuantizeWarnTime = now;
            LogOptionSliderVerbose("Option VOICE_ALL " + phase + " quantized: raw=" + raw + " -> " + quantized);
        }

        /// <summary>
        /// Sets KeyInput.AllLock only when the value differs, so repeated calls do not write to the
        /// field or log. Returns false only when the lock already held that value.
        /// </summary>
        private static bool SetKeyInputAllLock(bool locked)
        {
            try
            {
                var type = Type.GetType("KeyInput, Assembly-CSharp");
                // A missing type or field returns true, which EnsureOptionSceneNativeInputLocked
                // records as a lock held.
                if (IsNull(type))
                    return true;

                var allLockField = type.GetField("AllLock", BindingFlags.Public | BindingFlags.Static);
                if (IsNull(allLockField))
                    return true;

                var current = allLockField.GetValue(null);
                // A non-bool value is treated as unlocked, so requesting false leaves it unwritten
                // and returns false.
                bool currentBool = (current is bool) && (bool)current;
                if (currentBool == locked)
                    return false;

                allLockField.SetValue(null, locked);
                LogOptionSliderVerbose("Option KeyInput.AllLock set to " + locked);
            }
            catch (Exception e)
            {
                LogErrorThrottled("option_keyinput_lock", "SetKeyInputAllLock error: " + e.Message, 5f);
            }
            // The exception path also returns true, so a failed write is still recorded as held.
            return true;
        }

        private static void EnsureOptionSceneNativeInputLocked()
        {
            if (_optionSceneNativeInputLocked)
                return;

            // The flag is set even if the reflection write failed, so a failure is not retried
            // every frame. It stays clear while the game already holds the lock.
            _optionSceneNativeInputLocked = SetKeyInputAllLock(true);
        }

        /// <summary>
        /// Writes false only when this code recorded taking the lock, so a lock set by the game is
        /// left alone. The flag is cleared whatever the write result.
        /// </summary>
        private static void ReleaseOptionSceneNativeInputLock()
        {
            if (!_optionSceneNativeInputLocked)
                return;

            SetKeyInputAllLock(false);
            _optionSceneNativeInputLocked = false;
        }

        /// <summary>
        /// Clamps raw to 0–4 and then maps 0 and 1 to 0, 2 to 2, and 3 and 4 to 4. The quantized
        /// flag compares against the unclamped raw value, so raw 7 gives 4 with quantized set,
        /// while raw 2 gives 2 with it clear.
        /// </summary>
        private static int QuantizeVoiceAllIndex(int raw, out bool quantized)
        {
            int clampedRaw = raw;
            if (clampedRaw < 0) clampedRaw = 0;
            if (clampedRaw > 4) clampedRaw = 4;

            int quantizedIndex = (clampedRaw <= 1) ? 0 : ((clampedRaw >= 3) ? 4 : 2);
            quantized = (quantizedIndex != raw);
            return quantizedIndex;
        }

        /// <summary>
        /// For example, raw 1 snaps to 0 and gives the "None" text, and raw 3 snaps to 4 and gives
        /// "Max".
        /// </summary>
        private static string GetVoiceAllDisplayText(int raw)
        {
            bool quantized;
            int idx = QuantizeVoiceAllIndex(raw, out quantized);
            if (idx <= 0) return L("None", "无", "なし");
            if (idx >= 4) return L("Max", "大", "大");
            return L("Mid", "中", "中");
        }

        /// <summary>
        /// Resolves and caches the SaveData type and its static Common field, then returns the
        /// current Common object. It returns false when either lookup fails or the value is null.
        /// </summary>
        private static bool TryGetSaveDataCommon(out object common)
        {
            common = null;
            try
            {
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return false;

                if (IsNull(_commonField))
                {
                    _commonField = _saveDataType.GetField("Common",
                        BindingFlags.Public | BindingFlags.Static);
                }
                if (IsNull(_commonField))
                    return false;

                common = _commonField.GetValue(null);
                return NotNull(common);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads VoiceVolume[charId] from Common through the collection's Item indexer. If the
        /// indexer throws, for example on a missing key, or if several Item properties exist, the
        /// catch returns false.
        /// </summary>
        private static bool TryGetVoiceVolumeValue(object common, int charId, out int value)
        {
            value = 0;
            if (IsNull(common))
                return false;

            try
            {
                var voiceVolumeField = common.GetType().GetField("VoiceVolume",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (IsNull(voiceVolumeField))
                    return false;

                var dict = voiceVolumeField.GetValue(common);
                if (IsNull(dict))
                    return false;

                var indexer = dict.GetType().GetProperty("Item");
                if (IsNull(indexer))
                    return false;

                var raw = indexer.GetValue(dict, new object[] { charId });
                if (IsNull(raw))
                    return false;

                if (raw is int)
                {
                    value = (int)raw;
                    return true;
                }

                // Values that are not boxed ints are accepted only if their text parses as an int.
                int parsed;
                if (int.TryParse(raw.ToString(), out parsed))
                {
                    value = parsed;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces a 0–4 index for a row. The VOICE_ALL row reads character 1's volume snapped to
        /// 0, 2 or 4. Character rows read the volume of their first chara id. Five system and sound
        /// rows read a named Common field. The readSource output names where the value came from,
        /// for logs.
        /// </summary>
        private static bool TryGetOptionValueIndexForRead(Component optionRow, out int index, out string readSource)
        {
            index = 0;
            readSource = "none";

            if (IsNull(optionRow))
                return false;

            string labelName = GetLabelNameFromOptionRow(optionRow);
            if (string.IsNullOrEmpty(labelName))
                return false;

            object common;
            if (!TryGetSaveDataCommon(out common))
                return false;

            if (labelName == "opt_sys_l17")
            {
                int raw;
                if (!TryGetVoiceVolumeValue(common, 1, out raw))
                    return false;
                bool quantized;
                index = QuantizeVoiceAllIndex(raw, out quantized);
                readSource = "voice_volume[1]";
                return true;
            }

            if (labelName.StartsWith("opt_cha_l"))
            {
                string ids = GetCharaIdString(labelName);
                if (string.IsNullOrEmpty(ids))
                    return false;

                string[] parts = ids.Split(',');
                int firstId;
                // Split never returns an empty array, but a non-numeric first id still fails here.
                if (parts.Length == 0 || !int.TryParse(parts[0], out firstId))
                    return false;

                if (!TryGetVoiceVolumeValue(common, firstId, out index))
                    return false;

                readSource = "voice_volume[" + firstId + "]";
                // A volume outside 0–4 makes the read fail, although index still holds the value
                // that was read.
                return index >= 0 && index <= 4;
            }

            string fieldName = null;
            bool inverted = false;

            // Labels not listed here leave fieldName null, and the read fails.
            switch (labelName)
            {
                case "opt_sys_l03": fieldName = "MessageSpeed"; inverted = true; break;
                case "opt_sys_l04": fieldName = "AutoSpeed"; inverted = true; break;
                case "opt_sys_l07": fieldName = "Opacity"; break;
                case "opt_sou_l02": fieldName = "BgmVolume"; break;
                case "opt_sou_l03": fieldName = "SeVolume"; break;
            }

            if (string.IsNullOrEmpty(fieldName))
                return false;

            var field = common.GetType().GetField(fieldName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (IsNull(field))
                return false;

            object rawValue = field.GetValue(common);
            if (IsNull(rawValue))
                return false;

            int storeValue = 0;
            if (rawValue is int)
            {
                storeValue = (int)rawValue;
            }
            else
            {
                if (!int.TryParse(rawValue.ToString(), out storeValue))
                    return false;
            }

            // Inverted fields count down from 4; for example, a stored MessageSpeed of 0 becomes
            // index 4, which is spoken as 5.
            index = inverted ? (4 - storeValue) : storeValue;
            readSource = "common." + fieldName;
            return index >= 0 && index <= 4;
        }

        /// <summary>
        /// Finds the non-public ButtonName enum nested in the option scene type and parses the name
        /// into it. It then calls the first non-public instance DidSelectButton with four
        /// parameters, passing (button, index, chara, voice). True means the call was made, not
        /// that the value changed. An unknown enum name or a throwing call is logged and returns
        /// false.
        /// </summary>
        private static bool TryInvokeOptionDidSelectAbsolute(string buttonName, int index, string chara, string voice)
        {
            if (string.IsNullOrEmpty(buttonName) || IsNull(_optionSceneType) || IsNull(_optionSceneInstance))
                return false;

            // The index is clamped to 0–4 before the call, so callers can pass out-of-range
            // values.
            if (index < 0) index = 0;
            if (index > 4) index = 4;

            try
            {
                var buttonNameType = _optionSceneType.GetNestedType("ButtonName",
                    BindingFlags.NonPublic);
                if (IsNull(buttonNameType))
                    return false;

                object buttonNameValue = Enum.Parse(buttonNameType, buttonName);
                var methods = _optionSceneType.GetMethods(
                    BindingFlags.NonPublic | BindingFlags.Instance);

                foreach (var method in methods)
                {
                    if (method.Name != "DidSelectButton")
                        continue;

                    var parms = method.GetParameters();
                    if (parms.Length != 4)
                        continue;

                    method.Invoke(_optionSceneInstance,
                        new object[] { buttonNameValue, index, chara ?? "", voice ?? "" });
                    return true;
                }
            }
            catch (Exception e)
            {
                LogErrorThrottled("option_slider_absolute_" + buttonName, "TryInvokeOptionDidSelectAbsolute error: " + e.Message, 5f);
            }

            return false;
        }

        /// <summary>
        /// Like the absolute variant, but it calls the five-parameter DidSelectButton with 0 in the
        /// index slot and direction as the last argument. Direction is passed through unchanged,
        /// not reduced to ±1.
        /// </summary>
        private static bool TryInvokeOptionDidSelectWithDelta(string buttonName, int direction, string chara, string voice)
        {
            if (string.IsNullOrEmpty(buttonName) || direction == 0 || IsNull(_optionSceneType) || IsNull(_optionSceneInstance))
                return false;

            try
            {
                var buttonNameType = _optionSceneType.GetNestedType("ButtonName",
                    BindingFlags.NonPublic);
                if (IsNull(buttonNameType))
                    return false;

                object buttonNameValue = Enum.Parse(buttonNameType, buttonName);
                var methods = _optionSceneType.GetMethods(
                    BindingFlags.NonPublic | BindingFlags.Instance);

                // Find the 5-param overload: DidSelectButton(ButtonName, int, string, string, int)
                foreach (var method in methods)
                {
                    if (method.Name != "DidSelectButton")
                        continue;

                    var parms = method.GetParameters();
                    if (parms.Length != 5)
                        continue;

                    method.Invoke(_optionSceneInstance,
                        new object[] { buttonNameValue, 0, chara ?? "", voice ?? "", direction });
                    return true;
                }
            }
            catch (Exception e)
            {
                LogErrorThrottled("option_slider_adjust_" + buttonName, "TryInvokeOptionDidSelectWithDelta error: " + e.Message, 5f);
            }

            return false;
        }

        /// <summary>
        /// Returns SaveData.Common.VoiceVolume[1] by reflection. Every failure returns 2, which the
        /// VOICE_ALL display reads as "Mid". Unlike TryGetVoiceVolumeValue, it only finds a public
        /// VoiceVolume field and casts the value directly to int, so a non-int value throws inside
        /// the inner try and ends in the default of 2.
        /// </summary>
        private static int GetFirstCharacterVoiceVolume()
        {
            try
            {
                if (IsNull(_saveDataType))
                    _saveDataType = Type.GetType("SaveData, Assembly-CSharp");
                if (IsNull(_saveDataType))
                    return 2;

                if (IsNull(_commonField))
                {
                    _commonField = _saveDataType.GetField("Common",
                        BindingFlags.Public | BindingFlags.Static);
                }
                if (IsNull(_commonField))
                    return 2;

                var common = _commonField.GetValue(null);
                if (IsNull(common))
                    return 2;

                var voiceVolumeField = common.GetType().GetField("VoiceVolume",
                    BindingFlags.Public | BindingFlags.Instance);
                if (IsNull(voiceVolumeField))
                    return 2;

                var voiceVolumeDict = voiceVolumeField.GetValue(common);
                if (IsNull(voiceVolumeDict))
                    return 2;

                var dictIndexer = voiceVolumeDict.GetType().GetProperty("Item");
                if (NotNull(dictIndexer))
                {
                    // Read the first character voice index so the display follows the native VOICE_ALL slider.
                    try { return (int)dictIndexer.GetValue(voiceVolumeDict, new object[] { 1 }); }
                    catch { }
                }

                // Reached when the collection has no Item indexer or the indexed read throws.
                return 2;
            }
            catch
            {
                return 2;
            }
        }
    }
}
