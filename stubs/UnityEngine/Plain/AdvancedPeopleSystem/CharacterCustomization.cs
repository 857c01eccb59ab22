// Stand-in for the third-party Unity asset "Advanced People System" (character customization): keeps settings, element indices, body colours and height; no meshes are swapped.
using System.Collections.Generic;
using UnityEngine;

namespace AdvancedPeopleSystem
{
    public enum CharacterElementType
    {
        Hat = 0,
        Shirt = 1,
        Pants = 2,
        Shoes = 3,
        Accessory = 4,
        Hair = 5,
        Beard = 6,
        Item1 = 7,
    }

    public enum BodyColorPart
    {
        Skin = 0,
        Eye = 1,
        Hair = 2,
        Underpants = 3,
    }

    /// <summary>One variant of a body element (a shirt, a hair style ...).</summary>
    public class CharacterElementsPreset
    {
        public string name;
    }

    /// <summary>The element variants one body type offers.</summary>
    public class CharacterSettings
    {
        public string name;
        public List<CharacterElementsPreset> hatsPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> shirtsPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> pantsPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> shoesPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> accessoryPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> hairPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> beardPresets = new List<CharacterElementsPreset>();
        public List<CharacterElementsPreset> itemsPresets = new List<CharacterElementsPreset>();

        public List<CharacterElementsPreset> Presets(CharacterElementType type)
        {
            switch (type)
            {
                case CharacterElementType.Hat: return hatsPresets;
                case CharacterElementType.Shirt: return shirtsPresets;
                case CharacterElementType.Pants: return pantsPresets;
                case CharacterElementType.Shoes: return shoesPresets;
                case CharacterElementType.Accessory: return accessoryPresets;
                case CharacterElementType.Hair: return hairPresets;
                case CharacterElementType.Beard: return beardPresets;
                default: return itemsPresets;
            }
        }

        /// <summary>A body type with the given number of variants per element (hats, shirts, pants,
        /// shoes, accessories, hair, beards, items).</summary>
        internal static CharacterSettings Make(string name, params int[] counts)
        {
            var s = new CharacterSettings { name = name };
            for (int t = 0; t < counts.Length && t <= (int)CharacterElementType.Item1; t++)
            {
                var type = (CharacterElementType)t;
                for (int i = 0; i < counts[t]; i++) s.Presets(type).Add(new CharacterElementsPreset { name = type + "_" + (i + 1) });
            }
            return s;
        }
    }

    /// <summary>A body type the character can be switched to.</summary>
    public class CharacterSettingsSelector
    {
        public string name;
        public CharacterSettings settings;
    }

    public class CharacterCustomization : MonoBehaviour
    {
        private readonly List<CharacterSettingsSelector> selectors = new List<CharacterSettingsSelector>
        {
            new CharacterSettingsSelector { name = "Male", settings = CharacterSettings.Make("Male", 4, 6, 6, 4, 3, 8, 5, 2) },
            new CharacterSettingsSelector { name = "Female", settings = CharacterSettings.Make("Female", 4, 6, 6, 4, 3, 8, 0, 2) },
        };
        // Arrays (indexed by the enums), since Instantiate copies arrays but shares other collections.
        private int[] elements = NoElements();
        private Color[] bodyColors = { Color.white, Color.white, Color.white, Color.white };
        private int current;

        private static int[] NoElements()
        {
            return new[] { -1, -1, -1, -1, -1, -1, -1, -1 };
        }

        /// <summary>The active body type's settings.</summary>
        public CharacterSettings Settings
        {
            get { return selectors[current].settings; }
        }

        /// <summary>Height offset set by SetHeight (0 = the model's own height).</summary>
        public float height { get; private set; }

        public List<CharacterSettingsSelector> GetCharacterSettingsSelectors()
        {
            return selectors;
        }

        public List<CharacterElementsPreset> GetElementsPresets(CharacterElementType type)
        {
            return Settings.Presets(type);
        }

        /// <summary>Switches to the body type of that name; unknown names are ignored. The element
        /// choices are cleared, as the new type has its own variants.</summary>
        public void SwitchCharacterSettings(string settingsName)
        {
            int index = selectors.FindIndex(s => s.name == settingsName);
            if (index >= 0) SwitchCharacterSettings(index);
        }

        public void SwitchCharacterSettings(int settingsIndex)
        {
            if (settingsIndex < 0 || settingsIndex >= selectors.Count) return;
            current = settingsIndex;
            elements = NoElements();
        }

        /// <summary>Puts on variant index of the element (-1 takes it off; indices past the
        /// variants are taken as -1).</summary>
        public void SetElementByIndex(CharacterElementType type, int index)
        {
            elements[(int)type] = index >= 0 && index < GetElementsPresets(type).Count ? index : -1;
        }

        /// <summary>Stand-in only: the variant index worn for the element, -1 for none.</summary>
        public int GetElementIndex(CharacterElementType type)
        {
            return elements[(int)type];
        }

        public void SetBodyColor(BodyColorPart part, Color color)
        {
            bodyColors[(int)part] = color;
        }

        /// <summary>Stand-in only: the colour last set for the part (white when never set).</summary>
        public Color GetBodyColor(BodyColorPart part)
        {
            return bodyColors[(int)part];
        }

        public void SetHeight(float value)
        {
            height = value;
        }

        /// <summary>A random variant for every element that has any, and random skin and hair tones.</summary>
        public void Randomize()
        {
            for (int t = 0; t <= (int)CharacterElementType.Item1; t++)
            {
                var type = (CharacterElementType)t;
                int n = GetElementsPresets(type).Count;
                elements[t] = n == 0 ? -1 : Random.Range(0, n);
            }
            bodyColors[(int)BodyColorPart.Skin] = Color.Lerp(new Color(0.98f, 0.84f, 0.74f), new Color(0.36f, 0.24f, 0.17f), Random.value);
            bodyColors[(int)BodyColorPart.Hair] = Color.Lerp(new Color(0.06f, 0.05f, 0.05f), new Color(0.86f, 0.72f, 0.45f), Random.value);
        }
    }
}
