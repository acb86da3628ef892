using System.Runtime.InteropServices;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
	public sealed class HeldBlade : UnityEngine.MonoBehaviour
	{
		// camera-parented blade: rests low in the forward view; a clash from
		// a side swings it toward that side and back
		const float SWEEP_SECONDS = 0.28f;
		/// <summary>
		/// There is one blade per camera; OnDestroy clears this so the next call builds a new one.
		/// </summary>
		static HeldBlade _instance;
		static bool _gave;
		Transform _blade;
		float _t = 1f;
		Vector3 _fromEuler, _toEuler, _fromPos, _toPos;
		static readonly Vector3 RestPos = new(0.38f, -0.42f, 0.75f);
		static readonly Vector3 RestEuler = new(-55f, 10f, -15f);

		public static void Swing(Transform player, PathwayToMiririx.Audio.SwordClash.Side side)
		{
			// the hero on their spot footage swings the same way - the camera
			// blade is hidden while that avatar stands in
			PlayerAvatar.Swing(side);
			// With no main camera there is no blade, and the swing does nothing on screen.
			var h = Ensure(player);
			if (h == null) return;
			// Restarting at 0 cuts short any sweep in progress.
			h._t = 0f;
			switch (side)
			{
				case PathwayToMiririx.Audio.SwordClash.Side.Left:
					h._fromEuler = new Vector3(-20f, 60f, -70f); h._toEuler = new Vector3(-10f, -70f, -90f);
					h._fromPos = new Vector3(0.45f, -0.1f, 0.7f); h._toPos = new Vector3(-0.45f, -0.25f, 0.7f); break;
				case PathwayToMiririx.Audio.SwordClash.Side.Right:
					h._fromEuler = new Vector3(-20f, -60f, 70f); h._toEuler = new Vector3(-10f, 70f, 90f);
					h._fromPos = new Vector3(-0.35f, -0.1f, 0.7f); h._toPos = new Vector3(0.5f, -0.25f, 0.7f); break;
				case PathwayToMiririx.Audio.SwordClash.Side.Up:
					h._fromEuler = new Vector3(-10f, 0f, 0f); h._toEuler = new Vector3(-80f, 0f, 0f);
					h._fromPos = new Vector3(0.15f, -0.35f, 0.6f); h._toPos = new Vector3(0.15f, 0.25f, 0.7f); break;
				case PathwayToMiririx.Audio.SwordClash.Side.Down:
					h._fromEuler = new Vector3(-40f, 0f, 0f); h._toEuler = new Vector3(40f, 0f, 0f);
					h._fromPos = new Vector3(0.15f, -0.1f, 0.7f); h._toPos = new Vector3(0.15f, -0.6f, 0.8f); break;
				// Any other side gets an overhead chop.
				default:
					h._fromEuler = new Vector3(-90f, 0f, 0f); h._toEuler = new Vector3(10f, 0f, 0f);
					h._fromPos = new Vector3(0.2f, 0.15f, 0.6f); h._toPos = new Vector3(0.05f, -0.35f, 0.9f); break;
			}
		}

		public static void ShowIfCarried(Transform player)
		{
			// -givesword: tester build gives the blade up front (fight testing)
			if (!_gave && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-givesword") >= 0)
			{
				_gave = true;
				if (!Game.Weapons.HasBlade()) Game.Weapons.Add("Sword");
			}
			// -givenet: tester build holds only the net, no weapons
			// -giveonly <Name words as Name_Words>: exactly one weapon, so a
			// tester build can demonstrate that one
			var gargs = System.Environment.GetCommandLineArgs();
			var gi = System.Array.IndexOf(gargs, "-giveonly");
			// -giveonly needs a following name, with underscores turned into spaces.
			if (!_gaveOnly && gi >= 0 && gi + 1 < gargs.Length)
			{
				_gaveOnly = true;
				Game.Weapons.Inventory.Clear();
				// -1 leaves no weapon active after the inventory is cleared.
				Game.Weapons.ActiveIdx = -1;
				Game.Weapons.Add(gargs[gi + 1].Replace('_', ' '));
			}
			// These flags share one latch, so -givenet is ignored once -giveonly has applied.
			if (!_gaveOnly && System.Array.IndexOf(gargs, "-givenet") >= 0)
			{
				_gaveOnly = true;
				Game.Weapons.Inventory.Clear();
				Game.Weapons.ActiveIdx = -1;
				Game.Net.Has = true;
			}
			if (_instance == null && Game.Weapons.HasBlade()) Ensure(player);
		}
		static bool _gaveOnly;

		static HeldBlade Ensure(Transform player)
		{
			if (_instance != null) return _instance;
			var cam = UnityEngine.Camera.main;
			if (cam == null) return null;
			var go = new UnityEngine.GameObject("HeldBlade");
			// Keeping the local pose makes RestPos and the swing poses relative to the camera.
			go.transform.SetParent(cam.transform, false);
			_instance = go.AddComponent<HeldBlade>();

			// blade: thin tall box, dull steel; hilt: short bar
			var bladeGo = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
			bladeGo.name = "Blade";
			bladeGo.transform.SetParent(go.transform, false);
			bladeGo.transform.localScale = new Vector3(0.035f, 0.012f, 0.85f);
			// The blade is pushed forward by about half its 0.85 length, so it starts at the hilt
			// at the pivot.
			bladeGo.transform.localPosition = new Vector3(0f, 0f, 0.42f);
			bladeGo.GetComponent<UnityEngine.MeshRenderer>().material.color = new UnityEngine.Color(0.72f, 0.74f, 0.78f);
			// Colliders are dropped so the camera-held blade never hits the world.
			UnityEngine.Object.Destroy(bladeGo.GetComponent<UnityEngine.Collider>());
			var hiltGo = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
			hiltGo.name = "Hilt";
			hiltGo.transform.SetParent(go.transform, false);
			hiltGo.transform.localScale = new Vector3(0.16f, 0.03f, 0.03f);
			hiltGo.GetComponent<UnityEngine.MeshRenderer>().material.color = new UnityEngine.Color(0.35f, 0.25f, 0.12f);
			UnityEngine.Object.Destroy(hiltGo.GetComponent<UnityEngine.Collider>());
			_instance._blade = go.transform;
			go.transform.localPosition = RestPos;
			go.transform.localRotation = UnityEngine.Quaternion.Euler(RestEuler);
			return _instance;
		}

		void Update()
		{
			// shown only while a blade is carried, hidden while a spot-footage
			// avatar stands in
			var vis = Game.Weapons.HasBlade() && !PlayerAvatar.Active;
			// Only the renderers are toggled, so Update keeps running while the blade is hidden.
			foreach (var m in GetComponentsInChildren<UnityEngine.MeshRenderer>()) m.enabled = vis;
			if (_t >= 1f) return;
			// Over 0.28 s, the swing goes out for the first 70% (about 0.2 s) with smoothstep,
			// then back to rest linearly for about 0.08 s.
			_t = UnityEngine.Mathf.Min(1f, _t + UnityEngine.Time.deltaTime / SWEEP_SECONDS);
			// to the side and back: slerp out over the first part, back over the rest
			if (_t < 0.7f)
			{
				var u = _t / 0.7f; u = u * u * (3f - 2f * u);
				transform.localRotation = UnityEngine.Quaternion.Slerp(UnityEngine.Quaternion.Euler(_fromEuler), UnityEngine.Quaternion.Euler(_toEuler), u);
				transform.localPosition = Vector3.Lerp(_fromPos, _toPos, u);
			}
			else
			{
				var u = (_t - 0.7f) / 0.3f;
				transform.localRotation = UnityEngine.Quaternion.Slerp(UnityEngine.Quaternion.Euler(_toEuler), UnityEngine.Quaternion.Euler(RestEuler), u);
				transform.localPosition = Vector3.Lerp(_toPos, RestPos, u);
			}
		}
		void OnDestroy() { if (_instance == this) _instance = null; }
	}
}
