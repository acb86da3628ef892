/*
 * A shrine-guard enemy wanders near a guarded point and turns hostile once the player comes within
 * sight range. It then keeps its distance, cackles through a warm-up, and casts a telegraphed
 * spell that is fatal to the player if it lands. Start sets stats, builds a rigged model or a
 * primitive fallback, and loads recorded cackles. RunAI switches between Patrol and Aggro, and
 * TryCast snapshots an aim line before starting the CastCommit coroutine. At commit time the spell
 * fizzles, misses or kills, and ApplyDamage during a cast stops that coroutine through the shared
 * _casting and _castRoutine fields.
 */
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game;

public sealed class HagWitch : ForestEnemyBase
{
	// Generic witch — used as a shrine guard. Patrols near the item she guards,
	// turns hostile when the player gets close.
	public bool Coven;
	/// <summary>
	/// Centre of the patrol: each patrol target is a random point within PatrolRadius of it on the
	/// ground plane, at her own current height.
	/// </summary>
	public Vector3 GuardedItemPos;
	public float PatrolRadius = 4f;
	public float CastRange = 16f;
	public float MinKeepDistance = 5f;
	/// <summary>
	/// Negative means a random pick: half the time the hag, otherwise look 0. Only 1 and 2 have
	/// their own outfits; any other value falls to the wizard outfit.
	/// </summary>
	public int Look = -1;
	static readonly string[] Anims = new[]
	{
		"Characters/Anims/UAL1_Standard.glb",
		"Characters/Anims/UAL2_Standard.glb"
	};
	float _nextPresenceCall;
	/// <summary>
	/// Keeps the drifting-cackle line to a single utterance; it is also set on turning hostile, so
	/// the line is never spoken after she has seen the player.
	/// </summary>
	bool _presenceAnnounced;
	/// <summary>
	/// Set on every switch from Patrol to Aggro, so the warm-up repeats after she loses the player
	/// or is staggered.
	/// </summary>
	float _firstCastAt;
	float _nextWarmupCackle;
	bool _casting;
	Coroutine _castRoutine;
	float _castCommitTime;
	AudioClip _cackleClip;
	AudioClip _castClip;
	AnimatedModel _model;
	const float PRESENCE_HEAR = 30f;
	const float WARMUP_SECONDS = 6f;
	const float REACT_SECONDS = 1.2f;
	const float MIN_TELEGRAPH = 2f;
	const string CAST_WARNING = "The witch begins a killing spell. Dodge or interrupt.";

	public override string DisplayName
	{
		get { return "witch"; }
	}

	protected override State InitialState()
	{
		return State.Patrol;
	}

	protected override void Start()
	{
		base.Start();
		Tier = PlayerStats.EnemyTier.HagWitch;
		MaxHealth = 5;
		_health = MaxHealth;
		DamageOnTouch = 999;
		MoveSpeed = 1.4f;
		SightRange = 14f;
		LoseSightRange = 20f;
		// Copies CastRange as it stands at Start; a later change to CastRange does not reach
		// AttackRange.
		AttackRange = CastRange;
		AttackCooldown = 1.8f;
		// These replace the values assigned just above, so the effective ranges are 18 to notice
		// the player and 26 to lose them.
		SightRange = 18f;
		LoseSightRange = 26f;
		BuildVisual();
		_cackleClip = MakeCackleClip();
		_castClip = MakeCastClip();
		// One of several recorded cackles, picked at random per call.
		var takes = new List<AudioClip>();
		// Loads Witch_Cackle_1, _2 and so on until the first missing index, so a gap in the
		// numbering ends the list. With none found, _cackleTakes stays null.
		for (int i = 1; ; i++)
		{
			AudioClip s = Resources.Load<AudioClip>($"Audio/Enemies/Witch/Witch_Cackle_{i}");
			if (s == null) break;
			takes.Add(s);
		}
		if (takes.Count > 0) _cackleTakes = takes.ToArray();
		if (_voice != null)
		{
			var roar = gameObject.AddComponent<RoarDodge>();
			roar.Voice = _voice.transform;
			// Falls back to 1.1 seconds, the length of the synthesized cackle.
			roar.RoarSeconds = _cackleTakes != null ? _cackleTakes[0].length : 1.1f;
		}
	}

	AudioClip[] _cackleTakes;
	/// <summary>
	/// Each call picks again, so callers that check Cackle() and then play Cackle() may check one
	/// take and play another.
	/// </summary>
	AudioClip Cackle()
	{
		if (_cackleTakes == null) return _cackleClip;
		return _cackleTakes[Random.Range(0, _cackleTakes.Length)];
	}

