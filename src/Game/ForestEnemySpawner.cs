/*
 * Builds the forest's enemy population and schedules its roaming gangs. Initialize filters tree
 * positions into spawn slots inside a square bound and a play circle, shuffles them, and copies
 * them into ground and canopy lists that spawns consume from the end: monsters, porcupines, rock
 * outcrops, then bats. It then attaches the other forest components. Update sends one three-member
 * gang at a time to an outcrop in a new bearing quadrant around the player, rescheduling after
 * each resolves until five have been beaten. Placed items may also draw guardians, up to an
 * area-scaled cap.
 */
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Game
{
    public sealed class ForestEnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Tree slots nearer the origin than this on the XZ plane are dropped, and gang spots this
        /// close to the origin are rejected.
        /// </summary>
        private const float SPAWN_SAFE_RADIUS = 8f;
        /// <summary>
        /// Subtracted from the scene half-extent to give the square bound for slots and gang spots;
        /// a half-extent of 60 gives 54.
        /// </summary>
        private const float PERIMETER_MARGIN = 6f; 
        /// <summary>
        /// Fixed world height for perched bats; ground spawns use Y 0.
        /// </summary>
        private const float CANOPY_HEIGHT = 7f;      
        /// <summary>
        /// Subtracted from the half-extent to give the play circle's radius, so 60 gives 53; spawns
        /// must lie inside this circle as well as the square.
        /// </summary>
        private const float playfield_inset = 7f;

        /// <summary>
        /// Filled in Initialize and consumed from the end; monsters, porcupines and outcrops draw
        /// from it in that order, so later draws get fewer slots in a sparse forest.
        /// </summary>
        private List<Vector3> _groundSlots;
        /// <summary>
        /// Holds the same shuffled order as the ground list but is popped separately, so a bat can
        /// perch above a tree a ground enemy also took.
        /// </summary>
        private List<Vector3> _canopySlots;

        //------------------------
        // Guardian configuration
        //------------------------
        public const bool HideVoiceless = true;
        /// <summary>
        /// An ordinary item draws a guardian only when Random.value falls under this, about one
        /// time in five.
        /// </summary>
        private const float GUARD_CHANCE_ORDINARY = 0.2f;
        /// <summary>
        /// Cap on live guardians, passed through Scaled before comparing.
        /// </summary>
        private const int MAX_LIVE_GUARDIANS = 6;
        /// <summary>
        /// Destroyed guardians compare equal to null and are pruned before the cap is checked.
        /// </summary>
        private readonly List<GameObject> _guardians = new();

        //----------------------------
        // Cronies gang configuration
        //----------------------------
        const int GANG_COUNT = 5;
        /// <summary>
        /// Outcrops laid in advance, scaled by area; TryPickOutcrop can add more during the hunt.
        /// </summary>
        const int OUTCROP_COUNT = 7;
        /// <summary>
        /// Seconds: the first gang is due 60 to 150 after Initialize, later ones 150 to 420 after
        /// the previous one resolves.
        /// </summary>
        const float FIRST_GANG_MIN_DELAY = 1f * 60f;
        const float FIRST_GANG_MAX_DELAY = 2.5f * 60f;
        const float GANG_GAP_MIN = 2.5f * 60f;
        const float GANG_GAP_MAX = 7f * 60f;
        /// <summary>
        /// The first gang appears 18 to 30 units from the player, later ones 18 to 45.
        /// </summary>
        const float FIRST_GANG_MIN_DIST = 18f;
        const float FIRST_GANG_MAX_DIST = 30f;
        const float GANG_MIN_DIST = 18f;
        const float GANG_MAX_DIST = 45f;
        /// <summary>
        /// Each gang's linger time is drawn between 90 and 200 seconds.
        /// </summary>
        const float GANG_LINGER_MIN = 1.5f * 60f;
        const float GANG_LINGER_MAX = 200f;
        /// <summary>
        /// Delay before trying again when a gang can't be sent or placed yet.
        /// </summary>
        const float GANG_RETRY_SECONDS = 10f;

        /// <summary>
        /// Square bound for gang spots, set in Initialize from the half-extent minus the margin.
        /// </summary>
        float _arenaMaxR;
        float _halfExtent = 60f;
        float _circleR = 53f;
        const float OUTCROP_SNAP_RANGE = 8f;       // a live slot this close becomes the outcrop instead
        /// <summary>
        /// Random bearings tried per call before TryPickOutcrop gives up.
        /// </summary>
        const int BEARING_TRIES = 12;

        /// <summary>
        /// Drops only when a gang is beaten; Update stops sending gangs once it reaches zero.
        /// </summary>
        int _gangsUnbeaten;
        /// <summary>
        /// True while a gang is on the field, so at most one is out at a time.
        /// </summary>
        bool _gangOut;
        /// <summary>
        /// Starts at float.MaxValue so Update sends nothing before Initialize schedules the first
        /// gang.
        /// </summary>
        float _nextGangAt = float.MaxValue;
        /// <summary>
        /// Switches the distance band from the first-gang range to the later one.
        /// </summary>
        bool _firstGangSent;
        /// <summary>
        /// Looked up by the Player tag in Update when not yet cached.
        /// </summary>
        Transform _playerT;
        int _lastSide = -1;        // bearing quadrant of the previous gang; every next is a new one
        /// <summary>
        /// Read for the gang's name in Update and incremented inside SpawnCronyGangAt, so the name
        /// suffix and member indices match.
        /// </summary>
        int _gangCounter;
        /// <summary>
        /// Outcrop centres at Y 0; grows whenever TryPickOutcrop lays a new spot.
        /// </summary>
        readonly List<Vector3> _outcrops = new List<Vector3>();
        static readonly Color GangCampRockCol = new Color(0.34f, 0.32f, 0.30f);
        const float GANG_CAMP_ROCK_RADIUS = 8f;
        List<Vector3> _allTreeSlots;

        //---------------------
        // Initial Spawn Setup
        //---------------------
        public void Initialize(List<Vector3> treePositions, float sceneHalfExtent)
        {
            // A tree is kept only if it is at least 8 from the origin, inside the square bound and
            // inside the play circle; at half-extent 60 a tree at (30, 40) lies 50 out and is
            // kept, one at (5, 5) lies about 7.07 out and is dropped.
            var usableSlots = new List<Vector3>();
            float edgeLimit  = sceneHalfExtent - PERIMETER_MARGIN;
            _arenaMaxR = edgeLimit;
            _halfExtent = sceneHalfExtent;
            _circleR    = sceneHalfExtent - playfield_inset;

            foreach (var treePos in treePositions)
            {
                float planarDist = new Vector2(treePos.x, treePos.z).magnitude;

                if (planarDist < SPAWN_SAFE_RADIUS) continue;
                if (Mathf.Abs(treePos.x) > edgeLimit || Mathf.Abs(treePos.z) > edgeLimit) continue;
                if (planarDist > _circleR) continue;

                usableSlots.Add(treePos);
            }

            // Fisher–Yates shuffle; integer Random.Range excludes its upper bound, so j runs from
            // 0 to i.
            for (int i = usableSlots.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (usableSlots[i], usableSlots[j]) = (usableSlots[j], usableSlots[i]);
            }

            // Three separate copies, so popping one list leaves the others whole.
            _groundSlots = new List<Vector3>(usableSlots);
            _canopySlots = new List<Vector3>(usableSlots);
            _allTreeSlots = new List<Vector3>(usableSlots);

            // Added only when absent, so a second Initialize does not stack another director.
            if (GetComponent<EncounterDirector>() == null)
                gameObject.AddComponent<EncounterDirector>();
            // Only in the scene named NormalForest, and again only when absent.
            if (SceneManager.GetActiveScene().name == "NormalForest"
                && GetComponent<PathwayToMiririx.Audio.CreatureFightMusic>() == null)
                gameObject.AddComponent<PathwayToMiririx.Audio.CreatureFightMusic>();
            //if approaching something bad, make noise.
            ApproachWarnings.Attach(gameObject);
            // Models are preloaded before any gang member is created.
            BribableMinion.PreloadModels();
            // Scaled(5) stays 5 at half-extent 60; at 90 the area factor is 2.25 and 5 becomes 11.
            // Fewer spawn if ground slots run out.
            var monsters = SpawnGroundCounted<Monster>(Scaled(5));
            foreach (var m in monsters)
                m.KillPointsOverride = 600;     

            //---------------
            // Spawn porcupines 
            var porcupines = SpawnGroundCounted<Porcupine>(Scaled(4));
            foreach (var q in porcupines)
                q.KillPointsOverride = 250;
            //--------------------------------------------

            //--------------
            // Initialize the five gangs
            CroniesGang.ResetForNewHunt();
            // Runs after monsters and porcupines, so outcrops take the ground slots those left.
            BuildGangOutcrops();
            // Unbeaten gangs don't lower this, so gangs keep coming until five are beaten.
            _gangsUnbeaten = GANG_COUNT;
            _nextGangAt = Time.time + Random.Range(FIRST_GANG_MIN_DELAY, FIRST_GANG_MAX_DELAY);
            // With the -gangsoon command-line argument the first gang is due 12 seconds after
            // Initialize.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-gangsoon") >= 0)
                _nextGangAt = Time.time + 12f;   
            //-------------------------------------

            // Spawn 8 bats perched in the canopy
            for (int b = 0; b < 8 && _canopySlots.Count > 0; b++)
            {
                // The loop condition ensures a slot remains before popping; each bat is jittered
                // up to 0.6 on X and Z.
                Vector3 treePos = PopCanopySlot();
                var batObj = new GameObject($"Enemy_Bat_{b}");
                batObj.transform.SetParent(transform);

                batObj.transform.position = new Vector3(
                    treePos.x + Random.Range(-0.6f, 0.6f),
                    CANOPY_HEIGHT,                                   
                    treePos.z + Random.Range(-0.6f, 0.6f)
                );

                var bat = batObj.AddComponent<Bat>();
                bat.KillPointsOverride = 150;
            }
            //--------------------------
            if (SceneManager.GetActiveScene().name == "NormalForest" )
            {
                // The forest's quests.
                var quests = gameObject.AddComponent<ForestQuests>();
                // The quest tracker counts only these as roaming monsters; guardian monsters from
                // OnItemSpawned are not passed in.
                quests.SetMonsters(monsters);
                // porcupines.Count is the number actually spawned, which can be below the scaled
                // request.
                gameObject.AddComponent<SmallCreatures>().Begin(_circleR, porcupines.Count);
            }
            //-------------------------
            gameObject.AddComponent<WitchCoven>().Begin(_circleR);
            // The toyol band and bottle appear only in NormalForest; the coven and MayatHidupRiser
            // are added in any scene.
            if (SceneManager.GetActiveScene().name == "NormalForest") {
                gameObject.AddComponent<ToyolBand>();
                BigBottle.Spawn(transform, _circleR);
            }
            gameObject.AddComponent<MayatHidupRiser>();
        }

        //-------------------------
        // Trigger on Item Placed
        //-------------------------

        /// <summary>
        /// A placed item may draw a guardian: always when magical, otherwise by chance.
        /// </summary>
        public void OnItemSpawned(Vector3 pos, string label, bool isMagical)
        {
            // Random.value lies in [0, 1], so an ordinary item passes about 20% of the time;
            // magical items skip the roll.
            if (!isMagical && Random.value >= GUARD_CHANCE_ORDINARY) return;

            // Pruning first lets guardians already destroyed free their place under the cap.
            _guardians.RemoveAll(g => g == null);
            if (_guardians.Count >= Scaled(MAX_LIVE_GUARDIANS)) return;    // the forest has its share

            SpawnRandomGuardian(pos, label);
        }

        private void SpawnRandomGuardian(Vector3 itemPos, string itemLabel)
        {
            // Normalizing the sample gives a bare direction, so the spawn lands on a ring of
            // radius 2 around the item at ground height.
            Vector2 scatter = Random.insideUnitCircle.normalized * 2f;
            Vector3 spawnPos = new Vector3(itemPos.x + scatter.x, 0f, itemPos.z + scatter.y);

            // One or the other, by chance
            bool spawnCreature = Random.value < 0.5f;

            // Even odds between a Monster and a HagWitch.
            if (spawnCreature)
                SpawnGuardianCreature(spawnPos, itemLabel);
            else
                SpawnGuardianHagWitch(spawnPos, itemLabel);
        }

        private void SpawnGuardianHagWitch(Vector3 pos, string itemLabel)
        {
            var go = new GameObject("Enemy_HagWitch_guarding_" + itemLabel);
            go.transform.SetParent(transform);
            go.transform.position = pos;
            var hag = go.AddComponent<HagWitch>();
            // Set to the spawn point passed in, which lies on the 2-unit ring around the item.
            hag.GuardedItemPos = pos;     
            _guardians.Add(go);
        }

        private void SpawnGuardianCreature(Vector3 pos, string itemLabel)
        {
            var go = new GameObject("Enemy_Guardian_" + itemLabel);
            go.transform.SetParent(transform);
            go.transform.position = pos;
            var creature = go.AddComponent<Monster>();
            // Unlike the roaming monsters, this one is given a guard post at its spawn point.
            creature.HasGuardPost = true;   
            creature.GuardPost = pos;
            _guardians.Add(go);
        }

        //---------------------
        // Spawn ground enemy
        //---------------------
        private List<T> SpawnGroundCounted<T>(int count) where T : ForestEnemyBase
        {
            // Stops early when ground slots run out, so the result may hold fewer than count; each
            // spawn is jittered up to 1.2 on X and Z at Y 0.
            var spawned = new List<T>();
            for (int i = 0; i < count && _groundSlots.Count > 0; i++)
            {
                var pos = PopGroundSlot();
                var obj = new GameObject($"Enemy_{typeof(T).Name}_{i}");
                obj.transform.SetParent(transform);
                obj.transform.position = new Vector3(
                    pos.x + Random.Range(-1.2f, 1.2f),
                    0f,
                    pos.z + Random.Range(-1.2f, 1.2f)
                );
                spawned.Add(obj.AddComponent<T>());
            }

            return spawned;
        }

        /// <summary>
        /// Scales a tuned count by floor area through ForestScale.Count, using the half-extent set
        /// in Initialize.
        /// </summary>
        int Scaled(int tuned) => ForestScale.Count(tuned, _halfExtent);

        //----------------------------
        // One flagged rock ring per outcrop, for the whole hunt.
        //----------------------------
        private void BuildGangOutcrops()
        {
            // Each outcrop consumes a ground slot and gets a rock patch of radius 8.
            for (int i = 0; i < Scaled(OUTCROP_COUNT) && _groundSlots.Count > 0; i++)
            {
                var slot = PopGroundSlot();
                var outcrop = new Vector3(slot.x, 0f, slot.z);
                _outcrops.Add(outcrop);
                GroundSurface.CreatePatch(transform, "RockPatch_Outcrop", outcrop,
                    GANG_CAMP_ROCK_RADIUS, GangCampRockCol, SurfaceType.Rocks);
            }
        }

        void Update()
        {
            // Does nothing while a gang is out, after five are beaten, or before the due time.
            if (_gangOut || _gangsUnbeaten <= 0 || Time.time < _nextGangAt) return;
            // A fight in progress or no room in the director defers the attempt by ten seconds
            // rather than dropping it.
            if (ForestEnemyBase.AnyFightInProgress || !EncounterDirector.HasRoom)
            {

                _nextGangAt = Time.time + GANG_RETRY_SECONDS;

                return;
            }

            // With no Player-tagged object this returns without rescheduling, so the check repeats
            // next frame.
            if (_playerT == null) { 
                var p = GameObject.FindGameObjectWithTag("Player");
                if(p == null)
                    return ;
                _playerT = p.transform;
            }


            // Before the first gang the band is 18–30; after it, 18–45.
            float minD = _firstGangSent ? GANG_MIN_DIST : FIRST_GANG_MIN_DIST;
            float maxD = _firstGangSent ? GANG_MAX_DIST : FIRST_GANG_MAX_DIST;

            if (!TryPickOutcrop(minD, maxD, out Vector3 target)) { 
                _nextGangAt = Time.time + GANG_RETRY_SECONDS;
                return ;
            }
            
   
            // _gangCounter is read here, before SpawnCronyGangAt increments it.
            var gang = SpawnCronyGangAt(target, _gangCounter.ToString());
            gang.LingerSeconds = Random.Range(GANG_LINGER_MIN, GANG_LINGER_MAX);
            // OnGangResolved clears _gangOut and schedules the next gang.
            gang.Resolved += OnGangResolved;
            _gangOut = true;
            _firstGangSent = true;

        }

        //-------------------
        // Gang Outcrops
        //-------------------
        bool TryPickOutcrop(float minD, float maxD, out Vector3 outcrop)
        {
            outcrop = Vector3.zero;

            // never a quadrant twice running
            int side;
            // Rerolls until the quadrant differs from the last one; _lastSide starts at -1, so the
            // first pick is free.
            do { side = Random.Range(0, 4); } while (side == _lastSide);


            // Flattens the facing; if the player looks nearly straight up or down the flat vector
            // is near zero and world forward is used.
            Vector3 fwd = _playerT.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            // Atan2(x, z) measures yaw from +Z toward +X, the same sense as rotation about Y in
            // Quaternion.Euler.
            float baseYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

            for (int i = 0; i < BEARING_TRIES; i++)
            {
                // Side 0 centres on the player's facing, 1 on the right, 2 behind, 3 on the left,
                // each spread ±45 degrees; facing +Z with side 1 gives a yaw from 45 to 135.
                float yaw = baseYaw + side * 90f + Random.Range(-45f, 45f);
                float dist = Random.Range(minD, maxD);

                var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                var raw = _playerT.position + dir * dist; raw.y = 0f;
                // A candidate must lie within the square bound, inside the play circle, at least 8
                // from the origin and 8 clear of every keep-out zone.
                if (Mathf.Abs(raw.x) > _arenaMaxR || Mathf.Abs(raw.z) > _arenaMaxR) continue;
                if (new Vector2(raw.x, raw.z).magnitude > _circleR) continue;
                if (new Vector2(raw.x, raw.z).magnitude < SPAWN_SAFE_RADIUS) continue;
                if (ForestKeepOut.Contains(raw, 8f)) continue;   // the spot is named elsewhere
                
                // An outcrop within snap range stands in for the spot.
                outcrop = NearestOutcrop(raw, out float d);
                // With no outcrops the distance is float.MaxValue, so a new spot is always laid.
                if (d <= OUTCROP_SNAP_RANGE)
                {
                    _lastSide = side;
                    return true;
                }

                // A new spot earns rocks.
                outcrop = raw;
                // Remembering the new spot lets later gangs within 8 of it reuse it.
                _outcrops.Add(outcrop);
                GroundSurface.CreatePatch(transform, "RockPatch_Outcrop", outcrop,
                    GANG_CAMP_ROCK_RADIUS, GangCampRockCol, SurfaceType.Rocks);

                _lastSide = side;
                return true;
            }

            // After twelve rejected bearings the quadrant is left unrecorded, and Update retries
            // ten seconds later.
            return false;     
        }

        /// <summary>
        /// Distance is measured on XZ only; an empty list yields Vector3.zero with float.MaxValue.
        /// </summary>
        Vector3 NearestOutcrop(Vector3 target, out float dist)
        {
            dist = float.MaxValue;
            Vector3 best = Vector3.zero;
            foreach (var o in _outcrops)
            {
                var flat = o - target;
                flat.y = 0f;
                float d = flat.magnitude;
                if (d < dist) { dist = d; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Handler for the gang's Resolved event.
        /// </summary>
        void OnGangResolved(bool beaten)
        {
            if (beaten){
                // Only beaten gangs count toward the five; an unbeaten gang still frees the field.
                _gangsUnbeaten--;
                ForestQuests.GangBeaten();
            }

            _gangOut = false;
            // The next gang is due 150 to 420 seconds later either way.
            _nextGangAt = Time.time + Random.Range(GANG_GAP_MIN, GANG_GAP_MAX);
        }

        CroniesGang SpawnCronyGangAt(Vector3 centre, string nameSuffix)
        {
            var go = new GameObject("CroniesGang_" + nameSuffix);
            go.transform.SetParent(transform);
            go.transform.position = new Vector3(centre.x, 0f, centre.z);

            var gang = go.AddComponent<CroniesGang>();

            // Leader in the centre, the other two behind on either side.
            var offsets = new Vector3[] {
                Vector3.zero,
                new Vector3(-1.6f, 0f, -1.2f),
                new Vector3(1.6f, 0f, -1.2f)
            };

            // The offsets use world axes, so the followers stand toward -Z of the leader whatever
            // way the player faces; all three members share gangIdx.
            int gangIdx = _gangCounter++;
            for (int i = 0; i < 3; i++)
            {
                bool leader = i == 0;
                Vector3 memberPos = centre + offsets[i];
                var m = SpawnGangMember(go.transform,
                    new Vector3(memberPos.x, 0f, memberPos.z), gangIdx, i);
                
                // Member 0 is registered as the leader.
                m.Gang = gang;
                gang.Register(m, leader);
            }
            
            return gang;
        }

        BribableMinion SpawnGangMember(Transform parent, Vector3 pos, int gangIdx, int memberIdx)
        {
            var go = new GameObject($"Crony_g{gangIdx}_m{memberIdx}");
            go.transform.SetParent(parent);
            go.transform.position = new Vector3(pos.x, 0f, pos.z);

            var m = go.AddComponent<BribableMinion>();
            // Dwarf or elf at even odds.
            m.Kind = Random.value < 0.5f ? BribableMinion.Race.Dwarf : BribableMinion.Race.Elf;

            return m;
        }


        //--------------------------
        // Get & Remove Spawn Slot
        //--------------------------
        private Vector3 PopGroundSlot()
        {
            // Callers check Count > 0 first, since an empty list would throw; taking from the end
            // avoids shifting the list.
            int lastIndex = _groundSlots.Count - 1;
            var pos = _groundSlots[lastIndex];
            _groundSlots.RemoveAt(lastIndex);
            return pos;
        }

        private Vector3 PopCanopySlot()
        {
            // Same as PopGroundSlot, on the canopy list.
            int lastIndex = _canopySlots.Count - 1;
            var pos = _canopySlots[lastIndex];
            _canopySlots.RemoveAt(lastIndex);
            return pos;
        }

    }
}
