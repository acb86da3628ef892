using System.Collections;
using UnityEngine;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game;

/// <summary>
/// The Orang Minyak's spirits. Each one hunts in its own way, and each is beaten only by its own
/// countercharm: there is no sword against them (which is rather the point). They take 999 with
/// anything else, so the charm finishes them.
/// </summary>
public sealed class SpiritFoe : ForestEnemyBase
{
    public enum Kind
    {
        // the hantu galah stands in the way; the rest hunt the player
        Pontianak,
        Langsuir,
        HantuRaya,      // holds you by the throat
        Toyol,
        Pelesit,
        Polong,
        Bajang,
        Penanggal,      // leaves her body behind
        Jembalang,
        Pocong,         // bound in its white shroud
        HantuGalah,     // a towering spirit whose legs bar the way
    }
    static readonly System.Collections.Generic.List<SpiritFoe> _live = new();
    const float LOSE_RANGE = 45f;        // it has hunted you, and lost you
    const float TURNED_SECONDS = 1.6f;
    const float SNAGGED_SECONDS = 8f;
    const float BUMP_RANGE = 1.3f;
    const float BUMP_COOLDOWN = 5f;

    public Kind Is;
    /// <summary>
    /// The flag is true when the spirit is beaten. It is false when it loses the player or the
    /// hantu galah is walked through.
    /// </summary>
    public System.Action<SpiritFoe, bool> Ended; // won?

    // how long it winds up before a strike
    float _windup;
    bool _striking, _harmless;
    float _turnedUntil;     // held back after a hit or a turn-away: the chase stops dead
    float _snaggedUntil;    // caught in thorns: not a turn but a real hang
    float _retreatUntil;    // backed away after a jab: the spirit won't walk straight back
    Vector3 _retreatTo;
    bool _choking;          // the hantu raya holds the player: no striking until it lets go
    PenanggalBody _body;    // the body left by the bed, sought when she's driven off
    bool _galahWarned;      // the hantu galah has told of its legs
    float _nextBump;
    float _nextMurmur;
    bool _touching;

    public override string DisplayName => Is switch
    {
        Kind.Pontianak => "pontianak", Kind.Langsuir => "langsuir", Kind.HantuRaya => "hantu raya",
        Kind.Toyol => "toyol", Kind.Pelesit => "pelesit", Kind.Polong => "polong", Kind.Bajang => "bajang",
        Kind.Penanggal => "penanggal", Kind.Jembalang => "jembalang", Kind.Pocong => "pocong",
        _ => "hantu galah"
    };

    public static bool AnyNear(Vector3 p, float r)
    {
        foreach (var s in _live)
            if (s != null && !s.IsDead && Vector3.Distance(s.transform.position, p) <= r) return true;
        return false;
    }

    public bool Lurking; // unseen until the player bumps into it
    float _galahNearest = 999f; // the closest the hantu galah came before he kept his distance

    bool Vampire => Is == Kind.Pontianak || Is == Kind.Langsuir;
    bool SnareLikeToyol => Is == Kind.Toyol || Is == Kind.HantuRaya;
    bool Lunger => Is == Kind.HantuRaya || Is == Kind.Toyol || Is == Kind.Pelesit || Is == Kind.Polong || Is == Kind.Bajang;
    public const float TOYOL_PITCH = 1.45f;
    const float LANGSUIR_PITCH = 0.8f;

    AudioClip _warn, _hit, _end;

