// Stand-in for the Input System's devices (stubs/Unity): only the members this project calls; the host sets keys, mouse and pad state between frames.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        readonly KeyControl[] m_Keys = new KeyControl[(int)Key.F12 + 1];
        /// <summary>
        /// This is never null here, because a keyboard exists from the start. Unity's
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; private set; } = new Keyboard();
        public void MakeCurrent() => current = this;
        public KeyControl this[Key key] => m_Keys[(int)key] ??= new KeyControl(key);
        public void SetKey(Key key, bool down) => this[key].Set(down);

        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
    }

    public class Mouse
    {
        /// <summary>
        /// Like Keyboard.current, this is never null in this stub, unlike Unity when no mouse is
        /// present.
        /// </summary>
        public static Mouse current { get; private set; } = new Mouse();
        public void MakeCurrent() => current = this;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        // Screen pixels, y up from the bottom.
        public void SetPosition(Vector2 screenPixel) => position.m_Value = screenPixel;
        public void SetButton(int button, bool down) => (button == 0 ? leftButton : button == 1 ? rightButton : middleButton).Set(down);
        // One frame's scroll: read in the next frame only.
        public void SetScroll(Vector2 delta) { scroll.m_Value = delta; scroll.m_OnlyFrame = Time.frameCount + 1; }
    }

    // No pad unless the host makes one current.
    public class Gamepad
    {
        public static Gamepad current { get; private set; }
        public void MakeCurrent() => current = this;
        public StickControl leftStick { get; } = new StickControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
    }
}
