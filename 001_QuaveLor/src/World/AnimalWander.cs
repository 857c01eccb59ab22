/*
 * Moves an animal around its pen using three modes: idle, walk and rest. All three share one
 * countdown timer. Each Enter method sets the mode, resets the timer and crossfades the animator
 * to a matching state. Update counts the timer down and picks the next mode when it expires. At
 * night (DayNightCycle.Night above 0.7), idle animals lie down with 70% chance, and resting ones
 * keep resting. Walking steps that would leave Pen end the walk, and accepted steps snap to ground
 * height plus 0.08.
 */
using UnityEngine;

namespace QuaveLor.World
{
	// Laesst ein Tier innerhalb seines Pferchs umherziehen. Bodenhoehe wird entlang der
	// Strecke nachgezogen.
	public class AnimalWander : MonoBehaviour
	{
		public IRoamArea Pen { get; set; }

		enum Mode { Idle, Walk, Rest }

		Animator animator;
		Mode mode;
		Vector3 target;
		float timer;
		float speed;
		string currentState;

		static readonly string[] WalkStates = { "Walk", "walk" };
		static readonly string[] IdleStates =
		{
			"IdleGraze", "IdleChew", "IdleLookAround", "IdleBreathe", "SniffleforFood",
			"Chew", "IdleBaaa", "Idle1", "Idle2"
		};
		static readonly string[] RestStates =
		{
			"Resting", "Rest", "IdleRest", "IdleLay", "Sleeping", "Sleep", "IdleSleep"
		};

		void Start()
		{
			animator = GetComponentInChildren<Animator>();
			if (animator != null)
			{
				animator.applyRootMotion = false;
				animator.cullingMode = AnimatorCullingMode.CullCompletely;
			}
			// Tempo je nach Art aus dem Objektnamen.
			string n = name.ToLowerInvariant();
			// Names are checked in this order, so "cowpig" gets 1.1 and any other name gets 1.
			speed = n.Contains("cow") ? 1.1f : n.Contains("chicken") ? 0.7f : n.Contains("pig") ? 0.9f : 1f;
			EnterIdle();
			// Replaces the 4–12 s span EnterIdle set with 0–6 s, so animals started in the same
			// frame don't all switch together.
			timer = Random.Range(0f, 6f);
		}

		void Update()
		{
			// Without a pen the timer is not even counted down, so the animal stays frozen in its
			// current mode.
			if (Pen == null) return;
			bool night = DayNightCycle.Night > 0.7f;
			timer -= Time.deltaTime;

			switch (mode)
			{
				case Mode.Walk:
					Vector3 to = target - transform.position; to.y = 0;
					// Arrival is measured on the horizontal plane only, and the 20 s limit set in
					// EnterWalk also ends the walk.
					if (to.magnitude < 0.3f || timer <= 0f) { EnterIdle(); break; }
					// Turns at most 90°/s, and the step below follows the current facing, so the
					// animal moves along a curve rather than straight at the target.
					transform.rotation = Quaternion.RotateTowards(transform.rotation,
						Quaternion.LookRotation(to.normalized), 90f * Time.deltaTime);
					Vector3 next = transform.position + transform.forward * speed * Time.deltaTime;
					// A step outside the pen is dropped rather than clamped, and the animal goes
					// idle where it stands.
					if (!Pen.Contains(next)) { EnterIdle(); break; }
					next.y = Roads.RoadCurve.Ground(next) + 0.08f;
					transform.position = next;
					break;

				case Mode.Idle:
					if (timer <= 0f)
					{
						if (night && Random.value < 0.7f) EnterRest();
						else if (Random.value < 0.55f) EnterWalk();
						else EnterIdle();
					}
					break;

				case Mode.Rest:
					if (timer <= 0f)
					{
						// Nachts bleiben sie ruhig liegen
						if (night) timer = Random.Range(20f, 60f);
						else EnterIdle();
					}
					break;
			}
		}

		void EnterIdle()
		{
			mode = Mode.Idle;
			timer = Random.Range(4f, 12f);
			Play(IdleStates[Random.Range(0, IdleStates.Length)], IdleStates);
		}

		void EnterWalk()
		{
			mode = Mode.Walk;
			target = Pen.RandomPoint();
			timer = 20f; // Abbruch, falls das Ziel unerreichbar ist
			Play(null, WalkStates);
		}

		void EnterRest()
		{
			mode = Mode.Rest;
			timer = Random.Range(20f, 60f);
			Play(null, RestStates);
		}

		void Play(string preferred, string[] options)
		{
			if (animator == null || animator.runtimeAnimatorController == null) return;
			string pick = null;
			// The preferred name is used only if layer 0 has that state; otherwise the first
			// existing name in list order wins.
			if (preferred != null && animator.HasState(0, Animator.StringToHash(preferred)))
				pick = preferred;
			if (pick == null)
				foreach (string s in options)
					if (animator.HasState(0, Animator.StringToHash(s))) { pick = s; break; }
			// Skipping an unchanged state avoids restarting the same clip's crossfade.
			if (pick == null || pick == currentState) return;
			currentState = pick;
			animator.CrossFadeInFixedTime(pick, 0.3f);
		}
	}
}
