using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using PathwayToMiririx.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes;

/// <summary>
/// The Spirits' Class: an eerie chamber with a bone desk and bone chairs. The Jin conducts
/// the lessons and his spirits sit around it, fidgeting till they are called. Each chapter
/// opens its own recorded lesson: the Jin covers the menus and moving and what things are
/// for, and each spirit teaches how to deal with it.
/// </summary>
public sealed class SpiritClassroomController : MonoBehaviour
{
    /// <summary>
    /// The child sits at z 2.8 and faces +z across the desk at z 5.1 toward the Jin at z 6.2.
    /// </summary>
    private static readonly Vector3 ChildSeat = new Vector3(0, 0, 2.8f);

    private static readonly Vector3 JinSeat = new Vector3(0, 0, 6.2f);
    private static readonly Vector3 Desk = new Vector3(0, 0, 5.1f);

    /// <summary>Which controls the lessons should teach, as the player chose them.</summary>
    public enum Controls { Keyboard, GameController, Joystick, Mouse }

    /// <summary>
    /// Being public and static, Taught keeps the last choice after the scene is left.
    /// </summary>
    public static Controls Taught = Controls.Keyboard;

    /// <summary>Back to whatever game had been played, if the class was opened from one.</summary>
    public static SaveData ReturnTo;

    private static void GoBack()
    {
        // ReturnTo is cleared before loading because it is static and outlives the scene;
        // otherwise a later class visit could carry this save back a second time.
        var back = ReturnTo; ReturnTo = null;
        // With no save, or a save with no scene, the player goes to the start menu instead.
        if (back == null || string.IsNullOrEmpty(back.scene)) { SceneManager.LoadScene("StartMenu"); return; }
        // The save, with where he stood, is restored before its scene loads.
        LoadPrompt.Restore(back, keepPose: true);
        Debug.Log($"[CLASSROOM] back to {back.scene}");
        SceneManager.LoadScene(back.scene);
    }

    /// <summary>
    /// This is one spirit: Model picks its body, Key is its lesson menu shortcut, and Host and M
    /// are set when it appears.
    /// </summary>
    private sealed class Teacher
    {
        public string Name;
        public string Model;
        public string Chapter;
        public KeyCode Key;
        public float Pitch;
        public string[] Lines;
        public Vector3 Seat;
        public AnimatedModel M;
        public GameObject Host;
    }

    /// <summary>
    /// This list holds only the spirits, in seating and menu order; the Jin is kept apart in _jin.
    /// </summary>
    private readonly List<Teacher> _spirits = [];
    /// <summary>
    /// This cache is static, so clips outlive the scene and the reverb is worked out once per name.
    /// A missing clip is stored as null, so it is not looked up again but warns on every use.
    /// Voices and sound effects share this cache, keyed by bare name.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> _clips = [];

    /// <summary>The toyol's opening line, spoken when it greets the child.</summary>
    private const string TOYOL_LINE =
        "So! You have come for the tuition, have you? I am the toyol. Westerners name me as an Imp! "
        + "Imp? What's so special about them, ah? I am more special. I am a greedy, thieving, mischief-making "
        + "ghost from Malay folklore. No doubt we'll meet again. But for now, pick up that bag of gold as payment for your lessons. "
        + "Nothing is free lah, are you aware? Not that you deserve them! Humph!";

    private Teacher _greeter;
    private GameObject _bag;
    private AudioSource _bagCall;
    private bool _bagLeft;
    private bool _awaitingGold;
    /// <summary>
    /// The Jin's sitting lift: seated, he is raised this far so the pose rests on the seat.
    /// </summary>
    private const float JIN_SIT_LIFT = 0.3f;

    private Teacher _penunggu;
    private Teacher _jin;
    private AccessibleMenu _menu;
    private Coroutine _lesson;
    private Teacher _speaking;
    private bool _seated;
    private bool _leaving;
    private bool _choosingControls;
    private float _nextFidget;

    /// <summary>
    /// This is the object playing the current recorded voice, if any; StopVoice destroys it.
    /// </summary>
    private GameObject _voice;

    private void Start()
    {
        BuildChamber();
        BuildTeachers();
        // An eerie ambience around the child.
        Audio.EvilAmbience.AttachClassroom(transform, ChildSeat + new Vector3(0, 1.9f, -2.2f));
        _menu = gameObject.AddComponent<AccessibleMenu>();
        // Cancelled goes straight to Dismiss, so backing out of any menu here leaves the class.
        _menu.Chosen += OnChosen;
        _menu.Cancelled += Dismiss;
        // This is true from the very start, not only once the controls menu opens. During the
        // greeting, Update watches only Escape and the bag's arrow key, a chosen item is read as a
        // control, and Dismiss leaves at once without the Jin's farewell.
        _choosingControls = true;
        // With -aironly the greeting never runs: no teacher, bag or menu appears, and only Escape
        // does anything.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-aironly") < 0) StartCoroutine(Greeting());
    }

    /// <summary>Standing in the chamber already, the child is not yet seated: they are greeted
    /// by a toyol and must take the bag of gold it leaves behind. Only then does the Jin
    /// appear.</summary>
    private IEnumerator Greeting()
    {
        yield return new WaitForSeconds(0.6f);
        Speech.Say("A mysterious chamber somewhere.");

        // The Jin is not here yet: shown only when called (-showjin), for review.
        Appear(_jin, smoke: false);
        _jin.Host.SetActive(false);
        var cmd = System.Environment.GetCommandLineArgs();
        if (System.Array.IndexOf(cmd, "-showjin") >= 0) { _jin.Host.SetActive(true); SeatJin(); }
        var ci = System.Array.IndexOf(cmd, "-classprop");
        // The value must follow the flag. Any word other than pad, joystick or mouse shows the
        // keyboard.
        if (ci >= 0 && ci + 1 < cmd.Length)
        {
            var which = cmd[ci + 1] switch { "pad" => Controls.GameController, "joystick" => Controls.Joystick,
                                             "mouse" => Controls.Mouse, _ => Controls.Keyboard };
            ShowControlProp(which);
        }
        yield return new WaitForSeconds(2.4f);

        _greeter = new Teacher { Name = "A toyol", Model = "Toyol", Pitch = 1.35f,
            Seat = ChildSeat + new Vector3(1.5f, 0, 0.8f) };
        Appear(_greeter, smoke: true);
        yield return new WaitForSeconds(0.5f);
        yield return Recorded(_greeter, "Toyol_Opening", TOYOL_LINE);

        // Then a bag of gold lands left or right of the child, and calls until the child
        // takes it.
        _bagLeft = UnityEngine.Random.value < 0.5f;
        var side = ChildSeat + new Vector3(_bagLeft ? -2.2f : 2.2f, 0, 1.1f);
        _bag = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _bag.name = "Tuition_Bag_Of_Gold";
        _bag.transform.position = side + Vector3.up * 0.15f;
        _bag.transform.localScale = new Vector3(0.35f, 0.3f, 0.35f);
        _bag.GetComponent<MeshRenderer>().material.color = new Color(0.95f, 0.78f, 0.22f);
        var goldClip = Resources.Load<AudioClip>("Audio/SFX/Locaters/Gold_Bag_Locater");
        // Without the locater clip the bag stays silent and _bagCall stays null, but the arrow key
        // can still take it.
        if (goldClip != null)
        {
            _bagCall = _bag.AddComponent<AudioSource>();
            _bagCall.clip = goldClip;
            _bagCall.loop = true;
            _bagCall.spatialBlend = 1f;
            _bagCall.rolloffMode = AudioRolloffMode.Logarithmic;
            _bagCall.minDistance = 1.5f;
            _bagCall.maxDistance = 20f;
            _bagCall.dopplerLevel = 0;
            _bagCall.spatialize = true;
            _bagCall.spatializePostEffects = false;
            var bagBound = _bag.AddComponent<Audio.BoundAudioSource>();
            bagBound.Bus = "SFX"; bagBound.SetBaseline(0.8f);
            _bagCall.volume = 0.8f;
            Audio.SpatialSource.Ensure(_bagCall);
            _bagCall.Play();
        }
        Debug.Log($"[CLASSROOM] tuition bag on the {(_bagLeft ? "left" : "right")}");
        // This is set only after _bag exists, because TakeBag reads the bag's position.
        _awaitingGold = true;
        // testing: -autobag takes the bag.
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autobag") >= 0)
        {
            yield return new WaitForSeconds(2f);
            // The flag is checked again because the player may have taken the bag during the two
            // seconds.
            if (_awaitingGold) TakeBag();
        }
    }

