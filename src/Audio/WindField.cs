using System.Linq;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Wind made in the scene: a field of wind takes floating around the player's head,
    /// each on its own floater, plus occasional one-shot gusts.
    ///
    /// Each take of Audio/Ambiance/Wind named in Floaters starts on one of the four ear
    /// axes (front/right/back/left) and wanders from there. The root follows the
    /// listener's position (OpenAlOutput.Ears, or the scene's AudioListener) so the field
    /// stays centred on the player however they move.
    /// </summary>
    public static class WindField
    {
        // MinDist = head radius; MaxDist is the logarithmic rolloff's far distance.
        private const float MinDist = 6f, MaxDist = 45f;
        // Level of each looping wind take.
        public const float SourceVolume = 0.19f;
        // Level of the one-shot gusts.
        public const float GustVolume = 0.12f;

        // Four floaters, one take each, on the four ear axes. The angle is measured from
        // +z (front) toward +x (right), matching FloatAround.StartAngle; radius and
        // height give each floater's wander band.
        private static readonly (string name, float a, float dir, float rMin, float rMax,
                                 float hMin, float hMax)[] Floaters =
        {
            ("Wind_Front", 0f, +1f, 6f, 12f, -0.5f, 3f),
            ("Wind_Right", 90f, -1f, 8f, 15f, 1f, 6f),
            ("Wind_Back", 180f, +1f, 6f, 12f, -0.5f, 3f),
            ("Wind_Left", 270f, -1f, 8f, 15f, 1f, 6f),
        };

        public static GameObject Attach(Transform parent, AudioClip[] takes = null,
            AudioClip[] gusts = null, float firstGustSeconds = -1f,
            float halfExtent = 60f, float gain = 1f)
        {
            if (takes == null)
                takes = Resources.LoadAll<AudioClip>("Audio/Ambiance/Wind")
                    .OrderBy(c => c.name).ToArray();
            if (gusts == null)
                gusts = Resources.LoadAll<AudioClip>("Audio/Ambiance/WindGusts")
                    .OrderBy(c => c.name).ToArray();
            // Only clips whose names match a Floaters entry are ever played. Other takes in the
            // folder are ignored.
            AudioClip Take(string n) => takes.FirstOrDefault(c => c.name == n);
            // An empty wind folder returns null before any GameObject is created, even when gust
            // clips exist.
            if (takes.Length == 0) { Debug.Log("[WIND] no wind recordings — wind field silent"); return null; }

            var listener = Object.FindFirstObjectByType<AudioListener>();
            // OpenAlOutput.Ears wins over the scene's first AudioListener. Both missing means no
            // field.
            Transform ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears
                           : listener != null ? listener.transform : null;
            if (ears == null)
            {
                Debug.LogWarning("[WIND] no listener — wind field silent");
                return null;
            }

            var root = new GameObject("WindField");
            if (parent != null) root.transform.SetParent(parent, false);
            var follow = root.AddComponent<FollowPositionOnly>();
            follow.Target = ears;

            int n = 0;
            foreach (var (name, a, dir, rMin, rMax, hMin, hMax) in Floaters)
            {
                var clip = Take(name);
                // A missing take skips its floater only. The others still play, and n counts just
                // the ones started.
                if (clip == null) continue;
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                var fa = go.AddComponent<FloatAround>();
                fa.StartAngle = a;
                fa.Direction = dir;
                fa.MinRadius = rMin;
                fa.MaxRadius = rMax;
                fa.MinHeight = hMin;
                fa.MaxHeight = hMax;
                // Speed band and the time between turns of each floater.
                fa.MinSpeed = 5f; fa.MaxSpeed = 14f;
                fa.MinTurnGap = 40f; fa.MaxTurnGap = 100f;
                var src = MakeSource(go, clip, SourceVolume * gain, loop: true);
                // A random start offset keeps the looping takes from running in phase with each
                // other.
                src.time = Random.Range(0f, clip.length);
                src.Play();
                n++;
            }

            if (gusts.Length > 0)
            {
                var gustGo = new GameObject("WindGust");
                gustGo.transform.SetParent(root.transform, false);
                var driver = gustGo.AddComponent<WindGustDriver>();
                driver.Clips = gusts;
                // gusts[0] is only the initial clip. WindGustDriver picks a new random clip for
                // every gust.
                driver.Source = MakeSource(gustGo, gusts[0], GustVolume * gain, loop: false);
                // Gusts fade linearly between 20 m and 60 m.
                driver.Source.rolloffMode = AudioRolloffMode.Linear;
                driver.Source.minDistance = 20f; driver.Source.maxDistance = 60f;
                // A negative value leaves NextAt at 0, so Start picks 25–60 s. A zero delay
                // requested at Time.time 0 also reads as unset.
                if (firstGustSeconds >= 0f)
                    driver.NextAt = Time.time + firstGustSeconds;
            }

            Debug.Log($"[WIND] floating field: {n} takes circling the player, {gusts.Length} gusts");
            return root;
        }

        private static AudioSource MakeSource(GameObject go, AudioClip clip,
                                              float volume, bool loop)
        {
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = MinDist;
            s.maxDistance = MaxDist;
            s.volume = volume;
            // The floaters move at 5–14 units/s, so any Doppler level would bend the wind's pitch
            // as they pass.
            s.dopplerLevel = 0f;
            s.spatialize = true;
            s.spatializePostEffects = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            // The baseline is the already gain-scaled volume, so the bus scales from the level set
            // here.
            bound.SetBaseline(volume);
            // The wind feeds the room reverb through its own send.
            var spatial = SpatialSource.Ensure(s);
            // Ensure can return null. The source then plays without the reverb send.
            if (spatial != null) spatial.ReverbSend = true;
            return s;
        }
    }

    /// <summary>
    /// Plays whole one-shot takes (Audio/Ambiance/WindGusts) from a direction that changes
    /// each time rather than sitting fixed — gusts are distinct sounds, not a contour.
    /// </summary>
    internal sealed class WindGustDriver : MonoBehaviour
    {
        public AudioClip[] Clips;
        public AudioSource Source;
        public float NextAt;
        private Vector3 _from, _to;
        private float _start, _dur;

        void Start()
        {
            // NextAt of 0 or below means nothing was scheduled by Attach.
            if (NextAt <= 0f) NextAt = Time.time + Random.Range(25f, 60f);
        }

        void Update()
        {
            if (Source == null || Clips == null || Clips.Length == 0) return;

            // While a gust plays it only moves. The next one is not scheduled until playback has
            // ended.
            if (Source.isPlaying)
            {
                // Progress t runs 0→1 over the clip's length.
                float t = Mathf.Clamp01((Time.time - _start) / _dur);
                var p = Vector3.Lerp(_from, _to, t);
                // Height is 3 m at t 0, 9 m at t 0.5 and 3 m again at t 1.
                p.y = Mathf.Lerp(3f, 9f, Mathf.Sin(t * Mathf.PI)); // gust rises, then falls away
                transform.localPosition = p;
                return;
            }

            if (Time.time < NextAt) return;

            float a = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            // The gust starts 14 m out at a random bearing and crosses through the centre to the
            // opposite point, a 28 m path.
            _from = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 14f;
            _to = -_from;
            Source.clip = Clips[Random.Range(0, Clips.Length)];
            _dur = Source.clip.length;
            _start = Time.time;
            transform.localPosition = _from + Vector3.up * 3f;
            Source.Play();
            // The wait counts from the gust's start: its full length plus 25–60 s of silence, so
            // gusts never overlap.
            NextAt = Time.time + _dur + Random.Range(25f, 60f);
        }
    }
}
