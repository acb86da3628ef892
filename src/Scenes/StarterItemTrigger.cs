/*
 * Lets the player take a starter item by walking into its trigger, or for the horse through
 * HorseWanderer calling TryPickup. TryPickup asks the gift host (CastleHunt, else
 * EldersChamberController) and its conductor whether the item may be taken, plays a rebuff thud if
 * it may not, and otherwise announces it, marks it taken, hides it and notifies the host. Taking
 * the sword also plays the host's teleport flyby and then loads the forest scene.
 */
using System.IO;
using PathwayToMiririx.Accessibility;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes
{
    public sealed class StarterItemTrigger : MonoBehaviour
    {
        public string Label;
        public bool   IsSword;
        public string TakenClipPath;

        /// <summary>
        /// _fired makes the pickup one-shot, and _lastRebuffTime limits the refusal sound and
        /// speech to once every 3.5 s.
        /// </summary>
        bool  _fired;
        float _lastRebuffTime;

        void OnTriggerEnter(Collider other) => HandlePickupContact(other);

        /// <summary>
        /// Stay keeps retrying while the player stands inside, so an item that becomes allowed
        /// later is taken without the player leaving and re-entering.
        /// </summary>
        void OnTriggerStay(Collider other)
        {
            if (_fired) return;
            HandlePickupContact(other);
        }

        void HandlePickupContact(Collider other)
        {
            if (_fired) return;
            if (other.GetComponent<PlayerController>() == null) return;
            TryPickup();
        }

        /// <summary>
        /// Returns true only the one time the item is taken, and false when it was already taken or
        /// is refused.
        /// </summary>
        public bool TryPickup()
        {
            if (_fired) return false;

            var host = FindFirstObjectByType<CastleHunt>() as IGiftHost;
            if (host == null)
                host = FindFirstObjectByType<EldersChamberController>();

            // With no host the sword check is skipped, and with no conductor the label check is
            // skipped.
            var c = host != null
                ? host.ActiveConductor
                : FindFirstObjectByType<LocaterConductor>();

            // The sword is refused, with spoken feedback, until the host reports it unlocked.
            if (IsSword && host != null && !host.SwordUnlocked)
            {
                if (Time.time - _lastRebuffTime > 3.5f)
                {
                    _lastRebuffTime = Time.time;
                    Speech.SayUrgent("The sword rebuffs you. It will let itself be taken only when you have gathered everything else.");
                    PlayRebuffThud();
                }
                return false;
            }

            // Other items are refused while the conductor does not report their label as active;
            // this refusal plays only the thud, with no speech.
            if (!IsSword && c != null && !c.IsActive(Label))
            {
                if (Time.time - _lastRebuffTime > 3.5f)
                {
                    _lastRebuffTime = Time.time;
                    PlayRebuffThud();
                }
                return false;
            }

            _fired = true;

            // A line from the host overrides the built-in lines. The default case lowercases the
            // label, so a label of Lantern would give "You take up the lantern."
            string takenOverride = host != null ? host.TakenLine(Label) : null;
            if (takenOverride != null)
            {
                Speech.SayUrgent(takenOverride);
            }
            else
            {
                switch (Label)
                {
                    case "Sword":
                        Speech.SayUrgent("You take up the sword. It fits your hand. Its magic will bear you once, no more. The chamber dissolves. The forest opens before you. From here on, it is only a sword. The hunt begins.");
                        break;
                    case "Bow":
                        Speech.SayUrgent("You take up the bow, a small quiver of ten arrows slung at your hip. Aim wisely.");
                        break;
                    case "Horse":
                        Speech.SayUrgent("A lame old horse steps forward and lowers its head to you. It is faithful. It will carry you as far as it can.");
                        break;
                    case "Gold":
                        Speech.SayUrgent("You take up a pouch of gold. It is heavier than it looks. Spend it wisely.");
                        break;
                    default:
                        var line = "You take up the " + Label.ToLowerInvariant() + ".";
                        Speech.SayUrgentSubtitled(line, line);
                        break;
                }
            }

            if (c != null)
                c.MarkTaken(Label);

            // Disabling the horse stops its Update, and through its OnDisable, its trot loop.
            var horse = GetComponent<HorseWanderer>();
            if (horse != null) horse.enabled = false;

            if (!string.IsNullOrEmpty(TakenClipPath))
                PlayTakenClip(TakenClipPath, transform.position);

            if (!IsSword)
            {
                // Each child except CreatureVoice is deactivated; CreatureVoice stays active so
                // its audio is not stopped, and when it is reached the Visual and Glint children
                // are deactivated too. The sword keeps all its children.
                foreach (Transform child in transform)
                {
                    if (child.name != "CreatureVoice") child.gameObject.SetActive(false);
                    else
                    {
                        var visual = transform.Find("Visual")?.gameObject;
                        if (visual != null) visual.SetActive(false);
                        var glint = transform.Find("Glint")?.gameObject;
                        if (glint != null) glint.SetActive(false);
                    }
                }
            }

            if (host != null)
                host.OnStarterItemCollected(Label);

            if (IsSword)
            {
                // The scene change waits 6 s, or the host's teleport duration plus 0.3 s.
                float delay = 6f;
                if (host != null)
                {
                    host.PlayTeleportFlyby();
                    delay = host.TeleportDurationSeconds + 0.3f;
                }
                StartCoroutine(TransitionToForestSoon(delay));
            }

            return true;
        }

        /// <summary>
        /// Plays a one-shot spatial source at the item's position, which destroys itself 0.5 s
        /// after the clip ends. A missing resource only logs a warning.
        /// </summary>
        static void PlayTakenClip(string resourcePath, Vector3 at)
        {
            var clip = Resources.Load<AudioClip>(resourcePath);
            if (clip == null)
            {
                Debug.LogWarning($"[ELDERS] Taken clip missing at Resources/{resourcePath}.");
                return;
            }
            var go = new GameObject("Taken_" + Path.GetFileName(resourcePath));
            go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f;
            src.maxDistance = 25f;
            src.volume = 0.9f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(src);
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(0.9f);
            src.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }

        /// <summary>
        /// The refusal thud is partly spatial (0.6), built fresh each time and destroyed after 1.5
        /// s, which is longer than its 0.65 s clip.
        /// </summary>
        void PlayRebuffThud()
        {
            var go = new GameObject("RebuffThud") { transform = { position = transform.position } };
            var src = go.AddComponent<AudioSource>();
            src.clip = MakeRebuffClip();
            src.spatialBlend = 0.6f;
            src.volume = 0.55f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 2f;
            src.maxDistance = 20f;
            src.Play();
            Destroy(go, 1.5f);
        }

        /// <summary>
        /// Builds 28665 samples at 44100 Hz of sin(2π f t), with f falling linearly from 180 to 90
        /// over the clip and the amplitude decaying with exp(-4.5t).
        /// </summary>
        static AudioClip MakeRebuffClip()
        {
            const int rate = 44100;
            const float secs = 0.65f;
            int n = Mathf.CeilToInt(rate * secs);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float f = Mathf.Lerp(180f, 90f, t / secs);
                float env = Mathf.Exp(-4.5f * t);
                s[i] = Mathf.Sin(2f * Mathf.PI * f * t) * env * 0.5f;
            }
            var clip = AudioClip.Create("RebuffThud", n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// Waits the given delay, then loads the NormalForest scene by name.
        /// </summary>
        System.Collections.IEnumerator TransitionToForestSoon(float delay)
        {
            yield return new WaitForSeconds(delay);
            SceneManager.LoadScene("NormalForest");
        }
    }
}
