using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// Said aloud the moment the player plugs a controller in or unplugs one — a blind player
    /// needs to be told, at the time, that the device they have been using has changed.
    /// </summary>
    public static class DeviceAnnouncer
    {
        /// <summary>
        /// Registered once, before the first scene loads, and never removed. Only the connected
        /// state is spoken, never the device name.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            Input.ControllerChanged += (name, connected) =>
            {
                Speech.SayUrgentForced(connected ? "Controller connected." : "Controller disconnected.");
            };
        }
    }
}
