/*
 * Scatters gatherable items around forest trees, gives each a pickup trigger and an audio beacon,
 * and tracks which limited items have been taken. Initialize must run first: it loads the static
 * Taken counts, keeps only trees in a ring away from the centre and the edge, and spawns each item
 * kind through SpawnFresh, which reserves a tree index and builds the object in SpawnAtPosition. A
 * ForestItemTrigger on each object frees its tree and calls OnItemCollected when the player walks
 * in. That method announces the item, counts limited items in Taken and respawns unlimited ones
 * elsewhere. Magical swords come from the CroniesGang.SwordWon event instead, unless
 * ScatterMagicalSwords is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Gatherable items scattered around the trees of a forest scene.
    /// Common items come back elsewhere when taken; weapons and gold are
    /// limited and never replaced. Magical swords are won from beaten
    /// gangs unless they are scattered like the other items.
    /// </summary>
    public sealed class ForestGather : MonoBehaviour
    {
        /// <summary>
        /// Cap on gold bags per scene, counted across reloads. Initialize spawns GoldBags minus
        /// those already taken, so with 8 and 3 taken, 5 bags appear.
        /// </summary>
        public int GoldBags = 8;
        /// <summary>
        /// Cap for each limited kind. It also caps the magical swords that can be won from gangs in
        /// OnSwordWon.
        /// </summary>
        public const int WEAPONS_PER_KIND = 3;
        /// <summary>How many of each limited item have been taken.</summary>
        public static readonly Dictionary<string, int> Taken = new Dictionary<string, int>();
        /// <summary>Counts copied into Taken on the next Initialize.</summary>
        public static Dictionary<string, int> RestoreTaken;
        /// <summary>
        /// Every item placed by SpawnFresh or PlaceUnique, with its position and whether it should
        /// be guarded as magical. Swords won from gangs are not added here.
        /// </summary>
        public readonly List<(Vector3 pos, string label, bool guardAsMagical)> SpawnedItems = new List<(Vector3, string, bool)>();
        /// <summary>
        /// Raised with the same values that are added to SpawnedItems, so listeners see the same
        /// items as the list.
        /// </summary>
        public event Action<Vector3, string, bool> OnItemSpawned;

        /// <summary>When set, magical swords are scattered instead of won from gangs.</summary>
        public bool ScatterMagicalSwords;
        /// <summary>
        /// Swords won so far, seeded from Taken in Initialize so that a restored scene does not
        /// give out more than WEAPONS_PER_KIND.
        /// </summary>
        private int _swordsWon;
        private List<Vector3> _treePositions;
        /// <summary>
        /// Tree indices that currently hold an item, so SpawnFresh prefers an empty tree.
        /// </summary>
        private readonly HashSet<int> _occupiedIndices = new HashSet<int>();
        /// <summary>Trees closer than this to the centre, or within this
        /// of the edge, get no items.</summary>
        private const float SPAWN_SAFE_RADIUS = 6f;
        /// <summary>
        /// Example with a half extent of 40: trees with |x| or |z| above 34 are dropped.
        /// </summary>
        private const float PERIMETER_MARGIN = 6f;
        private const string MagicalSwordLabel = "Magical Sword";
        public const string WandLabel = "Wand";
        public const string SuperWandLabel = "Super wand";
        /// <summary>
        /// Cached lure clip; _lureLooked marks that loading was tried, so a missing clip is not
        /// looked up again for every item.
        /// </summary>
        private static AudioClip _lureClip;
        private static bool _lureLooked;
        /// <summary>
        /// Decides both how Initialize counts a kind (cap minus taken, rather than a scaled count)
        /// and whether collecting it is recorded in Taken instead of respawning it.
        /// </summary>
        private static bool IsLimited(string label)
            => Game.Weapons.IsWeaponLabel(label) || label == "Bag of Gold"; // done for good once found

        /// <summary>
        /// Spoken and subtitled text for a pickup. Labels not listed fall back to a lower-cased
        /// phrase, so "Rope" would give "You have gathered a rope."
        /// </summary>
        private static string AnnouncementFor(string label)
        {
            switch (label)
            {
                case "Shield":  return "You have found a shield to deflect the blows that come.";
                case "Better Bow": return "You have taken up a sturdier bow — a step up from the one you carried.";
                case "Lance": return "You have taken up a lance, long and keen for the reach.";
                case "Long Sword": return "You have found a long sword, heavier and farther-reaching than your old blade.";
                case "Medicinal Plant":  return "You have gathered some medicinal plants for your pouch.";
                case "Medicinal Fungus": return "You have gathered a medicinal fungus — rare, and worth its weight.";
                case "Fruit":   return "You have found food to sustain you — a fruit, ripe and sweet.";
                case "Bundle of Wood":   return "You have gathered a bundle of firewood for the night.";
                case "Water Bucket":  return "You have found water to carry — a bucket, full and cool.";
                case "Fire Sticks": return "You have found fire sticks — a flame when you need one.";
                case "Bag of Gold": return "You have picked up a bag of gold. Spend it wisely.";
                case "Magical Bow": return "You have taken up a magical bow — its arrows will find their marks.";
                case "Magical Spear": return "You have found a magical spear, warm to the touch.";
                case MagicalSwordLabel:  return "You have found a magical sword — its blade hums with hidden power.";
                case WandLabel:     return "You have found a wand of your own — the spells of this place begin to answer you.";
                case SuperWandLabel: return "You have found the super wand — a weapon beyond any blade.";
                default:        return $"You have gathered a {label.ToLowerInvariant()}.";
            }
        }

        /// <summary>The scene whose counts Taken holds.</summary>
        public static string TakenScene { get; private set; }

        /// <summary>
        /// Missing labels read as zero, so a kind never taken counts as none taken.
        /// </summary>
        private static int TakenOf(string label)
            => Taken.TryGetValue(label, out int t) ? t : 0;

        /// <summary>Places the wand, or the super wand, at a ground point.</summary>
        public void PlaceUnique(Vector3 ground, bool guardAsMagical,
            bool superWand = false)
        {
            // Both wand definitions have no InitialCount, so they appear only through this method
            // and never through Initialize.
            ItemDef d = superWand ? SuperWandDef : WandDef;
            // Lifts the centre to half the item's height, so a body 0.45 tall sits at 0.225. The
            // 0.15 floor keeps small items off the ground.
            var pos = new Vector3(ground.x,
                Mathf.Max(d.Scale.y * 0.5f, 0.15f), ground.z);
            // Tree index -1 reserves no tree, so freeing it later removes nothing from
            // _occupiedIndices.
            SpawnAtPosition(d, pos, -1);
            SpawnedItems.Add((pos, d.Label, guardAsMagical));
            OnItemSpawned?.Invoke(pos, d.Label, guardAsMagical);
            Debug.Log($"[ITEMS] the wand lies at {pos}, "
                      + (guardAsMagical ? "guarded as magic" : "guarded by chance"));
        }

        /// <summary>
        /// Item table walked in order by Initialize. For limited kinds InitialCount is ignored and
        /// the count comes from WEAPONS_PER_KIND or GoldBags. For the others it is scaled by
        /// ForestScale.Count.
        /// </summary>
        private static readonly ItemDef[] Items = new[]
        {
            new ItemDef { Label = "Shield",           Color = new Color(0.55f, 0.45f, 0.25f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.9f, 1.1f, 0.15f), InitialCount = 3 },
            new ItemDef { Label = "Better Bow",       Color = new Color(0.65f, 0.40f, 0.20f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.12f, 1.4f, 0.12f), InitialCount = 3 },
            new ItemDef { Label = "Lance",            Color = new Color(0.72f, 0.72f, 0.75f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.10f, 1.6f, 0.10f), InitialCount = 3 },
            new ItemDef { Label = "Long Sword",       Color = new Color(0.80f, 0.80f, 0.85f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.10f, 1.3f, 0.30f), InitialCount = 3 },
            new ItemDef { Label = "Medicinal Plant",  Color = new Color(0.35f, 0.75f, 0.30f), Shape = PrimitiveType.Sphere,   Scale = new Vector3(0.5f,  0.35f, 0.5f), InitialCount = 5 },
            // Medicinal fungi: grey-green with a mauve cap.
            new ItemDef { Label = "Medicinal Fungus", Color = new Color(0.75f, 0.78f, 0.68f), AccentColor = new Color(0.62f, 0.20f, 0.55f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.20f, 0.25f, 0.20f), InitialCount = 3, HasAccent = true },
            new ItemDef { Label = "Fruit",            Color = new Color(0.85f, 0.28f, 0.20f), Shape = PrimitiveType.Sphere,   Scale = new Vector3(0.3f,  0.3f,  0.3f), InitialCount = 5 },
            new ItemDef { Label = "Bundle of Wood",   Color = new Color(0.42f, 0.28f, 0.15f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.7f,  0.25f, 0.25f), InitialCount = 4 },
            new ItemDef { Label = "Water Bucket",     Color = new Color(0.30f, 0.45f, 0.75f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.35f, 0.30f, 0.35f), InitialCount = 4 },
            new ItemDef { Label = "Fire Sticks",      Color = new Color(0.90f, 0.55f, 0.15f), Shape = PrimitiveType.Cube, Scale = new Vector3(0.10f, 0.55f, 0.10f), InitialCount = 3 },
            new ItemDef { Label = "Bag of Gold",      Color = new Color(0.95f, 0.78f, 0.22f), Shape = PrimitiveType.Sphere,   Scale = new Vector3(0.35f, 0.30f, 0.35f), InitialCount = 3 },
            // Magical weapons: never replaced once taken.
            new ItemDef { Label = MagicalSwordLabel, Color = new Color(0.75f, 0.88f, 1.00f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.12f, 1.5f, 0.36f), InitialCount = 0 },
            new ItemDef { Label = "Magical Bow",    Color = new Color(0.70f, 0.82f, 1.00f), Shape = PrimitiveType.Cube,     Scale = new Vector3(0.14f, 1.6f, 0.14f), InitialCount = 1 },
            new ItemDef { Label = "Magical Spear",  Color = new Color(0.72f, 0.85f, 1.00f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.12f, 1.9f, 0.12f), InitialCount = 1 },
        };
        private static readonly ItemDef WandDef = new ItemDef { Label = WandLabel, Color = new Color(0.16f, 0.11f, 0.08f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.06f, 0.45f, 0.06f) };
        private static readonly ItemDef SuperWandDef = new ItemDef { Label = SuperWandLabel, Color = new Color(0.55f, 0.42f, 0.95f), Shape = PrimitiveType.Cylinder, Scale = new Vector3(0.07f, 0.5f, 0.07f) };
        /// <summary>Scatters the items around the given trees; counts of
        /// common items scale with the scene's size.</summary>
        public void Initialize(List<Vector3> treePositions, float sceneHalfExtent)
        {
            // Taken is static, so it is cleared here so that counts from another scene do not
            // carry over unless RestoreTaken supplies them.
            Taken.Clear();
            TakenScene = SceneManager.GetActiveScene().name;
            if (RestoreTaken != null)
            {
                // RestoreTaken is used once and then dropped, so a later Initialize starts again
                // from zero.
                foreach (var kv in RestoreTaken) Taken[kv.Key] = kv.Value;
                RestoreTaken = null;
            }
            _swordsWon = TakenOf(MagicalSwordLabel);
            // Static event; the matching unsubscribe is in OnDestroy, so a destroyed instance no
            // longer places swords.
            CroniesGang.SwordWon += OnSwordWon;
            _treePositions = treePositions;
            var spawnable = new List<Vector3>();
            // Trees are kept only inside the square shrunk by PERIMETER_MARGIN and inside a circle
            // of radius sceneHalfExtent minus 7. With 40, a tree at (30, 20) passes the square
            // test but lies about 36 from the centre and is dropped.
            float perimeter = sceneHalfExtent - PERIMETER_MARGIN;
            foreach (var t in treePositions)
            {
                if (new Vector2(t.x, t.z).magnitude < SPAWN_SAFE_RADIUS) continue;
                if (Mathf.Abs(t.x) > perimeter || Mathf.Abs(t.z) > perimeter) continue;
                if (new Vector2(t.x, t.z).magnitude > sceneHalfExtent - 7f) continue;
                spawnable.Add(t);
            }
            // Only the filtered trees are used from here on, so SpawnFresh never places items near
            // the centre or the edge.
            _treePositions = spawnable;
            foreach (var def in Items)
            {
                int count = IsLimited(def.Label)
                    ? Mathf.Max(0, WEAPONS_PER_KIND - TakenOf(def.Label))
                    : ForestScale.Count(def.InitialCount, sceneHalfExtent);
                // Gold overrides the shared weapon cap with its own GoldBags cap.
                if (def.Label == "Bag of Gold")
                    count = Mathf.Max(0, GoldBags - TakenOf(def.Label));
                if (def.Label == MagicalSwordLabel && !ScatterMagicalSwords)
                    count = 0; // won from gangs, never scattered
                // Each spawn reserves a tree, so spawning more items than there are trees forces
                // sharing once SpawnFresh gives up looking for a free one.
                for (int i = 0; i < count; i++)
                    SpawnFresh(def);
                if (count > 0)
                    Debug.Log($"[ITEMS] {def.Label}: {count}"
                              + (IsLimited(def.Label) ? ", never replaced" : ", replaced when taken"));
            }
        }

        void OnDestroy()
            => CroniesGang.SwordWon -= OnSwordWon;

        /// <summary>
        /// Places a won sword at the beaten gang leader's ground position. It bypasses SpawnFresh,
        /// so no tree is reserved and no OnItemSpawned is raised.
        /// </summary>
        private void OnSwordWon(Vector3 leaderPos)
        {
            // In scatter mode swords are never won, and in gang mode at most WEAPONS_PER_KIND are
            // won.
            if (ScatterMagicalSwords || _swordsWon >= WEAPONS_PER_KIND)
            { Debug.Log("[ITEMS] a gang beaten: no sword left to win (three already won)"); return; }
            _swordsWon++;
            // Counted as taken when won, so it is not won again.
            Taken[MagicalSwordLabel] = _swordsWon;
            var d = System.Array.Find(Items, d => d.Label == MagicalSwordLabel);
            // Same half-height lift as the other spawns, so the sword rests on the ground at the
            // leader's x and z.
            var pos = new Vector3(leaderPos.x, Mathf.Max(d.Scale.y * 0.5f, 0.15f), leaderPos.z);
            SpawnAtPosition(d, pos, -1);
        }

        /// <summary>
        /// Handles a pickup after ForestItemTrigger has already freed the item's tree, so a respawn
        /// below may reuse that same tree.
        /// </summary>
        public void OnItemCollected(ItemDef def, GameObject go)
        {
            _occupiedIndices.Remove(go.GetInstanceID());
            var message = AnnouncementFor(def.Label);
            Speech.SayUrgentSubtitled(message, message);
            PlayerStats.OnForestItemCollected(def.Label);
            // Limited items are counted, except magical swords already
            // counted when won from a gang.
            if (IsLimited(def.Label)
                && !(def.Label == MagicalSwordLabel && !ScatterMagicalSwords))
                Taken[def.Label] = TakenOf(def.Label) + 1;
            // Destroyed before the respawn; the new item is a separate object at a fresh random
            // tree.
            UnityEngine.Object.Destroy(go);
            // Only unlimited items come back when taken; the wands never do.
            if (!IsLimited(def.Label) && def.Label != WandLabel && def.Label != SuperWandLabel)
                SpawnFresh(def);
        }

        /// <summary>
        /// Picks a random tree and places the item on a circle 0.7 to 1.5 from its trunk at a
        /// random angle. It returns quietly when no trees survived filtering or Initialize has not
        /// run.
        /// </summary>
        private void SpawnFresh(ItemDef def)
        {
            if (_treePositions == null || _treePositions.Count == 0) return;

            int attempts = 0;
            int idx;
            // Up to 20 random picks to find a tree not in use. If all 20 hit occupied trees, the
            // last pick is used anyway and two items share a tree.
            do { idx = UnityEngine.Random.Range(0, _treePositions.Count); attempts++; }
            while (_occupiedIndices.Contains(idx) && attempts < 20);

            _occupiedIndices.Add(idx);
            var basePos = _treePositions[idx];
            float radius = UnityEngine.Random.Range(0.7f, 1.5f);
            float theta = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            var pos = new Vector3(
                basePos.x + Mathf.Cos(theta) * radius,
                Mathf.Max(def.Scale.y * 0.5f, 0.15f),
                basePos.z + Mathf.Sin(theta) * radius
            );

            SpawnAtPosition(def, pos, idx);
            // Scattered items are guarded as magical only when their label starts with "Magical".
            bool guarded = def.Label.StartsWith("Magical");
            SpawnedItems.Add((pos, def.Label, guarded));
            OnItemSpawned?.Invoke(pos, def.Label, guarded);
        }

        /// <summary>
        /// Builds the pickup object under this component. It uses a dressed model if ItemLooks
        /// provides one, otherwise primitives. It then adds a trigger sphere, the ForestItemTrigger
        /// and a sound beacon.
        /// </summary>
        private void SpawnAtPosition(ItemDef def, Vector3 pos, int treeIndex)
        {
            var go = new GameObject("Gather_" + def.Label.Replace(" ", "_"));
            go.transform.SetParent(transform);
            go.transform.position = pos;

            // Items without a dressed model get a primitive body.
            bool dressed = ItemLooks.Dress(go.transform, def.Label, -def.Scale.y * 0.5f);
            if (!dressed)
            {
                var body = GameObject.CreatePrimitive(def.Shape);
                body.name = "Body";
                body.transform.SetParent(go.transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localScale = def.Scale;
                body.GetComponent<MeshRenderer>().material.color = def.Color;
                // The primitive's own collider is removed so the only collider is the trigger
                // sphere added below.
                UnityEngine.Object.Destroy(body.GetComponent<Collider>());

                // Accent: a small sphere on top so items read at a glance.
                if (def.HasAccent)
                {
                    var accent = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    accent.name = "Accent";
                    accent.transform.SetParent(go.transform);
                    accent.transform.localPosition = new Vector3(0, def.Scale.y * 0.5f + 0.10f, 0);
                    // Accent size follows the body's width. For the fungus, scale.x 0.2 gives a
                    // cap 0.36 wide and 0.14 tall, centred at 0.225 above the body centre.
                    accent.transform.localScale = new Vector3(def.Scale.x * 1.8f, def.Scale.x * 0.7f, def.Scale.x * 1.8f);
                    accent.GetComponent<MeshRenderer>().material.color = def.AccentColor;
                    UnityEngine.Object.Destroy(accent.GetComponent<Collider>());
                }
            }

            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            // A generous pickup reach, never below 0.8.
            col.radius = Mathf.Max(0.8f, def.Scale.magnitude * 0.6f);

            var trigger = go.AddComponent<ForestItemTrigger>();
            trigger.Def = def;
            trigger.TreeIndex = treeIndex;
            // The trigger keeps the tree index and this gatherer so that pickup can release the
            // tree and report back.
            trigger.Gather = this;

            // Magical items and wands call with the long-range lure;
            // the others with their kind's locater.
            bool magical = def.Label.StartsWith("Magical") || def.Label == WandLabel || def.Label == SuperWandLabel;
            var lure = magical ? GetLureClip() : null;
            if (!magical)
            {
                // Kinds with no entry in GetLocater get no beacon at all, and neither do kinds
                // whose clip failed to load.
                var locater = GetLocater(def.Label);
                if (locater != null)
                {
                    // Short-range call: it is heard from 3 to 30 units and repeats every 1.8 to
                    // 3.2 seconds.
                    var beaconL = go.AddComponent<AudioHomingBeacon>();
                    beaconL.Clip = locater;
                    beaconL.FacingConeDot = 0.05f;
                    beaconL.SourceMinDistance = 3f;
                    beaconL.SourceMaxDistance = 30f;
                    beaconL.MaxDistanceForLerp = 25f;
                    beaconL.MinInterval = 1.8f; beaconL.MaxInterval = 3.2f;
                    beaconL.VolumeBase = 0.6f; beaconL.VolumeFacingBoost = 0.4f;
                    beaconL.TakesTurns = true;
                    // Both registrations use the beacon's max distance, so the item joins the
                    // turn-taking and attention lists only when it actually calls.
                    ItemSoundTurns.Register(go.transform, beaconL.SourceMaxDistance);
                    AttentionFocus.AddCallingItem(go.transform);
                }
            }
            // A missing lure clip leaves magical items and wands silent rather than falling back
            // to a locater.
            if (lure != null)
            {
                var beacon = go.AddComponent<AudioHomingBeacon>();
                beacon.Clip = lure;
                beacon.FacingConeDot = 0.05f;
                // Long-range call, heard from 10 to 90 units and louder than the locaters, so rare
                // items can be found from afar.
                beacon.SourceMinDistance = 10f;
                beacon.SourceMaxDistance = 90f;
                beacon.MaxDistanceForLerp = 70f;
                beacon.MinInterval = 1.6f; beacon.MaxInterval = 3.4f;
                beacon.VolumeBase = 0.75f; beacon.VolumeFacingBoost = 0.55f;
                beacon.TakesTurns = true;
                ItemSoundTurns.Register(go.transform, beacon.SourceMaxDistance);
                AttentionFocus.AddCallingItem(go.transform);
            }
        }

        /// <summary>The locater clip for an item's kind, loaded once and cached.</summary>
        private static AudioClip GetLocater(string label)
        {
            // Several weapon kinds share one cue, so they sound alike. Labels not listed return
            // null and get no locater.
            string cue = label switch
            {
                "Shield" or "Better Bow" or "Long Sword" or "Lance" => "Weapon_Locater",
                "Bag of Gold" => "Gold_Bag_Locater",
                "Water Bucket" => "Water_Locater",
                "Fruit" => "Fruit_Locater",
                "Medicinal Plant" => "Plant_Locater",
                "Medicinal Fungus" => "Fungus_Locater",
                "Bundle of Wood" => "Wood_Locater",
                "Fire Sticks" => "FireSticks_Locater",
                _ => null,
            };
            if (cue == null) return null;
            // A failed load is cached as null, so the warning is logged once per cue rather than
            // once per item.
            if (!_locaters.TryGetValue(cue, out var clip))
            {
                clip = Resources.Load<AudioClip>("Audio/SFX/Locaters/" + cue);
                if (clip == null) Debug.LogWarning($"[GATHER] item call missing: {cue}");
                _locaters[cue] = clip;
            }
            return clip;
        }

        private static readonly Dictionary<string, AudioClip> _locaters = new Dictionary<string, AudioClip>();

        /// <summary>The lure clip for magical items, loaded once.</summary>
        private static AudioClip GetLureClip()
        {
            if (!_lureLooked)
            {
                _lureClip = Resources.Load<AudioClip>("Audio/SFX/Lure/MagicalWeaponLure");
                _lureLooked = true;
            }
            return _lureClip;
        }

        /// <summary>
        /// Called by ForestItemTrigger before OnItemCollected; with -1 it has no effect.
        /// </summary>
        public void FreeTreeIndex(int idx)
        {
            _occupiedIndices.Remove(idx);
        }

        /// <summary>
        /// A struct, so each trigger holds its own copy of the definition. AccentColor and
        /// HasAccent matter only when no dressed model is found.
        /// </summary>
        public struct ItemDef
        {
            public string Label;
            public Color Color;
            public Color AccentColor;
            public PrimitiveType Shape;
            public Vector3 Scale;
            public int InitialCount;
            public bool HasAccent;
        }
    }

    /// <summary>Trigger zone for a forest gather item.</summary>
    public sealed class ForestItemTrigger : MonoBehaviour
    {
        public ForestGather.ItemDef Def;
        public int TreeIndex;
        public ForestGather Gather;
        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so without this flag a second
        /// collider contact could collect the same item twice.
        /// </summary>
        private bool _fired;

        private void OnTriggerEnter(Collider other)
        {
            if (_fired) return;
            // Only an object carrying a PlayerController can collect; other colliders are ignored.
            if (other.GetComponent<PlayerController>() == null) return;
            _fired = true;
            // The tree is freed first so the respawn in OnItemCollected can choose it again.
            Gather.FreeTreeIndex(TreeIndex);
            Gather.OnItemCollected(Def, gameObject);
        }
    }
}
