/*
 * The summit finale is run as one script. Start runs as a coroutine: it marks the finale active,
 * finds the player and loops the castle hum. It then spawns the Boss at a guard post, waits until
 * he dies, and spawns Una far off the tower. Other code calls the public methods UnaFled,
 * UnaHeldBack, UnaStruck and Victory, which change the static flags Carried,
 * PlayerController.Flying and InputLocked. Update reads those flags every frame to run either the
 * tug of war or free flight. OnDestroy resets the flags. PuppetBoss tunes a Predator and builds
 * its own scrape sound from code.
 */
using System.Collections;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using PathwayToMiririx.UI;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    // The castle summit: a small arena atop the tower. The Boss fights
    // first, then Una arrives.
    public sealed class SummitFinale : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy only if it still points at this instance.
        /// </summary>
        public static SummitFinale Instance { get; private set; }

        // During the tug of war the player is carried by Satinacus's magic:
        // the game moves them, and their movement input is locked.
        public static bool Carried { get; private set; }

        /// <summary>
        /// The summit centre, 40 m up; every spawn, tug and flight position is an offset from it.
        /// </summary>
        public static readonly Vector3 Tower = new Vector3(0f, 40f, 0f);

        // Lines alternate during the pull: Satinacus's, then Toughie's.
        private static readonly (string key, string say)[] SatinacusLines =
        {
            ("tug_satinacus_2", "Up and away! Closer, closer. Say hello to his teeth."),
            ("tug_satinacus_3", "Don't wriggle so. It's terribly rude."),
            ("tug_satinacus_4", "Such a fuss. He only wants a little bite."),
        };
        /// <summary>
        /// TickTug picks the voice by key prefix, so keys in this list must not start with
        /// "tug_satinacus".
        /// </summary>
        private static readonly (string key, string say)[] ToughieLines =
        {
            ("tug_toughie_1", "Hold on to me! I won't let him have you!"),
            ("tug_toughie_2", "Pull back! Pull with me, now!"),
            ("tug_toughie_4", "Not today, Satinacus! Not this one!"),
        };

        private Transform _player;
        private CharacterController _cc;
        private PuppetBoss _boss;
        private Una _una;
        /// <summary>
        /// Used as the Lerp factor in TickTug, clamped to 0..1 there; StartTug sets it to 0.3.
        /// </summary>
        private float _balance;        // 0 near the tower, 1 at Una
        /// <summary>
        /// Compared against Time.time, in seconds.
        /// </summary>
        private float _nextTugLine;
        /// <summary>
        /// Its parity picks the speaker for the next tug line.
        /// </summary>
        private int _tugLine;
        /// <summary>
        /// Makes Victory run its routine only once.
        /// </summary>
        private bool _won;

        private IEnumerator Start()
        {
            Instance = this;
            // Cleared again only in VictoryRoutine.
            MiririxBattle.FinaleActive = true;
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p != null) { _player = p.transform; _cc = p.GetComponent<CharacterController>(); }

            // The castle murmur, heard across the whole tower.
            PlaceSound.Loop(transform, "CastleHum", Resources.Load<AudioClip>("Audio/Ambiance/Battle/Castle_Hum"),
                Tower + Vector3.up * 2f, 0.45f, 12f, 120f, "Environment");

            yield return new WaitForSeconds(4f);

            // The Boss stands on the ramparts and fights when met.
            var bg = new GameObject("TheBoss");
            // The Boss stands 8 m along +z from the tower and faces back towards its centre.
            bg.transform.position = Tower + new Vector3(0f, 0f, 8f);
            bg.transform.rotation = Quaternion.LookRotation(Vector3.back);
            _boss = bg.AddComponent<PuppetBoss>();
            _boss.HasGuardPost = true;
            _boss.GuardPost = bg.transform.position;
            Debug.Log("[FINALE] the Boss waits on the summit");

            while (_boss != null && !_boss.IsDead) yield return null;
            Debug.Log("[FINALE] the Boss has fallen");
            yield return new WaitForSeconds(4f);

            Speech.SayUrgent("A roar shakes the tower. Una comes for you.");
            var una = new GameObject("Una");
            // Una appears 30 m above and 170 m out from the tower.
            una.transform.position = Tower + new Vector3(0f, 30f, 170f);
            _una = una.AddComponent<Una>();
        }

        /// <summary>
        /// The static flags outlive this object, so they are reset here to keep the player from
        /// staying locked or flying after the scene ends.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Carried = false;
            PlayerController.Flying = false;
            PlayerController.InputLocked = false;
        }

        // Una flees: with the super wand the player flies after him,
        // without one Satinacus's tug of war begins.
        public void UnaFled()
        {
            // With the wand the player flies freely and Update runs TickFlight; no tug starts.
            if (Supplies.HasSuperWand)
            {
                PlayerController.Flying = true;
                Speech.SayUrgent("Your super wand lifts you into the air. Home rises, End descends. Fly after him.");
                Debug.Log("[FINALE] flying after Una with the super wand");
                return;
            }
            StartTug();
        }

        public void UnaHeldBack()
        {
            Speech.SayUrgent("Una is driven back to the castle. Here, he is held back.");
            // A set-down happens only during the tug; wand flight is left as it is.
            if (Carried) StartCoroutine(SetDown());
        }

        private void StartTug()
        {
            Carried = true;
            PlayerController.InputLocked = true;
            PlayerController.Flying = true;
            // The balance drifts up by 0.06 per second, so from 0.3 it reaches 1 (at Una) in about
            // 11.7 s if the player never presses a key.
            _balance = 0.3f;
            _tugLine = 0;
            // The first tug line comes 9 s after the tug starts.
            _nextTugLine = Time.time + 9f;
            Speech.SayUrgent("Satinacus seizes you and carries you towards Una. Press Down Arrow to pull back. Strike when Una is close.");
            Debug.Log("[FINALE] the tug of war begins");
        }

        private IEnumerator SetDown()
        {
            yield return new WaitForSeconds(1.5f);   // he drops you on the tower
            Carried = false;
            // An enabled CharacterController overrides direct position changes, so it is turned
            // off around the teleport.
            if (_cc != null) _cc.enabled = false;
            // The landing spot is 6 m towards -z from the tower centre and 0.6 m up.
            _player.position = Tower + new Vector3(0f, 0.6f, -6f);
            if (_cc != null) _cc.enabled = true;
            PlayerController.InputLocked = false;
            PlayerController.Flying = false;
            Debug.Log("[FINALE] set down on the tower");
        }

        // The player hit Una during the tug of war.
        public void UnaStruck()
        {
            if (!Carried) return;
            // A strike can lower the balance to 0.35 but never raises it; for example 0.8 becomes
            // 0.35 and 0.2 stays 0.2.
            _balance = Mathf.Min(_balance, 0.35f);
            DramaticVoice.Toughie("tug_toughie_3", "Strike him now, then come back to me!");
        }

        public float Balance => _balance;

        public void DevSkip()
        {
            // The Boss is dealt with first; only once he is dead does a skip deal 2 damage to Una.
            if (_boss != null && !_boss.IsDead) { _boss.ApplyDamage(999); return; }
            if (_una != null && !_una.IsDead) _una.ApplyDamage(2);
        }

        private void Update()
        {
            if (_player == null) return;
            // The tug runs only while Una lives; after that, TickFlight runs if Flying is still
            // set.
            if (Carried && _una != null && !_una.IsDead)
            {
                TickTug();
                return;
            }
            if (PlayerController.Flying) TickFlight();
        }

        // The tug: Down Arrow pulls back, while the balance drifts towards
        // Una. Lines alternate on a timer.
        private void TickTug()
        {
            // Each press takes off 0.07, while the drift adds 0.06 per second, so about one press
            // every 1.17 s holds the balance steady.
            if (Input.GetKeyDown(KeyCode.DownArrow)) _balance -= 0.07f;
            // The clamp comes after both the press and the drift, so a press at 0.03 stops at 0,
            // not -0.04.
            _balance = Mathf.Clamp01(_balance + 0.06f * Time.deltaTime);
            Vector3 u = _una.transform.position;
            Vector3 fromTower = u - Tower;
            fromTower.y = 0f;
            // If Una is within 1 m of the tower horizontally, the normal would be unstable, so +z
            // is used.
            Vector3 dir = fromTower.sqrMagnitude > 1f ? fromTower.normalized : Vector3.forward;
            // The player sits between a point off the tower and Una, as the
            // balance sets.
            Vector3 satinacus = Tower + dir * 23f + Vector3.up * 4f;
            // Una's end of the line is 2 m short of Una, towards the tower, and 1 m below him.
            Vector3 una = u - dir * 2f;
            una.y = u.y - 1f;
            // At a balance of 0.3 the player sits 30% of the way from the point off the tower to
            // Una.
            Vector3 want = Vector3.Lerp(satinacus, una, _balance);
            // Move respects collisions, so the player can fall short of want; without a controller
            // the position is set directly.
            if (_cc != null)
                _cc.Move(want - _player.position);
            else
                _player.position = want;
            Vector3 face = u - _player.position;
            face.y = 0f;
            // This skips LookRotation when the flat direction is near zero, that is, when the
            // player is almost directly over or under Una.
            if (face.sqrMagnitude > 0.01f)
                _player.rotation = Quaternion.LookRotation(face);
            if (Time.time >= _nextTugLine)
            {
                // Later lines come every 10–15 s, chosen at random.
                _nextTugLine = Time.time + Random.Range(10f, 15f);
                var line = _tugLine++ % 2 == 0
                    ? SatinacusLines[Random.Range(0, SatinacusLines.Length)]
                    : ToughieLines[Random.Range(0, ToughieLines.Length)];
                if (line.key.StartsWith("tug_satinacus"))
                    DramaticVoice.Satinacus(line.key, line.say);
                else
                    DramaticVoice.Toughie(line.key, line.say);
            }
        }

        // Up Arrow forward, Home up, End down, 5 m/s; height kept between
        // 8 m and 95 m, and within 260 m of the tower.
        private void TickFlight()
        {
            const float Speed = 5f;
            // Without a CharacterController, flight does nothing.
            if (_cc == null) return;
            var d = Vector3.zero;
            if (Input.GetKey(KeyCode.Home)) d += Vector3.up * Speed;
            if (Input.GetKey(KeyCode.End)) d += Vector3.down * Speed;
            if (Input.GetKey(KeyCode.UpArrow))
            {
                var f = _player.forward;
                f.y = 0f;
                // Forward is flattened so that Up Arrow moves level and never climbs.
                d += f.normalized * Speed;
            }
            Vector3 wanted = _player.position + d * Time.deltaTime;
            // This is world height, so the 8 m floor lies below the tower top at 40 m.
            wanted.y = Mathf.Clamp(wanted.y, 8f, 95f);
            var offset = wanted - Tower;
            offset.y = 0f;
            // Only the horizontal offset is limited; for example a point 300 m out is pulled back
            // to 260 m on the same bearing, keeping its height.
            if (offset.magnitude > 260f)
                wanted = Tower + offset.normalized * 260f + Vector3.up * (wanted.y - Tower.y);
            // The CharacterController's walls can stop it climbing outright;
            // the logged flags and heights make that visible for diagnosis.
            var was = _player.position;
            _cc.Move(wanted - _player.position);
            // A log is written on every 30th frame, and only while Home or End is held.
            if (d.y != 0f && Time.frameCount % 30 == 0)
                Debug.Log($"[FLIGHT] wanted {wanted.y:0.0}, at {_player.position.y:0.0} (was {was.y:0.0}), flags {_cc.collisionFlags}");
        }

        public void Victory()
        {
            // Repeat calls are ignored once victory has begun.
            if (_won) return;
            _won = true;
            StartCoroutine(VictoryRoutine());
        }

        private IEnumerator VictoryRoutine()
        {
            // This uses the same set-down spot as SetDown, so the ending starts on the tower.
            if (Carried || PlayerController.Flying)
            {
                Carried = false;
                PlayerController.Flying = false;
                if (_cc != null) _cc.enabled = false;
                _player.position = Tower + new Vector3(0f, 0.6f, -6f);
                if (_cc != null) _cc.enabled = true;
            }
            // Input is unlocked whether or not the player was carried.
            PlayerController.InputLocked = false;
            yield return new WaitForSeconds(5f);
            MiririxBattle.FinaleActive = false;
            Speech.SayUrgent("The Boss and Una are dead. Miririx is saved.");
            Debug.Log("[FINALE] victory: Miririx is saved");
            yield return new WaitForSeconds(6f);
            // The town's account of the battle is given once.
            if (!BattleWar.AccountGiven)
            {
                // The 18 s wait lets the account finish before the credits.
                BattleWar.GiveAccount();
                yield return new WaitForSeconds(18f);
            }
            PlayerController.Flying = false;
            MiririxBattle.InBattle = false;
            // When the credits finish, the callback fades to the StartMenu scene.
            CreditsRoll.Show(() =>
            {
                // Back to the title.
                SceneFader.FadeToScene("StartMenu", null, 0f);
            });
        }
    }

    // The Boss: a sword-wielding predator guarding the summit; his strikes
    // and pounces are announced by a scraping sound.
    public sealed class PuppetBoss : Predator
    {
        /// <summary>
        /// One clip fills the strike, pounce and presence slots.
        /// </summary>
        private AudioClip _scrape;

        public override string DisplayName => "Boss";

        /// <summary>
        /// The stats below are assigned after base.Start returns, so these are the values in force
        /// afterwards.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.Monster;
            Wound = PlayerStats.WoundTier.Large;
            KillPointsOverride = 3000;  // the castle's last defence
            MaxHealth = 6;
            // Health is reset to match the new MaxHealth of 6.
            _health = MaxHealth;
            MoveSpeed = 1.7f;
            SightRange = 14f;
            AttackRange = 1.9f;
            AttackCooldown = 1.5f;
            DeathZone = 0.9f;
            StrikeWindup = 0.8f;
            PounceMin = 3f;
            PounceMax = 5f;
            PounceTelegraph = 0.9f;
            PounceDistance = 3f;
            PounceSpeed = 8f;
            PounceStopShort = 1f;
            PounceCooldown = 7f;
            _scrape = MakeScrape();
            StrikeTelegraphClip = _scrape;
            PounceTelegraphClip = _scrape;
            PresenceClip = _scrape;
            PresenceLine = "The Boss is close.";
            NoticedLine = "The Boss raises his sword.";
            StalkSeconds = 3f;

            // The capsule is 2 m tall and centred 1 m up, so its base sits at the object's origin.
            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 2f;
            col.radius = 0.5f;
            col.center = new Vector3(0f, 1f, 0f);

            var model = MiririxCast.Boss(gameObject);
            // Without a model no animator is attached; the collider and AI still work.
            if (model != null)
            {
                var anim = CreatureAnimator.Attach(this, model);
                anim.Idle = "Idle_Loop";
                anim.Walk = "Walk_Loop";
                anim.Run = "Jog_Fwd_Loop";
                anim.Attack = "Sword_Attack";
                anim.Die = "Death01";
                anim.WalkSpeedRef = 1.4f;
                anim.RunAbove = 2.4f;
                anim.ImpactAt = 0.45f;
            }
        }

        // Stands guard on the ramparts until the player gets close.
        protected override void RunAI()
        {
            float d = DistToPlayer();
            switch (_state)
            {
                case State.Patrol: PatrolTick(d, 4f); break;           // Boss: standing guard
                case State.Aggro:
                    // Leaving LoseSightRange sends him back to standing guard.
                    if (d > LoseSightRange) _state = State.Patrol;  // Boss gives up
                    else PredatorAggroTick(d);
                    break;
            }
        }

        // A sword dragging across stone: noise through a slow band.
        private static AudioClip MakeScrape()
        {
            // At 0.8 s this gives 35,280 samples.
            const int SampleRate = 44100;
            int n = Mathf.CeilToInt(SampleRate * 0.8f);
            var pcm = new float[n];
            float band = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                // Half a sine wave, rising from 0 to 1 and back to 0 over the clip.
                float env = Mathf.Sin(Mathf.PI * t / 0.8f);   // swell in and out
                // A one-pole low-pass on white noise with a coefficient of 0.3 dulls it into the
                // slow band.
                band += 0.3f * (UnityEngine.Random.Range(-1f, 1f) - band);
                // The phase is (2200 + 900t)·t, so the pitch rises from 2200 Hz to about 3640 Hz
                // by 0.8 s, at amplitude 0.25.
                float grind = Mathf.Sin(2f * Mathf.PI * (2200f + 900f * t) * t) * 0.25f;
                // The band stays within ±1, so the peak is at most (0.6 + 0.25) × 0.7 ≈ 0.6.
                pcm[i] = ((band * 0.6f) + grind) * env * 0.7f;
            }
            // The clip is mono and not streamed, so all samples are set at once by SetData.
            var clip = AudioClip.Create("BossScrape", n, 1, SampleRate, false);
            clip.SetData(pcm, 0);
            return clip;
        }
    }
}
