using System;
using System.Collections;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes {
    /// <summary>
    /// The three-hour clock in the city. The horn sounds two city minutes before the end, and at
    /// three hours an invisible force pulls the player to the castle and the battle begins.
    /// </summary>
    public sealed class CityClock : MonoBehaviour {
        /// <summary>Three city hours, the whole of the brief visit.</summary>
        public const float CITY_HOURS = 3f;

        /// <summary>
        /// Real-time minutes for the three city hours; can be set with <c>-cityminutes n</c>.
        /// </summary>
        public static float RealMinutes = 60f;

        float _start;
        float _length;
        bool _horn;
        bool _gone;

        public static CityClock Instance { get; private set; }

        /// <summary>Minutes of city time so far.</summary>
        public float CityMinutesNow => (Time.time - _start) / _length * CITY_HOURS * 60f;

        void Awake() {
            Instance = this;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-cityminutes");
            // The value after -cityminutes is parsed with the invariant culture, so "0.5" reads
            // the same on every locale. A missing or unparsable value keeps 60.
            if (i >= 0 && i + 1 < args.Length && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float m)) RealMinutes = m;
            _start = Time.time;
            // This is in real seconds. The default gives 3600 s for 180 city minutes, which is 20
            // real seconds per city minute.
            _length = RealMinutes * 60f;
            Debug.Log($"[CITY] the city clock: {CITY_HOURS} city hours in {RealMinutes:0.#} real minutes");
        }

        void Update() {
            float city = CityMinutesNow;
            // The horn sounds at 178 city minutes. The flag makes it fire only once.
            if (!_horn && city >= CITY_HOURS * 60f - 2f) {
                _horn = true;
                var horn = Resources.Load<AudioClip>("Audio/Ambiance/City/City_Horn");
                if (horn != null) {
                    var go = new GameObject("CityHorn");
                    var src = go.AddComponent<AudioSource>();
                    src.clip = horn; src.spatialBlend = 0f; src.playOnAwake = false;
                    var bound = go.AddComponent<Audio.BoundAudioSource>();
                    bound.Bus = "SFX"; bound.SetBaseline(0.9f);
                    src.Play();
                    // The object is destroyed half a second after the clip ends.
                    Destroy(go, horn.length + 0.5f);
                }
                // Two minutes of city time left.
                Speech.FireSubtitleOnly("A horn sounds over the city.", true, "", 3f);
                Debug.Log("[CITY] the horn: two city minutes left");
            }
            // _gone stops a new pull coroutine from starting on every frame after the three hours.
            if (!_gone && city >= CITY_HOURS * 60f) {
                _gone = true;
                Debug.Log("[CITY] three hours: the pull to the castle, the battle for Miririx begins");
                StartCoroutine(Pull());
            }
        }

        IEnumerator Pull() {
            Speech.SayUrgent("An invisible force pulls you, your possessions and your army towards the castle.");
            // This leaves six seconds for the spoken line before the battle starts and the scene
            // fades.
            yield return new WaitForSeconds(6f);
            MiririxBattle.Begin();
            SceneFader.FadeToScene("BattleCastle", null, 0.8f);
        }
    }
}
