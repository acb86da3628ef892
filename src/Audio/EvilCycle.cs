using System;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>One schedule for the forest's cycle: the tension file once, at the start, then the bed and the later layers, which fade in together.</summary>
    internal sealed class EvilCycle : MonoBehaviour
    {
        public AudioSource Tension, Bed;
        public Transform LaterRoot;     // everything under it fades in when the bed comes in
        public Action Later;
        /// <summary>
        /// Logs only when the process was started with -selftest.
        /// </summary>
        private static readonly bool Log = Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0;

        /// <summary>The gallow bed's level once faded in.</summary>
        public static float GallowBedVolume = 0.4f;
        public const double BED_LAG = 6.564;   // when the bed and the later layers come in, after the tension starts
        double _cycle = 72.1;
        public const float FADE_IN = 6f;
        double _t0;
        bool _laterDone;
        BoundAudioSource[] _fading;
        float[] _targets;
        float _fadeFrom = -1f;
        private void Start()
        {
            // 0.1 s of lead, so both scheduled starts lie in the future.
            _t0 = AudioSettings.dspTime + 0.1;
            if (Bed != null && Bed.clip != null)
            {
                // The cycle length is only reported in the log.
                _cycle = Bed.clip.length;
                Bed.time = 0f;
                var bound = Bed.GetComponent<BoundAudioSource>();
                // Zeroed here, so Update can't read the bed's target from its baseline and uses
                // GallowBedVolume instead.
                if (bound != null) bound.SetBaseline(0f);   // silence until FADE_IN has faded it up
                Bed.PlayScheduled(_t0 + BED_LAG);
            }
            if (Tension != null)
                Tension.PlayScheduled(_t0);
            if (Log) Debug.Log($"[EVIL] tension once at 0; the old bed fades in from {BED_LAG:0.000} s and loops every {_cycle:0.000} s");
        }

        private void Update()
        {
            double now = AudioSettings.dspTime;
            // The same DSP clock as the schedule, so the later layers start with the bed.
            if (!_laterDone && now >= _t0 + BED_LAG)
            {
                _laterDone = true;
                Later?.Invoke();
                if (LaterRoot != null)
                {
                    // Later has already run, so its new sources are collected, inactive children
                    // too.
                    _fading = LaterRoot.GetComponentsInChildren<BoundAudioSource>(true);
                    _targets = new float[_fading.Length];
                    for (int i = 0; i < _fading.Length; i++)
                    {
                        // The target is read before zeroing; reversing these two steps loses it.
                        _targets[i] = _fading[i].Baseline;
                        if (_fading[i].GetComponent<AudioSource>() == Bed)
                            _targets[i] = GallowBedVolume;
                        _fading[i].SetBaseline(0f);
                    }
                }
                _fadeFrom = Time.time;
                if (Log) Debug.Log($"[EVIL] the old bed fades in: {(_fading != null ? _fading.Length : 0)} source(s) over {FADE_IN:0} s");
            }
            if (_fadeFrom >= 0f && _fading != null)
            {
                float t = Mathf.Clamp01((Time.time - _fadeFrom) / FADE_IN);
                // Smoothstep: t = 0.25 gives 0.156, t = 0.5 gives 0.5.
                float e = t * t * (3f - 2f * t);
                for (int i = 0; i < _fading.Length; i++)
                    if (_fading[i] != null) _fading[i].SetBaseline(_targets[i] * e);
                if (t >= 1f) _fadeFrom = -1f;
            }
        }
    }
}
