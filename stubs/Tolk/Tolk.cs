// Stand-in for DavyKager.Tolk, the screen-reader library (TolkDotNet over the native Tolk.dll),
// written from the game's calls. No screen reader runs here: DetectScreenReader gives null, and
// speech (SAPI) is on once Load and TrySAPI(true) have been called.
//
// Spoken text goes to standard output, one line each, flushed at once:
//   [TOLK] text                 Output(text, false)
//   [TOLK] (interrupt) text     Output(text, true)
// Line breaks inside the text become spaces, so one call is one line. The prefix starts the
// line; the game's own log lines about Tolk start with a time stamp, so `^\[TOLK\] ` finds
// only speech. Silence, which cuts off what is being said, prints `[TOLK SILENCE]`. Without Load and SAPI, Output speaks nothing and gives
// false, as the library does with no speech to use.
using System;

namespace DavyKager
{
    public static class Tolk
    {
        private static readonly object _lock = new object();
        private static bool _loaded, _sapi;

        public static void Load()
        {
            lock (_lock) _loaded = true;
        }

        public static void Unload()
        {
            lock (_lock) _loaded = false;
        }

        public static void TrySAPI(bool trySAPI)
        {
            lock (_lock) _sapi = trySAPI;
        }

        public static string DetectScreenReader()
        {
            return null;
        }

        public static bool HasSpeech()
        {
            lock (_lock) return _loaded && _sapi;
        }

        public static bool Output(string text, bool interrupt)
        {
            lock (_lock)
            {
                if (!_loaded || !_sapi || text == null) return false;
                string line = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                Console.Out.WriteLine((interrupt ? "[TOLK] (interrupt) " : "[TOLK] ") + line);
                Console.Out.Flush();
                return true;
            }
        }

        public static bool Silence()
        {
            lock (_lock)
            {
                if (!_loaded || !_sapi) return false;
                Console.Out.WriteLine("[TOLK SILENCE]");
                Console.Out.Flush();
                return true;
            }
        }
    }
}
