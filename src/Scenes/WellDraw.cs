/*
 * Gives the player a bucket of water on walking within 2.8 m of the well, measured flat, then
 * rests the well for 60 s. Only the frame of entering range counts, so standing by the well gives
 * nothing more. Entering during the rest speaks a notice instead.
 */
using System.Collections;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes {
    public sealed class WellDraw : MonoBehaviour {
        public string Line;

        const float REACH = 2.8f;
        const float REST = 60f; // seconds before the well can be drawn from again

        /// <summary>
        /// Time.time from which drawing is allowed; at zero, the first visit draws at once.
        /// </summary>
        float _ready;
        bool _inside;
        Transform _player;
        AudioSource _src;

        void Start() {
            _src = PlaceSound.Make(transform, "WellSound", transform.position + Vector3.up * 1.2f, 1.5f, 25f, "SFX", 0.8f);
        }

        void Update() {
            // Looks for the player every frame until found, then caches the transform.
            if (_player == null) {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null) return;
                _player = go.transform;
            }
            var d = _player.position - transform.position;
            d.y = 0f;
            bool near = d.magnitude < REACH;
            if (near && !_inside) {
                if (Time.time >= _ready) StartCoroutine(Draw());
                else Say("The bucket is still dripping. Give the well a moment.");
            }
            _inside = near;
        }

        IEnumerator Draw() {
            // Set first, so re-entering during the 1.5 s sequence counts as resting.
            _ready = Time.time + REST;
            var rope = Resources.Load<AudioClip>("Audio/Ambiance/Battle/Harbour_Rope");
            // The integer Range excludes 4, so this picks splash 1, 2 or 3.
            var splash = Resources.Load<AudioClip>("Audio/SFX/Village/Quake_Splash_" + UnityEngine.Random.Range(1, 4));
            if (_src != null && rope != null) _src.PlayOneShot(rope, 0.7f);
            yield return new WaitForSeconds(0.9f);
            if (_src != null && splash != null) _src.PlayOneShot(splash, 0.5f);
            yield return new WaitForSeconds(0.6f);
            // Water is added only after both waits; destroying the object meanwhile stops the
            // coroutine, and nothing is added.
            Supplies.Add("water", 1);
            Say($"You draw a bucket of water. Water {Supplies.Count("water")}.");
            Debug.Log($"[CITY] water drawn at {Line}: {Supplies.Count("water")}");
        }

        static void Say(string line) {
            // Shown as a subtitle and spoken at once.
            Speech.FireSubtitleOnly(line, true, "", 0f);
            Speech.SayUrgentForced(line);
        }
    }
}