    private void TakeBag()
    {
        // The flag is cleared first so that a second key press cannot take the bag twice.
        _awaitingGold = false;
        var pick = Resources.Load<AudioClip>("Audio/Cues/Gold_Taken");
        if (pick != null) AudioSource.PlayClipAtPoint(pick, _bag.transform.position, 0.9f);
        if (_bagCall != null) _bagCall.Stop();
        Speech.Say("You have picked up a bag of gold.");
        Debug.Log("[CLASSROOM] tuition bag taken");
        StartCoroutine(FlingBag());
    }

    /// <summary>Once the gold is picked up, the bag flies to the toyol, which shakes it hard
    /// so the coins ring, and catches it. Then the Jin appears.</summary>
    private IEnumerator FlingBag()
    {
        // From here this coroutine alone holds the bag; _bag is emptied.
        var bag = _bag; _bag = null;
        var from = bag.transform.position;
        // If the toyol is gone, the bag simply rises 0.75 above where it lay.
        var to = (_greeter?.Host != null ? _greeter.Host.transform.position : from) + Vector3.up * 0.75f;
        // Throw: a fast arc to the toyol.
        var t = 0f;
        while (t < 1f)
        {
            bag.transform.position = Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.9f;
            yield return null;
            // t grows after each frame is drawn, so the arc starts at the bag's spot. The throw
            // lasts 0.45 s and peaks 0.9 above the straight line at t = 0.5. The end point is
            // never drawn here: the shake's first frame snaps the bag to `to`.
            t += Time.deltaTime / 0.45f;
        }
        // The toyol shakes it so the coins ring.
        var caught = Resources.Load<AudioClip>("Audio/Cues/Gold_Taken");
        if (caught != null) AudioSource.PlayClipAtPoint(caught, to, 0.7f);
        // There is one ring on the catch, then four shakes of 0.24 s each, about 1 s in all, with
        // the volume alternating between 0.55 and 0.65.
        for (var i = 0; i < 4; i++)
        {
            if (caught != null) AudioSource.PlayClipAtPoint(caught, to, 0.55f + 0.1f * (i % 2));
            t = 0f;
            while (t < 1f)
            {
                // Each shake is a full sideways swing of 0.05 and a hop of up to 0.16.
                bag.transform.position = to + new Vector3(0.05f * Mathf.Sin(t * Mathf.PI * 2), 0.16f * Mathf.Sin(t * Mathf.PI), 0);
                yield return null;
                t += Time.deltaTime / 0.24f;
            }
        }
        Debug.Log("[CLASSROOM] the toyol shakes the gold coins");
        Destroy(bag); // caught: gone from sight
        Debug.Log("[CLASSROOM] the bag is flung to the toyol, who catches it");
        StartCoroutine(AfterBag());
    }

    /// <summary>The Jin appears in his seat, and the toyol is thrown out.</summary>
    private IEnumerator AfterBag()
    {
        yield return new WaitForSeconds(1.8f);
        _jin.Host.SetActive(true);
        SeatJin();
        SmokePuff.At(_jin.Seat + Vector3.up, new Color(0.3f, 0.28f, 0.35f));
        Sound("Seat_Jin_", takes: 4, JinSeat, 0.6f, 0.7f);
        yield return new WaitForSeconds(0.7f);
        // The toyol speaks only after the Jin is seated and heard, and he is thrown out before the
        // Jin answers. The controls menu opens last.
        yield return Line(_greeter, "OO! the mafia boss is here");
        yield return ThrowOut(_greeter);
        yield return new WaitForSeconds(0.5f);
        yield return Line(_jin, "small little nuisance");
        OpenControls();
    }

    /// <summary>The toyol is kicked out of the room: his last shout, then he is hurled away
    /// and is gone.</summary>
    private IEnumerator ThrowOut(Teacher t)
    {
        // There is nothing to throw if the toyol was never built or is already gone.
        if (t?.Host == null) yield break;
        var shout = Resources.Load<AudioClip>("Audio/Enemies/Toyol/Toyol_Last_Shout");
        var tr = t.Host.transform;
        var from = tr.position;
        var to = from + new Vector3(3.5f, 2.5f, -4f);
        if (shout != null) AudioSource.PlayClipAtPoint(shout, from, 1f);
        // The flight lasts about 0.7 s, arches up to 1.2 above the straight path, and spins at 900
        // degrees a second, roughly 630 degrees in all.
        for (var p = 0f; p < 1f; p += Time.deltaTime / 0.7f)
        {
            // The throw stops if the body is destroyed mid-flight.
            if (tr == null) yield break;
            tr.position = Vector3.Lerp(from, to, p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 1.2f;
            tr.Rotate(0, 0, 900f * Time.deltaTime); // spinning away
            yield return null;
        }
        SmokePuff.At(to, new Color(0.55f, 0.55f, 0.6f));
        // Host is emptied so that later checks on it see the toyol gone.
        Object.Destroy(t.Host); t.Host = null;
        Debug.Log("[CLASSROOM] the toyol is thrown out");
    }

    private void OpenControls()
    {
        _choosingControls = true;
        // Each visit to this menu starts from keyboard.
        Taught = Controls.Keyboard; // the default, until told otherwise
        var items = new List<AccessibleMenu.Item>
        {
            AccessibleMenu.Item.Make("ctl_keyboard", "Keyboard", KeyCode.K),
            AccessibleMenu.Item.Make("ctl_pad", "Game controller", KeyCode.G),
            AccessibleMenu.Item.Make("ctl_joystick", "Joystick or other controller", KeyCode.J),
            AccessibleMenu.Item.Make("ctl_mouse", "Mouse and keyboard", KeyCode.M),
        };
        _menu.Configure("Which controls shall the lessons teach?", "Keyboard is the default", items);
        _menu.Open();
    }

    private void ControlsChosen(string id)
    {
        // From here the greeting branch of Update no longer reads Escape or the arrows. With
        // _seated false, Update ignores all input until Arrive has seated everyone.
        _choosingControls = false;
        _seated = false;
        // Any id not listed falls back to keyboard.
        Taught = id switch { "ctl_pad" => Controls.GameController, "ctl_joystick" => Controls.Joystick,
                             "ctl_mouse" => Controls.Mouse, _ => Controls.Keyboard };
        ShowControlProp(Taught);
        Debug.Log($"[CLASSROOM] controls taught: {Taught}");
        StartCoroutine(Arrive());
    }

    // -- The chamber: stone walls, bone desk and chairs, lit by lamps --

    private void BuildChamber()
    {
        var root = new GameObject("Chamber").transform;
        var stone = new Color(0.16f, 0.14f, 0.13f);
        // The floor, ceiling and four walls enclose a room 22 wide and 20 deep, centred on z = 3,
        // with walls at z 12.5 and -6.5 and at x ±10.8.
        Block(root, new Vector3(0, -0.05f, 3), new Vector3(22, 0.1f, 20), stone * 0.8f);
        Block(root, new Vector3(0, 6, 3), new Vector3(22, 0.4f, 20), stone * 0.5f);
        Block(root, new Vector3(0, 3, 12.5f), new Vector3(22, 6.5f, 0.6f), stone);
        Block(root, new Vector3(0, 3, -6.5f), new Vector3(22, 6.5f, 0.6f), stone);
        Block(root, new Vector3(10.8f, 3, 3), new Vector3(0.6f, 6.5f, 20), stone);
        Block(root, new Vector3(-10.8f, 3, 3), new Vector3(0.6f, 6.5f, 20), stone);
        // The seed is fixed, so the rocks fall the same way on every visit.
        var rng = new System.Random(7);
        for (var i = 0; i < 26; i++)
        {
            var a = i / 26f * Mathf.PI * 2;
            // This places 26 rocks on an ellipse 9.6 by 8.6 around z = 3, at heights from 0 to 4.
            var at = new Vector3(Mathf.Cos(a) * 9.6f, (float)rng.NextDouble() * 4f + 0f, 3 + Mathf.Sin(a) * 8.6f);
            Block(root, at, new Vector3(1f + (float)rng.NextDouble() * 1.5f,
                1f + (float)rng.NextDouble() * 2.5f, 1f + (float)rng.NextDouble()),
                stone * (0.7f + (float)rng.NextDouble() * 0.5f));
        }
        BoneDesk(root, Desk);
        // The Jin's chair: a grim seat of bones, facing the child.
        BoneChair(root, JinSeat, -1, 0.75f, 1.05f, 0.9f, 1.9f, new Color(0.36f, 0.33f, 0.29f), grim: true);
        // The child's chair: a plain little chair of their own, facing the Jin.
        BoneChair(root, ChildSeat, 1, 0.48f, 0.55f, 0.5f, 0.95f, new Color(0.88f, 0.84f, 0.72f), grim: false);
        BuildControlProps(root);
        // Chamber lamps.
        Lamp(new Vector3(0, 3.2f, 4.6f), new Color(1f, 0.62f, 0.32f), 2.2f, 11f);
        Lamp(ChildSeat + new Vector3(0, 2.4f, -0.8f), new Color(0.55f, 0.6f, 1f), 0.6f, 6f);
        var cam = Camera.main;
        if (cam != null)
        {
            // The camera sits at the child's head, the same point the ambience is attached to in
            // Start.
            cam.transform.position = ChildSeat + new Vector3(0, 1.9f, -2.2f);
            // The camera aims just past the desk at z 5.1, toward the Jin's chair.
            cam.transform.rotation = Quaternion.LookRotation(new Vector3(0, 1.15f, 5.3f) - cam.transform.position);
            cam.fieldOfView = 62f;
        }
    }

    private static void Block(Transform parent, Vector3 at, Vector3 size, Color c)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.transform.SetParent(parent, worldPositionStays: false);
        go.transform.localPosition = at; go.transform.localScale = size;
        // The primitives lose their colliders: the chamber is only seen, and nothing in it blocks.
        Object.Destroy(go.GetComponent<Collider>());
        go.GetComponent<MeshRenderer>().material.color = c;
    }

