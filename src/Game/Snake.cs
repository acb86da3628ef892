/*
 * Implements a snake that never moves and has no contact damage, so it can only hurt the player
 * through a timed hiss-then-strike. RunAI runs a small phase machine. Idle becomes Warning once
 * the player is close and the shared ForestEnemyBase strike reservation succeeds. After the
 * windup, Warning either kills the player and becomes the terminal Dead phase, or misses and
 * returns to Idle with a cooldown. One AudioSource, _voice, is shared by the hiss, attack and
 * slither sounds, and a single StopHiss invoke cuts off whichever is playing. SpiritWar is a
 * separate static holder of per-game state that ResetForNewGame returns to its starting values.
 */
using System;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>The snake - a wild threat that can land a killing blow. It hisses before it strikes,
    /// and misses if the player is no longer in reach when it does.</summary>
    public sealed class Snake : ForestEnemyBase
    {
        public override string DisplayName { get { return "snake"; } }
        const string AUDIO = "Audio/Enemies/Snake/";

        /// <summary>Range at which the hiss starts, and range at which the strike lands.</summary>
        const float WARN_RANGE = 5.5f, STRIKE_RANGE = 1.6f;
        /// <summary>Hiss run before striking.</summary>
        const float HISS_WINDUP = 1.2f;
        /// <summary>Movement slither, random gap.</summary>
        const float SLITHER_MIN_GAP = 10f, SLITHER_MAX_GAP = 22f;
        /// <summary>
        /// Slither pieces only play while the player is within 18 units, and each piece lasts 1.5
        /// seconds.
        /// </summary>
        const float SLITHER_PLAYER_RANGE = 18f, SLITHER_PIECE_SECONDS = 1.5f;
        /// <summary>
        /// After a miss, the snake waits 6 seconds before it can hiss again.
        /// </summary>
        const float POST_MISS_COOLDOWN = 6f;

        AudioClip _hissClip, _attackClip, _moveClip;
        AudioClip _devourClip;

        /// <summary>
        /// Dead is terminal: Strike sets it, and RunAI returns at once afterwards.
        /// </summary>
        enum Phase { Idle, Warning, Dead }
        Phase _phase;
        /// <summary>
        /// These are Time.time timestamps in seconds. _coolUntil starts at zero, so the first hiss
        /// needs no cooldown.
        /// </summary>
        float _warningStartedAt, _nextSlitherAt, _coolUntil;

        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.Monster;
            Wound = PlayerStats.WoundTier.Large;
            // With 999 health, zero touch damage and zero speed, the snake stays where it is, and
            // Strike is the only thing that harms the player.
            MaxHealth = 999;
            _health = MaxHealth;
            DamageOnTouch = 0;
            MoveSpeed = 0f;
            SightRange = WARN_RANGE;
            AttackRange = STRIKE_RANGE;
            AttackCooldown = 6f;

            _hissClip = UnityEngine.Resources.Load<AudioClip>(AUDIO + "Snake_Warning_Hiss");
            _attackClip = UnityEngine.Resources.Load<AudioClip>(AUDIO + "Snake_Attack");
            _moveClip = UnityEngine.Resources.Load<AudioClip>(AUDIO + "Snake_Move");
            _devourClip = UnityEngine.Resources.Load<AudioClip>(AUDIO + "Snake_Devour");
            // The voice is optional. When present, it sits near the ground and is heard from 1 to
            // 20 units away.
            if (_voice != null)
            {
                _voice.transform.localPosition = new Vector3(0f, 0.2f, 0f);
                _voice.minDistance = 1f;
                _voice.maxDistance = 20f;
            }
            // The first slither sound comes a random 10 to 22 seconds after Start.
            _nextSlitherAt = Time.time + UnityEngine.Random.Range(SLITHER_MIN_GAP, SLITHER_MAX_GAP);

            // The snake gets a small trigger capsule near the ground, so it registers trigger
            // overlaps without physically blocking anything.
            var cap = gameObject.AddComponent<CapsuleCollider>();
            cap.isTrigger = true;
            cap.height = 0.4f;
            cap.radius = 0.3f;
            cap.center = new Vector3(0f, 0.1f, 0f);
        }

        protected override void RunAI()
        {
            if (_phase == Phase.Dead) return;
            float d = DistToPlayer();

            // Slithering is limited to Idle so it cannot cut across a hiss. PlayPiece also refuses
            // to play while the voice is busy.
            if (Time.time >= _nextSlitherAt && _phase == Phase.Idle
                && d < SLITHER_PLAYER_RANGE && _moveClip != null)
            {
                PlayPiece(_moveClip, SLITHER_PIECE_SECONDS, 0.55f);
                _nextSlitherAt = Time.time + UnityEngine.Random.Range(SLITHER_MIN_GAP, SLITHER_MAX_GAP);
            }

            switch (_phase)
            {
                case Phase.Idle:
                    // A hiss needs three things: the cooldown has passed, the player is inside 5.5
                    // units, and TryReserveStrike returns true. If any of these fails, the check
                    // simply repeats on the next AI tick.
                    if (Time.time >= _coolUntil && d < WARN_RANGE
                        && ForestEnemyBase.TryReserveStrike(HISS_WINDUP))
                        BeginWarning();
                    break;

                case Phase.Warning:
                    // Player moved well beyond the warning range: the hiss ends with no harm done.
                    if (d > WARN_RANGE + 2.25f)
                    {
                        // The warning is cancelled only beyond 5.5 + 2.25 = 7.75 units. A player
                        // at 7 units keeps the hiss going, while one at 8 ends it with a 2-second
                        // cooldown.
                        _phase = Phase.Idle;
                        _coolUntil = Time.time + 2f;
                        if (_voice != null && _voice.isPlaying) _voice.Stop();
                    }
                    else if (Time.time - _warningStartedAt >= HISS_WINDUP)
                    {
                        // Distance is checked once, when 1.2 seconds have elapsed. A player at 1.5
                        // units is struck and one at 2 units is missed.
                        if (d <= STRIKE_RANGE) Strike(); else Miss();
                    }
                    break;
            }
        }

        void BeginWarning()
        {
            _phase = Phase.Warning;
            _warningStartedAt = Time.time;
            _state = State.Aggro;
            if (_voice != null && _hissClip != null)
            {
                _voice.clip = _hissClip;
                _voice.volume = 0.95f;
                // Rewinding to the start matters because PlayPiece may have left the voice at a
                // random offset.
                _voice.time = 0f;
                _voice.PlayScheduled(AudioSettings.dspTime);
                // Any pending stop from an earlier slither piece is cancelled so it cannot cut the
                // hiss short. The new stop lands at 1.25 seconds, just after the 1.2-second
                // windup.
                CancelInvoke(nameof(StopHiss));
                Invoke(nameof(StopHiss), 1.25f);
            }
            ForestEnemyBase.NoteBlowLanded();
            UnityEngine.Debug.Log("[SNAKE] hiss - a strike is coming");
        }

        void StopHiss()
        {
            if (_voice != null && _voice.isPlaying) _voice.Stop();
        }

        void Strike()
        {
            // Dead is set first so no further AI tick can hiss or strike again.
            _phase = Phase.Dead;
            _state = State.Aggro;
            if (_voice != null && _attackClip != null)
            {
                _voice.clip = _attackClip;
                _voice.volume = 1f;
                _voice.Play();
            }
            // The kill is handed to PlayerStats along with the death message, the devour clip and
            // the snake's position.
            PlayerStats.KillPlayer("The snake sinks its fangs into you. Venom.", _devourClip, transform.position);
        }

        void Miss()
        {
            _phase = Phase.Idle;
            _state = State.Patrol;
            // Time.time + 6 blocks a new hiss for six seconds.
            _coolUntil = Time.time + POST_MISS_COOLDOWN;
            UnityEngine.Debug.Log("[SNAKE] struck at empty air; the player had moved");
        }

        /// <summary>Play a piece of a long recording from a random start point, short of the end
        /// so pieces differ. Does nothing while the voice is already playing.</summary>
        void PlayPiece(AudioClip clip, float seconds, float volume)
        {
            if (_voice == null || clip == null || _voice.isPlaying) return;
            _voice.clip = clip;
            _voice.volume = volume;
            // For a 10-second recording and a 1.5-second piece, maxStart is 10 - 1.5 - 0.1 = 8.4,
            // so playback starts somewhere in 0 to 8.4 seconds. Any clip shorter than 1.6 seconds
            // plays from 0.
            float maxStart = Mathf.Max(0f, clip.length - seconds - 0.1f);
            _voice.time = maxStart > 0f ? UnityEngine.Random.Range(0f, maxStart) : 0f;
            _voice.Play();
            // StopHiss is reused to end the piece after the given number of seconds, replacing any
            // earlier pending stop.
            CancelInvoke(nameof(StopHiss));
            Invoke(nameof(StopHiss), seconds);
        }
    }

    /// <summary>The spirit war in one place: which spirits count as hunters, and the per-game
    /// spirit-war state.</summary>
    public static class SpiritWar
    {
        public static bool Hunts(SpiritFoe.Kind k)
        {
            // Exactly these four kinds return true; every other kind returns false.
            return k == SpiritFoe.Kind.Pontianak || k == SpiritFoe.Kind.Langsuir
                || k == SpiritFoe.Kind.Toyol || k == SpiritFoe.Kind.HantuRaya;
        }

        /// <summary>Whether the salt lamp has been smashed.</summary>
        public static bool LampSmashed;
        /// <summary>
        /// This is a set of string keys, so adding the same key twice has no effect.
        /// ResetForNewGame empties it.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> Beaten = new System.Collections.Generic.HashSet<string>();

        /// <summary>Toyols left in the gang.</summary>
        public static int ToyolsLeft = TOYOL_GANG;
        /// <summary>
        /// Because it is a const, the value 3 is fixed at compile time, so the ToyolsLeft
        /// initializer above gets 3 even though it is declared first.
        /// </summary>
        public const int TOYOL_GANG = 3;

        /// <summary>Clear the per-game spirit-war state.</summary>
        public static void ResetForNewGame()
        {
            // Every piece of spirit-war state is restored to its starting value: the lamp is
            // intact, the beaten set is empty, and the full Toyol gang is back.
            LampSmashed = false;
            Beaten.Clear();
            ToyolsLeft = TOYOL_GANG;
        }
    }
}
