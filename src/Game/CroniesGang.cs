using UnityEngine;

using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.UI;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// A gang of dwarves or elves, one leader and his Cronies, loitering on the path for a time.
    /// When challenged, the leader demands 30, 40, 50 or 60 gold of the player. Pay it, and the
    /// gang departs. Refuse, or lack the gold, and they fight. Only one bribe is offered per hunt:
    /// a later gang in the same hunt will not take gold, and neither will any gang while the
    /// player carries the outlaw's stench.
    ///
    /// When the leader falls, his sword is won, his purse is taken and the rest of the gang flees.
    ///
    /// A gang loiters at its spawn spot; once you walk within PRESENCE_RANGE of its leader, the
    /// Challenge Theme starts playing around him and "Dwarfs and elves are near." is announced.
    /// </summary>
    public sealed class CroniesGang : MonoBehaviour
    {
        public enum State { Approaching, Demanding, Departing, Hostile, Broken }

        readonly List<BribableMinion> _members = new List<BribableMinion>();
        BribableMinion _leader;
        State _state = State.Approaching;
        public float LingerSeconds = 120f;

        static CroniesGang _activeDemand;
        static bool _bribeOfferedThisHunt;
        public static bool MustFightAll;
        int _demand = 30;
        bool _mustFight;
        bool _resolved;
        float _lingerEndsAt;
        const float LINGER_KEEP_RANGE = 12f;
        const float PRESENCE_DUCKED = 0.35f;
        const float LINGER_WHILE_HEARD = 30f;
        const float MUST_FIGHT_READY = 3f;

        /// <summary>
        /// Clears the per-hunt statics. These outlive any single gang, so nothing else resets them.
        /// </summary>
        public static void ResetForNewHunt()
        {
            _bribeOfferedThisHunt = false;
            MustFightAll = false;
        }

        // --- Audio presence: the Challenge Theme, resource-loaded. It plays around the leader
        // while the gang waits and is announced the first time it is heard. During a fight the
        // fight music takes over through the MusicPlayer.
        const string PRESENCE_MUSIC_PATH = "Audio/Music/Musical Cues/Dwarfs_And_Elves_Challenge_Mono";
        const string FIGHT_MUSIC_PATH = "Audio/Music/Musical Cues/Dwarfs_And_Elves_Challenge";
        // The presence theme plays at full level within PRESENCE_RANGE and fades out over the last
        // PRESENCE_EDGE_FADE metres. While the player is within that range, the gang keeps lingering.
        const float PRESENCE_RANGE = 50f;
        const float PRESENCE_FULL_WITHIN = 10f;
        const float PRESENCE_EDGE_FADE = 5f;
        const float PRESENCE_VOLUME = 0.8f;
        const float PRESENCE_FADE_SECONDS = 1.2f;
        const float FIGHT_ESCAPE_SECONDS = 3f;
        static AudioClip _demiseClip;

        public State CurrentState => _state;
        public BribableMinion Leader => _leader;

        static AudioClip _presenceClip;
        static AudioClip _fightClip;
        static readonly List<CroniesGang> _allGangs = new List<CroniesGang>();
        AudioSource _presenceSrc;
        BoundAudioSource _presenceBound;
        float _presenceLevel;
        Transform _playerT;
        bool _fightMusicOn;
        AudioClip _musicBeforeFight;

        void OnEnable() => _allGangs.Add(this);

        void OnDisable()
        {
            _allGangs.Remove(this);
            // A disabled gang must not stay the target of the static pay and gesture entry points.
            if (_activeDemand == this)
                _activeDemand = null;
        }

        /// <summary>
        /// If a gang is destroyed mid-fight, the music it took over is still handed back.
        /// </summary>
        void OnDestroy() => StopFightMusic();

        void Start()
        {
            if (_presenceClip == null)
                _presenceClip = Resources.Load<AudioClip>(PRESENCE_MUSIC_PATH);
            if (_fightClip == null)
                _fightClip = Resources.Load<AudioClip>(FIGHT_MUSIC_PATH);
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
                _playerT = player.transform;

            _presenceSrc = BuildPresenceSource();
            _lingerEndsAt = Time.time + LingerSeconds;
        }

        AudioSource BuildPresenceSource()
        {
            if (_presenceClip == null)
                return null;
            var go = new GameObject("ChallengeTheme");
            go.transform.SetParent(transform);
            go.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            var src = go.AddComponent<AudioSource>();
            src.clip = _presenceClip;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = PRESENCE_FULL_WITHIN;
            src.maxDistance = PRESENCE_RANGE;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            SpatialSource.Ensure(src);
            // Every later level change goes through the bus baseline set in TickPresenceMusic;
            // src.volume is not touched again.
            src.volume = 0f;
            // The Music bus owns this loop.
            _presenceBound = go.AddComponent<BoundAudioSource>();
            _presenceBound.Bus = "Music";
            _presenceBound.SetBaseline(0f);
            // The loop starts at a random point within the first 90% of the clip.
            src.time = Random.Range(0f, _presenceClip.length * 0.9f);
            src.Play();
            return src;
        }

        void LateUpdate()
        {
            if (_state == State.Approaching && DistanceToPlayer(_leader) <= PRESENCE_RANGE)
                _lingerEndsAt = Mathf.Max(_lingerEndsAt, Time.time + LINGER_WHILE_HEARD);

            // Even after the deadline, the gang stays put while the player is within
            // LINGER_KEEP_RANGE.
            if (_state == State.Approaching && Time.time >= _lingerEndsAt && DistanceToPlayer(_leader) > LINGER_KEEP_RANGE)
                Depart();
            else if (_state == State.Hostile && _escapedSince >= 0f && Time.time - _escapedSince >= GIVE_UP_SECONDS)
                Depart();

            // The theme follows the leader.
            if (_presenceSrc != null && _leader != null)
                _presenceSrc.transform.position = _leader.transform.position + new Vector3(0f, 1.4f, 0f);

            TickPresenceMusic();
            TickFightMusic();
        }

        float DistanceToPlayer(BribableMinion m)
        {
            // A missing player or leader reads as infinitely far. Such a gang is never heard, and
            // it departs once its linger time runs out.
            if (_playerT == null || m == null)
                return float.MaxValue;
            var d = m.transform.position - _playerT.position;
            d.y = 0f;
            return d.magnitude;
        }

        void TickPresenceMusic()
        {
            if (_presenceSrc == null)
                return;

            float target = 0f;
            if (_state == State.Approaching && IsNearestLoiteringGang())
            {
                float d = DistanceToPlayer(_leader);
                // Full level within range, fading out over the last metres before PRESENCE_RANGE.
                // Ducked while a fight is going.
                target = PRESENCE_VOLUME * Mathf.Clamp01((PRESENCE_RANGE - d) / PRESENCE_EDGE_FADE);
                if (ForestEnemyBase.AnyFightInProgress)
                    target *= PRESENCE_DUCKED;

                if (!_arrivalAnnounced && target > 0f)
                {
                    _arrivalAnnounced = true;
                    Speech.Say("Dwarfs and elves are near.");
                    Debug.Log($"[GANG] challenge theme heard at {d:0} m");
                }
            }

            // The step is PRESENCE_VOLUME per PRESENCE_FADE_SECONDS, so a swing from 0 to 0.8
            // takes 1.2 s, and so does a fade back down.
            _presenceLevel = Mathf.MoveTowards(_presenceLevel, target, PRESENCE_VOLUME * Time.deltaTime / PRESENCE_FADE_SECONDS);
            // _presenceBound is set whenever _presenceSrc is, so the null check above also covers
            // this line.
            _presenceBound.SetBaseline(_presenceLevel);
        }

        // When several gangs are heard, the nearest one is the one that matters.
        bool IsNearestLoiteringGang()
        {
            float mine = DistanceToPlayer(_leader);
            if (mine > PRESENCE_RANGE)
                return false;
            foreach (var other in _allGangs)
            {
                if (other == this || other._state != State.Approaching)
                    continue;
                // The strict less-than lets two gangs at exactly the same distance both count as
                // nearest, and both play.
                if (other.DistanceToPlayer(other._leader) < mine)
                    return false;
            }
            return true;
        }

        const float GIVE_UP_SECONDS = 45f;

        // While the fight goes: the fight music. It stops once the gang has been far off for a spell.
        void TickFightMusic()
        {
            if (_state != State.Hostile)
                return;
            // With no members left, nearest stays at float.MaxValue, which counts as escaped.
            float nearest = float.MaxValue;
            foreach (var m in _members)
                nearest = Mathf.Min(nearest, DistanceToPlayer(m));

            const float ESCAPE_RANGE = 22f;
            if (nearest > ESCAPE_RANGE)
            {
                if (_escapedSince < 0f)
                    _escapedSince = Time.time;
                if (_fightMusicOn && Time.time - _escapedSince >= FIGHT_ESCAPE_SECONDS)
                {
                    StopFightMusic();
                    return;
                }
            }
            else
            {
                // Coming back within ESCAPE_RANGE restarts both the music and the give-up clock.
                _escapedSince = -1f;
                if (!_fightMusicOn)
                    StartFightMusic();
            }
        }

        void StartFightMusic()
        {
            if (_fightMusicOn || _fightClip == null || MusicPlayer.Instance == null)
                return;
            // When this returns early, _fightMusicOn stays false, so the start is retried every
            // frame the player is in range.
            if (FloatingVillages.ChaseMusicPlaying)
                return; // the village chase theme is already playing for this fight
            _musicBeforeFight = MusicPlayer.Instance.CurrentClip;
            // If another gang's fight music is already playing, nothing is remembered, so stopping
            // this gang will not switch back to the fight clip.
            if (_musicBeforeFight == _fightClip)
                _musicBeforeFight = null;
            MusicPlayer.Instance.SwitchTo(_fightClip);
            _fightMusicOn = true;
        }

        void StopFightMusic()
        {
            if (!_fightMusicOn)
                return;
            // This is cleared before the chase check, so a later call does nothing even when the
            // switch back is left to the chase.
            _fightMusicOn = false;
            if (FloatingVillages.ChaseMusicPlaying)
                return; // the village chase is unfinished business; ITS stop switches the music back
            if (MusicPlayer.Instance != null)
                MusicPlayer.Instance.SwitchTo(_musicBeforeFight);
        }

        const string DEMISE_SFX_PATH = "Audio/Enemies/Cronies/Gang_Leader_Demise";

        /// <summary>
        /// The gang leader's demise SFX, played 2D on the SFX bus at the moment
        /// he falls; it outlives the gang. Resource-loaded.
        /// </summary>
        static void PlayDemise()
        {
            if (_demiseClip == null)
                _demiseClip = Resources.Load<AudioClip>(DEMISE_SFX_PATH);
            if (_demiseClip == null)
                return;
            var go = new GameObject("GangLeaderDemise");
            var src = go.AddComponent<AudioSource>();
            src.clip = _demiseClip;
            src.playOnAwake = false;
            src.spatialBlend = 0f; // 2D
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            src.Play();
            // This object is not parented to the gang, so the sound plays out after the gang is
            // gone. It is removed half a second after the clip ends.
            Object.Destroy(go, _demiseClip.length + 0.5f);
        }

        public void Register(BribableMinion m, bool leader)
        {
            _members.Add(m);
            if (leader)
            {
                _leader = m;
                m.IsLeader = true;
            }
        }

        // Elf gangs speak as the elf, all others as the dwarf.
        string VoiceChannel =>
            (_leader != null && _leader.Kind == BribableMinion.Race.Elf) ? "elf" : "dwarf";

        public void RequestChallenge()
        {
            if (_state != State.Approaching)
                return;
            _state = State.Demanding;
            _activeDemand = this;
            // The int overload of Random.Range excludes its maximum, so any index into
            // BRIBE_DEMANDS is valid.
            _demand = PlayerStats.BRIBE_DEMANDS[Random.Range(0, PlayerStats.BRIBE_DEMANDS.Length)];
            // Stench overrides the bribe: the gang will not take gold from a stinking player.
            _stenchFight = PlayerStats.Stench;
            // The check reads _bribeOfferedThisHunt before the next line sets it, so only the
            // first gang challenged in a hunt can offer a bribe; swapping the two lines would make
            // every gang, the first included, refuse gold.
            _mustFight = _bribeOfferedThisHunt || MustFightAll || _stenchFight;
            _bribeOfferedThisHunt = true;

            // The timeout covers the spoken length of whatever they say (pay-or-fight: the line
            // plus the payment hint; refuse / stench: the one fighting line).
            float spoken = _stenchFight
                ? SpokenLength(LINE_STENCH, TEXT_STENCH)
                : SpokenLength(_mustFight ? LINE_MUST_FIGHT : LINE_PAY_OR_FIGHT,
                               _mustFight ? TEXT_MUST_FIGHT : TEXT_PAY_OR_FIGHT);
            if (!_mustFight)
                spoken += ClipLength(UtilityVoice.LookupClip(TEXT_PAY_HINT), 3f);
            // The presence fade runs first, then the lines, then the time left to decide.
            DemandTimeoutSeconds = PRESENCE_FADE_SECONDS + spoken + (_mustFight ? MUST_FIGHT_READY : DECISION_WINDOW_SECONDS);
            StartCoroutine(SpeakChallengeAfterFade());
        }

        float SpokenLength(string lineId, string fallbackText) =>
            ClipLength(DramaticVoice.LookupClip(VoiceChannel, lineId)
                       ?? UtilityVoice.LookupClip(fallbackText), 4f);

        static float ClipLength(AudioClip clip, float fallback) =>
            clip != null ? clip.length : fallback;

        System.Collections.IEnumerator SpeakChallengeAfterFade()
        {
            yield return new WaitForSeconds(PRESENCE_FADE_SECONDS);
            // A payment or a gesture during the fade can already have ended the demand, and then
            // nothing is spoken.
            if (_state != State.Demanding)
                yield break;
            // The leader introduces himself first.
            if (_leader != null)
                _leader.SpeakLeaderIntro();
            if (_mustFight)
            {
                if (_stenchFight)
                    DramaticVoice.Speak(VoiceChannel, LINE_STENCH, TEXT_STENCH);
                else
                    DramaticVoice.Speak(VoiceChannel, LINE_MUST_FIGHT, TEXT_MUST_FIGHT);
                yield break;
            }
            DramaticVoice.Speak(VoiceChannel, LINE_PAY_OR_FIGHT, TEXT_PAY_OR_FIGHT);
            // The price line gets its own breath; the G instruction follows it.
            yield return new WaitForSeconds(SpokenLength(LINE_PAY_OR_FIGHT, TEXT_PAY_OR_FIGHT));
            // Re-checked because the demand can be settled while the price line plays.
            if (_state != State.Demanding)
                yield break;
            Speech.SayUrgent(TEXT_PAY_HINT);
        }

        string LINE_PAY_OR_FIGHT {
            get { return "challenge_pay_or_fight_" + _demand; }
        }
        string TEXT_PAY_OR_FIGHT { get { return AmountWord(_demand) + " pieces of gold, and we let you pass. Refuse, and you'll fight all three of us."; } }
        // The amount spelled out for the spoken line.
        static string AmountWord(int n) => n == 30 ? "Thirty" : n == 40 ? "Forty" : n == 50 ? "Fifty" : "Sixty";
        const string LINE_MUST_FIGHT = "challenge_must_fight";
        const string TEXT_MUST_FIGHT = "Your gold is no good here. The sword stays with us. Fight!";
        const string LINE_STENCH = "challenge_stench";
        const string TEXT_STENCH = "Ah! This stinking evil person is going to cause us trouble. Let's get rid of him!";
        bool _stenchFight;
        const string TEXT_PAY_HINT = "Press G to pay. A sword swing or arrow means fight.";
        /// <summary>
        /// True once the player has paid the demand.
        /// </summary>
        public bool Paid { get; private set; }

        const float DECISION_WINDOW_SECONDS = 6f;
        // Face them to answer: within a 30 degree half-cone towards their leader.
        const float FACING_HALF_CONE_DEG = 30f;
        public float DemandTimeoutSeconds { get; private set; } = 12f;
        float _escapedSince = -1f;

        // The player only answers the demand while he is facing the gang's leader.
        bool PlayerFacesLeader()
        {
            if (_leader == null)
                return false;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null)
                return false;
            Vector3 to = _leader.transform.position - player.transform.position;
            to.y = 0f;
            // Standing on the leader's spot counts as facing him.
            if (to.sqrMagnitude < 0.0001f)
                return true;
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            // A forward vector pointing straight up or down has no horizontal heading, so it never
            // counts as facing.
            if (fwd.sqrMagnitude < 0.0001f)
                return false;
            // cos 30° ≈ 0.866. The dot product of the two flattened unit vectors must reach that
            // value.
            float cos = Mathf.Cos(FACING_HALF_CONE_DEG * Mathf.Deg2Rad);
            return Vector3.Dot(to.normalized, fwd.normalized) >= cos;
        }

        /// <summary>
        /// G's meaning while a demand is on: pay. Returns false when there is no demand to pay
        /// (or not enough gold, which escalates to Hostile).
        /// </summary>
        public static bool TryPayActive()
        {
            var gang = _activeDemand;
            // Must-fight gangs never take gold. G returns false for them, just as it does when
            // there is no demand.
            if (gang == null || gang._state != State.Demanding || gang._mustFight)
                return false;
            if (!gang.PlayerFacesLeader())
            {
                // Not a refusal: keep the demand open for when he turns around.
                Speech.SayUrgent("You must face them to hand over the gold.");
                // Returns true so the key press counts as handled while the demand stays open.
                return true;
            }
            if (!PlayerStats.TrySpendGold(gang._demand))
            {
                Speech.SayUrgent("You have not got enough gold. You must fight.");
                gang.GoHostile();
                return false;
            }
            gang.AcceptPayment();
            return true;
        }

        /// <summary>
        /// A sword swing or arrow while a demand is on declares the fight.
        /// No-op when there is no demand, or the player is not facing the gang.
        /// </summary>
        public static void DeclareFightFromGesture()
        {
            var gang = _activeDemand;
            if (gang == null || gang._state != State.Demanding)
                return;
            if (!gang.PlayerFacesLeader())
                return; // not facing them: no declaration
            gang.GoHostile();
        }

        void AcceptPayment()
        {
            Paid = true;
            if (_activeDemand == this)
                _activeDemand = null;
            var parts = new List<string> { "The gang pockets the gold.", "You have" };
            parts.AddRange(Inventory.GoldParts());
            Speech.SayMenuParts(parts.ToArray(),
                "You unzip your gold pouch. You just paid up " + _demand + " pieces of gold. " +
                "You have " + Inventory.GoldText() + " left. The gang pockets it and lets you go, for now.", true);
            Depart();
        }

        const float DEPART_DESPAWN_SECONDS = 8f;
        public static event System.Action<Vector3> SwordWon;
        public event System.Action<bool> Resolved; // (beaten = the sword comes your way)
        bool _arrivalAnnounced;

        void Depart()
        {
            // Departing and Broken are final states. A second call cannot restart the walk-off or
            // fire Resolved again.
            if (_state == State.Departing || _state == State.Broken)
                return;
            _state = State.Departing;
            if (_activeDemand == this)
                _activeDemand = null;
            StopFightMusic();
            foreach (var m in _members)
                m.BeginDepart();
            // Paying, lingering out and being given up on all resolve as not beaten.
            Resolve(false);
            // They have walked off up the path; the crew leaves with them once they are well gone.
            Object.Destroy(gameObject, DEPART_DESPAWN_SECONDS);
        }

        void Resolve(bool beaten)
        {
            // Resolved fires at most once per gang, however it ends.
            if (_resolved)
                return;
            _resolved = true;
            Resolved?.Invoke(beaten);
        }

        public void GoHostile()
        {
            // A departing gang cannot be turned hostile, even by a late gesture.
            if (_state == State.Hostile || _state == State.Broken || _state == State.Departing)
                return;
            _state = State.Hostile;
            if (_activeDemand == this)
                _activeDemand = null;
            // The fight music takes over.
            Speech.SayUrgent("The gang lunges at you.");
            StartFightMusic();
            foreach (var m in _members)
                m.BeginHostile();
        }

        public void OnMemberKilled(BribableMinion m)
        {
            _members.Remove(m);
            // A non-leader death only shrinks the list, and the fight goes on.
            if (m == _leader)
            {
                // The leader's fall breaks the gang: the rest flee, and the sword is won.
                _state = State.Broken;
                if (_activeDemand == this)
                    _activeDemand = null;
                StopFightMusic();
                Speech.SayUrgent("The leader falls. You are safe — for now.");
                PlayDemise();
                // The sword appears where he fell.
                SwordWon?.Invoke(m.transform.position);
                // ... and his purse.
                PlayerStats.GainGold(Random.Range(5, 11) * 10);
                Resolve(true);
                foreach (var other in _members)
                {
                    // Reparenting keeps the fleeing members alive when the gang object is
                    // destroyed below.
                    other.transform.SetParent(transform.parent, true); // survives the gang GameObject
                    other.Gang = null;
                    other.BeginFlee();
                }
                _members.Clear();
                Object.Destroy(gameObject, 6f); // the vanquished crew has run off; clear the empty shell
                return;
            }
        }
    }

    /// <summary>
    /// The end of the demo: speaks the closing line, saves the journey for the full version
    /// when the path was won, and returns to the title screen.
    /// </summary>
    public static class DemoEnding
    {
        public const string PathEndLine = "You have fought your way along the path. " +
            "Miririx City lies ahead, but this is where the demo of Pathway To Miririx ends. " +
            "Get the full version, and your first journey will carry on from here, into the city.";
        public const string DeathLine = "This is the end of the demo. To enjoy Pathway To Miririx further, please get the full version.";
        public const string ContinueLabel = "Continue your journey into Miririx City";

        public static bool DeathEndsDemo;
        /// <summary>The demo carry-over file, in the persistent data folder.</summary>
        static string CarryOverPath => System.IO.Path.Combine(Application.persistentDataPath, "demo_carryover.json");
        public static bool HasCarryOver => System.IO.File.Exists(CarryOverPath);

        /// <summary>Reaching the end of the path: speak the end-of-demo line, save the journey
        /// when won, and return to the title screen.</summary>
        public static void ReachedPathEnd(bool won)
        {
            var host = new GameObject("[DemoEnding]");
            // The host must survive the scene change, or Runner would be cut off before the fade.
            Object.DontDestroyOnLoad(host);
            if (!won)
            {
                Debug.Log("[DEMO] the end of the path, not won: nothing saved");
                host.AddComponent<Runner>().Line = DeathLine;
                return;
            }
            try
            {
                // Snapshot the journey for the full version, starting at the city's origin.
                var save = PathwayToMiririx.UI.SavePrompt.Capture();
                save.scene = "MiririxCity";
                // The saved position is zeroed, so the journey resumes at the city's origin rather
                // than at the path's end.
                save.posX = save.posY = save.posZ = 0f;
                System.IO.File.WriteAllText(CarryOverPath, JsonUtility.ToJson(save, true));
                Debug.Log($"[DEMO] the path is won: journey saved for the full version (score {save.score})");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[DEMO] could not save the journey: " + e.Message);
            }
            host.AddComponent<Runner>().Line = PathEndLine;
        }

        /// <summary>Main menu "Continue your journey": load the demo's last save in the full version.</summary>
        public static void ContinueFromCarryOver()
        {
            if (!HasCarryOver)
                return;
            SaveData save = null;
            try { save = JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(CarryOverPath)); }
            catch { }
            // The file is deleted whether or not it parsed, so the carry-over can be used only
            // once. An unreadable file just sends the player back to Splash.
            try { System.IO.File.Delete(CarryOverPath); } catch { }
            if (save == null)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene("Splash");
                return;
            }
            Debug.Log("[DEMO] continuing the demo journey in the full version");
            PathwayToMiririx.UI.LoadPrompt.Restore(save, false);
            UnityEngine.SceneManagement.SceneManager.LoadScene("MiririxCity");
        }

        sealed class Runner : MonoBehaviour
        {
            public string Line = PathEndLine;

            System.Collections.IEnumerator Start()
            {
                PathwayToMiririx.Accessibility.Speech.SayUrgent(Line);
                // Wait for the line to play; a missing clip falls back to a fixed time.
                var l = PathwayToMiririx.Audio.UtilityVoice.LookupClip(Line);
                // Realtime waiting keeps the delay independent of Time.timeScale. A missing clip
                // waits 14 s, and 1.5 s of margin is always added.
                yield return new WaitForSecondsRealtime((l != null ? l.length : 14f) + 1.5f);
                PathwayToMiririx.Scenes.SceneFader.FadeToScene("Splash", null, 0.5f);
                // The fade is started first, then the host removes itself 3 s later.
                Destroy(gameObject, 3f);
            }
        }
    }
}
