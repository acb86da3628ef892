/*
 * Scatters flat muck patches that mark the player with a stench when stepped on, and later clears
 * that mark. Scatter builds one trigger patch per spot. Entering a patch plays a squelch footstep
 * through one shared, persistent audio source, and on the first contact it sets
 * PlayerStats.Stench, speaks a warning and soils the avatar. CleansingWatch, attached to a scene
 * only while the player is soiled, waits for a fight to end with the player alive, then calls
 * Cleanse. Cleanse clears both stench and gore and awards a bonus.
 */
using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    public sealed class CreatureMuck : MonoBehaviour
    {
        public const string StepInLine = "You step in something foul. The stench clings to you.";
        public const string HelpLine = "You stink of the creatures' muck.";
        public const string CleansedLine = "You survived. You wash off the gore and the muck at last. A shock to your system.";
        public const int CLEANSE_BONUS = 200;

        static AudioClip[] _steps;
        static AudioSource _src;
        static AudioClip _last;

        /// <summary>
        /// Each patch gets a colour darkened from the ground, a random radius, stretch and yaw, and
        /// has its cylinder collider replaced by a trigger box. Returns the number of spots.
        /// </summary>
        public static int Scatter(Transform parent, IList<Vector3> spots, Color ground, float y = 0.012f)
        {
            var col = new Color(ground.r * 0.72f, ground.g * 0.68f, ground.b * 0.6f);
            for (int i = 0; i < spots.Count; i++)
            {
                var p = spots[i];
                var s = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                s.name = "CreatureMuck";
                s.transform.SetParent(parent, false);
                float r = UnityEngine.Random.Range(0.6f, 1.1f);
                s.transform.position = new Vector3(p.x, y, p.z);
                s.transform.localScale = new Vector3(r * 2f, 0.01f, r * UnityEngine.Random.Range(1.3f, 2f));
                s.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                s.GetComponent<MeshRenderer>().material.color = col;
                UnityEngine.Object.Destroy(s.GetComponent<Collider>());
                var box = s.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // The patch's y scale is 0.01, so this box is 1.6 units tall and centred 0.4 units
                // up, reaching into the space above the flat disc.
                box.size = new Vector3(1f, 160f, 1f);
                box.center = new Vector3(0f, 40f, 0f);
                s.AddComponent<CreatureMuck>();
            }
            return spots.Count;
        }

        void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerController>() == null || Time.time - _lastAt < 1.5f) return;
            _lastAt = Time.time;
            PlayStep();
            // The squelch plays on every step, but the warning and soiling happen only on the
            // first contact.
            if (!PlayerStats.Stench)
            {
                PlayerStats.Stench = true;
                Speech.SayUrgent(StepInLine);
                PlayerAvatar.SetSoiled(true);
            }
            Debug.Log($"[MUCK] stepped in muck at {transform.position}");
        }

        static void PlayStep()
        {
            // Clips are loaded once, in order from 1 to 8, stopping at the first missing one. An
            // empty result is cached, so later steps stay silent.
            if (_steps == null)
            {
                var list = new List<AudioClip>();
                for (int i = 1; i <= 8; i++)
                {
                    var c = Resources.Load<AudioClip>($"Audio/SFX/Footsteps/Footstep_Muck_{i}");
                    if (c == null) break; list.Add(c);
                }
                _steps = list.ToArray();
            }
            if (_steps.Length == 0) return;
            if (_src == null)
            {
                // One hidden source is shared by all patches, kept across scene loads,
                // non-spatial, and routed to the SFX bus.
                var go = new GameObject("[CreatureMuck]") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _src = go.AddComponent<AudioSource>();
                _src.playOnAwake = false;
                _src.spatialBlend = 0.0f;
                var h = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                h.Bus = "SFX";
                h.SetBaseline(0.5f);
            }
            AudioClip pick;
            int g = 0;
            // Rerolls up to 8 times to avoid repeating the last clip, unless only one clip exists.
            do { pick = _steps[UnityEngine.Random.Range(0, _steps.Length)]; }
            while (pick == _last && _steps.Length > 1 && ++g < 8);
            _last = pick;
            _src.PlayOneShot(pick);
        }

        public static void Cleanse()
        {
            // Does nothing unless the player carries stench or gore. Otherwise it clears both
            // flags and grants 200 points once.
            if (!PlayerStats.Stench && !PlayerStats.GoreMarked) return;
            PlayerStats.Stench = false;
            PlayerStats.GoreMarked = false;
            PlayerAvatar.SetSoiled(false);
            Speech.SayUrgent(CleansedLine);
            PlayerStats.AwardBonus("Cleansed of the gore and muck", CLEANSE_BONUS, "Audio/SFX/Bonus_Points_Announcement");
            Debug.Log("[MUCK] cleansed after the first fight survived");
        }

        float _lastAt = -10f;
    }

    public sealed class CleansingWatch : MonoBehaviour
    {
        bool _wasFighting;

        public static void Attach(GameObject scene)
        {
            // Only added while the player is soiled, so clean players get no watcher.
            if (!PlayerStats.Stench && !PlayerStats.GoreMarked) return;
            scene.AddComponent<CleansingWatch>();
            Debug.Log($"[MUCK] cleansing waits for the first fight survived (stench {PlayerStats.Stench}, gore {PlayerStats.GoreMarked})");
        }

        void Update()
        {
            // Removes itself if something else has already cleared both marks.
            if (!PlayerStats.Stench && !PlayerStats.GoreMarked) { Destroy(this); return; }
            bool fighting = ForestEnemyBase.AnyFightInProgress;
            // Fires on the frame a fight stops, after a frame with a fight in progress, and only
            // if the player is alive.
            if (_wasFighting && !fighting && Protagonist.Health > 0)
            {
                CreatureMuck.Cleanse();
                Destroy(this);
            }
            _wasFighting = fighting;
        }
    }
}
