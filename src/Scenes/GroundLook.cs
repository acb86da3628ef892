using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes
{
	// Ground textures: tiled per world metre (with the triplanar keyword for
	// cave walls and ceilings), built on the renderer's own material and
	// tinted per place. One material per kind/tint/tiling so renderers
	// sharing it keep batching together.
	public static class GroundLook
	{
		public enum Kind { Earth, Cobble, Rubble, ForestFloor, Leaves, Mud, Rocky, CaveRock, Pebbles }

		/// <summary>
		/// Pebbles has no entry and falls to the flagstone texture.
		/// </summary>
		static string File(Kind k) => k switch
		{
			Kind.Earth => "Ground_Earth", Kind.Cobble => "Ground_Cobble", Kind.Rubble => "Ground_Rubble",
			Kind.ForestFloor => "Ground_ForestFloor", Kind.Leaves => "Ground_Leaves", Kind.Mud => "Ground_Mud",
			Kind.Rocky => "Ground_Rocky", Kind.CaveRock => "Ground_CaveRock",
			_ => "Ground_Flagstone"
		};

		/// <summary>
		/// The value is world metres per texture repeat.
		/// </summary>
		static float Tile(Kind k) => k switch
		{
			Kind.Cobble => 2.6f, Kind.Pebbles => 1.6f, Kind.Leaves => 2.5f, Kind.CaveRock => 4.0f,
			_ => 3.5f
		};

		static readonly Dictionary<string, Material> _mats = new();

		public static void Apply(Renderer r, Kind kind, Color tint, float tileMetres = 0f)
		{
			if (r == null) return;
			// A tiling of zero or less falls back to the kind's default.
			var t = tileMetres > 0f ? tileMetres : Tile(kind);
			// Tint and tiling are part of the key, so each combination gets its own shared
			// material, copied from whichever renderer asked first.
			var key = $"{kind}|{tint}|{t}";
			if (!_mats.TryGetValue(key, out var mat))
			{
				var tex = Resources.Load<Texture2D>("Visual/Ground/" + File(kind));
				// When the texture is missing, the renderer is left as is and nothing is cached,
				// so later calls look it up again.
				if (tex == null) { Debug.LogWarning("[GROUND] missing texture " + File(kind)); return; }
				var nrm = Resources.Load<Texture2D>("Visual/Ground/" + File(kind) + "_Normal");
				mat = new Material(r.sharedMaterial) { color = tint };
				// The scale is repeats per unit, so 3.5 m gives about 0.286.
				mat.mainTextureScale = new Vector2(1f / t, 1f / t);
				mat.EnableKeyword("_TRIPLANAR");
				// The normal map is optional.
				if (nrm != null) mat.SetTexture("_BumpMap", nrm);
				mat.mainTexture = tex;
				_mats[key] = mat; // cached shared: never destroyed
			}
			r.sharedMaterial = mat;
		}

		public static void Apply(GameObject g, Kind kind, Color tint, float tileMetres = 0f)
		{
			if (g != null) Apply(g.GetComponent<Renderer>(), kind, tint, tileMetres);
		}

		// Keeps the hue of the object's current colour but lifts its brightness
		// (scaled by lift, clamped between 0.12 and 1) so the texture detail
		// still reads on dark surfaces; the hue is blended 20% into white.
		public static void Keep(GameObject g, Kind kind, float lift = 2.2f, float tileMetres = 0f)
		{
			var r = g != null ? g.GetComponent<Renderer>() : null;
			if (r == null) return;
			var m = r.sharedMaterial != null ? r.sharedMaterial.color : Color.gray;
			// This is the luma of the current colour.
			var v = 0.3f * m.r + 0.59f * m.g + 0.11f * m.b;
			// Luma 0.25 with lift 2.2 gives 0.25 × 2.2 / 0.55 = 1; luma 0.05 gives 0.2.
			var s = Mathf.Clamp(v * lift / 0.55f, 0.12f, 1f);
			// Dividing by luma keeps only the hue; near-black has no hue and uses white.
			var h = v > 0.001f ? new Color(m.r / v, m.g / v, m.b / v) : Color.white;
			var c = Color.Lerp(Color.white, h, 0.2f) * s;
			// Channels are capped at 1 and alpha forced to 1 before use as the tint.
			Apply(r, kind, new Color(Mathf.Min(1f, c.r), Mathf.Min(1f, c.g), Mathf.Min(1f, c.b), 1f), tileMetres);
		}
	}
}
