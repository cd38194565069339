// Stands in for Unity's UI Toolkit events: callbacks, trickle-down/bubble dispatch, pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    public abstract class EventBase
    {
        internal bool stopped;

        public void StopPropagation() => stopped = true;

        // Geometry and leave events go to their target alone.
        internal virtual bool propagates => true;

        // Called as the event reaches each element on its path.
        internal virtual void At(VisualElement current) { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; internal set; }
        // Relative to the element currently handling the event, as in Unity.
        public Vector3 localPosition { get; internal set; }
        public int button { get; internal set; }
        public int pointerId { get; internal set; }

        internal override void At(VisualElement current)
        {
            var o = current.worldBound;
            localPosition = new Vector3(position.x - o.x, position.y - o.y, 0f);
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool propagates => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
        internal override bool propagates => false;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    // The event half of the element.
    public partial class VisualElement
    {
        readonly List<(Type type, bool trickle, Action<EventBase> call)> callbacks = new List<(Type, bool, Action<EventBase>)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            callbacks.Add((typeof(TEventType), useTrickleDown == TrickleDown.TrickleDown, e => callback((TEventType)e)));
        }

        internal void Run(EventBase e, bool trickle)
        {
            e.At(this);
            // A copy, since callbacks may register others.
            foreach (var c in callbacks.ToArray())
                if (c.type == e.GetType() && c.trickle == trickle) c.call(e);
        }

        // Trickle-down from the root to the target, the target itself, then bubbling back up; a
        // stop lets the current element's callbacks finish.
        internal void SendEvent(EventBase e)
        {
            var path = new List<VisualElement>();
            if (e.propagates)
                for (var p = parent; p != null; p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Run(e, true);
            if (e.stopped) return;
            Run(e, true);
            Run(e, false);
            foreach (var p in path)
            {
                if (e.stopped) return;
                p.Run(e, false);
            }
        }
    }

    public static class PointerCaptureHelper
    {
        internal static readonly Dictionary<int, VisualElement> Captured = new Dictionary<int, VisualElement>();

        public static void CapturePointer(this VisualElement handler, int pointerId)
        {
            Captured.TryGetValue(pointerId, out var old);
            if (old == handler) return;
            // Only the element losing the pointer hears of the change here. Unity also sends a
            // PointerCaptureEvent to the new captor.
            Captured[pointerId] = handler;
            old?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        public static bool HasPointerCapture(this VisualElement handler, int pointerId) =>
            Captured.TryGetValue(pointerId, out var e) && e == handler;

        public static void ReleasePointer(this VisualElement handler, int pointerId)
        {
            if (!handler.HasPointerCapture(pointerId)) return;
            Captured.Remove(pointerId);
            handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }
}
