using UnityEngine;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    // Una, the dragon of the summit finale. He circles the tower, dives and
    // breathes fire, lands twice when wounded, and flees after his first
    // landing. Away from the tower he grows stronger and slowly heals.
    public sealed class Una : ForestEnemyBase
    {
        /// <summary>
        /// Centre starts at the tower. Take-off moves it 170 m out, drifting moves it up to 220 m
        /// out, each blow while far pulls it 25 m back, and coming back within 60 m snaps it to the
        /// tower.
        /// </summary>
        public Vector3 Centre = SummitFinale.Tower;   // where his circuit is, right now

        public override string DisplayName => "Una";

        public const int HEALTH = 14;

        enum Act { Arrive, Circle, Telegraph, Dive, Hover, Breath, Landed, Climb }
        /// <summary>
        /// Telegraph and Breath have no case in RunAI, so he hangs where he is while those
        /// coroutines count down.
        /// </summary>
        Act _act = Act.Arrive;
        float _angle;
        float _nextAttack;
        float _until;
        float _nextRegen;
        Vector3 _strikeAt;
        Vector3 _landAt;
        Vector3 _hoverAt;
        int _landings;          // on the roof
        bool _fled;             // turned away over the forest
        bool _tailNext;
        // Set while he is near the tower; cleared once he is far away, so the
        // return over the walls is reported once.
        bool _heldBackSaid = true;
        /// <summary>
        /// The capsule lies along local z (direction 2), the length of his body.
        /// </summary>
        Collider _col;
        AudioSource _wings;
        AudioClip _roar, _inhale, _fire;
        Coroutine _attack;

        protected override State InitialState() { return State.Aggro; }

        protected override void Start()
        {
            base.Start();
            MaxHealth = HEALTH;
            _health = HEALTH;
            Tier = PlayerStats.EnemyTier.Dragon;
            Wound = PlayerStats.WoundTier.Large;
            KillPointsOverride = 10000;

            _roar = Resources.Load<AudioClip>("Audio/Enemies/Una/Una_Roar");
            _inhale = Resources.Load<AudioClip>("Audio/Enemies/Una/Una_Inhale");
            _fire = Resources.Load<AudioClip>("Audio/Enemies/Una/Una_Fire");
            if (_voice != null) { _voice.maxDistance = 400f; _voice.minDistance = 15f; }

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.direction = 2;
            col.height = 12f;
            col.radius = 2.5f;
            col.center = new Vector3(0f, 2f, 0f);
            _col = col;

            var m = AnimatedModel.BuildCreature(gameObject, "Creatures/Una_Dragon.glb", 180f);
            if (m != null)
            {
                m.SetScale(3.4f);                 // a dragon fills the arena
                m.BoneLight("Head", new Color(1f, 0.35f, 0.08f), 4f, 12f, Vector3.zero);
                m.Play("Flying_loop", 0f, 1f);
            }

            // The wing-beat, there always — it is how his height is told.
            _wings = gameObject.AddComponent<AudioSource>();
            _wings.clip = Resources.Load<AudioClip>("Audio/Enemies/Una/Una_Wings");
            _wings.loop = true;
            _wings.spatialBlend = 1f;
            _wings.rolloffMode = AudioRolloffMode.Logarithmic;
            _wings.minDistance = 12f;
            _wings.maxDistance = 350f;
            _wings.spatialize = true;
            _wings.spatializePostEffects = false;
            _wings.playOnAwake = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(_wings);
            var wbsa = gameObject.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            wbsa.Bus = "SFX";
            wbsa.SetBaseline(0.8f);
            if (_wings.clip != null) _wings.Play();

            Roar();
        }

        void Roar(float vol = 1f)
        {
            if (_voice != null && _roar != null)
                _voice.PlayOneShot(_roar, vol * (0.7f + 0.5f * Strength));
        }

        // ---- Distance from the tower ----------------------------------------
        // The further from the tower, the stronger.
        float Strength => Mathf.Clamp01((MiririxBattle.FlatDistance(Centre, TowerPos) - 40f) / 120f);
        /// <summary>
        /// Strength rises from 0 at 40 m to 1 at 160 m from the tower, so 100 m gives 0.5. Far
        /// starts at 60 m, where Strength is already about 0.17.
        /// </summary>
        bool Far => MiririxBattle.FlatDistance(Centre, TowerPos) > 60f;
        static Vector3 TowerPos => SummitFinale.Tower;

        /// Telegraph time, shorter the stronger he is, never below 0.8 s.
        float Telling(float near, float far) { return Tell(Mathf.Max(0.8f, Mathf.Lerp(near, far, Strength))); }

        protected override void RunAI()
        {
            // The body can only be struck when the player is close enough to him.
            Vector3 off = transform.position - _playerT.position;
            // The collider is off unless the player is within 4.5 m vertically and 9 m flat, so a
            // blow only lands from close by.
            _col.enabled = Mathf.Abs(off.y) < 4.5f
                           && new Vector2(off.x, off.z).magnitude < 9f;

            bool carried = SummitFinale.Carried;
            if (Far)
            {
                // Away, he drifts further out and heals.
                if (!carried || SummitFinale.Instance == null
                             || SummitFinale.Instance.Balance < 0.5f)
                {
                    Vector3 d = Centre - TowerPos;
                    d.y = 0f;
                    if (d.magnitude < 220f)
                        Centre += d.normalized * 1.5f * Time.deltaTime;
                }
                if (Time.time >= _nextRegen)
                {
                    // _nextRegen starts at 0, so the first heal comes as soon as he is far. After
                    // that he heals one health every 25 s, never above HEALTH.
                    _nextRegen = Time.time + 25f;
                    if (_health < HEALTH) { _health++; Debug.Log($"[UNA] grows stronger away from the castle: {_health}"); }
                }
                _heldBackSaid = false;
            }
            else if (!_heldBackSaid)
            {
                _heldBackSaid = true;   // once, on the way back over the walls
                // Crossing back inside 60 m resets his circuit to the tower itself.
                Centre = TowerPos;
                SummitFinale.Instance?.UnaHeldBack();
            }

            switch (_act)
            {
                case Act.Arrive:
                case Act.Climb:
                    if (Fly(RingPoint(), 16f) < 6f)
                    {
                        _act = Act.Circle;
                        // At full strength the 4–7 s gap shrinks to 2.8–4.9 s.
                        _nextAttack = Time.time + UnityEngine.Random.Range(4f, 7f) * Mathf.Lerp(1f, 0.7f, Strength);
                    }
                    break;

                case Act.Circle:
                    // While carried he neither circles nor lands, and he skips the dive and breath
                    // attacks. The break comes before all of them.
                    if (carried)
                    {
                        // While the player is carried he hovers over the centre
                        // and snaps during the tug.
                        Fly(Centre + Vector3.up * 14f, 10f);
                        TugAttack();
                        break;
                    }
                    _angle += 0.35f * Time.deltaTime;
                    Fly(RingPoint(), 14f);
                    if (!Far)
                    {
                        // Landings only happen at the tower.
                        if ((_health <= 9 && _landings == 0) || (_health <= 4 && _landings == 1))
                        { Land(); break; }
                    }
                    if (Time.time >= _nextAttack)
                    {
                        // Both coroutines change _act on their first step, so Circle does not
                        // start a second attack on the next frame.
                        _attack = UnityEngine.Random.value < 0.6f ? StartCoroutine(Dive()) : StartCoroutine(Breath());
                    }
                    break;

                case Act.Dive:
                    {   // stoops, claws down, then flares back up
                        // He resolves the dive once within 2 m of a point 1.5 m above the strike
                        // mark.
                        if (Fly(_strikeAt + Vector3.up * 1.5f, 26f) < 2f) ResolveDive();
                        break;
                    }

                case Act.Hover:
                    Fly(_hoverAt, 4f);
                    if (Time.time >= _until) _act = Act.Climb;
                    break;

                case Act.Landed:
                    // On the roof: holds a while, takes off again.
                    Fly(_landAt + Vector3.up * 2.5f, 8f);
                    // The _attack check stops a second landed attack from starting while one is
                    // still winding up.
                    if (Time.time >= _until) TakeOff();
                    else if (Time.time >= _nextAttack && _attack == null)
                        _attack = StartCoroutine(LandedAttack());
                    break;
            }
        }

        Vector3 RingPoint()
        {
            // Near the tower the ring is wide; away, it is tighter, and follows
            // a flying player's height.
            float r = Far ? 26f : 32f;
            // Far away and with the player flying, the ring sits 8 m above the player. Otherwise
            // it sits 14 m above the tower.
            float y = Far && PlayerController.Flying ? _playerT.position.y + 8f : TowerPos.y + 14f;
            return new Vector3(Centre.x + Mathf.Cos(_angle) * r, y, Centre.z + Mathf.Sin(_angle) * r);
        }

        /// <summary>
        /// Moves at most speed × deltaTime this frame and returns the distance still left, which
        /// callers use as their arrival test.
        /// </summary>
        float Fly(Vector3 to, float speed)
        {
            Vector3 d = Vector3.ClampMagnitude(to - transform.position, speed * Time.deltaTime);
            transform.position += d;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            // LookRotation needs a nonzero vector, and a purely vertical step must not turn him.
            if (flat.sqrMagnitude > 0.000001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(flat), 3f * Time.deltaTime);
            return (to - transform.position).magnitude;
        }

        // ---- Dive: aimed at where you were standing -------------------------
        System.Collections.IEnumerator Dive()
        {
            // The strike point is fixed when the telegraph starts, so stepping more than 2.6 m
            // away before he arrives avoids the hit.
            _act = Act.Telegraph;
            float wind = Telling(1.6f, 1.1f);
            _strikeAt = _playerT.position;
            Roar();
            Accessibility.Speech.SayUrgent("Una dives at you.");
            AnnounceTelegraph(TelegraphKind.Spring, wind);
            yield return new WaitForSeconds(wind);
            _act = Act.Dive;
            // _attack is cleared before the flight down, so a blow during the dive itself does not
            // cancel it.
            _attack = null;
        }

        void ResolveDive()
        {
            if (Vector3.Distance(_playerT.position, _strikeAt) < 2.6f) HitPlayer();
            // and flares up, hovering a moment just behind the strike point
            _act = Act.Hover;
            Vector3 awayAt = -transform.forward;
            awayAt.y = 0f;
            // The hover point is 1.8 m behind the strike point and 1.2 m up. If he faces straight
            // up or down, world forward is used instead.
            _hoverAt = _strikeAt + (awayAt.sqrMagnitude > 0.01f ? awayAt.normalized : Vector3.forward) * 1.8f
                       + Vector3.up * 1.2f;
            _until = Time.time + 2.5f;
            MarkExchange();
        }

        // ---- Breath: a channelled band, aimed at where you were -------------
        System.Collections.IEnumerator Breath()
        {
            _act = Act.Breath;
            float gather = Telling(1.8f, 1.2f);
            // The target is taken before the gather, so moving 4 m or more from it in time avoids
            // the fire.
            Vector3 target = _playerT.position;
            if (_voice != null && _inhale != null) _voice.PlayOneShot(_inhale);
            Accessibility.Speech.SayUrgent("Una draws breath. Fire is coming.");
            AnnounceTelegraph(TelegraphKind.Breath, gather);
            yield return new WaitForSeconds(gather);
            if (_voice != null && _fire != null) _voice.PlayOneShot(_fire);
            FireAt(target);
            // standing where he breathed is hurt enough
            if (Vector3.Distance(_playerT.position, target) < 4f) HitPlayer();
            yield return new WaitForSeconds(1f);
            _act = Act.Climb;
            _nextAttack = Time.time + UnityEngine.Random.Range(6f, 9f) * Mathf.Lerp(1f, 0.7f, Strength);
            _attack = null;
        }

        void FireAt(Vector3 at)
        {
            // A few short-lived flames scattered around the target.
            var glow = Resources.Load<Material>("Visual/VillageGlow");
            // Without the material no flames appear, but the damage check in Breath still runs.
            if (glow == null) return;
            var flames = new GameObject("UnaFire");
            flames.transform.position = at;
            for (int i = 0; i < 4; i++)
            {
                var p = new GameObject("Flames");
                p.transform.SetParent(flames.transform, false);
                p.transform.localPosition = new Vector3(
                    UnityEngine.Random.Range(-2.5f, 2.5f), 0f, UnityEngine.Random.Range(-2.5f, 2.5f));
                ForestVillages.Bonfire(p.transform, glow);
            }
            Destroy(flames, 3f);
        }

        // ---- While the tug is on: a quick, telegraphed snap ------------------
        void TugAttack()
        {
            var inst = SummitFinale.Instance;
            if (inst == null || _attack != null) return;
            // A snap starts only when Balance is at least 0.85, and it lands only if Balance is
            // still 0.75 or more when the wind-up ends.
            if (inst.Balance < 0.85f || Time.time < _nextAttack) return;
            _attack = StartCoroutine(Snap(() => SummitFinale.Instance != null
                                                && SummitFinale.Instance.Balance >= 0.75f));
        }

        System.Collections.IEnumerator Snap(System.Func<bool> stillInReach)
        {
            float wind = Telling(1.3f, 1.0f);
            Roar(0.7f);
            Accessibility.Speech.SayUrgent("Una snaps at you.");
            AnnounceTelegraph(TelegraphKind.Strike, wind);
            yield return new WaitForSeconds(wind);
            if (stillInReach()) HitPlayer();
            // This gap is not scaled by Strength.
            _nextAttack = Time.time + UnityEngine.Random.Range(3f, 5f);
            _attack = null;
        }

        // ---- Landed on the tower ---------------------------------------------
        void Land()
        {
            _act = Act.Landed;
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // He lands 8 m from the tower at a random angle and holds 2.5 m above that point. He
            // stays 10 s, first attacking after 3 s.
            _landAt = TowerPos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                      * 8f;
            _until = Time.time + 10f;
            _nextAttack = Time.time + 3f;
            Accessibility.Speech.SayUrgent("Una lands on the tower.");
            Roar();
            Debug.Log($"[UNA] lands on the tower ({_health} health)");
        }

        System.Collections.IEnumerator LandedAttack()
        {
            // _tailNext starts false, so the first landed attack is the tail sweep, then they
            // alternate.
            _tailNext = !_tailNext;
            if (_tailNext)
            {
                // The tail sweep reaches further than a snap.
                float wind = Telling(1.3f, 1.0f);
                Accessibility.Speech.SayUrgent("His tail sweeps.");
                AnnounceTelegraph(TelegraphKind.Strike, wind);
                yield return new WaitForSeconds(wind);
                if (MiririxBattle.FlatDistance(_playerT.position, transform.position) < 6f) HitPlayer();
            }
            else
            {
                // The nested Snap sets its own 3–5 s gap and clears _attack. The lines below then
                // replace that gap with 2.5–4 s.
                yield return Snap(() => MiririxBattle.FlatDistance(_playerT.position, transform.position) < 4f);
            }
            _nextAttack = Time.time + UnityEngine.Random.Range(2.5f, 4f);
            _attack = null;
        }

        void TakeOff()
        {
            _landings++;
            _attack = null;
            Accessibility.Speech.SayUrgent("Una takes to the air.");
            // He flees only after the first landing. After the second he climbs back to his ring
            // at the tower.
            if (!_fled)
            {
                _fled = true;
                // After his first landing he flees far from the tower.
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // 170 m out gives (170 − 40) / 120, clamped to full Strength.
                Centre = TowerPos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 170f;
                Accessibility.Speech.SayUrgent(
                    "Una flees over Miririx. Away from the castle, he grows stronger.");
                Debug.Log("[UNA] flees over Miririx");
                SummitFinale.Instance?.UnaFled();
            }
            _act = Act.Climb;
        }

        // ---- Hurt, fleeing, and death ----------------------------------------
        void HitPlayer()
        {
            MarkExchange();
            // The second argument is true only beyond 100 m from the tower, where Strength passes
            // 0.5.
            PlayerStats.OnPlayerHit(this, Strength > 0.5f);
        }

        public override bool ApplyDamage(int amount)
        {
            if (_state == State.Dead) return false;
            // No single blow takes more than two health.
            if (base.ApplyDamage(Mathf.Min(amount, 2))) return true;

            Roar(0.8f);
            // A pending dive, breath or snap is cancelled by a blow, but attacks on the roof are
            // not.
            if (_attack != null && _act != Act.Landed)
            { StopCoroutine(_attack); _attack = null; _act = Act.Climb; }

            // A blow while he is far away draws him back toward the tower.
            if (Far)
            {
                Vector3 back = TowerPos - Centre;
                back.y = 0f;
                // From 170 m it takes five blows (145, 120, 95, 70, 45) to bring him inside 60 m.
                Centre += back.normalized * Mathf.Min(25f, back.magnitude);
            }
            SummitFinale.Instance?.UnaStruck();
            Debug.Log($"[UNA] struck: {_health} left, {MiririxBattle.FlatDistance(Centre, TowerPos):0} m from the castle");
            return false;
        }

        protected override void OnDeath()
        {
            Roar(1.2f);
            Accessibility.Speech.SayUrgent("Una falls from the sky.");
            PlayerStats.OnEnemyKilled(this, -1f);
            if (_wings != null) _wings.Stop();
            Debug.Log("[UNA] Una is dead");
            StartCoroutine(Fall());
            SummitFinale.Instance?.Victory();
        }

        /// Falls, gathering speed, then is removed.
        System.Collections.IEnumerator Fall()
        {
            // Speed grows from 6 to 38 m/s, a drop of about 88 m over the 4 s.
            for (float t = 0f; t < 4f; t += Time.deltaTime)
            {
                transform.position += Vector3.down * (6f + 8f * t) * Time.deltaTime;
                yield return null;
            }
            Destroy(gameObject);
        }
    }
}
