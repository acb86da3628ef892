/*
 * Plays short combat sounds through one-shot 3D AudioSources parented to the first AudioListener
 * found, so each sound keeps a fixed place beside the listener as it moves and turns. Each group
 * of clips is loaded from Resources on first use and kept, with missing clips kept as null and
 * never retried. Play pairs a side-specific whoosh with a gore hit started 0.12 s later. PlayFrom
 * picks the side from a world position and plays only the swing. Every play call returns false
 * when no listener exists.
 */
using PathwayToMiririx;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    // Plays a bundled sword clash for a movement the player is told about, placed
    // around the listener on the side the movement came from. Interface sound, so
    // the SFX slider governs it.
    public static class SwordClash
    {
        public enum Side { Center, Left, Right, Up, Down }

        private const float EAR_RADIUS = 0.9f;
        private const float SIDE_THRESHOLD = 0.35f;
        private const float BASELINE = 0.85f;
        private static AudioClip _center;
        private static AudioClip _left;
        private static AudioClip _right;
        private static bool _loaded;

        private static AudioClip _whooshCenter;
        private static AudioClip _whooshLeft;
        private static AudioClip _whooshRight;
        private static bool _whooshLoaded;
        private static AudioClip _hitL;
        private static AudioClip _hitR;
        private static AudioClip _hitC;
        private static AudioClip _hitU;
        private static AudioClip _hitD;
        private static bool _hitLoaded;
        private const float GORE_AFTER_WHOOSH = 0.12f;
        /// <summary>
        /// Up and Down have hit clips of their own, and any other side gets the centre one. A
        /// missing clip stays null, which makes Play fall back to the plain swing.
        /// </summary>
        private static AudioClip HitClip(Side side)
        {
            if (!_hitLoaded)
            {
                _hitL = Resources.Load<AudioClip>("Audio/SFX/Combat/Hit_Gore_Left");
                _hitR = Resources.Load<AudioClip>("Audio/SFX/Combat/Hit_Gore_Right");
                _hitC = Resources.Load<AudioClip>("Audio/SFX/Combat/Hit_Gore_Center");
                _hitU = Resources.Load<AudioClip>("Audio/SFX/Combat/Hit_Gore_Up");
                _hitD = Resources.Load<AudioClip>("Audio/SFX/Combat/Hit_Gore_Down");
                _hitLoaded = true;
            }
            return side == Side.Left ? _hitL : side == Side.Right ? _hitR
                : side == Side.Up ? _hitU : side == Side.Down ? _hitD : _hitC;
        }

        // The swing heard from a world position, placed around the listener by
        // where that position lies relative to it.
        public static bool PlayFrom(Vector3 worldPos)
        {
            var listener = FindListener();
            if (listener == null)
                return false;
            // Takes the direction in the listener's own frame, flattened to the horizontal plane.
            // A position on the listener, or straight above or below it, is treated as straight
            // ahead.
            var l = listener.InverseTransformPoint(worldPos);
            l.y = 0f;
            if (l.sqrMagnitude < 0.0001f)
                l = Vector3.forward;
            l = l.normalized;
            // A threshold of 0.35 is about 20 degrees either side of ahead. A point at local (2,
            // 0, 2) normalises to x 0.71, so it counts as Right and the sound sits at (0.64, 0,
            // 0.64).
            var side = l.x < -SIDE_THRESHOLD ? Side.Left : l.x > SIDE_THRESHOLD ? Side.Right : Side.Center;
            return PlayAt(side, l * EAR_RADIUS, listener);
        }

        // Heard from the side the movement came from: the whoosh followed by the gore
        // hit, or the plain swing when no hit clip is bundled. Returns whether anything
        // was played.
        public static bool Play(Side side)
        {
            var listener = FindListener();
            if (listener == null)
                return false;
            var hit = HitClip(side);
            if (hit == null)
                return PlayAt(Clip(side), Offset(side), listener);
            // The whoosh's own result is ignored, so the hit still plays when no whoosh clip
            // loads, and the returned value reports only the hit.
            PlayWhoosh(side);
            return PlayAt(hit, Offset(side), listener, GORE_AFTER_WHOOSH);
        }

        /// <summary>
        /// Each offset is about 1 unit from the listener: 0.9 to the side and 0.5 ahead, 1 above or
        /// below and 0.5 ahead, or 1 straight ahead.
        /// </summary>
        private static Vector3 Offset(Side side)
            => side == Side.Left ? new Vector3(-EAR_RADIUS, 0f, 0.5f)
             : side == Side.Right ? new Vector3(EAR_RADIUS, 0f, 0.5f)
             : side == Side.Up ? new Vector3(0f, 1f, 0.5f)
             : side == Side.Down ? new Vector3(0f, -1f, 0.5f)
             : new Vector3(0f, 0f, 1f);

        // Returns whether it could be played.
        public static bool PlayWhoosh(Side side)
        {
            var listener = FindListener();
            if (listener == null)
                return false;
            return PlayAt(WhooshClip(side), Offset(side), listener);
        }

        /// <summary>
        /// Returns 0 when neither the side's whoosh clip nor the centre one is loaded.
        /// </summary>
        public static float WhooshLength(Side side)
        {
            var c = WhooshClip(side);
            return c != null ? c.length : 0f;
        }

        private static bool PlayAt(Side side, Vector3 localOffset, Transform listener)
            => PlayAt(Clip(side), localOffset, listener);

        private static bool PlayAt(AudioClip clip, Vector3 localOffset, Transform listener, float delay = 0f)
        {
            if (clip == null)
                return false;
            // A new host for each call lets sounds overlap, and parenting it to the listener keeps
            // the offset tied to the listener's position and facing.
            var host = new GameObject("SwordClash");
            host.transform.SetParent(listener, false);
            host.transform.localPosition = localOffset;
            var src = host.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // The offsets lie close to this 1-unit minimum, so the level barely drops and
            // direction carries the cue.
            src.minDistance = 1f;
            src.maxDistance = 10f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            var bound = host.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(BASELINE);
            if (delay > 0f)
                src.PlayDelayed(delay);
            else
                src.Play();
            // The host is destroyed 0.2 s after the delay and the clip are over, so a 1.5 s hit
            // delayed 0.12 s is removed at 1.82 s.
            Object.Destroy(host, delay + clip.length + 0.2f);
            return true;
        }

        private static AudioClip Clip(Side side)
        {
            if (!_loaded)
            {
                _center = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Swing_Center");
                _left = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Swing_Left");
                _right = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Swing_Right");
                _loaded = true;
            }
            // Left and Right fall back to the centre swing when their own clip is missing, and Up,
            // Down and Center always use the centre swing.
            return side == Side.Left ? _left ?? _center : side == Side.Right ? _right ?? _center : _center;
        }

        private static AudioClip WhooshClip(Side side)
        {
            if (!_whooshLoaded)
            {
                _whooshCenter = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Whoosh_Center");
                _whooshLeft = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Whoosh_Left");
                _whooshRight = Resources.Load<AudioClip>("Audio/SFX/Combat/Sword_Whoosh_Right");
                _whooshLoaded = true;
            }
            return side == Side.Left ? _whooshLeft ?? _whooshCenter
                : side == Side.Right ? _whooshRight ?? _whooshCenter : _whooshCenter;
        }

        private static Transform FindListener()
        {
            var lst = Object.FindFirstObjectByType<AudioListener>();
            return lst != null ? lst.transform : null;
        }
    }
}