    protected override void Start()
    {
        base.Start();
        // The spirit is registered here and removed in OnDisable, so AnyNear only sees live
        // spirits.
        _live.Add(this);
        Tier = PlayerStats.EnemyTier.HagWitch;
        Wound = PlayerStats.WoundTier.Large;
        // each spirit has its own voice, its own way of hunting, and its own countercharm
        float height = 2.2f;
        switch (Is)
        {
            case Kind.Pontianak:
                MoveSpeed = 2.2f; AttackRange = 1.8f; AttackCooldown = 1.6f; _windup = 0.85f;
                MalaySpirits.Pontianak(gameObject); break;
            case Kind.Langsuir:
                MoveSpeed = 2.6f; AttackRange = 1.9f; AttackCooldown = 1.5f; _windup = 0.8f;
                MalaySpirits.Langsuir(gameObject); break;
            case Kind.HantuRaya:
                MoveSpeed = 1.4f; AttackRange = 2.1f; AttackCooldown = 2.2f; _windup = 1.0f;
                Wound = PlayerStats.WoundTier.Small;
                MalaySpirits.HantuRaya(gameObject); break;
            case Kind.Toyol:
                MoveSpeed = 3.2f; AttackRange = 1.4f; AttackCooldown = 1.2f; _windup = 0.7f;
                Wound = PlayerStats.WoundTier.Small; height = 1f;
                MalaySpirits.Toyol(gameObject); break;
            case Kind.Pelesit:
                MoveSpeed = 3.4f; AttackRange = 1.3f; AttackCooldown = 1.1f; _windup = 0.7f;
                Wound = PlayerStats.WoundTier.Small; height = 1f;
                MalaySpirits.Pelesit(gameObject); break;
            case Kind.Polong:
                MoveSpeed = 2.8f; AttackRange = 1.4f; AttackCooldown = 1.3f; _windup = 0.75f;
                height = 1.2f;
                MalaySpirits.Polong(gameObject); break;
            case Kind.Bajang:
                MoveSpeed = 3.0f; AttackRange = 1.6f; AttackCooldown = 1.4f; _windup = 0.75f;
                height = 1.2f;
                MalaySpirits.Bajang(gameObject); break;
            case Kind.Penanggal:
                MoveSpeed = 2.6f; AttackRange = 1.7f; AttackCooldown = 1.5f; _windup = 0.8f;
                MalaySpirits.Penanggal(gameObject);
                SpawnBody(); break;
            case Kind.Jembalang:
                MoveSpeed = 1.3f; AttackRange = 2.2f; AttackCooldown = 2.4f; _windup = 1.1f;
                MalaySpirits.Jembalang(gameObject); break;
            case Kind.Pocong:
                MoveSpeed = 1.0f; AttackRange = 1.5f; _harmless = true;   // it only ever hops its shroud at you
                MalaySpirits.Pocong(gameObject); break;
            default: // hantu galah: stands still in the way
                MoveSpeed = 0f; _harmless = true; height = 6f;
                MalaySpirits.HantuGalah(gameObject); GalahLegs(); break;
        }
        if (Is == Kind.Langsuir && _voice != null) _voice.pitch = LANGSUIR_PITCH;
        // ApplyDamage never lowers health here, so this total is never worn down.
        MaxHealth = 999; _health = MaxHealth;          // only the countercharm beats these

        KillPointsOverride = 500; // five hundred points, once the spirit is beaten
        SightRange = 60f;
        LoseSightRange = LOSE_RANGE;

        if (Is != Kind.HantuGalah) // it's too high to be hit; its legs carry the collider
        {
            var body = gameObject.AddComponent<CapsuleCollider>();
            body.height = height; body.radius = 0.45f;
            // The capsule is centred at half height, so a 2.2 spirit spans 0 to 2.2 above its
            // root.
            body.center = new Vector3(0, height * 0.5f, 0);
        }

        string n = Is.ToString();
        // Clip paths are built from the enum name, e.g. "Audio/SFX/Spirits/Toyol_Strike_Warning".
        // If an asset is missing, or a member is renamed, the generated SpiritSounds clip is used
        // instead.
        _warn = Resources.Load<AudioClip>("Audio/SFX/Spirits/" + n + "_Strike_Warning") ?? SpiritSounds.Warning(Is);
        _hit = Resources.Load<AudioClip>("Audio/SFX/Spirits/" + n + "_Attack") ?? SpiritSounds.Attack(Is);
        _end = Resources.Load<AudioClip>("Audio/SFX/Spirits/" + n + "_Defeated") ?? SpiritSounds.Defeated(Is);

        // A lurking spirit is also set to Aggro, but RunAI sends it to LurkAI before any hunting.
        _state = State.Aggro; // the spirit has come for the player
        if (Is == Kind.Pocong && !Lurking)
            Speech.SaySubtitled("A pocong hops towards you.", "A pocong hops towards you, bound in its shroud.");
        if (Is == Kind.HantuGalah && !Lurking)
            Speech.SaySubtitled("Something towers ahead.", "Something towers ahead, creaking like two great trees.");
        if (!Lurking) Debug.Log($"[SPIRITS] the {DisplayName} hunts");
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        _live.Remove(this);
    }

