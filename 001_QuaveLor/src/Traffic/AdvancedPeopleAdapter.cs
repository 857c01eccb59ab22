/*
 * Gives a spawned character that carries a CharacterCustomization component a random look. It
 * first chooses a settings set, either by the requested sex name or by a random selector index. It
 * then randomizes the character and finally picks random shirt, pants and shoes presets from the
 * now active settings. IsCustomizable lets a caller test a prefab before instantiating it.
 */
using AdvancedPeopleSystem;
using UnityEngine;

namespace QuaveLor.Traffic
{
    /// Brücke zu Advanced People System: zufällige Erscheinung je nach Geschlecht.
    /// Aufrufer können ein Geschlecht übergeben; sonst wird zufällig gewählt.
    public static class AdvancedPeopleAdapter
    {
        public static bool IsCustomizable(GameObject prefab)
        {
            return prefab != null && prefab.GetComponent<CharacterCustomization>() != null;
        }

        public static void Randomize(GameObject instance, bool? female = null)
        {
            var cc = instance.GetComponent<CharacterCustomization>();
            // Objects without the component are left as they are.
            if (cc == null) return;
            var selectors = cc.GetCharacterSettingsSelectors();
            if (female.HasValue)
            {
                string name = female.Value ? "Female" : "Male";
                cc.SwitchCharacterSettings(name);
            }
            else if (selectors != null && selectors.Count > 0)
            {
                // With no sex given and no selectors, the current settings stay active.
                cc.SwitchCharacterSettings(Random.Range(0, selectors.Count));
            }
            cc.Randomize();
            var cs = cc.Settings;
            // Each element is set only when its preset list is non-empty; the upper bound of
            // Random.Range is exclusive, so indices run from 0 to Count-1.
            if (cs.shirtsPresets.Count > 0) cc.SetElementByIndex(CharacterElementType.Shirt, Random.Range(0, cs.shirtsPresets.Count));
            if (cs.pantsPresets.Count > 0)  cc.SetElementByIndex(CharacterElementType.Pants,  Random.Range(0, cs.pantsPresets.Count));
            if (cs.shoesPresets.Count > 0)  cc.SetElementByIndex(CharacterElementType.Shoes,  Random.Range(0, cs.shoesPresets.Count));
        }
    }
}
