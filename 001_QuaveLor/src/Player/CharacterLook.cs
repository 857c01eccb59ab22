/*
 * Turns a saved character profile into a look on a CharacterCustomization component. Apply
 * switches between the male and female settings and picks one variant for each clothing, hair and
 * beard slot through Set. It clears the hat, accessory and held-item slots and, if asked, tints
 * skin and hair. Set wraps each profile index by the variant count that Count reads from the
 * component's presets, so one outfit number can drive shirt, pants and shoes even when they have
 * different numbers of variants. Skin and Hair map a 0..1 slider onto a three-stop color ramp.
 */
using AdvancedPeopleSystem;
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.Player
{
    public static class CharacterLook
    {
        /// <summary>
        /// These are three color stops per ramp: light, mid and dark for skin, and black, brown and
        /// blond for hair.
        /// </summary>
        private static readonly Color SkinLight = new Color(0.98f, 0.84f, 0.74f), SkinMid = new Color(0.78f, 0.57f, 0.42f),
                                      SkinDark = new Color(0.36f, 0.24f, 0.17f), HairBlack = new Color(0.06f, 0.05f, 0.05f),
                                      HairBrown = new Color(0.36f, 0.22f, 0.12f), HairBlond = new Color(0.86f, 0.72f, 0.45f);

        /// <summary>
        /// Splits t at 0.5 into two halves, each rescaled to 0..1. For example, t = 0.25 lands
        /// halfway between light and mid, and t = 0.75 halfway between mid and dark. Color.Lerp
        /// clamps, so a t outside 0..1 stays at an end stop.
        /// </summary>
        public static Color Skin(float t) => t < 0.5f ? Color.Lerp(SkinLight, SkinMid, t * 2f) : Color.Lerp(SkinMid, SkinDark, (t - 0.5f) * 2f);
        public static Color Hair(float t) => t < 0.5f ? Color.Lerp(HairBlack, HairBrown, t * 2f) : Color.Lerp(HairBrown, HairBlond, (t - 0.5f) * 2f);

        /// <summary>Wie viele Varianten ein Bauteil im installierten Paket hat.</summary>
        public static int Count(CharacterCustomization cc, CharacterElementType type)
        {
            var presets = cc.GetElementsPresets(type);
            // A missing preset list counts as zero variants, and Set then clears the slot.
            return presets == null ? 0 : presets.Count;
        }

        private static void Set(CharacterCustomization cc, CharacterElementType type, int index)
        {
            // Index -1 empties the slot, which happens when there are no variants or the index is
            // negative. Example: index 7 with 3 variants selects 7 % 3 = 1.
            int n = Count(cc, type);
            // Index umlaufen lassen: jedes Bauteil hat eine andere Zahl an Varianten.
            cc.SetElementByIndex(type, n == 0 || index < 0 ? -1 : index % n);
        }

        /// <summary>Setzt Hemd, Hose, Schuhe, Haare, Bart, Farben und Größe am Charakter.
        /// Hut, Accessoire und Gegenstand bleiben leer.</summary>
        public static void Apply(CharacterCustomization cc, CharacterProfile s, bool colors = true)
        {
            if (cc == null || s == null) return;
            cc.SwitchCharacterSettings(s.female ? "Female" : "Male");

            Set(cc, CharacterElementType.Shirt, s.outfit);
            Set(cc, CharacterElementType.Pants, s.outfit);
            Set(cc, CharacterElementType.Shoes, s.outfit);
            Set(cc, CharacterElementType.Hair, s.hair);
            // A female character always gets the beard slot cleared, whatever s.beard holds.
            if (!s.female) Set(cc, CharacterElementType.Beard, s.beard);
            else cc.SetElementByIndex(CharacterElementType.Beard, -1);

            cc.SetElementByIndex(CharacterElementType.Hat, -1);
            cc.SetElementByIndex(CharacterElementType.Accessory, -1);
            cc.SetElementByIndex(CharacterElementType.Item1, -1);

            // With colors false, the current skin and hair tints stay as they are, but height is
            // still applied.
            if (colors)
            {
                cc.SetBodyColor(BodyColorPart.Skin, Skin(s.skin));
                cc.SetBodyColor(BodyColorPart.Hair, Hair(s.hairTone));
            }
            // Maps the 0..1 height to an offset from -0.06 to 0.06. A value of 0.5 gives 0, and
            // Mathf.Lerp clamps values outside the range.
            cc.SetHeight(Mathf.Lerp(-0.06f, 0.06f, s.height));
        }
    }
}
