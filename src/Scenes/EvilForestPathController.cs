using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes;

/// <summary>
/// The path out of the forest: a road, trees huddled close at either side,
/// and two gangs waiting ON the road. Walk the whole length and you step into
/// Miririx, the birdsong ahead of you.
/// </summary>
public sealed class EvilForestPathController : MonoBehaviour
{
    const float LENGTH = 90f;
    const float HALF_WIDTH = 2f;
    /// <summary>
    /// With LENGTH 90 the end triggers at z 87, three units short of the far end of the road.
    /// </summary>
    const float END_REACHED = LENGTH - 3f; // nearly at the end: on to the city
    const string ARRIVAL = "You stand on a narrow path out of the Evil Forest. Its end lies ahead.";
    const string LEAVING = "You leave the Evil Forest behind.";
    static readonly Color LeafColor = new(0.17f, 0.12f, 0.08f);

    Transform _player;
    bool _left;
    // The gangs on the path, and whether each was beaten
    readonly System.Collections.Generic.List<PathGang> _gangs =
        new System.Collections.Generic.List<PathGang>();

    sealed class PathGang
    {
        public CroniesGang Gang;
        public bool Beaten;
        public bool Paid;
    }

    void Start()
    {
        Footsteps.DefaultSurfaceOverride = SurfaceType.DeadLeaves; // a road of dead leaves
        PlayerStats.AreaDanger = 1f;
        BuildPath();
        EvilForestController.ApplyAtmosphere();
        if (MusicPlayer.Instance != null) MusicPlayer.Instance.SwitchTo(null); // silence: the leaves talk
        BuildEndSound();
        CleansingWatch.Attach(gameObject);
        SpawnLurkingGangs();
        DemoEnding.DeathEndsDemo = Licensing.Edition.IsDemo; // dying before the end still ends the demo
        Accessibility.Speech.SayUrgent(ARRIVAL);
        Debug.Log("[PATH] the path out of the Evil Forest");
    }

