using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using static UnityEngine.Models;

namespace PathwayToMiririx.Scenes
{
	// Visual upgrade for the forest: the coloured-box trees and boulders
	// keep their blind-mapper tags (cycle 'p' still finds them), but the
	// box mesh becomes invisible and a real mesh takes its place. Species
	// mix and per-tree scale come from a fixed seed so the same forest
	// grows on every run.
	public static class ForestLooks
	{
		struct Species { public string Model; public float Weight, MinScale, MaxScale; }

		static readonly Species[] Trees = new Species[]
		{
			new Species{ Model = "Nature/SM_Wafu_Cedar_01",        Weight = 0.55f, MinScale = 0.85f, MaxScale = 1.25f },
			new Species{ Model = "Nature/SM_Wafu_Maple_01",        Weight = 0.30f, MinScale = 1.10f, MaxScale = 1.50f },
			new Species{ Model = "Nature/SM_Wafu_WeepingWillow_01",Weight = 0.15f, MinScale = 1.00f, MaxScale = 1.35f },
		};
		static readonly Color DyingTint = new Color(0.58f, 0.56f, 0.44f); // bleached, tea-coloured - reads without looking poisonous
		static readonly Color RockTint = new Color(0.72f, 0.70f, 0.66f);

		// batching: the dressed trees of one species in a 24m cell share one
		// combined mesh. Harvest unbatches its one.
		const float CELL = 24f;
		static Dictionary<(int s, int cx, int cz), List<Placement>> _groups;
		static readonly Dictionary<Transform, (( int, int, int) key, int gi, int spec, float scale)> _dressed
			= new Dictionary<Transform, (( int, int, int) key, int gi, int spec, float scale)>();
		static readonly Dictionary<(int s, int cx, int cz), GameObject> _batches
			= new Dictionary<(int s, int cx, int cz), GameObject>();
		static readonly HashSet<Transform> _unbatched = new HashSet<Transform>();
		static Transform _root;
		static float _drawDistance;

		// -nolooks  = boxes everywhere (before/after comparison)
		// -nolooks-trees / -nolooks-rocks = just that part boxy
		internal static bool Off => Array.IndexOf(Environment.GetCommandLineArgs(), "-nolooks") >= 0;
		internal static bool Skip(string part)
			=> Off || Array.IndexOf(Environment.GetCommandLineArgs(), "-nolooks-" + part) >= 0;

		public static void DressTrees(Transform container, float drawDistance)
		{
			// drawDistance mirrors each forest's original tree-grid carve-out
			if (Skip("trees")) return;
			// A zero size is taken as the models being unavailable, so nothing is hidden.
			if (Size(Trees[0].Model) == Vector3.zero)
			{
				Debug.LogWarning("[LOOKS] tree models missing; box trees kept");
				return;
			}
			// Clear state from any earlier forest so stale transforms never land in a rebuilt
			// cell.
			_dressed.Clear();
			_batches.Clear();
			_unbatched.Clear();
			_groups = null;
			_root = null;

			// The fixed seed makes the forest repeat, but only while trees are visited in the same
			// child order and each takes exactly two draws (species, then scale). An extra draw
			// shifts every tree after it.
			var rng = new System.Random(20261022);
			var groups = new Dictionary<(int s, int cx, int cz), List<Placement>>();
			int n = 0;
			for (int ti = 0; ti < container.childCount; ti++)
			{
				var child = container.GetChild(ti);
				if (child.name != "Tree") continue;
				int s = Pick(rng);
				var sp = Trees[s];
				float scale = sp.MinScale + (float)rng.NextDouble() * (sp.MaxScale - sp.MinScale);
				var p = child.position;
				// FloorToInt keeps negative positions in their own cell: x = -3 gives cell -1 and
				// x = 30 gives cell 1. Plain truncation would fold both sides of zero into cell 0.
				var key = (s, Mathf.FloorToInt(p.x / CELL), Mathf.FloorToInt(p.z / CELL));
				if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<Placement>();
				list.Add(new Placement(p, child.eulerAngles.y, Vector3.one * scale));
				// gi indexes this tree's entry in the group list, and RebuildCell reads it back
				// from there. Group lists must therefore never be reordered or trimmed.
				_dressed[child] = (key, list.Count - 1, s, scale);
				Hide(child, "Trunk"); // the hitbox stays for everything else
				Hide(child, "Canopy");
				n++;
			}

			var root = new GameObject("TreeModels");
			root.transform.SetParent(container, false);
			foreach (var kv in groups)
			{
				// Placements are stored relative to the cell centre, and the batch is moved there.
				// Cell cx = 1 is centred at x = 36.
				Vector3 centre = new Vector3((kv.Key.cx + 0.5f) * CELL, 0f, (kv.Key.cz + 0.5f) * CELL);
				var local = new List<Placement>(kv.Value.Count);
				foreach (var pl in kv.Value) local.Add(new Placement(pl.Pos - centre, pl.Yaw, pl.Scale));
				var go = Models.Batch(Trees[kv.Key.s].Model, root.transform, local, DyingTint, false);
				if (go == null) continue;
				go.transform.position = centre;
				// culled at the old boxes' distance, without shadows
				var r = go.GetComponent<MeshRenderer>();
				r.drawDistance = drawDistance;
				r.shadowCastingMode = ShadowCastingMode.Off;
				_batches[kv.Key] = go;
			}
			_groups = groups;
			_root = root.transform;
			_drawDistance = drawDistance;
			Debug.Log($"[LOOKS] {n} trees dressed in {groups.Count} merged meshes");
		}

