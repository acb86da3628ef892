using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// The attention focus: while the player's attention is wanted, the
    /// background noise comes down.
    ///
    /// Attention is wanted while a hold is running (see <see cref="Hold"/>) or
    /// while the player stands beside a calling item. <see cref="Factor"/>
    /// moves toward <see cref="DUCKED"/> or back to 1 in real (unscaled) time,
    /// and <see cref="Ducks"/> says which busses it applies to.
    /// </summary>
    public static class AttentionFocus
    {
        /// <summary>The level the ducked busses come down to.</summary>
        public const float DUCKED = 0.63f;
        /// <summary>
        /// Moving a full swing between 1 and DUCKED takes these times. The rate is ln(1/0.63) ≈
        /// 0.46 per swing, about 0.92 per second going down.
        /// </summary>
        const float ATTACK = 0.5f;    // seconds to settle in
        const float RELEASE = 1.2f;   // and to come back out
        const float NEAR_IN = 4f;     // standing beside a calling item
        const float NEAR_OUT = 5f;    // and the band between is wide enough
                                      // that the claim cannot chatter at the edge

        static float _holdUntil;
        static Transform _player;
        static bool _near;
        static readonly List<(Transform item, AudioSource call)> _callingItems
            = new List<(Transform item, AudioSource call)>();

        public static event Action Changed;

        /// <summary>
        /// Attention held for at least this many seconds of real time.
        /// </summary>
        public static void Hold(float seconds)
        {
            // A hold only extends, never shortens. A negative length counts as 0.
            _holdUntil = Mathf.Max(_holdUntil, Time.unscaledTime + Mathf.Max(0f, seconds));
        }

        /// <summary>
        /// Registers an item in the world. While the player stands beside it,
        /// attention is wanted. Removed when the item is destroyed.
        /// </summary>
        /// <param name="item">The item's root transform.</param>
        /// <param name="mustPlay">
        /// Optional call of the item; when given, the item only counts while
        /// that call is playing.
        /// </param>
        public static void AddCallingItem(Transform item, AudioSource mustPlay = null)
        {
            // A null item is ignored. Adding the same item twice is allowed and does no harm.
            if (item != null) _callingItems.Add((item, mustPlay));
        }

        static bool NearCallingItem()
        {
            // Destroyed items compare equal to null and are pruned here, which is how removal on
            // destruction works.
            _callingItems.RemoveAll(x => x.item == null);
            if (_callingItems.Count == 0) return _near = false;

            if (_player == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return _near = false;
                _player = p.transform;
            }
            // He counts as close within 4 m and stays close until beyond 5 m, measured flat.
            float radius = _near ? NEAR_OUT : NEAR_IN;

            bool anyClose = false;
            foreach (var (item, call) in _callingItems)
            {
                if (!item.gameObject.activeInHierarchy) continue;
                if (call != null && !call.isPlaying) continue;
                var off = item.position - _player.position;
                off.y = 0f;
                if (off.magnitude > radius) continue;
                anyClose = true;
                break;
            }

            // Logged only when it changes.
            if (anyClose != _near)
                Debug.Log($"[FOCUS] near a calling item: {anyClose}");
            return _near = anyClose;
        }

        /// <summary>
        /// True while attention is owed to something specific, so the world
        /// should get out of the way.
        /// </summary>
        public static bool Wanted
        {
            get
            {
                // No ducking on the splash screen or start menu, even while a hold runs.
                string scene = SceneManager.GetActiveScene().name;
                if (scene == "Splash" || scene == "StartMenu") return false;
                // While a hold runs, NearCallingItem is not called, so _near keeps its last value
                // until the hold ends.
                return Time.unscaledTime < _holdUntil || NearCallingItem();
            }
        }

        /// <summary>
        /// Moves <see cref="Factor"/> toward its target, on a log scale, in
        /// real time.
        /// </summary>
        public static void Tick()
        {
            float trim = Wanted ? DUCKED : 1f;
            // Once settled, Changed is not raised again.
            if (Mathf.Approximately(Factor, trim)) return;

            float dt = Time.unscaledDeltaTime;
            // The floor keeps Log away from zero.
            float lt = Mathf.Log(Mathf.Max(Factor, 0.0001f));
            float tg = Mathf.Log(trim);
            // down in ATTACK seconds, back up in RELEASE seconds
            float perSec = (Mathf.Log(1f) - Mathf.Log(DUCKED)) / (trim < Factor ? ATTACK : RELEASE);
            lt = tg < lt ? Mathf.Max(tg, lt - perSec * dt)
                         : Mathf.Min(tg, lt + perSec * dt);
            Factor = Mathf.Exp(lt);
            // This snaps the value onto the target, so Approximately matches on the next tick.
            if (Mathf.Abs(Factor - trim) < 0.002f) Factor = trim;

            Changed?.Invoke();
        }

        /// <summary>
        /// Which busses give way: Environment and Music.
        /// </summary>
        public static bool Ducks(string bus)
        {
            return bus == "Environment" || bus == "Music";
        }

        /// <summary>
        /// Starts at 1, with no busses ducked.
        /// </summary>
        public static float Factor { get; private set; } = 1f;
    }
}
