using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    // ==================== Coroutines ================================================================
    public class YieldInstruction { }

    // Resumes after the given seconds of scaled time (Time.time), so pausing holds it.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    // Resumes after the given seconds of real time, pause or not.
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    // Resumes at the end of the same frame, after the scripts have run.
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // A scene load in flight; SceneLoader finishes it once the new scene is built.
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        internal void Finish() { isDone = true; }
    }

    /// <summary>
    /// One running coroutine. A yielded IEnumerator runs in place: it is pushed and stepped at once,
    /// and when it ends its caller carries on in the same step. Apart from WaitForEndOfFrame, a
    /// coroutine never resumes in the frame it yielded, as in Unity.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal bool Done;
        private readonly Stack<IEnumerator> _stack = new();
        private int _frame;
        private float _until;
        private bool _realtime, _endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (endOfFrame || _endOfFrame) return endOfFrame && _endOfFrame;
            if (Time.frameCount == _frame) return false;
            return _realtime ? Time.realtimeSinceStartup >= _until : Time.time >= _until;
        }

        internal void Step()
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                while (!Done)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        if (_stack.Count == 0) Done = true;
                        continue;
                    }
                    var y = top.Current;
                    if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                    _frame = Time.frameCount;
                    _realtime = y is WaitForSecondsRealtime;
                    _endOfFrame = y is WaitForEndOfFrame;
                    // null and anything else wait one frame.
                    _until = y switch
                    {
                        WaitForSeconds w => Time.time + w.Seconds,
                        WaitForSecondsRealtime r => Time.realtimeSinceStartup + r.Seconds,
                        _ => float.NegativeInfinity,
                    };
                    return;
                }
            }
            catch (Exception e)
            {
                // A throwing coroutine ends, as in Unity; the others go on.
                Done = true;
                Debug.LogException(e);
            }
            finally { Runtime.PerfAdd(Owner, "Coroutine", t0); }
        }
    }
}
