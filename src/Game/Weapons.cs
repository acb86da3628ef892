using UnityEngine;
using System;
using System.Collections.Generic;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    // Weapon pickups and combat dispatch. Dropping a weapon destroys it; each
    // owned instance holds its own remaining uses (-1 = infinite).
    public sealed class WeaponInstance
    {
        public string Label;
        public int Damage;
        /// <summary>
        /// 0 means spent. SpendMagicalSwordCharge and HasMagicalSword skip it, while any negative
        /// value never counts down.
        /// </summary>
        public int UsesLeft;      // -1 = infinite
        public bool IsInfinite => UsesLeft < 0;
    }

    /// <summary>
    /// The player's weapons: the owned instances, the equipped one, and what
    /// each hit costs and deals.
    /// </summary>
    public static class Weapons
    {
        public const int BARE_HANDS_DAMAGE = 1;
        public const string ELDERS_SWORD = "Elders' Sword";

        // Label → (damage, uses; -1 = infinite).
        static readonly Dictionary<string, (int Damage, int UsesLeft)> _table = new()
        {
            { "Bow", (2, 10) },
            { "Sword", (2, -1) },
            { ELDERS_SWORD, (4, 3) },
            { "Better Bow", (2, 15) },
            { "Shield", (2, -1) },
            { "Lance", (2, -1) },
            { "Long Sword", (2, -1) },
            { "Axe", (2, -1) },
            { "Magical Sword", (4, 5) },
            { "Magical Bow", (4, 5) },
            { "Magical Spear", (4, 5) },
            { "Magical Axe", (4, 5) },
        };

        /// <summary>
        /// ActiveIdx indexes this list, and -1 means bare hands. Every removal must keep the two in
        /// step.
        /// </summary>
        public static readonly List<WeaponInstance> Inventory = new List<WeaponInstance>();
        public static int ActiveIdx = -1;

        public static void ResetForNewGame()
        {
            Inventory.Clear();
            ActiveIdx = -1;
            // The Elders' Sword per-foe record and its one-time "spent" line reset here too.
            _elderFoes.Clear();
            _spentSaid = false;
        }

        /// <summary>
        /// Labels must match the table keys exactly, including case.
        /// </summary>
        public static bool IsWeaponLabel(string label) => _table.ContainsKey(label);

        /// <summary>A shot, not a strike.</summary>
        public static bool IsBowLabel(string label) =>
            label == "Bow" || label == "Better Bow" || label == "Magical Bow";

        /// <summary>True when a Magical Sword is owned and still holds a charge.</summary>
        public static bool HasMagicalSword()
        {
            foreach (var w in Inventory)
                if (w.Label == "Magical Sword" && w.UsesLeft != 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Spends one Magical Sword charge — the first usable instance found.
        /// At zero the sword is dropped and shatters, exactly like every other
        /// weapon; the charge left on any OTHER owned Magical Sword still
        /// fires. Returns whether a charge was spent.
        /// </summary>
        public static bool SpendMagicalSwordCharge()
        {
            for (int i = 0; i < Inventory.Count; i++)
            {
                var w = Inventory[i];
                if (w.Label != "Magical Sword" || w.UsesLeft == 0)
                    continue;
                if (!w.IsInfinite) w.UsesLeft--;
                if (w.UsesLeft == 0)
                {
                    Accessibility.Speech.SayUrgentSubtitled("Weapon shatters.", $"Your {w.Label} shatters.");
                    Inventory.RemoveAt(i);
                    // Removing a weapon before the active one shifts the active one down a slot,
                    // so the same weapon stays equipped.
                    if (ActiveIdx == i) ActiveIdx = -1;
                    else if (ActiveIdx > i) ActiveIdx--;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Power to spare: damage times uses left, summed across every owned
        /// Magical-* weapon and the Elders' Sword.
        /// </summary>
        public static int MagicalPower()
        {
            int p = 0;
            foreach (var w in Inventory)
                if ((w.Label.StartsWith("Magical") || w.Label == ELDERS_SWORD) && w.UsesLeft > 0)
                    p += w.Damage * w.UsesLeft;
            return p;
        }

        /// <summary>Sword and sword-shaped weapons.</summary>
        public static bool IsSwordLabel(string label) =>
            label == "Sword" || label == "Long Sword" || label == "Magical Sword" || label == ELDERS_SWORD;

        /// <summary>Axe and Magical Axe are axe-shaped.</summary>
        public static bool IsAxeLabel(string label) => label == "Axe" || label == "Magical Axe";

        /// <summary>True when any owned weapon is sword- or axe-shaped.</summary>
        public static bool HasBlade()
        {
            foreach (var w in Inventory)
                if (w != null && (IsSwordLabel(w.Label) || IsAxeLabel(w.Label)))
                    return true;
            return false;
        }

        /// <summary>A dropped weapon is destroyed.</summary>
        public static void RemoveActive()
        {
            if (ActiveIdx < 0 || ActiveIdx >= Inventory.Count) return;
            // The next weapon slides into the freed slot and becomes active. For example, with
            // [Bow, Sword, Axe] and Sword active, Axe becomes active. Only removing the last entry
            // falls back to bare hands.
            Inventory.RemoveAt(ActiveIdx);
            if (ActiveIdx >= Inventory.Count) ActiveIdx = -1;
        }

        public static void Add(string label) => Add(label, quiet: false);

        /// <summary>Adds a weapon; <paramref name="quiet"/> skips the
        /// announcement, so a caller adding several can speak one line for
        /// them all.</summary>
        public static void Add(string label, bool quiet)
        {
            // Unknown labels are ignored without a word.
            if (!_table.TryGetValue(label, out var entry)) return;
            // Each instance starts from the table, so two Bows keep separate counts.
            var inst = new WeaponInstance { Label = label, Damage = entry.Damage, UsesLeft = entry.UsesLeft };
            Inventory.Add(inst);
            // Only the first weapon gained is equipped automatically. Later ones leave the choice
            // alone.
            if (ActiveIdx < 0) ActiveIdx = Inventory.Count - 1;
            if (quiet) return;
            // Fully qualified because the Inventory list here hides the Inventory class.
            PathwayToMiririx.Game.Inventory.AnnounceWeapon(label);
        }

        public static WeaponInstance Active() =>
            (ActiveIdx >= 0 && ActiveIdx < Inventory.Count) ? Inventory[ActiveIdx] : null;

        public static void SpeakActive()
        {
            var w = Active();
            if (w == null) { Accessibility.Speech.Say("Bare hands."); return; }
            Accessibility.Speech.SaySubtitled("Weapon equipped.", w.IsInfinite
                ? $"{w.Label} equipped."
                : $"{w.Label} equipped. {w.UsesLeft} uses left.");
        }

        /// <summary>Called on every hit: spends one use of a finite weapon
        /// (never the Elders' Sword), warns at the last one, and shatters it —
        /// or empties a bow — when none are left.</summary>
        public static void RegisterHit()
        {
            var w = Active();
            if (w == null || w.IsInfinite) return;
            // Elders' Sword charges are spent per foe in DamageAgainst, not per hit here.
            if (w.Label == ELDERS_SWORD) return;
            w.UsesLeft--;
            bool bow = IsBowLabel(w.Label);
            // A Bow with 10 uses warns after its ninth shot and empties on the tenth.
            if (w.UsesLeft == 1)
                Accessibility.Speech.SayUrgentSubtitled(bow ? "Last arrow." : "One strike left.",
                    bow ? $"Your {w.Label} — last arrow." : $"Your {w.Label} — one strike left.");
            // <= 0 also removes a weapon restored with 0 uses, which goes to -1 here.
            if (w.UsesLeft <= 0)
            {
                Accessibility.Speech.SayUrgentSubtitled(bow ? "Bow empty." : "Weapon shatters.",
                    bow ? $"Your {w.Label} is empty. No arrows left." : $"Your {w.Label} shatters.");
                Inventory.RemoveAt(ActiveIdx);
                // The same slot rule as RemoveActive applies: the next weapon takes over, or bare
                // hands if this was last.
                if (ActiveIdx >= Inventory.Count) ActiveIdx = -1;
            }
        }

        /// <summary>
        /// The Elders' Sword's magic lasts three skirmishes; after that it
        /// strikes as a plain sword.
        /// </summary>
        public const int ELDERS_SKIRMISHES = 3;

        /// <summary>Foes already credited with a skirmish: further blows
        /// against them spend no further charge.</summary>
        static readonly System.Collections.Generic.HashSet<object> _elderFoes
            = new System.Collections.Generic.HashSet<object>();

        static bool _spentSaid;

        /// <summary>Damage to deal AGAINST a target, resolving the Elders' Sword.</summary>
        public static int DamageAgainst(object target)
        {
            var w = Active();
            if (w == null) return BARE_HANDS_DAMAGE;
            if (w.Label != ELDERS_SWORD) return w.Damage;
            // A foe already credited keeps taking full weight, even after the charges run out.
            if (target != null && _elderFoes.Contains(target))
                return 4;          // the spent blade still hits full weight
            if (w.UsesLeft > 0)
            {
                w.UsesLeft--;
                // A null target spends a charge but isn't recorded, so each null-target blow costs
                // one.
                if (target != null) _elderFoes.Add(target);
                // The message reads the count after spending: 3→2 says "Two", 2→1 says "One", 1→0
                // says "last time".
                Accessibility.Speech.SayUrgent(w.UsesLeft == 2
                    ? "The sword's magic answers. Two skirmishes of magic remain."
                    : w.UsesLeft == 1
                    ? "The sword's magic answers. One skirmish of magic remains."
                    : "The sword's magic answers, for the last time.");
                return 4;
            }
            // Said once per game. ResetForNewGame re-arms it.
            if (!_spentSaid)
            {
                _spentSaid = true;
                Accessibility.Speech.SayUrgent("The sword's magic is spent. It is only a sword now.");
            }
            return 2;
        }

        public static int ActiveDamage()
        {
            // This skips the Elders' Sword resolution and returns its table damage of 4.
            var w = Active();
            return w == null ? BARE_HANDS_DAMAGE : w.Damage;
        }

        /// <summary>
        /// Restores an owned weapon collection from a save slot: the arrays are
        /// parallel (labels[i] ↔ usesLeft[i]), unknown labels are skipped, and
        /// a negative or out-of-range activeIdx is "nothing equipped".
        /// </summary>
        public static void RestoreFromSave(string[] labels, int[] usesLeft, int activeIdx)
        {
            Inventory.Clear();
            if (labels != null)
                for (int i = 0; i < labels.Length; i++)
                    if (_table.TryGetValue(labels[i], out var entry))
                    {
                        // A missing use count falls back to the table value. A saved -1 stays
                        // infinite.
                        int uses = usesLeft != null && i < usesLeft.Length ? usesLeft[i] : entry.UsesLeft;
                        Inventory.Add(new WeaponInstance { Label = labels[i], Damage = entry.Damage, UsesLeft = uses });
                    }
            // activeIdx is checked against the restored list, after unknown labels were skipped.
            ActiveIdx = (activeIdx < 0 || activeIdx >= Inventory.Count) ? -1 : activeIdx;
        }
    }

    /// <summary>
    /// The Hag's Coven, alive: three witches who drift in at random intervals
    /// and roam inside the circle. Only one is ever out, and the next arrival
    /// is a different witch while another still lives.
    /// </summary>
    public sealed class WitchCoven : MonoBehaviour
    {
        static readonly string[] Names = { "night witch", "ash witch", "moss witch" };

        const float FIRST_MIN = 120f, FIRST_MAX = 300f;   // first arrival
        const float GAP_MIN = 150f, GAP_MAX = 420f;       // between arrivals
        const float STAY_MIN = 150f, STAY_MAX = 300f;     // how long one stays out
        const float MIN_DIST = 25f, MAX_DIST = 45f;       // arrival distance from the player
        const float RETRY = 10f;
        const float ROAM_RADIUS = 12f;

        /// <summary>
        /// Indexed by look 0–2, in the same order as Names.
        /// </summary>
        readonly bool[] _killed = new bool[3];
        float _circleR = 50f;
        /// <summary>
        /// MaxValue keeps any witch from arriving before Begin is called.
        /// </summary>
        float _nextAt = float.MaxValue;
        float _leaveAt;
        int _outLook = -1;
        /// <summary>
        /// -1 marks that no witch has arrived yet. Only then may -witchlook force the look.
        /// </summary>
        int _lastLook = -1;
        HagWitch _out;
        Transform _player;

        public void Begin(float circleRadius)
        {
            _circleR = circleRadius;
            _nextAt = Time.time + UnityEngine.Random.Range(FIRST_MIN, FIRST_MAX);
            // -witchsoon brings the first arrival forward to 10 s.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-witchsoon") >= 0)
                _nextAt = Time.time + 10f;
        }

        void Update()
        {
            if (_player == null)
            {
                // The player is looked up by tag every frame until found.
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _player = p.transform;
            }

            if (_outLook >= 0)
            {
                // A witch destroyed by anything other than the drift-away path reads as null and
                // is recorded as killed.
                if (_out == null || _out.IsDead)
                {
                    _killed[_outLook] = true;
                    Debug.Log($"[COVEN] the {Names[_outLook]} is dead");
                    Clear();
                    return;
                }
                if (Time.time >= _leaveAt)
                {
                    // Never leave mid-fight or close to the player — try again shortly.
                    float dist = Vector3.Distance(_out.transform.position, _player.position);
                    // Departure is retried every 10 s until she is out of a fight and at least 25
                    // m away.
                    if (_out.Engaged || dist < MIN_DIST)
                    {
                        _leaveAt = Time.time + RETRY;
                        return;
                    }
                    Debug.Log($"[COVEN] the {Names[_outLook]} drifts away, unmet");
                    Destroy(_out.gameObject);
                    Clear();
                }
                return;
            }

            if (Time.time < _nextAt) return;
            // Arrivals wait in 10 s steps while any fight is running or the director has no room.
            if (ForestEnemyBase.AnyFightInProgress || !EncounterDirector.HasRoom)
            {
                _nextAt = Time.time + RETRY;
                return;
            }

            // A living witch other than the last one; the last one only if she is all that is left.
            var candidates = new List<int>();
            // With the last look 1 and witch 0 dead, the only candidate is 2. If 2 is dead too, 1
            // comes back.
            for (int i = 0; i < 3; i++)
                if (!_killed[i] && i != _lastLook) candidates.Add(i);
            if (candidates.Count == 0)
                for (int i = 0; i < 3; i++)
                    if (!_killed[i]) candidates.Add(i);
            if (candidates.Count == 0)
            {
                // Turning the component off stops Update for good.
                enabled = false; // the whole coven is dead
                return;
            }

            // A failed spot retries in 10 s without spending a pick.
            if (!TryPickSpot(out var spot))
            {
                _nextAt = Time.time + RETRY;
                return;
            }

            int look = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            var args = Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "-witchlook");
            // The forced look is clamped to 0–2 and applies only to the first arrival.
            if (flag >= 0 && flag + 1 < args.Length && _lastLook < 0 && int.TryParse(args[flag + 1], out var forced))
                look = Mathf.Clamp(forced, 0, 2);

            var go = new GameObject("Enemy_Witch_" + Names[look].Replace(' ', '_'));
            go.transform.SetParent(transform);
            go.transform.position = spot;
            var witch = go.AddComponent<HagWitch>();
            witch.Coven = true;
            witch.KillPointsOverride = 1000;
            witch.Look = look;
            // The arrival spot is her guard point, so she roams within 12 m of it.
            witch.GuardedItemPos = spot;
            witch.PatrolRadius = ROAM_RADIUS;
            _out = witch;
            _outLook = look;
            _lastLook = look;
            _leaveAt = Time.time + UnityEngine.Random.Range(STAY_MIN, STAY_MAX);
            Debug.Log($"[COVEN] the {Names[look]} appears {Vector3.Distance(spot, _player.position):0} m away");
        }

        void Clear()
        {
            _out = null;
            _outLook = -1;
            // The gap runs from the death or departure, not from the arrival.
            _nextAt = Time.time + UnityEngine.Random.Range(GAP_MIN, GAP_MAX);
        }

        // A spot inside the circle, MIN_DIST–MAX_DIST from the player on the ground plane.
        bool TryPickSpot(out Vector3 spot)
        {
            // After 20 misses this gives up. A player far from the ring, more than circleR - 4 +
            // 45 m from the origin, can never get a spot.
            for (int i = 0; i < 20; i++)
            {
                // The circle is centred on the world origin and shrunk 4 m, so spots keep 4 m
                // inside its edge at height 0.
                Vector2 r = UnityEngine.Random.insideUnitCircle * (_circleR - 4f);
                var c = new Vector3(r.x, 0f, r.y);
                float d = Vector3.Distance(new Vector3(_player.position.x, 0f, _player.position.z), c);
                if (d >= MIN_DIST && d <= MAX_DIST)
                {
                    spot = c;
                    return true;
                }
            }
            spot = default;
            return false;
        }
    }

    /// <summary>
    /// The witch's warning: a music bed drifting around the listener and a
    /// cackle that starts at the witch and GLIDES up to 50% of the way toward
    /// the player, never closer than 3 m. Both start together.
    /// </summary>
    public static class WitchWarning
    {
        const string BED = "Audio/Enemies/Witch/Witch_Warning_Bed";
        const string CACKLE = "Audio/Enemies/Witch/Witch_Warning_Cackle";
        const float BED_VOLUME = 0.7f;
        const float CACKLE_VOLUME = 1f;

        /// <summary>Plays the warning; returns the cackle's length, or 0 when it can't play.</summary>
        public static float Play(Transform witch)
        {
            var bed = Resources.Load<AudioClip>(BED);
            var cackle = Resources.Load<AudioClip>(CACKLE);
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears
                : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            // Without the cackle or a listener nothing plays, not even the bed.
            if (cackle == null || ears == null) return 0f;

            // Both sources are scheduled 0.1 s ahead on the same DSP time, so they start on the
            // same sample.
            double start = AudioSettings.dspTime + 0.1;
            if (bed != null)
            {
                // The bed floats around the listener, following position only.
                var anchor = new GameObject("WitchWarningBed");
                anchor.AddComponent<FollowPositionOnly>().Target = ears;
                var bedGo = new GameObject("Bed");
                bedGo.transform.SetParent(anchor.transform, false);
                var drift = bedGo.AddComponent<FloatAround>();
                drift.MinRadius = 4f;
                drift.MaxRadius = 7f;
                drift.MinHeight = -0.5f;
                drift.MaxHeight = 2.5f;
                drift.MinSpeed = 70f;
                drift.MaxSpeed = 100f;
                drift.MinTurnGap = 30f;
                drift.MaxTurnGap = 30f;
                var src = Source(bedGo, bed, "Music", BED_VOLUME, 4f, 30f);
                src.PlayScheduled(start);
                var swell = bedGo.AddComponent<BedSwell>();
                swell.Src = src;
                swell.StartDsp = start;
                swell.Length = bed.length;
                swell.Volume = BED_VOLUME;
                // Destroying the anchor takes the bed child with it.
                UnityEngine.Object.Destroy(anchor, bed.length + 0.6f);
            }

            var cackleGo = new GameObject("WitchWarningCackle");
            // The 1.5 m lift matches the offset CackleGlide uses.
            cackleGo.transform.position = witch.position + Vector3.up * 1.5f;
            Source(cackleGo, cackle, "SFX", CACKLE_VOLUME, 3f, 40f).PlayScheduled(start);
            var glide = cackleGo.AddComponent<CackleGlide>();
            glide.Witch = witch;
            glide.Ears = ears;
            glide.StartDsp = start;
            // The glide follows the bed's length, or 4 s with no bed.
            glide.GlideSeconds = bed != null ? bed.length : 4f;
            UnityEngine.Object.Destroy(cackleGo, cackle.length + 0.6f);
            Debug.Log("[WITCH] warning: bed + cackle together");
            return cackle.length;
        }

        static AudioSource Source(GameObject go, AudioClip clip, string bus, float volume, float min, float max)
        {
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = min;
            src.maxDistance = max;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = volume;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = bus;
            // The baseline matches the volume, so the bus scales from the same level.
            bound.SetBaseline(volume);
            SpatialSource.Ensure(src);
            return src;
        }
    }

    /// <summary>Fades the warning bed in and out along its scheduled start.</summary>
    sealed class BedSwell : MonoBehaviour
    {
        public AudioSource Src;
        public double StartDsp;
        public float Length;
        public float Volume;

        const float IN = 1.2f;
        const float OUT = 1.6f;

        BoundAudioSource _bound;

        void Awake()
        {
            _bound = GetComponent<BoundAudioSource>();
        }

        void Update()
        {
            if (Src == null) return;
            float t = (float)(AudioSettings.dspTime - StartDsp);
            // Raised-cosine fades, silent before the scheduled start. At t = 0.6 the gain is 0.5.
            // A 10 s bed fades out from 8.4 s to 10 s.
            float g = t <= 0f ? 0f
                : t < IN ? 0.5f - 0.5f * Mathf.Cos(Mathf.PI * t / IN)
                : t > Length - OUT ? Mathf.Clamp01(0.5f + 0.5f * Mathf.Cos(Mathf.PI * (t - (Length - OUT)) / OUT))
                : 1f;
            // The bound baseline is preferred so bus mixing still applies. Direct volume is the
            // fallback.
            if (_bound != null)
            {
                _bound.SetBaseline(Volume * g);
                return;
            }
            Src.volume = Volume * g;
        }
    }

    /// <summary>Carries the cackle from the witch toward the listener.</summary>
    sealed class CackleGlide : MonoBehaviour
    {
        public Transform Witch;
        public Transform Ears;
        public double StartDsp;
        public float GlideSeconds = 4f;

        const float CLOSEST = 3f;
        const float MAX_FRACTION = 0.5f;

        Vector3 _lastWitch;

        void Update()
        {
            if (Ears == null) return;
            // The last known position is kept, so the cackle carries on if the witch is destroyed
            // mid-glide.
            if (Witch != null) _lastWitch = Witch.position + Vector3.up * 1.5f;
            Vector3 toEars = Ears.position - _lastWitch;
            float dist = toEars.magnitude;
            float k = Mathf.Clamp01((float)(AudioSettings.dspTime - StartDsp) / Mathf.Max(0.1f, GlideSeconds));
            // Smoothstep starts and ends the glide gently.
            float ease = k * k * (3f - 2f * k);
            // It moves at most half the gap and never inside 3 m. At 20 m it travels 10, at 5 m it
            // travels 2, and at 2 m it stays put.
            float travel = Mathf.Min(dist * MAX_FRACTION, Mathf.Max(0f, dist - CLOSEST)) * ease;
            transform.position = _lastWitch + (dist > 0.01f ? toEars / dist : Vector3.zero) * travel;
        }
    }

    public static class WorldState
    {
        /// <summary>Whether every named region is restored — never, in this port.</summary>
        public static bool AllRegionsRestored() => false;
    }
}
