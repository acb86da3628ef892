using System;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// One setting: how much of the spatial audio you hear. Off by default.
    ///  3D:     world sounds are positioned around you
    ///  Stereo: everything comes at you from both sides, nothing is positioned or moves
    /// Startup: -stereo on the command line forces Stereo for that launch.
    /// </summary>
    public static class SoundMode
    {
        const string KEY = "sound_stereo";
        static bool _loaded;
        static volatile bool _stereo;

        public static bool Stereo
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    bool fromPrefs = PlayerPrefs.GetInt(KEY, 0) == 1;
                    bool fromArgv = Array.IndexOf(Environment.GetCommandLineArgs(), "-stereo") >= 0;
                    // Either one turns stereo on. -stereo is never written to prefs, so it lasts
                    // only for that launch, and Set can still change it.
                    _stereo = fromPrefs || fromArgv;
                }
                return _stereo;
            }
        }

        public static void Set(bool stereo)
        {
            _ = Stereo;                             // make sure _stereo can't be overwritten by a
            _stereo = stereo;                        // later lazy load from PlayerPrefs
            // Saved at once, so the choice holds on the next launch.
            PlayerPrefs.SetInt(KEY, stereo ? 1 : 0);
            PlayerPrefs.Save();
            string announce = stereo ? "Stereo sound." : "3D sound.";
            // Both shown as a subtitle and spoken.
            Speech.FireSubtitleOnly(announce, true, "", 0f);
            Speech.SayUrgentForced(announce);
            Debug.Log("[SOUND] " + (stereo ? "stereo" : "3D"));
        }
    }
}
