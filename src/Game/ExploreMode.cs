using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Exploration mode: switches the forest's enemy spawns off, so the grounds can be walked
    /// and the items collected on an empty path. Toggled again, the creatures return.
    /// </summary>
    public static class ExploreMode
    {
        public static bool On { get; private set; }

        public static void Toggle()
        {
            // Inactive objects are included, because a spawner this mode switched off must still
            // be found to switch it back on.
            var spawner = Object.FindFirstObjectByType<ForestEnemySpawner>(FindObjectsInactive.Include);
            if (spawner == null) { Speech.SayUrgent("Exploration mode works in the forest."); return; }
            bool wasOn = spawner.gameObject.activeSelf;
            spawner.gameObject.SetActive(!wasOn);
            // The spawner's own state decides: the mode is on exactly when the spawner is off.
            On = wasOn;
            Speech.SayUrgent(On ? "Exploration mode. The creatures are gone." : "Exploration mode off. The creatures return.");
        }
    }
}
