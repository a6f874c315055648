/*
 * Lets the user drag a dialog by one of its child elements with the left mouse button. A press
 * captures the pointer and records where inside the parent it grabbed. Each move while captured
 * sets the parent's left and top styles so that the grab point follows the pointer. A matching
 * release ends the drag and releases the capture.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Worldbuilder.Nodes.Manipulators
{
    public class DialogDragger : PointerManipulator
    {
        private int m_PointerId = -1;
        private bool m_DraggingTitle;
        private Vector2 m_PointerOffset;

        public DialogDragger()
        {
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
            m_DraggingTitle = false;
        }
        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        }

        protected void OnPointerDown(PointerDownEvent e)
        {
            // A second press while a drag still holds the capture is swallowed so it cannot start a
            // new drag or reach other handlers.
            if (m_DraggingTitle && target.HasPointerCapture(m_PointerId))
            {
                e.StopImmediatePropagation();
                return;
            }
            if (!CanStartManipulation(e))
            {
                return;
            }

            InitializeDragTitle(e);
        }

        protected void OnPointerMove(PointerMoveEvent e)
        {
            if (m_DraggingTitle && target.HasPointerCapture(m_PointerId))
            {
                DragTitle(e);
            }
        }

        protected void OnPointerUp(PointerUpEvent e)
        {
            // The drag ends only for the pointer holding the capture and only on a release that
            // passes the activation filter.
            if (m_DraggingTitle && target.HasPointerCapture(m_PointerId) && CanStopManipulation(e))
            {
                EndDragTitle(e);
            }
        }

        private void InitializeDragTitle(PointerDownEvent e)
        {
            m_PointerId = e.pointerId;
            m_DraggingTitle = true;
            target.CapturePointer(m_PointerId);
            // Offset from the parent's layout corner to the pointer. For example, a pointer at
            // (300, 120) with the parent at (250, 100) gives (50, 20), and a later move to (400,
            // 200) places the parent at left 350, top 180.
            m_PointerOffset = new Vector2(e.position.x - target.parent.layout.x,
                e.position.y - target.parent.layout.y);
            // Stopping propagation keeps the press from reaching the handlers of ancestor
            // elements.
            e.StopPropagation();
        }

        private void DragTitle(PointerMoveEvent e)
        {
            target.parent.style.left = ( e.position.x - m_PointerOffset.x);
            target.parent.style.top = (e.position.y - m_PointerOffset.y);
            e.StopPropagation();
        }

        private void EndDragTitle(PointerUpEvent e)
        {
            m_DraggingTitle = false;
            target.ReleasePointer(m_PointerId);
            e.StopPropagation();
        }
    }
}
