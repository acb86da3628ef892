using UnityEngine;
using PathwayToMiririx.Game;
using System.Linq;

namespace PathwayToMiririx.Scenes
{
	/// <summary>Remains of the dead: skulls, ribs and bones laid out as a
	/// fallen body or as loose pieces, tinted; sometimes a piece is missing.</summary>
	public static class Remains
	{
		/// <summary>
		/// Base model scale for every piece. A body multiplies it by its size, e.g. 0.34 × 0.9 =
		/// 0.306.
		/// </summary>
		public const float PIECE_SCALE = 0.34f;
		static readonly string[] Skulls = { "Remains/Skull_1", "Remains/Skull_2" };
		static readonly string[] Singles = { "Remains/Bone_1", "Remains/Bone_2", "Remains/Bone_3", "Remains/Bone_4" };
		static readonly string[] Piles = { "Remains/Bone_Pile_1", "Remains/Bone_Pile_2", "Remains/Bone_Pile_3",
		                       "Remains/Bone_Pile_4", "Remains/Bone_Pile_5" };
		/// <summary>
		/// The int overload excludes the upper bound, so every entry can be picked.
		/// </summary>
		static string Pick(string[] options) => options[Random.Range(0, options.Length)];

		private static void Place(string model, float x, float z, float turn, bool sometimesGone, ref BodyFrame body)
		{
			if (sometimesGone && Random.value < 0.22f) return; // sometimes a piece is missing
			// Offsets are body-local, with x across and z toward the head. Each is jittered by up
			// to 0.06, turned to the body's yaw, then scaled by size only, not by PIECE_SCALE.
			var at = body.rot * new Vector3(x + Random.Range(-0.06f, 0.06f), 0, z + Random.Range(-0.06f, 0.06f)) * body.size;
			var piece = Models.Spawn(model, body.parent, body.at + at, body.yaw + turn + Random.Range(-15f, 15f), body.s, body.tint);
			// Skipped pieces and failed spawns are not counted.
			if (piece != null) body.n++;
		}

		/// <summary>
		/// Passed by ref so every Place adds to the same counter; a copy would lose the count.
		/// </summary>
		private struct BodyFrame { public Quaternion rot; public float size; public Transform parent; public Vector3 at; public float yaw, s; public Color tint; public int n; }

		/// <summary>A body of remains: skull, ribcage, spine, pelvis, two arms and
		/// two legs; any piece but the ribcage is sometimes missing. Returns the
		/// number of pieces placed.</summary>
		public static int Body(Transform parent, Vector3 at, float yaw, Color tint, float size = 1f)
		{
			var f = new BodyFrame { size = size, parent = parent, at = at, yaw = yaw, tint = tint };
			f.rot = Quaternion.Euler(0f, f.yaw, 0f);
			f.s = PIECE_SCALE * f.size;
			Place(Pick(Skulls), Random.Range(-.1f, .1f), 0.62f, Random.Range(-60f, 60f), true, ref f);
			// Never skipped, so every body attempts at least one piece.
			Place("Remains/Bones_Ribcage", 0, 0.28f, 0, false, ref f); // lengthwise under the head
			Place("Remains/Bones_Spine", 0, 0.12f, 0, true, ref f);
			Place("Remains/Bones_Pelvis", 0, -0.2f, 0, true, ref f);
			Place("Remains/Bones_Arm", -0.27f, 0.22f, Random.Range(-25f, 10f), true, ref f);
			Place("Remains/Bones_Arm", 0.27f, 0.22f, Random.Range(-10f, 25f), true, ref f);
			Place("Remains/Bones_Leg", -0.10f, -0.6f, Random.Range(-12f, 6f), true, ref f);
			Place("Remains/Bones_Leg", 0.10f, -0.6f, Random.Range(-6f, 12f), true, ref f);
			return f.n;
		}
		/// <summary>A loose skull, a single bone or a little pile of them, tinted.</summary>
		public static int Lone(Transform parent, Vector3 at, Color tint)
		{
			var r = Random.value;
			// About 35% skull, 35% single bone and 30% pile.
			var model = r < 0.35f ? Pick(Skulls) : r < 0.7f ? Pick(Singles) : Pick(Piles);
			float s = PIECE_SCALE * (model.Contains("Pile") ? Random.Range(0.8f, 1.1f) : Random.Range(0.9f, 1.1f));
			return Models.Spawn(model, parent, at, Random.Range(0f, 360f), s, tint) != null ? 1 : 0;
		}

		/// <summary>A scatter of remains against the walls — some bodies, some skulls,
		/// some loose bone.</summary>
		public static int AlongWalls(Transform parent, Vector3 centre, Vector3 dir, float half, int count, Color tint)
		{
			// Perpendicular to dir in the ground plane: dir (0,0,1) gives (1,0,0).
			var right = new Vector3(dir.z, 0, -dir.x);
			int n = 0;
			float span = half - 0.5f;
			for (int k = 0; k < count; k++)
			{
				// Only three walls: 0 is the wall ahead along dir, and 1 and 2 are the sides. The
				// wall behind gets none.
				int side = Random.Range(0, 3);
				// Keeps 1.6 clear of the corners: half 5 gives span 4.5 and along within ±2.9.
				float along = Random.Range(-span + 1.6f, span - 1.6f);
				var at = side == 0 ? centre + dir * span + right * along
		                     : centre + right * (side == 1 ? -span : span) + dir * along;
				// Yaw in degrees of the direction from centre to that wall, with 0 along +z.
				float facing = Mathf.Atan2((side == 0 ? dir : right * (side == 1 ? -1 : 1)).x, (side == 0 ? dir : right * (side == 1 ? -1 : 1)).z) * Mathf.Rad2Deg;
				if (Random.value < 0.25f)
				{
					// Points from the wall back toward the centre, so the body lies 0.35 off the
					// wall.
					var inward = centre - at; inward.y = 0; inward.Normalize();
					n += Body(parent, at + inward * 0.35f, facing + 90f, tint, 0.9f);
				}
				else n += Lone(parent, at, tint);
			}
			return n;
		}
	}
}