	bool BuildModel()
	{
		bool hag = Look < 0 && Random.value < 0.5f;
		int look = Look < 0 ? 0 : Look;
		string dress;
		if (hag) dress = "Female_Peasant";
		else switch (look)
			{
				case 2: dress = "Female_Ranger"; break;
				case 1: dress = "Female_Noble"; break;
				default: dress = "Female_Wizard"; break;
			}
		string hair;
		if (hag) hair = "Hair_Long";
		else switch (look)
			{
				case 2: hair = "Hair_SimpleParted"; break;
				case 1: hair = "Hair_Buns"; break;
				default: hair = "Hair_Long"; break;
			}
		// A null result means the model could not be built; BuildVisual then leaves the primitive
		// shapes visible.
		var m = AnimatedModel.Build(gameObject, "Characters/Body/Superhero_Female_FullBody.gltf",
			new[] { "Characters/Outfits/" + dress + ".gltf", "Characters/Hair/" + hair + ".gltf" },
			true, Anims, 180f);
		if (m == null) return false;
		_model = m;
		if (hag)
		{
			// Ragged country dress, weather-bleached hair, a little past
			// middle age.
			m.Tint("Female_Peasant", new Color(0.42f, 0.4f, 0.36f));
			m.Tint("Hair", new Color(0.62f, 0.62f, 0.6f));
			m.Tint("SuperHero", new Color(0.8f, 0.78f, 0.72f));
			m.SetScale(0.93f);
		}
		else if (look == 1)
		{
			m.Tint("Female_Noble", new Color(0.36f, 0.35f, 0.34f));
			m.Tint("Hair", new Color(0.95f, 0.95f, 0.97f));
			m.Tint("SuperHero", new Color(0.78f, 0.78f, 0.8f));
			m.SetScale(1.08f);
		}
		else if (look == 2)
		{
			m.Tint("Female_Ranger", new Color(0.3f, 0.42f, 0.22f));
			m.Tint("Hair", new Color(0.85f, 0.35f, 0.15f));
			m.SetScale(0.9f);
		}
		else
		{
			m.Tint("Female_Wizard", new Color(0.32f, 0.16f, 0.42f));
			m.Tint("Hair", new Color(0.12f, 0.1f, 0.1f));
		}
		// The wand in her hand: LateUpdate keeps it at the hand and tilts it
		// with her facing. Hags carry none.
		if (!hag)
		{
			// Only non-hags get a wand, and LateUpdate does nothing without it.
			_wand = new GameObject("WitchWandInHand").transform;
			_wand.SetParent(transform, true);
			ItemLooks.MakeWitchWand(_wand, new Vector3(0f, -0.1f, 0f), look);
		}
		var anim = CreatureAnimator.Attach(this, m);
		anim.Idle = hag ? "Zombie_Idle_Loop" : "Spell_Simple_Idle_Loop";
		anim.Walk = hag ? "Zombie_Walk_Fwd_Loop" : "Walk_Loop";
		anim.Run = anim.Walk;
		anim.Attack = "Spell_Simple_Shoot";
		anim.Die = "Death01";
		anim.WalkSpeedRef = hag ? 0.9f : look == 2 ? 1.5f : 1.3f;
		Debug.Log($"[CHARACTER] {(hag ? "hag" : $"witch, look {look}")} body");
		return true;
	}

	void LateUpdate() // after Update sets her walk pose — hold the item on that pose's hand
	{
		if (_wand == null || _model == null) return;
		// If the bone is not found, the wand keeps its last position but is still re-tilted below.
		if (_model.BoneWorldPosition("hand_r", out Vector3 hand)) _wand.position = hand;
		// Tilted forward from her facing, further once she's dead.
		_wand.rotation = transform.rotation * Quaternion.Euler(IsDead ? 100f : 55f, 0f, 0f);
	}

	Transform _wand;

