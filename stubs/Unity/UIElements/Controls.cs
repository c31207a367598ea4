// Stand-in for Unity's UI Toolkit controls (stubs/Unity): only the members this project calls; values and labels are kept, a ClickEvent presses a Button.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement { }

    public class TextElement : BindableElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        // A ClickEvent on the button or one of its children (bubbling up) presses it, unless disabled.
        public Button() { RegisterCallback<ClickEvent>(_ => clicked?.Invoke()); }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement();
        /// <summary>
        /// Content sits straight under the ScrollView here, with no viewport or scrollers as in
        /// Unity.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode) { mode = scrollViewMode; m_Content.AddToClassList("unity-scroll-view__content-container"); HierarchyInsert(0, m_Content); }
        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => m_Content;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    // Setting value sends a ChangeEvent<T> (bubbling, as in Unity) when it differs; SetValueWithoutNotify does not.
    public abstract class BaseField<T> : BindableElement, INotifyValueChanged<T>
    {
        protected T m_Value;
        protected BaseField(string label) { this.label = label; }
        /// <summary>
        /// label is only stored as a string; Unity's field also shows it in a Label child element,
        /// which this stub never creates.
        /// </summary>
        public string label { get; set; }
        public virtual T value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<T>.Default.Equals(previous, m_Value)) return;
                SendEvent(ChangeEvent<T>.GetPooled(previous, m_Value));
            }
        }
        public virtual void SetValueWithoutNotify(T newValue) => m_Value = newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label) { }
        internal override void ExecuteDefaultAction(EventBase evt) { if (evt is ClickEvent) value = !value; }
    }

    public abstract class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        protected BaseSlider(string label, T start, T end) : base(label) { lowValue = start; highValue = end; }
        /// <summary>
        /// Changing the range leaves the current value as it is here, unlike Unity's slider, which
        /// clamps the value again to the new range.
        /// </summary>
        public T lowValue { get; set; }
        public T highValue { get; set; }
        public bool showInputField { get; set; }
        // Clamped to the range (either way round), as Unity's slider does.
        public override void SetValueWithoutNotify(T newValue)
        {
            T lo = lowValue, hi = highValue;
            if (lo.CompareTo(hi) > 0) (lo, hi) = (hi, lo);
            m_Value = newValue.CompareTo(lo) < 0 ? lo : newValue.CompareTo(hi) > 0 ? hi : newValue;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(string label, float start = 0f, float end = 10f) : base(label, start, end) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end) { }
    }

    public class PopupField<T> : BaseField<T>
    {
        public PopupField(string label, List<T> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choices.Count) m_Value = choices[defaultIndex];
        }
        public virtual List<T> choices { get; set; } = new List<T>();
        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = choices[value];
        }
    }

    public class DropdownField : PopupField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label, choices, defaultIndex) { }
    }

    public class Vector2Field : BaseField<Vector2>
    {
        public Vector2Field(string label) : base(label) { }
    }

    // A header toggle (text, value = open) over a content container that hides when closed.
    public class Foldout : BindableElement, INotifyValueChanged<bool>
    {
        readonly VisualElement m_Content = new VisualElement();
        bool m_Value = true;
        public Foldout() { m_Content.AddToClassList("unity-foldout__content"); HierarchyInsert(0, m_Content); }
        /// <summary>
        /// text is only stored; Unity's Foldout shows it on a header Toggle child that opens and
        /// closes it on click, while here only setting value does.
        /// </summary>
        public string text { get; set; }
        public override VisualElement contentContainer => m_Content;
        public bool value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<bool>.GetPooled(previous, value));
            }
        }
        public void SetValueWithoutNotify(bool newValue)
        {
            m_Value = newValue;
            m_Content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