    /// <summary>A model prop, scaled to the given height (zUp for models lying along z).</summary>
    private static void Prop(string model, Transform parent, Vector3 at,
                             float yaw, float height, Color tint, bool zUp = false)
    {
        var size = Models.Size(model);
        var span = zUp ? size.z : size.y;
        var k = span > 0.01f ? height / span : 1f;
        var go = Models.Spawn(model, parent, at, yaw, k, tint);
        if (go == null) { Debug.LogWarning($"[CLASSROOM] no model {model}"); return; }
        if (zUp) go.transform.localRotation = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(-90f, 0, 0);
        Debug.Log($"[CLASSROOM] {model} size {size} scaled {k:0.00}");
    }

    /// <summary>Places and aims the Jin at the head of the class, in his chair: sitting if
    /// the model has a sitting pose, or standing at it otherwise.</summary>
    private void SeatJin()
    {
        if (_jin?.Host == null) return;
        // He faces -z, toward the child's chair at z 2.8.
        _jin.Host.transform.rotation = Quaternion.LookRotation(Vector3.back); // facing the child
        var sat = _jin.M != null && _jin.M.Has("Sitting_Idle_Loop");
        // Sitting lifts him 0.3 so the pose rests on the seat; standing leaves him at floor level.
        _jin.Host.transform.position = JinSeat + (sat ? Vector3.up * JIN_SIT_LIFT : Vector3.zero);
        _jin.M?.Play(sat ? "Sitting_Idle_Loop" : "Idle_Loop", 0.2f, 0.8f);
        Debug.Log($"[CLASSROOM] the Jin {(sat ? "sits" : "stands at his chair (no sitting pose)")}, facing the child");
    }

    private readonly Dictionary<Controls, GameObject> _controlProps = [];

    /// <summary>Shows the chosen control on the stand; all four stand ready, only that one
    /// visible.</summary>
    private void ShowControlProp(Controls c)
    {
        // Every registered prop is switched, so exactly one is visible. Before BuildControlProps
        // has run there is nothing to switch.
        foreach (var (k, v) in _controlProps) v.SetActive(k == c);
        Debug.Log($"[CLASSROOM] prop shown: {c}");
    }

    /// <summary>A bone stand in front of the child's chair holding four control props -
    /// keyboard, game controller, joystick, mouse and keyboard - one shown at a time.</summary>
    private void BuildControlProps(Transform root)
    {
        var bone = new Color(0.8f, 0.76f, 0.66f);
        var stand = new GameObject("PupilStand").transform;
        stand.SetParent(root, false);
        stand.localPosition = ChildSeat + new Vector3(0f, 0f, 0.85f);
        // The stand is a bone trestle with a dark top.
        foreach (var xp in new[] { -1f, 1f })
            foreach (var zp in new[] { -1f, 1f })
                Bone(stand, new Vector3(xp * 0.42f, 0.04f, zp * 0.2f), new Vector3(xp * 0.42f, 0.69f, zp * 0.2f), 0.025f, bone);
        // The legs reach 0.69 and this 0.03 top is centred at 0.705, so its upper face is at 0.72,
        // where each Holder places its prop.
        Shape(PrimitiveType.Cube, stand, new Vector3(0, 0.705f, 0), new Vector3(0.92f, 0.03f, 0.48f), Quaternion.identity, new Color(0.12f, 0.1f, 0.09f));
        var dark = new Color(0.07f, 0.07f, 0.08f);
        var key = new Color(0.82f, 0.8f, 0.74f);

        Transform Holder(Controls w)
        {
            var h = new GameObject("Prop_" + w).transform;
            h.SetParent(stand, false);
            h.localPosition = new Vector3(0f, 0.72f, 0f);
            // There must be one holder per control. A second call would replace the entry, and the
            // first holder would no longer be switched.
            _controlProps[w] = h.gameObject;
            return h;
        }
        // A keyboard viewed from above: wide black plate, pale keys in rows.
        void Keyboard(Transform h, float x0)
        {
            Shape(PrimitiveType.Cube, h, new Vector3(x0, 0.015f, 0), new Vector3(0.5f, 0.03f, 0.2f), Quaternion.identity, dark);
            // Twelve keys sit 0.04 apart from x0 - 0.22 to x0 + 0.22, inside the 0.5 plate. The
            // four rows run from z 0.066 to -0.066, with the space bar below at -0.085.
            for (var row = 0; row < 4; row++)
                for (var k = 0; k < 12; k++)
                    Shape(PrimitiveType.Cube, h, new Vector3(x0 - 0.22f + k * 0.04f, 0.036f, 0.066f - row * 0.044f),
                          new Vector3(0.03f, 0.012f, 0.032f), Quaternion.identity, key);
            Shape(PrimitiveType.Cube, h, new Vector3(x0, 0.036f, -0.085f), new Vector3(0.2f, 0.012f, 0.026f), Quaternion.identity, key); // space bar
        }
        // Game controller (pad): dark wide body, two grips, two sticks, a d-pad and four buttons.
        var red = new Color(0.75f, 0.12f, 0.1f);
        Keyboard(Holder(Controls.Keyboard), 0f);
        var pad = Holder(Controls.GameController);
        Shape(PrimitiveType.Cube, pad, new Vector3(0, 0.035f, 0), new Vector3(0.26f, 0.05f, 0.12f), Quaternion.identity, dark);
        foreach (var sx in new[] { -1f, 1f })
        {
            Shape(PrimitiveType.Sphere, pad, new Vector3(sx * 0.15f, 0.035f, -0.03f), new Vector3(0.13f, 0.07f, 0.17f), Quaternion.identity, dark);
            Shape(PrimitiveType.Cylinder, pad, new Vector3(sx * 0.06f, 0.075f, -0.02f), new Vector3(0.035f, 0.015f, 0.035f), Quaternion.identity, key);
        }
        Shape(PrimitiveType.Cube, pad, new Vector3(-0.13f, 0.066f, 0.02f), new Vector3(0.06f, 0.012f, 0.02f), Quaternion.identity, key); // d-pad
        Shape(PrimitiveType.Cube, pad, new Vector3(-0.13f, 0.066f, 0.02f), new Vector3(0.02f, 0.012f, 0.06f), Quaternion.identity, key);
        // Buttons i = 0 and 1 sit left and right, 2 and 3 near and far; only i = 0 is red.
        for (var i = 0; i < 4; i++)
            Shape(PrimitiveType.Sphere, pad,
                  new Vector3(0.13f + (i == 1 ? 0.025f : i == 0 ? -0.025f : 0f),
                              0.068f, 0.02f + (i == 3 ? 0.025f : i == 2 ? -0.025f : 0f)),
                  Vector3.one * 0.022f, Quaternion.identity, i == 0 ? red : key);
        // Joystick: a square base with a lever, a round top and a button.
        var joy = Holder(Controls.Joystick);
        Shape(PrimitiveType.Cube, joy, new Vector3(0, 0.025f, 0), new Vector3(0.24f, 0.05f, 0.24f), Quaternion.identity, dark);
        Shape(PrimitiveType.Cylinder, joy, new Vector3(0, 0.15f, 0), new Vector3(0.03f, 0.1f, 0.03f), Quaternion.Euler(-8f, 0, 6f), key);
        Shape(PrimitiveType.Sphere, joy, new Vector3(0.012f, 0.26f, -0.015f), Vector3.one * 0.07f, Quaternion.identity, red);
        Shape(PrimitiveType.Cylinder, joy, new Vector3(-0.08f, 0.055f, -0.08f), new Vector3(0.04f, 0.008f, 0.04f), Quaternion.identity, red);
        // Mouse + keyboard: a keyboard with a mouse beside it - the PC setup.
        var pckb = Holder(Controls.Mouse);
        // The keyboard is shifted left so that it spans -0.38 to 0.12 and leaves room for the
        // mouse at 0.3.
        Keyboard(pckb, -0.13f);
        Shape(PrimitiveType.Sphere, pckb, new Vector3(0.3f, 0.02f, 0), new Vector3(0.075f, 0.045f, 0.12f), Quaternion.identity, key);
        Shape(PrimitiveType.Cube, pckb, new Vector3(0.3f, 0.04f, 0.03f), new Vector3(0.004f, 0.01f, 0.05f), Quaternion.identity, dark); // the scroll wheel

        // The keyboard stays shown until a choice or -classprop says otherwise.
        ShowControlProp(Controls.Keyboard);
    }

