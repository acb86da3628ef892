using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>Carried supplies: fruit, water, medicinal plants and fungi, taken for energy
    /// and healing. Wands and spirit tools in hand are kept here too.</summary>
    public static class Supplies
    {
        /// <summary>
        /// These ids key both the count and energy tables, so an id outside these four has no
        /// energy value.
        /// </summary>
        public const string Fruit = "fruit";
        public const string Water = "water";
        public const string Plant = "plant";
        public const string Fungus = "fungus";

        private static readonly Dictionary<string, int> _count = new Dictionary<string, int>
        {
            { Fruit, 0 }, { Water, 0 }, { Plant, 0 }, { Fungus, 0 }
        };
        private static readonly Dictionary<string, int> _energy = new Dictionary<string, int>
        {
            { Fruit, 10 }, { Water, 10 }, { Plant, 5 }, { Fungus, 15 }
        };
        // Items by their shop labels.
        private static readonly Dictionary<string, string> _fromLabel = new Dictionary<string, string>
        {
            { "Fruit", Fruit }, { "Water Bucket", Water }, { "Medicinal Plant", Plant }, { "Medicinal Fungus", Fungus }
        };

        /// <summary>
        /// An id that is not carried or not known reads as zero rather than throwing.
        /// </summary>
        public static int Count(string id) => _count.TryGetValue(id, out int n) ? n : 0;
        public static int TotalCount { get { int t = 0; foreach (int v in _count.Values) t += v; return t; } }
        public static string IdFromLabel(string label) => _fromLabel.TryGetValue(label, out string id) ? id : null;

        public static bool TryAddFromLabel(string label)
        {
            if (!_fromLabel.TryGetValue(label, out string id)) return false;
            // Every id in the label table is also a key of _count, so this indexer always finds
            // its entry.
            _count[id]++;
            return true;
        }

        /// <summary>
        /// Unknown ids and counts of zero or less are ignored. There is no upper limit.
        /// </summary>
        public static void Add(string id, int n) { if (_count.ContainsKey(id) && n > 0) _count[id] += n; }

        private static AudioSource _eatSrc;

        public static void Consume(string id)
        {
            // Only known ids can have a count above zero, so this guard also keeps ApplyEffect off
            // ids missing from the energy table.
            if (Count(id) <= 0) return;
            _count[id]--;
            ApplyEffect(id, speak: true);
        }

        /// <summary>Eat or drink one without the menu. Says so if there is none.</summary>
        public static void QuickTake(string id)
        {
            if (Count(id) > 0) { Consume(id); return; }
            // Any id other than fruit, water or plant gets the fungus message.
            string none = id == Fruit ? "No fruit." : id == Water ? "No water." : id == Plant ? "No medicinal plant." : "No medicinal fungus.";
            Accessibility.Speech.SayUrgent(none);
        }

        /// <summary>Eat/drink one of each thing you carry in one go, without the menu. Each
        /// item gives its own energy and effect; one announcement covers all of it.</summary>
        public static void ConsumeAll()
        {
            // Counts the items taken, so the shared announcement is skipped when nothing was
            // carried.
            int n = 0;
            foreach (string id in new[] { Fruit, Water, Plant, Fungus })
            {
                if (Count(id) <= 0) continue;
                _count[id]--;
                // Quiet here, so that one line covers every item and reports the energy after all
                // of them.
                ApplyEffect(id, speak: false);
                n++;
            }
            if (n > 0)
                Accessibility.Speech.SaySubtitled("You take everything you have.",
                    $"You take everything you have. Energy {PlayerStats.Energy}.");
        }

        private static void ApplyEffect(string id, bool speak)
        {
            PlayerStats.RestoreEnergy(_energy[id]);
            Debug.Log($"[SUPPLIES] took {id}; {Count(id)} left; energy {PlayerStats.Energy}");
            if (id == Fruit) PlayEating();     // a chewing sound, only for fruit
            // Fruit and water never heal, so they always get the plain message.
            bool healed = false;
            if (id == Plant) healed = PlayerStats.CurePoison();
            if (id == Fungus) healed = PlayerStats.HealGrievous();
            if (!speak) return;

            string spoken =
                id == Fruit ? "You eat the fruit." :
                id == Water ? "You drink the water." :
                id == Plant ? (healed ? "The medicinal plant draws out the poison." : "You chew the medicinal plant.") :
                              (healed ? "The fungus closes your wound." : "You eat the medicinal fungus.");
            Accessibility.Speech.SaySubtitled(spoken, $"{spoken} Energy {PlayerStats.Energy}.");
        }

        private static void PlayEating()
        {
            var clip = Resources.Load<AudioClip>("Audio/SFX/Supplies/Eat_Fruit_1");
            if (clip == null) return;
            // The source is made once, on first use, and kept hidden across scene loads.
            if (_eatSrc == null)
            {
                var go = new GameObject("[Eating]"); go.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(go);
                _eatSrc = go.AddComponent<AudioSource>();
                _eatSrc.playOnAwake = false; _eatSrc.spatialBlend = 0f;   // the player's own sounds are not placed in space
                var bound = go.AddComponent<Audio.BoundAudioSource>();
                bound.Bus = "SFX"; bound.SetBaseline(0.8f);
            }
            _eatSrc.PlayOneShot(clip);
        }

        public static void ResetForNewGame()
        {
            // The keys are copied first, so the loop writes counts without enumerating the
            // collection it changes.
            foreach (string k in new List<string>(_count.Keys)) _count[k] = 0;
            HasWand = false;
            WandInHand = false;
            ToolInHand = null;
            HasSuperWand = false;
            SpiritTools.Reset();
            SpiritWar.ResetForNewGame();
            Scenes.CastleStairs.ResetForNewGame();
            Scenes.CastleHunt.PendingTaken = null;          // a second life in the castle starts clean,
            Scenes.CastleHunt.PendingUpstairs = false;      // not back to where the last one ended
            Scenes.CastleHunt.PendingRooms = null;
        }

        // How many wands are carried.
        public static int Wands;

        /// <summary>
        /// Setting true keeps any wands already carried, or raises the count to one. Setting false
        /// drops them all.
        /// </summary>
        public static bool HasWand { get => Wands > 0; set => Wands = value ? Mathf.Max(Wands, 1) : 0; }
        public static bool WandInHand { get; private set; }
        public static void TakeWandInHand() { if (!HasWand) return; WandInHand = true; Debug.Log("[WAND] taken in hand"); Accessibility.Speech.SaySubtitled("You take the wand in your hand.", "You take the wand in your hand."); }
        public static void PutWandAway() { WandInHand = false; }
        /// <summary>Which spirit tool is in hand. Null for none.</summary>
        public static string ToolInHand { get; private set; }
        /// <summary>
        /// Only one thing can be in hand, so taking a tool clears the wand.
        /// </summary>
        public static void TakeToolInHand(string id) { ToolInHand = id; WandInHand = false; }   // one hand: the wand is put away
        public static void PutToolAway() { ToolInHand = null; }
        public static bool HasSuperWand;
        /// <summary>
        /// The count never goes below zero, and the wand leaves the hand even when more remain.
        /// </summary>
        public static void UseUpWand() { Wands = Mathf.Max(0, Wands - 1); WandInHand = false; }
    }
}
