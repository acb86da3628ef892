using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The forest birds. Six songbird emitters perch in the treetops around
    /// the player, one sector each, and sing now and then; a dull echo of
    /// each song answers from another bearing. A bird left far behind the
    /// player settles again around the player's new position.
    /// </summary>
    public sealed class ForestBirds : MonoBehaviour
    {
        public AudioClip[] Species;

        private const int TREE_COUNT = 6;
        private const float RADIUS_MIN = 10f;
        private const float RADIUS_MAX = 30f;
        private const float ELEV_MIN = 48f;
        private const float ELEV_MAX = 66f;
        private const float SKY_ELEV_MIN = 64f;
        private const float SKY_ELEV_MAX = 74f;
        private const float EAR_HEIGHT = 1.6f;
        // Treetop and skylark heights above the ears that the distance
        // ranges below were first tuned for.
        private const float OLD_TREETOP_ABOVE_EARS = 13.4f;
        private const float OLD_SKY_ABOVE_EARS = 21.4f;

        /// <summary>
        /// Distance range (metres) an emitter starts with; Perch scales it to
        /// how far the perch is from the ears.
        /// </summary>
        private const float BASE_MIN_DISTANCE = 15f;
        private const float BASE_MAX_DISTANCE = 70f;
        // A bird that falls more than this distance behind the player flies off
        // and settles again in the new throng.
        private const float REPERCH_DISTANCE = 45f;
        private float[] _sectorAngle;

        /// <summary>
        /// A song every 15 to 35 s per emitter after its last one ends. Birds
        /// within 35 units of the player sing sooner, after 4 to 9 s. At most
        /// two trees sing at once; a tree whose turn comes while two are
        /// singing waits a few seconds.
        /// </summary>
        private const float SING_MIN = 15f;
        private const float SING_MAX = 35f;
        private const float NEAR_RANGE = 35f;
        private const float NEAR_GAP_MIN = 4f;
        private const float NEAR_GAP_MAX = 9f;
        private const int MAX_SINGING = 2;
        private Transform _player;

        private const float VOLUME = 0.6f;
        private AudioSource[] _trees;
        private float[] _nextSong;
        private AudioSource[] _echoes;
        private const float ECHO_LEVEL = 0.25f;

        private void Start()
        {
            // With no clips nothing is built, so _trees stays null and Update does nothing.
            if (Species == null || Species.Length == 0) return;
            _trees = new AudioSource[TREE_COUNT];
            _nextSong = new float[TREE_COUNT];
            _sectorAngle = new float[TREE_COUNT];
            _echoes = new AudioSource[TREE_COUNT];
            // A random start angle turns the whole ring of sectors differently on each run.
            var startAngle = UnityEngine.Random.Range(0f, 360f);
            var singer = AssignSpecies();
            for (var i = 0; i < TREE_COUNT; i++)
            {
                // Each tree keeps its own species.
                var clip = Species[singer[i]];
                // Six perch positions around the player, evenly spaced.
                _sectorAngle[i] = startAngle + i * 360f / TREE_COUNT;
                var go = new GameObject("Bird_" + clip.name);
                go.transform.SetParent(transform);
                var src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = false;
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.minDistance = BASE_MIN_DISTANCE;
                src.maxDistance = BASE_MAX_DISTANCE;
                src.volume = VOLUME * NormalForestController.AmbienceGain;
                // Spatializer on, post-effects off: the reverb is the mixer's,
                // not the plugin's.
                src.spatialize = true;
                src.spatializePostEffects = false;
                var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(VOLUME * NormalForestController.AmbienceGain);
                PathwayToMiririx.Audio.SpatialSource.Ensure(src);
                _trees[i] = src;
                // The echo voice: the same clip answered by a quieter copy
                // from another bearing, filtered dull.
                _echoes[i] = MakeEcho(clip, i);
                // The first perch rings the world origin, not the player. Update later re-perches
                // any silent bird that is more than 45 m away on the flat.
                Perch(i, Vector3.zero);
                // The first songs start within a few seconds of each other.
                _nextSong[i] = Time.time + UnityEngine.Random.Range(2f, 12f);
            }
        }

        // Quieter and low-passed: an echo is heard through air, not beside you.
        private AudioSource MakeEcho(AudioClip clip, int i)
        {
            var go = new GameObject("BirdEcho_" + clip.name);
            go.transform.SetParent(transform);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = false;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.minDistance = BASE_MIN_DISTANCE;
            src.maxDistance = BASE_MAX_DISTANCE;
            // This is a quarter of the bird's own 0.6 level, scaled by the same ambience gain.
            var level = VOLUME * ECHO_LEVEL * NormalForestController.AmbienceGain;
            src.volume = level;
            src.spatialize = true;
            src.spatializePostEffects = false;
            var low = go.AddComponent<AudioLowPassFilter>();
            low.cutoffFrequency = 3000f;
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(level);
            PathwayToMiririx.Audio.SpatialSource.Ensure(src);
            return src;
        }

        private void PlayEcho(int i)
        {
            var echo = _echoes[i];
            var tree = _trees[i];
            if (echo == null || _player == null) return;
            // Aim from the ears: clockwise or the other way, 100 to 140
            // degrees round from the bird, a third further out, at the
            // bird's own height.
            var ears = _player.position + Vector3.up * EAR_HEIGHT;
            // dBird.y keeps the echo at the bird's height. Only the flat part is turned and
            // stretched.
            var dBird = tree.transform.position - ears;
            var flat = new Vector3(dBird.x, 0f, dBird.z);
            var spin = UnityEngine.Random.Range(100f, 140f) *
                       (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Example: a bird 20 m away on the flat gives an echo 26 m away, 100 to 140 degrees
            // round from it.
            flat = Quaternion.Euler(0f, spin, 0f) * flat * 1.3f;
            echo.transform.position = ears + flat + Vector3.up * dBird.y;
            // The range is copied on every song because Perch rescales the bird's range whenever
            // the bird moves.
            echo.minDistance = tree.minDistance;
            echo.maxDistance = tree.maxDistance;
            if (echo.rolloffMode == AudioRolloffMode.Custom)
                PathwayToMiririx.Audio.NaturalRolloff.Apply(echo);
            // The echo takes the pitch of the song that has just started, so it matches that song.
            echo.pitch = tree.pitch;
            // The echo starts 0.25 to 0.45 s after the song.
            echo.PlayDelayed(UnityEngine.Random.Range(0.25f, 0.45f));
        }

        /// <summary>
        /// Sets a new perch for the tree in its sector around the given centre.
        /// </summary>
        private void Perch(int i, Vector3 centre)
        {
            // The skylark sits higher in the sky than the treetop birds.
            var isSky  = _trees[i].clip.name.ToLowerInvariant().Contains("skylark");
            // The perch lies up to 25 degrees either side of the sector's centre. Sectors are 60
            // degrees apart, so neighbouring perches stay at least 10 degrees apart.
            var angle  = (_sectorAngle[i] + UnityEngine.Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
            var radius = UnityEngine.Random.Range(RADIUS_MIN, RADIUS_MAX);
            var elevDeg = isSky
                ? UnityEngine.Random.Range(SKY_ELEV_MIN, SKY_ELEV_MAX)
                : UnityEngine.Random.Range(ELEV_MIN, ELEV_MAX);
            // Height above the ears comes from the elevation angle. Radius 10 m at 48 degrees
            // gives about 11.1 m; radius 30 m at 66 degrees gives about 67.4 m.
            var crownHeight = radius * Mathf.Tan(elevDeg * Mathf.Deg2Rad);
            var src = _trees[i];
            src.transform.position = new Vector3(
                centre.x + Mathf.Cos(angle) * radius,
                centre.y + EAR_HEIGHT + crownHeight,
                centre.z + Mathf.Sin(angle) * radius);

            // Scale the distance range with the perch's distance from the
            // ears, measured against the old fixed heights.
            var distOld = new Vector2(radius, isSky ? OLD_SKY_ABOVE_EARS : OLD_TREETOP_ABOVE_EARS).magnitude;
            var dist   = new Vector2(radius, crownHeight).magnitude;
            // distOld is at least 16.7 (radius 10 at the lower old height). So cap is always 15 /
            // distOld, and minDistance works out to dist × cap.
            var cap    = Mathf.Min(1f, 15f / distOld);
            var shift  = dist * cap / 15f;
            // Example: radius 20 m at 57 degrees gives crownHeight 30.8, dist 36.7, distOld 24.1
            // and cap 0.62. The range becomes about 22.9 to 106.8 m.
            src.minDistance = BASE_MIN_DISTANCE * shift;
            src.maxDistance = BASE_MAX_DISTANCE * shift;
            if (src.rolloffMode == AudioRolloffMode.Custom)
                PathwayToMiririx.Audio.NaturalRolloff.Apply(src);
        }

        private float HorizontalDistance(Transform t)
        {
            // Needs _player to be set. Height is ignored, so a high perch still counts as near.
            var d = t.position - _player.position;
            d.y = 0f;
            return d.magnitude;
        }

        // Which species sings from each tree. Every species gets at least one
        // tree before any species gets a second.
        private int[] AssignSpecies()
        {
            var singer = new int[TREE_COUNT];
            for (var i = 0; i < TREE_COUNT; i++) singer[i] = -1;
            // At most six species take part. With six or more clips every tree gets a different
            // one, and clips past the sixth never sing.
            var kinds = Mathf.Min(Species.Length, TREE_COUNT);

            // A tree and the tree opposite it alternate, so the first species
            // are spread round the circle.
            var per = TREE_COUNT / 2;
            var order = new List<int>();
            // With six trees the order is 0, 3, 1, 4, 2, 5.
            for (var j = 0; j < per; j++) { order.Add(j); order.Add(j + per); }
            var next = 0;
            foreach (var i in order)
            {
                if (next >= kinds) break;
                singer[i] = next++;
            }

            // The rest take the species of the tree half a turn away, or a
            // random one when that tree has none either.
            for (var i = 0; i < TREE_COUNT; i++)
            {
                if (singer[i] >= 0) continue;
                var other = (i + per) % TREE_COUNT;
                // Trees are visited in index order, so in a pair with no species the lower index
                // picks at random and the higher copies it. Example with two species: trees 0 and
                // 3 get species 0 and 1, trees 1 and 2 pick at random, and trees 4 and 5 copy
                // them.
                singer[i] = singer[other] >= 0
                    ? singer[other]
                    : UnityEngine.Random.Range(0, Species.Length);
            }
            return singer;
        }

        private void Update()
        {
            if (_trees == null) return;
            if (_player == null)
            {
                // The player is looked up each frame until a Player-tagged object exists. Until
                // then birds neither re-perch nor count as near.
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p != null) _player = p.transform;
            }
            // Counted once before the loop and raised as each song starts, so the cap also holds
            // within a single frame.
            var singing = 0;
            foreach (var s in _trees) if (s.isPlaying) singing++;
            for (var i = 0; i < _trees.Length; i++)
            {
                // A singing bird is never moved or rescheduled; its song plays out where it
                // started.
                if (_trees[i].isPlaying) continue;
                // A bird is re-perched only while silent. It stays in its own sector, now centred
                // on the player.
                if (_player != null && HorizontalDistance(_trees[i].transform) > REPERCH_DISTANCE)
                    Perch(i, _player.position);
                // This uses the new perch when one was just taken.
                var near = _player != null && HorizontalDistance(_trees[i].transform) <= NEAR_RANGE;
                // A bird within earshot sings within a few seconds, whatever
                // its own wait holds.
                if (near) _nextSong[i] = Mathf.Min(_nextSong[i], Time.time + NEAR_GAP_MAX);
                if (Time.time < _nextSong[i]) continue;
                // Two voices at once at the most: a bird whose turn collides
                // with that just waits a few seconds.
                if (singing >= MAX_SINGING) { _nextSong[i] = Time.time + UnityEngine.Random.Range(1f, 3f); continue; }
                singing++;
                // Each song is a little different - pitch within 4% - so one
                // recording is not one song for the whole forest.
                _trees[i].pitch = UnityEngine.Random.Range(0.96f, 1.04f);
                _trees[i].Play();
                PlayEcho(i);
                var gap = near ? UnityEngine.Random.Range(NEAR_GAP_MIN, NEAR_GAP_MAX)
                               : UnityEngine.Random.Range(SING_MIN, SING_MAX);
                // The wait runs from the end of the song. Pitch scales playback speed, so a 3 s
                // clip at pitch 1.04 lasts about 2.9 s.
                _nextSong[i] = Time.time + _trees[i].clip.length / _trees[i].pitch + gap;
            }
        }
    }
}
