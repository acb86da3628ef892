/*
 * Gives a creature a visible model sized to a requested length, and makes that model bob and lean
 * while the creature moves. Dress spawns the model scaled along its depth, then hides the
 * creature's named placeholder meshes. StaticGait sits on the model and reads its parent's speed
 * each frame to animate it.
 */
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    public static class CreatureLooks
    {
        public static GameObject Dress(Transform creature, string model, float length,
            Vector3 localPos, params string[] hide)
        {
            if (ForestLooks.Skip("creatures")) return null;
            Vector3 size = Models.Size(model);
            // A zero or non-positive depth would make the scale below infinite or negative, so it
            // returns null instead.
            if (size == Vector3.zero || size.z <= 0f) return null;

            // For example, a length of 2 and a model depth of 4 give a scale of 0.5.
            float scale = length / size.z;
            var node = Models.Spawn(model, creature, localPos, 180f, scale);
            if (node == null) return null;
            node.name = "Model";

            // Only direct children are searched, and every child with a matching name is hidden,
            // not just the first.
            foreach (string name in hide)
            {
                for (int i = 0; i < creature.childCount; i++)
                {
                    var kid = creature.GetChild(i);
                    if (kid.name != name) continue;
                    var m = kid.GetComponent<MeshRenderer>();
                    if (m != null) m.enabled = false;
                }
            }

            return node;
        }
    }

    public sealed class StaticGait : MonoBehaviour
    {
        public float BobHeight = 0.05f;
        public float BobRate = 2.6f;
        public float LeanDeg = 6f;

        Vector3 _lastPos;
        Vector3 _basePos;
        float _phase;
        Quaternion _baseRot;
        float _rearUntil;

        void Start()
        {
            // It reads the parent's position, so this component needs a parent to work.
            _lastPos = transform.parent.position;
            _basePos = transform.localPosition;
            _baseRot = transform.localRotation;
        }

        /// <summary>
        /// Calling it again replaces the end time rather than adding to it.
        /// </summary>
        public void Rear(float seconds) { _rearUntil = Time.time + seconds; }

        void LateUpdate()
        {
            Vector3 pos = transform.parent.position;
            float speed = (pos - _lastPos).magnitude /
                          Mathf.Max(Time.deltaTime, 0.0001f);
            _lastPos = pos;

            // Speed is measured against 1.5 units per second. At or above that, the full bob and
            // lean play; at rest, f is 0.
            float f = Mathf.Clamp01(speed / 1.5f);
            // The 0.15 floor keeps the phase turning slowly at rest, so motion resumes smoothly,
            // while the amplitudes below still drop to zero.
            _phase += Time.deltaTime * BobRate *
                      Mathf.Max(f, 0.15f) * 3.1415927f * 2f;

            float bob = Mathf.Sin(_phase) * BobHeight * f;
            // Using half the phase gives one side-to-side sway for every two bobs.
            float lean = Mathf.Sin(_phase * 0.5f) * LeanDeg * f;
            // While rearing, the model is pitched back 14 degrees about its x axis.
            float rear = Time.time < _rearUntil ? -14f : 0f;

            transform.localPosition = _basePos + new Vector3(0f, bob, 0f);
            transform.localRotation = _baseRot * Quaternion.Euler(rear, 0f, lean);
        }
    }
}
