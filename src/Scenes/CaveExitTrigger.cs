using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// The bend ahead that leads out of the cave and to the forest. Walking into
    /// it ends the cave and fades the screen over to the EvilForest scene.
    public sealed class CaveExitTrigger : MonoBehaviour
    {
        bool _fired;

        void OnTriggerEnter(Collider other)
        {
            if (_fired || other.GetComponent<PlayerController>() == null) return;
            // Latched before the fade so further contacts during the fade never start another
            // scene change.
            _fired = true;
            SceneFader.FadeToScene("EvilForest");
        }
    }
}
