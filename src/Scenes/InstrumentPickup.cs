using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// <summary>A lost instrument lying in the forest. Touching it records it
    /// as found and removes it.</summary>
    public sealed class InstrumentPickup : MonoBehaviour
    {
        bool _taken;

        void OnTriggerEnter(Collider other)
        {
            if (_taken || other.GetComponent<PlayerController>() == null) return;
            // Latched first so a second contact before the deferred Destroy cannot count the
            // instrument twice.
            _taken = true;
            Instruments.Found();
            Destroy(gameObject);
        }
    }
}
