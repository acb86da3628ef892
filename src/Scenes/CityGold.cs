using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// GOLD: three bags of 250 hidden a few steps off the blocks between the buildings, and up
    /// to fifteen finds of five to twenty coins lying in the streets. Each calls with the gold
    /// locator sound, taking turns with the other items; a bag also announces itself by voice
    /// ("Gold to be collected") the first time its turn comes, and collecting plays the gold
    /// take-away cue and adds the gold. A bag wears its model where the libraries carry it,
    /// primitives otherwise: a gold-toned bag or a few gold discs.
    /// </summary>
    public static class CityGold
    {
        public const int BAGS = 3;
        public const int BAG_GOLD = 250;
        public const int COIN_FINDS = 15;
        public const int COIN_MIN = 5, COIN_MAX = 20;

        public static void Scatter(Transform root, List<Vector3> blocks,
                                   IList<float> streets, float half, float clear)
        {
            var call = Resources.Load<AudioClip>("Audio/SFX/Locaters/Gold_Coin_Echo_Locater");
            var pool = new GameObject("CityGold").transform; pool.SetParent(root, false);
            var spots = new List<Vector3>();
            var free = new List<Vector3>(blocks);
            // THE THREE BAGS: each beside a different, randomly chosen block, 3 to 16 m off it
            // along x or z
            int b = 0;
            // Each bag takes a different block, removed from free. With fewer than three blocks
            // there are fewer bags, and b counts them.
            for (; b < BAGS && free.Count > 0; b++)
            {
                int i = UnityEngine.Random.Range(0, free.Count);
                var near = free[i]; free.RemoveAt(i);
                // The bag sits 3 to 16 m to either side of its block, along one axis only.
                float off = UnityEngine.Random.Range(3f, 16f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                var at = UnityEngine.Random.value < 0.5f
                    ? new Vector3(near.x, 0.2f, near.z + off)
                    : new Vector3(near.x + off, 0.2f, near.z);
                Find(pool, at, true, BAG_GOLD, call);
                spots.Add(at);
            }
            // THE COIN FINDS: pieces lying in the streets, five to twenty each, kept off the
            // terraces, off Miririx's start, and at least 15 m apart from each other and the bags
            int done = 0;
            // Capped at 499 tries, so the loop always ends, and done may stay below fifteen.
            for (int att = 0; done < COIN_FINDS && ++att < 500 && streets.Count > 0; )
            {
                float line = streets[UnityEngine.Random.Range(0, streets.Count)];
                // Kept 15 m inside the half-width at both ends.
                float along = UnityEngine.Random.Range(-half + 15f, half - 15f);
                float drift = UnityEngine.Random.Range(-3.5f, 3.5f);   // lying in the road, not on the line
                // Each value in streets is a line position, used as either an x line or a z line.
                var at = UnityEngine.Random.value < 0.5f
                    ? new Vector3(line + drift, 0.05f, along)
                    : new Vector3(along, 0.05f, line + drift);
                // Rejects the square within clear of the origin on both axes.
                if (Mathf.Abs(at.x) < clear && Mathf.Abs(at.z) < clear) continue;   // Miririx's start
                if (MiririxCityController.InTerrace(at)) continue;
                bool apart = true;
                // 225 is 15 squared, and spots holds the bags as well as the coins.
                foreach (var s in spots) if ((s - at).sqrMagnitude < 225f) { apart = false; break; }
                if (!apart) continue;
                // The int upper bound of Random.Range is exclusive, hence COIN_MAX + 1, giving 5
                // to 20 coins.
                Find(pool, at, false, UnityEngine.Random.Range(COIN_MIN, COIN_MAX + 1), call);
                spots.Add(at);
                done++;
            }
            Debug.Log($"[CITY] gold: {b} bags of {BAG_GOLD} in the alleys, {done} finds of coins in the streets");
        }

        static void Find(Transform parent, Vector3 at, bool bag, int amount, AudioClip call)
        {
            var go = new GameObject(bag ? "AlleyGoldBag" : "StreetCoins");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            // the bag's model where the libraries carry it; primitives otherwise, and always
            // for the coins
            if (!bag || !ItemLooks.Dress(go.transform, "Bag of Gold", -0.15f))
            for (int k = 0, kn = bag ? 1 : 4; k < kn; k++)
            {
                var m = GameObject.CreatePrimitive(bag ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
                m.transform.SetParent(go.transform, false);
                m.transform.localPosition = bag ? Vector3.zero
                    : new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), -0.03f, UnityEngine.Random.Range(-0.25f, 0.25f));
                m.transform.localScale = bag ? new Vector3(0.35f, 0.3f, 0.35f) : new Vector3(0.09f, 0.008f, 0.09f);
                m.GetComponent<Renderer>().material.color = new Color(0.95f, 0.78f, 0.22f);
                // Only the trigger below should meet the player. Destroy takes effect at the end
                // of the frame.
                UnityEngine.Object.Destroy(m.GetComponent<Collider>());
            }
            var tr = go.AddComponent<SphereCollider>();
            tr.isTrigger = true;
            tr.radius = 0.9f;
            var find = go.AddComponent<CityGoldFind>();
            find.Bag = bag;
            find.Amount = amount;
            // Without the call clip the find stays silent and stays out of the turn-taking, but it
            // can still be collected.
            if (call == null) return;
            var b = go.AddComponent<AudioHomingBeacon>();
            b.Clip = call;
            b.FacingConeDot = 0.05f;
            // the bag calls from further off than the coins, which are heard close only
            b.SourceMinDistance = bag ? 2.5f : 1.5f;
            b.SourceMaxDistance = bag ? 16f : 7f;
            b.MaxDistanceForLerp = bag ? 14f : 6f;
            // polls at random between the two intervals, taking turns with the other items
            b.MinInterval = bag ? 2.4f : 3.5f; b.MaxInterval = bag ? 3.8f : 6f;
            b.VolumeBase = bag ? 0.7f : 0.35f;   // the coins softer than the bag
            b.VolumeFacingBoost = 0.3f;
            b.TakesTurns = true;
            // Registered with the beacon's reach, and unregistered by CityGoldFind when it is
            // taken.
            ItemSoundTurns.Register(go.transform, b.SourceMaxDistance);
            AttentionFocus.AddCallingItem(go.transform, null);
        }
    }

    public sealed class CityGoldFind : MonoBehaviour
    {
        public bool Bag;
        public int Amount;
        private bool _taken, _announced;

        /// <summary>A bag says "Gold to be collected" the first time its sound's turn comes
        /// around, so the ear isn't left waiting for the bag's voice.</summary>
        void Update()
        {
            // Announces only once, and never after the find is taken.
            if (!Bag || _announced || _taken || !ItemSoundTurns.HasTurn(transform)) return;
            _announced = true;
            Speech.Say("Gold to be collected.");
        }

        void OnTriggerEnter(Collider other)
        {
            if (_taken || other.GetComponent<PlayerController>() == null) return;
            // Set first, so a second collider entering in the same step cannot pay out twice.
            _taken = true;
            // the gold take-away cue: full volume for a bag, softer for coins
            var got = Resources.Load<AudioClip>("Audio/Cues/Gold_Taken");
            // PlayClipAtPoint plays on its own object, so the cue outlasts the Destroy below.
            if (got != null) AudioSource.PlayClipAtPoint(got, transform.position, Bag ? 1f : 0.6f);
            if (Bag) PlayerStats.GainBag(Amount);
            else PlayerStats.GainGold(Amount);
            Debug.Log($"[CITY] {(Bag ? "a bag of gold" : "coins")} found: +{Amount}");
            // Leaves the turns before the object is destroyed.
            ItemSoundTurns.Unregister(transform);
            Destroy(gameObject);
        }
    }
}
