using System;
using UnityEngine;

namespace PathwayToMiririx.Accessibility
{
    /// Global switch: when nobody watches the screen, the whole renderer is wasted.
    public static class GraphicsSwitch
    {
        private const string KEY = "graphics_off";

        public static bool Off { get; private set; }

        public static void ApplySaved()
        {
            Off = PlayerPrefs.GetInt(KEY, 0) == 1;
            // The command-line flag forces graphics off for this run without changing the saved
            // choice.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-graphicsoff") >= 0) Off = true;
            Apply();
        }

        public static void Toggle()
        {
            Off = !Off;
            // Saved at once, so the choice holds on the next launch.
            PlayerPrefs.SetInt(KEY, Off ? 1 : 0);
            PlayerPrefs.Save();
            Apply();
            string msg = Off ? "Graphics off." : "Graphics on.";
            Speech.FireSubtitleOnly(msg, true, "", 0f);
            Speech.SayUrgentForced(msg);
        }

        private static int _savedMaxFps = -1;

        private static void Apply()
        {
            if (Off)
            {
                // The previous cap is captured only once, so applying again while off never stores
                // 60 as the value to restore.
                if (_savedMaxFps < 0) _savedMaxFps = Godot.Engine.MaxFps;
                Godot.Engine.MaxFps = 60;
            }
            else if (_savedMaxFps >= 0)
            {
                Godot.Engine.MaxFps = _savedMaxFps;
                _savedMaxFps = -1;
            }

            if (!Off) PictureSwitch.ApplyCap();
            // Gates the engine's whole render step, not each draw call.
            Godot.RenderingServer.RenderLoopEnabled = !Off;
            if (Off && !Models.Unloaded)
            {
                // RenderLoopEnabled stops the renderer but not the mesh cache, so a loaded level still holds its meshes.
                Models.UnloadAll();
            }
            else if (!Off && Models.Unloaded)
            {
                LoadingCue.Begin("_picture_back");
                Models.ReloadAll();
                LoadingCue.Built();
            }

            Debug.Log("[GRAPHICS] " + (Off ? "off: nothing is drawn" : "on"));
        }
    }
}
