// Stand-in for the Unity engine: UI Toolkit controls (Label, Button, fields with values and ChangeEvent, ScrollView).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        /// <summary>
        /// In this stub, clicked is raised only from here; in Unity, the button's Clickable raises
        /// it on pointer clicks.
        /// </summary>
        internal void InvokeClicked()
        {
            try
            {
                clicked?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// What the UI host reads and sets on any field without knowing its value type.
    interface IHostField
    {
        string Caption { get; }
        string ValueText { get; }
        bool TrySetFromText(string text);
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>, IHostField
    {
        readonly Label m_LabelElement;
        internal readonly VisualElement visualInput;
        TValueType m_Value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList("unity-base-field");
            focusable = true;
            m_LabelElement = new Label { isPart = true };
            m_LabelElement.AddToClassList("unity-base-field__label");
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.isPart = true;
            this.visualInput.AddToClassList("unity-base-field__input");
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        public Label labelElement => m_LabelElement;

        public string label
        {
            get => m_LabelElement.text;
            set
            {
                m_LabelElement.text = value;
                bool show = !string.IsNullOrEmpty(value);
                if (show && m_LabelElement.hierarchy.parent != this) hierarchy.Insert(0, m_LabelElement);
                else if (!show && m_LabelElement.hierarchy.parent == this) hierarchy.Remove(m_LabelElement);
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                // As in Unity, the change event only goes out while the field is in a panel.
                if (panel != null)
                    EventDispatch.Send(this, new ChangeEvent<TValueType> { previousValue = previous, newValue = m_Value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
        }

        /// The value as the UI print shows it.
        internal virtual string ValueText => Convert.ToString(m_Value, System.Globalization.CultureInfo.InvariantCulture);

        /// The text the UI print and UIHost.Click match: the field's label.
        internal virtual string Caption => label;

        /// Sets the value from typed text as a user would (ChangeEvent sent); false if the text does not fit.
        internal virtual bool TrySetFromText(string text)
        {
            try
            {
                value = (TValueType)Convert.ChangeType(text.Trim(), typeof(TValueType), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        string IHostField.Caption => Caption;
        string IHostField.ValueText => ValueText;
        bool IHostField.TrySetFromText(string text) => TrySetFromText(text);
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    sealed class TextEdition : ITextEdition
    {
        /// <summary>
        /// The stub only stores the placeholder, while Unity shows it as hint text in an empty
        /// field.
        /// </summary>
        public string placeholder { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label, int maxLength) : base(label, null)
        {
            this.maxLength = maxLength;
            visualInput.AddToClassList("unity-base-text-field__input");
        }

        public int maxLength { get; set; }
        public bool isPasswordField { get; set; }
        public ITextEdition textEdition { get; } = new TextEdition();
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label, -1)
        {
            AddToClassList("unity-text-field");
            SetValueWithoutNotify(string.Empty);
        }

        public override string value
        {
            get => base.value;
            set => base.value = value ?? string.Empty;
        }

        internal override string ValueText => "\"" + (isPasswordField ? new string('*', value.Length) : value) + "\"";

        internal override bool TrySetFromText(string text)
        {
            text ??= string.Empty;
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            value = text;
            return true;
        }
    }

    public class IntegerField : TextInputBaseField<int>
    {
        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength)
        {
            AddToClassList("unity-integer-field");
        }
    }

    public class Toggle : BaseField<bool>
    {
        Label m_Text;

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, null)
        {
            AddToClassList("unity-toggle");
        }

        /// The caption beside the check mark (a Label inside the toggle's input).
        public string text
        {
            get => m_Text?.text;
            set
            {
                if (m_Text == null)
                {
                    m_Text = new Label { isPart = true };
                    m_Text.AddToClassList("unity-toggle__text");
                    visualInput.Add(m_Text);
                }
                m_Text.text = value;
            }
        }

        internal override string Caption => string.Join(" ", new[] { label, text }).Trim();

        internal override string ValueText => value ? "[x]" : "[ ]";

        internal override bool TrySetFromText(string text)
        {
            var t = (text ?? "").Trim().ToLowerInvariant();
            if (t == "true" || t == "1" || t == "x" || t == "on") value = true;
            else if (t == "false" || t == "0" || t == "" || t == "off") value = false;
            else return false;
            return true;
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label, null)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
            SetValueWithoutNotify(start);
        }

        /// <summary>
        /// Setting lowValue or highValue here leaves the current value unchanged; Unity clamps it
        /// into the new range.
        /// </summary>
        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }
        public SliderDirection direction { get; set; }

        public override TValueType value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        TValueType Clamp(TValueType v)
        {
            var lo = lowValue.CompareTo(highValue) <= 0 ? lowValue : highValue;
            var hi = lowValue.CompareTo(highValue) <= 0 ? highValue : lowValue;
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }

        internal override string ValueText =>
            base.ValueText + " (" + Convert.ToString(lowValue, System.Globalization.CultureInfo.InvariantCulture) + ".."
            + Convert.ToString(highValue, System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(float start, float end) : this(null, start, end) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal)
            : base(label, start, end, direction)
        {
            AddToClassList("unity-slider");
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt(int start, int end) : base(null, start, end, SliderDirection.Horizontal)
        {
            AddToClassList("unity-slider-int");
        }
    }

    public class DropdownField : BaseField<string>
    {
        List<string> m_Choices = new List<string>();

        public DropdownField(List<string> choices, int defaultIndex) : base(null, null)
        {
            AddToClassList("unity-dropdown-field");
            visualInput.AddToClassList("unity-base-popup-field__input");
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < m_Choices.Count) SetValueWithoutNotify(m_Choices[defaultIndex]);
        }

        public List<string> choices
        {
            get => m_Choices;
            set => m_Choices = value ?? new List<string>();
        }

        /// Position of the value in the choices, -1 if it is none of them.
        public int index
        {
            get => value == null ? -1 : m_Choices.IndexOf(value);
            set => this.value = value >= 0 && value < m_Choices.Count ? m_Choices[value] : null;
        }

        internal override string ValueText => value + " (" + string.Join(" | ", m_Choices) + ")";

        internal override string Caption => string.Join(" ", new[] { label, value }).Trim();

        /// A choice by its text (exact, else the first containing it) or by its index.
        internal override bool TrySetFromText(string text)
        {
            text = (text ?? "").Trim();
            int i = m_Choices.IndexOf(text);
            if (i < 0) i = m_Choices.FindIndex(c => c != null && c.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (i < 0 && int.TryParse(text, out int n) && n >= 0 && n < m_Choices.Count) i = n;
            if (i < 0) return false;
            index = i;
            return true;
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        /// <summary>
        /// The stub builds only the viewport and content container, while Unity's ScrollView also
        /// holds horizontal and vertical Scroller elements.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(m_Content);
            hierarchy.Add(contentViewport);
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => m_Content;
        public ScrollViewMode mode { get; set; }
        /// <summary>
        /// The stub only stores the offset and nothing scrolls, whereas Unity clamps it to the
        /// content and moves the content container.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }
}
