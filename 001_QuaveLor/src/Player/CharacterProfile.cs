using System;

namespace QuaveLor.Player
{
    /// <summary>
    /// Das im Startmenü gewählte Aussehen des Bürgermeisters. Wird mit dem Spielstand gespeichert
    /// und von <see cref="CharacterLook"/> auf die Figur übertragen.
    /// </summary>
    [Serializable]
    public class CharacterProfile
    {
        public string name = "";
        public bool female;
        /// <summary>
        /// Variant indices; CharacterLook wraps each to the model's own variant count, so values
        /// above that count are fine.
        /// </summary>
        public int hair;
        public int beard;
        public int outfit;
        /// <summary>
        /// 0..1 each: skin light to dark, hair black to blond, height small to tall (0.5 keeps
        /// the model's own height).
        /// </summary>
        public float skin = 0.5f;
        public float hairTone = 0.5f;
        public float height = 0.5f;
    }
}
