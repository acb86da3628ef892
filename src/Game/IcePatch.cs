using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>A flat plate of thin ice. Coming near makes it creak as a warning; stepping onto
    /// it breaks it: a loud crack, the player is held for a moment and three of his health
    /// goes.</summary>
    public sealed class IcePatch : MonoBehaviour
    {
        /// <summary>
        /// WARN below REARM leaves a 4 to 6 unit band where the creak is neither given again nor
        /// re-armed, so hovering at the edge stays quiet.
        /// </summary>
        private const float WARN = 4f;        // within this the ice creaks
        private const float BREAK = 1.2f;     // within this it breaks under him
        private const float REARM = 6f;       // beyond this the creak is re-armed
        private const int ENERGY = 3;         // "you'll lose three of your health"
        private bool _creaked, _broken;
        private AudioSource _src;
        /// <summary>
        /// Shared by all plates and loaded by the first Make.
        /// </summary>
        private static AudioClip _creak, _crack;

        public static IcePatch Make(Transform parent, Vector3 at)
        {
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            plate.name = "ThinIce";
            plate.transform.SetParent(parent, false);
            plate.transform.position = at;
            // The cylinder is 2 high and 1 across, so this is 2.4 wide and 0.03 thick. Its radius
            // of 1.2 equals BREAK, so it breaks once the player is over its edge.
            plate.transform.localScale = new Vector3(2.4f, 0.015f, 2.4f);     // flat, ankle-height
            // Breaking goes by distance in Tick, not by collision.
            Destroy(plate.GetComponent<Collider>());
            plate.GetComponent<MeshRenderer>().material.color = new Color(0.74f, 0.84f, 0.95f, 1f);
            var ice = plate.AddComponent<IcePatch>();
            if (_creak == null) _creak = Resources.Load<AudioClip>("Audio/Ambiance/Weather/Ice_Creak");
            if (_crack == null) _crack = Resources.Load<AudioClip>("Audio/Ambiance/Weather/Ice_Crack");
            var voice = new GameObject("IceVoice");
            voice.transform.SetParent(plate.transform, false);
            voice.transform.localPosition = Vector3.zero;
            ice._src = voice.AddComponent<AudioSource>();
            ice._src.spatialBlend = 1f;
            ice._src.rolloffMode = AudioRolloffMode.Logarithmic;
            ice._src.minDistance = 2f; ice._src.maxDistance = 20f;
            ice._src.playOnAwake = false;
            ice._src.spatialize = true; ice._src.spatializePostEffects = false;
            SpatialSource.Ensure(ice._src);
            var b = voice.AddComponent<BoundAudioSource>();
            b.Bus = "SFX"; b.SetBaseline(0.9f);                               // loud enough to be heard across the frost
            return ice;
        }

        /// <summary>Called by the weather controller once a frame.</summary>
        public void Tick(Transform player)
        {
            // A broken plate stays inert.
            if (_broken || player == null) return;
            var d = player.position - transform.position;
            // Only ground distance counts; height above the plate is ignored.
            d.y = 0f;
            float dist = d.magnitude;
            if (dist > REARM) { _creaked = false; return; }    // a fresh approach re-arms
            if (!_creaked && dist <= WARN)                      // the warning not yet given
            {
                _creaked = true;
                if (_creak != null) { _src.pitch = Random.Range(0.9f, 1.1f); _src.PlayOneShot(_creak); }
                Debug.Log("[WEATHER] the ice creaks");
            }
            // Arriving within 1.2 in a single frame gives the creak and the crack together.
            if (dist <= BREAK)
            {
                _broken = true;
                // The creak left a random pitch, so the crack resets it.
                if (_crack != null) { _src.pitch = 1f; _src.PlayOneShot(_crack); }
                PlayerController.HoldPlayer(1f);               // he goes down for a moment
                PlayerStats.OnHazard("The ice gives way under you.", "Thin ice.", ENERGY, 0);
                // Broken ice darkens and stays broken.
                GetComponent<MeshRenderer>().material.color = new Color(0.25f, 0.30f, 0.36f, 1f);
                Debug.Log("[WEATHER] the ice gives way");
            }
        }
    }
}