	void BuildVisual()
	{
		bool modeled = BuildModel();
		// The primitives are always created but hidden when the model exists. Their colliders are
		// removed so the single capsule below is her hit volume, spanning 0 to 2.3 units above her
		// feet.
		GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
		body.name = "Body";
		body.transform.SetParent(transform);
		body.transform.localPosition = new Vector3(0f, 0.85f, 0f);
		body.transform.localScale = new Vector3(0.55f, 1.7f, 0.55f);
		body.GetComponent<MeshRenderer>().material.color = new Color(0.22f, 0.12f, 0.3f);
		Destroy(body.GetComponent<Collider>());
		GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
		head.name = "Head";
		head.transform.SetParent(transform);
		head.transform.localPosition = new Vector3(0f, 1.85f, 0f);
		head.transform.localScale = new Vector3(0.48f, 0.48f, 0.48f);
		head.GetComponent<MeshRenderer>().material.color = new Color(0.85f, 0.8f, 0.75f);
		Destroy(head.GetComponent<Collider>());
		GameObject hat = GameObject.CreatePrimitive(PrimitiveType.Cube);
		hat.name = "Hat";
		hat.transform.SetParent(transform);
		hat.transform.localPosition = new Vector3(0f, 2.35f, 0f);
		hat.transform.localScale = new Vector3(0.55f, 0.7f, 0.55f);
		hat.GetComponent<MeshRenderer>().material.color = new Color(0.1f, 0.08f, 0.18f);
		Destroy(hat.GetComponent<Collider>());
		if (modeled) foreach (var p in new[] { body, head, hat }) p.GetComponent<MeshRenderer>().enabled = false;
		var col = gameObject.AddComponent<CapsuleCollider>();
		col.height = 2.3f;
		col.radius = 0.4f;
		col.center = new Vector3(0f, 1.15f, 0f);
	}

	protected override void RunAI()
	{
		float d = DistToPlayer();
		switch (_state)
		{
			case State.Patrol:
				// A new point is drawn every 3.5 to 6.5 seconds; between draws she keeps walking
				// toward the same one.
				if (Time.time >= _patrolPickTime)
				{
					Vector2 off = Random.insideUnitCircle * PatrolRadius;
					_patrolTarget = new Vector3(GuardedItemPos.x + off.x, transform.position.y, GuardedItemPos.z + off.y);
					_patrolPickTime = Time.time + Random.Range(3.5f, 6.5f);
				}
				MoveToward(_patrolTarget);
				TickPresence(d);
				if (d < SightRange && !HoldAggro)
				{
					_state = State.Aggro;
					_presenceAnnounced = true;
					_firstCastAt = Time.time + WARMUP_SECONDS; // first fight gets a chance to read her wind-up
					_nextWarmupCackle = Time.time + 2f;
					// If the warning sound reports a positive length, the first warm-up cackle
					// waits until it ends. Otherwise she cackles at once and again two seconds
					// later.
					float took = WitchWarning.Play(transform);
					if (took > 0f)
					{
						_nextWarmupCackle = Time.time + took;
					}
					else
					{
						PlayCackle();
					}
					Speech.SayUrgent("The witch has seen you.");
				}
				break;
			case State.Aggro:
				// Witches don't sprint at you — they keep their distance
				// and cast from range.
				Vector3 aHoriz = _playerT.position - transform.position;
				aHoriz.y = 0;
				if (aHoriz.magnitude < MinKeepDistance)
				{
					// Retreats along a direction away from the player chosen by TerrainTactics.
					// Outside that distance she only turns to face, and the tiny-length guard
					// keeps LookRotation off a zero vector.
					Vector3 away = TerrainTactics.PreferDir(_playerT.position, -aHoriz.normalized, MinKeepDistance + 1f, true);
					MoveToward(transform.position + away);
				}
				else if (aHoriz.sqrMagnitude > 0.0001f)
				{
					transform.rotation = Quaternion.LookRotation(aHoriz.normalized, Vector3.up);
				}
				// The witch marks the player the second she turns hostile (above) but never
				// fires until _firstCastAt — she cackles every two seconds over that time
				// so the player can track her by listening, then dodge.
				if (Time.time < _firstCastAt)
				{
					if (Time.time >= _nextWarmupCackle)
					{
						_nextWarmupCackle = Time.time + 2f;
						PlayCackle();
					}
				}
				else
				{
					if (d < CastRange) TryCast();
				}
				if (d > LoseSightRange) _state = State.Patrol;
				break;
		}
	}

