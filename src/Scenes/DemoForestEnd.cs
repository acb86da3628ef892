using System.Collections;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The Evil Forest: the audible wall where the demo stops. A pontianak glides around
    /// the player in wide, lazy arcs, shrieking and laughing as she goes; then a ghost's
    /// voice names the demo's end, she laughs her farewell, and the game returns to the
    /// splash screen.
    /// </summary>
    public sealed class DemoForestEnd : MonoBehaviour
    {
        /// <summary>
        /// Seconds of shrieks and laughs before the ghost speaks; a cry that starts near the
        /// deadline still plays out before the voice.
        /// </summary>
        const float LURK_BEFORE_VOICE = 16f;

        /// <summary>
        /// Loads stem1..stemN. A clip that fails to load stays null in the array, and every caller
        /// skips null entries rather than failing.
        /// </summary>
        static AudioClip[] Load(string stem, int n)
        {
            var a = new AudioClip[n];
            for (int i = 0; i < n; i++) a[i] = Resources.Load<AudioClip>($"Audio/SFX/Spirits/{stem}{i + 1}");
            return a;
        }
        public const string GhostLine = "So... you have found your way into the Evil Forest. Here, the demo of Pathway To Miririx ends. If you dare go further... the full version is waiting for you.";

        Transform _player;
        GameObject _spirit;
        AudioSource _cry;
        AudioClip[] _shrieks, _laughs;
        int _nextShriek, _nextLaugh;

        // Wide, lazy loops: the spirit sweeps back and forth in front of the player.
        float _angle, _radius = 8f, _dir = 1f, _swoop;
        const float ARC = 55f;
        bool _hidden;

        public static void Begin(GameObject host) => host.AddComponent<DemoForestEnd>();

        IEnumerator Start()
        {
            // Held until the farewell laugh has finished; OnDestroy also releases it if this
            // component goes away mid-sequence.
            PlayerController.InputLocked = true;
            Speech.SayUrgent("Something holds you where you stand.");
            var pg = GameObject.FindGameObjectWithTag("Player");
            if (pg != null) _player = pg.transform;
            _shrieks = Load("Pontianak_Shriek_", 3);
            _laughs  = Load("Pontianak_Laugh_", 3);

            // The spirit; the cry comes from her mouth.
            _spirit = new GameObject("DemoPontianak");
            MalaySpirits.Pontianak(_spirit);
            var sound = new GameObject("Cry");
            sound.transform.SetParent(_spirit.transform, false);
            sound.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            _cry = sound.AddComponent<AudioSource>();
            _cry.playOnAwake = false; _cry.spatialBlend = 1f;
            _cry.rolloffMode = AudioRolloffMode.Logarithmic;
            _cry.minDistance = 4f; _cry.maxDistance = 45f; _cry.dopplerLevel = 0f;
            // The cry takes the HRTF chain normally, at full output.
            _cry.spatialize = true; _cry.spatializePostEffects = false;
            SpatialSource.Ensure(_cry);
            var bound = sound.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(1f);

            _angle = Random.Range(-ARC, ARC);
            Place();
            Debug.Log("[DEMO] the Evil Forest: a pontianak lurks; the demo ends here");
            // A short beat before she starts moving and crying, so the spoken line is heard first.
            yield return new WaitForSeconds(0.8f);
            StartCoroutine(Lurk());

            // She lurks a while, shrieks alternating with laughs, and only THEN does the
            // ghost speak.
            float until = Time.time + LURK_BEFORE_VOICE;
            bool shriek = true;
            while (Time.time < until)
            {
                // Alternates shriek and laugh, each cycling through its own set in order.
                var noise = shriek ? _shrieks[_nextShriek++ % _shrieks.Length]
                                   : _laughs[_nextLaugh++ % _laughs.Length];
                if (noise != null)
                {
                    _cry.PlayOneShot(noise);
                    Debug.Log($"[DEMO] the pontianak {(shriek ? "shrieks" : "laughs")} ({noise.name})");
                }
                shriek = !shriek;
                // Waits 80% of the clip plus 0.3–1.2 s, so cries can overlap the tail of the
                // previous one. A 2.5 s clip gives a gap of 2.3–3.2 s; a missing clip waits 2 s.
                yield return new WaitForSeconds((noise != null ? noise.length * 0.8f : 2f) + Random.Range(0.3f, 1.2f));
            }

            // The ghost's clip is the speech - subtitle and spoken as one, on its own
            // "Voice" child; spoken text is the fallback when the clip is missing.
            var clip = Resources.Load<AudioClip>("Audio/Voice/Ghost/Demo_End_Ghost");
            // The subtitle stays up for the clip's length, or 12 s when only speech is used.
            Speech.FireSubtitleOnly(GhostLine, true, "", clip != null ? clip.length : 12f);
            float voiceLen = 12f;
            if (clip != null)
            {
                var voiceGo = new GameObject("GhostVoice");
                voiceGo.transform.SetParent(transform, false);
                var v = voiceGo.AddComponent<AudioSource>();
                v.clip = clip; v.spatialBlend = 0f; v.playOnAwake = false;
                var vb = voiceGo.AddComponent<BoundAudioSource>();
                vb.Bus = "Voice"; vb.SetBaseline(1f);
                v.Play();
                voiceLen = clip.length;
                Debug.Log("[DEMO] the ghost speaks: the demo ends");
            }
            else Speech.SayUrgent(GhostLine);
            // The 12 s fallback is only a guess at how long the spoken line takes.
            yield return new WaitForSeconds(voiceLen + 0.15f);

            // Prefers the first laugh; if it is missing, takes the next one in the rotation, which
            // may also be null.
            var farewell = _laughs[0] ?? _laughs[_nextLaugh % _laughs.Length];
            if (farewell != null)
            {
                _cry.PlayOneShot(farewell);
                Debug.Log("[DEMO] the pontianak's last laugh (" + farewell.name + ")");
            }
            yield return new WaitForSeconds((farewell != null ? farewell.length : 2f) + 0.3f);
            PlayerController.InputLocked = false;
            SceneFader.FadeToScene("Splash");
        }

        // The pontianak's restless mind: now and then she vanishes and comes back from a
        // fresh angle, sometimes she swoops close to the listener, otherwise she glides on.
        IEnumerator Lurk()
        {
            // Runs until the spirit is destroyed in OnDestroy; the chances are 25% hide, 25%
            // swoop, 50% glide on.
            while (_spirit != null)
            {
                float mind = Random.value;
                if (mind < 0.25f)
                {
                    // Hidden for a moment, then back at a fresh angle.
                    _hidden = true;
                    _cry.transform.SetParent(transform, true);
                    _spirit.SetActive(false);
                    yield return new WaitForSeconds(Random.Range(0.8f, 1.6f));
                    // The new angle is at least 40° from the old one, so her return is heard as a
                    // jump. Within ±55° such an angle always exists: from 50° she must land below
                    // 10°.
                    float was = _angle;
                    do { _angle = Random.Range(-ARC, ARC); }
                    while (Mathf.Abs(_angle - was) < 40f);
                    _dir = Random.value < 0.5f ? -1f : 1f;
                    // 6–9 m; the swoop depth below depends on it.
                    _radius = Random.Range(6f, 9f);
                    _hidden = false;
                    _spirit.SetActive(true);
                    _cry.transform.SetParent(_spirit.transform, false);
                    _cry.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                    Place();
                    yield return new WaitForSeconds(Random.Range(1.5f, 3f));
                }
                else if (mind < 0.5f)
                {
                    // A near pass at the listener, then away.
                    for (float t = 0f; t < 1.4f; t += Time.deltaTime)
                    {
                        // The swoop rises and falls along half a sine, reaching its peak at 0.7 s.
                        // There it brings her to 3.5 m whatever the radius: at radius 8 the swoop
                        // is 4.5.
                        _swoop = Mathf.Sin(t / 1.4f * Mathf.PI) * (_radius - 3.5f);
                        yield return null;
                    }
                    // The loop can stop short of 1.4 s, so the offset is reset exactly.
                    _swoop = 0f;
                }
                else
                {
                    // Glide on: Update keeps sweeping her while this only waits.
                    yield return new WaitForSeconds(Random.Range(1.5f, 3f));
                }
            }
        }

        // The glide: within ARC either side of the player's forward, facing the listener.
        void Update()
        {
            // While she is hidden her angle is frozen, so she comes back exactly where Lurk placed
            // her.
            if (_spirit == null || _hidden) return;
            // 18°/s: a full 110° sweep from edge to edge takes about 6 s.
            _angle += Time.deltaTime * 18f * _dir;
            if (Mathf.Abs(_angle) > ARC) { _angle = Mathf.Sign(_angle) * ARC; _dir = -_dir; }
            Place();
        }

        void Place()
        {
            if (_player == null || _spirit == null) return;
            float r = _radius - _swoop;
            var fwd = _player.forward; fwd.y = 0f;
            // When the player looks nearly straight up or down, the flattened forward is almost
            // zero, so world forward is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var pos = _player.position + Quaternion.Euler(0f, _angle, 0f) * fwd.normalized * r;
            _spirit.transform.position = pos;
            var face = _player.position - pos; face.y = 0f;
            // If she is at or almost on the player, the facing is left as it was, since
            // LookRotation needs a non-zero vector.
            if (face.sqrMagnitude > 0.01f) _spirit.transform.rotation = Quaternion.LookRotation(face);
        }

        void OnDestroy()
        {
            PlayerController.InputLocked = false;
            if (_spirit != null) Destroy(_spirit);
        }
    }
}
