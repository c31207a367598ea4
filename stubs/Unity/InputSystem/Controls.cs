// Stand-in for the Input System's controls (stubs/Unity): only the members this project calls; state set by the host between frames counts from the next frame.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool m_Pressed;
        int m_PressFrame = -1, m_ReleaseFrame = -1;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_Pressed && m_PressFrame == Time.frameCount;

        // A change made between frames happens in the next frame: Time.frameCount + 1.
        internal void Set(bool down)
        {
            if (down == m_Pressed) return;
            m_Pressed = down;
            if (down) m_PressFrame = Time.frameCount + 1; else m_ReleaseFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2 m_Value;
        internal int m_OnlyFrame = -1;
        // A per-frame delta (scroll) reads its value only in the frame it counts for; other controls always.
        public Vector2 ReadValue() => m_OnlyFrame < 0 || m_OnlyFrame == Time.frameCount ? m_Value : Vector2.zero;
    }

    public class StickControl : Vector2Control { }
}
