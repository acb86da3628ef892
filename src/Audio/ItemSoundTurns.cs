/*
 * Keeps a static registry of item transforms with reach radii. At most once per frame it picks the
 * item nearest the Player-tagged object, on the horizontal plane and within that item's reach, as
 * the one allowed to call. Decide runs lazily from the first HasTurn query of each frame, so items
 * only need to ask. Hysteresis keeps the current caller until a rival is more than SWITCH_MARGIN
 * nearer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Gives one item at a time the turn to call: the nearest within its reach of the player.
    /// The one calling keeps its turn until another is SWITCH_MARGIN m nearer.</summary>
    public static class ItemSoundTurns
    {
        private const float SWITCH_MARGIN = 3f;
        private static Transform _current;
        private static Transform _player;

        public static void Register(Transform item, float reach)
        {
            // A repeat registration is ignored, so the first reach given for an item stays.
            if (item == null) return;
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Item == item) return;
            _items.Add((item, reach));
        }

        public static void Unregister(Transform item)
        {
            // Also drops entries whose transform has been destroyed.
            _items.RemoveAll(x => x.Item == item || x.Item == null);
            if (_current == item) _current = null;
        }

        public static bool HasTurn(Transform item)
        {
            if (_frame != Time.frameCount)   // decided once per frame
            {
                _frame = Time.frameCount;
                Decide();
            }
            return item != null && item == _current;
        }

        private static void Decide()
        {
            // Inactive items lose their registration here and must register again to take part.
            _items.RemoveAll(x => x.Item == null || !x.Item.gameObject.activeInHierarchy);
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null) { _current = null; return; }
                _player = go.transform;
            }
            Transform nearest = null;
            float nearestDist = float.MaxValue, currentDist = float.MaxValue;
            foreach (var (item, reach) in _items)
            {
                // Height is dropped so only horizontal distance counts.
                var delta = item.position - _player.position; delta.y = 0f;
                float d = delta.magnitude;
                if (d > reach) continue;
                if (item == _current) currentDist = d;
                if (d < nearestDist) { nearestDist = d; nearest = item; }
            }
            // Example: the current item is 10 m away. A rival at 8 m is not enough, since 8 > 7,
            // but one at 6.5 m takes over. If the current item has left its reach, currentDist
            // stays MaxValue and the nearest wins.
            if (_current != null && currentDist < float.MaxValue && nearestDist > currentDist - SWITCH_MARGIN) return;
            if (nearest != _current)
                Debug.Log("[ITEMTURN] " + (nearest != null ? nearest.name : "none") + " calls now");
            _current = nearest;
        }

        private static readonly List<(Transform Item, float Reach)> _items = new List<(Transform Item, float Reach)>();
        private static int _frame = -1;
    }
}