    private static void Shape(PrimitiveType type, Transform parent, Vector3 at, Vector3 size, Quaternion rot, Color c)
    {
        var go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at; go.transform.localRotation = rot; go.transform.localScale = size;
        Object.Destroy(go.GetComponent<Collider>());
        go.GetComponent<MeshRenderer>().material.color = c;
    }

    private static void Bone(Transform parent, Vector3 a, Vector3 b, float r, Color c)
    {
        var d = b - a;
        var len = d.magnitude;
        // A bone this short has no direction, so nothing is drawn.
        if (len < 0.001f) return;
        // Unity's cylinder is 2 units tall and 1 wide. A y scale of half the length and an xz
        // scale of 2r give a shaft from a to b with radius r. Example: a bone 0.8 long has a y
        // scale of 0.4.
        Shape(PrimitiveType.Cylinder, parent, (a + b) * 0.5f, new Vector3(r * 2, len * 0.5f, r * 2),
              Quaternion.FromToRotation(Vector3.up, d / len), c);
        // The end knobs are 3.2r across against a 2r shaft, so they are 1.6 times as wide.
        var k = r * 3.2f;
        Shape(PrimitiveType.Sphere, parent, a, Vector3.one * k, Quaternion.identity, c);
        Shape(PrimitiveType.Sphere, parent, b, Vector3.one * k, Quaternion.identity, c);
    }

    /// <summary>
    /// f is the facing direction along z; the jaw and eyes are pushed that way.
    /// </summary>
    private static void Skull(Transform parent, Vector3 at, float s, float f, Color c)
    {
        var dark = new Color(0.03f, 0.03f, 0.03f);
        Shape(PrimitiveType.Sphere, parent, at, new Vector3(s, s * 1.05f, s * 1.1f), Quaternion.identity, c);
        Shape(PrimitiveType.Cube, parent, at + new Vector3(0, -0.42f * s, f * 0.2f * s), new Vector3(0.55f * s, 0.34f * s, 0.5f * s), Quaternion.identity, c * 0.9f);
        Shape(PrimitiveType.Sphere, parent, at + new Vector3(-0.2f * s, 0.03f * s, f * 0.45f * s), Vector3.one * (0.27f * s), Quaternion.identity, dark);
        Shape(PrimitiveType.Sphere, parent, at + new Vector3(0.2f * s, 0.03f * s, f * 0.45f * s), Vector3.one * (0.27f * s), Quaternion.identity, dark);
    }

