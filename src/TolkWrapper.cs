/*
 * Loads the Tolk screen-reader bridge and sends speech through it. Initialize preloads the bridge
 * DLLs from the plugin folder, copies any that the game executable's folder lacks, preloads from
 * that folder too, and then loads Tolk with the plugin folder as the working directory, retrying
 * once if the load fails. IsAvailable becomes true only after a successful load, and Output,
 * Silence and Shutdown return at once while it is false. Failures are logged rather than thrown,
 * so if the bridge cannot load, the game keeps running without speech.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using BepInEx.Logging;

namespace RagingLoopAccessibility.Core
{
    /// <summary>
    /// Wrapper for Tolk screen reader library.
    /// Provides simple interface for accessibility announcements.
    /// </summary>
    public static class TolkWrapper
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Tolk");
        /// <summary>
        /// Set before the plugin-folder preload runs, so that preload happens at most once per
        /// process; the game-root preload has no such guard and runs on every call.
        /// </summary>
        private static bool _nativePrepared = false;
        /// <summary>
        /// These files are preloaded and copied in this order, with Tolk.dll handled last after the
        /// client libraries.
        /// </summary>
        private static readonly string[] NativeDlls =
        {
            "dolapi32.dll",
            "nvdaControllerClient32.dll",
            "SAAPI32.dll",
            "ZDSRAPI.dll",
            "Tolk.dll"
        };
        private const string ZdsrIni = "ZDSRAPI.ini";
        /// <summary>
        /// Starts at MinValue so the first Output failure is always logged; after that, failures
        /// are logged at most once every 10 seconds.
        /// </summary>
        private static DateTime _lastOutputErrorLogUtc = DateTime.MinValue;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// True whenever Tolk loaded, even if no screen reader was detected, because the SAPI
        /// fallback was enabled in TryInitTolk.
        /// </summary>
        public static bool IsAvailable { get; private set; } = false;

        /// <summary>
        /// Initialize Tolk library.
        /// </summary>
        public static void Initialize()
        {
            Exception lastLoadError = null;
            try
            {
                // Prepare native lookup path before loading Tolk.
                PrepareNativeFromPlugins();
                TryPromoteNativeToGameRoot();
                PrepareNativeFromGameRoot();

                // On a first failure, the copy and game-root preload are repeated and the load is
                // retried after a 120 ms pause; a second failure throws the last load error into
                // the catch below, which leaves IsAvailable false.
                if (!TryInitTolk(out lastLoadError))
                {
                    // Promote again and retry once.
                    TryPromoteNativeToGameRoot();
                    PrepareNativeFromGameRoot();
                    Thread.Sleep(120);

                    if (!TryInitTolk(out lastLoadError))
                    {
                        // The fallback exception only applies if TryInitTolk reported failure
                        // without an exception, which its catch block never does.
                        throw lastLoadError ?? new Exception("Unknown Tolk initialization error.");
                    }
                }

                // Both branches set IsAvailable; an empty result only changes what the verbose log
                // says.
                string detected = DavyKager.Tolk.DetectScreenReader();
                if (!string.IsNullOrEmpty(detected))
                {
                    IsAvailable = true;
                    if (Main.VerboseLoggingEnabled)
                    {
                        Log.LogInfo($"Detected screen reader: {detected}");
                    }
                }
                else
                {
                    IsAvailable = true;
                    if (Main.VerboseLoggingEnabled)
                    {
                        Log.LogInfo("No screen reader detected. Using SAPI fallback.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Tolk init failed: {ex.GetType().Name}: {ex.Message}");
                if (Main.VerboseLoggingEnabled)
                {
                    Log.LogError(ex.ToString());
                }
                IsAvailable = false;
            }
        }

        /// <summary>
        /// Load Tolk with the plugin directory as the working directory.
        /// </summary>
        private static bool TryInitTolk(out Exception ex)
        {
            ex = null;
            // The working directory is process-wide, so it is saved here and restored in finally
            // whether Load succeeds or throws; any error while restoring it is swallowed.
            string oldCwd = Environment.CurrentDirectory;
            try
            {
                // Resolve native libraries from the plugin directory.
                string assemblyDir = Path.GetDirectoryName(typeof(TolkWrapper).Assembly.Location);
                // If the assembly has no usable location, Tolk loads with the unchanged working
                // directory.
                if (!string.IsNullOrEmpty(assemblyDir) && Directory.Exists(assemblyDir))
                {
                    Environment.CurrentDirectory = assemblyDir;
                }

                DavyKager.Tolk.Load();
                // Turning SAPI on lets Output still speak when no screen reader is running.
                DavyKager.Tolk.TrySAPI(true);
                return true;
            }
            catch (Exception loadEx)
            {
                ex = loadEx;
                return false;
            }
            finally
            {
                try
                {
                    Environment.CurrentDirectory = oldCwd;
                }
                catch
                {
                }
            }
        }

        private static void PrepareNativeFromPlugins()
        {
            if (_nativePrepared) return;
            _nativePrepared = true;

            try
            {
                string pluginDir = Path.GetDirectoryName(typeof(TolkWrapper).Assembly.Location);
                if (string.IsNullOrEmpty(pluginDir) || !Directory.Exists(pluginDir))
                {
                    return;
                }
                PrepareNativeFromDirectory(pluginDir, "plugins");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Prepare native from plugins failed: {ex.Message}");
            }
        }

        private static void PrepareNativeFromGameRoot()
        {
            try
            {
                string gameRoot = GetGameRootDirectory();
                if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot))
                {
                    return;
                }

                PrepareNativeFromDirectory(gameRoot, "game_root");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Prepare native from game root failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Only files that exist are loaded. A failed LoadLibrary is logged with its Win32 code and
        /// message, and the loop carries on with the next DLL, so one bad file does not stop the
        /// others.
        /// </summary>
        private static void PrepareNativeFromDirectory(string directory, string sourceTag)
        {
            // Preload all bridge DLLs from the selected directory.
            for (int i = 0; i < NativeDlls.Length; i++)
            {
                string dllPath = Path.Combine(directory, NativeDlls[i]);
                if (File.Exists(dllPath))
                {
                    IntPtr module = LoadLibrary(dllPath);
                    if (module == IntPtr.Zero)
                    {
                        int err = Marshal.GetLastWin32Error();
                        Log.LogWarning($"Native preload failed: {NativeDlls[i]} from {sourceTag} | {err} {new Win32Exception(err).Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Each copy runs only when the source exists and the destination does not, and overwrite
        /// is false, so files already in the game folder are never replaced. An IO error stops the
        /// remaining copies and is logged as a warning.
        /// </summary>
        private static void TryPromoteNativeToGameRoot()
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(typeof(TolkWrapper).Assembly.Location);
                string gameRoot = GetGameRootDirectory();
                if (string.IsNullOrEmpty(pluginDir) || string.IsNullOrEmpty(gameRoot))
                {
                    return;
                }

                if (!Directory.Exists(pluginDir) || !Directory.Exists(gameRoot)) return;

                for (int i = 0; i < NativeDlls.Length; i++)
                {
                    string src = Path.Combine(pluginDir, NativeDlls[i]);
                    string dst = Path.Combine(gameRoot, NativeDlls[i]);
                    if (File.Exists(src) && !File.Exists(dst))
                    {
                        File.Copy(src, dst, false);
                    }
                }

                // Keep ZDSR ini next to DLLs when needed.
                string srcIni = Path.Combine(pluginDir, ZdsrIni);
                string dstIni = Path.Combine(gameRoot, ZdsrIni);
                if (File.Exists(srcIni) && !File.Exists(dstIni))
                {
                    File.Copy(srcIni, dstIni, false);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Promote native to game root failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the running executable's folder. If the process module cannot be read or gives
        /// an empty path, it falls back to the AppDomain base directory.
        /// </summary>
        private static string GetGameRootDirectory()
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                if (process != null && process.MainModule != null)
                {
                    string exePath = process.MainModule.FileName;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        string dir = Path.GetDirectoryName(exePath);
                        if (!string.IsNullOrEmpty(dir)) return dir;
                    }
                }
            }
            catch
            {
            }

            // Fallback to AppDomain base directory for safety.
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Speak text using screen reader.
        /// </summary>
        public static void Output(string text, bool interrupt = true)
        {
            // Null or empty text is dropped without calling Tolk. Interrupt defaults to true, so
            // each new message cuts off the one being spoken.
            if (!IsAvailable || string.IsNullOrEmpty(text)) return;

            try
            {
                DavyKager.Tolk.Output(text, interrupt);
            }
            catch (Exception ex)
            {
                DateTime now = DateTime.UtcNow;
                // For example, failures at 0 s, 4 s and 12 s are logged at 0 s and 12 s only; the
                // 4 s failure falls inside the 10-second window.
                if ((now - _lastOutputErrorLogUtc).TotalSeconds >= 10)
                {
                    _lastOutputErrorLogUtc = now;
                    Log.LogError($"Output error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Silence current speech.
        /// </summary>
        public static void Silence()
        {
            // Any exception from Tolk is swallowed, so a call while speech has broken down has no
            // effect.
            if (!IsAvailable) return;
            try
            {
                DavyKager.Tolk.Silence();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shutdown Tolk.
        /// </summary>
        public static void Shutdown()
        {
            // This does nothing if Tolk never loaded; any error during unload is swallowed.
            if (!IsAvailable) return;
            try
            {
                DavyKager.Tolk.Unload();
            }
            catch
            {
            }
        }
    }
}
