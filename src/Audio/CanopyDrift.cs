/*
 * Each frame this offsets the object's local position from Home by three Perlin noise samples.
 * That sways it about ±3 m sideways and ±1 m vertically. The seed picked in Awake keeps separate
 * instances out of step.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Sways a presence slowly about its home in the canopy.</summary>
    public sealed class CanopyDrift : MonoBehaviour
    {
        public Vector3 Home;
        private float _seed;

        private void Awake()
        {
            _seed = Random.Range(0f, 100f);
        }

        private void Update()
        {
            float t = Time.time * 0.04f;
            transform.localPosition = Home + new Vector3((Mathf.PerlinNoise(_seed, t) - 0.5f) * 6f,
                                                         (Mathf.PerlinNoise(_seed + 10f, t) - 0.5f) * 2f,
                                                         (Mathf.PerlinNoise(_seed + 20f, t) - 0.5f) * 6f);
        }
    }
}
