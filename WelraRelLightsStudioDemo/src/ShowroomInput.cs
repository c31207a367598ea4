/*
 * Reads the mouse and keyboard through the Input System each frame and turns them into the few
 * showroom signals: pointer position, left and right presses, a wheel step, and named keys. Every
 * member checks for a missing device first and falls back to zero or false, so callers can poll
 * without null checks.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>The keyboard and mouse input the showroom uses, over the Input System.</summary>
    public static class ShowroomInput
    {
        public enum Key { Next, Previous, Reset, Gizmos, Compare, Demo }

        /// <summary>
        /// Screen position of the mouse in pixels, or the origin when no mouse is connected.
        /// </summary>
        public static Vector2 Pointer =>
            Mouse.current == null ? Vector2.zero : Mouse.current.position.ReadValue();

        public static bool PointerDown => Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        public static bool PointerHeld => Mouse.current != null && Mouse.current.leftButton.isPressed;
        public static bool SecondaryDown => Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;
        /// <summary>
        /// Returns -1, 0 or +1 per frame. The magnitude test is needed because Mathf.Sign(0)
        /// returns 1: a scroll of 120 gives 1, and 0.005 gives 0.
        /// </summary>
        public static float Wheel =>
            Mouse.current == null ? 0f : Mathf.Sign(Mouse.current.scroll.ReadValue().y) *
                (Mathf.Abs(Mouse.current.scroll.ReadValue().y) > 0.01f ? 1f : 0f);

        public static bool Pressed(Key key)
        {
            var k = Keyboard.current;
            // No keyboard means no key is pressed.
            if (k == null) return false;
            switch (key)
            {
                case Key.Next: return k.rightArrowKey.wasPressedThisFrame || k.pageDownKey.wasPressedThisFrame;
                case Key.Previous: return k.leftArrowKey.wasPressedThisFrame || k.pageUpKey.wasPressedThisFrame;
                case Key.Reset: return k.rKey.wasPressedThisFrame;
                case Key.Gizmos: return k.gKey.wasPressedThisFrame;
                case Key.Demo: return k.spaceKey.wasPressedThisFrame;
            }
            // Any key without a case falls through to false.
            return false;
        }

        public static bool CompareHeld => Keyboard.current != null && Keyboard.current.cKey.isPressed;
    }
}
