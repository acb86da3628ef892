/*
 * On every scene load, puts the only AudioListener and an OpenAlOutput on an "Ears" child of the
 * player, removing any other listener, then passes the scene name to OpenAl.SetRoom. RunTest
 * separately spawns SpatialAudioTest under the listener it finds; that component circles a
 * generated tick around it and destroys itself after two laps.
 */
using System;
using PathwayToMiririx.Accessibility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Owns the AudioListener on the player during gameplay.
    /// Any other listener is destroyed outright, so only the player's ears are live.
    /// </summary>
    public static class SpatialAudioRig
    {
        const float EAR_HEIGHT = 1.6f;

        /// <summary>
        /// Registering before the first scene loads lets that scene's sceneLoaded event reach
        /// OnSceneLoaded too.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;

            var ears = player.transform.Find("Ears");
            // An existing "Ears" child is reused with its own offset; only a newly made one gets
            // the 1.6 m height.
            if (ears == null)
            {
                ears = new GameObject("Ears").transform;
                ears.SetParent(player.transform, false);
                ears.localPosition = new Vector3(0f, EAR_HEIGHT, 0f);
                ears.localRotation = Quaternion.identity;
            }

            foreach (var l in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if (l.transform != ears) UnityEngine.Object.DestroyImmediate(l);
            if (ears.GetComponent<AudioListener>() == null) ears.gameObject.AddComponent<AudioListener>();
            if (ears.GetComponent<OpenAlOutput>() == null) ears.gameObject.AddComponent<OpenAlOutput>();
            OpenAl.SetRoom(scene.name);
        }

        public static void RunTest(bool announce = true)
        {
            var listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            if (listener == null) return;

            var prev = listener.transform.Find("3DTest");
            // A test already running under this listener is removed before the new one starts.
            if (prev != null) UnityEngine.Object.Destroy(prev.gameObject);

            if (announce)
                Speech.SayUrgent("Three D test. A ticking sound will circle you: in front, to your right, behind you, then to your left.");

            var go = new GameObject("3DTest");
            go.transform.SetParent(listener.transform, false);
            var test = go.AddComponent<SpatialAudioTest>();
            if (!announce) test.LeadIn = 1.5f;   // the caller announces it
        }
    }

    /// <summary>
    /// A small 3D AudioSource circles the player's ears twice. The announcement is
    /// the caller's job, not this component's — see RunTest above.
    /// </summary>
    internal sealed class SpatialAudioTest : MonoBehaviour
    {
        const float RADIUS = 2f;
        const float SECONDS_PER_CIRCLE = 8f;
        const int CIRCLES = 2;

        AudioSource _src;
        AudioClip _tick;
        float _t0, _nextTick;
        public float LeadIn = 5.5f;

        void Start()
        {
            _src = gameObject.AddComponent<AudioSource>();
            _src.spatialBlend = 1f;
            _src.rolloffMode = AudioRolloffMode.Logarithmic;
            _src.minDistance = 1f;
            _src.maxDistance = 20f;
            _src.dopplerLevel = 0f;
            _src.spatialize = true;
            _src.spatializePostEffects = false;
            SpatialSource.Ensure(_src);
            // volume follows the SFX bus
            var bound = gameObject.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);

            _tick = MakeTick();
            // Circling starts LeadIn seconds from now: 5.5 s by default, which leaves room for the
            // announcement, or 1.5 s when the caller announces.
            _t0 = Time.time + LeadIn;
            transform.localPosition = new Vector3(0f, 0f, RADIUS);   // start in front
        }

        void Update()
        {
            if (Time.time < _t0) return;
            float t = Time.time - _t0;
            float total = CIRCLES * SECONDS_PER_CIRCLE;
            // Two 8 s laps make 16 s, after which the object and its source destroy themselves.
            if (t > total) { Destroy(gameObject); return; }

            // At t = 2 s the angle is π/2, giving (2, 0, 0), to the right; t = 4 s puts it behind
            // at z = -2, and t = 6 s to the left.
            float angle = (t / SECONDS_PER_CIRCLE) * 2f * Mathf.PI;
            transform.localPosition = new Vector3(Mathf.Sin(angle) * RADIUS, 0f, Mathf.Cos(angle) * RADIUS);

            if (Time.time >= _nextTick)
            {
                // One tick every 0.2 s, about 40 per lap; _nextTick starts at 0, so the first tick
                // fires on the first moving frame.
                _nextTick = Time.time + 0.2f;
                _src.PlayOneShot(_tick);
            }
        }

        static AudioClip MakeTick()
        {
            // 0.04 s at 44100 Hz is 1764 samples of noise under an exp(-120t) envelope, which has
            // fallen to about 0.8% by the last sample.
            int samples = Mathf.CeilToInt(44100 * 0.04f);
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                data[i] = (UnityEngine.Random.Range(-1f, 1f)) * Mathf.Exp(-120f * t) * 0.8f;
            }
            var clip = AudioClip.Create("3DTestTick", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
