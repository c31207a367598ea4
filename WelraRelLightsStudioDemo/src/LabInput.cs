/*
 * Reads the current keyboard and gamepad fresh on every call and keeps no state of its own. Move
 * merges WASD and the arrows into a direction and turns to the pad's left stick only when the keys
 * give none. Pressed maps each demo action to presses made this frame on either device. A missing
 * device simply counts as nothing pressed.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>Keyboard (or a pad's stick) to a small movement vector, and the demo's action keys.</summary>
    public static class LabInput
    {
        /// <summary>WASD or the arrows, else the pad's left stick: never longer than one.</summary>
        public static Vector2 Move
        {
            get
            {
                var move = Vector2.zero;
                var keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    // Right minus left, so holding D and A together gives 0 on x rather than
                    // either direction.
                    move.x = ((keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) ? 1f : 0f)
                           - ((keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) ? 1f : 0f);
                    move.y = ((keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) ? 1f : 0f)
                           - ((keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) ? 1f : 0f);
                }
                // The stick is read only when the keys net to zero, including when opposite keys
                // cancel, so the keys always win over the pad.
                if (Gamepad.current != null && move == Vector2.zero) move = Gamepad.current.leftStick.ReadValue();
                // Diagonal keys give (1, 1), of length about 1.414, which is scaled to about
                // (0.707, 0.707). Stick values pass through the same clamp.
                return Vector2.ClampMagnitude(move, 1f);
            }
        }

        /// <summary>Held, not pressed: C.</summary>
        public static bool CompareHeld => Keyboard.current != null && Keyboard.current.cKey.isPressed;

        /// <summary>Pressed this frame, on the keyboard or a pad.</summary>
        public static bool Pressed(Key key)
        {
            var keyboard = Keyboard.current;
            var pad = Gamepad.current;
            switch (key)
            {
                case Key.Use:
                    // The pad's south button also answers Start, so a single pad press is reported
                    // by both actions if both are asked in the same frame.
                    return (keyboard != null && keyboard.eKey.wasPressedThisFrame) || (pad != null && pad.buttonSouth.wasPressedThisFrame);
                case Key.Light:
                    return (keyboard != null && keyboard.fKey.wasPressedThisFrame) || (pad != null && pad.buttonNorth.wasPressedThisFrame);
                case Key.Inspector:
                    // Inspector, Map and Lighting have no pad button and stay false without a
                    // keyboard.
                    return keyboard != null && keyboard.tabKey.wasPressedThisFrame;
                case Key.Map:
                    return keyboard != null && keyboard.mKey.wasPressedThisFrame;
                case Key.Settings:
                    return (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || (pad != null && pad.startButton.wasPressedThisFrame);
                case Key.Help:
                    return keyboard != null && (keyboard.hKey.wasPressedThisFrame || keyboard.f1Key.wasPressedThisFrame);
                case Key.Start:
                    return (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame)) || (pad != null && pad.buttonSouth.wasPressedThisFrame);
                case Key.Studio:
                    return (keyboard != null && keyboard.qKey.wasPressedThisFrame) || (pad != null && pad.buttonWest.wasPressedThisFrame);
                case Key.Lighting:
                    return keyboard != null && keyboard.lKey.wasPressedThisFrame;
                // Any value outside the enum, such as a cast integer, reads as not pressed.
                default:
                    return false;
            }
        }

        public enum Key { Use, Light, Inspector, Map, Settings, Help, Start, Studio, Lighting }
    }
}
