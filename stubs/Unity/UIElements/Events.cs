// Stand-in for Unity's UI Toolkit events (stubs/Unity): only the members this project calls; trickle-down, target and bubble-up dispatch, no pooling.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        // Pointer and click events skip disabled elements, as in Unity.
        internal virtual bool skipDisabled => false;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public interface IEventHandler
    {
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry { public Type type; public Delegate callback; public Action<EventBase> invoke; public TrickleDown phase; }
        readonly List<Entry> m_Callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            foreach (var e in m_Callbacks)
                if (e.type == typeof(TEventType) && e.callback.Equals(callback) && e.phase == useTrickleDown) return;
            m_Callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, invoke = evt => callback((TEventType)evt), phase = useTrickleDown });
        }

        internal void Invoke(EventBase evt, bool trickle)
        {
            evt.currentTarget = this;
            foreach (var e in m_Callbacks.ToArray())
            {
                if (evt.isImmediatePropagationStopped) return;
                if (e.type == evt.GetType() && (e.phase == TrickleDown.TrickleDown) == trickle) e.invoke(evt);
            }
        }

        // What the element itself does with an event after its callbacks (a Button's click, a Toggle's flip).
        internal virtual void ExecuteDefaultAction(EventBase evt) { }

        /// <summary>
        /// Dispatch runs at once here, even for an element with no panel; in Unity, SendEvent goes
        /// through the panel's dispatcher, and an element outside a panel gets no event.
        /// </summary>
        public virtual void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<CallbackEventHandler>();
            for (var ve = this as VisualElement; ve != null; ve = ve.hierarchyParent) path.Add(ve);
            if (path.Count == 0) path.Add(this);
            bool Skip(CallbackEventHandler h) => e.skipDisabled && h is VisualElement v && !v.enabledInHierarchy;
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i > 0 && !e.isPropagationStopped; i--) if (!Skip(path[i])) path[i].Invoke(e, true);
            }
            if (!e.isPropagationStopped && !Skip(this))
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Invoke(e, true);
                if (!e.isImmediatePropagationStopped) Invoke(e, false);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 1; i < path.Count && !e.isPropagationStopped; i++) if (!Skip(path[i])) path[i].Invoke(e, false);
            }
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
            if (!Skip(this)) ExecuteDefaultAction(e);
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        internal override bool skipDisabled => true;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; }
    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent> { }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
}
