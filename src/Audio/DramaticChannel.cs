using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Open-string registry of dramatic voice channels, so new channels can self-register
    /// without touching core code.
    /// DramaticVoice still exposes per-channel helper methods as thin wrappers around Speak().
    /// Built-in channels are registered before the first scene loads. Custom game channels
    /// add themselves by calling Register() at their own bootstrap - e.g.
    /// <c>DramaticChannel.Register("guard", "Guard", Color.cyan);</c>.
    /// </summary>
    public static class DramaticChannel
    {
        public struct Info
        {
            // Display name kept EXACTLY as registered here.
            public string DisplayName;
            public Color  Color;
        }

        public static readonly Color FallbackColor = new Color(0.92f, 0.87f, 0.75f, 1f);

        /// <summary>
        /// The default string comparer is case-sensitive, so "Hag" and "hag" are different
        /// channels.
        /// </summary>
        static readonly Dictionary<string, Info> _registry = new Dictionary<string, Info>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // Runs before the first scene loads, so the built-in channels exist before any scene
            // object's Awake.
            Register("toughie",      "Toughie",      new Color(0.55f, 0.85f, 0.50f, 1f));
            Register("satinacus",    "Satinacus",    new Color(0.90f, 0.35f, 0.30f, 1f));
            Register("hag",          "Hag",          new Color(0.60f, 0.30f, 0.55f, 1f));
            Register("witch",        "Witch",        new Color(0.45f, 0.60f, 0.30f, 1f));
            Register("narrator",     "Narrator",     new Color(0.95f, 0.85f, 0.60f, 1f));
            Register("dwarf",        "Dwarf",        new Color(0.80f, 0.60f, 0.35f, 1f));
            Register("elf",          "Elf",          new Color(0.70f, 0.90f, 0.65f, 1f));
        }

        public static void Register(string channel, string displayName, Color color)
        {
            if (string.IsNullOrEmpty(channel)) return;
            // Registering an existing key overwrites it. A null display name falls back to the
            // key.
            _registry[channel] = new Info { DisplayName = displayName ?? channel, Color = color };
        }

        public static bool IsRegistered(string channel) =>
            !string.IsNullOrEmpty(channel) && _registry.ContainsKey(channel);

        public static Info Get(string channel)
        {
            if (!string.IsNullOrEmpty(channel) && _registry.TryGetValue(channel, out Info info))
                return info;
            // An unknown channel shows its own key with the fallback colour. A null channel gives
            // an empty name.
            return new Info { DisplayName = channel ?? "", Color = FallbackColor };
        }
    }
}
