/*
 * Finds the transform of a mayor model's right hand. It first tries the bone mapping of any
 * humanoid Animator and otherwise matches child transform names. A found hand is cached for the
 * last mayor asked.
 */
using UnityEngine;

namespace QuaveLor.Player
{
    /// <summary>Die rechte Hand eines Charakters – für das, was er gerade trägt.</summary>
    public static class HandCarry
    {
        private static MayorController cachedFor;
        private static Transform cachedHand;

        public static Transform RightHand(MayorController mayor)
        {
            if (mayor == null) return null;
            // The cache holds one mayor only, so asking for a different mayor, or finding the
            // cached hand destroyed, reruns the search.
            if (cachedFor == mayor && cachedHand != null) return cachedHand;
            cachedFor = mayor;
            cachedHand = null;
            foreach (var anim in mayor.GetComponentsInChildren<Animator>())
            {
                if (!anim.isHuman) continue;
                cachedHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
                if (cachedHand != null) return cachedHand;
            }
            // Modelle ohne Humanoid-Knochen: nach dem Namen (mixamorig:RightHand und Formen davon)
            foreach (var t in mayor.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                if (!n.Contains("hand")) continue;
                // The match is loose: a lowercase name containing "hand" plus a right-side marker
                // or a trailing r. Finger and thumb bones are skipped, and the first match in
                // hierarchy order wins.
                if (n.Contains("right") || n.Contains("_r") || n.Contains(".r") || n.EndsWith("r"))
                    if (!n.Contains("finger") && !n.Contains("thumb")) { cachedHand = t; break; }
            }
            // A null result is not reused, because the check above only returns a non-null cached
            // hand, so the next call searches again.
            return cachedHand;
        }
    }
}
