using UnityEngine;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    /// <summary>
    ///   NAILTWIST: the spirit becomes a beautiful woman. She says "But I
    ///   won't marry you.", then "What did I reject you for? You might not
    ///   love your mother-in-law!", and vanishes into smoke. The piece ends
    ///   on a picture of the player, dejected.
    /// </summary>
    public sealed class NailTwist : MonoBehaviour
    {
        /// <summary>
        ///   The lines of the piece, in order: "But I won't marry you.",
        ///   "What did I reject you for?...", then the closing caption.
        /// </summary>
        public const string WONT_MARRY = "But I won't marry you.";
        /// <summary>
        /// Spoken and shown with quotation marks added around it, so the constant itself holds
        /// none.
        /// </summary>
        public const string MOTHER_IN_LAW = "What did I reject you for? You might not love your mother-in-law!";
        public const string CAPTION = "Dejected for being rejected.";

        private const float PICTURE_SECONDS = 4.5f;

        // the inset of the picture camera, at the top middle of the screen
        private static readonly Rect Window = new Rect(0.28f, 0.015f, 0.44f, 0.44f);

        private Transform _player;
        private bool      _langsuir;

        /// <summary>
        /// Only builds the object. The sequence runs from Start, which Unity calls after this
        /// returns, so the fields set here are already in place.
        /// </summary>
        public static void Play(Vector3 at, Transform player, bool langsuir)
        {
            // she stands at the given spot, on the player's ground level
            var go = new GameObject("NailTwist");
            // With no player, the spot keeps its own height.
            var ground = player != null ? player.position : at;
            go.transform.position = new Vector3(at.x, ground.y, at.z);
            var n = go.AddComponent<NailTwist>();
            n._player = player; n._langsuir = langsuir;
        }

        /// <summary>
        /// Unity runs this as a coroutine: 6.5 s to appear, 3 s, 4.5 s, 2.2 s of smoke, then 4.5 s
        /// of picture. The object is gone about 20.7 s after Play.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            Debug.Log("[NAILTWIST] she becomes a beautiful woman");
            // she faces the player
            if (_player != null)
            {
                var face = _player.position - transform.position; face.y = 0f;
                // Skips turning when the player is within 0.1 m across the ground, where the
                // direction would be near zero.
                if (face.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
            }
            SmokePuff.At(transform.position + Vector3.up * 1.2f, new Color(0.95f, 0.92f, 0.9f));
            // May return null, and every later use of woman checks for that.
            var woman = MalaySpirits.BeautifulWoman(gameObject, _langsuir);
            yield return new WaitForSeconds(6.5f);

            // her first words
            Line("WontMarry", "\"But I won't marry you.\" she says.", "She says: \"But I won't marry you.\"");
            if (woman != null) woman.Play("Idle_No_Loop", 0.2f, 1f);
            yield return new WaitForSeconds(3f);
            if (woman != null) woman.Play("Idle_Talking_Loop", 0.2f, 1f);

            // second beat: her punchline
            Line("MotherInLaw", "\"" + MOTHER_IN_LAW + "\"", "\"" + MOTHER_IN_LAW + "\"");
            yield return new WaitForSeconds(4.5f);

            // she vanishes into smoke
            Debug.Log("[NAILTWIST] she vanishes in smoke");
            SmokePuff.At(transform.position + Vector3.up * 1.2f, new Color(0.8f, 0.8f, 0.82f));
            SpiritTools.PlayVapour(transform.position, 0f);
            if (woman != null) woman.Hide("");
            Speech.Say("She vanishes into thin smoke.");
            yield return new WaitForSeconds(2.2f);

            // the aftermath, as a picture: the player slumped, seen from the
            // front in an inset view, with the caption
            Debug.Log("[NAILTWIST] picture: " + CAPTION);
            PlayerAvatar.Dejected(PICTURE_SECONDS);
            // Without a player there is no picture camera, but the caption still plays.
            Camera pictureCam = null;
            if (_player != null)
            {
                var camGo = new GameObject("NailTwistPicture");
                pictureCam = camGo.AddComponent<Camera>();
                pictureCam.fieldOfView = 40f;
                pictureCam.farClipPlane = 200f;
                var chest = _player.position + Vector3.up * 0.7f;
                // Places the camera 2.6 m in front of the player and 1.5 m up, looking down at the
                // chest 0.7 m up, so the player is seen from the front.
                var spot = _player.position + _player.forward * 2.6f + Vector3.up * 1.5f;
                camGo.transform.position = spot;
                camGo.transform.rotation = Quaternion.LookRotation((chest - spot).normalized, Vector3.up);
                pictureCam.inset = Window; pictureCam.enabled = true;
                var lampGo = new GameObject("NailTwistLamp");
                var lamp = lampGo.AddComponent<Light>();
                // Placed locally, the lamp sits 0.6 m right, 0.4 m up and 0.3 m ahead of the
                // camera. It is removed when the camera's object is destroyed.
                lampGo.transform.SetParent(camGo.transform, false);
                lampGo.transform.localPosition = new Vector3(0.6f, 0.4f, 0.3f);
                lamp.type = LightType.Point; lamp.range = 7f; lamp.intensity = 2.2f;
                lamp.color = new Color(1f, 0.9f, 0.78f);
            }
            Line("Dejected", CAPTION, CAPTION);
            yield return new WaitForSeconds(PICTURE_SECONDS);
            if (pictureCam != null) Destroy(pictureCam.gameObject);
            Debug.Log("[NAILTWIST] over");
            Destroy(gameObject);
        }

        /// <summary>
        ///   One beat of the piece: its recorded line where the clip ships
        ///   (Audio/Speech/Spirits), otherwise the spoken text through TTS;
        ///   the subtitle is shown either way.
        /// </summary>
        private void Line(string part, string spoken, string subtitle)
        {
            var clip = Resources.Load<AudioClip>("Audio/Speech/Spirits/NailTwist_" + part);
            // The recorded clip is used only when a player is known; otherwise the line goes
            // through TTS.
            if (clip != null && _player != null)
            {
                // Each beat adds its own source to this object, and all go with it at the end. A
                // spatial blend of 0 plays at one level wherever she stands.
                var src = gameObject.AddComponent<AudioSource>();
                src.clip = clip; src.spatialBlend = 0f; src.Play();
                Speech.SaySubtitled("", subtitle);
            }
            else
            {
                Speech.SaySubtitled(spoken, subtitle);
            }
            Debug.Log("[NAILTWIST] " + subtitle);
        }
    }
}
