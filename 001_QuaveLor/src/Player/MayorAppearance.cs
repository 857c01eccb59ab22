using AdvancedPeopleSystem;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.Player
{
    /// <summary>
    /// Der Amtsträger der Stadtverwaltung als eigene, eingebettete Figur mit Anzug, Haar, Bart
    /// und Amtskette.
    /// </summary>
    [RequireComponent(typeof(MayorController))]
    public class MayorAppearance : MonoBehaviour
    {
        [Tooltip("Index im Pack: 4 = dunkler Anzug mit Krawatte")]
        [SerializeField] private int suit = 4;
        [SerializeField] private int hair = 3;
        [SerializeField] private int beard = 1;

        [SerializeField] private CharacterLibrary library;
        [SerializeField] private Transform chain;

        private MayorController controller;
        private Animator animator;
        private int speedHash;
        private bool speedIsBool;
        private float smoothedGait;

        private void Start()
        {
            controller = GetComponent<MayorController>();
            if (library == null || library.customizablePrefab == null ||
                !AdvancedPeopleAdapter.IsCustomizable(library.customizablePrefab)) return;

            // Without a usable customizable prefab the method returns early, so animator stays
            // null and Update does nothing; the plain child bodies then remain visible.
            GameObject fig = Instantiate(library.customizablePrefab, transform);
            fig.name = "Figur";
            // Lowers the figure's feet to the bottom of the CharacterController capsule, e.g.
            // height 2 and center.y 1 gives 0, height 1.8 and center.y 1 gives 0.1.
            fig.transform.localPosition = new Vector3(0f,
                -GetComponent<CharacterController>().height * 0.5f
                + GetComponent<CharacterController>().center.y, 0f);
            fig.transform.localRotation = Quaternion.identity;
            // The figure's own colliders are removed so they cannot collide with the
            // CharacterController that moves this object.
            foreach (Collider c in fig.GetComponentsInChildren<Collider>()) Destroy(c);
            CharacterCustomization cust = fig.GetComponent<CharacterCustomization>();
            // Der feste Amtsträger bestimmt Anzug, Haar und Bart selbst. Nur wenn eine Figur gewählt
            // wurde, beziehen wir das gewählte Aussehen ein.
            CharacterProfile look = GameStart.CharacterChosen ? GameStart.Character
                : new CharacterProfile { outfit = suit, hair = hair, beard = beard };
            CharacterLook.Apply(cust, look, GameStart.CharacterChosen);

            // Die übrigen Körper unter dem Objekt bleiben verborgen.
            foreach (Transform child in transform)
            {
                // The new figure and the chain template are skipped here; the template is hidden
                // by BuildChain instead, which also reads its material first.
                if (child == fig.transform || child == chain) continue;
                Renderer r = child.GetComponent<Renderer>();
                if (r != null) r.enabled = false;
            }

            // Die Amtskette wird mit dem Material der Vorlage auf der Figur neu aufgebaut.
            if (chain != null) BuildChain(fig.transform,
                chain.GetComponent<Renderer>()?.sharedMaterial);

            animator = fig.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                animator.applyRootMotion = false;
                // Only the name hash is stored; speedIsBool stays false unless the controller
                // declares that parameter as a Bool, so a missing parameter is driven as a float.
                speedHash = Animator.StringToHash(library.speedParameter);
                foreach (AnimatorControllerParameter p in animator.parameters)
                    if (p.nameHash == speedHash)
                        speedIsBool = p.type == AnimatorControllerParameterType.Bool;
            }
        }

        /// <summary>
        /// Fuegt direkt auf der geladenen Figur 17 kleine Glieder und ein flaches
        /// Medaillon hinzu.
        /// </summary>
        private void BuildChain(Transform figure, Material gold)
        {
            chain.GetComponent<Renderer>().enabled = false;

            // Dichter, kleiner Bogen vorn auf der Brust. Die Glieder fallen halbkreisfoermig
            // zur Brustmitte ab.
            Transform holder = new GameObject("Amtskette (Glieder)").transform;
            holder.SetParent(figure, false);

            for (int i = 0; i < 17; i++)
            {
                // t runs 0..1 over the 17 links, so side runs -1..1 and link 8 sits at the centre
                // with side 0.
                float t = i / 16f;
                float side = Mathf.Lerp(-1f, 1f, t);
                float x = side * 0.16f;                               // Breite
                // At the ends side*side is 1, giving y 1.5 and z 0.1; at the centre the arc drops
                // to y 1.3 and comes forward to z 0.155.
                float y = 1.5f - (1f - side * side) * 0.2f;            // Bogen des Brustbands
                float z = 0.1f + (1f - side * side) * 0.055f;          // nach vorn auf die Brust
                GameObject link = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(link.GetComponent<Collider>());
                link.name = "Glied";
                link.transform.SetParent(holder, false);
                link.transform.localPosition = new Vector3(x, y, z);
                // Alternating wide and tall cubes read as interlocking links.
                link.transform.localScale = (i % 2 == 0)
                    ? new Vector3(0.035f, 0.025f, 0.02f) : new Vector3(0.022f, 0.03f, 0.015f);
                if (gold != null) link.GetComponent<Renderer>().sharedMaterial = gold;
            }
            // Kleines flaches Medaillon (rundliches Amtsschild) unten am Bogen.
            GameObject med = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(med.GetComponent<Collider>());
            med.name = "Medaillon";
            med.transform.SetParent(holder, false);
            // Placed just below and in front of the lowest link (y 1.3, z 0.155) so it hangs at
            // the bottom of the arc.
            med.transform.localPosition = new Vector3(0f, 1.27f, 0.165f); // flaches Amtsschild auf der Brust
            // Turns the cylinder axis toward the front so its flat face shows on the chest.
            med.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            med.transform.localScale = new Vector3(0.075f, 0.008f, 0.075f); // kleiner Kreis als Medaillon
            if (gold != null) med.GetComponent<Renderer>().sharedMaterial = gold;
        }

        private void Update()
        {
            if (animator == null || controller == null) return;
            float speed = controller.CurrentSpeed;
            float walk = controller.WalkSpeed;
            float run = controller.RunSpeed;
            // Gangregler: unter der Gehgeschwindigkeit 0–1, darüber weiter hochlaufend bis
            // zum Laufen. Sanft gefiltert.
            float target = speed <= walk ? speed / walk : 1f + (speed - walk) / (run - walk);
            // Frame-rate independent smoothing with a time constant of 0.1 s.
            smoothedGait = Mathf.Lerp(smoothedGait, target, 1f - Mathf.Exp(-10f * Time.deltaTime));
            if (speedIsBool)
                animator.SetBool(speedHash, speed > 0.15f);
            else
                animator.SetFloat(speedHash, smoothedGait); // Stand→Gehen→Laufen
            // Fußtakt an die Geschwindigkeit anpassen.
            animator.speed = speed < 0.15f ? 1f
                : (speed <= walk ? Mathf.Lerp(0.75f, 1.0f, speed / walk)
                                 : Mathf.Lerp(1.0f, 1.2f, (speed - walk) / (run - walk)));
        }
    }
}
