using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes;

/// <summary>The three-way tunnel. Three branches lead away from one mouth. Choosing the
/// right one carries the player on through the gore, with a 5000-point bonus on the first
/// try. Choosing wrong throws them back to the start of the tunnel with the matter still
/// to settle.</summary>
public sealed class TunnelFork : MonoBehaviour
{
    /// <summary>
    /// Where a wrong pick puts the player back.
    /// </summary>
    public Vector3 TunnelStart;
    /// <summary>
    /// BranchMouths and BranchInsides are indexed by branch, 0 to 2, in the order of Names. Each
    /// needs at least three entries, because _correct can be 2.
    /// </summary>
    public Vector3[] BranchMouths;
    public Vector3[] BranchInsides;
    /// <summary>
    /// Both are compared with the player's world z, so the tunnel is taken to run towards +z.
    /// </summary>
    public float MusicFromZ, SpeakAtZ;
    public const int BONUS = 5000;
    /// <summary>
    /// Only invoked on the third wrong pick while no cave checkpoint is active. If it is null, that
    /// pick kills the player instead.
    /// </summary>
    public Action OnThreeWrong;

    private int _correct;
    private int _tries, _triesAtStart;
    /// <summary>
    /// _busy blocks OnBranch during a throw-back or the gore walk, so a trigger touched meanwhile
    /// is not counted. _done ends the fork for good.
    /// </summary>
    private bool _spoken, _done, _busy;
    private Transform _player;
    private AudioSource _music;
    private BoundAudioSource _musicBound;
    private float _musicLevel;
    private Light _glow;
    private static readonly string[] Names = { "left", "centre", "right" };

    void Start()
    {
        var tagged = GameObject.FindGameObjectWithTag("Player");
        if (tagged != null) _player = tagged.transform;
        // A player who came back through the cave resumes with one try; otherwise 3.
        _tries = _triesAtStart = CaveCheckpoint.Active ? 1 : 3;

        var go = new GameObject("ForkMusic");
        go.transform.SetParent(transform, false);
        _music = go.AddComponent<AudioSource>();
        _music.clip = Resources.Load<AudioClip>("Audio/Music/Tunnel_Fork") ?? ForkMusic();
        _music.loop = true;
        _music.spatialBlend = 0f;
        _music.playOnAwake = false;
        _musicBound = go.AddComponent<BoundAudioSource>();
        _musicBound.Bus = "Music";
        // The baseline starts at zero so the music begins silent, and Update fades it up.
        _musicBound.SetBaseline(0f);

        // A point of light inside the branch that is the way out.
        var lightGo = new GameObject("RightWayLight");
        lightGo.transform.SetParent(transform, false);
        _glow = lightGo.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(0.78f, 0.82f, 0.88f);
        _glow.range = 7f;

        Pick();
    }

