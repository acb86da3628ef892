using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The -selftest mode: a flag for the logs, and keys that test code presses
    // through Input.Inject as if a player did.
    internal static class SelfTest
    {
        internal static bool On { get; private set; }

        // Pressed keys with the frame they were pressed in; held keys with their release time.
        private static readonly List<(KeyCode key, int frame)> _taps = new List<(KeyCode, int)>();
        private static readonly List<(KeyCode key, float until)> _holds = new List<(KeyCode, float)>();
        private static int _frame;

        internal static void Init(string[] args)
        {
            On = Array.IndexOf(args, "-selftest") >= 0;
        }

        // Boot calls this before Input.BeginFrame, so a release queued here
        // lands in this frame's input.
        internal static void Tick()
        {
            _frame++;
            // A press made in frame N is seen down in frame N+1 and let go in N+2, so a chord
            // like Ctrl+Down is held together for one whole frame.
            for (int i = _taps.Count - 1; i >= 0; i--)
                if (_frame - _taps[i].frame >= 2) { Input.Inject(_taps[i].key, false); _taps.RemoveAt(i); }
            for (int i = _holds.Count - 1; i >= 0; i--)
                if (Time.time >= _holds[i].until) { Input.Inject(_holds[i].key, false); _holds.RemoveAt(i); }
        }

        // Every key goes down now, together, and up on the frame after next.
        internal static void PressNow(params KeyCode[] keys)
        {
            foreach (var k in keys)
            {
                Input.Inject(k, true);
                _taps.Add((k, _frame));
            }
        }

        // The key stays down for this many seconds of game time.
        internal static void HoldNow(KeyCode key, float seconds)
        {
            Input.Inject(key, true);
            _holds.Add((key, Time.time + seconds));
        }
    }
}
