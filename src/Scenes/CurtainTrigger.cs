using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Fires once when the player walks into an entrance: the entrance's reveal line, the one-shot open
    /// impact, and — for the chamber door — the scene's call handoff, after which the now-empty anchor is
    /// removed. Communicates with CastleController (OnEldersChamberEntered) only to hand off the scene's
    /// call at the chamber door.
    /// </summary>
    public sealed class CurtainTrigger : MonoBehaviour
    {
        public string EntranceId;
        /// <summary>
        /// Destroy is deferred to the end of the frame, and several player colliders can enter
        /// together. The flag keeps it to one firing.
        /// </summary>
        bool _fired;

        void OnTriggerEnter(Collider other)
        {
            if (_fired) return;
            // The PlayerController must be on the same object as the entering collider. A parent
            // does not count.
            if (other.GetComponent<PlayerController>() == null) return;
            // The flag is set before any speech or sound, so a re-entrant call during them returns
            // early.
            _fired = true;
            Accessibility.Speech.SayUrgentForced(RevealLineFor(EntranceId));
            PlayOpenImpact(other.transform.position);
            if (EntranceId == "elders_chamber")
            {
                var castle = FindFirstObjectByType<CastleController>();
                if (castle != null)
                {
                    castle.OnEldersChamberEntered();
                }
            }
            // The anchor goes with its trigger: a picked-over passage must not keep firing.
            Destroy(transform.parent.gameObject);
        }

        /// <summary>
        /// Names each entrance, not what lies behind it (that is the point of looking),
        /// so each is briefly named as the player passes through.
        /// </summary>
        static string RevealLineFor(string id)
        {
            // An unknown id still gets a generic line.
            switch (id)
            {
                case "elders_chamber":
                    return "The elders' chamber door opens. They are waiting for you inside.";
                case "passage_north":
                    return "A passage reveals itself. Another chamber lies beyond.";
                case "passage_south":
                    return "A darker passage reveals itself. Whatever awaits inside feels menacing.";
                case "tunnel_west":
                    return "A tunnel reveals itself. Choose your turn carefully.";
                default:
                    return "An entrance reveals itself.";
            }
        }

        void PlayOpenImpact(Vector3 at)
        {
            // A missing clip leaves the entrance silent; the speech still plays.
            var clip = Resources.Load<AudioClip>("Audio/SFX/Impacts/ElderDoorOpen");
            if (clip == null) return;
            // A root object, so destroying the entrance anchor does not cut the sound off.
            var go = new GameObject("DoorOpenOneShot");
            go.transform.position = at;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            // Logarithmic rolloff and a spatial source.
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 3f;
            source.maxDistance = 30f;
            source.spatialize = true;
            source.spatializePostEffects = false;
            SpatialSource.Ensure(source);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            source.Play();
            // Removed half a second after the clip ends.
            Destroy(go, clip.length + 0.5f);
        }
    }
}