    void Pick()
    {
        // The integer Range excludes its maximum, so the result is 0, 1 or 2.
        _correct = UnityEngine.Random.Range(0, 3);
        // -forkway n for testing: which way is the light's way.
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-forkway");
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int n))
            _correct = Mathf.Clamp(n, 0, 2);
        if (_glow != null) _glow.transform.position = BranchInsides[_correct] + Vector3.up * 2f;
        Debug.Log($"[FORK] the way out is the {Names[_correct]} branch ({_tries} tries)");
    }

    void Update()
    {
        // Intensity swings between 0.15 and 0.55, one cycle about every 4.8 s (2π / 1.3).
        if (_glow != null) _glow.intensity = 0.35f + 0.2f * Mathf.Sin(Time.time * 1.3f);

        if (_player == null || _done) { FadeMusic(0f, 0.6f); return; }
        Vector3 pos = _player.position;

        // The voices' "usually it is the centre lane" lines once they are far enough in.
        if (!_spoken && pos.z >= SpeakAtZ) { _spoken = true; StartCoroutine(Voices()); }

        // The small music plays once they are far enough in, and goes quiet when they face the way out.
        float target = 0f;
        if (pos.z >= MusicFromZ)
        {
            // Both vectors are flattened, so looking up or down does not change facing.
            Vector3 fwd = _player.forward; fwd.y = 0;
            Vector3 toMouth = BranchMouths[_correct] - pos; toMouth.y = 0;
            // A zero forward vector gives no usable angle. Within 0.5 units of the mouth (squared
            // 0.25), facing is left to InBranch.
            bool facing = fwd.sqrMagnitude > 0.001f && toMouth.sqrMagnitude > 0.25f
                          && Vector3.Angle(fwd, toMouth) <= FACING_HALF;
            if (!facing) facing = InBranch(_correct, pos);
            target = facing ? 0f : MUSIC_VOLUME;
            if (facing != _lastFacing)
            {
                _lastFacing = facing;
                Debug.Log("[FORK] music " + (facing ? "falls silent (facing the way out)" : "plays"));
            }
        }
        // The fade down spans the full range in 0.3 s and the fade up in 0.6 s, so silence answers
        // turning to the way out quickly.
        FadeMusic(target, target < _musicLevel ? 0.3f : 0.6f);
    }

    private const float FACING_HALF = 25f;      // degrees either side of the way out
    private const float MUSIC_VOLUME = 0.4f;
    private const int GORE_STEPS = 9;
    /// <summary>
    /// Nine steps 0.62 s apart make about 5.6 s of squelching.
    /// </summary>
    private const float GORE_STEP_GAP = 0.62f;

    // Standing in the branche's mouth or anywhere along its length counts as facing it.
    private bool InBranch(int k, Vector3 p)
    {
        // BranchInsides must differ from its mouth in x or z, or the axis has no direction.
        Vector3 along = BranchInsides[k] - BranchMouths[k]; along.y = 0; along.Normalize();
        Vector3 rel = p - BranchMouths[k]; rel.y = 0;
        float d = Vector3.Dot(rel, along);
        // Positions more than 1.5 units behind the mouth, back towards the fork, do not count.
        if (d <= -1.5f) return false;
        // Perpendicular distance from the branch axis. The corridor is 3 units wide each side and
        // runs on past the inside point.
        return (rel - along * d).magnitude < 3f;
    }

    private bool _lastFacing;

    private void FadeMusic(float target, float seconds)
    {
        if (_music == null) return;
        // The step is MUSIC_VOLUME / seconds per second, so a full swing between 0 and 0.4 takes
        // exactly `seconds`.
        _musicLevel = Mathf.MoveTowards(_musicLevel, target, Time.deltaTime * MUSIC_VOLUME / seconds);
        _musicBound.SetBaseline(_musicLevel);
        // While the player faces the way out, the source keeps playing at zero so the loop carries
        // on. It stops only once the fork is done, the player is gone, or the player is back
        // before MusicFromZ.
        if (_musicLevel > 0f && !_music.isPlaying) _music.Play();
        else if (_musicLevel <= 0f && target <= 0f && _music.isPlaying
                 && (_done || _player == null || _player.position.z < MusicFromZ))
            _music.Stop();
    }

    private IEnumerator Voices()
    {
        // The tunnel is described first, then the two voices take their turns.
        Speech.SayUrgent("The tunnel divides three ways: left, centre and right.");
        yield return new WaitForSeconds(3.8f);
        DramaticVoice.Satinacus("satinacus_tunnel_centre", "Usually it is the centre lane, isn't it? Isn't that what life is about? Ha ha!");
        var clip = DramaticVoice.LookupClip("satinacus", "satinacus_tunnel_centre");
        // Waits for the clip's length (6 s if it is not found) plus 0.7 s, so the second voice
        // does not talk over the first.
        yield return new WaitForSeconds((clip != null ? clip.length : 6f) + 0.7f);
        DramaticVoice.Toughie("toughie_tunnel_think", "Use your brain, child. The centre lane is not always the clearer. Think of what is possible. Right, left or centre? All three might come into the picture.");
    }

    public void OnBranch(int i)
    {
        if (_done || _busy) return;
        if (i == _correct)
        {
            _done = true;
            Debug.Log($"[FORK] the right branch ({Names[i]}) with {_tries} of {_triesAtStart} tries left");
            Speech.SayUrgent("You find the way out.");
            // The bonus needs all three tries left. A player who returned from the cave starts
            // with one, so that player never gets it.
            bool first = _tries == 3;
            if (first) PlayerStats.AwardBonus("The way out of the tunnels, first time", BONUS, "Audio/SFX/Bonus_Points_Announcement");
            CaveCheckpoint.Clear();
            StartCoroutine(ThroughTheGore(first));
            return;
        }

        // Each wrong pick costs a try. ThrowBack then calls Pick, which can move the way out and
        // its light.
        _tries--;
        Debug.Log($"[FORK] wrong branch ({Names[i]}); {_tries} tries left");
        if (_tries > 0) { StartCoroutine(ThrowBack()); return; }

        _done = true;
        // The first third miss sends the player back to the cave. With the checkpoint active, or
        // no callback, the player dies.
        if (!CaveCheckpoint.Active && OnThreeWrong != null)
        {
            // Start of the game: out of the tunnels and back into the cave to fight again.
            Speech.SayUrgent("Three times wrong. The tunnel throws you back into the cave.");
            Gust();
            OnThreeWrong();
        }
        else
        {
            // Returning through the cave under the curse: the tunnels finish it.
            CaveCheckpoint.Clear();
            PlayerStats.KillPlayer("Lost in the tunnels, you find no way out.", PlayerStats.DeathCry("Lost"));
        }
    }

    /// <summary>The reward: with input locked, the player wades through gore and is marked
    /// by it, then the scene fades to the forest. The bonus announcement (if any) runs first.</summary>
    private IEnumerator ThroughTheGore(bool afterBonus)
    {
        // Input and _busy are locked before the wait, so no branch trigger counts during the walk.
        PlayerController.InputLocked = true;
        _busy = true;
        // 4.6 s lets the bonus announcement finish first, and 1.6 s is used otherwise.
        yield return new WaitForSeconds(afterBonus ? 4.6f : 1.6f);

        Speech.SayUrgent("The way out is thick with mud and gore. You squelch through it, and its stench clings to you.");
        var gore = Resources.LoadAll<AudioClip>("Audio/SFX/Cave/GoreSquelch");
        for (int i = 0; i < GORE_STEPS; i++)
        {
            AudioClip clip = (gore != null && gore.Length > 0)
                ? gore[UnityEngine.Random.Range(0, gore.Length)] : SquelchClip(i);
            var step = new GameObject("GoreStep");
            var src = step.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0f;
            // Alternate steps pan slightly left and right.
            src.panStereo = (i % 2 == 0) ? -0.15f : 0.15f;
            src.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
            src.playOnAwake = false;
            var b = step.AddComponent<BoundAudioSource>();
            b.Bus = "SFX";
            b.SetBaseline(0.85f);
            // A step outlives the scene change that ends this walk. It is destroyed after its clip
            // length scaled by pitch: 0.45 s at pitch 0.92 lasts about 0.49 s, plus 0.3 s.
            UnityEngine.Object.DontDestroyOnLoad(step);
            src.Play();
            UnityEngine.Object.Destroy(step, clip.length / src.pitch + 0.3f);
            yield return new WaitForSeconds(GORE_STEP_GAP);
        }

        PlayerStats.GoreMarked = true;
        Debug.Log("[FORK] through the gore: the player is marked");
        yield return new WaitForSeconds(0.8f);
        PlayerController.InputLocked = false;
        _busy = false;

        SceneFader.FadeToScene("EvilForest", null, 0f);
    }

    /// <summary>A thick, slow wet squelch: a short burst of filtered noise over a low thud.</summary>
    private static AudioClip SquelchClip(int seed)
    {
        // Seeded by step index, so step i always sounds the same and the nine steps differ.
        var rng = new System.Random(seed * 7919 + 13);
        float lp = 0f, lp2 = 0f;
        return Make("Gore_Squelch_Synth", 0.45f, t =>
        {
            float n = (float)rng.NextDouble() * 2f - 1f;
            lp += 0.12f * (n - lp);                    // heavy low-pass: mud, not air
            lp2 += 0.35f * (n - lp2);
            // The burst fills the first 0.18 s under a half-sine envelope.
            float burst = t < 0.18f ? lp * 2.4f * Mathf.Sin(Mathf.PI * t / 0.18f) : 0f;
            // The body starts at 0.22 s with a tone sliding from 380 to 160 Hz by the clip's end
            // at 0.45 s, decaying as it goes.
            float body = t >= 0.22f
                ? (lp2 * 0.8f + Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(380f, 160f, (t - 0.22f) / 0.23f) * t) * 0.25f)
                  * Mathf.Exp(-14f * (t - 0.22f))
                : 0f;
            return (burst + body) * 0.7f;
        });
    }

    private IEnumerator ThrowBack()
    {
        _busy = true;
        Gust();
        // Only reached with 2 or 1 tries left, so these two lines cover every case.
        Speech.SayUrgent(_tries == 2
            ? "Wrong way. A cold gust throws you back to the start of the tunnel. Two tries left."
            : "Wrong way. A cold gust throws you back to the start of the tunnel. One try left.");
        PlayerController.InputLocked = true;
        yield return new WaitForSeconds(1.2f);
        if (_player != null) CastleHunt.Place(_player, TunnelStart, 0f);
        PlayerController.InputLocked = false;
        Pick();
        _busy = false;
    }

    /// <summary>A rushing gust: low, gusting noise swelling and dying away.</summary>
    private void Gust()
    {
        // With no player, there is no gust.
        if (_player == null) return;
        var clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Tunnel_Gust") ?? GustClip();
        var go = new GameObject("TunnelGust");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.playOnAwake = false;
        var b = go.AddComponent<BoundAudioSource>();
        b.Bus = "SFX";
        b.SetBaseline(0.9f);
        // Survives the scene load that OnThreeWrong may start straight after.
        UnityEngine.Object.DontDestroyOnLoad(go);
        src.Play();
        UnityEngine.Object.Destroy(go, clip.length + 0.3f);
    }

    /// <summary>
    /// A coroutine stopped by destruction never reaches its unlock, so input is released here.
    /// </summary>
    void OnDestroy() { if (_busy) PlayerController.InputLocked = false; }

    // Synthesised fallbacks for when no recorded take is found.
    private static AudioClip Make(string name, float dur, Func<float, float> f)
    {
        // Mono at 44.1 kHz: 0.45 s is 19845 samples and 16 s is 705600.
        int n = Mathf.CeilToInt(dur * 44100);
        var data = new float[n];
        for (int i = 0; i < n; i++) data[i] = f(i / 44100f);
        var c = AudioClip.Create(name, n, 1, 44100, false);
        c.SetData(data, 0);
        return c;
    }

    private static AudioClip GustClip()
    {
        float lp = 0f;
        return Make("Tunnel_Gust_Synth", 1.8f, t =>
        {
            float env = Mathf.Sin(Mathf.PI * t / 1.8f);
            // Smoothing loosens as the envelope rises, so the gust is brightest at its peak.
            lp += Mathf.Lerp(0.03f, 0.25f, env) * (UnityEngine.Random.Range(-1f, 1f) - lp);
            return lp * 2.2f * env;
        });
    }

    private static AudioClip ForkMusic()
    {
        // A small mysterious figure: quiet drone, a slow falling phrase that lifts back a little.
        float[] notes = { 440f, 392f, 349.2f, 329.6f, 293.7f, 329.6f, 349.2f, 329.6f };
        // Two seconds per note.
        float noteLen = 16f / notes.Length;
        return Make("Tunnel_Fork_Synth", 16f, t =>
        {
            float drone = (Mathf.Sin(2f * Mathf.PI * 55f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 82.4f * t)) * 0.12f;
            // Min keeps the final sample inside the array.
            int i = Mathf.Min(notes.Length - 1, (int)(t / noteLen));
            float nt = t - i * noteLen;
            // A 25 ms attack (1/40 s), then an exponential decay.
            float bell = Mathf.Sin(2f * Mathf.PI * notes[i] * t) * Mathf.Exp(-1.2f * nt) * Mathf.Min(1f, nt * 40f) * 0.18f;
            // Half-second fades at both ends make the loop seam silent.
            float fade = Mathf.Min(1f, t * 2f, (16f - t) * 2f);
            return (drone * (0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * t / 16f)) + bell) * fade;
        });
    }
}

/// <summary>A simple trigger the player walks into to pick a branche.</summary>
public sealed class BranchTrigger : MonoBehaviour
{
    public TunnelFork Fork;
    public int Index;

    void OnTriggerEnter(Collider other)
    {
        // Only colliders carrying a PlayerController pick a branch.
        if (Fork == null || other.GetComponent<PlayerController>() == null) return;
        Fork.OnBranch(Index);
    }
}
