using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Miririx.Tests
{
    /// <summary>
    /// The game's own Unity layer, in this process, stepped frame by frame as Boot._Process steps it.
    /// All in one class, so the layer's global state (objects, scenes, clock) is never shared with a
    /// test running at the same time; each test starts from an empty world.
    /// </summary>
    public class UnityLayerTests
    {
        // Application.persistentDataPath is fixed from $HOME the first time the layer is touched:
        // anything the layer writes here goes to a folder of the tests' own.
        [ModuleInitializer]
        internal static void KeepHomeOut() =>
            System.Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "miririx-layer-home")).FullName);

        // 1/8 s: exact in binary, so scaled waits fall on known frames.
        const double Dt = 0.125;

        /// <summary>One frame in Boot._Process's order.</summary>
        static void Step(double dt = Dt)
        {
            UnityEngine.Time.Advance(dt);
            Runtime.Frame();
            AudioEngine.UpdateGains();
            IxnoDor.Bridge.Sync();
            Runtime.EndOfFrame();
            LoadingCue.Frame(dt);
            if (SceneLoader.HasPending) SceneLoader.ProcessPending();
        }

        /// <summary>Steps in real time (a scene switch waits out its outro) until done holds.</summary>
        static void StepUntil(Func<bool> done)
        {
            for (var until = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < until; Thread.Sleep(5)) Step();
            Assert.True(done(), "not reached within 10 s");
        }

        static bool _bridged;

        /// <summary>An empty world at normal speed, whatever an earlier test left.</summary>
        static void Clean()
        {
            // Boot hands the bridge its node before any scene; a bare node stands in for the tree.
            if (!_bridged) IxnoDor.Bridge.Init(new Godot.Node());
            _bridged = true;
            UnityEngine.Time.timeScale = 1f;
            Runtime.SuspendAwake = false;
            StepUntil(() => !SceneLoader.HasPending);
            for (int i = 0; i < 5 && Runtime.LiveGameObjects().Any(); i++)
                foreach (var g in Runtime.LiveGameObjects().Where(g => g.transform.parent is null).ToArray()) Object.DestroyImmediate(g);
            Recorder.Log.Clear();
        }

        static string[] Of(params string[] names) =>
            Recorder.Log.Where(e => names.Any(n => e.StartsWith(n + "."))).ToArray();

        static void Near(Vector3 want, Vector3 got) =>
            Assert.True((want - got).magnitude < 1e-3f, $"want ({want.x}, {want.y}, {want.z}), got ({got.x}, {got.y}, {got.z})");

        static void Near(Quaternion want, Quaternion got) =>
            Assert.True(Quaternion.Angle(want, got) < 0.05f, $"rotations {Quaternion.Angle(want, got)} degrees apart");

        [Fact]
        public void LifecycleRunsInUnitysOrder()
        {
            Clean();
            // As SceneLoader builds a scene: Awake held back, then run in creation order.
            Runtime.SuspendAwake = true;
            var a = new GameObject("A"); var ra = a.AddComponent<Recorder>();
            var b = new GameObject("B"); var rb = b.AddComponent<Recorder>();
            Assert.Empty(Recorder.Log);
            Runtime.SuspendAwake = false;
            Runtime.FlushDeferredAwake();
            Assert.Equal(new[] { "A.Awake", "A.OnEnable", "B.Awake", "B.OnEnable" }, Recorder.Log);
            Recorder.Log.Clear();
            Step();
            Step();
            Assert.Equal(new[] { "A.Start", "B.Start", "A.Update", "B.Update", "A.LateUpdate", "B.LateUpdate",
                                 "A.Update", "B.Update", "A.LateUpdate", "B.LateUpdate" }, Recorder.Log);

            // OnEnable and OnDisable pair up, whether by enabled or by SetActive, and twice is once;
            // a disabled or inactive behaviour gets no Update.
            Recorder.Log.Clear();
            rb.enabled = false; rb.enabled = false;
            Step();
            rb.enabled = true;
            a.SetActive(false); a.SetActive(false);
            Step();
            a.SetActive(true); a.SetActive(true);
            Assert.Equal(new[] { "B.OnDisable", "A.Update", "A.LateUpdate", "B.OnEnable", "A.OnDisable",
                                 "B.Update", "B.LateUpdate", "A.OnEnable" }, Recorder.Log);

            // Added during play: Awake and OnEnable at once, Start before its first Update. On an
            // inactive object: nothing until the object turns active.
            Recorder.Log.Clear();
            var c = new GameObject("C"); c.AddComponent<Recorder>();
            var d = new GameObject("D"); d.SetActive(false); d.AddComponent<Recorder>();
            Step();
            Assert.Equal(new[] { "C.Awake", "C.OnEnable", "C.Start", "C.Update", "C.LateUpdate" }, Of("C", "D"));
            d.SetActive(true);
            Step();
            Assert.Equal(new[] { "D.Awake", "D.OnEnable", "D.Start", "D.Update", "D.LateUpdate" }, Of("D"));

            // Destroyed: OnDisable then OnDestroy, and no Update after.
            Recorder.Log.Clear();
            Object.Destroy(ra);
            Step();
            Step();
            Assert.Equal(new[] { "A.OnDisable", "A.OnDestroy" }, Of("A").Where(e => !e.EndsWith("Update")));
            Assert.DoesNotContain("A.Update", Recorder.Log.SkipWhile(e => e != "A.OnDestroy"));
        }

        [Fact]
        public void CoroutinesWaitAsUnitysYieldsSay()
        {
            Clean();
            var co = new GameObject("Co").AddComponent<Stepper>();
            Step();
            // Half speed: WaitForSeconds(0.5) is 8 frames of 1/8 s, not 4.
            UnityEngine.Time.timeScale = 0.5f;
            co.Marks.Clear();
            int f = UnityEngine.Time.frameCount;
            co.StartCoroutine(co.Run());
            Assert.Equal(new[] { "start@" + f }, co.Marks);      // runs at once up to its first yield
            for (int i = 0; i < 11; i++) Step();
            Assert.Equal(new[] { "start@" + f, "null@" + (f + 1), "subStart@" + (f + 1), "subEnd@" + (f + 2), "afterSub@" + (f + 2),
                                 "seconds@" + (f + 10), "late@" + (f + 10), "endOfFrame@" + (f + 10) },
                         co.Marks.Where(m => !m.StartsWith("late@") || m == "late@" + (f + 10)));

            // Paused: real-time waits go on, scaled ones hold until time runs again.
            UnityEngine.Time.timeScale = 0f;
            co.Marks.Clear();
            co.StartCoroutine(co.Wait("scaled", new WaitForSeconds(0.01f)));
            co.StartCoroutine(co.Wait("real", new WaitForSecondsRealtime(0.05f)));
            float t = UnityEngine.Time.time;
            var real = System.Diagnostics.Stopwatch.StartNew();
            StepUntil(() => co.Marks.Any(m => m.StartsWith("real")));
            Assert.True(real.Elapsed.TotalSeconds >= 0.045, "a real-time wait of 0.05 s ended after " + real.Elapsed.TotalSeconds);
            Assert.DoesNotContain(co.Marks, m => m.StartsWith("scaled"));
            Assert.Equal(t, UnityEngine.Time.time);
            UnityEngine.Time.timeScale = 1f;
            Step();
            Assert.Contains(co.Marks, m => m.StartsWith("scaled"));

            // Deactivating the object stops its coroutines for good.
            co.Marks.Clear();
            co.StartCoroutine(co.Forever());
            Step();
            co.gameObject.SetActive(false);
            co.gameObject.SetActive(true);
            Step();
            Step();
            Assert.Equal(2, co.Marks.Count(m => m.StartsWith("tick")));
        }

        [Fact]
        public void InvokesFireOnScaledTimeUntilCancelled()
        {
            Clean();
            var r = new GameObject("I").AddComponent<Recorder>();
            Step();
            Recorder.Log.Clear();
            int f = UnityEngine.Time.frameCount;
            r.Invoke("Ping", 0.25f);
            r.Invoke("Pong", 0.125f);
            r.CancelInvoke("Pong");
            r.InvokeRepeating("Tick", 0.125f, 0.25f);
            Assert.True(r.IsInvoking("Ping") && !r.IsInvoking("Pong"));
            for (int i = 0; i < 6; i++) Step();
            Assert.Equal(new[] { "I.Tick@" + (f + 1), "I.Ping@" + (f + 2), "I.Tick@" + (f + 3), "I.Tick@" + (f + 5) },
                         Recorder.Log.Where(e => e.Contains('@')));
            Assert.False(r.IsInvoking("Ping"));
            r.CancelInvoke();
            Assert.False(r.IsInvoking());
            Recorder.Log.Clear();
            for (int i = 0; i < 4; i++) Step();
            Assert.DoesNotContain(Recorder.Log, e => e.Contains('@'));
            // An invoke whose object is gone never fires.
            r.Invoke("Ping", 0f);
            Object.DestroyImmediate(r.gameObject);
            Recorder.Log.Clear();
            for (int i = 0; i < 4; i++) Step();
            Assert.Empty(Recorder.Log);
        }

        [Fact]
        public void ADestroyedObjectReadsAsNull()
        {
            Clean();
            var p = new GameObject("P"); p.AddComponent<Recorder>();
            var c = new GameObject("C"); c.transform.SetParent(p.transform); c.AddComponent<Recorder>();
            var off = new GameObject("Off"); off.AddComponent<Recorder>().enabled = false;
            var part = new GameObject("Part"); var partRec = part.AddComponent<Recorder>();
            var later = new GameObject("Later");
            Step();
            Recorder.Log.Clear();
            Object.Destroy(p);
            Object.Destroy(off);
            Object.Destroy(partRec);
            Object.Destroy(later, 0.25f);
            // Alive until the end of the frame.
            Assert.True(p != null && c != null && partRec != null && (bool)p);
            Step();
            // Children first; a disabled behaviour gets OnDestroy but no OnDisable.
            Assert.Equal(new[] { "C.OnDisable", "C.OnDestroy", "P.OnDisable", "P.OnDestroy", "Off.OnDestroy", "Part.OnDisable", "Part.OnDestroy" },
                         Recorder.Log.Where(e => !e.EndsWith("Update") && !e.EndsWith("Start")));
            Object gone = p;
            Assert.True(p == null && c == null && gone == null && !(p != null));
            Assert.False((bool)p);
            Assert.False(ReferenceEquals(p, null));
            Assert.True(partRec == null && part != null && part.GetComponent<Recorder>() == null);
            Assert.True(GameObject.Find("P") == null && GameObject.Find("C") == null);
            Assert.True(later != null);
            Step();
            Assert.True(later == null);
            Recorder.Log.Clear();
            Step();
            Assert.DoesNotContain(Recorder.Log, e => e.StartsWith("P.") || e.StartsWith("C."));
            var now = new GameObject("Now");
            Object.DestroyImmediate(now);
            Assert.True(now == null);
        }

        [Fact]
        public void ASceneSwitchDestroysTheOldSceneButNotDontDestroyOnLoad()
        {
            Clean();
            SceneManager.LoadScene("StartMenu");
            StepUntil(() => !SceneLoader.HasPending && SceneManager.GetActiveScene().name == "StartMenu");
            var before = SceneManager.GetActiveScene();
            var oldController = GameObject.Find("StartMenuController");
            Assert.True(oldController != null);
            var gone = new GameObject("Gone"); gone.AddComponent<Recorder>();
            var keep = new GameObject("Keep"); keep.AddComponent<Recorder>();
            var kept = new GameObject("Kept"); kept.transform.SetParent(keep.transform);
            Object.DontDestroyOnLoad(keep);
            Step();
            Recorder.Log.Clear();
            var loaded = new List<Scene>();
            Action<Scene, LoadSceneMode> onLoaded = (s, m) => loaded.Add(s);
            SceneManager.sceneLoaded += onLoaded;
            try
            {
                SceneManager.LoadScene("StartMenu");
                // Queued: nothing changes until the frames run.
                Assert.True(gone != null && loaded.Count == 0);
                StepUntil(() => loaded.Count > 0);
                Step();
            }
            finally { SceneManager.sceneLoaded -= onLoaded; }
            Assert.Single(loaded);
            Assert.Equal("StartMenu", loaded[0].name);
            Assert.NotEqual(before.handle, loaded[0].handle);
            Assert.Equal(loaded[0].handle, SceneManager.GetActiveScene().handle);
            Assert.True(gone == null && oldController == null);
            Assert.Equal(new[] { "Gone.OnDisable", "Gone.OnDestroy" }, Of("Gone").Where(e => !e.EndsWith("Update")));
            Assert.True(keep != null && kept != null && kept.scene.name == "DontDestroyOnLoad");
            Assert.Equal(new[] { "Keep.Update", "Keep.LateUpdate" }, Of("Keep").TakeLast(2));
            Assert.DoesNotContain("Keep.OnDisable", Recorder.Log);
            var newController = GameObject.Find("StartMenuController");
            Assert.True(newController != null && newController.scene.handle == loaded[0].handle);
        }

        [Fact]
        public void WorldPlacesFollowTheParents()
        {
            Clean();
            var p = new GameObject("P").transform;
            p.position = new Vector3(1, 2, 3);
            p.rotation = Quaternion.Euler(0, 90, 0);
            p.localScale = new Vector3(2, 2, 2);
            var c = new GameObject("C").transform;
            c.localPosition = new Vector3(0, 0, 1);
            c.localRotation = Quaternion.Euler(0, 90, 0);
            // Without worldPositionStays the local values are kept and read in the parent's space.
            c.SetParent(p, false);
            Near(new Vector3(0, 0, 1), c.localPosition);
            Near(new Vector3(3, 2, 3), c.position);
            Near(Quaternion.Euler(0, 180, 0), c.rotation);
            var g = new GameObject("G").transform;
            g.SetParent(c, false);
            g.localPosition = new Vector3(0, 0, 1);
            Near(new Vector3(3, 2, 1), g.position);
            Near(new Vector3(2, 2, 2), g.lossyScale);
            // Moving an ancestor moves the descendants.
            p.position = Vector3.zero;
            Near(new Vector3(2, 0, -2), g.position);
            Near(new Vector3(0, 0, 1), g.InverseTransformPoint(g.TransformPoint(new Vector3(0, 0, 1))));
            // With worldPositionStays the place, turn and size in the world are kept.
            var w = g.position; var wr = g.rotation;
            g.SetParent(null, true);
            Near(w, g.position); Near(wr, g.rotation); Near(new Vector3(2, 2, 2), g.localScale);
            g.SetParent(p, true);
            Near(w, g.position); Near(wr, g.rotation); Near(Vector3.one, g.localScale);
            Near(new Vector3(1, 0, 1), g.localPosition);
            Assert.True(g.parent == p && g.root == p && p.childCount == 2);
        }

        [Fact]
        public void RotationsAndAnglesFollowUnitysRules()
        {
            // Left-handed, degrees: yaw turns forward to the right, pitch tips it down, roll lifts right to up.
            Near(Vector3.right, Quaternion.Euler(0, 90, 0) * Vector3.forward);
            Near(Vector3.down, Quaternion.Euler(90, 0, 0) * Vector3.forward);
            Near(Vector3.up, Quaternion.Euler(0, 0, 90) * Vector3.right);
            // Z first, then X, then Y (about the world axes).
            Near(Quaternion.AngleAxis(60, Vector3.up) * Quaternion.AngleAxis(30, Vector3.right) * Quaternion.AngleAxis(45, Vector3.forward),
                 Quaternion.Euler(30, 60, 45));
            Near(Vector3.back, Quaternion.Euler(90, 90, 0) * Vector3.right);
            // eulerAngles gives back the angles, each in 0..360.
            Near(new Vector3(30, 200, 10), Quaternion.Euler(30, 200, 10).eulerAngles);
            Near(new Vector3(330, 315, 20), Quaternion.Euler(-30, -45, 20).eulerAngles);
            // LookRotation points +z along the direction, with +y leaning to up.
            var dir = new Vector3(1, 1, 0);
            var look = Quaternion.LookRotation(dir);
            Near(dir.normalized, look * Vector3.forward);
            Near(new Vector3(-1, 1, 0).normalized, look * Vector3.up);
            Near(Quaternion.Euler(0, 90, 0), Quaternion.LookRotation(Vector3.right));
            Near(new Vector3(0, 270, 0), Quaternion.LookRotation(Vector3.left).eulerAngles);
            Near(Vector3.down, Quaternion.LookRotation(Vector3.down) * Vector3.forward);
            // Rotating keeps length, and the inverse undoes it.
            var q = Quaternion.Euler(10, 20, 30);
            var v = new Vector3(1, -2, 3);
            Assert.Equal(v.magnitude, (q * v).magnitude, 3);
            Near(v, Quaternion.Inverse(q) * (q * v));
            Near(q * (q * v), (q * q) * v);
            // Angles between directions.
            Assert.Equal(90f, Vector3.Angle(Vector3.forward, Vector3.right), 3);
            Assert.Equal(180f, Vector3.Angle(Vector3.forward, Vector3.back), 3);
            Assert.Equal(45f, Vector3.Angle(new Vector3(0, 0, 5), new Vector3(1, 0, 1)), 3);
            Assert.Equal(0f, Vector3.Angle(Vector3.zero, Vector3.up));
            Assert.Equal(90f, Vector3.SignedAngle(Vector3.forward, Vector3.right, Vector3.up), 3);
            Assert.Equal(-90f, Vector3.SignedAngle(Vector3.forward, Vector3.left, Vector3.up), 3);
            Assert.Equal(30f, Quaternion.Angle(Quaternion.identity, Quaternion.Euler(0, 30, 0)), 2);
        }

        /// <summary>Writes each hook it gets, as "Name.Hook", to one list.</summary>
        sealed class Recorder : MonoBehaviour
        {
            internal static readonly List<string> Log = new List<string>();
            void Add(string s) => Log.Add(name + "." + s);
            void Awake() => Add("Awake");
            void OnEnable() => Add("OnEnable");
            void Start() => Add("Start");
            void Update() => Add("Update");
            void LateUpdate() => Add("LateUpdate");
            void OnDisable() => Add("OnDisable");
            void OnDestroy() => Add("OnDestroy");
            void Ping() => Add("Ping@" + UnityEngine.Time.frameCount);
            void Pong() => Add("Pong@" + UnityEngine.Time.frameCount);
            void Tick() => Add("Tick@" + UnityEngine.Time.frameCount);
        }

        /// <summary>Coroutines that mark the frame each of their steps runs on.</summary>
        sealed class Stepper : MonoBehaviour
        {
            internal readonly List<string> Marks = new List<string>();
            void Mark(string s) => Marks.Add(s + "@" + UnityEngine.Time.frameCount);
            void LateUpdate() => Mark("late");

            internal IEnumerator Run()
            {
                Mark("start");
                yield return null;
                Mark("null");
                yield return Sub();
                Mark("afterSub");
                yield return new WaitForSeconds(0.5f);
                Mark("seconds");
                yield return new WaitForEndOfFrame();
                Mark("endOfFrame");
            }

            IEnumerator Sub()
            {
                Mark("subStart");
                yield return null;
                Mark("subEnd");
            }

            internal IEnumerator Wait(string what, object wait)
            {
                yield return wait;
                Mark(what);
            }

            internal IEnumerator Forever()
            {
                while (true) { Mark("tick"); yield return null; }
            }
        }
    }
}
