/*
 * Adds a UI Toolkit class name to an element, hides it, and returns the same element for chaining.
 */
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    static class VisualElementExtensions
    {
        public static T WithClass<T>(this T e, string className) where T : VisualElement
        {
            e.AddToClassList(className);
            // Display None takes the element out of layout until something sets its display back
            // to Flex.
            e.style.display = DisplayStyle.None;
            return e;
        }
    }
}
