// Stand-in for the Tolk screen-reader library (DavyKager.Tolk). No screen reader runs here, so
// DetectScreenReader returns null; each spoken line is printed as "speech: <text>" and kept.
using System;
using System.Collections.Generic;

namespace DavyKager
{
    public static class Tolk
    {
        private static bool _loaded;

        /// <summary>Stand-in only: every line spoken while loaded, oldest first.</summary>
        public static readonly List<string> Spoken = new List<string>();

        public static void Load() { _loaded = true; }
        public static void Unload() { _loaded = false; }
        public static bool IsLoaded() => _loaded;
        public static void TrySAPI(bool trySAPI) { }
        public static string DetectScreenReader() => null;

        public static bool Output(string str, bool interrupt)
        {
            if (!_loaded) return false;
            Spoken.Add(str);
            Console.WriteLine("speech: " + str);
            return true;
        }

        public static bool Silence() => _loaded;
    }
}
