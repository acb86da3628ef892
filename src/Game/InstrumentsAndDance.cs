/*
 * Two sound-driven encounters run here. A dying insect swarm is spawned through
 * SwarmDeathFall.Begin. It moves its buzzing voice to a spot beside the player or below itself,
 * allows one Alt-key stamp for a bonus, then plays its dead sound and removes itself. Instruments
 * records whether the music score has been found, and finding it hands over to DragonDance, a
 * single lazily created object. DragonDance plays a lullaby up to three times and reads bars from
 * the music clock. It lurches the dragon at each downbeat and lets the dragon smite unless the
 * player stood centred or landed a spell in that bar.
 */
using System.Collections;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The swarm's death. Within stamping range it falls to one side of the player,
    /// buzzing as it sinks towards the floor, and the window to stamp it runs from
    /// its landing until its hum fades. A stamp in that time with the foot matching
    /// the side it fell is the bonus; the other foot, or a stamp too early, and it
    /// dies without one. Further away it falls where it was, out of reach.
    /// </summary>
    internal sealed class SwarmDeathFall : MonoBehaviour
    {
        /// <summary>
        /// Bonus points awarded for a stamp with the matching foot inside the window.
        /// </summary>
        const int STAMP_BONUS = 20;
        /// <summary>
        /// Length in seconds of the stamp window after landing, before it is divided by
        /// GamePace.Tempo; at tempo 1 the window is 0.75 s, at tempo 1.5 it is 0.5 s.
        /// </summary>
        const float HUSH = 0.75f;
        /// <summary>
        /// Sideways distance in metres from the player to where a near swarm lands, and to where
        /// each foot's stamp sound is placed.
        /// </summary>
        const float SIDE_OFF = 1f;

        /// <summary>
        /// Largest floor distance between swarm and player for which the swarm falls beside the
        /// player and can be stamped.
        /// </summary>
        const float STAMP_RANGE = 3f;

        Transform _player;
        Vector3 _from, _ground;
        /// <summary>
        /// -1 for left, 1 for right, 0 when the swarm fell out of reach; 0 keeps ReadStamp from
        /// ever running.
        /// </summary>
        int _side;
        float _start, _landAt, _hushEnds;
        AudioSource _buzz;
        /// <summary>
        /// _used allows one stamp per fall, whatever its result; _done stops Update once the death
        /// has been scheduled.
        /// </summary>
        bool _used, _done;
        /// <summary>
        /// The Alt key pressed and waiting for release; None when nothing is armed.
        /// </summary>
        KeyCode _armed = KeyCode.None;

        /// <summary>
        /// Only sets fields; Unity calls Start on a later frame, so Start sees from and player
        /// already filled in.
        /// </summary>
        public static void Begin(Vector3 from, Transform player)
        {
            var died = new GameObject("SwarmDeathFall");
            var fall = died.AddComponent<SwarmDeathFall>();
            fall._from = from;
            fall._player = player;
        }

        void Start()
        {
            var dying = SwarmSounds.Pick("Insect_Swarm_Death");
            // Falls back to 1.5 s of falling when no death clip is found, so the timing still
            // works without sound.
            float span = dying != null ? dying.length : 1.5f;

            // Distance on the floor plane only; with no player it is 99, beyond STAMP_RANGE, so
            // the swarm falls out of reach.
            float near = _player != null
                ? new Vector2(_from.x - _player.position.x, _from.z - _player.position.z).magnitude
                : 99f;
            if (near <= STAMP_RANGE)
            {
                _side = Random.value < 0.5f ? -1 : 1;
                var ahead = _player.forward; ahead.y = 0f; ahead.Normalize();
                // Turns the flattened forward a quarter turn to the player's right: facing +z
                // gives +x.
                var right = new Vector3(ahead.z, 0f, -ahead.x);
                // With the player at the origin facing +z, a left fall lands at (-1, y, 0.3).
                _ground = _player.position + right * (_side * SIDE_OFF) + ahead * 0.3f;
            }
            else
            {
                _ground = new Vector3(_from.x, 0f, _from.z);
            }
            // Both cases land 0.1 m above the player's feet, or 0.1 m above zero without a player.
            _ground.y = (_player != null ? _player.position.y : 0f) + 0.1f;

            _start = Time.time;
            _landAt = _start + span;
            // A 1.5 s clip at tempo 1 gives a window from 1.5 s to 2.25 s after Start.
            _hushEnds = _landAt + HUSH / GamePace.Tempo;
            if (dying != null)
            {
                // The buzz source exists only when the clip loaded; Update moves it only when it
                // is not null.
                _buzz = SwarmSounds.Make3D("SwarmDying", _from, transform, 1.5f, 30f);
                _buzz.PlayOneShot(dying);
            }
            Debug.Log($"[SWARM] dying, falls {(_side < 0 ? "left" : _side > 0 ? "right" : "out of reach")}; stamp window {_landAt - _start:0.0}-{_hushEnds - _start:0.0} s");
        }

        void Update()
        {
            if (_done) return;
            // Fall progress from 0 to 1; the 0.1 s floor keeps the division defined if the span is
            // zero.
            float fall = Mathf.Clamp01((Time.time - _start) / Mathf.Max(0.1f, _landAt - _start));
            if (_buzz != null)
                _buzz.transform.position = Vector3.Lerp(_from, _ground, 1f - (1f - fall) * (1f - fall));
            if (_side != 0 && !_used) ReadStamp();

            // Ends the fall without a bonus when the window closes unstamped or after a stamp that
            // earned nothing.
            if (!_done && Time.time >= _hushEnds) DropsDead(0f);
        }

        /// <summary>
        /// A stamp is a press and release of one Alt key with no other key pressed in between; the
        /// release fires it, so the stamp is timed at release.
        /// </summary>
        void ReadStamp()
        {
            if (Input.GetKeyDown(KeyCode.LeftAlt)) { _armed = KeyCode.LeftAlt; return; }
            if (Input.GetKeyDown(KeyCode.RightAlt)) { _armed = KeyCode.RightAlt; return; }
            if (_armed == KeyCode.None) return;
            // Any other key pressed while an Alt is armed cancels the stamp; the Alt press itself
            // never reaches here because its frame returns earlier.
            if (Input.anyKeyDown) { _armed = KeyCode.None; return; }
            if (!Input.GetKeyUp(_armed)) return;

            // Left Alt is the left foot (-1) and Right Alt the right (1), matching the sign of
            // _side.
            int foot = _armed == KeyCode.LeftAlt ? -1 : 1;
            _armed = KeyCode.None;
            // Set before judging, so an early or wrong-footed stamp spends the only chance.
            _used = true;
            var ahead = _player.forward; ahead.y = 0f; ahead.Normalize();
            var right = new Vector3(ahead.z, 0f, -ahead.x);
            // The stamp sound goes where that foot lands at ground height, so a wrong foot is
            // heard on the other side.
            SwarmSounds.PlayAt("Insect_Swarm_Stamp",
                new Vector3(_player.position.x, _ground.y, _player.position.z)
                + right * (foot * SIDE_OFF) + ahead * 0.3f);
            // Half-open window: from landing up to but not including the end of the hush; a stamp
            // before landing is too early.
            bool inTime = Time.time >= _landAt && Time.time < _hushEnds;
            if (inTime && foot == _side)
            {
                Debug.Log("[SWARM] stamped: bonus");
                PlayerStats.AwardBonus("Stamping a fallen swarm", STAMP_BONUS,
                    "Audio/SFX/Bonus_Points_Announcement");
                // The short delay makes the dead sound follow the stamp instead of overlapping it.
                DropsDead(0.12f);
            }
            else
            {
                Debug.Log("[SWARM] stamp " + (inTime ? "with the wrong foot" : "too early") + ": no bonus");
            }
        }

        void DropsDead(float delay)
        {
            // Set first so Update cannot schedule a second death while the coroutine waits.
            _done = true;
            StartCoroutine(DeadAfter(delay));
        }

        IEnumerator DeadAfter(float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            SwarmSounds.PlayAt("Insect_Swarm_Dead", _ground);
            // The object is removed 1.5 s after the dead sound is triggered.
            Destroy(gameObject, 1.5f);
        }
    }

    /// <summary>
    /// Moves its object from From to To over Duration seconds from StartAt on an ease-in curve (f
    /// squared), so it speeds up like a drop; before StartAt it sits at From, afterwards it stays
    /// at To.
    /// </summary>
    internal sealed class SwarmDropMover : MonoBehaviour
    {
        public Vector3 From, To;
        public float StartAt, Duration;

        void Update()
        {
            float f = Mathf.Clamp01((Time.time - StartAt) / Mathf.Max(0.1f, Duration));
            transform.position = Vector3.Lerp(From, To, f * f);
        }
    }

    public static class Instruments
    {
        /// <summary>
        /// Set by Found and cleared by ResetForNewGame; waving and the automatic dance start both
        /// require it.
        /// </summary>
        public static bool HasScore;

        public static void ResetForNewGame() => HasScore = false;

        public static void Found()
        {
            // Announces the find and plays a horn at the camera when both the clip and a main
            // camera exist.
            HasScore = true;
            Speech.SayUrgentSubtitled("You found the music score.",
                "You found the music score. Press I to wave it at a dragon.");
            var horn = Resources.Load<AudioClip>("Audio/SFX/Cave/Score_Horn");
            if (horn != null && Camera.main != null)
                AudioSource.PlayClipAtPoint(horn, Camera.main.transform.position);
            // Starts a dance with the nearest awake dragon at any distance.
            DragonDance.ScoreGathered();
        }
    }

    public sealed class DragonDance : MonoBehaviour
    {
        const float BPM = 110f;
        const int BEATS_PER_BAR = 4;
        /// <summary>
        /// About 0.545 s per beat, so a four-beat bar lasts about 2.18 s.
        /// </summary>
        static readonly float BEAT = 60f / BPM;
        static readonly float BAR = BEAT * 4f;
        // In the 7/4 section (bars 26-29, beats 104-117) the bars alternate three
        // and four beats; after it the music is back in 4/4.
        static readonly int[] SevenDownbeats = { 104, 107, 111, 114 };

        /// <summary>
        /// Beats 104 up to but not including 118 use the downbeats above; bar 26 comes first
        /// because 104 / 4 = 26 and bars count from zero.
        /// </summary>
        const int SEVEN_START = 104, SEVEN_END = 118;

        /// <summary>
        /// Turns music time into a bar number and seconds since its downbeat. At t = 60 s (beat
        /// 110) the search stops at downbeat 107, giving bar 27 and intoBar = 3 beats, about 1.64
        /// s. Beat 120 gives bar 30 from beat 118; beat 50 gives bar 12 from beat 48.
        /// </summary>
        static void BarAt(float t, out int bar, out float intoBar)
        {
            float beat = t / BEAT;
            float start;
            if (beat < SEVEN_START) { bar = Mathf.FloorToInt(beat / 4f); start = bar * 4; }
            else if (beat < SEVEN_END)
            {
                // Searches back from the last downbeat; it stops by index 0 because beat is at
                // least 104 here.
                int i = SevenDownbeats.Length - 1;
                while (beat < SevenDownbeats[i]) i--;
                bar = 26 + i; start = SevenDownbeats[i];
            }
            else
            {
                int over = Mathf.FloorToInt((beat - SEVEN_END) / 4f);
                bar = 26 + SevenDownbeats.Length + over; start = SEVEN_END + over * 4;
            }
            intoBar = (beat - start) * BEAT;
        }

        const string MUSIC = "Audio/Music/Dragon_Lullaby_Dance";
        const int PLAYS = 3;
        const float LAST_PLAY_PITCH = 0.96f;

        const float MUSIC_VOLUME = 0.9f;
        const float BEGIN_RANGE = 15f;
        // How far into the bar the dragon smites: a beat and a half in Full pace, two beats otherwise.
        static float Window => (GamePace.Current == GamePace.Level.Full ? 1.5f : 2f) * BEAT;
        const float CENTRE_HALF_WIDTH = 1.5f;
        const float CENTRE_MIN = 2.5f, CENTRE_MAX = 13f;
        /// <summary>
        /// Read once; passing -dancecentred on the command line counts the player as centred in
        /// every check.
        /// </summary>
        static readonly bool AlwaysCentred = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-dancecentred") >= 0;
        const float FACING_CONE = 35f;
        const float DANCE_DISTANCE = 6f;
        const float LURCH_SECONDS = 0.55f;
        const float RUSH_SPEED = 10f;
        const float STEP_WAVE_DELAY = 0.2f;

        static DragonDance _instance;

        Dragon _dragon;
        AudioSource _music;
        BoundAudioSource _bound;
        Transform _player;
        AudioClip _centredCue;
        /// <summary>
        /// Floor-plane unit vector from the dragon towards the player, fixed when the dance begins;
        /// lurches and centring are measured along it.
        /// </summary>
        Vector3 _axis;
        int _lastBar = -1;
        float _lastTime;
        int _plays;
        int _side = 1;
        bool _centredThisBar, _smoteThisBar, _wavedThisBar;
        bool _finalKill, _ending;
        bool _freeBar;   // the dragon smote in the last bar, so it spares this one

        public static void ScoreGathered()
        {
            Ensure();
            var d = _instance.NearestAwake(float.MaxValue);
            if (d != null) _instance.Begin(d);
        }

        public static void WaveScore()
        {
            if (!Instruments.HasScore) { Speech.Say("You have no music score."); return; }
            Ensure();
            _instance.Wave();
        }

        /// <summary>
        /// Creates the single DragonDance object on first use; later calls reuse it.
        /// </summary>
        static void Ensure()
        {
            if (_instance != null) return;
            _instance = new GameObject("DragonDance").AddComponent<DragonDance>();
        }

        void Awake()
        {
            _centredCue = MakeCentredCue();
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) _player = p.transform;
        }

        /// <summary>
        /// Nearest awake, living dragon by floor distance, strictly closer than range; null without
        /// a player or a match.
        /// </summary>
        Dragon NearestAwake(float range)
        {
            if (_player == null) return null;
            Dragon best = null;
            float bestDist = range;
            foreach (var d in Object.FindObjectsByType<Dragon>(FindObjectsSortMode.None))
            {
                if (d.IsDead || d.Asleep) continue;
                var offset = d.transform.position - _player.position; offset.y = 0f;
                if (offset.magnitude < bestDist) { bestDist = offset.magnitude; best = d; }
            }
            return best;
        }

        void Begin(Dragon d)
        {
            var clip = Resources.Load<AudioClip>(MUSIC);
            // Leaves the dance unstarted, so Update tries again each frame while the score is
            // held.
            if (clip == null || _player == null)
            {
                Debug.LogWarning("[DANCE] music or player missing");
                return;
            }
            _dragon = d;
            _dragon.InDance = true;
            var toDragon = _player.position - d.transform.position; toDragon.y = 0f;
            // Within 0.1 m of the dragon the dragon's forward is used instead of a near-zero
            // direction.
            _axis = toDragon.sqrMagnitude > 0.01f ? toDragon.normalized : d.transform.forward;
            _plays = 0;
            _lastBar = -1;
            _lastTime = 0f;
            _finalKill = false;
            _ending = false;

            var go = new GameObject("DanceMusic");
            go.transform.SetParent(transform, false);
            _music = go.AddComponent<AudioSource>();
            _music.clip = clip;
            _music.loop = true;
            _music.spatialBlend = 0f;
            _music.volume = MUSIC_VOLUME;
            _bound = go.AddComponent<BoundAudioSource>();
            _bound.Bus = "Music";
            // Volume is driven through the Music bus baseline, which FadeOut later lowers.
            _bound.SetBaseline(MUSIC_VOLUME);
            _music.Play();
            Debug.Log($"[DANCE] begins, window {Window:0.00} s, bar {BAR:0.00} s");
        }

        void Update()
        {
            if (_dragon == null || _music == null)
            {
                // With no dance running, holding the score starts one once an awake dragon comes
                // within BEGIN_RANGE; _ending blocks this while old music fades.
                if (Instruments.HasScore && !_ending)
                {
                    var dragon = NearestAwake(BEGIN_RANGE);
                    if (dragon != null) Begin(dragon);
                }
                return;
            }
            if (_dragon.IsDead || _dragon.Asleep) { Finish(); return; }
            if (_ending || _finalKill || _player == null) return;

            // Holding Control lets the arrow keys be pressed without scheduling a wave.
            bool guarded = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!guarded)
            {
                bool left = Input.GetKeyDown(KeyCode.LeftArrow);
                bool right = Input.GetKeyDown(KeyCode.RightArrow);
                if (left || right || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
                {
                    // Each step schedules a quiet wave STEP_WAVE_DELAY later; another step before
                    // it fires pushes the time back and replaces the eye.
                    _stepWaveAt = Time.time + STEP_WAVE_DELAY;
                    _stepWaveEye = left ? -1 : right ? 1 : 0;
                }
            }
            if (_stepWaveAt > 0 && Time.time >= _stepWaveAt)
            {
                _stepWaveAt = -1;
                Wave(true, _stepWaveEye);
            }

            float t = _music.time;
            // Clip time jumping back by more than a second means the loop wrapped, counted as a
            // new play.
            if (t + 1f < _lastTime)
            {
                _plays++;
                Debug.Log($"[DANCE] play {_plays + 1} of {PLAYS}");
                // On the third play the pitch drops and looping stops, so the clip ends after this
                // pass.
                if (_plays == PLAYS - 1) { _music.pitch = LAST_PLAY_PITCH; _music.loop = false; }
            }
            _lastTime = t;

            // In the last play, with under one bar of clip left, the dragon kills unless already
            // falling over.
            if (_plays == PLAYS - 1 && !_finalKill && !_dragon.FallingOver && t >= _music.clip.length - BAR)
            {
                _finalKill = true;
                Debug.Log("[DANCE] out of time: the dragon kills");
                _dragon.DanceKill();
                return;
            }

            BarAt(t, out int bar, out float intoBar);
            if (bar != _lastBar)
            {
                _lastBar = bar;
                if (t >= SEVEN_START * BEAT && t < SEVEN_END * BEAT)
                    Debug.Log($"[DANCE] downbeat in the 7/4 at {t:0.00} s");
                // Per-bar flags reset at each downbeat, but _freeBar carries a smite from the
                // previous bar so smites never come in consecutive bars; the dragon lurches only
                // when not busy.
                _centredThisBar = _wavedThisBar = false;
                _smoteThisBar = _freeBar;
                _freeBar = false;
                if (!_dragon.DanceBusy) Lurch();
            }

            if (!_centredThisBar && IsCentred())
            {
                _centredThisBar = true;
                if (_centredCue != null)
                    AudioSource.PlayClipAtPoint(_centredCue, _player.position);
                Speech.FireSubtitleOnly("Centred.", false, "", 1f);
            }

            // The smite comes once the bar passes Window, unless the player was centred at any
            // moment of this bar, a spell landed, or the dragon is busy or falling.
            if (!_centredThisBar && !_smoteThisBar && intoBar >= Window
                && !_dragon.DanceBusy && !_dragon.FallingOver)
            {
                _smoteThisBar = true;
                _freeBar = true;
                _dragon.DanceSmite();
            }
        }

        void Lurch()
        {
            if (_dragon.FallingOver) return;
            var sideways = Vector3.Cross(Vector3.up, _axis);
            // A 70% chance to switch sides each bar.
            _side = Random.value < 0.7f ? -_side : _side;     // sometimes the same side
            float step = GamePace.Current == GamePace.Level.Full
                ? Random.Range(2.2f, 2.9f) : Random.Range(3.0f, 4.5f);
            Vector3 to = LurchPoint(sideways * (_side * step));
            // If cave clamping left the target under 60% of a step to the chosen side of the
            // player, the other side is used, even if it too is clamped.
            if (Vector3.Dot(to - _player.position, sideways) * _side < step * 0.6f)
            {
                _side = -_side;
                to = LurchPoint(sideways * (_side * step));
            }
            to.y = _dragon.transform.position.y;
            float dist = Vector3.Distance(_dragon.transform.position, to);
            // At least LURCH_SECONDS, longer for far moves: an 8 m lurch takes 0.8 s at
            // RUSH_SPEED.
            _dragon.DanceLurch(to, _axis, Mathf.Max(LURCH_SECONDS, dist / RUSH_SPEED));
        }

        Vector3 LurchPoint(Vector3 sideways)
        {
            // DANCE_DISTANCE back from the player along the axis towards the dragon's side, then
            // clamped to z 6..175 and to 3 m inside the cave half-width, never below zero.
            var p = _player.position - _axis * DANCE_DISTANCE + sideways;
            p.z = Mathf.Clamp(p.z, 6f, 175f);
            float edge = Mathf.Max(CaveController.CaveHalfWidth(p.z) - 3f, 0f);
            p.x = Mathf.Clamp(p.x, -edge, edge);
            return p;
        }

        bool IsCentred()
        {
            // Otherwise centred means 2.5 to 13 m from the dragon along the axis, within 1.5 m of
            // it sideways, and facing within 35 degrees of the dragon.
            if (AlwaysCentred) return true;
            var offset = _player.position - _dragon.transform.position; offset.y = 0f;
            float ahead = Vector3.Dot(offset, _axis);
            float sideways = Vector3.Dot(offset, Vector3.Cross(Vector3.up, _axis));
            if (ahead < CENTRE_MIN || ahead > CENTRE_MAX || Mathf.Abs(sideways) > CENTRE_HALF_WIDTH) return false;
            var facing = _player.forward; facing.y = 0f;
            return Vector3.Angle(facing, -offset) <= FACING_CONE;
        }

        /// <summary>
        /// Starts at right, so the first alternating wave uses the left eye.
        /// </summary>
        int _lastEye = 1;

        // Without an eye given, the waves alternate between the eyes.
        void Wave(bool quietIfOffLine = false, int eye = 0)
        {
            // No dance yet: start one with the nearest dragon in range.
            if (_dragon == null || _music == null)
            {
                var dragon = NearestAwake(BEGIN_RANGE);
                if (dragon != null) Begin(dragon);
                else Speech.Say("No dragon is near enough.");
                return;
            }

            // The avatar waves even when the wave then misses or nothing is left to cast.
            PlayerAvatar.WaveScore();

            // Once the spell has landed there is nothing left to wave for.
            if (_dragon.FallingOver || _dragon.AllSpellsLanded) return;

            // Left and Right arrow pick the eye; Up and Down, and the wave key,
            // keep the alternation.
            int which = eye != 0 ? eye : -_lastEye;
            _lastEye = which;
            string eyeName = which < 0 ? "left" : "right";

            if (!IsCentred())
            {
                // Misses play the eye sound with ring 0; a step-triggered wave skips the subtitle.
                _dragon.EyeSound(which, 0);
                Debug.Log($"[DANCE] waved, not centred: missed the {eyeName} eye");
                if (!quietIfOffLine) Speech.FireSubtitleOnly("The dragon is not centred.", false, "", 1.5f);
                return;
            }

            // One spell per bar; a second wave in the same bar misses.
            if (_wavedThisBar)
            {
                _dragon.EyeSound(which, 0);
                Debug.Log($"[DANCE] waved again this bar: missed the {eyeName} eye");
                return;
            }

            _wavedThisBar = true;
            // A landed spell also spares the player this bar's smite.
            _smoteThisBar = true;
            int ring = _dragon.DanceYawn();
            _dragon.EyeSound(which, ring);
            Debug.Log($"[DANCE] spell lands on the {eyeName} eye, ring and yawn {ring}");
            Speech.FireSubtitleOnly("The dragon's " + eyeName + " eye droops.", false, "", 2f);
        }

        void Finish()
        {
            // Lets the fade run once; FadeOut clears _ending so a new dance can begin.
            if (_ending) return;
            _ending = true;
            Debug.Log("[DANCE] ends");
            if (_dragon != null) _dragon.InDance = false;
            StartCoroutine(FadeOut());
        }

        IEnumerator FadeOut()
        {
            // On unscaled time, so the fade runs even while the game clock is stopped.
            for (float v = 1f; v > 0f; v -= Time.unscaledDeltaTime / 1.5f)
            {
                // Lowers the bus baseline from full to silent over 1.5 s.
                if (_bound != null) _bound.SetBaseline(MUSIC_VOLUME * v);
                yield return null;
            }
            if (_music != null) Destroy(_music.gameObject);
            // Clearing these returns Update to its no-dance branch.
            _music = null; _bound = null; _dragon = null; _ending = false;
        }

        static AudioClip MakeCentredCue()
        {
            // A short decaying 880 Hz ping (5529.203 rad/s).
            const int N = 9702; // 220 ms
            // 9702 mono samples at 44100 Hz.
            var data = new float[N];
            for (int i = 0; i < N; i++)
            {
                float t = i / 44100f;
                // Peak 0.25, decaying at 16 per second to about 3% by the last sample.
                data[i] = Mathf.Sin(5529.203f * t) * Mathf.Exp(-t * 16f) * 0.25f;
            }
            var clip = AudioClip.Create("Dance_Centred_Synth", N, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
        int _stepWaveEye = 0; // the eye picked by the last step
        /// <summary>
        /// -1 means no wave is pending.
        /// </summary>
        float _stepWaveAt = -1f; // when the wave that follows a step is due
    }
}
