using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The flesh wound: energy lost this way is healed back twenty seconds later, with a
    /// spoken notice once the wound has healed.
    /// </summary>
    public sealed class FleshWound : MonoBehaviour
    {
        public const float HEAL_SECONDS = 20f;

        static FleshWound _inst;
        int _pending;
        float _healAt;

        // additive: a second wound before the first has healed heals both later, the clock
        // restarted
        public static void Add(int energy)
        {
            // Made on the first wound, in the active scene. OnDestroy clears the reference, so a
            // later Add makes a new one.
            if (_inst == null) { var go = new GameObject("[FleshWound]"); _inst = go.AddComponent<FleshWound>(); }
            _inst._pending += energy;
            // 5 energy at 10 s and 3 at 15 s heal together as 8 energy at 35 s.
            _inst._healAt = Time.time + HEAL_SECONDS;
        }

        void Update()
        {
            // A zero or negative total never heals or speaks.
            if (_pending <= 0 || Time.time < _healAt) return;
            PlayerStats.RestoreEnergy(_pending);
            Debug.Log($"[STATS] flesh wound healed: +{_pending} energy, now {PlayerStats.Energy}");
            // Cleared so each healing restores energy and speaks only once.
            _pending = 0;
            Speech.SayUrgent("Your flesh wound has healed.");
        }

        void OnDestroy() { if (_inst == this) _inst = null; }
    }
}
