using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // Sways a monster's voice from side to side across the player's line of
    // hearing while it is at a distance, holding it centred up close and
    // while an attack is telegraphed. Also plays the monster's footsteps
    // while it hunts.
    internal sealed class RoarDodge : MonoBehaviour
    {
        public Transform Voice;
        public System.Func<bool> Hunting;
        public System.Func<bool> Telegraphing;
        public string FootstepPath; // Resources prefix "path_1/_2/_3", played from Voice
        const float STRIDE = 1.2f, STEP_VOLUME = .7f;
        AudioSource _steps;
        AudioClip[] _stepClips;
        Vector3 _lastStepAt;
        int _lastStep = -1;
        public float RoarSeconds = 2.6f;
        public float Plant = 3f, Full = 6f;
        const float MIN_SWING = 1.5f, MAX_SWING = 5f;
        static readonly Vector3 Home = new Vector3(0f, 1.5f, 0f);
        Transform _player;
        float _t0;

        void Start()
        {
            // A random phase of up to 10 s keeps several monsters from swaying in step.
            _t0 = Time.time + UnityEngine.Random.Range(0f, 10f);
            if (string.IsNullOrEmpty(FootstepPath)) return;
            var clips = new List<AudioClip>();
            // Loads _1, _2 and so on until the first missing number. A gap in the numbering ends
            // the set.
            for (int i = 1; ; i++)
            {
                var c = Resources.Load<AudioClip>($"{FootstepPath}_{i}");
                if (c == null) break;
                clips.Add(c);
            }
            _stepClips = clips.ToArray();
            // Without clips or a voice, _steps stays null and TickSteps does nothing.
            if (_stepClips.Length == 0 || Voice == null) return;
            // Footsteps ride under the voice, so they move with it.
            var go = new GameObject("Footsteps");
            go.transform.SetParent(Voice, false);
            // Sits 1.3 m below the voice's 1.5 m, so about 0.2 m above the body.
            go.transform.localPosition = new Vector3(0f, -1.3f, 0f);
            _steps = go.AddComponent<AudioSource>();
            _steps.spatialBlend = 1f;
            _steps.rolloffMode = AudioRolloffMode.Logarithmic;
            _steps.minDistance = 2f; _steps.maxDistance = 30f;
            _steps.playOnAwake = false;
            _steps.dopplerLevel = 0f;
            _steps.volume = STEP_VOLUME;
            _steps.spatialize = true; _steps.spatializePostEffects = false;
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(STEP_VOLUME);
            PathwayToMiririx.Audio.SpatialSource.Ensure(_steps);
            _lastStepAt = transform.position;
        }

        void TickSteps()
        {
            if (_steps == null) return;
            var delta = transform.position - _lastStepAt; delta.y = 0f;
            if (delta.magnitude < STRIDE) return;
            // The stride resets before the hunting check, so ground covered while guarding never
            // banks a step.
            _lastStepAt = transform.position;
            if (Hunting == null || !Hunting()) return;  // guarding does not pace
            int i = UnityEngine.Random.Range(0, _stepClips.Length);
            // Steps to the next clip so the same one never plays twice in a row.
            if (_stepClips.Length > 1 && i == _lastStep) i = (i + 1) % _stepClips.Length;
            _lastStep = i;
            _steps.pitch = UnityEngine.Random.Range(.95f, 1.05f);
            _steps.PlayOneShot(_stepClips[i]);
        }

        void LateUpdate()
        {
            if (Voice == null) return;
            TickSteps();
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null) return;
                // Cached once found. Until then the lookup is retried every frame.
                _player = go.transform;
            }
            var toPlayer = _player.position - transform.position; toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            // This avoids dividing by zero when the player stands on the monster.
            if (dist < 0.01f) { Voice.localPosition = Home; return; }
            // The sway grows with distance: none at Plant, full from Full out.
            var side = new Vector3(-toPlayer.z, 0f, toPlayer.x) / dist;
            // With Plant 6 and Full 10, the cap at 8 m is 2.4 × 0.5 = 1.2 m, and at 20 m it is 5
            // m.
            float cap = Mathf.Clamp(.3f * dist, MIN_SWING, MAX_SWING)
                      * Mathf.Clamp01((dist - Plant) / (Full - Plant));
            // No sway while an attack is telegraphed.
            if (Telegraphing != null && Telegraphing()) cap = 0f;
            // Each half sine, one pass to a side, lasts RoarSeconds, but never less than 0.5 s.
            float swing = Mathf.Sin((Time.time - _t0) * Mathf.PI / Mathf.Max(.5f, RoarSeconds));
            // The voice sits at head height, offset sideways from the body.
            Voice.position = transform.position + Vector3.up * Home.y + side * (cap * swing);
        }
    }
}