    /// <summary>A table of bones with a dark top and a skull at its edge; on it an opened
    /// rib-cage on one side, and on the other a stack of tissue slabs with a small skull and
    /// a loose bone.</summary>
    private static void BoneDesk(Transform root, Vector3 at)
    {
        var desk = new GameObject("BoneDesk").transform;
        desk.SetParent(root, false);
        desk.localPosition = at;
        var bone = new Color(0.62f, 0.58f, 0.5f);

        // The slats lie at 0.91 with radius 0.032 and reach 0.942, so items set at 0.945 rest just
        // on top of them.
        const float top = 0.945f;                 // the rib plate's height on the table
        Color cart = new(0.7f, 0.64f, 0.46f), cut = new(0.8f, 0.76f, 0.66f);

        // ---- The table frame: four bone legs, rails along the top, ----
        // a bone shelf low down. 2.4m x 1m, 0.86m high.
        foreach (var dx in new[] { -1f, 1f })
            foreach (var dz in new[] { -1f, 1f })
                Bone(desk, new Vector3(dx * 1.12f, 0.05f, dz * 0.44f),
                           new Vector3(dx * 1.12f, 0.85f, dz * 0.44f), 0.06f, bone * 0.9f);
        Bone(desk, new Vector3(-1.20f, 0.9f, -0.5f), new Vector3(1.20f, 0.9f, -0.5f), 0.045f, bone);
        Bone(desk, new Vector3(-1.20f, 0.9f,  0.5f), new Vector3(1.20f, 0.9f,  0.5f), 0.045f, bone);
        Shape(PrimitiveType.Cube, desk, new Vector3(0, 0.86f, 0), new Vector3(2.4f, 0.03f, 1.0f), Quaternion.identity, new Color(0.1f, 0.09f, 0.08f)); // dark wood top
        // i runs to 12 inclusive, giving 13 slats from -1.1 to 1.1, about 0.183 apart.
        for (var i = 0; i <= 12; i++)             // bone slats across the top
        {
            var x = -1.1f + i * 2.2f / 12f;
            Bone(desk, new Vector3(x, 0.91f, -0.5f), new Vector3(x, 0.91f, 0.5f), 0.032f, bone * (i % 2 == 0 ? 1f : 0.92f));
        }
        Bone(desk, new Vector3(-1.1f, 0.3f, 0), new Vector3(1.1f, 0.3f, 0), 0.04f, bone * 0.85f); // lower shelf

        // ---- A skull at the table's edge ----
        Skull(desk, new Vector3(0f, 0.66f, -0.55f), 0.3f, -1, bone);

        // ---- An opened rib-cage on the left (-x), tissue slabs on the right ----
        // Seven ribs each side of a bone sternum.

        var grimRack = new Vector3(-0.72f, top, 0.05f);
        Bone(desk, grimRack + new Vector3(0, 0.02f, -0.24f), grimRack + new Vector3(0, 0.02f, 0.24f), 0.022f, cut); // sternum
        // Each rib runs out from the sternum, rises and curls back in.
        for (var r = 0; r < 7; r++)                       // seven ribs, head to tail
        {
            // z runs from -0.21 to 0.21 in steps of 0.07, inside the sternum's ±0.24.
            var z0 = -0.21f + r * 0.07f;
            // The bend is 0.15 at both ends and up to 0.18 at the middle rib (r = 3).
            var bend = 0.15f + 0.03f * Mathf.Sin(r / 6f * Mathf.PI);   // wider in the middle
            foreach (var side in new[] { -1f, 1f })
            {
                var sp = grimRack + new Vector3(0, 0.02f, z0);        // at the sternum
                var hang = grimRack + new Vector3(side * bend, 0.05f, z0);
                var arc = grimRack + new Vector3(side * (bend + 0.03f), 0.2f, z0);
                var end = grimRack + new Vector3(side * (bend - 0.04f), 0.3f, z0);
                Bone(desk, sp, hang, 0.012f, cut);        // cartilage from the sternum
                Bone(desk, hang, arc, 0.012f, cut);
                Bone(desk, arc, end, 0.011f, cut * 0.9f);
            }
        }
        for (var row = 0; row < 4; row++)                 // tissue layers between the halves
            Shape(PrimitiveType.Cube, desk,
                  grimRack + new Vector3(0.01f * row, 0.05f + 0.012f * row, 0),
                  new Vector3(0.24f, 0.008f, 0.34f), Quaternion.Euler(0, -6f + row * 5f, 0), cart * (0.85f + 0.05f * row));
        // A stack of tissue slabs on the right.
        var cutRack = new Vector3(0.74f, top, 0f);
        for (var r = 0; r < 5; r++)
        {
            Shape(PrimitiveType.Cube, desk,
                  cutRack + new Vector3(0, 0.006f + 0.01f * r, 0), new Vector3(0.24f, 0.008f, 0.32f),
                  Quaternion.Euler(0, 4f - r * 3f, 0), cart * (0.85f + 0.04f * r));
        }
        // A small skull on the slabs...
        Skull(desk, cutRack + new Vector3(-0.03f, 0.13f, 0.03f), 0.15f, -1, cut);
        // ...and a loose bone beside it.
        Bone(desk, cutRack + new Vector3(0.02f, 0.075f, -0.1f), cutRack + new Vector3(0.1f, 0.075f, -0.04f), 0.016f, cut * 0.9f);
    }

    /// <summary>A bone chair. The tutor's is grim: thicker, leaning bones, a high uneven
    /// back, arms, and a horned skull on top. `f` is the direction of the chair's front
    /// (-1 faces the child, 1 the Jin).</summary>
    private static void BoneChair(Transform root, Vector3 at, float f, float seat,
                                  float w, float d, float back, Color bone, bool grim)
    {
        var ch = new GameObject(grim ? "TutorChair" : "PupilChair").transform;
        ch.SetParent(root, false); ch.localPosition = at;
        // Every Lean() and NextDouble call draws from this one sequence, so adding or moving one
        // changes every later lean and back height. The pupil's chair draws nothing.
        var rng = new System.Random(grim ? 13 : 5);            // random-leaning, but fixed once made
        float Lean() => grim ? ((float)rng.NextDouble() - 0.5f) * 0.12f : 0f;

        var hw = w * 0.5f; var hd = d * 0.5f;
        var post = grim ? 0.05f : 0.028f;                       // the tutor's legs are thicker
        // `front` lies opposite f and carries the backrest; backZ is the edge the sitter faces.
        // For the Jin (f = -1) the back stands at +z and the seat faces the child.
        var front = -f * hd; var backZ = f * hd;
        // Four legs from floor to seat; two of them lean a little on the tutor's chair.
        Bone(ch, new Vector3(-hw, 0.04f, backZ), new Vector3(-hw + Lean(), seat, backZ), post, bone);
        Bone(ch, new Vector3(hw, 0.04f, backZ), new Vector3(hw + Lean(), seat, backZ), post, bone);
        Bone(ch, new Vector3(-hw, 0.04f, front), new Vector3(-hw, seat, front), post, bone);
        Bone(ch, new Vector3(hw, 0.04f, front), new Vector3(hw, seat, front), post, bone);
        // Rails joining them, at seat level.
        Bone(ch, new Vector3(-hw, seat, backZ), new Vector3(hw, seat, backZ), post * 0.8f, bone);
        Bone(ch, new Vector3(-hw, seat, front), new Vector3(hw, seat, front), post * 0.8f, bone);
        // The seat: bones laid across it, more of them on the tutor's chair.
        int ribs, arches;
        if (grim)
        {
            ribs = 7;
            for (var i = 0; i < ribs; i++)
            {
                // Each rib is centred on an equal strip. On the tutor's chair (w 1.05, 7 ribs)
                // they are 0.15 apart, the first at -0.45.
                var x = -hw + w * (i + 0.5f) / ribs;
                Bone(ch, new Vector3(x, seat + 0.01f, front), new Vector3(x + Lean() * 0.5f, seat + 0.01f, backZ),
                     post * 0.7f, bone * (i % 2 == 0 ? 1f : 0.9f));
            }
            arches = 5;
        }
        else
        {
            ribs = 5;
            for (var i = 0; i < ribs; i++)
            {
                var x = -hw + w * (i + 0.5f) / ribs;
                Bone(ch, new Vector3(x, seat + 0.01f, front), new Vector3(x + Lean() * 0.5f, seat + 0.01f, backZ),
                     post * 0.7f, bone * (i % 2 == 0 ? 1f : 0.9f));
            }
            arches = 3;
        }
        // The back: upright bars, uneven on the tutor's chair.
        for (var i = 0; i < arches; i++)
        {
            // Dividing by arches - 1 spaces the bars from -hw to hw inclusive, so arches must be
            // at least 2.
            var x = -hw + w * i / (arches - 1);
            // On the tutor's chair the middle bar (i = 2 of 5) is tallest, and each step outward
            // drops it by 0.12. The draw adds up to 0.3.
            var top = grim ? back - 0.35f + (float)rng.NextDouble() * 0.3f - Mathf.Abs(i - 2) * 0.12f : back - 0.06f;
            Bone(ch, new Vector3(x, seat, front), new Vector3(x + Lean(), top, front - f * (grim ? 0.08f : 0.03f)),
                 post * 0.8f, bone * (grim && i % 2 == 1 ? 0.8f : 1f));
        }
        if (grim)
        {
            // A sloping cross-bar across the uprights.
            var r = hw + 0.05f;
            // The bar climbs from 50 to 55 per cent of the back's height above the seat. On the
            // tutor's chair that is 1.325 at +x and 1.3825 at -x.
            Bone(ch, new Vector3(-r, seat + (back - seat) * 0.55f, front - f * 0.05f),
                 new Vector3(r, seat + (back - seat) * 0.5f, front - f * 0.05f), post * 0.7f, bone * 0.85f);
            // Two bone arms at the sides, and a horned skull on top of the back.
            foreach (var x in new[] { -1f, 1f })
            {
                Bone(ch, new Vector3(x * hw, seat, backZ), new Vector3(x * hw, seat + 0.32f, backZ), post * 0.7f, bone);
                Bone(ch, new Vector3(x * hw, seat + 0.32f, backZ), new Vector3(x * hw, seat + 0.36f, front), post * 0.8f, bone * 0.9f);
            }
            var hang = new Vector3(0f, back + 0.02f, front - f * 0.08f);
            // The skull faces the same way as the chair.
            Skull(ch, hang, 0.34f, f, bone * 1.1f);
            Bone(ch, hang + new Vector3(-0.14f, 0.1f, 0f), hang + new Vector3(-0.42f, 0.34f, 0f), 0.03f, bone * 0.7f);
            Bone(ch, hang + new Vector3(0.14f, 0.1f, 0f), hang + new Vector3(0.42f, 0.34f, 0f), 0.03f, bone * 0.7f);
        }
        else
        {
            Bone(ch, new Vector3(-hw, back - 0.06f, front - f * 0.03f), new Vector3(hw, back - 0.06f, front - f * 0.03f),
                 post * 0.9f, bone);
        }
    }