	void TryCast()
	{
		if (!CooledDown) return;
		if (_casting) return;
		var utility = UtilityVoice.LookupClip(CAST_WARNING);
		// Example: a spoken warning clip of 2.5 s gives max(2, 2.5 + 1.2) = 3.7 s. With no clip it
		// is 3 + 1.2 = 4.2 s, and every later cast uses 0.65 s.
		float wind = _firstCastDone
			? GATHER_TELEGRAPH // after the first cast only the short gather sound warns
			: Mathf.Max(MIN_TELEGRAPH, (utility != null ? utility.length : 3f) + REACT_SECONDS);
		// A refused reservation returns before the cooldown is stamped, so she tries again on a
		// later frame.
		if (!TryReserveStrike(Tell(wind))) return; // fair sharing — her casting waited its turn
		_lastAttackTime = Time.time;
		_casting = true;
		_castCommitTime = Time.time + wind;
		// The aim line is frozen here; CastCommit measures the player's distance from it when the
		// spell lands.
		_aimFrom = transform.position;
		_aimAt = _playerT.position;
		// If the player steps off the aimed line before the spell commits,
		// it misses them.
		AnnounceTelegraph(TelegraphKind.Cast, Tell(wind));
		// First cast: a cackle and the spoken warning. After that only the
		// gather sound.
		if (!_firstCastDone)
		{
			_firstCastDone = true;
			if (_voice != null && Cackle() != null) _voice.PlayOneShot(Cackle());
			Speech.SayUrgent(CAST_WARNING);
		}
		else
		{
			if (_gatherClip == null)
			{
				// The recorded gather sound is loaded once and cached. The synthesized one is used
				// only if no recording exists.
				_gatherClip = Resources.Load<AudioClip>("Audio/Enemies/Witch/Witch_Spell_Gather")
					?? MakeGatherClip();
			}
			if (_voice != null) _voice.PlayOneShot(_gatherClip);
		}
		// Kept so ApplyDamage can stop the pending cast.
		_castRoutine = StartCoroutine(CastCommit(wind));
	}

	const float GATHER_TELEGRAPH = 0.65f;
	Vector3 _aimFrom;
	Vector3 _aimAt;
	const float MISS_LATERAL = 0.9f; // off the aimed line by more than this and the spell misses

	bool _firstCastDone;

	/// <summary>
	/// Returns the player's perpendicular distance from the infinite line through the aim points on
	/// the ground plane, via a 2D cross product with the unit direction. Example: aim from (0,0) to
	/// (10,0), player at (8,1.5): |8·0 − 1.5·1| = 1.5, beyond MISS_LATERAL, so a miss. Aim points
	/// closer than 0.1 units give the plain distance to the aim point.
	/// </summary>
	float OffLine()
	{
		var a = new Vector2(_aimFrom.x, _aimFrom.z);
		var b = new Vector2(_aimAt.x, _aimAt.z);
		var p = new Vector2(_playerT.position.x, _playerT.position.z);
		var line = b - a;
		if (line.sqrMagnitude < 0.01f) return (p - b).magnitude;
		var dir = line.normalized;
		var relP = p - a;
		return Mathf.Abs(relP.x * dir.y - relP.y * dir.x);
	}

	AudioClip _gatherClip;

	/// <summary>
	/// A 0.65 s rising whine: pitch climbs quadratically from 400 to 2200 Hz, with a 1.5× partial
	/// wobbled at 9 Hz and noise that grows over time. The envelope swells quadratically and the
	/// exponential term pulls it to zero at the end. The fixed seed makes every call produce the
	/// same samples.
	/// </summary>
	static AudioClip MakeGatherClip()
	{
		float dur = GATHER_TELEGRAPH;
		int sampleCount = Mathf.CeilToInt(44100f * dur);
		float[] s = new float[sampleCount];
		var rng = new System.Random(9);
		for (int i = 0; i < sampleCount; i++)
		{
			float t = i / 44100f;
			float envelope = (t / dur) * (t / dur) * (1f - Mathf.Exp(-(dur - t) * 40f));
			float ch = 400f + 1800f * (t / dur) * (t / dur);
			float v = Mathf.Sin(2f * Mathf.PI * ch * t) * 0.4f
				+ Mathf.Sin(2f * Mathf.PI * ch * 1.5f * t + 2f * Mathf.Sin(9f * 2f * Mathf.PI * t)) * 0.25f;
			float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.15f * (t / dur);
			s[i] = (v + noise) * envelope * 0.8f;
		}
		AudioClip clip = AudioClip.Create("WitchGather_Synth", sampleCount, 1, 44100, false);
		clip.SetData(s, 0);
		return clip;
	}