		// the Harvest asks first so an alive tree gets its own model back
		public static void Unbatch(Transform tree)
		{
			// A null _groups means no forest was dressed. A second call for the same tree does
			// nothing.
			if (tree == null || _groups == null || _unbatched.Contains(tree)) return;
			if (!_dressed.TryGetValue(tree, out var d)) return;
			// Mark it before the rebuild so the cell's new batch leaves this tree out.
			_unbatched.Add(tree);
			string m = Trees[d.spec].Model;
			// the tree drawn inside the combined batch cast no shadow; its
			// own model casts none either
			var go = Models.Spawn(m, tree, Vector3.zero, 0f, Vector3.one * d.scale, DyingTint);
			if (go != null)
			{
				var r = go.GetComponent<MeshRenderer>();
				r.drawDistance = _drawDistance;
				r.shadowCastingMode = ShadowCastingMode.Off;
			}
			RebuildCell(d.key, m);
		}

		// risen trees rejoin their cell: their own models go, and
		// the cell goes back into one batch with them
		public static void Rebatch(IEnumerable<Transform> trees)
		{
			var cells = new HashSet<(int, int, int)>();
			foreach (var tree in trees)
			{
				// Remove returns false for trees that were never unbatched, so only those are
				// processed.
				if (tree == null || !_unbatched.Remove(tree)) continue;
				if (!_dressed.TryGetValue(tree, out var d)) continue;
				for (int i = tree.childCount - 1; i >= 0; i--)
				{
					var ch = tree.GetChild(i);
					if (ch.name.StartsWith("Model_")) UnityEngine.Object.Destroy(ch.gameObject);
				}
				cells.Add(d.key);
			}
			// The set rebuilds each cell once, even when several of its trees fell.
			foreach (var cell in cells) RebuildCell(cell, Trees[cell.Item1].Model);
		}

		static void RebuildCell((int s, int cx, int cz) key, string model)
		{
			Vector3 centre = new Vector3((key.cx + 0.5f) * CELL, 0f, (key.cz + 0.5f) * CELL);
			var local = new List<Placement>();
			foreach (var kv in _dressed)
			{
				if (kv.Value.key != key) continue;
				// Destroyed transforms compare equal to null and are dropped from the batch.
				if (kv.Key == null || _unbatched.Contains(kv.Key)) continue;
				var pl = _groups[key][kv.Value.gi];
				local.Add(new Placement(pl.Pos - centre, pl.Yaw, pl.Scale));
			}
			if (_batches.TryGetValue(key, out var old) && old != null) UnityEngine.Object.Destroy(old);
			_batches.Remove(key);
			// An emptied cell keeps no batch at all.
			if (local.Count == 0 || _root == null) return;
			var go = Models.Batch(model, _root, local, DyingTint, true);
			if (go == null) return;
			go.transform.position = centre;
			var r = go.GetComponent<MeshRenderer>();
			r.drawDistance = _drawDistance;
			r.shadowCastingMode = ShadowCastingMode.Off;
			_batches[key] = go;
		}

		public static void DressBoulder(GameObject cube, float size)
		{
			if (Skip("rocks")) return;
			// make the model fit the old cube while keeping real proportions
			Vector3 m = Size("Nature/SM_Wafu_MossRock_L_01");
			if (m == Vector3.zero) return;
			// For size 3 and a model height of 1.5, h = 2. Width then lands in 1.98–2.42 and depth
			// in 1.71–2.09.
			float h = size / m.y;
			// This uses the shared Unity random, not the seeded one, so boulder proportions differ
			// between runs.
			var scale = new Vector3(h * 1.1f * (1f + UnityEngine.Random.Range(-0.1f, 0.1f)),
				h, h * 0.95f * (1f + UnityEngine.Random.Range(-0.1f, 0.1f)));
			var p = cube.transform.position;
			var go = Models.Spawn("Nature/SM_Wafu_MossRock_L_01", cube.transform.parent,
				new Vector3(p.x, 0f, p.z), cube.transform.eulerAngles.y, scale, RockTint);
			if (go == null) return;
			go.name = "BoulderModel";
			cube.GetComponent<MeshRenderer>().enabled = false; // hitbox only
		}

		static int Pick(System.Random rng)
		{
			float r = (float)rng.NextDouble(), acc = 0f;
			// Weights sum to 1.0, so r = 0.7 passes cedar (0.55) and stops at maple (0.85). The
			// fallback after the loop covers r above the rounded sum.
			for (int i = 0; i < Trees.Length; i++) { acc += Trees[i].Weight; if (r <= acc) return i; }
			return 0;
		}

		static void Hide(Transform tree, string child)
		{
			var t = tree.Find(child);
			var mr = t != null ? t.GetComponent<MeshRenderer>() : null;
			if (mr != null) mr.enabled = false;
		}
	}
}
