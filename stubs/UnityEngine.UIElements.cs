// Stand-in for Unity's UIElements: elements, callbacks, pointer capture and manipulators only; no layout engine, no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public struct Length
    {
        public float value;

        public Length(float value)
        {
            this.value = value;
        }
    }

    public struct StyleLength
    {
        public Length value;

        public StyleLength(float v)
        {
            value = new Length(v);
        }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public interface IStyle
    {
        StyleLength left { get; set; }
        StyleLength top { get; set; }
    }

    public class VisualElement
    {
        // One owner per pointer id, shared by all elements, as in Unity.
        private static readonly Dictionary<int, VisualElement> s_PointerCapture = new Dictionary<int, VisualElement>();

        private readonly Dictionary<Type, List<Delegate>> m_Callbacks = new Dictionary<Type, List<Delegate>>();
        private readonly InlineStyle m_Style = new InlineStyle();

        public VisualElement parent { get; private set; }

        public IStyle style => m_Style;

        /// <summary>x and y are the style left and top values; there is no layout, so the size is 0.</summary>
        public Rect layout => new Rect(m_Style.left.value.value, m_Style.top.value.value, 0, 0);

        /// <summary>
        /// This stub only sets the child's parent and keeps no child list. Unity also inserts the
        /// child into the hierarchy and removes it from any earlier parent.
        /// </summary>
        public void Add(VisualElement child)
        {
            child.parent = this;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (!m_Callbacks.TryGetValue(typeof(TEventType), out var list))
            {
                list = new List<Delegate>();
                m_Callbacks[typeof(TEventType)] = list;
            }
            list.Add(callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (m_Callbacks.TryGetValue(typeof(TEventType), out var list))
            {
                list.Remove(callback);
            }
        }

        /// <summary>Calls this element's callbacks for the event's exact type, in registration order.</summary>
        public void SendEvent(EventBase e)
        {
            // There is no trickle-down or bubble-up here, and StopPropagation changes nothing.
            // Unity sends the event along the element's ancestors as well.
            if (!m_Callbacks.TryGetValue(e.GetType(), out var list))
            {
                return;
            }
            foreach (var callback in list.ToArray())
            {
                if (e.isImmediatePropagationStopped)
                {
                    return;
                }
                callback.DynamicInvoke(e);
            }
        }

        /// <summary>
        /// This stub only records the owner, replacing any earlier one. Unity also sends pointer
        /// capture-out and capture events, and this stub defines no such events.
        /// </summary>
        public void CapturePointer(int pointerId)
        {
            s_PointerCapture[pointerId] = this;
        }

        public bool HasPointerCapture(int pointerId)
        {
            return s_PointerCapture.TryGetValue(pointerId, out var owner) && owner == this;
        }

        public void ReleasePointer(int pointerId)
        {
            if (HasPointerCapture(pointerId))
            {
                s_PointerCapture.Remove(pointerId);
            }
        }

        private sealed class InlineStyle : IStyle
        {
            public StyleLength left { get; set; }
            public StyleLength top { get; set; }
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = ele;
            }
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement m_Target;

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                m_Target = value;
                if (m_Target != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public enum MouseButton
    {
        LeftMouse = 0,
        RightMouse = 1,
        MiddleMouse = 2
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    public abstract class PointerManipulator : Manipulator
    {
        private ManipulatorActivationFilter m_CurrentActivator;

        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        /// <summary>
        /// This stub matches on the button alone. Unity's activation filter also checks the
        /// modifier keys and the click count.
        /// </summary>
        protected bool CanStartManipulation(IPointerEvent e)
        {
            foreach (var activator in activators)
            {
                if ((int)activator.button == e.button)
                {
                    m_CurrentActivator = activator;
                    return true;
                }
            }
            return false;
        }

        protected bool CanStopManipulation(IPointerEvent e)
        {
            return e != null && e.button == (int)m_CurrentActivator.button;
        }
    }

    public abstract class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        /// <summary>The button whose state changed; -1 when none did (as for most moves).</summary>
        int button { get; }
    }

    public class PointerDownEvent : EventBase, IPointerEvent
    {
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
        public int button { get; set; }
    }

    public class PointerMoveEvent : EventBase, IPointerEvent
    {
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
        public int button { get; set; } = -1;
    }

    public class PointerUpEvent : EventBase, IPointerEvent
    {
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
        public int button { get; set; }
    }
}
