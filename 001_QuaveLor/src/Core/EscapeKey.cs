using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Merkt, dass Escape in diesem Bild schon verbraucht wurde, damit ein einziger
    /// Tastendruck nicht mehrere Ebenen gleichzeitig schließt.
    /// </summary>
    public static class EscapeKey
    {
        /// <summary>
        /// Starts at -1 so that nothing counts as consumed before the first frame.
        /// </summary>
        private static int frame = -1;

        /// <summary>Ist Escape in diesem Bild schon bearbeitet worden?</summary>
        public static bool Consumed => frame == Time.frameCount;

        /// <summary>
        /// Callers should check Consumed first; only the first handler in a frame may act on
        /// Escape.
        /// </summary>
        public static void Consume()
        {
            frame = Time.frameCount;
        }
    }
}