    // ---------------------------------------------------------------- the body left by the bed
    void SpawnBody()
    {
        // The body lies 14 to 20 units away at a random bearing, on the ground at y = 0. For
        // example, an angle of 0 and 14 units puts it 14 units along +x.
        float a = Random.Range(0f, Mathf.PI * 2f), d = Random.Range(14f, 20f);
        var p = transform.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * d;
        p.y = 0;
        var go = new GameObject("PenanggalBody");
        go.transform.position = p;
        _body = go.AddComponent<PenanggalBody>();
        _body.Head = this;
    }

    /// <summary>Two legs, left and right, each with its own collider and creaking voice.</summary>
    void GalahLegs()
    {
        foreach (float side in new[] { -1.1f, 1.1f })
        {
            var leg = new GameObject("GalahLeg");
            leg.transform.SetParent(transform, false);
            // The leg sits 1 up, and its collider centre is 2 above that. So the 6-high capsule
            // spans 0 to 6 above the spirit's root.
            leg.transform.localPosition = new Vector3(side, 1f, 0);
            var c = leg.AddComponent<CapsuleCollider>();
            c.height = 6f; c.radius = 0.35f; c.center = new Vector3(0, 2f, 0);
            var src = leg.AddComponent<AudioSource>();
            src.clip = SpiritSounds.Creak(side < 0 ? 0 : 1);
            src.loop = true; src.spatialBlend = 1f; src.minDistance = 1f; src.maxDistance = 30f; src.spatialize = true;
            SpatialSource.Ensure(src);
            src.Play(); // two trees creaking together
        }
    }