    private static void Lamp(Vector3 at, Color c, float intensity, float range)
    {
        var go = new GameObject("Lamp") { transform = { position = at } };
        var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.color = c; l.intensity = intensity; l.range = range;
        l.shadows = LightShadows.None;
    }

    // -- The teachers: the Jin and his spirits --

    private void BuildTeachers()
    {
        // Model is also the menu id and the key that chapters search by ("Toyol", "Pontianak"). It
        // must be unique and must not be "dismiss", "jin_last" or a three-letter id starting with
        // "ch". Key is the lesson menu shortcut and must not clash with 1 to 6, Z or X.
        _jin = Add("The Jin", "RajaJin", "The Jin: walking, finding your way, picking things up, the menus", KeyCode.J, 0.75f, JinSeat,
            "Silence! Class has begun. Every spirit in this room will teach you something... " +
            "even how to destroy them. Do not ask me why. It amuses me.",
            "Lesson one. Walking. The Up arrow carries you forward, the Down arrow takes you back. " +
            "Hold it, and you run. Run often. You will need to.",
            "Q turns you a quarter to the left, E a quarter to the right. Hold A or D to turn slowly... " +
            "and when you stop, you are told which way you face.",
            "Lost already? Press H, and you will hear where you are and what lies ahead. " +
            "Press M for the map of the place you are in. Even a mortal can follow a map.",
            "Most things are yours the moment you walk into them. Gold, food, weapons... if you can find them. " +
            "Listen for their call, and walk straight into it.",
            "W opens your weapons. C opens your supplies: eat, drink, heal. U tells you everything you carry. " +
            "Tab, your score. L, your energy. Learn them. I will not say them twice.",
            "And when we spirits talk too much... a quick tap of Ctrl on its own silences every voice. Even mine.");
        // The Jin is taken back out of _spirits, which holds only the spirits that appear, creak and get
        // a lesson menu entry.
        _spirits.Remove(_jin);
        // The spirits get default seats here; the loop at the end of this method places them.
        var pon = Add("The Pontianak", "Pontianak", "The Pontianak: how to kill her", KeyCode.P, 1.1f, default,
            "First, press W, and take the hammer and nails in your hand. One hammer, one nail. That is all you get for me.",
            "When I come, I come with claws. Hear me wail... and step away.",
            "I always sweep past you... and hang there a moment, my back to you. My nape is open. Strike then, with Space. Not before.",
            "Too early, and I am facing you. You cannot reach my nape, darling. Try again.",
            "And then... a nail in my neck, and I am gone. Why do I teach you this? Because you will be too slow.");
        var lang = Add("The Langsuir", "Langsuir", "The Langsuir: the nail, and her speed", KeyCode.L, 1f, default,
            "My sister the pontianak has told you about the hammer and the nail. How generous of her. The same works on me... more's the pity.",
            "Under my long hair there is a hole in the back of my neck. That is where the nail goes. Wait until I turn away.",
            "I am faster than she is. Much faster. Blink, and my back is turned to you no longer.");
        var raya = Add("The Hantu Raya", "HantuRaya", "The Hantu Raya: his grip and the big bottle", KeyCode.R, 0.7f, default,
            "My hands go for your throat. Once I hold you, I squeeze... one... two... three. Not pleasant.",
            "No little bottle will hold me. Only the big bottle. Press B when I lunge, or while I hold you. Into the bottle I go... and the cork goes home.",
            "Before that? The bottle's mouth is empty air to me. I slip right past it.");
        var toyols = Add("The Toyols", "Toyol", "The Toyols: the big bottle and their tricks", KeyCode.T, 1.35f, default,
            "Somewhere in the forest there's a big, big bottle. Hear it? Hooo... hooo... " +
            "Find it, and you get four hundred points. We hid it. Not very well.",
            "Got the bottle? Press B! It goes in your hand and grabs the nearest one of us. Nooooo!",
            "Hold B and press Space, and it swings straight ahead. If you aim right!",
            "Kick! Trip! Rock coming! When one of us winds up, step or jump away before it lands. " +
            "And a rock flies at the spot where you stood... so don't stand there!",
            "Nine of us in the forest. Three homes, three gangs. Catch all nine and... " +
            "you get a bonus. Fourteen hundred points. Boring!");
        var pen = Add("The Penanggal", "Penanggal", "The Penanggal: the thorns, her body and the glass", KeyCode.N, 1.05f, default,
            "Two things, ah. First, thorns. Choose the thorns with W. When my head flies at you, swing them, " +
            "and my insides get all tangled up. So painful, you know.",
            "Then I hang there, caught... and you go looking for my body. Follow the smell of vinegar.",
            "Take the broken glass in your hand and put it in my empty body. Then I can never go back inside. Never, never again!");
        var pol = Add("The Polong and her Pelesit", "Polong", "The Polong and her Pelesit: who to bottle first", KeyCode.O, 1.3f, default,
            "My pelesit goes first, always. While he guides me, your bottle is useless. Bottle him first, then try me.",
            "Me? Bottle me as I jump at you. Yes, yes. Then she's... she's all alone.",
            "Then a bottle as I lunge, and I'm back where I started. In a bottle. Again.");
        var baj = Add("The Bajang", "Bajang", "The Bajang: the bamboo tube", KeyCode.B, 1.1f, default,
            "Not a bottle for me, mortal. A bamboo tube. Hold it ready... and when I spring at you, swing. Stopper it fast. Ssssss.");
        var jem = Add("The Jembalang", "Jembalang", "The Jembalang: the offering", KeyCode.E, 0.85f, default,
            "You don't fight me. You feed me. Take the offering tray of yellow rice in your hand, with W, " +
            "and offer it to me with Space. Then I sink back into the earth, content.",
            "Forget the rice... and see what my ground does to you.");
        var pocong = Add("The Pocong", "Pocong", "The Pocong: setting him free", KeyCode.C, 0.95f, default,
            "I don't want to fight you. I only want to be free. They forgot to untie me when they buried me. " +
            "Press W, choose Bare hands, and swing at me. Untie me... Thank you.");
        var gal = Add("The Hantu Galah", "HantuGalah", "The Hantu Galah: never look up", KeyCode.G, 0.8f, default,
            "Never look up. My legs stand either side of the path. Walk between them... and down you go. " +
            "Walk round me, head low, and I let you pass.");
        // Their seats: two rows, one each side of the room.
        _spirits.Remove(_jin);
        var rows = new List<Teacher> { pon, lang, raya, toyols, pen, pol, baj, jem, pocong, gal };
        for (var i = 0; i < rows.Count; i++)
        {
            var side = i % 2 == 0 ? -1f : 1f;
            var row = i / 2;
            var z = 0.6f + row * 1.15f;
            var x = side * (4.3f + (row == 2 ? 0.5f : 0f));
            // Even indices sit on the left (-x) and odd ones on the right, in five rows 1.15 apart
            // from z 0.6 to 5.2. Row 2 (z 2.9, beside the child's chair) is set 0.5 further out,
            // so index 5 lands at (4.8, 0, 2.9).
            rows[i].Seat = new Vector3(x, 0f, z);
        }
    }

    private Teacher Add(string name, string model, string chapter, KeyCode key, float pitch,
                        Vector3 seat, params string[] lines)
    {
        var t = new Teacher { Name = name, Model = model, Chapter = chapter, Key = key, Pitch = pitch, Seat = seat, Lines = lines };
        _spirits.Add(t);
        return t;
    }

