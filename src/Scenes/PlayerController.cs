/*
 * Drives the player's character from the keyboard and mouse each frame. Update sends each press
 * through speech silencing, status keys, pause and menus first, then through movement, turning,
 * combat, utility and developer scene-jump keys, and it returns early once a key has been handled.
 * Movement happens in discrete steps and in tweened jumps and dodges, each capped by a capsule
 * sweep so the body stops short of obstacles. Each step or landing can roll a slip or fall, which
 * pushes forward a shared "down until" time that blocks movement and swings. Swings, stabs, arrows
 * and throws pick the best foe in a cone or on a ray, apply damage, and speak the result after a
 * recorded or synthesized sound played by coroutines. A static instance lets other code read the
 * jumping, diving and down states and knock the player down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using PathwayToMiririx.UI;

namespace PathwayToMiririx.Scenes;

/// <summary>
/// Unity adds a CharacterController alongside this component. Awake stores it in _cc, and every
/// step, tween, gravity move and capsule sweep below goes through it.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public sealed class PlayerController : MonoBehaviour
{
    /// <summary>
    /// The length of one arrow tap, in metres. Spoken step counts in the help line and the way-out
    /// distance are also measured in this unit.
    /// </summary>
    public const float STEP_SIZE = 1f;
    public const float JUMP_VELOCITY = 4.5f;
    /// <summary>
    /// Subtracted from the vertical velocity every frame in ApplyGravity, so a fall speeds up by
    /// 9.81 m/s each second.
    /// </summary>
    public const float GRAVITY = 9.81f;

    private CharacterController _cc = null!;
    /// <summary>
    /// Only the vertical part changes, in ApplyGravity. It is zeroed while Flying and after a
    /// send-back teleport, so no leftover fall speed carries over.
    /// </summary>
    private Vector3 _velocity;

    // --- Hold/press state per direction. -1 = not pressed, 0 = pressed this frame (awaiting first step),
    //     otherwise the elapsed-since-last-step accumulator. ---
    public const float RUN_STEP_INTERVAL = 0.25f;
    /// <summary>
    /// With no hold delay the first repeat step comes one interval after the press. For example,
    /// with the weather and step scales both at 1, holding Up steps every 0.25 s, which is four
    /// steps a second.
    /// </summary>
    public const float RUN_HOLD_DELAY = 0f;
    /// <summary>
    /// These are reset to -1 on a dive, fall or slip. TickHoldStep ignores a held key while its
    /// value is negative, so the player has to release and press again before stepping on.
    /// </summary>
    private float _holdForwardT = -1f, _holdBackT = -1f, _holdLeftT = -1f, _holdRightT = -1f;

    // --- Tunables. ---
    private const float SWING_COOLDOWN = 0.2f;
    /// <summary>
    /// Arrows and thrown weapons share this cooldown through _lastShotTime, so a throw right after
    /// a shot is refused.
    /// </summary>
    private const float SHOT_COOLDOWN = 0.5f;
    /// <summary>
    /// Measured from the launch time, so a new jump needs 0.6 s since the last one began, even
    /// though the jump tween itself ends sooner.
    /// </summary>
    private const float JUMP_COOLDOWN = 0.6f;
    /// <summary>
    /// Used only when JumpTween is given no duration. The speed is then 3 / 0.2 = 15 m/s, so a jump
    /// capped at 1.5 m takes 0.1 s.
    /// </summary>
    private const float JUMP_TWEEN_SECONDS = 0.2f;
    private const float DODGE_DISTANCE = 2.3f;    // a normal step is 1 m: the dodge should carry you past it, not just level with it.
    /// <summary>
    /// JumpTween divides the capped distance by this time, so a dodge cut short still lasts 0.12 s
    /// and only moves more slowly.
    /// </summary>
    private const float DODGE_SECONDS = 0.12f;
    private const float DODGE_COOLDOWN = 0.33f;
    /// <summary>
    /// In mud the wanted dodge shrinks: 2.3 × 0.7 = 1.61 m in the forest, and 4 × 0.7 = 2.8 m
    /// during a village chase.
    /// </summary>
    private const float MUD_DODGE_SHARE = 0.7f;
    /// <summary>
    /// Used instead of the normal dodge distance and duration when FloatingVillages reports a chase
    /// within the fight radius.
    /// </summary>
    private const float VILLAGE_DODGE_DISTANCE = 4f;
    private const float VILLAGE_DODGE_SECONDS = 0.2f;
    /// <summary>
    /// A glance around a trunk asks for 0.5 m less than the full dodge. Each angle is tried to both
    /// sides in turn.
    /// </summary>
    private const float TRUNK_SLIDE_COST = 0.5f;
    private static readonly float[] TRUNK_SLIDE_ANGLES = { 15f, 25f, 35f };
    /// <summary>
    /// These start at -10 so that the first swing, shot, jump or dodge is never held back by a
    /// cooldown.
    /// </summary>
    private float _lastSwingTime = -10f;
    private float _lastShotTime = -10f;
    private float _lastJumpTime = -10f;
    private float _lastDodgeTime = -10f;
    private bool _lctrlSwingArmed;
    private bool _rctrlSwingArmed;
    /// <summary>
    /// Set on a Shift press when none of _otherKeys is held, and cleared by any later non-movement
    /// key at the top of Update. It is read and cleared on Shift release, where it triggers
    /// SideAction.
    /// </summary>
    private bool _lshiftSwingArmed;
    private bool _rshiftSwingArmed;
    /// <summary>
    /// Several things write this time. Dive, Fall and HoldPlayer use Mathf.Max, so the longest hold
    /// wins. A slip assigns it directly, and springing up cuts it to now. IsDown compares the clock
    /// against it.
    /// </summary>
    private float _downUntil = -10f;    // the player is down (slipped or fell) until this time: nothing moves him.  // a slip costs you your feet for a beat but not the whole body.
    private const float SLIP_STAGGER_SECONDS = 0.6f;
    /// <summary>
    /// How long a footing fall keeps the player down, unless he springs up with the Up key first.
    /// </summary>
    private const float FALL_DOWN_SECONDS = 1.6f;
    /// <summary>
    /// Awake seeds it 30 to 90 s ahead, so the first slip of a scene cannot come at once.
    /// </summary>
    private float _footingSafeUntil = -10f;    // no chance to slip until this time.
    /// <summary>
    /// After each slip or fall the calm-ground window is set 45 to 110 s ahead.
    /// </summary>
    private const float FOOTING_HOLD_MIN = 45f;    // the ground keeps trying for each chance to slip.
    private const float FOOTING_HOLD_MAX = 110f;
    /// <summary>
    /// Set only by a footing fall. TickFootingRecovery says "Back on your feet." once the down time
    /// ends, and springing up clears it so the line is skipped.
    /// </summary>
    private bool _announceBackUp;
    /// <summary>
    /// Assigned in Awake and read by the static accessors, so the most recent Awake is the one they
    /// see.
    /// </summary>
    private static PlayerController _instance;
    private float _diveUntil = -10f;    // diving: lying flat and brief.
    private float _lastDiveAt = -10f;   // no chaining dives
    /// <summary>
    /// When a fight slip happens, this is moved 8 to 15 s ahead.
    /// </summary>
    private float _fightFootingSafeUntil = -10f;    // separate hold while foes are near.
    private bool _fallen;        // down because he fell.
    /// <summary>
    /// The time of the last fall, so TickSpringUp can make the player wait SPRING_MIN before the Up
    /// key works.
    /// </summary>
    private float _fallAt;             // when, for the spring timer
    private const float SPRING_MIN = 0.15f;    // can't spring the instant you land
    /// <summary>
    /// Static, so the spring-up hint is spoken only once in the whole run, across all scenes.
    /// </summary>
    private static bool _toldSpring;
    private const float DIVE_SECONDS = 1.0f;
    /// <summary>
    /// Dive checks DIVE_SECONDS plus this value from the last dive's start. For example, a dive at
    /// t = 10 allows the next one from t = 12.2.
    /// </summary>
    private const float DIVE_COOLDOWN = 1.2f;
    /// <summary>
    /// True through every JumpTween, and dodges use JumpTween too.
    /// </summary>
    public static bool Jumping => _instance != null && _instance._jumping;

    /// <summary>
    /// A static flag set from outside. While it is true, ApplyGravity holds the velocity at zero,
    /// and Step skips the footstep and footing roll.
    /// </summary>
    public static bool Flying;
    /// <summary>
    /// True while ThrowTween or SendBackTween runs. It blocks the movement keys, a second throw or
    /// send-back, and the fence hit in OnControllerColliderHit.
    /// </summary>
    private bool _thrown;
    /// <summary>
    /// Stops movement, turning and QuickKeys. The combat and utility keys still run.
    /// </summary>
    public static bool InputLocked;
    private const float SMOOTH_TURN_DEG_PER_SEC = 180f;
    private bool _smoothTurning;
    private const float MOUSE_TURN_DEG_PER_UNIT = 2.5f;
    private const float MOUSE_TURN_SETTLE = 0.35f;
    /// <summary>
    /// An unscaled-time deadline. The facing is spoken once the mouse has been still for 0.35 s.
    /// </summary>
    private float _mouseTurnUntil;
    private const float JUMP_DISTANCE = 3f;
    /// <summary>
    /// An engaged foe this close allows a dodge even when nothing is inside the 8 m fight radius.
    /// </summary>
    private const float DODGE_ATTACKER_RADIUS = 25f;

    /// <summary>
    /// The wait before speaking the hit line when a recorded clash played. With the synthesized
    /// impact, the wait is that clip's length instead.
    /// </summary>
    private const float IMPACT_SPEAK_AT = 0.5f;
    /// <summary>
    /// The gore sound starts this long after the blow, and it also extends the gore object's
    /// lifetime.
    /// </summary>
    private const float GORE_AFTER_IMPACT = 0.3f;

    // --- Ranged aiming assistance. ---
    private const float ARROW_AIM_HALF_CONE = 10f;
    /// <summary>
    /// A foe higher than this above eye height is skipped, measured as atan2(height difference,
    /// horizontal distance).
    /// </summary>
    private const float ARROW_MAX_ELEVATION = 25f;

    // --- Reach and conical-swing assist. ---
    private const float ATTACK_REACH = 2.5f;
    /// <summary>
    /// Every cone test compares against cos 30° ≈ 0.866. A foe only counts when its direction's dot
    /// with the facing is greater than that.
    /// </summary>
    private const float ATTACK_HALF_CONE_DEG = 30f;
    /// <summary>
    /// A canopy dweller within this flat distance is treated as dead ahead, whatever its angle.
    /// </summary>
    private const float CLOSE_REACH = 1.2f;

    /// <summary>
    /// The radius that AnyEnemyWithin uses to decide whether a fight is on. It governs dodging,
    /// Ctrl+arrow jumps, free swings and the harsher fight footing.
    /// </summary>
    private const float COMBAT_CONTEXT_RADIUS = 8f;

    // --- Blow quality. ---
    private const float FATAL_MIN_DIST = 0.8f;
    /// <summary>
    /// Blow quality applies only to bribable minions. A blow between 0.8 and 1.8 m, within 10° of
    /// the facing, kills outright with 999 damage. Any other blow deals 1.
    /// </summary>
    private const float FATAL_MAX_DIST = 1.8f;
    private const float FATAL_MAX_ANGLE = 10f;
    private const int FATAL_BLOW_DAMAGE = 999;
    private const int WOUND_DAMAGE = 1;

    // --- How far the held weapon carries when thrown. ---
    private const float THROW_RANGE = 14f;
    /// <summary>
    /// True from a Ctrl press until another key is pressed while Ctrl is held. Releasing a lone
    /// Ctrl stops speech.
    /// </summary>
    private bool _ctrlSolo;

    /// <summary>
    /// Any step, jump or dodge whose free distance is under half a metre is refused instead of
    /// made.
    /// </summary>
    private const float MIN_STEP = 0.5f;
    private const float FIGHT_FOOTING_HOLD_MIN = 8f;
    private const float FIGHT_FOOTING_HOLD_MAX = 15f;

    /// <summary>
    /// Set only by repeat steps from a held key, not by taps. IsRunning reports true for 0.4 s
    /// after each one.
    /// </summary>
    private static float _lastRunStepTime = -10f;
    /// <summary>
    /// Multiplies the held-key repeat interval, along with the weather's step scale. Values above 1
    /// make the player walk slower.
    /// </summary>
    public static float StepIntervalScale = 1f;

    /// <summary>
    /// If any of these, other than the Shift key itself, is held when Shift goes down, the Shift
    /// tap does not arm a swing. The list includes the other Shift key.
    /// </summary>
    private static readonly KeyCode[] _otherKeys = {
        KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        KeyCode.LeftShift, KeyCode.RightShift, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3,
        KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.J,
    };

    /// <summary>
    /// Read once, from the command line, when the class is first used.
    /// </summary>
    public static readonly bool TestKit = Array.IndexOf(Environment.GetCommandLineArgs(), "-testkit") >= 0;

    /// <summary>
    /// How a swing that lands on a bribable minion is judged. Only Fatal kills outright.
    /// </summary>
    private enum BlowKind
    {
        Fatal,
        Tip,
        Glancing,
        TooClose,
    }

    // --- Footing and falling. ---
    // Surface types come from the terrain painting.
    private static float SlipChance(SurfaceType s)
    {
        // The per-step chance to slip on calm ground, once the safe window has passed, scaled by
        // ForestWeather.SlipScale. For example, 0.012 × 1.5 = 1.8% per step on mud. Other surfaces
        // never slip.
        switch (s)
        {
            case SurfaceType.Mud: return 0.012f;
            case SurfaceType.Rocks: return 0.008f;
            case SurfaceType.DeadLeaves: return 0.003f;
            case SurfaceType.DeadBrush: return 0.003f;
            default: return 0f;
        }
    }

    /// <summary>
    /// Of the slips that do happen, the share that become full falls; the rest are short staggers.
    /// For example, on mud 40% fall for 1.6 s and 60% stagger for 0.6 s.
    /// </summary>
    private static float FallShare(SurfaceType s)
    {
        switch (s)
        {
            case SurfaceType.Mud: return 0.4f;
            case SurfaceType.Rocks: return 0.3f;
            default: return 0.2f;
        }
    }
    /// <summary>
    /// Invoked by Space only when nothing is held in hand, no spirit foe is within 3 m and there is
    /// no net.
    /// </summary>
    public Action OnInteract;
    private bool _jumping;
    /// <summary>
    /// Throttles the test-kit check and the held-blade display to twice a second.
    /// </summary>
    private float _nextBladeCheck;
    /// <summary>
    /// The foe aligned last frame, so the reflex assist fires once when a new foe comes into line
    /// and does not fire every frame.
    /// </summary>
    private ForestEnemyBase _lastAlignedTarget;

    /// <summary>
    /// Does nothing when no PlayerController has woken. It goes through Fall, so the player can
    /// spring up from it.
    /// </summary>
    public static void KnockDown(float seconds)
    {
        if (_instance != null) _instance.Fall(seconds);
    }
    private bool IsDown => Time.time < _downUntil;
    public static bool PlayerIsDown => _instance != null && _instance.IsDown;

    // --- Combat SFX (synthesised once, lazily). ---
    private AudioSource _jumpSrc;
    /// <summary>
    /// Static, so the synthesized whoosh is built once and reused by every instance and scene.
    /// </summary>
    private static AudioClip _jumpWhooshClip;

    public static bool Diving => _instance != null && Time.time < _instance._diveUntil;

    /// <summary>
    /// Refused while jumping, while down, or within 2.2 s of the last dive's start. Otherwise the
    /// player lies flat for 1 s. Because the dive does not set _fallen, the Up key cannot cut it
    /// short.
    /// </summary>
    private void Dive()
    {
        if (_jumping || IsDown || Time.time - _lastDiveAt < DIVE_SECONDS + DIVE_COOLDOWN)
        {
            Debug.Log("[DIVE] not now");
            return;
        }
        _lastDiveAt = Time.time;
        _diveUntil = Time.time + DIVE_SECONDS;
        _downUntil = Mathf.Max(_downUntil, _diveUntil);    //lying flat: nothing can move or force him.
        // Clears every held direction, so a key held through the dive does not step again until it
        // is pressed anew.
        _holdForwardT = _holdBackT = _holdLeftT = _holdRightT = -1f;
        PlayJumpWhoosh();
        PlayerAvatar.Dive(DIVE_SECONDS);
        Debug.Log($"[DIVE] flat for {DIVE_SECONDS} s");
    }

    /// <summary>
    /// Extends the down time with Mathf.Max, marks the player as fallen so he can spring up, and
    /// speaks the hint on the first fall of the run.
    /// </summary>
    private void Fall(float seconds)
    {
        _downUntil = Mathf.Max(_downUntil, Time.time + seconds);
        _fallen = true;
        _fallAt = Time.time;
        _holdForwardT = _holdBackT = _holdLeftT = _holdRightT = -1f;
        if (!_toldSpring)
        {
            _toldSpring = true;
            Speech.Say("Press up to spring up.");
        }
    }

    /// <summary>
    /// Ends a fall early. While fallen and still down, an Up press made at least 0.15 s after the
    /// fall sets the down time to now. When the down time runs out on its own, _fallen is cleared
    /// here instead.
    /// </summary>
    private void TickSpringUp()
    {
        if (!_fallen) return;
        if (!IsDown) { _fallen = false; return; }
        if (Time.time - _fallAt < SPRING_MIN || !Input.GetKeyDown(KeyCode.UpArrow)) return;
        Debug.Log($"[FALL] you spring up after {Time.time - _fallAt:0.00} s");
        _downUntil = Time.time;
        _fallen = false;
        // The player got up by himself, so the "Back on your feet" line is dropped.
        _announceBackUp = false;
        PlayerVoice.Grunt();
    }

    /// <summary>For a cutscene (the elder's show): keeps the player held in place for the given seconds.</summary>
    public static void HoldPlayer(float seconds)
    {
        // Not marked as a fall, so Up cannot cut a cutscene hold short. A longer hold already in
        // place is kept.
        if (_instance != null) _instance._downUntil = Mathf.Max(_instance._downUntil, Time.time + seconds);
    }
    // Combat SFX (synthesised once, lazily).
    private AudioSource _combatSfxSrc;
    /// <summary>
    /// Built on first need by the Make…Clip methods and shared, like the jump whoosh.
    /// </summary>
    private static AudioClip _swingWhooshClip;
    private static AudioClip _swingImpactClip;
    private static AudioClip _arrowTwangClip;
    private static AudioClip _arrowImpactClip;
    private static AudioClip _arrowMissWhistleClip;

    /// <summary>
    /// Registers this object as the static instance and makes sure the avatar is present, plus the
    /// auto-fighter when it is enabled.
    /// </summary>
    private void Awake()
    {
        _instance = this;
        _cc = GetComponent<CharacterController>();
        if (GetComponent<PlayerAvatar>() == null) gameObject.AddComponent<PlayerAvatar>();
        if (AutoFighter.Enabled && GetComponent<AutoFighter>() == null) gameObject.AddComponent<AutoFighter>();
        // The first slip chance is 30 to 90 s away, counted from scene start.
        _footingSafeUntil = Time.time + UnityEngine.Random.Range(30f, 90f);
    }

    /// <summary>
    /// Unity calls this for each contact during _cc.Move. Fence contacts go to VillageWard, except
    /// while the player is being thrown.
    /// </summary>
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (!_thrown && VillageWard.IsFence(hit.collider))
        {
            VillageWard.Touched(this, hit.collider);
            return;
        }
        // The perimeter pines have no bark recordings, so they get the bare-canopy rustle.
        if (hit.collider != null && hit.collider.GetComponent<PerimeterTree>() != null
            && !Footsteps.HasRecording(Footsteps.BumpMaterial.Tree))
            Footsteps.PlayCanopyRustle();
    }

    /// <summary>
    /// The order matters. Speech silencing and Shift disarming run before anything can return.
    /// Escape, status keys, F4 and Alt chords come before pause. Pause and open menus stop gravity,
    /// movement and combat entirely.
    /// </summary>
    private void Update()
    {
        HandleCtrlSilence();
        // Any key other than an arrow or Space disarms a Shift tap, here before any key below returns.
        if (Input.anyKeyDown && !MoveKeyDown())
        {
            if (!Input.GetKeyDown(KeyCode.LeftShift)) _lshiftSwingArmed = false;
            if (!Input.GetKeyDown(KeyCode.RightShift)) _rshiftSwingArmed = false;
        }

        // Every 0.5 s the test kit is offered, and the held blade is shown when one is carried.
        if (Time.time >= _nextBladeCheck)
        {
            _nextBladeCheck = Time.time + 0.5f;
            GiveTestKit();
            HeldBlade.ShowIfCarried(transform);
        }

        // Escape first lets a quest notice be skipped. Otherwise it opens the save prompt only
        // when no menu is open. Either way it returns, so Escape never reaches movement.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (QuestNotice.Skip()) return;
            if (!WeaponPicker.IsOpen && !SuppliesMenu.IsOpen && !SavePrompt.IsOpen && !PlacesMenu.IsOpen && !ArmyMenu.IsOpen)
                SavePrompt.Open();
            return;
        }
        // The status keys work only while every menu is closed. Each returns so the same letter
        // does not also act below.
        if (!WeaponPicker.IsOpen && !SuppliesMenu.IsOpen && !SavePrompt.IsOpen && !PlacesMenu.IsOpen && !ArmyMenu.IsOpen)
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                NumberSpeech.Say("Score.", Protagonist.Score, null, $"Score {Protagonist.Score}.");
                return;
            }
            // J needs at least one battle place. With Shift it repeats the last guide instead of
            // opening the menu.
            if (Input.GetKeyDown(KeyCode.J) && MiririxBattle.Places.Count > 0)
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    PlacesMenu.RepeatGuide(transform);
                    return;
                }
                PlacesMenu.Open(transform);
                return;
            }
            if (Input.GetKeyDown(KeyCode.O) && MiririxBattle.InBattle && !MiririxBattle.FinaleActive)
            {
                ArmyMenu.Open(transform);
                return;
            }
            // Plain K toggles the battle map. With Alt held it is skipped here, so Ctrl+Alt+K can
            // reach the test-kit key further down.
            if (Input.GetKeyDown(KeyCode.K) && MiririxBattle.Places.Count > 0 && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            {
                BattleMap.Toggle();
                return;
            }
            if (Input.GetKeyDown(KeyCode.L) && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            {
                int pct = PlayerStats.Energy;
                NumberSpeech.Say("Energy.", pct, "percent.", "Energy " + pct + " percent.");
                return;
            }
            if (Input.GetKeyDown(KeyCode.F) && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            {
                // A plain status instead of the number: a hunger check is "am I starving?".
                int e = PlayerStats.Energy;
                // For example, energy 60 gives "You could eat soon." and energy 24 gives "You are
                // starving."
                string msg = e >= 80 ? "You are well fed." : e >= 50 ? "You could eat soon." : e >= 25 ? "You need food." : "You are starving. Eat now.";
                Speech.SaySubtitled(msg, msg + " Energy " + e + " percent.");
                return;
            }
        }

        // In a developer build with Ctrl+Alt held, F4 falls through to PlaceKey, where Ctrl+Alt+F4
        // loads the castle summit.
        if (Input.GetKeyDown(KeyCode.F4))
        {
            if (!DevKeys || !((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                              && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))))
            {
                // Shift+F4 toggles explore mode; F4 alone runs the spatial audio test.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    ExploreMode.Toggle();
                    return;
                }
                SpatialAudioRig.RunTest(true);
                return;
            }
        }

        // Alt+V, Alt+G, Alt+L, Alt+S and Alt+3 are taken elsewhere.
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        // Either Alt key counts, and Ctrl is not consulted. Returning here
        // keeps these Alt chords from reaching the pause, movement and combat handlers below.
        if (alt && Input.GetKeyDown(KeyCode.V))
            return;
        // Alt+G is returned here, so it never speaks gold through the plain G key below.
        if (alt && Input.GetKeyDown(KeyCode.G))
            return;
        if (alt && Input.GetKeyDown(KeyCode.L))
            return;

        if (alt && (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.Alpha3)))
            return;

        // Gathering: Alt+F/W/P/U for the daily supplies.
        if (alt && !GamePause.IsPaused)
        {
            // Alt+F is safe from the hunger line above, which requires Alt to be up. The first
            // matching letter wins.
            string gathered = Input.GetKeyDown(KeyCode.F) ? "fruit"
                : Input.GetKeyDown(KeyCode.W) ? "water"
                : Input.GetKeyDown(KeyCode.P) ? "plant"
                : Input.GetKeyDown(KeyCode.U) ? "fungus" : null;
            if (gathered != null) { Supplies.QuickTake(gathered); return; }
        }

        // P and S are read before the menu check below, but only while SavePrompt and SuppliesMenu (where P is the plant) are closed.
        if (Input.GetKeyDown(KeyCode.P) && !SavePrompt.IsOpen && !SuppliesMenu.IsOpen) // P cycles the pause levels; while paused, S opens the save prompt
        {
            GamePause.Cycle();
            return;
        }

        // While paused only S, for the save prompt, does anything. Gravity, movement and combat
        // are all skipped.
        if (GamePause.IsPaused)
        {
            if (Input.GetKeyDown(KeyCode.S) && !SavePrompt.IsOpen) SavePrompt.Open();
            return;
        }

        // An open menu owns the keyboard, so the player neither falls nor moves under it.
        if (WeaponPicker.IsOpen || SuppliesMenu.IsOpen || SavePrompt.IsOpen || PlacesMenu.IsOpen || ArmyMenu.IsOpen) return;

        // Gravity runs before the spring-up check, so a player who springs up still settles onto
        // the ground in the same frame.
        ApplyGravity();
        TickSpringUp();
        TickFootingRecovery();

        // Down or locked blocks only walking and turning here. HandleCombatKeys checks IsDown
        // itself, and the utility keys mostly do not check it.
        if (!IsDown && !InputLocked)
        {
            HandleMovementKeys();
            HandleTurnKeys();
        }

        HandleUtilityKeys();
        if (!InputLocked) QuickKeys.Tick();
        HandleSceneJumpKeys();

        CheckReflexAssistAlignment();
    }

    /// <summary>
    /// Finds the foe most nearly ahead within the 30° cone among colliders in a 2.5 m sphere
    /// centred 1.25 m ahead. It tells that foe to start its reflex assist only when it differs from
    /// last frame's.
    /// </summary>
    private void CheckReflexAssistAlignment()
    {
        ForestEnemyBase aligned = null;
        float bestDot = Mathf.Cos(ATTACK_HALF_CONE_DEG * Mathf.Deg2Rad);
        foreach (var hc in Physics.OverlapSphere(transform.position + transform.forward * (ATTACK_REACH * 0.5f), ATTACK_REACH))
        {
            var fe = hc.GetComponentInParent<ForestEnemyBase>();
            if (fe == null) continue;
            Vector3 to = fe.transform.position - transform.position;
            to.y = 0f;
            // A foe on the player's own spot has no direction, so it is skipped before
            // normalising.
            if (to.sqrMagnitude < 1e-4f) continue;
            float d = Vector3.Dot(to.normalized, transform.forward);
            if (d > bestDot)
            {
                bestDot = d;
                aligned = fe;
            }
        }
        // Setting _lastAlignedTarget to null when no foe is aligned means the same foe triggers
        // again after it leaves the cone and comes back.
        if (aligned != null && aligned != _lastAlignedTarget)
            aligned.TriggerReflexAssist(0.15f, 0.55f);
        _lastAlignedTarget = aligned;
    }

    /// <summary>
    /// On the ground, a downward velocity is reset to zero. Otherwise gravity adds 9.81 ×
    /// deltaTime. Because the velocity is only reset when below zero, a grounded player still gets
    /// a small downward push every other frame, which keeps the controller pressed to the ground.
    /// </summary>
    private void ApplyGravity()
    {
        if (Flying)
        {
            _velocity = Vector3.zero;
            return;
        }
        if (_cc.isGrounded && _velocity.y < 0f) _velocity.y = 0f;
        else _velocity.y -= GRAVITY * Time.deltaTime;
        _cc.Move(_velocity * Time.deltaTime);
    }

    /// <summary>
    /// Ignored while a throw or send-back is already running, so two pushes never overlap.
    /// </summary>
    public void ThrowBack(Vector3 dir, float distance, float seconds)
    {
        if (_thrown) return;
        StartCoroutine(ThrowTween(dir.normalized, distance, seconds));
    }

    /// <summary>
    /// The speed is distance ÷ max(0.05, seconds); for example, 3 m over 0.5 s is 6 m/s. Progress
    /// counts the requested step, so the tween ends on time even when a collider stops the body.
    /// The footstep sounds on whatever ground it lands on.
    /// </summary>
    private IEnumerator ThrowTween(Vector3 dir, float distance, float seconds)
    {
        _thrown = true;
        float moved = 0f;
        float speed = distance / Mathf.Max(0.05f, seconds);
        while (moved < distance)
        {
            float step = Mathf.Min(speed * Time.deltaTime, distance - moved);
            _cc.Move(dir * step);
            moved += step;
            yield return null;
        }
        Footsteps.PlayStep(GetCurrentSurface());
        _thrown = false;
    }

    public void SendBackTo(Vector3 pos, float yaw, float afterSeconds)
    {
        if (_thrown) return;
        StartCoroutine(SendBackTween(pos, yaw, afterSeconds));
    }

    /// <summary>
    /// Waits, then teleports. The CharacterController is disabled around the move because an
    /// enabled controller would override a transform set directly.
    /// </summary>
    private IEnumerator SendBackTween(Vector3 pos, float yaw, float afterSeconds)
    {
        _thrown = true;
        yield return new WaitForSeconds(afterSeconds);
        _cc.enabled = false;
        transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        _cc.enabled = true;
        _velocity = Vector3.zero;
        Footsteps.PlayStep(GetCurrentSurface());
        _thrown = false;
    }

    // =====================================================================
    //  Movement keys
    // =====================================================================
    private void HandleMovementKeys()
    {
        // Up and Down step only with no modifier held. Left and Right also step with Shift, but
        // not with Ctrl or Alt, whose arrows are kept for jumps, dives and 45° turns.
        if (_thrown) return;
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (!shift && !ctrl && !alt)
        {
            TickHoldStep(KeyCode.UpArrow, ref _holdForwardT, transform.forward);
            TickHoldStep(KeyCode.DownArrow, ref _holdBackT, -transform.forward);
        }
        if (!ctrl && !alt)
        {
            TickHoldStep(KeyCode.LeftArrow, ref _holdLeftT, -transform.right);
            TickHoldStep(KeyCode.RightArrow, ref _holdRightT, transform.right);
        }
    }

    /// <summary>
    /// True for 0.4 s after a held-key repeat step. Single taps never make it true.
    /// </summary>
    public static bool IsRunning => Time.time - _lastRunStepTime < 0.4f;

    /// <summary>
    /// The first press either dodges or steps at once and starts the accumulator at 0. While the
    /// key is held, the accumulator grows until it reaches the scaled interval, then steps again.
    /// Release parks it at -1. For example, with a weather scale of 1.2 the repeats come every 0.3
    /// s.
    /// </summary>
    private void TickHoldStep(KeyCode key, ref float holdT, Vector3 dir)
    {
        bool held = Input.GetKey(key);
        if (Input.GetKeyDown(key))
        {
            // Sideways and backward presses dodge when a fight is on; otherwise they step.
            var dodgeKey = key == KeyCode.LeftArrow || key == KeyCode.RightArrow || key == KeyCode.DownArrow;
            // Up never dodges. Left, Right and Down try a dodge first and fall back to a normal
            // step when TryDodge refuses.
            if (!dodgeKey || !TryDodge(dir))
                Step(dir);
            holdT = 0f;
            return;
        }
        if (!held) { holdT = -1f; return; }
        // A negative value here means the hold was cancelled by a fall or dive while the key
        // stayed down. No steps come until the key is pressed again.
        if (holdT < 0f) return;
        holdT += Time.deltaTime;
        if (holdT >= RUN_HOLD_DELAY + RUN_STEP_INTERVAL * ForestWeather.PlayerStepScale * StepIntervalScale)
        {
            Step(dir);
            holdT = 0f;
            _lastRunStepTime = Time.time;
        }
    }

    // =====================================================================
    //  Turning
    // =====================================================================
    private void HandleTurnKeys()
    {
        // While Alt is held, only the 45° arrow turns run. Q, E, A, D and the mouse are all
        // ignored.
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
        {
            // Alt+Left / Alt+Right turn 45 degrees.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) Turn(-45f);
            if (Input.GetKeyDown(KeyCode.RightArrow)) Turn(45f);
            return;
        }
        // Q and E turn a quarter each way and speak the new facing at once.
        if (Input.GetKeyDown(KeyCode.Q)) Turn(-90f);
        if (Input.GetKeyDown(KeyCode.E)) Turn(90f);
        float turn = 0f;
        if (Input.GetKey(KeyCode.A)) turn -= 1f;
        if (Input.GetKey(KeyCode.D)) turn += 1f;
        // The mouse turn is not scaled by frame time. Each unit of Mouse X is 2.5°, and it pushes
        // back the settle deadline.
        float mouse = Input.GetAxis("Mouse X");
        if (Mathf.Abs(mouse) > 0.001f)
        {
            transform.Rotate(0f, mouse * MOUSE_TURN_DEG_PER_UNIT, 0f);
            _smoothTurning = true;
            _mouseTurnUntil = Time.unscaledTime + MOUSE_TURN_SETTLE;
        }
        // While A or D is held, the method returns before any facing is spoken. The facing is said
        // once on release, or once the mouse has been still for 0.35 s.
        if (turn != 0f)
        {
            transform.Rotate(0f, turn * SMOOTH_TURN_DEG_PER_SEC * Time.deltaTime, 0f);
            _smoothTurning = true;
            return;
        }
        if (_smoothTurning && Time.unscaledTime >= _mouseTurnUntil)
        {
            _smoothTurning = false;
            Speech.SayMenu("Facing " + CurrentFacingName() + ".", true);
        }
    }

    // =====================================================================
    //  Combat / utility keys
    // =====================================================================
    private void HandleUtilityKeys()
    {
        // Each plain letter acts only while Ctrl is up, since Ctrl with the same letters means
        // something else.
        bool lCtrl = Input.GetKey(KeyCode.LeftControl);
        bool rCtrl = Input.GetKey(KeyCode.RightControl);
        bool ctrl = lCtrl || rCtrl;
        if (Input.GetKeyDown(KeyCode.H) && !ctrl) SpeakSituationalHelp();
        if (Input.GetKeyDown(KeyCode.M) && !ctrl) AudioMap.Play();
        if (Input.GetKeyDown(KeyCode.W) && !ctrl) WeaponPicker.Open();
        if (Input.GetKeyDown(KeyCode.C) && !ctrl) SuppliesMenu.Open();
        if (Input.GetKeyDown(KeyCode.I) && !ctrl) DragonDance.WaveScore();
        if (Input.GetKeyDown(KeyCode.U) && !ctrl) Inventory.SpeakAll();
        // T leaves for the tutorial scene, except during a battle, a fight or dying. The current
        // game state is captured first as the return point.
        if (Input.GetKeyDown(KeyCode.T) && !ctrl && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt) && !MiririxBattle.InBattle)
        {
            if (ForestEnemyBase.AnyFightInProgress || PlayerStats.IsDying)
            {
                Speech.SayUrgent("Not in the middle of a fight.");
                Debug.Log("[CLASSROOM] refused: a fight is on");
                return;
            }
            SpiritClassroomController.ReturnTo = SavePrompt.Capture();
            Debug.Log($"[CLASSROOM] attended from {SpiritClassroomController.ReturnTo?.scene}");
            Speech.SayUrgent("Attend tutorial");
            SceneManager.LoadScene("SpiritClassroom");
            return;
        }
        // G first tries to pay an active bribable minion. The gold is spoken only when no payment
        // happened.
        if (Input.GetKeyDown(KeyCode.G) && !ctrl && !BribableMinion.TryPayActive())
            Inventory.SpeakGold("You have");
        // Combat keys run before the X, N and B attacks, so a Shift release or Space handled there
        // takes its turn first in the frame.
        HandleCombatKeys(lCtrl, rCtrl, ctrl);
        if (Input.GetKeyDown(KeyCode.X) && !ctrl && !IsDown) SwingAttack();
        if (Input.GetKeyDown(KeyCode.N) && !ctrl && !IsDown) Net.Swing(transform);
        // B swings the big bottle.
        if (Input.GetKeyDown(KeyCode.B) && !ctrl && !IsDown && !Input.GetKey(KeyCode.Space))
            BottleSwing(false);
    }

    /// <summary>
    /// Needs the big bottle, and puts it in hand, dropping the weapon index to -1, when something
    /// else is held. A side swing looks for a bottle-able spirit nearby. A front swing, or no such
    /// spirit, falls through to an ordinary SwingAttack.
    /// </summary>
    private void BottleSwing(bool front)
    {
        if (!BigBottle.Has)
        {
            Speech.Say("You have no big bottle yet.");
            Debug.Log("[BIGBOTTLE] B pressed without it");
            return;
        }
        if (Supplies.ToolInHand != "BigBottle")
        {
            Weapons.ActiveIdx = -1;
            Supplies.TakeToolInHand("BigBottle");
        }
        if (!front)
        {
            // The nearest toyol or hantu raya within reach, unless it is well off to the side or behind.
            ForestEnemyBase nearest = null;
            float nearestDist = float.MaxValue;
            Vector3 facing = transform.forward;
            facing.y = 0f;
            foreach (var e in ForestEnemyBase.Live)
            {
                bool bottled = e is ToyolPrankster || (e is SpiritFoe sf && sf.Is == SpiritFoe.Kind.HantuRaya);
                if (!bottled || e.IsDead) continue;
                Vector3 to = e.transform.position - transform.position;
                to.y = 0f;
                // The spirit must be within 2.8 m and within 70° of the facing. Closer than 0.3 m,
                // the angle is skipped because it is meaningless so near. The nearest spirit wins.
                if (to.magnitude > 2.8f) continue;
                if (to.magnitude > 0.3f && Vector3.Angle(facing, to) > 70f) continue;
                if (to.magnitude < nearestDist)
                {
                    nearestDist = to.magnitude;
                    nearest = e;
                }
            }
            if (nearest != null)
            {
                HeldBlade.Swing(transform, SwordClash.Side.Center);
                PlayerVoice.Attack(true);
                // The bottle deals no damage; ApplyDamage is called with 0.
                nearest.ApplyDamage(0);
                return;
            }
        }
        SwingAttack();
    }

    /// <summary>
    /// Checks run in a fixed order: PageUp and PageDown stabs, Shift releases, keypad 5, Ctrl+T
    /// throw, Ctrl+arrow jumps and dives, then the Space variants. Each handled key returns, so one
    /// press does one thing.
    /// </summary>
    private void HandleCombatKeys(bool lctrl, bool rctrl, bool ctrl)
    {
        // A downed player cannot attack. The Ctrl flags are cleared so nothing fires when he
        // rises.
        if (IsDown) { _lctrlSwingArmed = _rctrlSwingArmed = false; return; }
        if (Input.GetKeyDown(KeyCode.PageUp)) { StabAttack(Vector3.up); return; }
        if (Input.GetKeyDown(KeyCode.PageDown)) { StabAttack(Vector3.down); return; }
        // A Shift tap swings. It is armed on press only when no other key from _otherKeys is held.
        // Any later key other than an arrow or Space disarms it (at the top of Update), so
        // Shift+arrow and Shift+Space still swing on release. The press cannot disarm itself.
        if (Input.GetKeyDown(KeyCode.LeftShift))
            _lshiftSwingArmed = !AnyOtherKeyHeld(KeyCode.LeftShift);
        if (Input.GetKeyDown(KeyCode.RightShift))
            _rshiftSwingArmed = !AnyOtherKeyHeld(KeyCode.RightShift);
        if (Input.GetKeyUp(KeyCode.LeftShift)) { bool sw = _lshiftSwingArmed; _lshiftSwingArmed = false; if (sw) { SideAction(-1); return; } }
        // The flag is copied, then cleared before acting, so a single release swings at most once.
        // Left Shift acts on side -1 and Right Shift on side 1.
        if (Input.GetKeyUp(KeyCode.RightShift)) { bool sw = _rshiftSwingArmed; _rshiftSwingArmed = false; if (sw) { SideAction(1); return; } }
        // The keypad 5 (Clear) swing.
        if (Input.GetKeyDown(KeyCode.Clear) && !Input.GetKey(KeyCode.LeftArrow) && !Input.GetKey(KeyCode.RightArrow) && !Input.GetKey(KeyCode.UpArrow) && !Input.GetKey(KeyCode.DownArrow)) { SideAction(-1); return; }
        // Combos: hold Ctrl and tap an arrow / Space / T.
        if (ctrl && ComboKeyPressedThisFrame())
        {
            // Any combo key with Ctrl held clears both Ctrl flags.
            _lctrlSwingArmed = _rctrlSwingArmed = false;
        }

        if (ctrl && Input.GetKeyDown(KeyCode.T))   // Ctrl+T throws the weapon.
        {
            ThrowActiveWeapon();
            return;
        }

        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        bool ctrlJustPressed = Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl);
        // The combo completes in either order: the arrow pressed while Ctrl is held, or Ctrl
        // pressed while the arrow is already held.
        bool ComboJustCompleted(KeyCode arrow) => Input.GetKeyDown(arrow) || (ctrlJustPressed && Input.GetKey(arrow));

        if (ctrl && !alt)
        {
            // Ctrl+Left and Ctrl+Right jump sideways when a foe is within 8 m, and otherwise turn
            // 90°. HandleMovementKeys ignores arrows while Ctrl is held, so the press never also
            // steps.
            if (ComboJustCompleted(KeyCode.LeftArrow))
            {
                if (AnyEnemyWithin(COMBAT_CONTEXT_RADIUS)) { Debug.Log("[JUMP] combo detected: Left"); JumpInDirection(-transform.right); }
                else { Debug.Log("[TURN] Ctrl+Left (no fight nearby)"); Turn(-90f); }
                return;
            }
            if (ComboJustCompleted(KeyCode.RightArrow))
            {
                if (AnyEnemyWithin(COMBAT_CONTEXT_RADIUS)) { Debug.Log("[JUMP] combo detected: Right"); JumpInDirection(transform.right); }
                else { Debug.Log("[TURN] Ctrl+Right (no fight nearby)"); Turn(90f); }
                return;
            }
            // Ctrl+Up always jumps forward and Ctrl+Down always dives, whether or not a fight is
            // on.
            if (ComboJustCompleted(KeyCode.UpArrow))
            {
                Debug.Log("[JUMP] combo detected: Up");
                JumpInDirection(transform.forward);
                return;
            }
            if (ComboJustCompleted(KeyCode.DownArrow))
            {
                Debug.Log("[DIVE] combo detected: Down");
                Dive();
                return;
            }
        }

        if (Input.GetKeyUp(KeyCode.LeftControl)) _lctrlSwingArmed = false;
        if (Input.GetKeyUp(KeyCode.RightControl)) _rctrlSwingArmed = false;

        if (Input.GetKeyDown(KeyCode.Space) && Input.GetKey(KeyCode.B))
        {
            BottleSwing(true);
            return;
        }
        // Space with N held casts the net straight ahead.
        if (Input.GetKeyDown(KeyCode.Space) && Input.GetKey(KeyCode.N) && Net.Has)
        {
            Net.SwingFront(transform);
            return;
        }
        // What Space does depends on what is held. A bow shoots. A weapon, blade, wand or tool
        // swings. With empty hands, a spirit foe within 3 m still gets a swing. Failing all that,
        // a net is cast, and only then does OnInteract run.
        if (Input.GetKeyDown(KeyCode.Space))
        {
            var activeW = Weapons.Active();
            if (activeW != null && Weapons.IsBowLabel(activeW.Label))
            {
                float sideAngle = 0f;
                // Holding Left Ctrl aims the arrow 30° left, and Right Ctrl 30° right.
                if (lctrl) sideAngle = -30f;
                else if (rctrl) sideAngle = 30f;
                // Space = 12; Down+Space reaches farther (20); Up+Space shorter (6).
                float range = Input.GetKey(KeyCode.DownArrow) ? 20f
                                 : Input.GetKey(KeyCode.UpArrow) ? 6f
                                 : 12f;
                ShootArrow(sideAngle, range);
            }
            else if (Weapons.Active() != null || Weapons.HasBlade() || Supplies.WandInHand || Supplies.ToolInHand != null)
            {
                SwingAttack();
            }
            else if (SpiritFoe.AnyNear(transform.position, 3f))
            {
                SwingAttack();
            }
            else if (Net.Has)
            {
                Net.SwingFront(transform);
            }
            else
            {
                OnInteract?.Invoke();
            }
        }
    }

    /// <summary>
    /// Used by the Shift taps and keypad 5. A wand or tool swings. A bow shoots 30° to the side
    /// with the range the held arrows choose. Any other weapon or blade swings, and a net is swung.
    /// With none of these, nothing happens.
    /// </summary>
    private void SideAction(int side)
    {
        Debug.Log("[SWING] side action " + (side < 0 ? "left" : "right") + ", in hand: " + (Weapons.Active()?.Label ?? "nothing"));
        if (Supplies.WandInHand || Supplies.ToolInHand != null) { SwingAttack(side); return; }
        var activeW = Weapons.Active();
        if (activeW != null && Weapons.IsBowLabel(activeW.Label))
        {
            float range = Input.GetKey(KeyCode.DownArrow) ? 20f : Input.GetKey(KeyCode.UpArrow) ? 6f : 12f;
            ShootArrow(side * 30f, range);
        }
        else if (activeW != null || Weapons.HasBlade()) SwingAttack(side);
        else if (Net.Has) Net.Swing(transform);
    }

    /// <summary>
    /// These keys do not disarm a pending Shift tap, so Shift+arrow and Shift+Space still swing on
    /// release.
    /// </summary>
    private static bool MoveKeyDown()
    {
        return Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
               || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
               || Input.GetKeyDown(KeyCode.Space);
    }

    private static bool AnyOtherKeyHeld(KeyCode self)
    {
        foreach (var k in _otherKeys)
        {
            if (k != self && Input.GetKey(k)) return true;
        }
        return false;
    }

    /// <summary>
    /// Any of these with Ctrl held clears the Ctrl swing flags in HandleCombatKeys.
    /// </summary>
    private static bool ComboKeyPressedThisFrame()
    {
        return Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
               || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
               || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.T);
    }

    /// <summary>
    /// Refused within 0.6 s of the last launch or while a tween is running. The flattened direction
    /// is swept up to 3 m. Less than 0.5 m free reports the blocker. Otherwise the jump starts
    /// using JumpTween's default 15 m/s speed.
    /// </summary>
    private void JumpInDirection(Vector3 dir)
    {
        if (Time.time - _lastJumpTime < JUMP_COOLDOWN)
        {
            Debug.Log("[JUMP] blocked: still on cooldown");
            return;
        }
        if (_jumping)
        {
            Debug.Log("[JUMP] blocked: already mid-jump");
            return;
        }
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) return;
        dir.Normalize();

        // Cap the jump by what lies in the way, so a jump never passes through obstacles.
        float allowed = FreeDistance(dir, JUMP_DISTANCE, out var jblocker);
        if (allowed < MIN_STEP) { AnnounceBlocked(jblocker); return; }

        _lastJumpTime = Time.time;
        Debug.Log("[JUMP] launching");
        PlayJumpWhoosh();
        StartCoroutine(JumpTween(dir, allowed));
    }

    /// <summary>
    /// The 2D jump source is created as a child on first use. Each play shifts the pitch by up to
    /// ±4%, so repeated jumps do not sound identical.
    /// </summary>
    private void PlayJumpWhoosh()
    {
        if (_jumpSrc == null)
        {
            var go = new GameObject("JumpWhoosh");
            go.transform.SetParent(transform);
            _jumpSrc = go.AddComponent<AudioSource>();
            _jumpSrc.playOnAwake = false;
            _jumpSrc.loop = false;
            _jumpSrc.spatialBlend = 0f;
            _jumpSrc.volume = 0.8f;
            var bj = go.AddComponent<BoundAudioSource>();
            bj.Bus = "SFX";
            bj.SetBaseline(0.8f);
        }
        if (_jumpWhooshClip == null) _jumpWhooshClip = MakeJumpWhooshClip();
        _jumpSrc.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
        _jumpSrc.PlayOneShot(_jumpWhooshClip);
    }

    /// <summary>
    /// Builds 0.22 s of mono noise at 44,100 Hz, about 9,702 samples. A sine bell shapes the
    /// volume, and a one-pole low-pass opens its coefficient from 0.06 to 0.5, so the whoosh
    /// brightens as it ends. The noise is random, so each run builds a slightly different clip.
    /// </summary>
    private static AudioClip MakeJumpWhooshClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.22f);
        var data = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / 44100f / 0.22f;
            float env = Mathf.Sin(Mathf.PI * t);
            float noise = UnityEngine.Random.Range(-1f, 1f);
            float alpha = Mathf.Lerp(0.06f, 0.5f, t);
            lp += alpha * (noise - lp);
            data[i] = lp * env * 0.8f;
        }
        var clip = AudioClip.Create("JumpWhoosh_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Only foes marked Engaged count, and the distance is flat, ignoring height. Null entries in
    /// the live list are skipped.
    /// </summary>
    private bool AnyAttackerWithin(float radius)
    {
        foreach (var e in ForestEnemyBase.Live)
        {
            if (e == null || !e.Engaged) continue;
            Vector3 d = e.transform.position - transform.position; d.y = 0f;
            if (d.magnitude <= radius) return true;
        }
        return false;
    }

    // =====================================================================
    //  Jump and dodge
    // =====================================================================

    private bool TryDodge(Vector3 dir)
    {
        // A false result tells TickHoldStep to take an ordinary step instead. A dodge needs no
        // tween running, 0.33 s since the last dodge, and either a foe within 8 m or an engaged
        // foe within 25 m.
        if (_jumping || Time.time - _lastDodgeTime < DODGE_COOLDOWN) return false;
        bool attacker = AnyAttackerWithin(DODGE_ATTACKER_RADIUS);    // an engaged creature nearby: the dodge is his way to step out
        if (!AnyEnemyWithin(COMBAT_CONTEXT_RADIUS) && !attacker) return false;
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) return false;
        dir.Normalize();
        // A nearby village chase gives the longer, slower dodge: 4 m over 0.2 s instead of 2.3 m
        // over 0.12 s.
        bool village = FloatingVillages.ChaseNear(transform.position, COMBAT_CONTEXT_RADIUS);
        float want = village ? VILLAGE_DODGE_DISTANCE : DODGE_DISTANCE;
        // In mud a dash carries him less.
        if (GetCurrentSurface() == SurfaceType.Mud) want *= MUD_DODGE_SHARE;
        float d = FreeDistance(dir, want, out var blocker);
        // This happens only in a village chase, when a collider named "Trunk" cuts the dodge by
        // more than 0.5 m. Six glancing directions are swept, each capped at want − 0.5. For
        // example, with want 4 and the trunk at 1.2 m, a 25° glance that frees 3.5 m replaces the
        // straight line.
        if (village && blocker != null && blocker.name == "Trunk" && d < want - 0.5f)
        {
            // A trunk in the way: try glancing off it at a few angles to either side.
            float bestD = d;
            Vector3 bestDir = dir;
            foreach (float angle in TRUNK_SLIDE_ANGLES)
            {
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 slid = Quaternion.AngleAxis(angle * side, Vector3.up) * dir;
                    float sd = FreeDistance(slid, want - TRUNK_SLIDE_COST, out _);
                    // A glance is taken only if it gains more than 0.3 m over the best so far, so
                    // a near-equal slant never replaces the straight dodge.
                    if (sd > bestD + 0.3f) { bestD = sd; bestDir = slid; }  // the glance must buy real ground
                }
            }
            if (bestDir != dir)
            {
                Debug.Log($"[DODGE] glances off a trunk: {d:0.0} -> {bestD:0.0} m");
                d = bestD; dir = bestDir; blocker = null;
            }
        }
        if (d < MIN_STEP) return false;                               // nothing worth dodging into
        _lastDodgeTime = Time.time;
        Debug.Log($"[DODGE] {d:0.0} of {want:0.0} m{(village ? " (village)" : "")}{(blocker != null ? ", stopped by " + blocker.name : "")}");
        PlayJumpWhoosh();
        // The duration is fixed, so a shortened dodge lasts as long as a full one and only moves
        // more slowly.
        StartCoroutine(JumpTween(dir, d, village ? VILLAGE_DODGE_SECONDS : DODGE_SECONDS));
        return true;
    }

    /// <summary>
    /// Marks the player as jumping, then moves a capped share each frame. Progress counts requested
    /// movement, so a blocked body still ends on time. With no duration the speed is 15 m/s; with
    /// one it is distance ÷ seconds. For example, a 1.61 m mud dodge over 0.12 s runs at about 13.4
    /// m/s. Landing plays a footstep and rolls footing.
    /// </summary>
    private IEnumerator JumpTween(Vector3 dir, float distance, float seconds = -1f)
    {
        _jumping = true;
        float moved = 0f;
        float speed = seconds < 0f ? JUMP_DISTANCE / JUMP_TWEEN_SECONDS : distance / seconds;
        while (moved < distance)
        {
            float step = Mathf.Min(speed * Time.deltaTime, distance - moved);
            _cc.Move(dir * step);
            moved += step;
            yield return null;
        }
        // Feet land: the footfall on the new ground.
        SurfaceType landed = GetCurrentSurface();
        Footsteps.PlayStep(landed);
        _jumping = false;
        RollFooting(landed);    // landing counts as a step for footing
    }

    // =====================================================================
    //  Gore: kill sounds separate from the victim's cry, played 0.3 s after
    //  the impact at the victim's position. Monster and Dragon -> Gore_Large;
    //  canopy dwellers (bar the ape drop) and the toyol -> none; the rest ->
    //  Gore_Medium.
    // =====================================================================
    private static readonly Dictionary<string, AudioClip[]> _goreSets = new Dictionary<string, AudioClip[]>();
    /// <summary>
    /// Caches each set by name. An empty result is cached too, so a missing set is not searched
    /// again. Numbering must be unbroken: if only clips 1 and 3 exist, just clip 1 is found.
    /// </summary>
    private static AudioClip[] GoreSet(string name)
    {
        // Loads Gore_<name>_1, _2, ... until one is missing.
        if (_goreSets.TryGetValue(name, out var cached)) return cached;
        var found = new System.Collections.Generic.List<AudioClip>();
        for (int i = 1; ; i++)
        {
            var clip = Resources.Load<AudioClip>($"Audio/SFX/Combat/Gore_{name}_{i}");
            if (clip == null) break;
            found.Add(clip);
        }
        return _goreSets[name] = found.ToArray();
    }

    /// <summary>
    /// Monsters and dragons get the large set; canopy dwellers, except the ape drop, and toyols get
    /// no gore; all other foes get the medium set. A one-off 3D source at the victim's spot, 1 m
    /// up, plays a random clip 0.3 s late. It is destroyed after the delay, the clip and 0.5 s
    /// more; for example, a 1.2 s clip lives 2.0 s.
    /// </summary>
    private void PlayGore(ForestEnemyBase victim)
    {
        if (victim == null) return;
        string set = victim is Monster || victim is Dragon ? "Large"
            : victim is CanopyDweller && !(victim is ApeDrop) ? null
            : victim is ToyolPrankster ? null
            : "Medium";
        if (set == null) return;
        var clips = GoreSet(set);
        if (clips.Length == 0) return;
        var clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        var pos = victim.transform.position;
        var go = new GameObject("Gore_" + set);
        go.transform.position = new Vector3(pos.x, 1f, pos.z);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.playOnAwake = false;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 3f;
        src.maxDistance = 30f;
        src.dopplerLevel = 0f;
        src.spatialize = true;
        src.spatializePostEffects = false;
        var bg = go.AddComponent<BoundAudioSource>();
        bg.Bus = "SFX";
        bg.SetBaseline(1f);
        SpatialSource.Ensure(src);
        src.PlayDelayed(GORE_AFTER_IMPACT);
        UnityEngine.Object.Destroy(go, GORE_AFTER_IMPACT + clip.length + 0.5f);
    }

    /// <summary>
    /// On a hit, a recorded clash leads for 0.5 s, or else the synthesized impact for its own
    /// length. On a miss, the recorded or synthesized whoosh leads for its length. Any line is
    /// spoken only after that lead, so speech does not talk over the blow. A null line plays only
    /// the sound.
    /// </summary>
    private IEnumerator SwordSwingRoutine(SwordClash.Side side, bool hit, string text)
    {
        float lead;
        if (hit)
        {
            bool played = SwordClash.Play(side);
            if (played)
            {
                lead = IMPACT_SPEAK_AT;
            }
            else
            {
                if (_swingImpactClip == null) _swingImpactClip = MakeSwingImpactClip();
                EnsureCombatSfxSource().PlayOneShot(_swingImpactClip);
                lead = _swingImpactClip.length;
            }
        }
        else
        {
            bool played = SwordClash.PlayWhoosh(side);
            if (played)
            {
                lead = SwordClash.WhooshLength(side);
            }
            else
            {
                if (_swingWhooshClip == null) _swingWhooshClip = MakeSwingWhooshClip();
                EnsureCombatSfxSource().PlayOneShot(_swingWhooshClip);
                lead = _swingWhooshClip.length;
            }
        }
        if (text == null) yield break;
        yield return new WaitForSeconds(lead);
        Speech.Say(text);
    }

    /// <summary>
    /// One lazily created 2D child source carries every combat one-shot, so overlapping sounds mix
    /// on it instead of cutting each other off.
    /// </summary>
    private AudioSource EnsureCombatSfxSource()
    {
        if (_combatSfxSrc == null)
        {
            var go = new GameObject("CombatSfx");
            go.transform.SetParent(transform);
            _combatSfxSrc = go.AddComponent<AudioSource>();
            _combatSfxSrc.playOnAwake = false;
            _combatSfxSrc.loop = false;
            _combatSfxSrc.spatialBlend = 0f; // 2D
            _combatSfxSrc.volume = 0.85f;
            var bc = go.AddComponent<BoundAudioSource>();
            bc.Bus = "SFX";
            bc.SetBaseline(0.85f);
        }
        return _combatSfxSrc;
    }

    private IEnumerator PlaySfxAfterDelay(AudioClip clip, float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        EnsureCombatSfxSource().PlayOneShot(clip);
    }

    /// <summary>
    /// Waits the lead, plays each non-null clip, waits its full length, then speaks. The arrow code
    /// passes the twang length as the lead, so the impact or whistle follows the twang and the line
    /// comes last.
    /// </summary>
    private IEnumerator PlaySfxThenSpeakRoutine(AudioClip[] clips, string text, bool urgent, float leadDelay = 0f)
    {
        if (leadDelay > 0f) yield return new WaitForSeconds(leadDelay);
        var src = EnsureCombatSfxSource();
        foreach (var c in clips)
        {
            if (c == null) continue;
            src.PlayOneShot(c);
            yield return new WaitForSeconds(c.length);
        }
        if (urgent) Speech.SayUrgent(text);
        else Speech.Say(text);
    }

    /// <summary>
    /// Builds 0.16 s of noise, 7,056 samples at 44,100 Hz, shaped the same way as the jump whoosh
    /// but brighter and shorter.
    /// </summary>
    private static AudioClip MakeSwingWhooshClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.16f);
        var data = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / 44100f / 0.16f;        // 0..1
            float env = Mathf.Sin(Mathf.PI * t);        // bell envelope
            float noise = UnityEngine.Random.Range(-1f, 1f);
            float alpha = Mathf.Lerp(0.15f, 0.7f, t);   // brighter sweep near the end
            lp += alpha * (noise - lp);
            data[i] = lp * env * 0.75f;
        }
        var clip = AudioClip.Create("SwingWhoosh_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Builds 0.22 s from two layers. Filtered noise decays as e^(−8t). A 180 Hz ring mixed with
    /// noise starts at t = 0.35, about 77 ms in, rises through 1 − e^(−90·r) and falls as
    /// e^(−16·r). By the end, r = 0.65 and the ring is near zero.
    /// </summary>
    private static AudioClip MakeSwingImpactClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.22f);
        var data = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float timeSec = (float)i / 44100f;
            float t = timeSec / 0.22f;
            // Body noise decays fast.
            float bodyEnv = Mathf.Exp(-8f * t);
            // A metallic ring, delayed.
            float ringT = Mathf.Max(0f, t - 0.35f);
            float ringEnv = Mathf.Exp(-16f * ringT) * (1f - Mathf.Exp(-90f * ringT));
            float noise = UnityEngine.Random.Range(-1f, 1f);
            float alpha = Mathf.Lerp(0.2f, 0.65f, Mathf.Clamp01(t / 0.35f));
            lp += alpha * (noise - lp);
            // 180 Hz ring.
            float ringSine = Mathf.Sin(2f * Mathf.PI * 180f * timeSec) * 0.4f;
            data[i] = lp * bodyEnv * 0.6f + (ringSine + noise * 0.3f) * ringEnv * 0.8f;
        }
        var clip = AudioClip.Create("SwingImpact_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A 330 Hz tone decaying as e^(−18·seconds), with a noise click in the first 10 ms. At the
    /// clip's end, 0.15 s, the envelope is e^(−2.7) ≈ 0.067.
    /// </summary>
    private static AudioClip MakeArrowTwangClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.15f);
        var data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float timeSec = (float)i / 44100f;
            float env = Mathf.Exp(-18f * timeSec);
            float tone = Mathf.Sin(2f * Mathf.PI * 330f * timeSec) * 0.6f;
            float edge = timeSec < 0.01f ? UnityEngine.Random.Range(-1f, 1f) * 0.8f : 0f;
            data[i] = (tone + edge) * env;
        }
        var clip = AudioClip.Create("ArrowTwang_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// 0.12 s of noise through a fixed one-pole low-pass at 0.15, decaying fast as e^(−20t): a dull
    /// thud.
    /// </summary>
    private static AudioClip MakeArrowImpactClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.12f);
        var data = new float[n];
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / 44100f / 0.12f;
            float env = Mathf.Exp(-20f * t);
            float noise = UnityEngine.Random.Range(-1f, 1f);
            lp += 0.15f * (noise - lp);
            data[i] = lp * env * 0.9f;
        }
        var clip = AudioClip.Create("ArrowImpact_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A 0.3 s sine whose frequency parameter slides from 1400 to 900 Hz while the volume fades as
    /// e^(−5t).
    /// </summary>
    private static AudioClip MakeArrowMissWhistleClip()
    {
        int n = Mathf.CeilToInt(44100f * 0.3f);
        var data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float timeSec = (float)i / 44100f;
            float t = timeSec / 0.3f;
            float env = Mathf.Exp(-5f * t);
            float freq = Mathf.Lerp(1400f, 900f, t);
            data[i] = Mathf.Sin(2f * Mathf.PI * freq * timeSec) * env * 0.35f;
        }
        var clip = AudioClip.Create("ArrowMissWhistle_Synth", n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// With no foe within the larger of the range and 8 m, the shot only twangs. Otherwise it needs
    /// a weapon with uses left, sweeps for the nearest foe in the aim cone, applies damage with the
    /// distance in feet, and voices the hit or miss after the twang.
    /// </summary>
    private void ShootArrow(float sideAngleDeg, float range)
    {
        PlayerAvatar.Shoot();
        BribableMinion.DeclareFightFromGesture();
        // With no foe within the shot's range (and none within 8 m), the shot is free: only the
        // twang plays. No ammunition is checked, and no hit or miss is judged.
        if (!AnyEnemyWithin(Mathf.Max(range, COMBAT_CONTEXT_RADIUS)))
        {
            // No foe near him: a free shot, twang and nothing else.
            if (Time.time - _lastShotTime < SHOT_COOLDOWN) return;
            _lastShotTime = Time.time;
            if (_arrowTwangClip == null) _arrowTwangClip = MakeArrowTwangClip();
            EnsureCombatSfxSource().PlayOneShot(_arrowTwangClip);
            Debug.Log($"[SHOT] free draw ({sideAngleDeg:0})");
            return;
        }
        if (Time.time - _lastShotTime < SHOT_COOLDOWN) return;
        _lastShotTime = Time.time;
        var wpn = Weapons.Active();
        if (wpn == null || wpn.UsesLeft == 0)
        {
            Speech.Say("No arrows.");
            return;
        }

        // Aims from 1.5 m up, the eye height, along the facing turned by the side angle, then
        // flattened so the cone test is horizontal.
        Vector3 origin = transform.position + Vector3.up * 1.5f;
        Vector3 rayDir = Quaternion.AngleAxis(sideAngleDeg, Vector3.up) * transform.forward;
        rayDir.y = 0;
        rayDir.Normalize();

        ForestEnemyBase hit = null;
        float hitDist = float.MaxValue;

        // Ranged assist without locking: the nearest foe within ARROW_AIM_HALF_CONE of the aim, out to range,
        // and no more than ARROW_MAX_ELEVATION above eye height.
        foreach (var hc in Physics.OverlapSphere(origin, range))
        {
            var fe = hc.GetComponentInParent<ForestEnemyBase>();
            // A second collider on the current best foe is skipped, so each foe is judged once per
            // collider set.
            if (fe == null || fe == hit) continue;
            Vector3 to = fe.transform.position - origin;
            Vector3 tf = new Vector3(to.x, 0, to.z);
            float d = tf.magnitude;
            if (d < 0.1f) continue;
            if (d > range) continue;
            if (Vector3.Angle(rayDir, tf) > ARROW_AIM_HALF_CONE) continue;
            // Foes normally stand below eye height, so the angle is negative and passes. A foe 4 m
            // higher at 5 m away is at 38.7°, above 25°, and is skipped.
            if (Mathf.Atan2(to.y, d) * Mathf.Rad2Deg > ARROW_MAX_ELEVATION) continue;
            if (d < hitDist) { hitDist = d; hit = fe; }
        }

        // This runs for every aimed shot, whether it hits or misses.
        Weapons.RegisterHit();

        if (_arrowTwangClip == null) _arrowTwangClip = MakeArrowTwangClip();
        EnsureCombatSfxSource().PlayOneShot(_arrowTwangClip);
        float twangLen = _arrowTwangClip.length;

        if (hit != null)
        {
            // Metres to feet for ApplyDamage. For example, a foe 3 m away is 9.84 ft.
            float distFeet = hitDist * 3.28084f;
            bool killed = hit.ApplyDamage(wpn.Damage, distFeet);
            if (_arrowImpactClip == null) _arrowImpactClip = MakeArrowImpactClip();
            // A wounding shot plays the impact and then "Arrow strikes." A kill plays only the
            // impact, after the twang.
            if (!killed)
            {
                StartCoroutine(PlaySfxThenSpeakRoutine(new[] { _arrowImpactClip }, "Arrow strikes.", false, twangLen));
            }
            else
            {
                StartCoroutine(PlaySfxAfterDelay(_arrowImpactClip, twangLen));
            }
        }
        else
        {
            if (_arrowMissWhistleClip == null) _arrowMissWhistleClip = MakeArrowMissWhistleClip();
            StartCoroutine(PlaySfxThenSpeakRoutine(new[] { _arrowMissWhistleClip }, "Arrow misses.", false, twangLen));
            BattleWar.ArrowMissed(origin, rayDir, range);
        }
    }

    /// <summary>
    /// The checks run in order: too far, too close, then too far off-angle. For example, 2.0 m at
    /// 0° is a Tip, 0.5 m is TooClose, 1.2 m at 15° is Glancing, and 1.2 m at 5° is Fatal.
    /// </summary>
    private static BlowKind ClassifyBlow(float dist, float angleDeg)
    {
        if (dist > FATAL_MAX_DIST) return BlowKind.Tip;
        if (dist < FATAL_MIN_DIST) return BlowKind.TooClose;
        if (angleDeg > FATAL_MAX_ANGLE) return BlowKind.Glancing;
        return BlowKind.Fatal;
    }

    private static string BlowLine(BlowKind blow, string fallback)
    {
        switch (blow)
        {
            case BlowKind.Tip: return "Only the tip.";
            case BlowKind.Glancing: return "A glancing blow.";
            case BlowKind.TooClose: return "Too close.";
            default: return fallback;
        }
    }

    public static event Action SwingAttempted;

    /// <summary>A plain swing, as the swing key would make it.</summary>
    public void TestSwing() => SwingAttack();

    /// <summary>
    /// A wand strikes a risen jin's lamp or swings the forest escape. Any other swing picks the foe
    /// most nearly ahead within reach. With nothing in reach and no fight near, it makes a free
    /// swing with sound only. Otherwise it makes a counted swing that hits or misses with damage,
    /// speech and events.
    /// </summary>
    private void SwingAttack(float sideBias = 0f)
    {
        // The wand does not swing: near a risen jin it strikes the lamp.
        if (Supplies.WandInHand && JinFoe.Risen != null && Vector3.Distance(JinFoe.Risen.transform.position, transform.position) < COMBAT_CONTEXT_RADIUS
            && JinFoe.Risen.StrikeLamp(transform))
        {
            HeldBlade.Swing(transform, SwordClash.Side.Center);
            return;
        }
        if (Supplies.WandInHand) { EvilForestEscape.Swing(); return; }
        // SwingAttempted fires before cooldown and targeting, so listeners hear about swings that
        // the cooldown then drops.
        SwingAttempted?.Invoke();
        BribableMinion.DeclareFightFromGesture();
        // Swing assist: the foe most nearly ahead inside a 30-degree half cone, out to 2.5 m.
        ForestEnemyBase best = null;
        float bestDist = 0f;
        float bestAngle = 0f;
        float bestDot = Mathf.Cos(ATTACK_HALF_CONE_DEG * Mathf.Deg2Rad);
        // The sphere sits 1.25 m ahead with a 2.5 m radius. The flat-distance test below then
        // trims candidates to 2.5 m from the player.
        var reachCentre = transform.position + transform.forward * (ATTACK_REACH * 0.5f);
        foreach (var hc in Physics.OverlapSphere(reachCentre, ATTACK_REACH))
        {
            var fe = hc.GetComponentInParent<ForestEnemyBase>();
            if (fe == null) continue;
            Vector3 to = fe.transform.position - transform.position;
            to.y = 0;
            if (to.magnitude > ATTACK_REACH) continue;
            if (to.sqrMagnitude < 1e-4f && !(fe is CanopyDweller)) continue;     // on his own cell: only a creature that dropped onto him
            // A canopy dweller close at hand counts as dead ahead.
            float dot = to.magnitude <= CLOSE_REACH && fe is CanopyDweller ? 1f : Vector3.Dot(to.normalized, transform.forward);
            // The comparison is strict, so of two foes at exactly the same angle the first found
            // is kept.
            if (dot <= bestDot) continue;
            bestDot = dot;
            best = fe;
            bestDist = to.magnitude;
            bestAngle = Vector3.Angle(to, transform.forward);
        }
        // A free swing needs something in hand and respects the cooldown. It skips the stats, hit
        // registration and BladeStruck event.
        if (best == null && !AnyEnemyWithin(COMBAT_CONTEXT_RADIUS))
        {
            if (!Weapons.HasBlade() && Weapons.Active() == null && Supplies.ToolInHand == null) return;
            if (Time.time - _lastSwingTime < SWING_COOLDOWN) return;
            _lastSwingTime = Time.time;
            var sideFree = sideBias < 0f ? SwordClash.Side.Left : sideBias > 0f ? SwordClash.Side.Right : SwordClash.Side.Center;
            HeldBlade.Swing(transform, sideFree);
            StartCoroutine(SwordSwingRoutine(sideFree, false, null));
            Debug.Log($"[SWING] free swing ({sideFree})");
            return;
        }
        // Past here a foe is within 8 m. Even if none is in the cone, the swing counts: it costs
        // stats and is reported as a swing at nothing.
        if (Time.time - _lastSwingTime < SWING_COOLDOWN) return;
        _lastSwingTime = Time.time;
        PlayerStats.OnPlayerSwing();
        HeldBlade.Swing(transform, sideBias < 0f ? SwordClash.Side.Left : sideBias > 0f ? SwordClash.Side.Right : SwordClash.Side.Center);

        var active = Weapons.Active();
        bool axe = active != null && Weapons.IsAxeLabel(active.Label);
        var swingSide = sideBias < 0f ? SwordClash.Side.Left : sideBias > 0f ? SwordClash.Side.Right : SwordClash.Side.Center;
        if (best != null)
        {
            string msg = axe ? "Chop. Hit." : "Hit.";
            int damage = Weapons.DamageAgainst(best);
            // A foe pinned against a wall takes double the weapon damage. For minions this is then
            // replaced by the blow quality.
            if (TerrainTactics.BackToWall(best.transform.position, transform.position))
            {
                damage *= 2;
                Debug.Log("[GROUND] the " + best.DisplayName + " is pinned against a wall: a double blow");
            }
            bool isMinion = best is BribableMinion;
            if (isMinion)
            {
                BlowKind blow = ClassifyBlow(bestDist, bestAngle);
                // For a minion only blow quality matters: 999 or 1, whatever the weapon or wall.
                damage = blow == BlowKind.Fatal ? FATAL_BLOW_DAMAGE : WOUND_DAMAGE;
                msg = BlowLine(blow, msg);
            }
            bool cutLimb = isMinion || best is Monster;
            // Tells the foe which way to fall: a right swing gives 2, a left swing 0, a centre
            // swing 1.
            if (cutLimb) best.FallSide = swingSide == SwordClash.Side.Right ? 2 : swingSide == SwordClash.Side.Left ? 0 : 1;
            bool killed = best.ApplyDamage(damage);
            PlayerVoice.Attack(killed);
            if (killed && !isMinion) PlayGore(best);   // the minion answers his own way
            Weapons.RegisterHit();
            if (!(killed && cutLimb))    // the cut itself answers for a dying monster
                StartCoroutine(SwordSwingRoutine(swingSide, true, killed ? null : msg));
        }
        else
        {
            PlayerVoice.Attack(false);
            StartCoroutine(SwordSwingRoutine(swingSide, false, axe ? "You chop at nothing." : "You swing at nothing."));
            BattleWar.PlayerSwungAtNothing(transform);
        }
        // Raised for every counted swing, with null when nothing was hit.
        BladeStruck?.Invoke(best);
    }

    public static event Action<ForestEnemyBase> BladeStruck;

    /// <summary>
    /// A village chase within the radius counts first. A cleared village then reports no enemy,
    /// even if enemy colliders are present. Otherwise any collider belonging to a foe within the
    /// sphere counts.
    /// </summary>
    private bool AnyEnemyWithin(float radius)
    {
        if (FloatingVillages.ChaseNear(transform.position, radius)) return true;
        if (ForestEnemyBase.VillageClear) return false;
        foreach (var hc in UnityEngine.Physics.OverlapSphere(transform.position, radius))
        {
            if (hc.GetComponentInParent<ForestEnemyBase>() != null) return true;
        }
        return false;
    }

    public static event Action<Vector3> StabAttempted;

    /// <summary>
    /// Stabs straight up or down from 1 m above the feet, choosing the foe within 30° of vertical
    /// among colliders in a 2.5 m sphere centred 1.25 m along the stab. For example, a foe 1 m
    /// ahead and 1 m lower gives a dot of 0.707, below 0.866, so it is not stabbed.
    /// </summary>
    private void StabAttack(Vector3 direction)
    {
        StabAttempted?.Invoke(direction);
        BribableMinion.DeclareFightFromGesture();
        Vector3 playerPos = transform.position + Vector3.up * 1.0f;
        var hits = Physics.OverlapSphere(playerPos + direction * 1.25f, ATTACK_REACH);

        ForestEnemyBase best = null;
        float bestDot = Mathf.Cos(ATTACK_HALF_CONE_DEG * Mathf.Deg2Rad);
        foreach (var hc in hits)
        {
            var fe = hc.GetComponentInParent<ForestEnemyBase>();
            if (fe == null) continue;
            Vector3 to = fe.transform.position - playerPos;
            if (to.sqrMagnitude < 1e-4f) continue;
            float d = Vector3.Dot(to.normalized, direction);
            if (d > bestDot)
            {
                bestDot = d;
                best = fe;
            }
        }

        if (best == null && !AnyEnemyWithin(COMBAT_CONTEXT_RADIUS))
        {
            // A free stab needs a blade or weapon; unlike a free swing, a tool alone does not
            // allow it.
            if (!Weapons.HasBlade() && Weapons.Active() == null) return;
            if (Time.time - _lastSwingTime < SWING_COOLDOWN) return;
            _lastSwingTime = Time.time;
            var sideFree = direction.y > 0f ? SwordClash.Side.Up : SwordClash.Side.Down;
            HeldBlade.Swing(transform, sideFree);
            StartCoroutine(SwordSwingRoutine(sideFree, false, null));
            return;
        }
        if (Time.time - _lastSwingTime < SWING_COOLDOWN) return;
        _lastSwingTime = Time.time;
        PlayerStats.OnPlayerSwing();

        bool up = direction.y > 0f;
        HeldBlade.Swing(transform, up ? SwordClash.Side.Up : SwordClash.Side.Down);

        var active = Weapons.Active();
        bool axe = active != null && Weapons.IsAxeLabel(active.Label);
        string verbCap = axe ? "Chop" : "Stab";
        string verb = axe ? "chop" : "stab";
        var stabSide = up ? SwordClash.Side.Up : SwordClash.Side.Down;
        if (best != null)
        {
            int damage = Weapons.DamageAgainst(best);
            bool isMinion = best is BribableMinion;
            // A stab always makes a minion or monster fall centred.
            if (isMinion || best is Monster) best.FallSide = 1;
            bool killed = best.ApplyDamage(damage);
            PlayerVoice.Attack(killed);
            if (killed && !isMinion) PlayGore(best);
            Weapons.RegisterHit();
            // When a minion or monster dies, the stab plays no clash and says no line; any other
            // outcome plays the clash with its line.
            if (!(killed && (isMinion || best is Monster)))
                StartCoroutine(SwordSwingRoutine(stabSide, true, killed ? null : (verbCap + " " + (up ? "up" : "down") + ". Hit.")));
        }
        else
        {
            PlayerVoice.Attack(false);
            StartCoroutine(SwordSwingRoutine(stabSide, false, $"You {verb} {(up ? "upward" : "downward")} at nothing."));
        }
        BladeStruck?.Invoke(best);
    }

    /// <summary>
    /// Needs an active weapon and shares the shot cooldown. A ray of up to 14 m from eye height
    /// straight ahead finds the nearest collider belonging to a foe; other hits along the ray are
    /// skipped. The weapon is removed whether or not it hits.
    /// </summary>
    private void ThrowActiveWeapon()
    {
        var wpn = Weapons.Active();
        if (wpn == null) { Speech.Say("Nothing to throw."); return; }
        if (Time.time - _lastShotTime < SHOT_COOLDOWN) return;
        _lastShotTime = Time.time;

        // A thrown weapon flies straight ahead; the nearest foe on its line takes it.
        BribableMinion.DeclareFightFromGesture();
        Vector3 origin = transform.position + Vector3.up * 1.5f;
        Vector3 rayDir = transform.forward; // straight
        var hits = Physics.RaycastAll(origin, rayDir, THROW_RANGE);
        ForestEnemyBase hit = null;
        float hitDist = float.MaxValue;
        foreach (var h in hits)
        {
            var other = h.collider.GetComponentInParent<ForestEnemyBase>();
            if (other != null && h.distance < hitDist)
            {
                hitDist = h.distance;
                hit = other;
            }
        }

        // Label and damage are read before RemoveActive, since later steps need them after the
        // weapon leaves the inventory.
        string label = wpn.Label;
        int damage = wpn.Damage;

        // The weapon is gone, whatever it finds.
        Weapons.RemoveActive();

        if (_arrowTwangClip == null) _arrowTwangClip = MakeArrowTwangClip();
        EnsureCombatSfxSource().PlayOneShot(_arrowTwangClip);
        float twangLen = _arrowTwangClip.length;

        // The throw is shown as a subtitle only, so spoken speech is left for the hit or miss line
        // that follows.
        Speech.FireSubtitleOnly("You throw your " + label + ".", true, "", 0f);

        if (hit != null)
        {
            bool killed = hit.ApplyDamage(damage);
            if (_arrowImpactClip == null) _arrowImpactClip = MakeArrowImpactClip();
            if (!killed)
            {
                StartCoroutine(PlaySfxThenSpeakRoutine(new[] { _arrowImpactClip }, "It strikes.", false, twangLen));
            }
            else
            {
                StartCoroutine(PlaySfxAfterDelay(_arrowImpactClip, twangLen));
            }
        }
        else
        {
            if (_arrowMissWhistleClip == null) _arrowMissWhistleClip = MakeArrowMissWhistleClip();
            StartCoroutine(PlaySfxThenSpeakRoutine(new[] { _arrowMissWhistleClip }, "It flies wide.", false, twangLen));
        }
    }

    /// <summary>
    /// Backslash stops speech at once. A Ctrl tap with no other key pressed between its press and
    /// release also stops it. On the press frame itself, the first branch wins, so Ctrl's own press
    /// cannot clear the flag.
    /// </summary>
    private void HandleCtrlSilence()
    {
        if (Input.GetKeyDown(KeyCode.Backslash)) Speech.Stop();
        bool ctrlPressed = Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl);
        bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (ctrlPressed) _ctrlSolo = true;
        else if (_ctrlSolo && ctrlHeld && Input.anyKeyDown) _ctrlSolo = false;
        if (_ctrlSolo && !ctrlHeld)
        {
            _ctrlSolo = false;
            Speech.Stop();
        }
    }

    // =====================================================================
    //  Movement
    // =====================================================================

    private static readonly RaycastHit[] _sweepBuffer = new RaycastHit[16];

    /// <summary>
    /// Sweeps a capsule the size of the controller, at 95% of its radius, along the direction for
    /// maxDist plus the skin width, ignoring triggers and the player's own colliders. The bottom is
    /// raised by the step offset so ground and low steps never block. It returns the smallest clear
    /// distance and its collider. For example, a hit at 0.78 m with 0.08 m skin leaves 0.7 m.
    /// </summary>
    private float FreeDistance(Vector3 dir, float maxDist, out Collider blocker)
    {
        blocker = null;
        float radius = _cc.radius;
        var center = transform.TransformPoint(_cc.center);
        float half = Mathf.Max(0f, _cc.height * 0.5f - radius);
        var top = center + Vector3.up * half;
        var bottom = center - Vector3.up * half + Vector3.up * _cc.stepOffset; // never sweep the ground
        // If the step offset lifts the bottom above the top, the sweep collapses to a sphere at
        // the top.
        if (bottom.y > top.y) bottom = top;
        int count = Physics.CapsuleCastNonAlloc(bottom, top, radius * 0.95f, dir.normalized, _sweepBuffer,
            maxDist + _cc.skinWidth, ~0, QueryTriggerInteraction.Ignore);
        float free = maxDist;
        for (int i = 0; i < count; i++)
        {
            var h = _sweepBuffer[i];
            if (h.collider == null || h.collider == _cc || h.collider.transform.IsChildOf(transform)) continue;
            float d;
            // A zero distance means the capsule already overlaps the collider. It blocks only when
            // its closest point lies ahead, so the player can still move away from or along a wall
            // he touches.
            if (h.distance <= 0f)
            {
                // Starting penetration: only a wall *ahead* blocks (never the wall behind us), so we slide along walls.
                var near = h.collider.ClosestPoint(center) - center;
                near.y = 0f;
                if (Vector3.Dot(near, dir) <= 0f) continue;
                d = 0f;
            }
            else
            {
                d = Mathf.Max(0f, h.distance - _cc.skinWidth);
            }
            if (d < free) { free = d; blocker = h.collider; }
        }
        return free;
    }

    /// <summary>
    /// The fence answers first. A collider with a BlockedMessage plays its bump, speaks its line
    /// urgently and raises its event. Otherwise the bump plays, or the canopy rustle for a
    /// perimeter tree without a bump, and then "Blocked." is spoken.
    /// </summary>
    private void AnnounceBlocked(Collider blocker)
    {
        Debug.Log($"[BLOCKED] by {(blocker != null ? blocker.name + (blocker.transform.parent != null ? " in " + blocker.transform.parent.name : "") : "nothing")} at {transform.position}");
        if (VillageWard.Touched(this, blocker)) return;     // the fence answers for itself
        var blockedMsg = blocker != null ? blocker.GetComponent<BlockedMessage>() : null;
        if (blockedMsg != null)
        {
            Footsteps.PlayBump(blocker);
            if (!string.IsNullOrEmpty(blockedMsg.Line)) Speech.SayUrgent(blockedMsg.Line);    // contextual blocked lines interrupt
            blockedMsg.Bumped?.Invoke();
            return;
        }
        if (!Footsteps.PlayBump(blocker) && blocker != null && blocker.GetComponent<PerimeterTree>() != null)
            Footsteps.PlayCanopyRustle();   // the perimeter trees answer with the canopy rustle instead
        Speech.Say("Blocked.");
    }

    /// <summary>
    /// Moves at most one step, stopping short of anything the sweep finds. For example, 0.7 m free
    /// moves 0.7 m, but 0.4 m free is refused with a blocked message. A flying player makes no
    /// footstep and cannot slip.
    /// </summary>
    private void Step(Vector3 dir)
    {
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) return;
        dir.Normalize();

        // Never step onto a tree, a den or a bush: stop just short and announce.
        float allowed = FreeDistance(dir, STEP_SIZE, out var blocker);
        if (allowed < MIN_STEP)
        {
            AnnounceBlocked(blocker);
            return;
        }

        _cc.Move(dir * allowed);
        PlayerAvatar.Stepped(dir * allowed);
        if (Flying) return;
        var stepped = GetCurrentSurface();
        Footsteps.PlayStep(stepped);
        RollFooting(stepped);
    }

    // =====================================================================
    //  Footing
    // =====================================================================

    private static float FightSlipChance(SurfaceType s)
    {
        // Slip chances while a foe is near, five times the calm rate on mud and about six times on
        // rocks.
        switch (s)
        {
            case SurfaceType.Mud: return 0.06f;
            case SurfaceType.Rocks: return 0.05f;
            case SurfaceType.DeadLeaves: return 0.006f;
            case SurfaceType.DeadBrush: return 0.006f;
            default: return 0f;
        }
    }

    /// <summary>
    /// Rolls the slip chance for this step. In a fight, the fight window and fight chances apply,
    /// and a fight slip resets both windows. Calm steps use the calm window only. A fall downs the
    /// player for 1.6 s and arranges the "Back on your feet" line. A stagger downs him for 0.6 s.
    /// </summary>
    private void RollFooting(SurfaceType surface)
    {
        if (IsDown) return;
        if (AnyEnemyWithin(COMBAT_CONTEXT_RADIUS))    // a fight: sharper floors and more slips.
        {
            if (Time.time < _fightFootingSafeUntil) return;
            if (UnityEngine.Random.value >= FightSlipChance(surface) * ForestWeather.SlipScale) return;
            _fightFootingSafeUntil = Time.time + UnityEngine.Random.Range(FIGHT_FOOTING_HOLD_MIN, FIGHT_FOOTING_HOLD_MAX);
            Debug.Log($"[GROUND] you lose your footing on {surface} in the fight");
        }
        else
        {
            if (Time.time < _footingSafeUntil) return;
            if (UnityEngine.Random.value >= SlipChance(surface) * ForestWeather.SlipScale) return;
        }
        _footingSafeUntil = Time.time + UnityEngine.Random.Range(FOOTING_HOLD_MIN, FOOTING_HOLD_MAX);
        if (UnityEngine.Random.value < FallShare(surface))
        {
            Fall(FALL_DOWN_SECONDS);
            _announceBackUp = true;
            Footsteps.PlayFall(surface);
            PlayerStats.OnPlayerFall(surface);
        }
        else
        {
            // IsDown was false on entry, so plain assignment here cannot shorten a longer hold.
            _downUntil = Time.time + SLIP_STAGGER_SECONDS;
            Footsteps.PlaySlip(surface);
            PlayerStats.OnPlayerSlip(surface);
        }
        // Always drop the hold after a slip/fall.
        _holdForwardT = _holdBackT = _holdLeftT = _holdRightT = -1f;
    }

    /// <summary>
    /// Speaks once, on the first frame after a footing fall ends, unless a spring-up already
    /// cleared the flag.
    /// </summary>
    private void TickFootingRecovery()
    {
        if (!_announceBackUp || IsDown) return;
        _announceBackUp = false;
        Speech.Say("Back on your feet.");
    }

    /// <summary>
    /// Probes 0.15 m above the feet, so the ground under the player is found rather than missed at
    /// his exact base.
    /// </summary>
    private SurfaceType GetCurrentSurface() =>
        GroundSurface.Probe(transform.position + new Vector3(0, 0.15f, 0));

    /// <summary>
    /// Turns relative to the current yaw and speaks the new compass facing at once.
    /// </summary>
    private void Turn(float degrees)
    {
        Debug.Log($"[TURN] Turn({degrees}) called. yaw before={transform.eulerAngles.y:F1} " +
            $"LAlt={Input.GetKey(KeyCode.LeftAlt)} RAlt={Input.GetKey(KeyCode.RightAlt)} " +
            $"LCtrl={Input.GetKey(KeyCode.LeftControl)} RCtrl={Input.GetKey(KeyCode.RightControl)}");
        transform.Rotate(0f, degrees, 0f);
        Debug.Log($"[TURN] yaw after={transform.eulerAngles.y:F1}");
        Speech.SayMenu("Facing " + CurrentFacingName() + ".", true);
    }

    /// <summary>
    /// Builds one urgent message in parts: the facing, the distance to the edge on the summit or to
    /// the next obstacle elsewhere, either the castle way-out or a note about the scene, and the
    /// stench.
    /// </summary>
    private void SpeakSituationalHelp()
    {
        var parts = new System.Collections.Generic.List<string>();
        parts.Add("Facing " + CurrentFacingName() + ".");

        // Measured even on the summit, where it is then not used.
        int stepsAhead = StepsToObstacleAhead();
        if (CastleSummitController.Active)
        {
            // On the summit the distance that matters is the one to the edge.
            int stepsToEdge = CastleSummitController.StepsToEdge(transform.position, transform.forward);
            // Counts above 40 are spoken as 40; for example, 57 steps to the edge is said as "40
            // steps to the edge."
            parts.Add(stepsToEdge > 0 ? (stepsToEdge == 1 ? "1 step to the edge." : Mathf.Min(stepsToEdge, 40) + " steps to the edge.") : "You are at the edge.");
        }
        else if (stepsAhead > 0)
            parts.Add($"{stepsAhead} step{(stepsAhead != 1 ? "s" : "")} ahead until you meet something.");
        else if (stepsAhead == 0)
            parts.Add("Something is right in front of you.");

        // In the castle hunt the way out is given as a direction and a distance.
        var hunt = UnityEngine.Object.FindObjectOfType<CastleHunt>();
        if (hunt != null && hunt.WayOutFrom(transform.position, out var wayOut))
        {
            Vector3 toWayOut = wayOut - transform.position;
            toWayOut.y = 0f;
            // SignedAngle about up is positive when the way out lies to the right of the flattened
            // facing.
            parts.Add(WayOutDirection(Vector3.SignedAngle(Flat(transform.forward), toWayOut, Vector3.up)));
            // Rounded to whole steps with a minimum of one; for example, 7.4 m is "About 7 steps."
            int steps = Mathf.Max(1, Mathf.RoundToInt(toWayOut.magnitude / STEP_SIZE));
            parts.Add(steps != 1 ? $"About {steps} steps." : "About one step.");
        }
        else
        {
            string envNote = EnvironmentalNote();
            if (!string.IsNullOrEmpty(envNote)) parts.Add(envNote);
        }

        if (PlayerStats.Stench) parts.Add("You stink of the creatures' muck.");

        Speech.SayUrgentParts(parts.ToArray());
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    /// <summary>
    /// Rounds the angle to the nearest 45° bucket. For example, 100° gives 2, "to your right".
    /// −170° gives −4, which has no case and falls to "behind you", as does +4.
    /// </summary>
    private static string WayOutDirection(float angle)
    {
        int bucket = Mathf.RoundToInt(angle / 45f);
        switch (bucket)
        {
            case 0: return "The way out is straight ahead.";
            case 1: return "The way out is ahead, to your right.";
            case 2: return "The way out is to your right.";
            case 3: return "The way out is behind you, to your right.";
            case -1: return "The way out is ahead, to your left.";
            case -2: return "The way out is to your left.";
            case -3: return "The way out is behind you, to your left.";
            default: return "The way out is behind you.";
        }
    }

    /// <summary>
    /// Folds any yaw into 0 to 360 and rounds to the nearest of eight points, with yaw 0 as north
    /// and 90 as east. For example, yaw 350 gives 7.78, which rounds to 8 and wraps to 0: north.
    /// </summary>
    public string CurrentFacingName()
    {
        float yaw = (transform.eulerAngles.y % 360f + 360f) % 360f;
        int index = Mathf.RoundToInt(yaw / 45f) % 8;
        return new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" }[index];
    }

    /// <summary>
    /// Casts from 1 m up along the facing for 60 m, ignoring triggers. A hit at 3.7 m gives 3
    /// steps, a hit within 1 m gives 0, and no hit gives −1, which the help line leaves out.
    /// </summary>
    private int StepsToObstacleAhead()
    {
        Vector3 origin = transform.position + Vector3.up * 1f;
        Vector3 forward = transform.forward;
        if (Physics.Raycast(origin, forward, out var hit, 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            return Mathf.FloorToInt(hit.distance / STEP_SIZE);
        }

        return -1; // open
    }

    /// <summary>
    /// Keyed on the active scene's name. Unknown scenes give an empty string, which the help line
    /// skips.
    /// </summary>
    private string EnvironmentalNote()
    {
        switch (SceneManager.GetActiveScene().name)
        {
            case "Castle":
                return "Search the dungeons. Each door has its own sound.";
            case "NormalForest":
                return "You are in the forest. Move with care as you gather.";
            case "EvilForest":
                return "You are in the evil forest. Move with care.";
            case "MiririxCity":
                return "You are in Miririx City.";
            case "CastleSummit":
                return "You stand on top of the castle's tower.";
            case "BattleCastle":
                return "You are in the castle grounds.";
            case "BattleHarbour":
                return "You are in the harbour.";
            case "BattleVillage":
                return MiririxBattle.Zone == BattleZone.WestVillage ? "You are in the west village." : "You are in the east village.";
            default:
                return "";
        }
    }

    // =====================================================================
    //  Scene-jump dev keys
    // =====================================================================
    // The named places, each on a Ctrl+Alt function key. Tester builds get only the demo places.
    internal static readonly bool DevKeys = Array.IndexOf(Environment.GetCommandLineArgs(), "-devkeys") >= 0
        || (Array.IndexOf(Environment.GetCommandLineArgs(), "-testertools") < 0
            && (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-castpreview") >= 0));
    /// <summary>
    /// DevKeys, the field above, is set by -devkeys, or by -selftest or -castpreview when
    /// -testertools is absent. Tester keys apply only with -testertools and no developer keys. Both
    /// are read once from the command line.
    /// </summary>
    private static readonly bool TesterKeys = !DevKeys && Array.IndexOf(Environment.GetCommandLineArgs(), "-testertools") >= 0;
    // The places open in the demo.
    private static readonly string[] DemoPlaces = { "CastleApproach", "Castle", "EldersChamber", "NormalForest", "Cave", "EvilForest" };
    /// <summary>
    /// Each function key, pressed with Ctrl+Alt, loads one named place and speaks its description
    /// first.
    /// </summary>
    private static readonly (KeyCode key, string scene, string says)[] PlaceKeys = {
        (KeyCode.F1, "CastleApproach", "The road to the castle"),
        (KeyCode.F2, "Castle", "The castle"),
        (KeyCode.F3, "EldersChamber", "The elders' chamber"),
        (KeyCode.F4, "CastleSummit", "The castle summit"),
        (KeyCode.F5, "NormalForest", "The Normal Forest"),
        (KeyCode.F6, "Cave", "The cave"),
        (KeyCode.F7, "EvilForest", "The Evil Forest"),
        (KeyCode.F8, "EvilForestPath", "The path out of the Evil Forest"),
        (KeyCode.F9, "MiririxCity", "Miririx City"),
        (KeyCode.F10, "BattleCastle", "The battle: the castle grounds"),
        (KeyCode.F11, "BattleVillage", "The battle: the east village"),
        (KeyCode.F12, "BattleHarbour", "The battle: the harbour"),
    };

    /// <summary>
    /// Returns true when a Ctrl+Alt function key was consumed. Tester builds may load only the demo
    /// places. The summit is entered with the battle begun, won and accounted for, and battle
    /// scenes begin the battle and set the zone. A Ctrl+Alt function key not in the list is still
    /// consumed, so it never reaches the jumps below.
    /// </summary>
    private static bool PlaceKey()
    {
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (!ctrl || !alt) return false;
        foreach (var (key, scene, says) in PlaceKeys)
        {
            if (!Input.GetKeyDown(key)) continue;
            if (TesterKeys && Array.IndexOf(DemoPlaces, scene) < 0)
            {
                Speech.SayUrgentForced("That key is not used in the demo.");
                return true;
            }
            if (scene == "CastleSummit")
            {
                // Arrive as the finale would: the battle begun, won and accounted for.
                MiririxBattle.Begin();
                BattleWar.GroundWon = true;
                BattleWar.AccountGiven = true;
                MiririxBattle.FinaleActive = true;
            }
            else if (scene.StartsWith("Battle"))
            {
                MiririxBattle.Begin();
                // The castle battle keeps whatever zone Begin leaves; only the village and harbour
                // set one here.
                if (scene == "BattleVillage") MiririxBattle.Zone = BattleZone.EastVillage;
                if (scene == "BattleHarbour") MiririxBattle.Zone = BattleZone.Harbour;
            }
            Speech.SayUrgentForced(says + ".");
            Debug.Log($"[DEV] Ctrl+Alt+{key}: {scene}");
            SceneManager.LoadScene(scene);
            return true;
        }
        // Function keys with Ctrl+Alt held are consumed here.
        for (KeyCode k = KeyCode.F1; k <= KeyCode.F12; k++)
            if (Input.GetKeyDown(k)) return true;
        return false;
    }

    /// <summary>The whole kit, so every weapon and gift can be tried at once. Takes nothing already
    /// held: a given item stays for the rest of the walk.</summary>
    private static void GiveTestKit() => GiveTestKit(false);
    /// <summary>
    /// The periodic call acts only under -testkit and only while the weapon inventory is empty, so
    /// in practice it gives once. Ctrl+Alt+K calls it with now set, in any developer or tester
    /// build. Either way it adds only what is missing or below the listed counts.
    /// </summary>
    private static void GiveTestKit(bool now)
    {
        if (now ? (!DevKeys && !TesterKeys) : (!TestKit || Weapons.Inventory.Count > 0)) return;
        foreach (var w in new[] { "Sword", "Long Sword", "Magical Sword", "Axe", "Magical Axe", "Bow", "Better Bow", "Magical Bow", "Lance", "Shield", "Magical Spear" })
            if (!Weapons.Inventory.Exists(x => x.Label == w)) Weapons.Add(w, true);
        // Selects the first weapon when none is active, so Space has something to swing at once.
        if (Weapons.Active() == null) Weapons.ActiveIdx = 0;
        Net.Has = true;
        BigBottle.Has = true;
        Supplies.HasWand = true;
        Supplies.HasSuperWand = true;
        foreach (var (kind, amount) in new[] { ("Nails", 9), ("Hammer", 9), ("Bottle", 6), ("Thorns", 3), ("Glass", 2), ("Bamboo", 2), ("Offering", 2) })
            if (SpiritTools.Count(kind) < amount) SpiritTools.Add(kind, amount - SpiritTools.Count(kind));
        // Below 200 gold, two bags of 250 are added; at 200 or more, none.
        if (PlayerStats.Gold < 200) { PlayerStats.GainBag(250); PlayerStats.GainBag(250); }
        foreach (var s in new[] { "fruit", "water", "plant", "fungus" })
            if (Supplies.Count(s) < 5) Supplies.Add(s, 5 - Supplies.Count(s));
        Debug.Log("[DEV] test kit given");
        Speech.Say("Test kit: every weapon, the net, both wands, the spirit tools, gold, and five of each supply.");
    }

    /// <summary>
    /// Runs only in developer or tester builds. Place keys and the test-kit key come first; testers
    /// stop there. Developers also get the castle-hunt, finale-skip and scene jumps, decided by
    /// which of Ctrl and Shift are held.
    /// </summary>
    private void HandleSceneJumpKeys()
    {
        if (!DevKeys && !TesterKeys) return;
        if (PlaceKey()) return;
        if (Input.GetKeyDown(KeyCode.K) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                                        && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
        {
            GiveTestKit(now: true);
            return;
        }
        if (TesterKeys) return;    // the remaining jumps are for developer builds only

        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // Ctrl+Shift+F1 skips the summit finale; otherwise Ctrl+Shift+F1, Ctrl+F1 and Shift+F1 drive the castle hunt.
        if (Input.GetKeyDown(KeyCode.F1) && ctrl && shift && SummitFinale.Instance != null)
        { SummitFinale.Instance.DevSkip(); return; }
        if (Input.GetKeyDown(KeyCode.F1) && (ctrl || shift))
        {
            var hunt = UnityEngine.Object.FindObjectOfType<CastleHunt>();
            if (hunt != null)
            {
                if (ctrl && shift) hunt.DevUpstairs();
                else if (ctrl) hunt.DevNextDungeon();
                else hunt.DevToStairs();
            }
            return;
        }
        // Ctrl+Shift+F2: the summit with the battle won and the finale active.
        if (Input.GetKeyDown(KeyCode.F2) && ctrl && shift) { MiririxBattle.Begin(); BattleWar.GroundWon = true; BattleWar.AccountGiven = true; MiririxBattle.FinaleActive = true; if (Array.IndexOf(Environment.GetCommandLineArgs(), "-superwand") >= 0) Supplies.HasSuperWand = true; SceneManager.LoadScene("CastleSummit"); return; }
        // Ctrl+Shift+F3: the battle at the castle.
        if (Input.GetKeyDown(KeyCode.F3) && ctrl && shift) { MiririxBattle.Begin(); SceneManager.LoadScene("BattleCastle"); return; }
        // F1-F3 alone jump to the castle and the two forests.
        if (!ctrl) { if (Input.GetKeyDown(KeyCode.F1)) SceneManager.LoadScene("Castle"); if (Input.GetKeyDown(KeyCode.F2)) SceneManager.LoadScene("EvilForest"); if (Input.GetKeyDown(KeyCode.F3)) { SceneManager.LoadScene("NormalForest"); return; } }
        else
        {
            // With Ctrl, F6 and F3 load the city and the cave. Ctrl+Shift+F2 and Ctrl+Shift+F3
            // have already returned above, so they never reach here.
            if (Input.GetKeyDown(KeyCode.F6)) SceneManager.LoadScene("MiririxCity");
            if (Input.GetKeyDown(KeyCode.F3)) SceneManager.LoadScene("Cave");
            // Ctrl+F2 moves the hunt clock on to its end.
            if (Input.GetKeyDown(KeyCode.F2)) HuntClock.EndSoon();
            // Ctrl+F5 raises the floating villages now.
            if (Input.GetKeyDown(KeyCode.F5)) FloatingVillages.DevRiseNow();
        }
    }
}
