/*
 * Plays occasional insect sounds at random spots above and around the player, picking each one
 * from a pool of clips loaded once in Start. Start fills the pool and schedules the first call,
 * and Update waits for that time and then sets the next. A call is skipped in winter or when no
 * object tagged Player exists. Each call builds a short-lived GameObject with a 3D audio source on
 * the Environment bus and a BuzzDrift that carries it sideways. That object is destroyed shortly
 * after its clip ends.
 */
using System;
using System.Collections.Generic;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Insects working the trees overhead, so the forest has some life between
    /// the things you fight.
    ///
    /// Up in the canopy, 8-18m off, drifting while they sound. Silent in
    /// winter.
    /// </summary>
    public sealed class CanopyBuzz : MonoBehaviour
    {
        // Gap between calls, picked afresh each time
        private const float GAP_MIN = 10f, GAP_MAX = 24f;
        private const float VOLUME = 0.32f;

        private readonly List<AudioClip> _clips = new List<AudioClip>();
        private float _nextAt;
        private Transform _player;

        private void Start()
        {
            for (int i = 1; i <= 4; i++)
            {
                AudioClip c = Resources.Load<AudioClip>(
                    $"Audio/Ambiance/CaveInsects/Insect_Hum_{i}");
                if (c != null)
                {
                    _clips.Add(c);
                }
            }
            AudioClip wing = Resources.Load<AudioClip>(
                "Audio/SFX/Canopy/Insect_Swarm_Fly_Away_1");
            if (wing != null)
            {
                _clips.Add(wing);
            }
            // The first call comes 5-12s in, sooner than the regular 10-24s gap.
            _nextAt = Time.time + UnityEngine.Random.Range(5f, 12f);
            Debug.Log($"[CANOPY] insect buzz: {_clips.Count} sound(s)");
        }

        private void Update()
        {
            // With no clips loaded the component stays idle for good, since only Start fills the
            // list.
            if (_clips.Count == 0 || Time.time < _nextAt)
            {
                return;
            }
            // Rescheduling comes before the winter and player checks, so a skipped call still
            // waits a full gap instead of retrying every frame.
            _nextAt = Time.time + UnityEngine.Random.Range(GAP_MIN, GAP_MAX);
            if (ForestWeather.Now == ForestWeather.Kind.Winter)
            {
                return;
            }
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null)
                {
                    return;
                }
                _player = go.transform;
            }
            var clip = _clips[UnityEngine.Random.Range(0, _clips.Count)];
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float d = UnityEngine.Random.Range(8f, 18f);
            // The point lies 8-18m from the player horizontally and 6.5-9m above them; for
            // example, angle 0 at 10m puts it 10m along +x.
            var pos = _player.position + new Vector3(Mathf.Cos(a) * d,
                UnityEngine.Random.Range(6.5f, 9f), Mathf.Sin(a) * d);
            var src = new GameObject("CanopyBuzz") { transform = { position = pos } };
            var asrc = src.AddComponent<AudioSource>();
            asrc.clip = clip;
            asrc.playOnAwake = false;
            asrc.spatialBlend = 1f;
            asrc.rolloffMode = AudioRolloffMode.Logarithmic;
            asrc.minDistance = 3f;
            asrc.maxDistance = 35f;
            asrc.dopplerLevel = 0f;
            asrc.spatialize = true;
            asrc.spatializePostEffects = false;
            SpatialSource.Ensure(asrc);
            var bound = src.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(VOLUME);
            // It moves while it's sounding: a caller that never changes
            // position reads as a fixture, not a thing in the air
            var drift = src.AddComponent<BuzzDrift>();
            drift.Velocity = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f,
                UnityEngine.Random.Range(-1f, 1f)).normalized * UnityEngine.Random.Range(0.6f, 1.4f);
            asrc.Play();
            // Destroying the object 0.3s after the clip's length also removes its source and
            // drift.
            Destroy(src, clip.length + 0.3f);
        }
    }

    internal sealed class BuzzDrift : MonoBehaviour
    {
        public Vector3 Velocity;

        /// <summary>
        /// Velocity is in units per second, so the drift does not depend on frame rate.
        /// </summary>
        private void Update() => transform.position += Velocity * Time.deltaTime;
    }
}
