using UnityEngine;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    internal static class SwarmSounds
    {
        const string DIR = "Audio/SFX/Canopy/";
        // Every swarm sound is a 3-D source.
        const float VOLUME = 0.85f;

        internal static AudioSource Make3D(string name, Vector3 pos, Transform parent,
                                            float minD, float maxD)
        {
            var go = new GameObject(name);
            // The position is set in world space after parenting, so the source starts at pos
            // whatever the parent is.
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minD; src.maxDistance = maxD;
            // Doppler off keeps the pitch fixed while the dive source is carried at speed.
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = VOLUME;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(VOLUME);
            SpatialSource.Ensure(src);
            return src;
        }

        // A random clip from the numbered set NAME_1, NAME_2, ...
        internal static AudioClip Pick(string name)
        {
            var pool = new System.Collections.Generic.List<AudioClip>();
            // The set must be numbered from 1 without gaps, because loading stops at the first
            // missing number. The set is reloaded on every call.
            for (int n = 1; ; n++)
            {
                var c = Resources.Load<AudioClip>($"{DIR}{name}_{n}");
                if (c == null) break;
                pool.Add(c);
            }
            return pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
        }

        // The dive is one recording per game pace, played from the perch
        // and carried to the target. Returns the source so the swarm can
        // stop it the moment the fight ends.
        public static AudioSource PlayDive(Vector3 perch, Vector3 target, float secondsToLand)
        {
            // The live pace, read at the attack rather than cached.
            string pace;
            switch (GamePace.Current)
            {
                case GamePace.Level.Gentle:  pace = "Gentle";  break;
                case GamePace.Level.Relaxed: pace = "Relaxed"; break;
                default:                     pace = "Fast";    break;
            }
            var clip = Resources.Load<AudioClip>(
                "Audio/SFX/Canopy/Insect_Swarm_Descend_" + pace);
            if (clip == null)
                return null;

            // The swarm arrives 0.3 m above the target point.
            var dest = target + new Vector3(0f, 0.3f, 0f);

            var src = Make3D("SwarmDive", perch, null, 3f, 40f);
            src.clip = clip;
            // So the dive is timed to ARRIVE with the wings beside her ears, not
            // to start there and sweep over the land. If the clip is shorter than
            // the ride it plays whole and the emitter simply waits.
            src.time = Mathf.Clamp(clip.length - secondsToLand, 0f, clip.length - 0.1f);
            src.Play();

            var mover = src.gameObject.AddComponent<SwarmDropMover>();
            mover.From = perch;
            mover.To = dest;
            mover.StartAt = Time.time;
            mover.Duration = secondsToLand;

            // The source goes 0.5 s after landing, even if the clip has not finished.
            Object.Destroy(src.gameObject, secondsToLand + 0.5f);
            Debug.Log($"[SWARM] dive: {clip.name}, lands in {secondsToLand:0.0} s");
            return src;
        }

        // The sting plays just in front of the player's head.
        public static void PlaySting(Transform player)
        {
            if (player == null) return;
            var clip = Pick("Insect_Swarm_Sting");
            if (clip == null) return;
            Vector3 fwd = player.forward;
            // The forward is flattened so pitching the head does not move the sting. Facing
            // straight up, it normalises to zero and the sting sits at head height.
            fwd.y = 0f;
            var src = Make3D("SwarmSting",
                player.position + Vector3.up * 1.6f + fwd.normalized * 0.6f,
                null, 1f, 15f);
            src.PlayOneShot(clip);
            Debug.Log("[SWARM] sting");
            Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        // The fly-away follows the swarm as it leaves.
        public static void PlayFlyAway(Transform swarm)
        {
            var clip = Pick("Insect_Swarm_Fly_Away");
            if (clip == null) return;
            // Parented to the swarm so the sound follows it; the swarm transform must not be null.
            var src = Make3D("SwarmFlyAway", swarm.position, swarm, 2f, 40f);
            src.PlayOneShot(clip);
            Debug.Log("[SWARM] flies away");
            Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        // swarm_falls: a named clip at a fixed point.
        public static void PlayAt(string name, Vector3 pos)
        {
            var clip = Pick(name);
            if (clip == null) return;
            var src = Make3D(name, pos, null, 1f, 15f);
            src.PlayOneShot(clip);
            Object.Destroy(src.gameObject, clip.length + 0.2f);
        }
    }
}
