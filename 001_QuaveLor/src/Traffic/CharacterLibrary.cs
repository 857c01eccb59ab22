/*
 * Holds the pedestrian character sources: a customizable prefab, ready-made animated models, the
 * animator parameter name and a scale factor. When both kinds exist, Random returns the
 * customizable prefab in about 70 % of calls. Otherwise it returns a uniformly chosen non-null
 * entry of characters.
 */
using UnityEngine;

namespace QuaveLor.Traffic
{
    /// Menge der Fußgänger-Charaktere: ein anpassbarer Charakter und/oder
    /// fertige Modelle mit Animator.
    [CreateAssetMenu(menuName = "QuaveLor/Charakter-Bibliothek", fileName = "Charaktere")]
    public class CharacterLibrary : ScriptableObject
    {
        [Tooltip("Anpassbarer Charakter, wird je Fußgänger zufällig zusammengestellt")]
        public GameObject customizablePrefab;
        [Tooltip("Fertige Modelle mit Animator")]
        public GameObject[] characters;
        [Tooltip("Animator-Parameter fürs Laufen (Float = Geschwindigkeit, Bool = läuft)")]
        public string speedParameter = "walk";
        [Tooltip("Skalierung, falls die Modelle nicht 1 Einheit = 1 m haben")]
        public float scale = 1f;

        public bool HasCharacters => customizablePrefab != null || ReadyCount > 0;
        /// <summary>
        /// Null slots in the array are not counted, so picks only land on assigned models.
        /// </summary>
        int ReadyCount { get { int n = 0; if (characters != null) foreach (var c in characters) if (c != null) n++; return n; } }

        public GameObject Random()
        {
            int ready = ReadyCount;
            if (customizablePrefab != null)
            {
                // Anpassbarer Charakter bevorzugt, die fertigen Modelle bleiben der Ersatzpool.
                if (ready == 0 || UnityEngine.Random.value < 0.7f) return customizablePrefab;
            }
            // i ranks the non-null entries, and the loop decrements it only on assigned slots;
            // e.g. [A, null, B] with i = 1 returns B.
            int i = UnityEngine.Random.Range(0, ready);
            foreach (var c in characters)
            {
                if (c == null) continue;
                if (i-- == 0) return c;
            }
            // Reached only when no assigned model was found.
            return customizablePrefab;
        }
    }
}
