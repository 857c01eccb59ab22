/*
 * Moves a spawned worker along the ground from its vehicle to a scene, where it idles facing the
 * scene until a deadline. It then walks back and destroys itself on arrival. Init supplies the
 * positions, the work time and the animator's walk parameter. Update drives the movement and keeps
 * that parameter in step with it.
 */
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.World
{
    /// Einsatzkraft: läuft vom Fahrzeug zur Einsatzstelle, arbeitet dort mit Blick
    /// zur Szene und kehrt danach zum Fahrzeug zurück, wo sie verschwindet.
    public class Responder : MonoBehaviour
    {
        private float speed = 1.4f;

        private Vector3 vehicle, scene;
        private float workUntil;
        private Animator animator;
        private int walkHash;
        private bool walkIsBool, returning;

        public void Init(Vector3 vehiclePos, Vector3 scenePos, float workTime, string walkParameter)
        {
            vehicle = vehiclePos;
            scene = scenePos;
            // The deadline counts from Init, so the walk out is included: workTime 10 gives 6 s,
            // and any value below 7 gives the 3 s minimum.
            workUntil = Time.time + Mathf.Max(3f, workTime - 4f); // Ankunft berücksichtigt
            animator = GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.applyRootMotion = false;
                walkHash = Animator.StringToHash(walkParameter);
                // The walk parameter may be a bool or a float; if no parameter matches, the float
                // setter is used.
                foreach (var p in animator.parameters)
                    if (p.nameHash == walkHash) walkIsBool = p.type == AnimatorControllerParameterType.Bool;
            }
        }

        private void Update()
        {
            if (!returning && Time.time >= workUntil) returning = true;

            Vector3 target = (returning ? vehicle : scene) - transform.position;
            target.y = 0f;
            // Distance is measured on the horizontal plane only, and anything within 0.4 m counts
            // as arrived.
            bool walking = target.magnitude > 0.4f;

            if (walking)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(target.normalized), 360f * Time.deltaTime);
                // The step is capped at the remaining distance so the worker never overshoots; its
                // height follows the road ground plus 0.3 m.
                Vector3 np = transform.position + target.normalized * Mathf.Min(speed * Time.deltaTime, target.magnitude);
                np.y = RoadCurve.Ground(np) + 0.3f;
                transform.position = np;
            }
            else
            {
                if (returning) { Destroy(gameObject); return; }
                // While working, the worker turns toward the vehicle-to-scene direction, and the
                // turn is skipped when the two points nearly coincide.
                Vector3 face = scene - vehicle;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(face.normalized), 120f * Time.deltaTime);
            }

            if (animator != null)
            {
                if (walkIsBool) animator.SetBool(walkHash, walking);
                else animator.SetFloat(walkHash, walking ? 1f : 0f);
            }
        }
    }
}