    private void Appear(Teacher t, bool smoke = true)
    {
        t.Host = new GameObject("Teacher_" + t.Model);
        t.Host.transform.position = t.Seat + (t == _jin ? Vector3.zero : Vector3.zero);
        // The Jin faces -z. Everyone else turns toward the centre line x = 0 at their own depth. A
        // seat on that line gives a zero vector, and the guard below then falls back to facing -z.
        var face = t == _jin ? ChildSeat : new Vector3(0, 0, t.Seat.z);
        face = t == _jin ? new Vector3(0, 0, -1) : face - t.Seat;
        t.Host.transform.rotation = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.back);
        // M may be null, and every use of it is null-checked.
        t.M = MalaySpirits.Build(t.Model, t.Host);
        t.M?.Play("Idle_Loop", 0.2f, 0.8f);
        if (smoke) SmokePuff.At(t.Seat + Vector3.up, new Color(0.3f, 0.28f, 0.35f));
    }

    private IEnumerator Arrive()
    {
        yield return new WaitForSeconds(0.6f);
        yield return Line(_jin, "Sit, child.");
        Sound("Seat_Child_", takes: 4, ChildSeat, 1f, 0.9f);
        yield return new WaitForSeconds(1.4f);
        foreach (var t in _spirits)
        {
            Appear(t);
            yield return new WaitForSeconds(0.35f);
            Sound("Seat_Spirit_", takes: 3, t.Seat, t.Pitch, 0.8f);
            // Ten spirits take roughly 12.5 to 18.5 s to arrive.
            yield return new WaitForSeconds(0.9f + UnityEngine.Random.value * 0.6f);
        }
        yield return new WaitForSeconds(0.8f);
        Sound("Seat_Jin_", takes: 4, JinSeat, 0.85f, 1f);
        yield return new WaitForSeconds(1.8f);

        // Fidgets and Escape-to-stop begin only now, after everyone is seated.
        _seated = true;
        _nextFidget = Time.time + 3f;
        // Lines[0] is the opening line; the Jin's own lesson skips it with Lines[1..].
        yield return Line(_jin, _jin.Lines[0]);
        OpenChapters();
    }

    private void Update()
    {
        if (_choosingControls && !_leaving)
        {
            // Escape here leaves at once. If the menu also reports a cancel, the _leaving guard in
            // Dismiss ignores the second call.
            if (Input.GetKeyDown(KeyCode.Escape)) Dismiss();
            else if (_awaitingGold && Input.GetKeyDown(_bagLeft ? KeyCode.LeftArrow : KeyCode.RightArrow))
                TakeBag();
            return;
        }
        if (!_seated || _leaving) return;

        if (Time.time >= _nextFidget)
        {
            // The next creak comes in 3.5 to 9.5 s.
            _nextFidget = Time.time + 3.5f + UnityEngine.Random.value * 6f;
            // Range's upper bound is exclusive, so any spirit can be picked. The Jin is not in _spirits,
            // so he never creaks.
            var spirit = _spirits[UnityEngine.Random.Range(0, _spirits.Count)];
            if (spirit != _speaking)                       // restless: creaking on the bone seat
                Sound("Restless_Creak_", takes: 6, spirit.Seat, spirit.Pitch * (0.9f + UnityEngine.Random.value * 0.2f), 0.55f);
        }
        // Escape breaks off a lesson in progress and returns to the lesson menu.
        if (_lesson != null && Input.GetKeyDown(KeyCode.Escape))
        {
            // StopVoice silences the recording and returns whoever was speaking to idle.
            StopCoroutine(_lesson); _lesson = null;
            StopVoice();
            Speech.SayUrgent("You stop the lesson.");
            OpenChapters();
        }
    }

    private void OpenChapters(int index = 0)
    {
        var items = new List<AccessibleMenu.Item>
        {
            AccessibleMenu.Item.Make("ch1", "Chapter 1. The Jin: navigation", KeyCode.Alpha1),
            AccessibleMenu.Item.Make("ch2", "Chapter 2. The Jin: the keys that do not fight", KeyCode.Alpha2),
            AccessibleMenu.Item.Make("ch3", "Chapter 3. The Jin: about the castle", KeyCode.Alpha3),
            AccessibleMenu.Item.Make("ch4", "Chapter 4. The toyol: the Normal Forest and fighting", KeyCode.Alpha4),
            AccessibleMenu.Item.Make("ch5", "Chapter 5. The village penunggu: the village chase", KeyCode.Alpha5),
            AccessibleMenu.Item.Make("ch6", "Chapter 6. The Pontianak: the cave", KeyCode.Alpha6),
        };
        // The spirit entries follow the six chapters in _spirits order, and their ids are their Model
        // names.
        foreach (var t in _spirits) items.Add(AccessibleMenu.Item.Make(t.Model, t.Chapter, t.Key));
        items.Add(AccessibleMenu.Item.Make("jin_last", "The Jin: the last lesson, how to beat him", KeyCode.Z));
        items.Add(AccessibleMenu.Item.Make("dismiss", "Leave the class", KeyCode.X));
        _menu.Configure("The Spirits' Class", "Choose a lesson", items);
        _menu.Open(index);
    }

    private void OnChosen(string id)
    {
        _menu.Close();
        // While the controls menu is up, every id is read as a control choice.
        if (_choosingControls) { ControlsChosen(id); return; }
        if (id == "dismiss") { Dismiss(); return; }
        if (id.Length == 3 && id.StartsWith("ch"))
        {
            // The id is "ch" plus one digit, and id[2] - '0' turns "ch4" into 4.
            _lesson = StartCoroutine(Chapter(id[2] - '0'));
            return;
        }
        if (id == "jin_last")
        {
            _lesson = StartCoroutine(Lesson(_jin, new[] { "And now... the lesson you came for. How to beat ME. Take the wand in your hand. When my lamp sings, strike it. Smash it, and I am nothing but smoke... But you will not. No one ever has." }));
            return;
        }
        var t = id == _jin.Model ? _jin : _spirits.Find(x => x.Model == id);
        if (t != null) _lesson = StartCoroutine(Lesson(t, t == _jin ? _jin.Lines[1..] : t.Lines));
    }

    private IEnumerator Lesson(Teacher t, string[] lines)
    {
        // The Jin calls on a spirit first; his own lessons start straight in.
        if (t != _jin) yield return Line(_jin, $"{t.Name}, your lesson.");
        foreach (var line in lines) yield return Line(t, line);
        // _lesson is cleared before the menu reopens, so Escape in Update no longer tries to stop
        // it.
        _lesson = null;
        OpenChapters();
    }

    /// <summary>Plays a chapter's recorded lesson: chapters 1 to 3 by the Jin, 4 by the
    /// toyol, 5 by the village penunggu (raised beside the desk the first time), 6 by the
    /// Pontianak.</summary>
    private IEnumerator Chapter(int n)
    {
        var speaker = n <= 3 ? _jin
            : n == 4 ? _spirits.Find(x => x.Model == "Toyol")
            : n == 6 ? _spirits.Find(x => x.Model == "Pontianak")
            : null;
        if (n == 5)
        {
            // The penunggu is raised the first time chapter 5 is chosen and kept for later. It is
            // not in _spirits, so it never creaks.
            if (_penunggu == null)
            {
                _penunggu = new Teacher { Name = "The village penunggu", Model = "Penunggu",
                                          Pitch = 0.8f, Seat = Desk + new Vector3(1.9f, 0f, -0.2f) };
                _penunggu.Host = new GameObject("Teacher_Penunggu");
                _penunggu.Host.transform.position = _penunggu.Seat;
                _penunggu.Host.transform.rotation = Quaternion.LookRotation(Vector3.back);
                _penunggu.M = MalaySpirits.TreeSpirit(_penunggu.Host, false);
                _penunggu.M?.Play("Idle_Loop", 0.2f, 0.8f);
                SmokePuff.At(_penunggu.Seat + Vector3.up, new Color(0.25f, 0.33f, 0.22f)); // a green puff
            }
            speaker = _penunggu;
        }
        // If a spirit lookup above finds no match, the Jin speaks instead.
        speaker ??= _jin;
        // Chapter 1 depends on the controls chosen, for example "Chapter1_GameController"; the
        // others are "Chapter2" to "Chapter6". The same name keys both the recording and its text.
        var voice = n == 1 ? "Chapter1_" + Taught : "Chapter" + n;
        Debug.Log($"[CLASSROOM] chapter {n} begins ({voice})");
        yield return Recorded(speaker, voice, ClassroomChapters.Text[voice], chapter: true);
        Debug.Log($"[CLASSROOM] chapter {n} ends");
        _lesson = null;
        // The menu opens on the next item: after chapter 3, index 3 is chapter 4; after chapter 6,
        // it is the first spirit's lesson.
        OpenChapters(Mathf.Min(n, 6));
    }

    /// <summary>Stops a spirit's recorded voice mid-line (the player skipped it).</summary>
    private void StopVoice()
    {
        // Destroying the host stops its sound. The host may already have removed itself after its
        // clip ended.
        if (_voice != null) Object.Destroy(_voice);
        _voice = null;
        if (_speaking?.M != null) _speaking.M.Play(IdleOf(_speaking), 0.3f, 0.8f);
        _speaking = null;
    }

    /// <summary>The resting pose for a teacher: the Jin sits if he can, everyone else stands.</summary>
    private string IdleOf(Teacher t) =>
        t == _jin && t.M != null && t.M.Has("Sitting_Idle_Loop") ? "Sitting_Idle_Loop" : "Idle_Loop";

    /// <summary>Plays a teacher's recorded voice from where they stand and feeds the
    /// subtitles sentence by sentence in step with it. Voices outside the chapters get a
    /// touch of room reverberation; chapters stay dry. Without a recording the text is
    /// spoken line by line.</summary>
    private IEnumerator Recorded(Teacher t, string voice, string text, bool chapter = false)
    {
        if (!_clips.TryGetValue(voice, out var clip))
        {
            clip = Resources.Load<AudioClip>("Audio/Voice/Classroom/" + voice);
            // A touch of room reverberation, except on the chapter recitals.
            if (clip != null && !chapter) clip = Audio.ClipReverb.With(clip, 0.09f, 1.2f);
            _clips[voice] = clip;
        }
        if (clip == null)
        {
            Debug.LogWarning($"[CLASSROOM] missing voice {voice}");
            // Without a recording, the text is spoken one paragraph at a time, split on blank
            // lines.
            foreach (var line in text.Split("\n\n")) yield return Line(t, line);
            yield break;
        }

        _speaking = t;
        t.M?.Play("Idle_Talking_Loop", 0.2f, 1f);
        var host = new GameObject(voice);
        // The voice sits 0.7 above the body, or above the seat if there is no body.
        host.transform.position = (t.Host != null ? t.Host.transform.position : t.Seat) + Vector3.up * 0.7f;
        var src = host.AddComponent<AudioSource>();
        src.clip = clip; src.playOnAwake = false; src.spatialBlend = 1;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 2.5f;
        src.maxDistance = 25f;
        src.dopplerLevel = 0;
        src.spatialize = true;
        src.spatializePostEffects = false;
        var binding = host.AddComponent<Audio.BoundAudioSource>();
        binding.Bus = "SFX"; binding.SetBaseline(1f);
        src.volume = 1f;
        Audio.SpatialSource.Ensure(src);
        src.Play();
        _voice = host;
        // The host removes itself 0.5 s after the clip ends; _voice points at it until then or
        // until StopVoice.
        Object.Destroy(host, clip.length + 0.5f);

        Debug.Log($"[CLASSROOM] {t.Name} (recorded {voice}, {clip.length:0.0} s): {(chapter ? text.Length + " characters" : text)}");
        // Sentence by sentence, spread along the recording so the subtitles follow it
        // a sentence at a time.
        var parts = Regex.Split(text.Trim(), @"(?<=[.!?])\s+");
        // The budget is the clip length less 2.6 s; the 1 s lead-in and 1.2 s tail are waited
        // outside it. Each sentence gets the share that its length bears to the whole text.
        // Example: a 20 s clip leaves 17.4 s, and an 87-character sentence in an 870-character
        // text waits 1.74 s. A clip under 2.6 s gives a negative budget, so every sentence falls
        // back to the 0.6 s floor.
        var budget = clip.length - 2.6f;
        yield return new WaitForSeconds(1f);
        foreach (var part in parts)
        {
            Speech.SubtitleOnly(part);
            yield return new WaitForSeconds(Mathf.Max(0.6f, budget * part.Length / text.Length));
        }
        yield return new WaitForSeconds(1.2f);
        if (t.M != null) t.M.Play(IdleOf(t), 0.3f, 0.8f);
        _speaking = null;
    }

    private IEnumerator Line(Teacher t, string text)
    {
        _speaking = t;
        if (t.M != null) t.M.Play("Idle_Talking_Loop", 0.2f, 1f);
        // Bracketed stage directions are not spoken.
        var spoken = Regex.Replace(text, @"\[[^\]]*\]\s*", "");
        Speech.Say($"{t.Name}: {spoken}");
        Debug.Log($"[CLASSROOM] {t.Name}: {spoken}");
        // The wait is 1.2 s plus 0.065 s per spoken character, so 100 characters hold for 7.7 s.
        yield return new WaitForSeconds(1.2f + spoken.Length * 0.065f);
        if (t.M != null) t.M.Play(IdleOf(t), 0.3f, 0.8f);
        _speaking = null;
    }

    private void Dismiss()
    {
        // Only the first call counts. Once leaving, Update ignores all input, so the farewell
        // cannot be cut short.
        if (_leaving) return;
        _leaving = true;
        _menu.Close();
        // During the greeting or the controls menu the player leaves at once, with no farewell
        // line.
        if (_choosingControls) { GoBack(); return; }
        if (_lesson != null) StopCoroutine(_lesson);
        StopVoice();
        StartCoroutine(Leave());
    }

    private IEnumerator Leave()
    {
        yield return Line(_jin, "Class dismissed! Go. My forest is waiting for you.");
        GoBack();
    }

    private static void Sound(string prefix, int takes, Vector3 at, float pitch, float volume)
    {
        // Random.Range with ints excludes the top, so the take is 1 to takes.
        var name = prefix + UnityEngine.Random.Range(1, takes + 1);
        if (!_clips.TryGetValue(name, out var clip))
        {
            clip = Resources.Load<AudioClip>("Audio/SFX/Classroom/" + name);
            // Dry takes gain room reverberation for their place.
            if (clip != null) clip = Audio.ClipReverb.With(clip, 0.45f, 2.2f);
            _clips[name] = clip;
        }
        if (clip == null) { Debug.LogWarning($"[CLASSROOM] missing {name}"); return; }
        var host = new GameObject(name);
        host.transform.position = at + Vector3.up * 0.5f;
        var src = host.AddComponent<AudioSource>();
        src.clip = clip; src.playOnAwake = false; src.spatialBlend = 1; src.pitch = pitch;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 1.5f;
        src.maxDistance = 20f;
        src.dopplerLevel = 0;
        src.spatialize = true;
        src.spatializePostEffects = false;
        var binding = host.AddComponent<Audio.BoundAudioSource>();
        binding.Bus = "SFX"; binding.SetBaseline(volume);
        src.volume = volume;
        Audio.SpatialSource.Ensure(src);
        src.Play();
        // Pitch stretches playback, so the host lives for the clip length over pitch, plus 0.5 s.
        // A 1.2 s take at pitch 0.6 plays for 2 s and is gone at 2.5 s. The 0.1 floor keeps a zero
        // pitch from dividing by zero.
        Object.Destroy(host, (clip.length / Mathf.Max(0.1f, pitch)) + 0.5f);
        Debug.Log($"[CLASSROOM] sound {name} at {at}");
    }
}
