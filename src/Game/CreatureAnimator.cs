/*
 * Plays clips on an AnimatedModel for one ForestEnemyBase. Start subscribes to static enemy
 * events, and each handler ignores events for other enemies. A telegraph starts an attack one-shot
 * timed to land on cue, and death plays Die and sets a flag that stops all later animation.
 * Between one-shots, Update estimates ground speed from position changes, smooths it, and loops
 * idle, sleep, walk or run to match.
 */
using System;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    public sealed class CreatureAnimator : MonoBehaviour
    {
        ForestEnemyBase _enemy;
        AnimatedModel _model;
        public string Idle = "Idle", Walk = "Walk", Run = "Walk", Attack = "Attack", Die = "Die", Sleep;
        Vector3 _last;
        float _speed;
        bool _dead;
        /// <summary>
        /// WalkSpeedRef is the speed at which the walk loop plays at rate 1. RunAbove is the
        /// smoothed speed above which the run clip is used.
        /// </summary>
        public float WalkSpeedRef = 1.5f, RunAbove = 99f;
        /// <summary>
        /// Fraction of the attack clip at which its hit lands, used to time the clip against the
        /// telegraph.
        /// </summary>
        public float ImpactAt = 0.55f;

        public static CreatureAnimator Attach(ForestEnemyBase enemy, AnimatedModel model)
        {
            // Returns null with nothing attached when there is no model.
            if (model == null) return null;
            var c = enemy.gameObject.AddComponent<CreatureAnimator>();
            c._enemy = enemy;
            c._model = model;
            return c;
        }

        void Start()
        {
            _last = transform.position;
            ForestEnemyBase.TelegraphStarted += OnTelegraph;
            ForestEnemyBase.Died += OnDied;
            _model?.Play(Idle, 0f, 1f);
        }

        void OnDestroy()
        {
            ForestEnemyBase.TelegraphStarted -= OnTelegraph;
            ForestEnemyBase.Died -= OnDied;
        }

        void OnTelegraph(ForestEnemyBase e, ForestEnemyBase.TelegraphKind kind, float toLand)
        {
            if (e != _enemy || _dead || _model == null) return;
            float len = _model.AnimLength(Attack);
            if (len <= 0f) return;
            // Example: a 1.2 s clip with ImpactAt 0.55 reaches impact at 0.66 s. With toLand = 0.5
            // the rate is 1.32. toLand is floored at 0.15 and the rate is clamped to 0.35–3.
            float rate = Mathf.Clamp(len * ImpactAt / Mathf.Max(0.15f, toLand), 0.35f, 3f);
            _model.OneShot(Attack, 0.1f, rate, false);
        }

        public void WalkCycleOver(float seconds)
        {
            if (_dead || _model == null) return;
            float len = _model.AnimLength(Walk);
            // Stretches one walk cycle over the given time. A 1 s clip over 2 s plays at rate 0.5,
            // and the time is floored at 0.2 s.
            if (len > 0f) _model.OneShot(Walk, 0.15f, len / Mathf.Max(0.2f, seconds), false);
        }

        public void FallOver()
        {
            if (_dead || _model == null) return;
            _model.OneShot(Die, 0.1f, 1f, false);
        }

        void OnDied(ForestEnemyBase e)
        {
            if (e != _enemy || _dead || _model == null) return;
            _dead = true;
            _model.OneShot(Die, 0.1f, 1f, true);
        }

        void Update()
        {
            if (_model == null || _dead) return;
            // Catches a death even if the Died event was missed.
            if (_enemy != null && _enemy.IsDead) { OnDied(_enemy); return; }
            // Floored so a zero frame time can't divide by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            var d = transform.position - _last;
            _last = transform.position;
            float spd = new Vector2(d.x, d.z).magnitude / dt;
            // A jump over 30 units per second counts as a teleport, not movement.
            if (spd > 30f) spd = 0f;
            // Frame-rate independent exponential smoothing that closes most of the gap within
            // about 1/8 s.
            _speed = Mathf.Lerp(_speed, spd, 1f - Mathf.Exp(-dt * 8f));

            // Loops never cut into a running one-shot.
            if (_model.InOneShot) return;
            // With no Sleep clip, idle plays at 0.35 speed instead.
            if (IsAsleep != null && IsAsleep()) { _model.Play(string.IsNullOrEmpty(Sleep) ? Idle : Sleep, 0.6f, string.IsNullOrEmpty(Sleep) ? 0.35f : 1f); return; }
            if (_speed < 0.2f) { _model.Play(Idle, 0.3f, 1f); return; }
            if (_speed > RunAbove) { _model.Play(Run, 0.2f, Mathf.Clamp(_speed / RunAbove, 0.8f, 1.6f)); return; }
            // Example: a speed of 3 with WalkSpeedRef 1.5 gives rate 2, the top of the 0.5–2
            // clamp.
            _model.Play(Walk, 0.25f, Mathf.Clamp(_speed / WalkSpeedRef, 0.5f, 2f));
        }

        /// <summary>
        /// Optional predicate set by the owner. When null, the sleep branch is skipped.
        /// </summary>
        public System.Func<bool> IsAsleep;
    }
}
