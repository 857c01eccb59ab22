/*
 * Builds one randomized tree from primitives under a parent, drawing every random choice from the
 * passed generator, so the same seeded sequence gives the same tree.
 */
using System;
using UnityEngine;

namespace QuaveLor.Building
{
    // Baum aus einem Zylinder als Stamm und mehreren versetzten Kugeln als Krone.
    public static class TreeBuilder
    {
        public static GameObject Create(Transform parent, Vector3 localPos, float scale, Material bark, Material leaves, System.Random rng)
        {
            var tree = new GameObject("Baum");
            tree.transform.SetParent(parent, false);
            tree.transform.localPosition = localPos;
            tree.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            // The whole tree is scaled at its root, so all sizes below are at scale 1.
            tree.transform.localScale = Vector3.one * scale;

            var trunk = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            trunk.name = "Stamm";
            trunk.transform.SetParent(tree.transform, false);
            trunk.transform.localPosition = new Vector3(0, 1.8f, 0);
            // The cylinder primitive is 2 units high, so scale 1.8 and center 1.8 make a 3.6 m
            // trunk standing on the ground.
            trunk.transform.localScale = new Vector3(0.38f, 1.8f, 0.38f);
            trunk.GetComponent<Renderer>().sharedMaterial = bark;

            // Next(3) yields 0 to 2, giving 5 to 7 crown spheres.
            int blobs = 5 + rng.Next(3);
            for (int i = 0; i < blobs; i++)
            {
                var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere.name = "Krone";
                // Crown spheres lose their colliders; the trunk keeps its own.
                UnityEngine.Object.DestroyImmediate(sphere.GetComponent<Collider>());
                sphere.transform.SetParent(tree.transform, false);
                var angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                // The first sphere sits above the trunk; the others lie 0.8 to 1.5 m out and are
                // lowered by 0.4 of that distance, so the crown drops toward its edge.
                var reach = i == 0 ? 0f : 0.8f + (float)rng.NextDouble() * 0.7f;
                sphere.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * reach,
                    4.4f + (float)rng.NextDouble() * 1.4f - reach * 0.4f,
                    Mathf.Sin(angle) * reach);
                float s = 2.2f + (float)rng.NextDouble() * 1.2f;
                sphere.transform.localScale = new Vector3(s, s * 0.85f, s);
                sphere.transform.localRotation = Random3(rng);
                sphere.GetComponent<Renderer>().sharedMaterial = leaves;
            }
            return tree;
        }

        static Quaternion Random3(System.Random rng)
            => Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f);
    }
}
