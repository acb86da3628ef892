using System;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// City weather: one local weather state, rolled when the level loads, which decides
    /// which ambience spots get built.
    ///
    /// 60% Fine, 25% Rain, 15% Storm. Fine is birds, pigeons and alley breezes; Rain and
    /// Storm swap that for a weather bed and rain on the roofs, and Storm adds wind rattles.
    /// </summary>
    public static class CityWeather
    {
        public enum Kind { Fine, Rain, Storm }

        public static Kind Now { get; private set; }

        private const string DIR = "Audio/Ambiance/CityWeather/";

        // "Supplement not replace": birds at 45%, in the distance rather than on top of you.
        // The flock's ring sits 30m out at 12m height: real birds are in trees and on roofs.
        private const float BIRD_DISTANCE = 30f;
        private const float BIRD_HEIGHT = 12f;
        private const float BIRD_VOLUME = 0.45f;

        /// <param name="root">The city load's root - the spots hang off it and clean up with it.</param>
        public static void Begin(Transform root)
        {
            // Playtest only: -cityweather Fine|Rain|Storm pins the weather, so each state
            // can be heard on demand instead of waiting on the roll.
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-cityweather");
            // The value after -cityweather is matched ignoring case. When it is missing or doesn't
            // parse, the roll decides instead: r = 0.7 is past 0.6 but under 0.85, so the weather
            // is Rain.
            if (i >= 0 && i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out Kind forced)) { Now = forced; }
            else { float r = UnityEngine.Random.value; Now = r < 0.6f ? Kind.Fine : r < 0.85f ? Kind.Rain : Kind.Storm; }

            if (Now == Kind.Fine)
            {
                Birds(root);
                Spot(root, "Pigeons", "City_Pigeons", new Vector3(3f, 1.5f, 2f), 0.5f, 3f, 40f);
                Vector3[] alleys = { new Vector3(-75f, 2f, 25f), new Vector3(75f, 2f, -25f), new Vector3(25f, 2f, 125f), new Vector3(-25f, 2f, -125f) };
                foreach (Vector3 a in alleys) { Spot(root, "AlleyBreeze", "City_Breeze", a, 0.4f, 4f, 45f); }
            }
            else
            {
                // The bed is non-spatial and plays 0.5 in Rain and 0.55 in Storm. The roofs below
                // give the rain its direction.
                Bed(root, Now == Kind.Rain ? "City_Rain_Bed" : "City_Storm_Bed", Now == Kind.Rain ? 0.5f : 0.55f);
                // Roofs are where the rain is LOUD - metal ones and wood ones.
                (Vector3 at, string what)[] roofs = {
                    (new Vector3(-60f, 4f, 60f), "City_Roof_Metal"), (new Vector3(55f, 4f, 70f), "City_Roof_Wood"),
                    (new Vector3(-70f, 4f, -55f), "City_Roof_Wood"), (new Vector3(65f, 4f, -60f), "City_Roof_Metal") };
                foreach (var (at, what) in roofs) { Spot(root, "RainOnRoof", what, at, 0.45f, 3f, 35f); }
                if (Now == Kind.Storm)
                {
                    // Two wind rattles, out on either flank.
                    Vector3[] rattles = { new Vector3(-110f, 2f, 0f), new Vector3(110f, 2f, 10f) };
                    foreach (Vector3 r in rattles) { Spot(root, "WindRattle", "City_Wind_Rattle", r, 0.45f, 4f, 50f); }
                }
            }
            Debug.Log($"[CITY] the weather: {Now}");
        }

        /// <summary>
        /// The flock: FOUR independent birds, one per recording, spread round the listener at
        /// different phases, rather than one source.
        /// </summary>
        private static void Birds(Transform root)
        {
            // OpenAlOutput.Ears is used first, then the scene's AudioListener. With neither, the
            // flock is skipped, but the other spots are still built.
            Transform head = OpenAlOutput.Ears != null
                ? OpenAlOutput.Ears
                : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            if (head == null) { return; }
            var flock = new GameObject("CityBirds");
            flock.transform.SetParent(root, false);
            // The flock keeps the HEAD's position but not its rotation.
            flock.AddComponent<FollowPositionOnly>().Target = head;
            for (int v = 0; v < 4; v++)
            {
                AudioClip clip = Resources.Load<AudioClip>($"{DIR}City_Birds_{v + 1}");
                // A missing recording leaves its quarter of the ring empty. The other birds keep
                // their slots.
                if (clip == null) { continue; }
                // Angles are 0, 90, 180 and 270 degrees. Bird 1 sits at (0, 12, 30) ahead, and
                // bird 2 at (30, 12, 0) to the side.
                float a = v * 90f * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(a) * BIRD_DISTANCE, BIRD_HEIGHT, Mathf.Cos(a) * BIRD_DISTANCE);
                // The member drifts locally but always returns home: no accumulating offset.
                var member = new GameObject($"Flock_{v + 1}");
                member.transform.SetParent(flock.transform, false);
                member.transform.localPosition = at;
                member.AddComponent<FlockDrift>().Home = at;
                AudioSource s = Make(member, BIRD_VOLUME, 10f, 60f);
                s.clip = clip;
                s.loop = true;
                // Bird 3 starts exactly halfway through its clip. The others start at random
                // points.
                s.time = v == 2 ? clip.length * 0.5f : UnityEngine.Random.Range(0f, clip.length);
                s.Play();
            }
        }

        private static void Spot(Transform root, string name, string clipName, Vector3 at, float vol, float min, float max)
        {
            AudioClip clip = Resources.Load<AudioClip>(DIR + clipName);
            if (clip == null) { Debug.LogWarning("[CITY] no sound for " + name); return; }
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            // This sets the world position after parenting, so the spot lands at this point
            // whatever the root's transform.
            go.transform.position = at;
            AudioSource s = Make(go, vol, min, max);
            s.clip = clip;
            s.loop = true;
            // Starts anywhere in the first 90% of the clip, so repeated spots such as the alleys
            // don't loop in step.
            s.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            s.Play();
        }

        private static void Bed(Transform root, string clipName, float vol)
        {
            AudioClip clip = Resources.Load<AudioClip>(DIR + clipName);
            if (clip == null) { Debug.LogWarning("[CITY] no sound for " + clipName); return; }
            var go = new GameObject("WeatherBed");
            go.transform.SetParent(root, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.loop = true; s.playOnAwake = false;
            s.spatialBlend = 0f; s.volume = vol;
            // Bus bookkeeping for the mix.
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment"; bound.SetBaseline(vol);
            s.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            s.Play();
        }

        /// <summary>
        /// Shared 3D setup: logarithmic rolloff and no doppler, so moving sources don't bend pitch.
        /// Spots and flock members get a reverb send.
        /// </summary>
        private static AudioSource Make(GameObject go, float vol, float min, float max)
        {
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false; s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = min; s.maxDistance = max; s.volume = vol;
            s.dopplerLevel = 0f;
            s.spatialize = true; s.spatializePostEffects = false;
            // Bus bookkeeping for the mix.
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment"; bound.SetBaseline(vol);
            // Ensure can return null. The source then plays without the reverb send.
            ISpatialVoice sv = SpatialSource.Ensure(s);
            if (sv != null) { sv.ReverbSend = true; }
            return s;
        }
    }
}
