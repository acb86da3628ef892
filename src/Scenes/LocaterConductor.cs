using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The one-locater-at-a-time rule: registered locaters play in TURN,
    /// in random order (shuffled on Begin), advancing when the active one's
    /// item is taken. AllExhausted fires once every locater is done. In
    /// PerRoom mode each locater instead sounds while the player is in
    /// its room.
    /// </summary>
    public sealed class LocaterConductor : MonoBehaviour
    {
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// -1 means no turn has started. A value at or past Count means every turn is done.
        /// </summary>
        private int _activeIndex = -1;
        private Transform _player;

        // PerRoom mode (castles): there are no turns — every locater
        // sounds in its own room. Rooms are squares around a centre,
        // optionally plus a door point.
        public bool PerRoom;
        /// <summary>
        /// With this margin, a room of half-size 5 counts out to 6.2 from its centre on each axis.
        /// </summary>
        private const float ROOM_MARGIN = 1.2f; // how close outside a room's edge counts as "in its room"

        public event Action AllExhausted;

        /// <summary>Whether label is the currently playing locater.</summary>
        public bool IsActive(string label)
        {
            if (PerRoom)
            {
                // every locater stays active until its item is taken.
                foreach (var e in _entries)
                    if (e.Label == label) return !e.Taken;
                return false;
            }
            // if nothing is playing yet (_activeIndex = -1), nothing is "active".
            if (_activeIndex < 0 || _activeIndex >= _entries.Count) return false;
            return _entries[_activeIndex].Label == label;
        }

        public void Register(string label, AudioSource src)
        {
            // Half stays 0 here, so HasUntakenAt never matches these entries.
            _entries.Add(new Entry { Label = label, Source = src, Taken = false });
        }

        /// <param name="door">Optional: a point at this locater's doorway;
        /// the room then also counts within 2.5m of it.</param>
        public void Register(string label, AudioSource src, Vector3 roomCentre, float roomHalf, Vector3? door = null)
        {
            _entries.Add(new Entry {
                Label = label, Source = src, Taken = false,
                Centre = roomCentre, Half = roomHalf, Door = door });
        }

        private static bool InRoom(Entry e, Vector3 at)
        {
            if (Mathf.Abs(at.x - e.Centre.x) <= e.Half && Mathf.Abs(at.z - e.Centre.z) <= e.Half)
                return true;
            // With a door, the outer band shrinks to 0.6 and needs the point within 2.5 m of the
            // door (XZ only). For half-size 5 the reach is 5.6, not 6.2.
            if (e.Door != null)
            {
                var d = at - e.Door.Value; d.y = 0;
                return d.magnitude <= 2.5f && Mathf.Abs(at.x - e.Centre.x) <= e.Half + 0.6f
                    && Mathf.Abs(at.z - e.Centre.z) <= e.Half + 0.6f;
            }
            return Mathf.Abs(at.x - e.Centre.x) <= e.Half + ROOM_MARGIN
                && Mathf.Abs(at.z - e.Centre.z) <= e.Half + ROOM_MARGIN;
        }

        /// <summary>Is an UNTAKEN room thing close enough to be heard here?</summary>
        public bool HasUntakenAt(Vector3 at)
        {
            foreach (var e in _entries)
            {
                if (e.Taken || e.Half <= 0) continue;
                if (Mathf.Abs(at.x - e.Centre.x) <= e.Half + ROOM_MARGIN
                 && Mathf.Abs(at.z - e.Centre.z) <= e.Half + ROOM_MARGIN)
                    return true;
            }
            return false;
        }

        void Update()
        {
            // (castles): each untaken locater loops while the player is in
            // its room and stops when they leave.
            if (!PerRoom) return;
            // The player is looked up each frame until found, then cached.
            if (_player == null)
            {
                var pobj = GameObject.FindGameObjectWithTag("Player");
                if (pobj == null) return;
                _player = pobj.transform;
            }
            var at = _player.position;
            foreach (var e in _entries)
            {
                if (e.Taken || e.Source == null) continue;
                bool inRoom = InRoom(e, at);
                // Starts only if not already playing, so the loop is not restarted every frame.
                if (inRoom && !e.Source.isPlaying)
                {
                    e.Source.loop = true;
                    e.Source.Play();
                    Debug.Log($"[CASTLE] {e.Label} sounds: you are in its dungeon");
                }
                else if (!inRoom && e.Source.isPlaying)
                    e.Source.Stop();
            }
        }

        /// <summary>Kick off: shuffle, activate the first.</summary>
        public void Begin()
        {
            // With nothing registered, AllExhausted fires immediately, in either mode.
            if (_entries.Count == 0) { AllExhausted?.Invoke(); return; }
            if (PerRoom) return; // Per-room locaters are driven by Update.
            // Fisher–Yates shuffle. The int Random.Range excludes its upper bound, so i + 1 lets i
            // swap with itself and every order is equally likely.
            for (int i = _entries.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                var tmp = _entries[i]; _entries[i] = _entries[j]; _entries[j] = tmp;
            }
            _activeIndex = -1;
            ActivateNext();
        }

        private void ActivateNext()
        {
            do _activeIndex++;
            while (_activeIndex < _entries.Count && _entries[_activeIndex].Taken);
            // Fires when the index moves past the last entry. Later MarkTaken calls cannot match
            // an index that high, so in turn mode it fires only once.
            if (_activeIndex >= _entries.Count) { AllExhausted?.Invoke(); return; }
            var e = _entries[_activeIndex];
            // An entry without a source still holds the turn until its item is taken.
            if (e.Source != null) { e.Source.loop = true; e.Source.Play(); }
        }

        /// <summary>The item was taken: silence its locater, mark it taken,
        /// and advance to the next if it was the active one.</summary>
        public void MarkTaken(string label)
        {
            for (int k = 0; k < _entries.Count; k++)
            {
                if (_entries[k].Label != label) continue;
                // Entry is a struct, so this is a copy. It must be written back, as the next lines
                // do.
                var e = _entries[k];
                e.Taken = true;
                if (e.Source != null) e.Source.Stop();
                _entries[k] = e;
                if (PerRoom)
                {
                    // Castles: AllExhausted fires once every item is taken.
                    bool more = false;
                    foreach (var x in _entries) if (!x.Taken) { more = true; break; }
                    if (!more) AllExhausted?.Invoke();
                    break;
                }
                // Only taking the active item advances the turn. Any other taken item is just
                // marked.
                if (k == _activeIndex) ActivateNext();
                break;
            }
        }

        /// <summary>The teleport orchestration's entry point: all locaters
        /// stop in one moment, so the travel cue can play unmasked.</summary>
        public void SilenceAll()
        {
            // Stops playback only. Taken flags and the active turn are left as they are.
            for (int k = 0; k < _entries.Count; k++)
                if (_entries[k].Source != null) _entries[k].Source.Stop();
        }

        private struct Entry
        {
            public string Label;
            public AudioSource Source;
            public bool Taken;
            public Vector3 Centre; public float Half; public Vector3? Door;
        }
    }
}
