/*
 * Drives the object and script lifecycle for the engine layer: it records every game object, calls
 * MonoBehaviour hooks through reflection, and advances Invoke timers, coroutines and delayed
 * destruction. All state lives in static lists shared by these methods. A frame is expected to
 * call Frame and then EndOfFrame. Frame runs Starts, Update, invokes, coroutines and LateUpdate.
 * EndOfFrame runs end-of-frame coroutines, due destructions and a periodic sweep. Components flow
 * in through ComponentAdded and activation changes, and leave through DestroyNow or
 * DestroySceneObjects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Miririx.Tests")]

namespace UnityEngine
{
    internal static class Runtime
    {
        /// <summary>
        /// Registry of every game object ever created; destroyed ones stay until Cleanup or
        /// DestroySceneObjects prunes them, so readers must check _destroyed.
        /// </summary>
        private static readonly List<GameObject> _gameObjects = new();
        private static readonly List<MonoBehaviour> _behaviours = new();
        /// <summary>
        /// Enabled behaviours that have not run Start yet; RunPendingStarts drains it.
        /// </summary>
        private static readonly List<MonoBehaviour> _pendingStart = new();
        private static readonly List<Coroutine> _coroutines = new();
        /// <summary>
        /// Pending destructions with the absolute Time.time at which each becomes due.
        /// </summary>
        private static readonly List<(Object O, float When)> _destroyQueue = new();
        /// <summary>
        /// Components whose Awake was postponed while SuspendAwake was set; FlushDeferredAwake runs
        /// them later.
        /// </summary>
        private static readonly List<Component> _deferredAwake = new();

        // Accumulated milliseconds per script callback ("Type.Method").
        internal static readonly Dictionary<string, double> PerfTotals = new();

        private static int _goCounter;
        /// <summary>
        /// While true, components that would be awoken are queued in _deferredAwake instead.
        /// </summary>
        internal static bool SuspendAwake;
        internal static int RegisterGameObject(GameObject g)
        {
            _gameObjects.Add(g);
            // Ids start at 1: the first registered object gets 1, the second 2.
            return ++_goCounter;
        }
        internal static System.Collections.Generic.IEnumerable<GameObject> LiveGameObjects()
        {
            // Indexing against the live Count, rather than using foreach, lets objects registered
            // during enumeration be visited without a collection-modified exception.
            for (int i = 0; i < _gameObjects.Count; i++)
            {
                var go = _gameObjects[i];
                if (!go._destroyed) yield return go;
            }
        }

        // ==================================================================
        // Component lifecycle
        // ==================================================================
        internal static void ComponentAdded(Component c)
        {
            // Hook lookup must happen before the audio check below, which reads mb._hooks.
            if (c is MonoBehaviour mb)
            {
                mb._hooks = ScriptHooks.For(mb.GetType());
                _behaviours.Add(mb);
            }
            // Any audio-related component or script with an OnAudioFilterRead hook makes the audio
            // engine rebuild that object's filter chain.
            if (c is AudioSource || c is AudioListener || c is IAudioFilter ||
                (c is MonoBehaviour m && m._hooks.OnAudioFilterRead != null))
                AudioEngine.FiltersChanged(c._go);

            // Components on inactive objects wait; HierarchyActivationChanged awakes them when the
            // hierarchy becomes active.
            if (!c._go.activeInHierarchy) return;
            if (SuspendAwake) _deferredAwake.Add(c);
            else AwakeComponent(c);
        }

        internal static void FlushDeferredAwake()
        {
            // Snapshot then clear, so components queued while these Awakes run land in a fresh
            // list for a later flush.
            var list = _deferredAwake.ToArray();
            _deferredAwake.Clear();
            foreach (var c in list)
            {
                // State is re-checked because an earlier Awake in this batch may have destroyed or
                // deactivated this component.
                if (!c._destroyed && !c._awoken && c._go.activeInHierarchy) AwakeComponent(c);
                LoadingCue.Pump();
            }
        }

        private static void AwakeComponent(Component c)
        {
            // Setting _awoken before calling Awake makes a re-entrant call for the same component
            // a no-op.
            if (c._awoken || c._destroyed) return;
            c._awoken = true;
            if (c is MonoBehaviour mb)
            {
                Call(mb, mb._hooks.Awake);
                // Awake itself may destroy the behaviour or deactivate its object; OnEnable is
                // then skipped.
                if (mb._destroyed || !mb._go.activeInHierarchy) return;
                if (mb.enabled) EnableComponent(mb);
            }
            else
            {
                try { c.EngineAwake(); } catch (Exception e) { Debug.LogException(e); }
                if (c.IsEnabledForLifecycle) EnableComponent(c);
            }
        }

        internal static void EnableComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                // _enabledState makes enabling idempotent, so OnEnable fires once per off-to-on
                // transition.
                if (mb._enabledState) return;
                mb._enabledState = true;
                Call(mb, mb._hooks.OnEnable);
                // Start is not called here; it runs at the next RunPendingStarts, and only if the
                // behaviour has never started.
                if (!mb._started && !_pendingStart.Contains(mb)) _pendingStart.Add(mb);
            }
            else
            {
                try { c.EngineEnable(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void DisableComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                // Mirrors EnableComponent: OnDisable fires only on an on-to-off transition.
                if (!mb._enabledState) return;
                mb._enabledState = false;
                Call(mb, mb._hooks.OnDisable);
            }
            else
            {
                try { c.EngineDisable(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void HierarchyActivationChanged(GameObject root, bool active)
        {
            var all = new List<GameObject>();
            // Walk collects the root plus every descendant reachable through activeSelf children.
            Walk(root, all);
            foreach (var go in all)
            {
                // The component list is copied because hooks may add or remove components during
                // iteration.
                foreach (var c in go._components.ToArray())
                {
                    if (c._destroyed || c is Transform) continue;
                    if (active)
                    {
                        // An object can still be inactive here when one of its ancestors is
                        // inactive.
                        if (!go.activeInHierarchy) continue;
                        if (!c._awoken)
                        {
                            // A component never awoken gets Awake, which also enables it; an
                            // awoken one is just re-enabled.
                            if (SuspendAwake) _deferredAwake.Add(c);
                            else AwakeComponent(c);
                        }
                        else if (c.IsEnabledForLifecycle) EnableComponent(c);
                    }
                    else
                    {
                        if (c._awoken && c.IsEnabledForLifecycle) DisableComponent(c);
                        // Deactivating a hierarchy stops every coroutine its behaviours own.
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                }
            }
        }

        private static void Walk(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            // Children with activeSelf false keep their own state, so their subtrees are skipped.
            foreach (var ch in g.transform._children)
                if (ch._go._activeSelf) Walk(ch._go, into);
        }

        // ==================================================================
        // Destruction
        // ==================================================================
        internal static void ScheduleDestroy(Object o, float t)
        {
            // Immediate requests are deduplicated by _destroyQueued; delayed ones are not, and
            // each adds its own entry.
            if (o._destroyQueued && t <= 0) return;
            if (t <= 0) o._destroyQueued = true;
            // Negative delays clamp to zero. For example, t = 2 at Time.time 10 makes the entry
            // due at 12.
            _destroyQueue.Add((o, Time.time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object o)
        {
            if (Object.IsNull(o)) return;
            // Destroying a Transform tears down its whole game object.
            if (o is GameObject g) DestroyGameObject(g);
            else if (o is Transform tr) DestroyGameObject(tr.gameObject);
            else if (o is Component c) DestroyComponent(c, remove: true);
            else o._destroyed = true;
        }

        private static void DestroyGameObject(GameObject g)
        {
            if (g._destroyed) return;
            // Children are destroyed first, depth-first, before this object's own components.
            foreach (var ch in g.transform._children.ToArray()) DestroyGameObject(ch._go);
            // Activity is captured before any teardown, so every component sees the state from
            // before destruction started.
            var active = g.activeInHierarchy;
            foreach (var c in g._components.ToArray())
                if (c is not Transform) DestroyComponent(c, remove: false, activeHint: active);
            // Detaching from the parent keeps later walks and path lookups from reaching this
            // object.
            g.transform._parent?._children.Remove(g.transform);
            g.transform._parent = null;
            g.transform._destroyed = true;
            g._destroyed = true;
        }

        private static void DestroyComponent(Component c, bool remove, bool? activeHint = null)
        {
            if (c._destroyed) return;
            // activeHint lets DestroyGameObject pass the activity from before teardown began,
            // because later teardown steps could alter activeInHierarchy.
            bool active = activeHint ?? c._go.activeInHierarchy;
            if (c is MonoBehaviour mb)
            {
                if (active && mb._enabledState)
                {
                    mb._enabledState = false;
                    Call(mb, mb._hooks.OnDisable);
                }
                // OnDestroy runs only for behaviours that were awoken, after any OnDisable.
                if (mb._awoken) Call(mb, mb._hooks.OnDestroy);
                mb.StopAllCoroutines();
            }
            else
            {
                if (active && c._awoken && c.IsEnabledForLifecycle)
                    try { c.EngineDisable(); } catch (Exception e) { Debug.LogException(e); }
                try { c.EngineDestroy(); } catch (Exception e) { Debug.LogException(e); }
            }
            c._destroyed = true;
            if (remove) c._go._components.Remove(c);
            // Only a standalone component removal changes the audio chain; whole-object teardown
            // passes remove: false.
            if (remove && (c is IAudioFilter || (c is MonoBehaviour m && m._hooks?.OnAudioFilterRead != null)))
                AudioEngine.FiltersChanged(c._go);
        }

        // ==================================================================
        // Coroutines / Invoke
        // ==================================================================
        internal static void AddCoroutine(Coroutine c) => _coroutines.Add(c);

        private sealed class InvokeEntry
        {
            /// <summary>
            /// At is an absolute Time.time; Rate 0 means a single call; Dead marks the entry for
            /// removal.
            /// </summary>
            public MonoBehaviour Target;
            public string Method;
            public float At, Rate;
            public bool Dead;
        }
        private static readonly List<InvokeEntry> _invokes = new();

        internal static void AddInvoke(MonoBehaviour mb, string method, float t, float rate)
            => _invokes.Add(new InvokeEntry { Target = mb, Method = method, At = Time.time + t, Rate = rate });
        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            // A null method cancels every pending invoke on the target. Entries are only flagged;
            // RunInvokes removes them.
            foreach (var e in _invokes)
                if (ReferenceEquals(e.Target, mb) && (method == null || e.Method == method)) e.Dead = true;
        }
        internal static bool IsInvoking(MonoBehaviour mb, string method)
            => _invokes.Any(e => !e.Dead && ReferenceEquals(e.Target, mb) && (method == null || e.Method == method));

        // ==================================================================
        // Frame
        // ==================================================================
        internal static void Frame()
        {
            // Order matters: Starts run before Update, and a second Start pass picks up behaviours
            // enabled during Update, invokes or coroutines.
            Physics.ProcessTriggers();
            RunPendingStarts();
            // Update and LateUpdate share this snapshot, so behaviours added during the frame get
            // neither hook until the next frame.
            var targets = _behaviours.ToArray();
            foreach (var mb in targets)
                if (mb._started && mb._enabledState && !mb._destroyed && mb._hooks.Update != null)
                    CallFast(mb, ref mb._update, mb._hooks.Update);
            RunInvokes();
            RunCoroutines(endOfFrame: false);
            RunPendingStarts();
            foreach (var mb in targets)
                if (mb._started && mb._enabledState && !mb._destroyed && mb._hooks.LateUpdate != null)
                    CallFast(mb, ref mb._lateUpdate, mb._hooks.LateUpdate);
        }

        internal static void EndOfFrame()
        {
            RunCoroutines(endOfFrame: true);
            ProcessDestroyQueue();
            // Destructions due this frame happen after end-of-frame coroutines have stepped.
            Cleanup();
        }

        private static void RunPendingStarts()
        {
            if (_pendingStart.Count == 0) return;
            // Behaviours enabled during these Starts are queued for the next pass rather than run
            // in this loop.
            var batch = _pendingStart.ToArray();
            _pendingStart.Clear();
            foreach (var mb in batch)
            {
                if (mb._destroyed || mb._started || !mb._enabledState) continue;
                // _started is set before invoking, so a Start that throws is never retried.
                mb._started = true;
                var m = mb._hooks.Start;
                if (m == null) continue;
                try
                {
                    var t0 = Stopwatch.GetTimestamp();
                    var r = m.Invoke(mb, null);
                    SlowCheck(mb, "Start", t0);
                    LoadingCue.Pump();
                    // A Start that returns an IEnumerator is run as a coroutine.
                    if (r is System.Collections.IEnumerator it) mb.StartCoroutine(it);
                }
                catch (TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
            }
        }

        private static void RunInvokes()
        {
            if (_invokes.Count == 0) return;
            float now = Time.time;
            foreach (var e in _invokes.ToArray())
            {
                if (e.Dead) continue;
                // Invokes whose target has been destroyed die quietly without being called.
                if (Object.IsNull(e.Target)) { e.Dead = true; continue; }
                if (now < e.At) continue;
                // The next time advances from the scheduled time, not from now. For example, At 5,
                // Rate 1, now 5.3 gives At 6. It fires at most once per frame even when several
                // periods have passed.
                if (e.Rate > 0) e.At += e.Rate; else e.Dead = true;
                e.Target.CallByName(e.Method, null);
            }
            _invokes.RemoveAll(x => x.Dead);
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            if (_coroutines.Count == 0) return;
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                // Coroutines whose owner is gone are finished without another step.
                if (Object.IsNull(co.Owner)) { co.Done = true; continue; }
                if (co.Ready(endOfFrame)) co.Step();
            }
            _coroutines.RemoveAll(c => c.Done);
            // Each behaviour's own coroutine list is pruned to match the global one.
            foreach (var mb in _behaviours)
                if (mb._coroutines.Count > 0) mb._coroutines.RemoveAll(c => c.Done);
        }

        private static void ProcessDestroyQueue()
        {
            if (_destroyQueue.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            // Walking backwards keeps indices valid while removing due entries.
            for (int i = _destroyQueue.Count - 1; i >= 0; i--)
                if (_destroyQueue[i].When <= now)
                {
                    due.Add(_destroyQueue[i].O);
                    _destroyQueue.RemoveAt(i);
                }
            // Reversing restores scheduling order, so objects destroy in the order they were
            // queued.
            due.Reverse();
            foreach (var o in due) DestroyNow(o);
        }

        // Sweep destroyed objects out of the lookup lists periodically.
        private static int _cleanupTick;
        private static void Cleanup()
        {
            // Runs on every 30th EndOfFrame; in between, destroyed entries stay and readers skip
            // them.
            if (++_cleanupTick % 30 != 0) return;
            _gameObjects.RemoveAll(g => g._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
        }

        internal static void DestroySceneObjects()
        {
            // Roots only: DestroyGameObject recurses over children.
            foreach (var go in _gameObjects.ToArray())
            {
                if (go._destroyed || go.transform._parent != null) continue;
                // Objects in the DontDestroy scene survive a scene unload.
                if (go._scene.handle == SceneManagement.Scene.DontDestroy.handle) continue;
                DestroyGameObject(go);
            }
            // Queued destructions for objects already gone are dropped, and both registries are
            // pruned right away.
            _destroyQueue.RemoveAll(d => Object.IsNull(d.O));
            _gameObjects.RemoveAll(g => g._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
        }

        internal static void Call(MonoBehaviour mb, MethodInfo m)
        {
            // A missing hook is a no-op, so callers can pass optional hooks directly.
            if (m == null) return;
            long t0 = Stopwatch.GetTimestamp();
            // Timing is recorded only when the hook returns normally; exceptions are logged and
            // swallowed.
            try { m.Invoke(mb, null); SlowCheck(mb, m.Name, t0); }
            catch (TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void SlowCheck(MonoBehaviour mb, string what, long t0)
        {
            // Converts ticks to milliseconds. With a Frequency of 10,000,000, 2,000,000 ticks is
            // 200 ms, which exceeds 150 and is logged.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            string key = mb.GetType().Name + "." + what;
            // Totals accumulate per "Type.Method" key until DumpPerf clears them.
            PerfTotals[key] = (PerfTotals.TryGetValue(key, out var p) ? p : 0) + ms;
            if (ms > 150) Debug.Log($"[PERF] {key} took {ms:F0} ms");
        }

        internal static void PerfAdd(MonoBehaviour mb, string what, long t0)
        {
            if (mb != null) SlowCheck(mb, what, t0);
        }

        internal static void DumpPerf()
        {
            // Logs the 15 largest totals, then resets so the next dump covers a fresh interval.
            foreach (var kv in PerfTotals.OrderByDescending(k => k.Value).Take(15))
                Debug.Log($"[PERF] total {kv.Key}: {kv.Value:F0} ms");
            PerfTotals.Clear();
        }

        // Cached delegate: the per-frame hooks run far too often for MethodInfo.Invoke.
        private static void CallFast(MonoBehaviour mb, ref System.Action cached, MethodInfo m)
        {
            // The delegate is built once and stored in the behaviour's own field; CreateDelegate
            // needs a parameterless void method bound to mb.
            if (cached == null) cached = (System.Action)Delegate.CreateDelegate(typeof(System.Action), mb, m);
            long t0 = Stopwatch.GetTimestamp();
            try { cached(); SlowCheck(mb, m.Name, t0); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Any message other than quit or focus is treated as OnApplicationPause.
        /// </summary>
        internal static void BroadcastApplication(string message, object arg)
        {
            foreach (var mb in _behaviours.ToArray())
            {
                if (mb._destroyed || !mb._awoken) continue;
                var m = message switch
                {
                    "OnApplicationQuit" => mb._hooks.OnApplicationQuit,
                    "OnApplicationFocus" => mb._hooks.OnApplicationFocus,
                    _ => mb._hooks.OnApplicationPause,
                };
                if (m == null) continue;
                // The argument is passed only when the hook declares a parameter.
                try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
                catch (TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
            }
        }

        internal static IEnumerable<MonoBehaviour> GuiBehaviours()
        {
            // Works on a snapshot, so OnGUI handlers may add or destroy behaviours while being
            // enumerated.
            foreach (var mb in _behaviours.ToArray())
                if (mb._hooks.OnGUI != null && mb._enabledState && !mb._destroyed) yield return mb;
        }

        // ==================================================================
        // Finding
        // ==================================================================
        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            // GameObject is handled apart because it is not a component; every other T matches
            // components on live objects, including Transform.
            var list = new List<T>();
            if (typeof(T) == typeof(GameObject))
            {
                foreach (var g in LiveGameObjects())
                    if (includeInactive || g.activeInHierarchy) list.Add((T)(object)g);
                return list;
            }
            foreach (var g in LiveGameObjects())
                if (includeInactive || g.activeInHierarchy)
                    foreach (var c in g._components)
                        if (!c._destroyed && c is T t) list.Add(t);
            return list;
        }

        internal static T FindFirst<T>(bool includeInactive) where T : Object
        {
            foreach (var g in LiveGameObjects())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                // Results follow registration order; within each object, the object itself is
                // tested before its components.
                if (g is T hit) return hit;
                // Attached components count too.
                foreach (var c in g._components)
                    if (!c._destroyed && c is T tc) return tc;
            }
            return null;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name.Contains('/'))
            {
                // Hierarchy paths: root name, a '/', then the path below that root.
                string path = name.TrimStart('/');
                // For example, "/UI/Panel/Button" trims to "UI/Panel/Button", giving root "UI" and
                // the remainder "Panel/Button".
                int cut = path.IndexOf('/');
                string root = cut < 0 ? path : path.Substring(0, cut);
                foreach (var g in LiveGameObjects())
                {
                    // The first path segment matches only top-level, active objects.
                    if (g.transform._parent != null || g.name != root || !g.activeInHierarchy) continue;
                    if (cut < 0) return g;
                    var ch = g.transform.Find(path.Substring(cut + 1));
                    // A root whose path fails to resolve does not end the search; a later root
                    // with the same name is tried.
                    if (ch != null && ch.gameObject.activeInHierarchy) return ch.gameObject;
                }
                return null;
            }
            // Without a slash, any active object with that name matches, at any depth.
            foreach (var g in LiveGameObjects())
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        internal static Object Clone(Object o, Transform parent)
        {
            // Cloning is not supported here; every call throws.
            throw new NotSupportedException("Instantiate is not used by Pathway To Miririx");
        }
    }
}
