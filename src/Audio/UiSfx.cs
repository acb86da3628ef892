/*
 * Builds three persistent interface AudioSources before the first scene loads and plays them on
 * request. Each play call does nothing until that setup has run, or when its clip failed to load.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    // Interface sounds: a menu's movement and its confirm. Follows the SFX slider, like the
    // click it accompanies.
    public static class UiSfx
    {
        private const string NavPath = "Audio/UI/CheckboxChecked";
        private const string ConfirmPath = "Audio/UI/ComboboxSelected";
        private const string UnavailablePath = "Audio/UI/Unavailable";

        private static AudioSource _navSrc;
        private static AudioSource _confirmSrc;
        private static AudioSource _unavailableSrc;
        private static bool _initialized;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // The host is hidden and kept across scene loads, so the sources outlive every scene
            // and are never saved with one.
            var host = new GameObject("[UiSfx]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(host);
            _navSrc = MakeSource(host, "Nav", NavPath);
            _confirmSrc = MakeSource(host, "Confirm", ConfirmPath);
            _unavailableSrc = MakeSource(host, "Unavailable", UnavailablePath);
            _initialized = true;
        }

        private static AudioSource MakeSource(GameObject host, string name, string resourcePath)
        {
            var go = new GameObject(name);
            go.transform.SetParent(host.transform);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            // A missing resource leaves the clip null, which the play methods check before
            // playing.
            var clip = Resources.Load<AudioClip>(resourcePath);
            src.clip = clip;
            // The source is bound to the SFX bus, and unlike the combat and voice sources no
            // baseline is set here.
            var b = go.AddComponent<BoundAudioSource>();
            b.Bus = "SFX";
            return src;
        }

        public static void PlayNav()
        {
            // Play restarts the single source, so a quick second call cuts off the first sound
            // instead of layering over it.
            if (_initialized && _navSrc != null && _navSrc.clip != null)
                _navSrc.Play();
        }

        public static void PlayConfirm()
        {
            if (_initialized && _confirmSrc != null && _confirmSrc.clip != null)
                _confirmSrc.Play();
        }

        public static void PlayUnavailable()
        {
            if (_initialized && _unavailableSrc != null && _unavailableSrc.clip != null)
                _unavailableSrc.Play();
        }
    }
}
