/*
 * Hooks text setters of the game and of Unity with Harmony and sorts the strings into speaker
 * names and dialog lines for Main.OnNewDialogText. The main path is a postfix on Message.Mes. A
 * Name object updates the remembered speaker, while a Message line passes a repeat filter and is
 * queued for 0.05 s, so the matching name can still arrive before Main.Update calls
 * ProcessPendingDialog. A second path covers UI Text, TextMesh and game string properties. It goes
 * through HandleTextChange, which sorts values by object and parent names and speaks at once. All
 * state is static and shared by both paths; Reset flushes and clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using RagingLoopAccessibility.Core;

namespace RagingLoopAccessibility.Patches
{
    public static class TextPatches
    {
        private static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TextPatches");
        /// <summary>
        /// Maps an error key to the last time it was actually logged, for LogErrorThrottled.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _throttledLogTimes = new Dictionary<string, DateTime>();
        private static string _lastDialogText = "";
        private static float _lastDialogEmitTime = -999f;
        /// <summary>
        /// The same text arriving again within 0.6 s is treated as a duplicate and not spoken.
        /// </summary>
        private const float SameDialogRepeatMinSeconds = 0.6f;
        /// <summary>
        /// Most recent speaker seen by either path; "" means narration.
        /// </summary>
        private static string _lastCharacterName = "";
        /// <summary>
        /// Speaker snapshot taken when a line is queued, used only when a forced flush prefers a
        /// known name.
        /// </summary>
        private static string _pendingCharacterName = "";
        /// <summary>
        /// Null or empty means nothing is queued.
        /// </summary>
        private static string _pendingDialogText = null;
        /// <summary>
        /// realtimeSinceStartup time after which the queued line may be flushed.
        /// </summary>
        private static float _pendingDialogTime = 0f;

        /// <summary>
        /// A key logged at t=0 is suppressed at t=3 and logged again at t=6 with the default 5 s
        /// interval. Suppressed calls do not move the timestamp, so the window counts from the last
        /// line actually logged.
        /// </summary>
        private static void LogErrorThrottled(string key, string message, double intervalSeconds = 5.0)
        {
            var now = DateTime.UtcNow;
            DateTime last;
            if (_throttledLogTimes.TryGetValue(key, out last) && (now - last).TotalSeconds < intervalSeconds)
                return;

            _throttledLogTimes[key] = now;
            Log.LogError(message);
        }

        public static void ApplyPatches(Harmony harmony)
        {
            // Each helper catches its own errors, so one missing target does not stop the others
            // from being patched.
            try
            {
                // Patch Message.Mes method for both Name and Message
                PatchMessageMes(harmony);
                
                // Also patch Unity Text for UI text
                PatchUnityText(harmony);
                PatchTextMesh(harmony);
                PatchGameProperties(harmony);
            }
            catch (Exception ex)
            {
                Log.LogError($"Patch error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Finds Message by name in Assembly-CSharp. A missing type or a missing public Mes leaves
        /// only a warning and no hook.
        /// </summary>
        private static void PatchMessageMes(Harmony harmony)
        {
            try
            {
                // Find Message type
                var messageType = Type.GetType("Message, Assembly-CSharp");
                if (messageType == null)
                {
                    Log.LogWarning("Message type not found");
                    return;
                }
                
                var mesMethod = messageType.GetMethod("Mes", BindingFlags.Public | BindingFlags.Instance);
                if (mesMethod == null)
                {
                    Log.LogWarning("Message.Mes method not found");
                    return;
                }
                
                // Harmony binds postfix arguments by parameter name, so OnMessageMes's message and
                // skip must keep the names of Mes's parameters.
                var postfix = typeof(TextPatches).GetMethod("OnMessageMes", BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(mesMethod, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                Log.LogError($"PatchMessageMes error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Runs after each Message.Mes call; __instance is the Message component. Names update the
        /// speaker, and Message lines are filtered and queued. Other object names are ignored.
        /// </summary>
        private static void OnMessageMes(object __instance, string message, bool skip)
        {
            try
            {
                var component = __instance as Component;
                if (component == null) return;
                
                string objName = component.gameObject.name;
                
                // Handle Name object specially - empty message means no speaker
                if (objName == "Name" && string.IsNullOrEmpty(message))
                {
                    if (!string.IsNullOrEmpty(_lastCharacterName))
                    {
                        _lastCharacterName = "";
                        Main.CurrentCharacterName = "";
                    }
                    return;
                }
                
                if (string.IsNullOrEmpty(message)) return;

                // Prefer LastMes because Message.Mes may receive SjisEncoding control codes.
                var lastMesField = __instance.GetType().GetField("LastMes", BindingFlags.Instance | BindingFlags.Public);
                string rawMessage = message;
                if (lastMesField != null)
                {
                    var lastMes = lastMesField.GetValue(__instance) as string;
                    if (!string.IsNullOrEmpty(lastMes))
                    {
                        rawMessage = lastMes;
                    }
                }
                
                // Clean the message
                string cleanMessage = rawMessage.Replace("\n", " ").Replace("\r", "").Trim();
                if (string.IsNullOrEmpty(cleanMessage)) return;

                // Fallback: decode SJIS text char-by-char when full-string decode fails.
                string decodedMessage = MenuNavigator.DecodeTextCharByChar(cleanMessage);
                if (!string.IsNullOrEmpty(decodedMessage))
                {
                    cleanMessage = decodedMessage;
                }

                // Names are remembered but never spoken on their own; they are only attached to a
                // dialog line at flush time.
                if (objName == "Name")
                {
                    // Character name
                    if (cleanMessage != _lastCharacterName)
                    {
                        _lastCharacterName = cleanMessage;
                        Main.CurrentCharacterName = cleanMessage;
                    }
                }
                else if (objName == "Message" && ShouldEmitDialog(cleanMessage))
                {
                    // Dialog text - emit it
                    MarkDialogEmitted(cleanMessage);
                    QueuePendingDialog(cleanMessage);
                }
            }
            catch (Exception ex)
            {
                LogErrorThrottled("on_message_mes", $"OnMessageMes error: {ex.Message}");
            }
        }

        /// <summary>
        /// When a different line is already waiting, that line is spoken at once with the last
        /// known name instead of being lost. Queuing the same text again only resets the deadline
        /// and the speaker snapshot. The new deadline is now plus 0.05 s.
        /// </summary>
        private static void QueuePendingDialog(string dialogText)
        {
            if (string.IsNullOrEmpty(dialogText)) return;

            // Keep only the newest text when the same frame receives rapid updates.
            if (!string.IsNullOrEmpty(_pendingDialogText) && _pendingDialogText != dialogText)
            {
                FlushPendingDialog(forceNow: true, preferLastKnownName: true, reason: "overwrite");
            }

            _pendingDialogText = dialogText;
            _pendingCharacterName = _lastCharacterName ?? "";
            _pendingDialogTime = Time.realtimeSinceStartup + 0.05f;

            if (Main.VerboseLoggingEnabled)
            {
                Log.LogInfo($"QueuePendingDialog: {_pendingDialogText}");
            }
        }

        /// <summary>
        /// Does nothing when no line is queued, or when not forced and the deadline has not passed.
        /// The queue is cleared before speaking, so a second call in the same frame finds nothing.
        /// </summary>
        private static void FlushPendingDialog(bool forceNow, bool preferLastKnownName, string reason)
        {
            if (string.IsNullOrEmpty(_pendingDialogText)) return;
            if (!forceNow && Time.realtimeSinceStartup < _pendingDialogTime) return;

            string dialogText = _pendingDialogText;
            _pendingDialogText = null;
            _pendingDialogTime = 0f;

            string characterName = "";
            // The speaker is chosen from the remembered name if the name box is visible.
            // Otherwise, when preferLastKnownName is set, the remembered name is used, or the
            // snapshot if that is empty; if neither applies, the line is narration. For example, a
            // timed flush with the box hidden is narration even if a name is remembered.
            if (IsNameBoxVisible())
            {
                // Prefer Name object payload only when name UI is actually visible.
                characterName = _lastCharacterName;
            }
            else if (preferLastKnownName)
            {
                characterName = !string.IsNullOrEmpty(_lastCharacterName) ? _lastCharacterName : _pendingCharacterName;
            }
            // Otherwise keep empty so dialog and name are treated as independent segments.

            _pendingCharacterName = "";

            if (Main.VerboseLoggingEnabled)
            {
                Log.LogInfo($"FlushPendingDialog({reason}): {(string.IsNullOrEmpty(characterName) ? "(narration)" : characterName)} | {dialogText}");
            }
            Main.OnNewDialogText(characterName, dialogText);
        }

        /// <summary>
        /// Called every frame from Main.Update; it flushes only once the delay has passed, and
        /// never prefers a hidden name.
        /// </summary>
        public static void ProcessPendingDialog()
        {
            FlushPendingDialog(forceNow: false, preferLastKnownName: false, reason: "delay_elapsed");
        }
        
        /// <summary>
        /// Finds a GameObject named Name; GameObject.Find returns only active objects. The box
        /// counts as visible only if that object and its direct parent are active in the hierarchy.
        /// Any exception counts as not visible.
        /// </summary>
        private static bool IsNameBoxVisible()
        {
            try
            {
                var nameObj = GameObject.Find("Name");
                if (nameObj == null) return false;
                if (!nameObj.activeInHierarchy) return false;

                // Some name payloads are transient; require parent message box to be visible too.
                var parent = nameObj.transform.parent;
                if (parent != null && !parent.gameObject.activeInHierarchy)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Adds a postfix to the public UI Text.text setter, so every UI Text assignment passes
        /// through OnUnityTextSet.
        /// </summary>
        private static void PatchUnityText(Harmony harmony)
        {
            try
            {
                // Patch Unity Text.text property setter
                var textProperty = typeof(Text).GetProperty("text");
                if (textProperty == null)
                {
                    Log.LogWarning("Text.text property not found");
                    return;
                }
                
                var setter = textProperty.GetSetMethod();
                if (setter == null)
                {
                    Log.LogWarning("Text.set_text method not found");
                    return;
                }
                
                var postfix = typeof(TextPatches).GetMethod("OnUnityTextSet", BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(setter, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                Log.LogError($"PatchUnityText error: {ex.Message}");
            }
        }

        /// <summary>
        /// Same as PatchUnityText, but for TextMesh.text, routed to OnTextMeshSet.
        /// </summary>
        private static void PatchTextMesh(Harmony harmony)
        {
            try
            {
                var textMeshProp = typeof(TextMesh).GetProperty("text");
                if (textMeshProp == null)
                {
                    Log.LogWarning("TextMesh.text property not found");
                    return;
                }

                var setter = textMeshProp.GetSetMethod();
                if (setter == null)
                {
                    Log.LogWarning("TextMesh.set_text method not found");
                    return;
                }

                var postfix = typeof(TextPatches).GetMethod("OnTextMeshSet", BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(setter, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception ex)
            {
                Log.LogError($"PatchTextMesh error: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans assemblies already loaded at patch time whose full name starts with
        /// Assembly-CSharp or RagingLoop. It patches the setter, public or not, of each writable
        /// string property named message, bodytext or text in any letter case. Each failing patch
        /// only logs a warning.
        /// </summary>
        private static void PatchGameProperties(Harmony harmony)
        {
            int patchCount = 0;
            
            // Patch ALL string properties that might contain dialog/message text
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.FullName;
                if (!name.StartsWith("Assembly-CSharp") && !name.StartsWith("RagingLoop"))
                    continue;
                    
                try
                {
                    // GetTypes can throw when some types fail to load; the empty catch then skips
                    // that whole assembly.
                    foreach (var type in asm.GetTypes())
                    {
                        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                        {
                            if (prop.PropertyType != typeof(string) || !prop.CanWrite)
                                continue;
                            
                            // Check for text-related property names
                            var propNameLower = prop.Name.ToLower();
                            if (propNameLower.Equals("message") || 
                                propNameLower.Equals("bodytext") || 
                                propNameLower.Equals("text"))
                            {
                                var setter = prop.GetSetMethod(true);
                                if (setter == null) continue;
                                
                                try
                                {
                                    var postfix = typeof(TextPatches).GetMethod("OnGamePropertySet", BindingFlags.NonPublic | BindingFlags.Static);
                                    harmony.Patch(setter, postfix: new HarmonyMethod(postfix));
                                    patchCount++;
                                }
                                catch (Exception ex)
                                {
                                    Log.LogWarning($"Failed to patch {type.Name}.{prop.Name}: {ex.Message}");
                                }
                            }
                        }
                    }
                }
                catch {}
            }
        }

        private static void OnUnityTextSet(Text __instance, string value)
        {
            // Null or empty values are ignored, so clearing a text field never changes the speaker
            // or the spoken line.
            if (__instance == null || string.IsNullOrEmpty(value))
                return;
            
            HandleTextChange("UI.Text", __instance.gameObject, value);
        }

        private static void OnTextMeshSet(TextMesh __instance, string value)
        {
            if (__instance == null || string.IsNullOrEmpty(value))
                return;

            HandleTextChange("TextMesh", __instance.gameObject, value);
        }

        private static void OnGamePropertySet(object __instance, string value)
        {
            if (__instance == null || string.IsNullOrEmpty(value))
                return;
            
            // No gameobject-name filter here.
            HandleTextChange("Property", null, value);
        }
        
        // Shared handler that fully resolves the GameObject name
        private static void HandleTextChange(string source, GameObject obj, string value)
        {
            try
            {
                // A null object gives empty object and parent names; lower-casing makes every name
                // check below case-insensitive.
                string objName = obj?.name?.ToLower() ?? "";
                // Objects named Name and Message are already read by the Message.Mes hook, so they
                // are skipped here.
                if (objName == "name" || objName == "message") 
                {
                    return;
                }
                
                // Also get parent name for additional context
                string parentName = "";
                if (obj != null && obj.transform.parent != null)
                {
                    parentName = obj.transform.parent.name?.ToLower() ?? "";
                }
                
                // Character name detection
                if (IsCharacterNameField(objName, parentName))
                {
                    if (value != _lastCharacterName)
                    {
                        _lastCharacterName = value;
                        Main.CurrentCharacterName = value;
                    }
                    return;
                }
                
                // Dialog text detection
                if (IsDialogField(objName, parentName) && ShouldEmitDialog(value))
                {
                    MarkDialogEmitted(value);
                    // Announce dialog with character name
                    Main.OnNewDialogText(_lastCharacterName, value);
                }
            }
            catch (Exception ex)
            {
                LogErrorThrottled("handle_text_change", $"HandleTextChange error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Substring matches: "NameText" becomes "nametext", which contains "name". A parent such
        /// as "namebox" makes every child count as a name field.
        /// </summary>
        private static bool IsCharacterNameField(string objName, string parentName)
        {
            // Direct name fields
            if (objName.Contains("name") || objName.Contains("chara") || objName.Contains("speaker"))
                return true;
            
            // Name could be in a parent like "NameBox" or "CharaName"
            if (parentName.Contains("name") || parentName.Contains("chara"))
                return true;
                
            return false;
        }
        
        /// <summary>
        /// "mes" also covers "message" and any name containing "mes"; the parent rule lacks "mes",
        /// so only body, message or dialog parents count.
        /// </summary>
        private static bool IsDialogField(string objName, string parentName)
        {
            if (objName.Contains("body") || objName.Contains("message") || objName.Contains("dialog") || objName.Contains("mes"))
                return true;
                
            if (parentName.Contains("body") || parentName.Contains("message") || parentName.Contains("dialog"))
                return true;
                
            return false;
        }
        
        /// <summary>
        /// Flushes first, so a queued line is still spoken, then clears the remembered speaker and
        /// repeat state.
        /// </summary>
        public static void Reset()
        {
            FlushPendingDialog(forceNow: true, preferLastKnownName: true, reason: "scene_reset");
            _lastDialogText = "";
            _lastDialogEmitTime = -999f;
            _lastCharacterName = "";
            _pendingCharacterName = "";
        }

        /// <summary>
        /// Rejects empty and one-character text, and lets any new text through. Identical text
        /// passes only after 0.6 s: "Hi" emitted at 10.0 s is dropped at 10.3 s and allowed at 10.7
        /// s.
        /// </summary>
        private static bool ShouldEmitDialog(string dialogText)
        {
            if (string.IsNullOrEmpty(dialogText)) return false;
            // Ignore one-char UI ticks that can cause ghost repeats.
            if (dialogText.Length <= 1) return false;

            // Allow repeated identical lines after characters press through quickly.
            if (!string.Equals(dialogText, _lastDialogText, StringComparison.Ordinal))
                return true;

            return (Time.realtimeSinceStartup - _lastDialogEmitTime) >= SameDialogRepeatMinSeconds;
        }

        private static void MarkDialogEmitted(string dialogText)
        {
            // Null is stored as "", so the ordinal comparison in ShouldEmitDialog always has a
            // string.
            _lastDialogText = dialogText ?? "";
            _lastDialogEmitTime = Time.realtimeSinceStartup;
        }
    }
}
