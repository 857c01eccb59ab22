/*
 * Moves the character through a CharacterController. Each Update reads WASD, Shift, Ctrl and
 * Space, turns toward a camera-relative direction, and derives a target speed from gait, injury,
 * MayorLife levels, slope and turn sharpness. It then accelerates toward that speed, tracks
 * stamina, applies gravity and calls Move. KnockBack, LoadIntoAmbulance and StandUp set the flags
 * (Downed, Injured, ride, hidden) that Update and LateUpdate read. LateUpdate either pins the
 * object to the vehicle or tilts the animated body child between lying and upright. CurrentSpeed,
 * WalkSpeed and RunSpeed let other components, such as the appearance script, drive animation.
 */
using QuaveLor.Core;
using QuaveLor.Roads;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Player
{
    [RequireComponent(typeof(CharacterController))]
    public class MayorController : MonoBehaviour
    {
        [Header("Bewegung")]
        [SerializeField] private float strollSpeed = 1.1f;
        [SerializeField] private float walkingSpeed = 1.75f;
        [SerializeField] private float runningSpeed = 5.2f;
        [SerializeField] private float startAcceleration = 9f;
        [SerializeField] private float stopDeceleration = 16f;
        [SerializeField] private float walkTurnRate = 720f;    // Grad pro Sekunde
        [SerializeField] private float runTurnRate = 420f;

        [Header("Springen")]
        [SerializeField] private float jumpHeight = 1.1f;
        [SerializeField] private float gravity = -20f;

        [SerializeField] private Transform cameraTransform;

        /// <summary>
        /// 0 bis 1. Ausdauer: sinkt beim Rennen und Springen, erholt sich beim Gehen und Stehen.
        /// </summary>
        public float Stamina { get; private set; } = 1f;
        public bool Injured { get; private set; }
        public bool Downed { get; private set; }          // liegt auf der Erde: sichtbar umgefallen
        public bool InputEnabled { get; set; } = true;    // aus, wenn ein Menue offen ist

        public bool InAmbulance => ride != null || hidden;
        /// <summary>Stoß durch einen Unfall: die Figur wird weggeschleudert, verletzt und fällt um.</summary>
        public void KnockBack(Vector3 direction, float speed)
        {
            // With the invulnerability setting on, the hit is ignored before any state changes.
            if (GameSettings.Data.mayorInvulnerable) return;
            direction.y = 0f;
            // Example: a hit at 10 m/s gives 5 m/s sideways and 3 m/s upward. A hit at 2 m/s gives
            // 1 and 0.6, which the clamps raise to 2 and 1.5.
            horizontalVelocity = direction.normalized * Mathf.Clamp(speed * 0.5f, 2f, 9f);
            verticalVelocity = Mathf.Clamp(speed * 0.3f, 1.5f, 5f);
            // For these 2.5 seconds Update ignores the keyboard and only brakes at half
            // deceleration, so the throw plays out without steering.
            stunned = 2.5f;
            Injured = true;
            Downed = true;                                // sichtbar umfallen
            // In Stoßrichtung ausrichten.
            if (direction.sqrMagnitude > 0.01f)
                heading = Quaternion.LookRotation(direction).eulerAngles.y;
            // If the push direction is nearly zero, the old heading is kept but still reapplied.
            transform.rotation = Quaternion.Euler(0f, heading, 0f);
            MayorLife life = MayorLife.Instance;
            if (life != null) life.Activity = "Verletzt – wartet auf den Rettungswagen";
        }

        public void Heal()
        {
            // Downed stays set, so the figure keeps lying and input stays blocked until StandUp.
            Injured = false;
            // Downed wird nicht hier, sondern beim Aufstehen geloest.
        }

        /// <summary>Die Figur fährt im Rettungswagen mit: unsichtbar, aber mitbewegt.</summary>
        public void LoadIntoAmbulance(Transform vehicle)
        {
            ride = vehicle;
            hidden = true;
            SetBodyVisible(false);
            // Disabling the controller lets LateUpdate write the position directly each frame
            // while riding.
            GetComponent<CharacterController>().enabled = false;
            MayorLife life = MayorLife.Instance;
            if (life != null) life.Activity = "Im Rettungswagen";
        }

        /// <summary>Steht wieder auf, auf Wunsch an einer neuen Position.</summary>
        public void StandUp(Vector3? at = null)
        {
            ride = null;
            hidden = false;
            Downed = false;
            Injured = false;
            SetBodyVisible(true);
            GetComponent<CharacterController>().enabled = true;
            // Teleport runs after the controller is re-enabled, because Teleport itself disables
            // and re-enables it.
            if (at != null) Teleport(at.Value);
            if (body != null)
            {
                // The body pose snaps back at once instead of LateUpdate rotating it upright over
                // several frames.
                body.localRotation = Quaternion.identity;
                body.localPosition = Vector3.zero;
            }
        }

        private void SetBodyVisible(bool visible)
        {
            // The true argument includes renderers on inactive children, so the whole hierarchy is
            // hidden or shown.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }

        // Im Rettungswagen mitfahren; liegend kippt die Figur um.
        private void LateUpdate()
        {
            if (ride != null)
            {
                // The figure sits 1.2 units above the vehicle's pivot and copies only its yaw.
                transform.position = ride.position + Vector3.up * 1.2f;
                transform.rotation = Quaternion.Euler(0f, ride.eulerAngles.y, 0f);
                return;
            }
            if (body == null)
            {
                Animator animator = GetComponentInChildren<Animator>();
                // The body is searched for lazily until found. It is the first child Animator not
                // on this object, such as the figure spawned at start.
                if (animator != null && animator.transform != transform) body = animator.transform;
            }
            if (body == null) return;
            // Lying means 84° about the local X axis. It falls at 260°/s and rises at 140°/s,
            // while the body lifts to 0.18 at 1 unit per second.
            Quaternion target = Downed ? Quaternion.Euler(84f, 0f, 0f) : Quaternion.identity;
            body.localRotation = Quaternion.RotateTowards(body.localRotation, target,
                (Downed ? 260f : 140f) * Time.deltaTime);
            body.localPosition = Vector3.MoveTowards(body.localPosition,
                Downed ? new Vector3(0f, 0.18f, 0f) : Vector3.zero,
                Time.deltaTime);
        }

        public float CurrentSpeed => horizontalVelocity.magnitude;
        public float WalkSpeed => walkingSpeed;
        public float RunSpeed => runningSpeed;
        public bool IsGrounded => controller.isGrounded;

        private CharacterController controller;
        private Vector3 horizontalVelocity;
        private float verticalVelocity;
        private float heading;
        private bool winded;                              // true nach Vollsprint bis zur Auffuellung
        private float stunned;
        private bool runToggled;                          // Rennspur: Umschalten statt Halten
        private Transform ride;                            // im Rettungswagen: fährt mit
        private bool hidden;                               // nicht im Bild, aber mitbewegt
        private Transform body;

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            heading = transform.eulerAngles.y;
            if (cameraTransform == null && Camera.main != null)
                cameraTransform = Camera.main.transform;
        }

        private void Update()
        {
            // Unter den Boden gefallen: zurück auf den Boden setzen.
            float h = RoadCurve.Ground(transform.position);
            // When the figure sinks more than 3 units below ground height, it is placed 0.5 above.
            // The controller is toggled so the direct position write takes effect.
            if (transform.position.y < h - 3f)
            {
                controller.enabled = false;
                transform.position = new Vector3(transform.position.x, h + 0.5f, transform.position.z);
                controller.enabled = true;
                verticalVelocity = 0f;
            }

            Keyboard keyboard = Keyboard.current;
            Vector2 moveInput = Vector2.zero;

            if (hidden) return;                              // im Rettungswagen tut die Figur nichts
            // Clearing the keyboard leaves moveInput at zero, so no wished velocity is built while
            // stunned or downed.
            if (stunned > 0f) { stunned -= Time.deltaTime; keyboard = null; }
            if (Downed) keyboard = null;

            bool running = false;
            bool jump = false;
            bool strolling = false;
            if (InputEnabled && keyboard != null)
            {
                if (keyboard.wKey.isPressed) moveInput.y += 1f;
                if (keyboard.sKey.isPressed) moveInput.y -= 1f;
                if (keyboard.dKey.isPressed) moveInput.x += 1f;
                if (keyboard.aKey.isPressed) moveInput.x -= 1f;

                // In toggle mode each Shift press flips running; otherwise running follows the
                // held key. Injury or being winded blocks running without resetting the toggle.
                if (GameSettings.Data.toggleRun)                 // Rennspur: Umschalten
                { if (keyboard.leftShiftKey.wasPressedThisFrame) runToggled = !runToggled; }
                else runToggled = keyboard.leftShiftKey.isPressed;
                running = runToggled && !Injured && !winded;
                strolling = keyboard.leftCtrlKey.isPressed;    // Schlendern: ruhiger Gang
                jump = keyboard.spaceKey.wasPressedThisFrame && !Injured;
            }

            // Turning and speed control happen only on the ground; in the air the heading is
            // frozen.
            bool canPerform = controller.isGrounded;
            float dt = Time.deltaTime;
            float currentSpeed = horizontalVelocity.magnitude;

            // Zielrichtung: WASD relativ zur Blickrichtung der Kamera.
            Vector3 wished = Vector3.zero;
            if (moveInput.sqrMagnitude > 0f)
            {
                float cam = cameraTransform != null ? cameraTransform.eulerAngles.y : 0f;
                // Atan2(x, y) measures from forward, so W gives 0°, D 90° and S 180°, plus the
                // camera yaw.
                float target = Mathf.Atan2(moveInput.x, moveInput.y) * Mathf.Rad2Deg + cam;
                // The turn rate blends from 720°/s at walking speed to 420°/s at running speed.
                // Below walking speed the clamp keeps it at 720.
                float turnRate = Mathf.Lerp(walkTurnRate, runTurnRate,
                    Mathf.InverseLerp(walkingSpeed, runningSpeed, currentSpeed));
                if (canPerform) heading = Mathf.MoveTowardsAngle(heading, target, turnRate * dt);
                transform.rotation = Quaternion.Euler(0f, heading, 0f);

                // Ctrl takes priority over running.
                float target_speed = strolling ? strollSpeed : (running ? runningSpeed : walkingSpeed);
                target_speed *= Injured ? 0.45f : 1f;
        target_speed *= Condition();

                // Steigung kurz voraus prüfen: bergauf langsamer, bergab etwas schneller.
                Vector3 fwd = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
                // The grade is rise over 1.5 m ahead. A 15 cm rise gives 0.1 and a factor of 0.84;
                // a 0.1 drop gives 1.16, clamped to 1.15.
                float grade = (RoadCurve.Ground(transform.position + fwd * 1.5f) - RoadCurve.Ground(transform.position)) / 1.5f;
                target_speed *= Mathf.Clamp(1f - grade * 1.6f, 0.45f, 1.15f);

                float turn = Mathf.Abs(Mathf.DeltaAngle(heading, target)); // eigentliche Kurvigkeit
                // No slowdown up to 60° of remaining turn, a quarter of the speed from 160°. At
                // 110° the factor is 0.625.
                target_speed *= Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(60f, 160f, turn));

                // Velocity follows the facing, not the key direction, so sharp turns arc instead
                // of sliding.
                wished = fwd * target_speed;          // stets in Blickrichtung
            }

            if (canPerform && stunned <= 0f)
            {
                float desired = wished.magnitude;
                // Speeding up uses 9 m/s² and slowing down 16 m/s². Only the magnitude changes,
                // and direction comes from the heading.
                float rate = desired > currentSpeed ? startAcceleration : stopDeceleration;
                float s = Mathf.MoveTowards(currentSpeed, desired, rate * dt);
                Vector3 forward = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
                horizontalVelocity = forward * s;
            }
            else if (canPerform)
            {
                // kurz nach einem Schlag: bremsen, Kurs ruhig halten
                horizontalVelocity = Vector3.MoveTowards(
                    horizontalVelocity, Vector3.zero, stopDeceleration * 0.5f * dt);
            }
            else if (wished.sqrMagnitude > 0f)
            {
                // In the air the velocity drifts toward the wish at only 0.8 m/s². With no input
                // it is kept unchanged.
                horizontalVelocity = Vector3.MoveTowards(horizontalVelocity, wished, 0.8f * dt);
            }

            // Erschöpfung: Rennen zehrt an der Ausdauer, Gehen und Stehen füllen sie wieder auf.
            // Sie ist ein eigener Zustand, nicht die Gesundheit.
            bool hardBreathing = currentSpeed > walkingSpeed * 1.3f && canPerform;
            // Above 1.3 × walking speed (2.275 m/s by default) on the ground, stamina drains
            // 0.05/s, about 20 s from full. Below 0.2 m/s it refills 0.12/s, otherwise 0.07/s. The
            // speed used is the one from the start of the frame.
            Stamina = Mathf.Clamp01(Stamina + (hardBreathing ? -0.05f : currentSpeed < 0.2f ? 0.12f : 0.07f) * dt);
            // Hysteresis: winded starts near empty and clears only above 0.35, about 2.8 s of
            // standing from 0.01.
            if (Stamina <= 0.01f) winded = true;
            else if (winded && Stamina > 0.35f) winded = false;

            if (controller.isGrounded)
            {
                // A small constant downward speed keeps isGrounded true on the next Move.
                if (verticalVelocity < 0f) verticalVelocity = -2f;
                if (jump && Stamina > 0.1f)
                {
                    // This gives v = √(2·g·h) = √44 ≈ 6.6 m/s. The 0.1 stamina check keeps the
                    // result above zero after the 0.08 cost.
                    verticalVelocity = Mathf.Sqrt(jumpHeight * -2f * gravity);
                    Stamina -= 0.08f;
                }
            }
            verticalVelocity += gravity * Time.deltaTime;
            controller.Move((horizontalVelocity + Vector3.up * verticalVelocity) * Time.deltaTime);
        }

        public void Teleport(Vector3 position)
        {
            // Toggling the controller lets the position write take effect; both velocities are
            // cleared.
            controller.enabled = false;
            transform.position = position;
            controller.enabled = true;
            horizontalVelocity = Vector3.zero;
            verticalVelocity = 0f;
            // The heading is taken from the current rotation, which Teleport leaves unchanged.
            heading = transform.eulerAngles.y;
        }

        // Wer hungrig, durstig oder erschöpft durch die Stadt läuft, geht langsamer. Der Sollwert
        // nimmt den schlechtesten der drei Pegel.
        private static float Condition()
        {
            MayorLife life = MayorLife.Instance;
            if (life == null) return 1f;
            // The lowest of energy, hunger and thirst decides the factor.
            float worst = Mathf.Min(life.Energy, Mathf.Min(life.Hunger, life.Thirst));
            // A level of 5 or less gives 0.7 and 30 or more gives 1; for example 17.5 gives 0.85.
            return Mathf.Lerp(0.7f, 1f, Mathf.InverseLerp(5f, 30f, worst));
        }
    }
}
