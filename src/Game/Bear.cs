using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
#if GODOT
using Godot;
using Godot.Collections;
using FileAccess = System.IO.FileAccess;
using Array = System.Array;
using Environment = System.Environment;
#endif

// Forest predators: they patrol, notice the player, stalk, spring
// and strike.
namespace PathwayToMiririx.Game
{
    // A bear: a large, slow brown block who rears up and roars,
    // then charges. Patrols, and aggros when the player is near.
    public sealed class Bear : Predator
    {
        AudioClip _roarClip;

        public override string DisplayName => "bear";

        protected override void Start()
        {
            base.Start();
            Tier = PlayerStats.EnemyTier.LargeAnimal;
            Wound = PlayerStats.WoundTier.Large;
            MaxHealth = 5;
            _health = MaxHealth;
            DamageOnTouch = 10;
            MoveSpeed = 1.3f;
            SightRange = 12f;
            AttackRange = 1.9f;
            AttackCooldown = 1.6f;
            DeathZone = 1.1f;
            StrikeWindup = 0.85f; // the roar comes first
            // The pounce: springs from three to four and a half metres,
            // after an audible wind-up, and stops a metre short.
            PounceMin = 3f; PounceMax = 4.5f;
            PounceTelegraph = 0.9f;
            PounceDistance = 3f;
            PounceSpeed = 9f;
            PounceStopShort = 1f;
            PounceCooldown = 5f;
            CentreWidth = 2.25f;
            BuildVisual();
            _roarClip = MakeRoarClip();
            StrikeTelegraphClip = _roarClip; // the roar is the bear's telegraph
            PounceTelegraphClip = MakeSpringClip(70f, 0.9f); // a rumbling wind-up, deep and long
            PresenceClip = _roarClip;
            PresenceLine = "A bear is close by.";
            NoticedLine = "The bear has seen you.";
            StalkSeconds = 2.5f;
        }

        void BuildVisual()
        {
            var bodyGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bodyGo.name = "Body";
            bodyGo.transform.SetParent(transform);
            bodyGo.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            bodyGo.transform.localScale = new Vector3(1.2f, 1.1f, 1.9f);
            bodyGo.GetComponent<MeshRenderer>().material.color = new Color(0.24f, 0.16f, 0.10f);
            Object.Destroy(bodyGo.GetComponent<Collider>());

            var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            head.transform.SetParent(transform);
            head.transform.localPosition = new Vector3(0f, 1.1f, 1.05f);
            head.transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
            head.GetComponent<MeshRenderer>().material.color = new Color(0.18f, 0.12f, 0.08f);
            Object.Destroy(head.GetComponent<Collider>());

            var col = gameObject.AddComponent<CapsuleCollider>();
            col.height = 1.5f;
            col.radius = 0.7f;
            col.center = new Vector3(0f, 0.75f, 0f);

            var look = CreatureLooks.Dress(transform, "Animals/Bear", 2.2f,
                Vector3.zero, "Body", "Head");
            if (look != null)
            {
                _gait = look.AddComponent<StaticGait>();
                // Rear up to roar when the attack telegraphs.
                ForestEnemyBase.TelegraphStarted += OnTelegraphForLooks;
            }
        }

        void OnTelegraphForLooks(ForestEnemyBase who, ForestEnemyBase.TelegraphKind kind, float secondsToLand)
        {
            if (who == this && _gait != null)
                _gait.Rear(secondsToLand);
        }

        StaticGait _gait;

        void OnDestroy() => ForestEnemyBase.TelegraphStarted -= OnTelegraphForLooks;

        protected override void RunAI()
        {
            float dist = DistToPlayer();
            switch (_state)
            {
                case State.Patrol:
                    PatrolTick(dist, 8f);
                    break;
                case State.Aggro:
                    if (dist > LoseSightRange) _state = State.Patrol;
                    else PredatorAggroTick(dist);
                    break;
            }
        }

        void PlayRoar()
        {
            if (_voice != null && _roarClip != null) _voice.PlayOneShot(_roarClip);
        }

        // The spring wind-up: a sawtooth whose pitch rises as the time
        // runs out, over a floor of filtered noise that brightens.
        static AudioClip MakeSpringClip(float baseFreq, float dur)
        {
            int n = Mathf.CeilToInt(dur * 44100f);
            var data = new float[n];
            float floorLp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float u = t / dur;
                // Swell in, hold, fall away: never clipped at either end.
                float env = Mathf.Sin(Mathf.PI * Mathf.Min(1f, u * 1.15f));
                float white = UnityEngine.Random.Range(-1f, 1f);
                floorLp += Mathf.Lerp(0.05f, 0.45f, u) * (white - floorLp);
                float f = baseFreq * (1f + 0.8f * u); // rises as the time runs out
                float tone = (2f * ((f * t) % 1f) - 1f) * 0.35f;
                data[i] = (floorLp * 0.7f + tone) * env * 0.6f;
            }
            var clip = AudioClip.Create("PredatorSpring", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        // 1.2s low growl: a deep sawtooth under a slow wobble,
        // a tick of grit on it, fast attack and slow decay.
        static AudioClip MakeRoarClip()
        {
            float dur = 1.2f;
            int n = Mathf.CeilToInt(44100f * dur);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float env = Mathf.Exp(-1.8f * t) * (1f - Mathf.Exp(-8f * t));
                float baseF = 90f + 15f * Mathf.Sin(2f * Mathf.PI * 2.5f * t);
                float growl = (2f * ((baseF * t) % 1f) - 1f) * 0.45f
                            + (2f * ((baseF * 1.5f * t) % 1f) - 1f) * 0.3f;
                float grit = UnityEngine.Random.Range(-1f, 1f) * 0.2f;
                data[i] = (growl + grit) * env * 0.6f;
            }
            var clip = AudioClip.Create("BearRoar", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

}