    // ---------------------------------------------------------------- the hunt
    protected override void RunAI()
    {
        float d = DistToPlayer();
        // A lurking spirit skips the lose-range check, so it never leaves on its own.
        if (Lurking) { LurkAI(d); return; } // no hunt: only the bumps
        // The lose check comes before the hantu galah's own AI, so he too leaves when the player
        // goes beyond 45.
        if (d > LOSE_RANGE) { Leave(); return; }

        if (Is == Kind.HantuGalah) { GalahAI(d); return; }

        if (_striking || _choking) return; // rooted while it lunges, or while it holds you

        if (Time.time < _turnedUntil || Time.time < _snaggedUntil) return; // takes no notice of you

        if (Time.time < _retreatUntil) { MoveToward(_retreatTo); return; } // backing away from a jab

        if (d > AttackRange)
        {
            // The pocong hops straight at you; everything else weaves as it comes.
            if (Is == Kind.Pocong) MoveToward(_playerT.position);
            else MoveTowardWithEvasion(_playerT.position, 0.45f, 2f); // some don't keep their course all the way
            return;
        }

        // in reach: face the player, then strike
        Vector3 to = _playerT.position - transform.position; to.y = 0;
        // This guard skips the turn when the player is straight above or on top, because
        // LookRotation needs a non-zero direction.
        if (to.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
        if (_harmless || !CooledDown) return;
        if (!TryReserveStrike(Tell(_windup))) return;
        StartCoroutine(Strike());
    }

    // A lurking spirit lies unseen: it murmurs when the player is near, and strikes only when
    // the player bumps into it.
    void LurkAI(float d)
    {
        // Within 18 units it murmurs every 7 to 13 seconds, quietly.
        if (_voice != null && _warn != null && d < 18f && Time.time >= _nextMurmur)
        {
            _nextMurmur = Time.time + Random.Range(7f, 13f);
            _voice.PlayOneShot(_warn, 0.35f);
        }
        // the hantu galah only feels his legs; everything else is met by colliding with it
        bool within = Is == Kind.HantuGalah
            ? Mathf.Abs(transform.InverseTransformPoint(_playerT.position).x) < 1.6f
              && Mathf.Abs(transform.InverseTransformPoint(_playerT.position).z) < 0.8f
            : d < BUMP_RANGE;
        // The bump is edge-triggered: it fires only on the frame the player first comes within
        // reach. Standing inside does nothing more until they step out and back in, and the 5
        // second gap also applies.
        bool meet = within && !_touching;
        _touching = within;
        if (!meet) return;
        if (Time.time < _nextBump) return;
        _nextBump = Time.time + BUMP_COOLDOWN;
        MarkExchange();
        if (_voice != null && _hit != null) _voice.PlayOneShot(_hit);
        Speech.SayUrgent("You bump into the " + DisplayName + ". It strikes you.");
        PlayerStats.OnPlayerHit(this, false, false);
        Debug.Log($"[SPIRITS] bumped the lurking {DisplayName}");
    }

    // Walking between its legs costs a scratch; passing round it beats it.
    void GalahAI(float d)
    {
        var rel = transform.InverseTransformPoint(_playerT.position);
        _galahNearest = Mathf.Min(_galahNearest, d);
        if (!_galahWarned && d < 6f)
        {
            _galahWarned = true;
            Speech.Say("Its legs stand either side of the way.");
        }
        // This inner box, |x| < 0.7 and |z| < 0.6, sits inside the gap between the legs. The legs
        // are at x ±1.1 with radius 0.35, so the gap is 0.75 on each side.
        if (Mathf.Abs(rel.x) < 0.7f && Mathf.Abs(rel.z) < 0.6f)
        {
            MarkExchange();
            Speech.SayUrgent("You walk between its legs.");
            PlayerStats.OnPlayerHit(this, true, false); // a scratch
            _state = State.Dead;
            Debug.Log("[SPIRITS] the hantu galah is walked through; it goes, to return later");
            Ended?.Invoke(this, false);
            Destroy(gameObject);
            return;
        }
        // This only counts if he was first come within 5 units of and then left beyond 9.
        // _galahNearest starts at 999, so keeping far away from the start never beats him.
        if (_galahNearest < 5f && d > 9f) Beaten("You pass round the hantu galah without looking up. It lets you go.");
    }

    IEnumerator Strike()
    {
        _striking = true;
        _lastAttackTime = Time.time;
        AnnounceTelegraph(TelegraphKind.Strike, Tell(_windup));
        if (_voice != null && _warn != null) _voice.PlayOneShot(_warn);
        // The catching tools only work while _striking is set. That set of tools is the bottle,
        // big bottle, bamboo tube and thorns, so the windup is the player's whole window;
        // _striking clears before the hit lands.
        yield return new WaitForSeconds(Tell(_windup));
        _striking = false;
        if (_state == State.Dead || _playerT == null) yield break;
        if (Time.time < _snaggedUntil) yield break; // thorned mid-clamber: the strike falls short
        // There is 0.7 of slack past reach, so the player can step back a little and still be hit.
        // For example, a pontianak with reach 1.8 connects within 2.5.
        bool connects = DistToPlayer() <= AttackRange + 0.7f;
        if (_voice != null && _hit != null) _voice.PlayOneShot(_hit);

        if (Is == Kind.HantuRaya)
        {
            if (connects) yield return Choke();
            else Speech.Say("Its hands close on nothing.");
            Pause(2f);
            yield break;
        }

        if (connects)
        {
            MarkExchange();
            PlayerStats.OnPlayerHit(this, false, false);
        }
        else Speech.Say(Vampire || Is == Kind.Penanggal ? "Her claws miss you." : "It snaps at nothing.");

        if (!Vampire)
        {
            Pause(Is == Kind.Jembalang ? 1.5f : 0f);
            yield break;
        }

        // her hit turns her away, and she'll walk awhile with her back to you before turning to
        // strike again
        Vector3 away = transform.position - _playerT.position; away.y = 0;
        // She is set 2 units from the player on her own side and faced away from them. If she
        // stands exactly on the player, the away vector is zero.
        transform.position = _playerT.position + away.normalized * 2f;
        transform.rotation = Quaternion.LookRotation(away.normalized, Vector3.up);
        _turnedUntil = Time.time + Tell(TURNED_SECONDS);
        Speech.Say("She turns away.");
    }

    // The hantu raya's way: three throttles, a second apiece.
    IEnumerator Choke()
    {
        _choking = true;
        Speech.SayUrgent("The hantu raya has you by the throat.");
        // There are three hits about a second apart. The loop stops early if the spirit is beaten
        // mid-grip, and the big bottle is allowed throughout the grip.
        for (int i = 0; i < 3 && _state != State.Dead; i++)
        {
            MarkExchange();
            PlayerStats.OnPlayerHit(this, false, false);
            yield return new WaitForSeconds(1f);
        }
        _choking = false;
        if (_state != State.Dead) Speech.Say("Its grip loosens.");
    }

    void Pause(float seconds)
    {
        Vector3 away = transform.position - _playerT.position; away.y = 0;
        bool backFar = Is is Kind.Toyol or Kind.Pelesit or Kind.Bajang;
        _retreatTo = transform.position + away.normalized * (backFar ? 4f : 2f);
        // The toyol, pelesit and bajang back off 4 units for the turn time. The others back off 2
        // units for the seconds given. With 0 seconds, _retreatUntil is now, so no retreat
        // happens; the jembalang backs off for 1.5 s and the hantu raya for 2 s.
        _retreatUntil = Time.time + (backFar ? Tell(TURNED_SECONDS) : seconds);
    }

    // ---------------------------------------------------------------- the countercharms
    public override bool ApplyDamage(int amount)
    {
        // A spirit that is already beaten or gone takes nothing, so points are never added twice.
        if (_state == State.Dead) return false;
        // A blade in hand hides any tool. Bare hands means no blade, no tool and no wand, and only
        // bare hands count against the pocong.
        bool blade = Weapons.Active() != null;
        string tool = blade ? null : Supplies.ToolInHand;
        bool hand = !blade && tool == null && !Supplies.WandInHand;

        switch (Is)
        {
            case Kind.Pontianak or Kind.Langsuir:
                if (tool == "HammerNails")
                {
                    // The nail only works inside the turned window that a landed or missed strike
                    // opens. While she is turned, RunAI also returns early, so she stays put.
                    if (Time.time >= _turnedUntil)
                    { Speech.Say("She is facing you. You can't reach her nape."); return false; }
                    if (SpiritTools.Count("Nails") <= 0 || SpiritTools.Count("Hammer") <= 0)
                    { Speech.Say("You have no hammer and nail left."); return false; }
                    SpiritTools.Use("Nails"); SpiritTools.Use("Hammer");
                    _nailed = true;
                    bool beatenN = Beaten($"You drive a nail into the {DisplayName}'s nape. Her shriek softens, and she becomes a beautiful woman.");
                    NailTwist.Play(transform.position, _playerT, Is == Kind.Langsuir);
                    return beatenN;
                }
                break;
            case Kind.HantuRaya or Kind.Toyol or Kind.Pelesit or Kind.Polong:
                if (Is == Kind.HantuRaya && tool == "Bottle")
                {
                    Speech.Say("It is far too big for this bottle. Only the big bottle can take it.");
                    return false;
                }
                if (Is == Kind.HantuRaya && tool == "BigBottle")
                {
                    if (!_striking && !_choking)
                    { Speech.Say("It slips past the big bottle's mouth."); return false; }
                    _bottled = true;
                    SpiritTools.PlayRayaTrap(_playerT, transform.position, TOYOL_PITCH, 0.8f);
                    BigBottle.ShowTrap(_playerT);
                    return Beaten("You trap the hantu raya in the big bottle and drive the cork home. It drowns in the water inside.");
                }
                if (tool == "Bottle")
                {
                    if (!_striking && !_choking)
                    { Speech.Say("It slips past the bottle's mouth."); return false; }
                    // The polong can be bottled only after a pelesit has been beaten somewhere
                    // earlier.
                    if (Is == Kind.Polong && !SpiritWar.Beaten.Contains(Kind.Pelesit.ToString()))
                    { Speech.Say("Its pelesit guides it. It slips free."); return false; }
                    if (!SpiritTools.Use("Bottle")) { Speech.Say("You have no bottles left."); return false; }
                    _bottled = true;
                    SpiritTools.PlayBottleTrap(_playerT, transform.position, SnareLikeToyol ? TOYOL_PITCH : 1f, false, SnareLikeToyol, 1f);
                    return Beaten($"You trap the {DisplayName} in the bottle and drive the cork home.");
                }
                break;
            case Kind.Bajang:
                if (tool == "Bamboo")
                {
                    if (!_striking) { Speech.Say("It slips past the mouth of the tube."); return false; }
                    if (!SpiritTools.Use("Bamboo")) { Speech.Say("You have no bamboo tube."); return false; }
                    return Beaten("You trap the bajang in the bamboo tube and stop it fast.");
                }
                break;
            case Kind.Penanggal:
                if (tool == "Thorns")
                {
                    if (!_striking) { Speech.Say("Her entrails swing clear of the thorns."); return false; }
                    if (!SpiritTools.Use("Thorns")) { Speech.Say("You have no thorns left."); return false; }
                    // Stopping the coroutines ends Strike before it can clear _striking, so it is
                    // cleared here by hand. Without that the penanggal would stay rooted and stay
                    // open to the bottle and tube checks.
                    StopAllCoroutines(); // the strike is thrown off; she hangs there, caught, for a few seconds
                    _striking = false;
                    _snaggedUntil = Time.time + SNAGGED_SECONDS;
                    Speech.SayUrgent("Her entrails tangle in the thorns. She hangs there, caught.");
                    return false; // not beaten; only held
                }
                if (tool == "Glass")
                { Speech.Say("The glass is for her empty body."); return false; }
                break;
            case Kind.Jembalang:
                if (tool == "Offering")
                {
                    if (!SpiritTools.Use("Offering")) { Speech.Say("You have no offering left."); return false; }
                    return Beaten("You set down the offering of yellow rice. The jembalang is appeased and sinks back into the earth.");
                }
                break;
            case Kind.Pocong:
                if (hand) return Beaten("You undo the ties of the shroud. The soul inside is free at last.");
                Speech.Say("Free your hands to untie it.");
                return false;
            case Kind.HantuGalah:
                Speech.Say("Like striking a tree. It does not stir.");
                return false;
        }
        Speech.Say(tool != null ? "That is no use against it." : "It passes straight through.");
        return false;
    }

    /// <summary>Fill her empty body with broken glass and she's done for.</summary>
    internal void Glassed()
    {
        if (_state == State.Dead) return;
        Beaten("You fill her empty body with broken glass. With a shriek the penanggal flies back to it, and the glass cuts her to pieces.");
    }

    bool _nailed, _bottled;

    bool Beaten(string line)
    {
        _state = State.Dead;
        StopAllCoroutines();
        _striking = _choking = false;
        // A nailed or bottled spirit has its own trap sound, so the defeat clip is skipped. A
        // nailed one also skips the vapour and smoke.
        if (_voice != null && _end != null && !_bottled && !_nailed)
            _voice.PlayOneShot(Is == Kind.Langsuir ? ClipReverb.With(_end, 0.3f, 1.4f) : _end);
        // the vapour when she dies, before the smoke closes
        if (Is == Kind.Langsuir && !_nailed) SpiritTools.PlayVapour(transform.position, 0.35f);
        if (!_nailed) SmokePuff.At(transform.position + Vector3.up * 1.2f, new Color(0.7f, 0.7f, 0.72f));
        // The enum name is stored as a string, and the polong's bottle check looks for "Pelesit"
        // in this set, so renaming an enum member silently breaks that gate.
        SpiritWar.Beaten.Add(Is.ToString());
        Protagonist.Score += KillPointsOverride;
        Speech.SaySubtitled(line, $"{line} {KillPointsOverride} points.");
        Debug.Log($"[SPIRITS] the {DisplayName} is beaten: +{KillPointsOverride} pts, total {Protagonist.Score}");
        // The penanggal's left body goes with her.
        if (_body != null) Destroy(_body.gameObject);
        Ended?.Invoke(this, true);
        // Renderers are hidden and the other sources stopped, but _voice keeps playing. The 2 s
        // delayed destroy gives the defeat clip time to finish.
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        foreach (var src in GetComponentsInChildren<AudioSource>())
            if (src != _voice) src.Stop();
        Destroy(gameObject, 2f);
        return true;
    }

    void Leave()
    {
        if (_state == State.Dead) return;
        _state = State.Dead;
        Debug.Log($"[SPIRITS] the {DisplayName} loses you");
        Speech.Say("The " + DisplayName + " loses you.");
        if (_body != null) Destroy(_body.gameObject);
        Ended?.Invoke(this, false);
        Destroy(gameObject);
    }

    /// <summary>
    /// The state change, scoring and removal all happen in Beaten and Leave.
    /// </summary>
    protected override void OnDeath() { /* handled in Beaten/Leave */ }
}
