using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game;

// Scenery that stays hidden until its moment. A group is released either by its owner
// (Trigger) or, when it has no owner, by the player coming within AREA_RADIUS. Once
// released it appears only while unseen — far away or outside the camera's view cone — so
// it never pops in before the player's eyes. When the player then comes close, a sound
// twin plays once from where the group stands.
public sealed class DramaReveal : MonoBehaviour
{
    // A released group appears when it is at least this far from the camera, or outside
    // the view cone of this half angle.
    private const float HIDDEN_DISTANCE = 24f;
    private const float VIEW_HALF_ANGLE = 60f;

    // An ownerless group is released once the player is this close.
    private const float AREA_RADIUS = 40f;
    // Within this, a shown group plays its sound twin once.
    private const float TWIN_RADIUS = 6f;

    private static readonly List<Group> _groups = new List<Group>();
    // Sound twin clips per kind, loaded once and cached.
    private static readonly Dictionary<string, AudioClip> _twins = new Dictionary<string, AudioClip>();
    private const float CHECK_EVERY = 0.25f;

    private Transform _player;
    private float _nextCheck;

    // Adds the watcher to the host unless it already has one.
    public static void Attach(GameObject host)
    {
        if (host.GetComponent<DramaReveal>() == null) host.AddComponent<DramaReveal>();
    }

    /// <summary>
    /// Registers a hidden group and returns its root. The root is parented and then moved to the
    /// world position `at`, and starts inactive. Owner is matched by reference in Trigger.
    /// </summary>
    public static Transform Make(Transform parent, Vector3 at, string kind, Object owner = null)
    {
        GameObject root = new GameObject("Drama_" + kind);
        root.transform.SetParent(parent, false);
        root.transform.position = at;
        root.SetActive(false);
        // The list is static and shared by every watcher, and any watcher's OnDestroy empties it,
        // which drops every group made before that point.
        _groups.Add(new Group { Root = root, Kind = kind, Owner = owner });
        return root.transform;
    }

    // The owner of a group is what has to happen before it means anything. Until then it
    // stays hidden no matter how close you come. One owner may hold several groups, so a
    // trigger releases every group carrying that owner.
    public static void Trigger(Object owner)
    {
        // A null owner releases nothing here. Ownerless groups are only ever released by distance.
        if (owner == null) return;
        foreach (Group g in _groups)
            if (!g.Triggered && g.Owner == owner)
            {
                g.Triggered = true;
                Debug.Log($"[DRAMA] {g.Kind} at {g.Root.transform.position} triggered by {owner.name}");
            }
    }

    private void OnDestroy() { _groups.Clear(); }

    private void Update()
    {
        // Checks run four times a second, not every frame, so a reveal or a twin can lag by up to
        // 0.25 s.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + CHECK_EVERY;

        if (_player == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p == null) return;
            _player = p.transform;
        }
        // Without a main camera, visibility is judged from the player's own facing.
        Transform eye = Camera.main != null ? Camera.main.transform : _player;
        Vector3 pp = _player.position;

        // Walks backwards so that RemoveAt does not skip the group after a removed one.
        for (int i = _groups.Count - 1; i >= 0; i--)
        {
            Group g = _groups[i];
            if (g.Root == null)
            {
                _groups.RemoveAt(i);
                continue;
            }
            Vector3 pos = g.Root.transform.position;
            // Height is ignored, so a group on a ledge straight above the player counts as close.
            float d = Flat(pos - pp).magnitude;

            // Release comes before the visibility test, so a group released on this check can
            // appear on the same one.
            if (!g.Triggered && g.Owner == null && d <= AREA_RADIUS)
                g.Triggered = true;

            if (g.Triggered && !g.Shown && Unseen(eye, pos))
            {
                g.Shown = true;
                g.Root.SetActive(true);
                Debug.Log($"[DRAMA] {g.Kind} revealed at {pos} ({d:0} m from the player)");
            }
            // A twin needs the group shown first. Since 6 m is well inside 24 m, the group has
            // usually appeared while outside the view cone.
            if (g.Shown && !g.TwinPlayed && d <= TWIN_RADIUS)
            {
                g.TwinPlayed = true;
                PlayTwin(g.Kind, pos);
            }
        }
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    private static bool Unseen(Transform cam, Vector3 at)
    {
        Vector3 to = at - cam.position;
        // This distance is full 3D, while the cone test below is flat. A group directly behind the
        // camera gives 180° > 60°, so it counts as unseen.
        if (to.magnitude >= HIDDEN_DISTANCE) return true;
        return Vector3.Angle(Flat(cam.forward), Flat(to)) > VIEW_HALF_ANGLE;
    }

    // Plays the kind's clip from Resources as a 3D source standing at the group, on the
    // environment bus, and removes it once the clip is done. Nothing plays when the kind
    // has no clip.
    private static void PlayTwin(string kind, Vector3 at)
    {
        // A failed load is cached as null too, so Resources is searched only once per kind.
        if (!_twins.TryGetValue(kind, out AudioClip clip))
            _twins[kind] = clip = Resources.Load<AudioClip>("Audio/Drama/Drama_" + kind);
        if (clip == null) return;

        GameObject go = new GameObject("DramaTwin_" + kind);
        go.transform.position = at + Vector3.up * 0.4f;
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        // Full volume close by, fading out towards 25 m.
        s.minDistance = 2f;
        s.maxDistance = 25f;
        s.dopplerLevel = 0f;
        s.spatialize = true;
        s.spatializePostEffects = false;
        var bound = go.AddComponent<Audio.BoundAudioSource>();
        bound.Bus = "Environment";
        bound.SetBaseline(0.8f);
        Audio.SpatialSource.Ensure(s);
        s.Play();
        // The object is removed half a second after the clip's length.
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        Debug.Log($"[DRAMA] sound twin {kind}");
    }

    private sealed class Group
    {
        public GameObject Root;
        public string Kind;
        public Object Owner;   // what has to happen before this means anything; null releases it by distance
        public bool Triggered, Shown, TwinPlayed;
    }
}
