using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   THE HIDDEN PEOPLE'S VOICES (orang bunian). Every 4-7 minutes a soft
    ///   mixture of voices begins 20-30 m from the player and calls for 40
    ///   seconds. A player who walks into them is taken: set down somewhere
    ///   else in the forest, with ten minutes lost. Once the jin's lamp is
    ///   smashed they stop for good.
    /// </summary>
    public sealed class OrangBunianLure : MonoBehaviour
    {
        private const float TAKE_RANGE = 3f;            // into the hidden kampung
        private const float LOST_SECONDS = 600f;        // ten minutes

        private float _nextAt;   // the next lure
        private float _endsAt;   // when the voices stop calling on their own
        private GameObject _lure;
        private Transform _player;

        private void Start()
        {
            // First lure comes 4-7 minutes in; -buniansoon cuts this to 10 s.
            _nextAt = Time.time + Random.Range(240f, 420f);
            var a = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(a, "-buniansoon") >= 0) _nextAt = Time.time + 10f;
        }

        private void Update()
        {
            // once the lamp is smashed the hidden people are gone for good
            if (SpiritWar.LampSmashed)
            {
                if (_lure != null) Destroy(_lure);
                // Disabled, so Update never runs again.
                enabled = false;
                return;
            }
            // the player is looked up again whenever the reference is lost,
            // as the character may be replaced
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go == null) return;
                _player = go.transform;
            }

            // Only one lure exists at a time; a new one waits for _nextAt.
            if (_lure == null)
            {
                if (Time.time < _nextAt) return;
                // the voices begin 20-30 m out, somewhere among the trees
                float a = Random.Range(0f, Mathf.PI * 2f);
                float dist = Random.Range(20f, 30f);
                // Placed around where the player is now. The voices stay put as the player moves.
                var at = _player.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
                // A fixed 1.2 m, not relative to the player's ground; the take check ignores
                // height.
                at.y = 1.2f;
                _lure = new GameObject("OrangBunianVoices");
                _lure.transform.position = at;
                var src = _lure.AddComponent<AudioSource>();
                src.clip = Resources.Load<AudioClip>("Audio/Ambiance/EvilForest/OrangBunian_Voices")
                           ?? SpiritSounds.BunianVoices();
                src.loop = true;
                src.spatialBlend = 1f;
                src.minDistance = 3f;
                src.maxDistance = 40f;    // gone at 40 m
                src.spatialize = true;
                SpatialSource.Ensure(src);
                src.Play();
                // Lasts 40 s unless the player walks in first.
                _endsAt = Time.time + 40f;
                Debug.Log("[BUNIAN] voices begin");
                // The take check starts from the next frame.
                return;
            }

            var d = _lure.transform.position - _player.position; d.y = 0f;
            // Measured across the ground only: within 3 m of the voices the player is taken.
            if (d.magnitude < TAKE_RANGE)
            {
                // taken: carried off and set down elsewhere
                Destroy(_lure); _lure = null;
                // The next lure is timed from the take, as it is after a fade.
                _nextAt = Time.time + Random.Range(240f, 420f);
                EvilForestClock.Lose(LOST_SECONDS);
                // The new spot is 40-90 m from the world origin, not from the player, at the
                // player's current height.
                float a = Random.Range(0f, Mathf.PI * 2f);
                float far = Random.Range(40f, 90f);
                var cc = _player.GetComponent<CharacterController>();
                // An enabled CharacterController can undo a direct position change, so it is
                // switched off around the move.
                if (cc != null) cc.enabled = false;
                _player.position = new Vector3(Mathf.Cos(a) * far, _player.position.y,
                                               Mathf.Sin(a) * far);
                if (cc != null) cc.enabled = true;
                Speech.SayUrgent("The voices close around you, and you are among the hidden "
                    + "people. When they let you go, you are somewhere else, and much time has passed.");
                Debug.Log("[BUNIAN] the player is taken: moved, 10 minutes lost");
            }
            else if (Time.time >= _endsAt)
            {
                Destroy(_lure); _lure = null;
                _nextAt = Time.time + Random.Range(240f, 420f);
                Debug.Log("[BUNIAN] voices fade");
            }
        }
    }
}
