using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes {
    public sealed class PiranhaStream : MonoBehaviour {
        public const int FEWEST = 18, MOST = 30;   // a different count every time
        public Vector3 Min;
        public Vector3 Max;

        public int Target { get; private set; }
        readonly List<PiranhaFish> _fish = new List<PiranhaFish>();
        public IReadOnlyList<PiranhaFish> Fish => _fish;

        /// <summary>-piranhacam launch: a test view beside the first fish, then over the
        /// whole pond.</summary>
        bool _testCam;
        float _camT;

        void Start() {
            // The integer Range excludes the top, hence MOST + 1: 18 to 30 inclusive.
            Target = UnityEngine.Random.Range(FEWEST, MOST + 1);
            for (int i = 0; i < Target; i++)
                Spawn(new Vector3(UnityEngine.Random.Range(Min.x, Max.x), UnityEngine.Random.Range(Min.y, Max.y), UnityEngine.Random.Range(Min.z, Max.z)));
            // Started after the first batch, so it only replaces fish that are lost.
            StartCoroutine(KeepNumbers());
            Debug.Log($"[PIRANHA] {_fish.Count} in the stream (target {Target})");
            _testCam = Array.IndexOf(Environment.GetCommandLineArgs(), "-piranhacam") >= 0;
        }

        void LateUpdate() {
            // A destroyed first fish stays in the list until the next top-up, hence the null
            // check.
            if (!_testCam || _fish.Count == 0 || _fish[0] == null || Camera.main == null) return;
            _camT += Time.deltaTime;
            Transform view = Camera.main.transform;
            if (_camT < 8f) {
                // beside the first fish, a little above, following it
                Transform fish = _fish[0].transform;
                view.position = fish.position + fish.right * 0.9f + Vector3.up * 1.1f;
                view.rotation = Quaternion.LookRotation(fish.position - view.position);
            } else {
                // then over the whole pond
                view.position = new Vector3(-60f, 8f, 296f);
                view.rotation = Quaternion.LookRotation(new Vector3(20f, 1f, 310f) - view.position);
            }
        }

        /// <summary>Every three seconds, brings a fish back in while there are fewer than the target.</summary>
        IEnumerator KeepNumbers() {
            var wait = new WaitForSeconds(3f);
            while (true) {
                yield return wait;
                // Destroyed fish compare equal to null in Unity, so they drop out before counting.
                _fish.RemoveAll(f => f == null);
                // At most one fish comes in every 3 s, so 5 lost fish take 15 s to replace.
                if (_fish.Count < Target) {
                    // one swims in from the west or the east edge
                    bool west = UnityEngine.Random.value < 0.5f;
                    // Half a unit in from the edge, so it starts inside the box.
                    Vector3 at = new Vector3(west ? Min.x + 0.5f : Max.x - 0.5f,
                        UnityEngine.Random.Range(Min.y, Max.y), UnityEngine.Random.Range(Min.z, Max.z));
                    Spawn(at);
                    Debug.Log($"[PIRANHA] one swims in from the {(west ? "west" : "east")}: {_fish.Count} of {Target}");
                }
            }
        }

        void Spawn(Vector3 at) {
            var go = new GameObject("Piranha");
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            var fish = go.AddComponent<PiranhaFish>();
            // Set before the fish's Start runs, which reads the stream's bounds.
            fish.Stream = this;
            _fish.Add(fish);
        }
    }
}
