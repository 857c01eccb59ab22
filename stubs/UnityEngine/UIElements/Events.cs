// Stand-in for the Unity engine: UI Toolkit events, callback registration and dispatch (trickle-down, then bubble-up).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Empty in this stub, whereas Unity's IEventHandler declares SendEvent, HandleEvent,
    /// HasTrickleDownHandlers and HasBubbleUpHandlers.
    /// </summary>
    public interface IEventHandler
    {
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }

        internal bool isPropagationStopped;
        internal bool isImmediatePropagationStopped;
        internal bool isDefaultPrevented;

        /// Whether the event goes up from the target to the root after the target.
        internal virtual bool bubbles => true;
        /// Whether the event goes down from the root to the target first.
        internal virtual bool tricklesDown => true;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        /// <summary>
        /// This stub only sets the flag, and Send does not read it; in Unity a prevented event
        /// skips the target's default action.
        /// </summary>
        public void PreventDefault()
        {
            isDefaultPrevented = true;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 localMousePosition { get; internal set; }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public class ClickEvent : PointerEventBase<ClickEvent> { }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
    }

    public class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
    }

    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Registration
        {
            public Type type;
            public Delegate callback;
            public Action<EventBase> invoke;
            public TrickleDown phase;
        }

        List<Registration> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Registration>();
            // As in Unity, the same callback registered twice for the same phase is kept once.
            foreach (var r in callbacks)
                if (r.type == typeof(TEventType) && r.phase == useTrickleDown && r.callback.Equals(callback)) return;
            callbacks.Add(new Registration
            {
                type = typeof(TEventType),
                callback = callback,
                invoke = e => callback((TEventType)e),
                phase = useTrickleDown
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks == null || callback == null) return;
            callbacks.RemoveAll(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && r.callback.Equals(callback));
        }

        /// Whether a callback for this event type is registered (any phase, or the bubble phase only).
        internal bool HasCallback(Type type, bool bubblePhaseOnly = false)
        {
            if (callbacks == null) return false;
            foreach (var r in callbacks)
                if (r.type == type && (!bubblePhaseOnly || r.phase == TrickleDown.NoTrickleDown)) return true;
            return false;
        }

        /// Runs this handler's callbacks of one phase for the event; true if any ran.
        internal bool Invoke(EventBase evt, TrickleDown phase)
        {
            if (callbacks == null) return false;
            var type = evt.GetType();
            bool any = false;
            foreach (var r in callbacks.ToArray())
            {
                if (r.type != type || r.phase != phase) continue;
                if (evt.isImmediatePropagationStopped) break;
                any = true;
                evt.currentTarget = this;
                try
                {
                    r.invoke(evt);
                }
                catch (Exception e)
                {
                    // Unity logs an exception thrown by a UI callback and goes on with the frame.
                    Debug.LogException(e);
                }
            }
            return any;
        }
    }

    static class EventDispatch
    {
        /// Sends the event to the target along its path: trickle-down callbacks from the root to the target,
        /// the target's own, then bubble-up callbacks back to the root. Nothing is sent to an element outside a
        /// panel, as in Unity. True if any callback ran.
        internal static bool Send(VisualElement target, EventBase evt)
        {
            if (target == null || target.panel == null) return false;
            evt.target = target;
            var path = new List<VisualElement>();
            for (var e = target.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Add(e);
            bool handled = false;
            if (evt.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    handled |= path[i].Invoke(evt, TrickleDown.TrickleDown);
            if (!evt.isPropagationStopped)
            {
                handled |= target.Invoke(evt, TrickleDown.TrickleDown);
                if (!evt.isImmediatePropagationStopped) handled |= target.Invoke(evt, TrickleDown.NoTrickleDown);
            }
            if (evt.bubbles)
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                    handled |= path[i].Invoke(evt, TrickleDown.NoTrickleDown);
            evt.currentTarget = null;
            return handled;
        }
    }
}