	/// <summary>
	/// _casting is cleared before any check, so a new cast can start whatever the outcome. Out of
	/// range the spell fizzles silently; off the aim line it plays the cast sound but misses;
	/// otherwise it is fatal.
	/// </summary>
	System.Collections.IEnumerator CastCommit(float telegraph)
	{
		yield return new WaitForSeconds(Tell(telegraph));
		_casting = false;
		if (_state == State.Dead) yield break;
		if (_playerT == null) yield break;
		// Only Aggro may commit; a stagger in ApplyDamage stops the pending cast outright.
		if (_state != State.Aggro) yield break;
		if (DistToPlayer() > CastRange) { Speech.Say("The spell fizzles."); yield break; }
		if (OffLine() > MISS_LATERAL)
		{
			if (_voice != null && _castClip != null) _voice.PlayOneShot(_castClip);
			Speech.Say("The spell misses you.");
			yield break;
		}
		if (_voice != null && _castClip != null) _voice.PlayOneShot(_castClip);
		PlayerStats.OnPlayerFatal(this);
	}

	/// <summary>
	/// Only a hit during a cast interrupts it, and the fall back to Patrol restarts the warm-up on
	/// re-aggro. The damage itself is applied either way.
	/// </summary>
	public override bool ApplyDamage(int amount)
	{
		if (_casting)
		{
			_casting = false; // staggered — the spell breaks
			if (_castRoutine != null) StopCoroutine(_castRoutine);
			_castRoutine = null;
			_state = State.Patrol;
			Speech.Say("The witch is staggered. Her spell breaks.");
		}
		return base.ApplyDamage(amount);
	}

	/// <summary>
	/// Called only while patrolling: within 30 units, at most once every 6 to 10 seconds, at 0.35
	/// volume.
	/// </summary>
	void TickPresence(float d)
	{
		if (d > PRESENCE_HEAR || Time.time < _nextPresenceCall) return;
		_nextPresenceCall = Time.time + Random.Range(6f, 10f);
		if (_voice != null && Cackle() != null) _voice.PlayOneShot(Cackle(), 0.35f);
		if (!_presenceAnnounced)
		{
			_presenceAnnounced = true;
			Speech.Say("A witch's cackle drifts through the trees.");
		}
	}

	void PlayCackle()
	{
		if (_voice != null && Cackle() != null) _voice.PlayOneShot(Cackle());
	}

	/// <summary>
	/// Base death handling runs before the announcement.
	/// </summary>
	protected override void OnDeath()
	{
		base.OnDeath();
		Speech.SayUrgent("The witch is dead. Take her weapon.");
	}

	/// <summary>
	/// The 1.1 s fallback cackle is a sawtooth whose frequency wobbles 620 ± 220 Hz at 5.2 Hz,
	/// under a fast attack and slow decay. Its noise uses Unity's Random, so each call differs.
	/// </summary>
	static AudioClip MakeCackleClip()
	{
		float dur = 1.1f;
		int n = Mathf.CeilToInt(44100 * dur);
		float[] s = new float[n];
		for (int i = 0; i < n; i++)
		{
			float t = i / 44100f;
			float env = Mathf.Exp(-1.5f * t) * (1 - Mathf.Exp(-15 * t));
			float f = 620 + 220 * Mathf.Sin(2f * Mathf.PI * 5.2f * t);
			float v = (2f * (f * t % 1f) - 1f) * 0.4f;
			float noise = Random.Range(-1f, 1f) * 0.3f;
			s[i] = (v + noise) * env * 0.55f;
		}
		AudioClip clip = AudioClip.Create("HagCackle", n, 1, 44100, false);
		clip.SetData(s, 0);
		return clip;
	}

	/// <summary>
	/// A 0.5 s cast burst: a sine sweeping linearly from 200 to 1200 Hz over the clip, with heavy
	/// noise and an exponential decay.
	/// </summary>
	static AudioClip MakeCastClip()
	{
		float dur = 0.5f;
		int n = Mathf.CeilToInt(44100 * dur);
		float[] s = new float[n];
		for (int i = 0; i < n; i++)
		{
			float t = i / 44100f;
			float env = Mathf.Exp(-5 * t);
			float f = Mathf.Lerp(200f, 1200f, t / 0.5f);
			float v = Mathf.Sin(2f * Mathf.PI * f * t) * 0.4f;
			float noise = Random.Range(-1f, 1f) * 0.4f;
			s[i] = (v + noise) * env * 0.5f;
		}
		AudioClip clip = AudioClip.Create("HagCast", n, 1, 44100, false);
		clip.SetData(s, 0);
		return clip;
	}
}
