/*
 * Turns the mouse into world actions each frame through the game's camera. While a drag joint
 * exists, it follows the pointer until the left button is released. Otherwise, unless the pointer
 * is over the HUD, a right click only selects. A left click first tries the paint grid in room 6,
 * then picks the topmost LabObject. It then either attaches a TargetJoint2D to a dynamic,
 * non-player body or uses a non-carried LabThing. LabPointerInput wraps the mouse and the example
 * keys, and reads neutral values when a device is missing.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The mouse, three ways: on a dynamic body it drags it (a spring to the pointer: the physics do the rest), on
    /// a thing it uses it, and any object in the room it picks for the inspector. A right click only picks.
    /// </summary>
    [AddComponentMenu("2D Lights Studio/Demo/Lab Pointer")]
    public sealed class LabPointer : MonoBehaviour
    {
        /// <summary>
        /// Scaled by the body's mass at grab time, so a body of mass 2 is pulled with at most 120.
        /// </summary>
        public float dragForce = 60f;

        /// <summary>
        /// At most one drag at a time; non-null means a drag is in progress.
        /// </summary>
        private TargetJoint2D m_Joint;

        private void Update()
        {
            var game = LabGame.Instance;
            if (game == null || !game.Playing || game.Room == null)
            {
                // Leaving play drops any drag so no joint is left pulling a body.
                Release();
                return;
            }
            var screen = LabPointerInput.Pointer;
            // The z of 10 is the depth handed to ScreenToWorldPoint; only x and y are kept.
            var world = (Vector2)game.view.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            var overHud = game.hud.Covers(screen);

            // Checked before the HUD test, so a drag carries on even when the pointer crosses the
            // HUD.
            if (m_Joint != null)
            {
                if (LabPointerInput.PointerHeld) m_Joint.target = world;
                else Release();
                return;
            }
            if (overHud) return;

            if (LabPointerInput.SecondaryDown)
            {
                game.hud.Select(Pick(game.Room, world));
                return;
            }
            if (!LabPointerInput.PointerDown) return;

            // Only in room 6, and only if a cell lies under the point, does the grid take the
            // click; otherwise picking goes on.
            if (game.Room.number == 6 && LabPaintGrid.Active != null && LabPaintGrid.Active.Toggle(world)) return;

            var picked = Pick(game.Room, world);
            game.hud.Select(picked);
            // An empty click has already passed null to Select before this flash.
            if (picked == null)
            {
                LabFeedback.Flash(world, new Color(0.8f, 0.85f, 1f), 2f, 1.2f, 0.25f);
                return;
            }
            LabFeedback.Play(LabFeedback.Sound.Click, 1.5f);
            LabFeedback.Punch(picked.transform, 0.08f, 0.2f);

            var body = picked.GetComponentInParent<Rigidbody2D>();
            // The player's own body and non-simulated bodies are never dragged.
            if (body != null && body.bodyType == RigidbodyType2D.Dynamic && body.simulated && body.GetComponent<LabPlayer>() == null)
            {
                m_Joint = body.gameObject.AddComponent<TargetJoint2D>();
                m_Joint.autoConfigureTarget = false;
                // The grab point is stored in the body's local space so it stays under the cursor;
                // the target is set by hand, not auto-configured.
                m_Joint.anchor = body.transform.InverseTransformPoint(world);
                m_Joint.target = world;
                m_Joint.maxForce = dragForce * body.mass;
                m_Joint.frequency = 6f;
                return;
            }

            var thing = picked.GetComponentInParent<LabThing>();
            // Carried things are left to the keyboard path; a click uses other things only when
            // Usable allows it.
            if (thing != null && !(thing is LabCarry) && thing.Usable(game.player))
            {
                thing.Use(game.player);
                LabFeedback.Used(thing);
            }
        }

        private void Release()
        {
            if (m_Joint != null)
            {
                Destroy(m_Joint);
                // Destroy takes effect later in the frame; clearing the field ends the drag at
                // once.
                m_Joint = null;
            }
        }

        /// <summary>The topmost pickable object under a world point: the player wins over anything else.</summary>
        public static LabObject Pick(LabRoom room, Vector2 world)
        {
            LabObject best = null;
            // Starts below any sorting order so the first hit always wins; with a strict
            // greater-than, ties keep the earlier child.
            var bestOrder = int.MinValue;
            foreach (var candidate in room.GetComponentsInChildren<LabObject>())
            {
                var sprite = candidate.sprite;
                if (candidate.background || sprite == null || !sprite.enabled) continue;
                // The point takes the bounds' own z, so only x and y are tested.
                if (sprite.bounds.Contains(new Vector3(world.x, world.y, sprite.bounds.center.z)) && sprite.sortingOrder > bestOrder)
                {
                    bestOrder = sprite.sortingOrder;
                    best = candidate;
                }
            }
            var game = LabGame.Instance;
            if (game != null)
            {
                // Tested after the loop and returned whatever its sorting order.
                var self = game.player.GetComponent<LabObject>();
                if (self != null && self.sprite.bounds.Contains(new Vector3(world.x, world.y, self.sprite.bounds.center.z)))
                    return self;
            }
            return best;
        }
    }

    /// <summary>The mouse and the example keys.</summary>
    public static class LabPointerInput
    {
        /// <summary>
        /// With no mouse this is (0, 0), the screen's bottom-left corner.
        /// </summary>
        public static Vector2 Pointer => Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;

        public static bool PointerDown => Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
        public static bool PointerHeld => Mouse.current != null && Mouse.current.leftButton.isPressed;
        public static bool SecondaryDown => Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame;

        /// <summary>Keys for stepping through the examples, reset, gizmos, compare and the demo.</summary>
        public enum Key { Next, Previous, Reset, Gizmos, Compare, Demo }


        /// <summary>One wheel notch per direction: the scroll amount is honoured only as "up or down".</summary>
        public static float Wheel
        {
            get
            {
                if (Mouse.current == null) return 0f;
                // A scroll y of 120 gives 1, -0.5 gives -1, and 0.005 gives 0.
                return Mathf.Sign(Mouse.current.scroll.ReadValue().y) * (Mathf.Abs(Mouse.current.scroll.ReadValue().y) > 0.01f ? 1f : 0f);
            }
        }

        /// <summary>An example key pressed this frame: Next, Previous, Reset, Gizmos or Demo.</summary>
        public static bool Pressed(Key key)
        {
            var keyboard = Keyboard.current;
            // Without a keyboard every example key reads false.
            if (keyboard == null) return false;
            switch (key)
            {
                case Key.Next:
                    return keyboard.rightArrowKey.wasPressedThisFrame || keyboard.pageDownKey.wasPressedThisFrame;
                case Key.Previous:
                    return keyboard.leftArrowKey.wasPressedThisFrame || keyboard.pageUpKey.wasPressedThisFrame;
                case Key.Reset:
                    return keyboard.rKey.wasPressedThisFrame;
                case Key.Gizmos:
                    return keyboard.gKey.wasPressedThisFrame;
                // Compare has no case here and falls to default; it is read through CompareHeld
                // instead.
                case Key.Demo:
                    return keyboard.spaceKey.wasPressedThisFrame;
                default:
                    return false;
            }
        }

        /// <summary>Held: the compare gesture.</summary>
        public static bool CompareHeld => Keyboard.current != null && Keyboard.current.cKey.isPressed;

    }
}
