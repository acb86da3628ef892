using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Three homes, three toyol gangs of three. Coming near a home, its gang comes out with
    /// a song that circles round you and makes mischief. Nine in all; each mischief costs
    /// 50 points and energy, and netting the last of all nine lands a 1400 bonus.
    /// </summary>
    public sealed class ToyolBand : MonoBehaviour
    {
        private const int GANGS = 3;
        /// <summary>
        /// Three gangs of three make the nine. OnNetted sums the Left of every gang, so changing
        /// these changes when the bonus lands.
        /// </summary>
        private const int GANG_SIZE = 3;
        // Long enough between outings to roam the forest without tripping into one.
        // First gap two to three and a half minutes; then two and a half to four and a half between.
        private const float FIRST_MIN = 120f, FIRST_MAX = 210f;
        private const float GAP_MIN = 150f, GAP_MAX = 270f;
        private const float OUTING = 90f;                    // they give up after this
        public const int MISCHIEF_POINTS = 50;
        public const int ALL_NINE_BONUS = 1400;
        public const float HOME_RADIUS = 14f;                // they come when you are this near their home
        /// <summary>
        /// Pranksters appear between this and 18 from the player.
        /// </summary>
        private const float SPAWN_MIN_DIST = 12f;            // ...and come out at least that far from you

        private sealed class Gang
        {
            public Vector3 Home;
            public int Left = GANG_SIZE;
            public float NextAt;
        }
        private readonly List<Gang> _gangs = new List<Gang>();
        private Gang _out;
        private float _outUntil;
        private readonly List<ToyolPrankster> _band = new List<ToyolPrankster>();
        private Transform _player;
        private AudioSource _song;
        private float _songAngle;
        private bool _allDone;

        private void Start()
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) _player = p.transform;
            // "-toyolsoon" puts every home at the centre and the first outing about 8 seconds
            // after start.
            bool soon = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-toyolsoon") >= 0;
            // Each home lies halfway to a village house; without one, they are spread round a circle.
            var houses = PathwayToMiririx.Audio.ForestPresences.VillageSites();
            for (int i = 0; i < GANGS; i++)
            {
                Vector3 home;
                // The home is the site scaled halfway towards the world origin. A house at (40, 0,
                // 20) gives a home at (20, 0, 10).
                if (i < houses.Count) home = houses[i] * 0.5f;   // halfway in, their grounds
                else
                {
                    // i * 120 + 60 gives 60, 180 and 300 degrees, on a circle of radius 30.
                    float a = (i * 120f + 60f) * Mathf.Deg2Rad;
                    home = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 30f;
                }
                home.y = 0f;
                if (soon) home = Vector3.zero;                   // homes at the centre, out soon
                _gangs.Add(new Gang { Home = home, NextAt = Time.time + (soon ? 8f : Random.Range(FIRST_MIN, FIRST_MAX)) });
                Debug.Log($"[TOYOL] home {i + 1} at ({home.x:0}, {home.z:0})");
            }
        }

        /// <summary>
        /// Read once. With "-onlytoyols", every other live enemy is destroyed each frame.
        /// </summary>
        private static readonly bool OnlyToyols = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-onlytoyols") >= 0;

        private void Update()
        {
            if (_player == null || _allDone) return;
            if (OnlyToyols)
                foreach (var e in new List<ForestEnemyBase>(ForestEnemyBase.Live))
                    if (e != null && !(e is ToyolPrankster)) Destroy(e.gameObject);
            // Drops pranksters Unity has already destroyed.
            _band.RemoveAll(t => t == null);

            if (_out != null)
            {
                // They give up when time runs out or you leave their home; the song circles round you.
                bool far = Flat(_player.position - _out.Home).magnitude > 26f;
                if (_band.Count > 0 && (Time.time > _outUntil || far))
                {
                    foreach (var t in _band) t.Vanish(false);
                    _band.Clear();
                    Debug.Log(far ? "[TOYOL] you leave their home; the gang lets you go" : "[TOYOL] the gang slips away");
                }
                if (_song != null && _band.Count > 0)
                {
                    float t = Time.time;
                    // The turn rate swings up to 125 degrees per second either way. The radius
                    // runs from 2.7 to 6.3 and the height from 0.8 to 1.8.
                    _songAngle += Time.deltaTime * (90f * Mathf.Sin(t * 0.37f) + 35f * Mathf.Sin(t * 1.1f));
                    float dist = 4.5f + 1.8f * Mathf.Sin(t * 0.6f);
                    float a = _songAngle * Mathf.Deg2Rad;
                    _song.transform.position = _player.position
                        + new Vector3(Mathf.Sin(a) * dist, 1.3f + 0.5f * Mathf.Sin(t * 1.7f), Mathf.Cos(a) * dist);
                }
                // The outing ends and the next gap is set once the band is empty, whether they
                // were netted, timed out or left behind.
                if (_band.Count == 0) EndOuting();
                return;
            }

            // These only stop a new outing from starting; one already under way carries on above.
            if (PlayerStats.IsDying || PlayerController.InputLocked || PlayerController.PlayerIsDown || ForestEnemyBase.VillageClear)
                return;
            foreach (var g in _gangs)
            {
                // Only one gang is out at a time. The first gang in list order that is due and
                // near wins.
                if (g.Left <= 0 || Time.time < g.NextAt) continue;
                if (Flat(_player.position - g.Home).magnitude > HOME_RADIUS) continue;   // only on their patch
                BeginOuting(g);
                return;
            }
        }

        private static Vector3 Flat(Vector3 p) => new Vector3(p.x, 0f, p.z);

        private void BeginOuting(Gang g)
        {
            _out = g;
            float bearing = Random.Range(0f, 360f);
            // Only the survivors come out, so a gang returns smaller. They are spaced 120 degrees
            // apart, give or take 25.
            for (int i = 0; i < g.Left; i++)
            {
                float a = (bearing + i * (360f / GANGS) + Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
                float d = Random.Range(SPAWN_MIN_DIST, 18f);
                var go = new GameObject($"Toyol_{_gangs.IndexOf(g) + 1}_{i}");
                go.transform.SetParent(transform);
                Vector3 at = _player.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * d;
                // Placed at y = 0, whatever the player's height.
                go.transform.position = new Vector3(at.x, 0f, at.z);
                var t = go.AddComponent<ToyolPrankster>();
                t.Index = i;
                _band.Add(t);
            }
            _outUntil = Time.time + OUTING;
            // The band's song, travelling round you.
            var songClip = Resources.Load<AudioClip>("Audio/Enemies/Toyol/Toyol_Song");
            if (songClip != null)
            {
                // The song object is not parented to this component, so OnDestroy removes it.
                var song = new GameObject("ToyolSong");
                _song = song.AddComponent<AudioSource>();
                _song.clip = songClip;
                _song.loop = true;
                _song.playOnAwake = false;
                _song.spatialBlend = 1f;
                _song.rolloffMode = AudioRolloffMode.Logarithmic;
                _song.minDistance = 5f; _song.maxDistance = 45f;
                _song.dopplerLevel = 0f;
                _song.spatialize = true; _song.spatializePostEffects = false;
                Audio.SpatialSource.Ensure(_song);
                var b = song.AddComponent<BoundAudioSource>();
                b.Bus = "SFX"; b.SetBaseline(0.9f);
                _song.Play();
            }
            string who = g.Left == 1 ? "One toyol comes" : g.Left == 2 ? "Two toyols come" : $"Three toyols come";
            Speech.SayUrgentSubtitled("Toyols!", who + " out of their home to make mischief.");
            Debug.Log($"[TOYOL] gang {_gangs.IndexOf(g) + 1} comes out, {g.Left} strong " +
                      $"(song {(songClip != null ? "on" : "missing: chitters")})");
        }

        private void EndOuting()
        {
            if (_song != null) Destroy(_song.gameObject);
            _song = null;
            // The gap counts from the end of the outing, not from its start.
            if (_out != null) _out.NextAt = Time.time + Random.Range(GAP_MIN, GAP_MAX);
            _out = null;
        }

        /// <summary>A toyol was dragged off; returns true once the last of all nine is gone.</summary>
        public bool OnNetted(Vector3 at)
        {
            if (_out == null) return false;
            // Clamped so that an extra net never drives a gang negative.
            _out.Left = Mathf.Max(0, _out.Left - 1);
            int left = 0;
            foreach (var g in _gangs) left += g.Left;
            // Counted across every gang, so the bonus comes only once all nine are caught.
            // _allDone then stops Update for good.
            if (left == 0)
            {
                _allDone = true;
                Protagonist.Score += ALL_NINE_BONUS;
                ForestQuests.Complete("the toyols", 0);
                // The last one goes with its own shout, and the caption stays on screen
                // while it fades.
                string msg = $"The last toyol shrieks as it fades into smoke: all nine vanquished! Plus {400}, and a bonus of {ALL_NINE_BONUS} points. Score {Protagonist.Score}.";
                var last = Resources.Load<AudioClip>("Audio/Enemies/Toyol/Toyol_Last_Shout");
                if (last != null)
                {
                    var go = new GameObject("ToyolLastShout");
                    go.transform.position = at + Vector3.up * 0.8f;
                    var src = go.AddComponent<AudioSource>();
                    src.clip = last; src.spatialBlend = 1f;
                    src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = 4f; src.maxDistance = 40f;
                    src.dopplerLevel = 0f; src.spatialize = true; src.spatializePostEffects = false;
                    Audio.SpatialSource.Ensure(src);
                    var bound = go.AddComponent<BoundAudioSource>();
                    bound.Bus = "Voice"; bound.SetBaseline(1f);
                    src.Play();
                    Destroy(go, last.length + 0.5f);
                    // caption only, held as long as the shout
                    Accessibility.Speech.FireSubtitleOnly(msg, true, "", last.length);
                }
                else Speech.SayUrgentSubtitled("All nine toyols are gone.", msg);
                Debug.Log($"[TOYOL] all nine vanquished: +{ALL_NINE_BONUS} (the last one shouts it" +
                          $"{(last == null ? ": clip missing" : "")})");
                return true;
            }
            // This gang is empty while others still have toyols.
            if (_out.Left == 0)
            {
                Speech.SayUrgentSubtitled("The toyol gang is gone.",
                    $"This toyol gang is gone. {left} toyols left in the forest.");
                Debug.Log($"[TOYOL] gang {_gangs.IndexOf(_out) + 1} vanquished; {left} left");
            }
            return false;
        }

        /// <summary>One mischief landing: points off, energy off (never to nothing).</summary>
        public static void Landed(string spoken, string detail, int energy, bool fall)
        {
            ForestEnemyBase.NoteBlowLanded();          // a blow landed
            // The score is floored at zero.
            Protagonist.Score = Mathf.Max(0, Protagonist.Score - MISCHIEF_POINTS);
            int e = PlayerStats.LoseEnergyNotBelowOne(energy);
            Speech.SayUrgentSubtitled(spoken,
                $"{detail} Minus {MISCHIEF_POINTS} points. Energy {e}. Score {Protagonist.Score}.");
            if (energy > 0) PlayerVoice.Wounded();
            Debug.Log($"[TOYOL] mischief lands: {detail} -{MISCHIEF_POINTS} pts, -{energy} energy");
            // No knockdown is started while the player is already locked or down.
            if (fall && !PlayerController.InputLocked && !PlayerController.PlayerIsDown)
                Instance?.StartCoroutine(Instance.Down());
        }

        /// <summary>
        /// Searches the scene on every call. When there is no band this is null, and the knockdown
        /// is skipped.
        /// </summary>
        public static ToyolBand Instance => FindAnyObjectByType<ToyolBand>();

        private System.Collections.IEnumerator Down()
        {
            PlayerController.KnockDown(1.2f);
            yield break;
        }

        private void OnDestroy()
        {
            if (_song != null) Destroy(_song.gameObject);
        }
    }
}
