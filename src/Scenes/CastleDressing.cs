using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Dresses the castle blockout. It lays modular stone walls and floor tiles, pilasters,
    /// wall torches, the tower approach, the hall's corner props, and the dungeons with their
    /// remains. It adds the remains at the tower's foot and box colliders on the larger props.
    /// </summary>
    public static class CastleDressing
    {
        private const float HALL = 21f;
        private const float HALF_OPEN = 2.5f;
        private const float ROOM = 10f;
        private const float MODULE = 2.04f;
        private const float MODULE_DEPTH = 0.68f;
        private const float PROTRUDE = 0.12f;
        private const float ROW_H = 2.5f;
        private const float TILE = 3f;
        private const float CHUNK = 9f;

        /// <summary>
        /// Clads one straight stretch of wall with two rows of ModularStoneWall modules, each
        /// turned by the direction it faces. The stretch is split into a whole number of modules
        /// (about 2.04 units each), stretched to fit, and shifted 0.22 units against the facing
        /// direction.
        /// </summary>
        static void Clad(List<Models.Placement> list, Vector3 a, Vector3 b, Vector3 into)
        {
            float len = Vector3.Distance(a, b);
            if (len < 0.3f) return;
            // Each stretch is rounded to a whole number of modules, and each module is stretched
            // to fit. The 18.5-unit main-hall stretch gives 9 modules of about 2.056, a scale near
            // 1.008. Stretches under 0.3 are skipped, and anything shorter than one module still
            // gets one.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / MODULE));
            float piece = len / n;
            float yaw = YawFacing(into);
            // Modules sit 0.22 behind the wall line, on the side away from the room they face.
            Vector3 proud = into * -0.22f;
            for (int i = 0; i < n; i++)
            {
                Vector3 at = Vector3.Lerp(a, b, (i + 0.5f) / n) + proud;
                // The rows stand at 0 and 2.5. The height scale 2.5 / 2.04, about 1.23, makes each
                // module fill one row.
                for (int row = 0; row < 2; row++)
                    list.Add(new Models.Placement(
                        new Vector3(at.x, row * ROW_H, at.z),
                        yaw,
                        new Vector3(1f, ROW_H / MODULE, piece / MODULE)));
            }
        }
        private static readonly Color StoneTint = new Color(0.55f, 0.5f, 0.58f);

        // A little lighter than the stone, for props
        private static readonly Color PropTint = new Color(0.8f, 0.78f, 0.82f);

        private static readonly string[] Flames = { "Fire" };

        /// <summary>
        /// This order sets each dungeon's index in Dress, which picks its barrel corner, prop turns
        /// and rock. Reordering it changes the layout.
        /// </summary>
        private static readonly (string Dir, Vector3 Out)[] Compass =
        {
            ("north", Vector3.forward), ("south", Vector3.back), ("east", Vector3.right), ("west", Vector3.left),
        };

        /// <summary>
        /// The ModularFloor tiles, batched in chunks. There is a square grid over the main hall,
        /// two tiles across down each passage, and a grid over each wing's room.
        /// </summary>
        static void Floor(Transform root)
        {
            var placements = new List<Models.Placement>();
            var size = new Vector3(1.5f, 1f, 1.5f);
            // 42 / 3 rounds up to 14 tiles a side, centred from -19.5 to 19.5. At a 3-unit step
            // the grid spans ±21, out to the hall walls.
            int grid = Mathf.CeilToInt(2 * HALL / TILE);
            float first = -grid * TILE * 0.5f + TILE * 0.5f;
            // Turning by (i + j) % 4 quarter turns gives neighbouring tiles different turns.
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                    placements.Add(new Models.Placement(
                        new Vector3(first + i * TILE, -0.35f, first + j * TILE),
                        ((i + j) % 4) * 90f,
                        size));
            foreach (var (dir, outward) in Compass)
            {
                // along is outward turned a quarter turn on the ground, so forward gives right and
                // right gives back. The other methods build it the same way.
                var along = new Vector3(outward.z, 0f, -outward.x);
                // d takes 22.5, 25.5 and 28.5, giving three rows down each passage with tiles at
                // ±1.5 from its middle.
                for (float d = 22.5f; d < 29.5f; d += TILE)
                    for (int side = -1; side <= 1; side += 2)
                        placements.Add(new Models.Placement(
                            outward * d + along * (side * TILE * 0.5f) + Vector3.up * -0.35f, 0f, size));
                var c = CastleHunt.RoomCentre(dir);
                // ceil(20 / 3) = 7 tiles a side, centred from -9 to 9. The grid spans ±10.5, half
                // a unit past the room's walls.
                int n = Mathf.CeilToInt(2 * ROOM / TILE);
                float e = -n * TILE * 0.5f + TILE * 0.5f;
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        placements.Add(new Models.Placement(
                            c + outward * (e + i * TILE) + along * (e + j * TILE) + Vector3.up * -0.35f,
                            ((i + j) % 4) * 90f,
                            size));
            }
            Models.BatchChunked("ModularFloor", root, placements, CHUNK, StoneTint);
        }

        /// <summary>
        /// Gives a yaw in degrees from a ground direction: right gives 0, back 90, left 180 and
        /// forward -90.
        /// </summary>
        private static float YawFacing(Vector3 dir) => Mathf.Atan2(-dir.z, dir.x) * Mathf.Rad2Deg;

        /// <summary>
        /// A Column at each corner of the main hall, and a slimmer pair at each side of the hall.
        /// </summary>
        static void Pilasters(Transform root)
        {
            float h = 1.0162601f;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    Models.Spawn(
                        "Column", root,
                        new Vector3(x * HALL, 0f, z * HALL),
                        0f, new Vector3(0.7f, h, 0.7f), StoneTint);
            // Each side's pair stands 21.3 out, just past the wall line, and 11 either side of its
            // middle.
            foreach (var (_, outward) in Compass)
            {
                for (int s = -1; s <= 1; s += 2)
                    Models.Spawn(
                        "Column", root, outward * 21.3f + new Vector3(outward.z, 0f, -outward.x) * (s * 11f),
                        0f, new Vector3(0.55f, h, 0.55f), StoneTint);
            }
        }

        /// <summary>
        /// A wall torch on either side of each passage opening, facing into the main hall.
        /// </summary>
        static void PassageTorches(Transform root)
        {
            foreach (var (_, outward) in Compass)
            {
                var along = new Vector3(outward.z, 0f, -outward.x);
                // The torches stand 3.6 either side of each opening's middle, 1.1 beyond its 2.5
                // half-width, and face into the hall.
                for (int side = -1; side <= 1; side += 2)
                    WallTorch(root, outward * HALL + along * (side * 3.6f), -outward);
            }
        }

        /// <summary>
        /// A Torch_wall model at a wall point, with a flickering orange point light in front of
        /// it.
        /// </summary>
        static void WallTorch(Transform root, Vector3 wallPoint, Vector3 into)
        {
            // the torch's head reaches about 0.329 out from the wall
            float head = 0.329f;
            // The model is set out from the wall by half the head's reach, 1.3 up, and turned 90
            // degrees past the facing yaw.
            Models.Spawn(
                "Torch_wall", root, wallPoint + into * (head * 0.5f) + Vector3.up * 1.3f,
                YawFacing(into) + 90f, 0.7f, PropTint, Flames);
            var lightNode = new GameObject("TorchLight");
            lightNode.transform.SetParent(root, false);
            lightNode.transform.localPosition = wallPoint + into * 0.6f + Vector3.up * 1.9f;
            var fire = lightNode.AddComponent<Light>();
            fire.type = LightType.Point;
            fire.color = new Color(1.0f, 0.62f, 0.3f);
            fire.range = 6f;
            fire.intensity = 0.5f;
            var flicker = lightNode.AddComponent<BrazierFlicker>();
            // Both bases start at the light's own intensity of 0.5.
            flicker.BaseIntensity = flicker.OriginalBaseIntensity = 0.5f;
            flicker.Wobble = 0.18f;
            // Each torch gets its own random phase, so neighbouring torches need not flicker
            // together.
            flicker.PhaseOffset = Random.Range(0f, 10f);
        }

        /// <summary>
        /// The tower's approach: two Candelabrum_tall flanking it and a Carpet in front of it.
        /// </summary>
        static void TowerApproach(Transform root)
        {
            // -7.6 is 0.6 beyond the tower's south wall, the side with the door gap.
            float foot = -7.6f;
            for (int side = -1; side <= 1; side += 2)
                Models.Spawn(
                    "Candelabrum_tall", root, new Vector3(side * 2.3f, 0f, foot), 0f, 1f, PropTint);
            Models.Spawn(
                "Carpet", root, new Vector3(0f, 0f, -11.4f),
                0f, new Vector3(1f, 0.3f, 1.6f), new Color(0.75f, 0.7f, 0.72f));
        }

        /// <summary>
        /// Broken columns, rocks and bones in the main hall's corners.
        /// </summary>
        static void MainHallRuins(Transform root)
        {
            float h = HALL - 1.6f; // corner reach, clear of the pilasters
            Models.Spawn("Column_Broken", root, new Vector3(h, 0f, h), 30f, 1f, StoneTint);
            Models.Spawn("Rock1", root, new Vector3(h - 1.6f, 0f, h + 0.4f), 70f, 0.9f, StoneTint);
            Models.Spawn("Rock3", root, new Vector3(h + 0.5f, 0f, h - 1.7f), 200f, 0.8f, StoneTint);
            Models.Spawn("Column_Broken2", root, new Vector3(-h + 0.3f, 0f, h - 0.3f), 15f, 0.8f, StoneTint);
            Models.Spawn("Rock4", root, new Vector3(-h + 1.6f, 0f, h), 120f, 0.9f, StoneTint);
            Models.Spawn("Bones", root, new Vector3(-h + 0.4f, 0f, -h + 0.6f), 45f, 0.8f, PropTint);
            Models.Spawn("Rock2", root, new Vector3(-h + 1.8f, 0f, -h), 10f, 0.8f, StoneTint);
            Models.Spawn("Rock5", root, new Vector3(h - 0.4f, 0f, -h + 0.5f), 300f, 1.2f, StoneTint);
            Models.Spawn("Bones2", root, new Vector3(h - 1.6f, 0f, -h + 0.2f), 160f, 0.8f, PropTint);
        }

        /// <summary>
        /// Barrels, candelabra and a broken column in the upper hall's corners.
        /// </summary>
        static void UpperHallCorners(Transform root)
        {
            float h = HALL - 1.2f; // 19.8: the corner reach
            Models.Spawn("Barrel", root, new Vector3(h, 0f, h), 0f, 0.9f, PropTint);
            Models.Spawn("Barrel", root, new Vector3(h - 1.1f, 0f, h + 0.1f), 40f, 0.9f, PropTint);
            Models.Spawn("Candelabrum", root, new Vector3(-h, 0f, h), 0f, 1f, PropTint);
            Models.Spawn("Candelabrum", root, new Vector3(-h, 0f, -h), 0f, 1f, PropTint);
            Models.Spawn("Barrel", root, new Vector3(h, 0f, -h), 15f, 0.9f, PropTint);
            Models.Spawn("Column_Broken", root, new Vector3(h - 2.2f, 0f, -h + 0.2f), 80f, 0.8f, StoneTint);
        }

        /// <summary>
        /// A wing's dungeon room. It gets a wall torch on the far wall, bars on both side walls
        /// and two barrels in a far corner. The upper hall adds a candle and a candelabrum in the
        /// other far corner; the main hall adds bones there and a rock near the entrance. Remains
        /// are then scattered along the walls.
        /// </summary>
        static void Dungeon(Transform root, Vector3 rc, Vector3 dir, int index, bool upper)
        {
            var along = new Vector3(dir.z, 0f, -dir.x);
            WallTorch(root, rc + dir * ROOM, -dir);
            // 9.92 puts the bars just inside the side walls at ±10.
            foreach (int side in new[] { -1, 1 })
                Models.Spawn(
                    "Bars", root, rc + along * (side * 9.92f) + Vector3.up * 1.1f,
                    YawFacing(along), new Vector3(1f, 0.8f, 1f), PropTint);
            float q = ROOM - 0.75f; // 9.25
            // Even indices (north, east) put the barrels in the +along far corner and odd ones in
            // the -along corner. The upper hall's candle and candelabrum and the main hall's bones
            // take the other far corner.
            int near = index % 2 == 0 ? 1 : -1;
            Models.Spawn(
                "Barrel", root, rc + dir * q + along * (near * q), index * 37f, 0.85f, PropTint);
            Models.Spawn(
                "Barrel", root, rc + dir * (q - 1f) + along * (near * (q + 0.05f)),
                index * 53f + 20f, 0.8f, PropTint);
            if (upper)
            {
                Models.Spawn(
                    "Candle", root, rc + dir * (q + 0.1f) - along * (near * (q - 0.3f)),
                    0f, 0.9f, PropTint);
                Models.Spawn(
                    "Candelabrum", root, rc + dir * (q - 0.1f) - along * (near * (q - 1.4f)),
                    0f, 1f, PropTint);
            }
            else
            {
                Models.Spawn(
                    index % 2 == 0 ? "Bones2" : "Bones", root, rc + dir * (q - 0.2f) - along * (near * (q - 0.4f)),
                    index * 71f, 0.6f, PropTint);
                // With index 0 to 3 this picks Rock1 to Rock4. It sits by the entrance wall on the
                // barrels' side.
                Models.Spawn(
                    "Rock" + (1 + index % 5), root, rc - dir * (q - 0.4f) + along * (near * q),
                    index * 29f, 0.7f, StoneTint);
            }
            // The upper hall's dungeons get 2 remains and the main hall's get 4.
            int fallen = Remains.AlongWalls(root, rc, dir, ROOM, upper ? 2 : 4, PropTint);
            Debug.Log(
                $"[CASTLE] remains in the {(upper ? "upper" : "main")} hall's dungeon at {rc}: {fallen} piece(s)");
        }

        /// <summary>
        /// Seven remains scattered around the tower's outer wall, the third of them a body. The
        /// door side keeps its door gap clear.
        /// </summary>
        static void TowerFootRemains(Transform root)
        {
            float outer = 7.6f;
            // This adds one unit either side of the door's half-width. It uses the main hall's
            // door because these remains are only placed when upper is false.
            float doorHalf = CastleHunt.TowerDoor(false) * 0.5f + 1f;
            int placed = 0;
            for (int i = 0; i < 7; i++)
            {
                // Sides 0 to 3 are north, east, west and south. With i from 0 to 6 they run
                // 0,1,2,3,0,1,2, so only i = 3 lands on the door side, and the body (i = 2) lands
                // on the west side.
                int side = i % 4;
                float along = Random.Range(-outer + 0.6f, outer - 0.6f);
                if (side == 3 && Mathf.Abs(along) < doorHalf)
                    along = Mathf.Sign(along + 0.01f) * (doorHalf + Random.Range(0f, outer - doorHalf - 0.6f));
                Vector3 p = side switch
                {
                    0 => new Vector3(along, 0f, outer),
                    1 => new Vector3(outer, 0f, along),
                    2 => new Vector3(-outer, 0f, along),
                    _ => new Vector3(along, 0f, -outer),
                };
                // The body is set 4% further out, about 7.9, and turned 270 degrees. placed sums
                // what Body and Lone return, not the number of spots.
                placed += i == 2
                    ? Remains.Body(root, p * 1.04f, side * 90f + 90f, PropTint)
                    : Remains.Lone(root, p, PropTint);
            }
            Debug.Log($"[CASTLE] remains at the tower's foot: {placed} piece(s)");
        }

        /// <summary>
        /// Dresses the castle under root. With upper it adds the upper hall's corner props;
        /// otherwise it adds the main hall's ruins and the remains at the tower's foot. Last, it
        /// makes the larger props solid.
        /// </summary>
        public static void Dress(Transform root, bool upper)
        {
            // Walls: the main hall's sides either side of each opening, each passage's sides,
            // each room's far and side walls, and the walls either side of its entrance.
            var wall = new List<Models.Placement>();
            foreach (var (name, dir) in Compass)
            {
                var alongDir = new Vector3(dir.z, 0f, -dir.x);
                // The hall side is clad in two stretches, ±21 to ±2.5, which leaves a 5-unit
                // opening into each passage.
                Clad(wall, dir * HALL - alongDir * HALL, dir * HALL - alongDir * HALF_OPEN, -dir);
                Clad(wall, dir * HALL + alongDir * HALF_OPEN, dir * HALL + alongDir * HALL, -dir);
                // The passage walls run from 22 to 29.5 at ±2.5, each facing across to the other.
                for (int side = -1; side <= 1; side += 2)
                    Clad(
                        wall, dir * 22f + alongDir * (side * HALF_OPEN),
                        dir * 29.5f + alongDir * (side * HALF_OPEN), -alongDir * side);
                var rc = CastleHunt.RoomCentre(name);
                Clad(
                    wall, rc + dir * ROOM - alongDir * ROOM, rc + dir * ROOM + alongDir * ROOM,
                    -dir);
                for (int side = -1; side <= 1; side += 2)
                {
                    Clad(wall, rc + alongDir * (side * ROOM) - dir * ROOM,
                        rc + alongDir * (side * ROOM) + dir * ROOM, -alongDir * side);
                    // The entrance walls run from the opening's edge to the room's corners and
                    // face into the room.
                    Clad(wall, rc - dir * ROOM + alongDir * (side * HALF_OPEN),
                        rc - dir * ROOM + alongDir * (side * ROOM), dir);
                }
            }
            // The tower's walls stand at ±7. The candelabra and the foot remains sit at 7.6, just
            // outside them.
            const float outer = 7f;
            float doorHalf = CastleHunt.TowerDoor(upper) * 0.5f;
            // the tower's own: the north, east and west walls, the south one split round the door gap
            Clad(wall, new Vector3(-outer, 0f, outer), new Vector3(outer, 0f, outer), Vector3.forward);
            Clad(wall, new Vector3(outer, 0f, -outer), new Vector3(outer, 0f, outer), Vector3.right);
            Clad(wall, new Vector3(-outer, 0f, -outer), new Vector3(-outer, 0f, outer), Vector3.left);
            Clad(wall, new Vector3(-outer, 0f, -outer), new Vector3(-doorHalf, 0f, -outer), Vector3.back);
            Clad(wall, new Vector3(doorHalf, 0f, -outer), new Vector3(outer, 0f, -outer), Vector3.back);
            // All wall modules go into one batched call, before any prop is spawned.
            Models.BatchChunked("ModularStoneWall", root, wall, CHUNK, StoneTint);
            Floor(root);
            Pilasters(root);
            PassageTorches(root);
            TowerApproach(root);
            if (upper)
                UpperHallCorners(root);
            else
                MainHallRuins(root);
            int index = 0;
            foreach (var (name, dir) in Compass)
                Dungeon(root, CastleHunt.RoomCentre(name), dir, index++, upper);
            if (!upper)
                TowerFootRemains(root);
            // This must run last. MakeSolid only scans root's direct children, so anything spawned
            // after it gets no collider.
            MakeSolid(root);
        }

        // Props that get a box collider
        static readonly string[] Solid =
        {
            "Column", "Column_Broken", "Column_Broken2",
            "Rock1", "Rock2", "Rock3", "Rock4", "Rock5",
            "Barrel", "Candelabrum", "Candelabrum_tall",
        };

        /// <summary>
        /// Adds a box collider to every Model_ child whose model is listed in Solid. The box is
        /// sized to the mesh bounds and stands on the ground.
        /// </summary>
        static void MakeSolid(Transform root)
        {
            int done = 0;
            // Substring(6) strips the six-character "Model_" prefix, leaving the model name listed
            // in Solid.
            foreach (Transform child in root)
                if (child.name.StartsWith("Model_")
                        && System.Array.IndexOf(Solid, child.name.Substring(6)) >= 0
                        && child.GetComponent<MeshFilter>() is MeshFilter filter
                        && filter != null && filter.mesh != null)
                {
                    Vector3 size = filter.mesh.bounds.size;
                    // A zero-size mesh gets no collider and is not counted.
                    if (size == Vector3.zero) continue;
                    var box = child.gameObject.AddComponent<BoxCollider>();
                    box.size = size;
                    // Bounds are in the mesh's local space, as is the collider, so the child's
                    // scale applies to both. Raising the centre by half the height puts the box's
                    // base at the child's origin.
                    box.center = new Vector3(0f, size.y * 0.5f, 0f);
                    done++;
                }
            Debug.Log($"[CASTLE] {done} props made solid");
        }
    }
}
