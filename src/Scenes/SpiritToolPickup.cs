using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// A spirit tool lying in the EvilForest. Touching it records it as found
    /// and removes it.
    public sealed class SpiritToolPickup : MonoBehaviour
    {
        public string Kind;
        public int Cache;
        bool _taken;

        void OnTriggerEnter(Collider other)
        {
            if (_taken || other.GetComponent<PlayerController>() == null) return;
            // Set before recording so a second trigger contact in the same frame, before Destroy
            // takes effect at frame end, records nothing twice.
            _taken = true;
            SpiritTools.Found(Kind, Cache);
            Destroy(gameObject);
        }
    }
}