    void BuildPath()
    {
        // The floor, and the road itself: a little lighter than the trees, between them
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.SetParent(transform);
        ground.transform.position = new Vector3(0, -0.25f, LENGTH / 2f);
        // The floor spans z from -20 to 110, well past both ends of the road, and 20 units either
        // side.
        ground.transform.localScale = new Vector3(40f, 0.5f, LENGTH + 40f);
        MeshRenderer groundRenderer = ground.GetComponent<MeshRenderer>();
        groundRenderer.material.color = new Color(0.09f, 0.08f, 0.07f);
        groundRenderer.drawDistance = -1f; // never culled: it is the floor under everything
        // A trodden road of dead leaves: the same ground with a grain to it
        GroundLook.Keep(ground, GroundLook.Kind.ForestFloor, 3f, 0f);
        GameObject path = GameObject.CreatePrimitive(PrimitiveType.Cube);
        path.name = "Path";
        path.transform.SetParent(transform);
        path.transform.position = new Vector3(0, 0.02f, LENGTH / 2f);
        path.transform.localScale = new Vector3(HALF_WIDTH * 2f, 0.04f, LENGTH + 4f);
        // Only the ground collides. The 4 cm road slab is surface colour alone and leaves no ledge
        // to step onto.
        Destroy(path.GetComponent<Collider>());
        MeshRenderer pathRenderer = path.GetComponent<MeshRenderer>();
        pathRenderer.material.color = LeafColor;
        pathRenderer.drawDistance = -1f; // the whole road, never culled
        // Trees huddled close at either side (barriers: you walk the path, you do not push through)
        Transform trees = new GameObject("PathTrees").transform;
        trees.SetParent(transform);
        // Rows every 2.6 units run from z -3 to just under 94. The inner trees, at |x| 2.9 to
        // 3.4, are edge trees (PerimeterTree); the outer ones at 5.5 to 7.0 are not.
        for (float z = -HALF_WIDTH - 1f; z < LENGTH + 4f; z += 2.6f)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                EvilForestController.DeadTree(trees,
                    new Vector3(side * (HALF_WIDTH + 0.9f + Random.Range(0f, 0.5f)), 0, z + Random.Range(-0.5f, 0.5f)),
                    perimeter: true);
                EvilForestController.DeadTree(trees,
                    new Vector3(side * (HALF_WIDTH + 3.5f + Random.Range(0f, 1.5f)), 0, z + Random.Range(-1f, 1f)),
                    perimeter: false);
            }
        }

        // Close the road behind you: a thicket across
        for (float x = -2f; x <= 2f; x += 1.4f)
            EvilForestController.DeadTree(trees, new Vector3(x, 0, -HALF_WIDTH - 1.5f), perimeter: true);
        // Tall walls either side and behind, so the road reads as a road
        Wall(new Vector3(-HALF_WIDTH - 0.5f, 2f, LENGTH / 2f), new Vector3(0.4f, 4f, LENGTH + 10f));
        // The side walls at |x| 2.5 sit inside the inner tree line, so the road is 5 units wide
        // between them.
        Wall(new Vector3(HALF_WIDTH + 0.5f, 2f, LENGTH / 2f), new Vector3(0.4f, 4f, LENGTH + 10f));
        // The back wall at z -3 spans x -2.5 to 2.5, joining both side walls.
        Wall(new Vector3(0, 2f, -HALF_WIDTH - 1f), new Vector3(HALF_WIDTH * 2f + 1f, 4f, 0.4f));
    }

    void Wall(Vector3 pos, Vector3 size)
    {
        GameObject w = new GameObject("PathWall");
        w.transform.SetParent(transform);
        w.transform.position = pos;
        BoxCollider col = w.AddComponent<BoxCollider>();
        col.size = size;
        w.tag = "Tree";
        w.AddComponent<PerimeterTree>();
    }

    void BuildEndSound()
    {
        AudioClip[] flocks = Resources.LoadAll<AudioClip>("Audio/Ambiance/BirdFlocks");
        if (flocks == null || flocks.Length == 0)
        {
            Debug.LogWarning("[PATH] no birdsong found for the path's end");
            return;
        }
        GameObject go = new GameObject("PathEndBirds");
        go.transform.SetParent(transform);
        go.transform.position = new Vector3(0, 4f, LENGTH + 2f); // ahead: the city's birds
        AudioSource src = go.AddComponent<AudioSource>();
        // The int Random.Range excludes its upper bound, so any loaded clip can be picked.
        src.clip = flocks[Random.Range(0, flocks.Length)];
        src.loop = true;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 8f;
        src.maxDistance = 140f;
        src.dopplerLevel = 0f;
        src.spatialize = true;          // binaural: it sits out ahead
        src.spatializePostEffects = false;
        var bound = go.AddComponent<BoundAudioSource>();
        bound.Bus = "Environment";
        bound.SetBaseline(0.8f);
        SpatialSource.Ensure(src);
        src.Play();
    }

    void Update()
    {
        if (_left) return;
        if (_player == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p == null) return;
            _player = p.transform;
        }
        // The player may spawn after this scene starts, so the lookup is retried every frame until
        // one with the Player tag exists.
        if (_player.position.z < END_REACHED) return;
        // Set before anything else so the ending fires exactly once, even though the player stays
        // past the mark on later frames.
        _left = true;
        if (Licensing.Edition.IsDemo)
        {
            // The forest path is the end of the demo
            Debug.Log("[PATH] the end of the path: the end of the demo");
            DemoEnding.DeathEndsDemo = false; // the demo is over: dying now is just dying
            // A gang counts as dealt with if it was beaten or paid. TrueForAll is true on an empty
            // list, so with no gangs the result counts as dealt with.
            bool client = _gangs.TrueForAll(g => g.Beaten || g.Paid);
            Debug.Log("[PATH] gangs: " + string.Join(", ", _gangs.ConvertAll(
                g => g.Beaten ? "beaten" : g.Paid ? "paid" : "not dealt with")));
            DemoEnding.ReachedPathEnd(client);
            return;
        }
        Debug.Log("[PATH] the end of the path: on to Miririx City");
        Accessibility.Speech.SayUrgent(LEAVING);
        SceneFader.FadeToScene("MiririxCity", null, 1f);
    }

    /// <summary>
    /// Clears the shared overrides so the next scene does not inherit dead leaves or the demo's
    /// death rule.
    /// </summary>
    void OnDestroy() { Footsteps.DefaultSurfaceOverride = null; DemoEnding.DeathEndsDemo = false; }

    /// <summary>
    /// Two gangs waiting ON the road (so you cannot stand untouched beside them).
    /// The hunt resets here, and a caught wanderer is a fresh hunt from NOW.
    /// </summary>
    void SpawnLurkingGangs()
    {
        // Reset before any gang is added, so the two new gangs start a fresh hunt.
        CroniesGang.ResetForNewHunt();
        // With LENGTH 90 the gangs stand at z 29.7 and 59.4, named PathGang_30 and PathGang_59.
        foreach (float z in new[] { LENGTH * 0.33f, LENGTH * 0.66f })
        {
            Vector3 at = new Vector3(0f, 0f, z);
            GameObject go = new GameObject("PathGang_" + Mathf.RoundToInt(z));
            go.transform.SetParent(transform);
            go.transform.position = at;
            CroniesGang gang = go.AddComponent<CroniesGang>();
            gang.LingerSeconds = 1e6f; // the road wears the wait down only slowly
            var record = new PathGang { Gang = gang };
            // Beaten only ever turns true. A later non-beaten resolution never clears it, and each
            // handler captures its own record. Paid is kept here too: a paid gang walks off and is
            // destroyed long before the player reaches the end.
            gang.Resolved += beaten => { if (beaten) record.Beaten = true; else record.Paid = gang.Paid; };
            _gangs.Add(record);
            Vector3[] offsets =
            {
                Vector3.zero,               // the ringleader, at the centre of the road
                new Vector3(-1.2f, 0, 1.2f),
                new Vector3(1.2f, 0, 1.2f)
            };
            for (int i = 0; i < 3; i++)
            {
                GameObject m = new GameObject($"PathCrony_{Mathf.RoundToInt(z)}_{i}");
                m.transform.SetParent(go.transform);
                m.transform.position = at + offsets[i];
                BribableMinion c = m.AddComponent<BribableMinion>();
                c.Kind = Random.value < 0.5f ? BribableMinion.Race.Dwarf : BribableMinion.Race.Elf;
                c.Gang = gang;
                // Only index 0, the minion at the gang's own position, registers as ringleader.
                gang.Register(c, leader: i == 0);
            }
        }
        Debug.Log("[PATH] two gangs lurk on the path");
    }
}
