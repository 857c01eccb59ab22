using UnityEngine;

namespace QuaveLor.Traffic
{
    public partial class TrafficSystem
    {
        /// <summary>Fahrzeug aus einem Pack-Modell bauen: ein leeres Objekt namens <paramref name="kind"/>
        /// trägt das Modell als erstes Kind, auf eine Länge zwischen minLength und maxLength skaliert,
        /// mittig auf dem Drehpunkt und mit der Unterkante am Boden. Motorräder bekommen die Sitzhaltung
        /// des Fahrers aus <paramref name="poses"/> (gleiche Reihenfolge wie die Modelle). Die Länge steht
        /// danach in lastModelLength.</summary>
        GameObject Model(string kind, GameObject[] models, float minLength, float maxLength, AnimationClip[] poses, int seed)
        {
            // A seed picks the same model for the same owner every time; -1 picks at random.
            int index = seed >= 0 ? seed % models.Length : UnityEngine.Random.Range(0, models.Length);
            var go = new GameObject(kind);
            go.transform.SetParent(root, false);
            var body = Instantiate(models[index], go.transform);
            // The child's name is read back as the model name (InitDriver, ModelName).
            body.name = models[index].name;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.SetActive(true);
            if (poses != null && index < poses.Length && poses[index] != null)
                poses[index].SampleAnimation(body, 0f);

            // The longer horizontal side is the length; the model is scaled evenly into the range.
            Bounds b = VisibleBounds(body.GetComponentsInChildren<Renderer>());
            float length = Mathf.Max(b.size.x, b.size.z);
            if (length > 0.01f)
            {
                float target = Mathf.Clamp(length, minLength, maxLength);
                body.transform.localScale *= target / length;
                b = VisibleBounds(body.GetComponentsInChildren<Renderer>());
            }
            else
            {
                // A model without visible parts counts with the lower bound.
                b = new Bounds(go.transform.position + Vector3.up * 0.75f, new Vector3(1.8f, 1.5f, minLength));
            }

            // Centre the model over the lane point and set its lowest point onto the road.
            Vector3 shift = go.transform.position - b.center;
            shift.y = go.transform.position.y - b.min.y;
            body.transform.position += shift;
            b.center += shift;
            lastModelLength = Mathf.Max(b.size.x, b.size.z);

            AddBody(go, b);
            AddHeadlights(go, b);
            // Created inactive, so it only appears once a spawn activates it.
            go.SetActive(false);
            return go;
        }
    }
}
