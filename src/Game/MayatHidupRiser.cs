using UnityEngine;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   Raises one mayat hidup 4-8 minutes in, 30-40 m from the player and
    ///   within 45 m of the forest's centre. It waits out a fight in
    ///   progress or a full forest. Spawns the MayatHidup component itself.
    /// </summary>
    public sealed class MayatHidupRiser : MonoBehaviour
    {
        public float MinDelay = 240f;   // 4 minutes
        public float MaxDelay = 480f;   // 8 minutes

        private float _at;
        private bool _done;

        private void Start()
        {
            // 240-480 s by default. Both bounds can be set on the component.
            _at = Time.time + Random.Range(MinDelay, MaxDelay);
            var a = System.Environment.GetCommandLineArgs();
            // -mayatsoon cuts the wait to 10 s.
            if (System.Array.IndexOf(a, "-mayatsoon") >= 0) _at = Time.time + 10f;
        }

        private void Update()
        {
            if (_done || Time.time < _at) return;
            // Retried every 10 s until no fight is under way and the forest has room.
            if (ForestEnemyBase.AnyFightInProgress || !EncounterDirector.HasRoom)
            { _at = Time.time + 10f; return; }   // wait out a fight, a full forest
            var player = GameObject.FindGameObjectWithTag("Player");
            // With no player it tries again next frame, since _done is still false.
            if (player == null) return;
            // Set before spawning, so this riser raises only one.
            _done = true;
            // anywhere around the player, 30-40 m out, kept within 45 m of
            // the forest's centre
            float a = Random.Range(0f, Mathf.PI * 2f);
            float dist = Random.Range(30f, 40f);
            var at = player.transform.position
                   + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
            float maxFromCentre = 45f;
            var off = new Vector2(at.x, at.z);
            // The clamp pulls toward the world origin along the same bearing. Player at (40, 0,
            // 0), spot 35 m further out at (75, 0, 0): clamped to (45, 0, 0), 5 m from the player.
            if (off.magnitude > maxFromCentre) { off = off.normalized * maxFromCentre; at = new Vector3(off.x, 0f, off.y); }
            at.y = 0f;
            var go = new GameObject("Enemy_MayatHidup");
            // A child of the riser, so it goes if the riser is destroyed.
            go.transform.SetParent(transform);
            go.transform.position = at;
            go.AddComponent<MayatHidup>();
        }
    }
}
