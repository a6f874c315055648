/*
 * Tests a drag manipulator on a title element that sits inside a dialog placed at left 100, top
 * 50. Each test sends pointer events straight to the title and then reads the dialog's style back.
 * This shows that dragging the title moves its parent, and that the point first pressed stays
 * under the pointer.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Worldbuilder.Nodes.Manipulators;
using Xunit;

namespace WorldBuilder.Tests
{
    public class DialogDraggerTests
    {
        private const int Pointer = 0;

        private readonly VisualElement m_Dialog = new VisualElement();
        private readonly VisualElement m_Title = new VisualElement();

        public DialogDraggerTests()
        {
            m_Dialog.style.left = 100;
            m_Dialog.style.top = 50;
            m_Dialog.Add(m_Title);
            // The manipulator goes on the title, but the assertions read m_Dialog's style, so the
            // element that moves is the title's parent.
            m_Title.AddManipulator(new DialogDragger());
        }

        private PointerDownEvent Press(float x, float y, MouseButton button = MouseButton.LeftMouse)
        {
            var e = new PointerDownEvent { pointerId = Pointer, position = new Vector3(x, y, 0), button = (int)button };
            m_Title.SendEvent(e);
            return e;
        }

        private void Move(float x, float y) =>
            m_Title.SendEvent(new PointerMoveEvent { pointerId = Pointer, position = new Vector3(x, y, 0), button = -1 });

        private void Release(float x, float y) =>
            m_Title.SendEvent(new PointerUpEvent { pointerId = Pointer, position = new Vector3(x, y, 0), button = (int)MouseButton.LeftMouse });

        private void AssertDialogAt(float left, float top)
        {
            Assert.Equal(left, m_Dialog.style.left.value.value);
            Assert.Equal(top, m_Dialog.style.top.value.value);
        }

        [Fact]
        public void LeftDragMovesDialogKeepingTheGripAndCapturesUntilRelease()
        {
            Press(130, 60);
            Move(200, 90);
            // The press at (130, 60) grips the dialog 30 right and 10 below its corner at (100,
            // 50), so a move to (200, 90) puts the corner at (170, 80).
            AssertDialogAt(170, 80);
            Assert.True(m_Title.HasPointerCapture(Pointer));

            Release(200, 90);
            AssertDialogAt(170, 80);
            Assert.False(m_Title.HasPointerCapture(Pointer));
        }

        [Fact]
        public void RightPressStartsNoDrag()
        {
            Press(130, 60, MouseButton.RightMouse);
            Assert.False(m_Title.HasPointerCapture(Pointer));

            Move(200, 90);
            AssertDialogAt(100, 50);
        }

        [Fact]
        public void SecondPressDuringDragIsStoppedAndKeepsTheFirstGrip()
        {
            Press(130, 60);
            // The press at (300, 300) comes while the first drag holds the pointer. The move to
            // (210, 100) lands at (180, 90), which is still the first grip of 30 by 10.
            var second = Press(300, 300);
            Assert.True(second.isImmediatePropagationStopped);

            Move(210, 100);
            AssertDialogAt(180, 90);
        }

        [Fact]
        public void LosingCaptureStopsTheDragAndANewPressStartsAnother()
        {
            Press(130, 60);
            // Another element capturing the same pointer takes the capture from the title, so the
            // following move leaves the dialog at (100, 50).
            new VisualElement().CapturePointer(Pointer);

            Move(200, 90);
            AssertDialogAt(100, 50);

            Press(110, 55);
            Move(150, 75);
            // The new press at (110, 55) grips 10 by 5 from the unmoved corner, so the move to
            // (150, 75) gives (140, 70).
            AssertDialogAt(140, 70);
        }
    }
}
