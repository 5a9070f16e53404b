// Stand-in for Unity's legacy UnityEngine.Input (mouse, touches, keys, axes) and UnityEngine.InputSystem.Gamepad:
// not Unity; only the members src/ calls. The devices are driven through StandIn (PointerDown, SetKey, ...).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began, Stationary = 2, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Unity's key codes (same numbers), the members src/ uses plus the whole letter and digit runs (src/ counts from A and Alpha0).</summary>
    public enum KeyCode
    {
        None = 0, Return = 13, Space = 32, Backslash = 92,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad2 = 258, Keypad4 = 260, Keypad6 = 262, Keypad8 = 264,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7,
    }

    /// <summary>
    /// Per-frame device state: what StandIn set between frames shows from the next frame on; mouse Down/Up edges last
    /// one frame. Touches simulate the mouse with the first touch, as Unity does by default.
    /// </summary>
    public static class Input
    {
        // Axes set up in a default project's Input Manager that the code reads; StandIn.SetAxis defines others.
        private static readonly string[] defaultAxes = { "Horizontal", "Vertical", "Mouse ScrollWheel" };
        private static readonly string[] deltaAxes = { "Mouse ScrollWheel" };
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly HashSet<string> freshAxes = new HashSet<string>();
        private static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        private static List<Touch> touches = new List<Touch>();
        private static List<Touch> pendingTouches;
        private static Vector2 mousePos;
        private static bool mouseHeld, mouseDownQueued, mouseUpQueued, mouseDown, mouseUp;
        /// <summary>True while the mouse state comes from touch simulation (the input module then skips the mouse).</summary>
        internal static bool MouseFromTouch;

        public static Vector3 mousePosition => mousePos;
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
        public static bool GetMouseButtonUp(int button) => button == 0 && mouseUp;
        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool touchSupported => false;
        public static int touchCount => touches.Count;
        public static Touch GetTouch(int index) => touches[index];

        public static float GetAxis(string axisName)
        {
            if (!axes.TryGetValue(axisName, out float v))
                throw new ArgumentException("Input Axis " + axisName + " is not setup.\n To change the input settings use: Edit -> Settings -> Input");
            return v;
        }

        internal static void BeginFrame()
        {
            mouseDown = mouseDownQueued; mouseUp = mouseUpQueued;
            mouseDownQueued = mouseUpQueued = false;
            foreach (var name in deltaAxes)
                if (!freshAxes.Contains(name) && axes.ContainsKey(name)) axes[name] = 0f;
            freshAxes.Clear();
            if (pendingTouches != null)
            {
                touches = pendingTouches;
                pendingTouches = null;
            }
            else
            {
                // A touch set once lives on: stationary the next frame, gone the frame after it ended.
                touches = touches.Where(t => t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled)
                    .Select(t => new Touch { fingerId = t.fingerId, position = t.position, phase = TouchPhase.Stationary }).ToList();
            }
        }

        internal static void SetMouse(Vector2 position, bool? held, bool fromTouch)
        {
            mousePos = position;
            MouseFromTouch = fromTouch;
            if (held == true && !mouseHeld) mouseDownQueued = true;
            if (held == false && mouseHeld) mouseUpQueued = true;
            if (held.HasValue) mouseHeld = held.Value;
        }

        internal static void SetTouches(Touch[] set)
        {
            var last = pendingTouches ?? touches;
            pendingTouches = set.Select(t =>
            {
                // Unity measures deltaPosition from the finger's last position; one given explicitly wins.
                if (t.deltaPosition == Vector2.zero && last.Any(p => p.fingerId == t.fingerId))
                    t.deltaPosition = t.position - last.First(p => p.fingerId == t.fingerId).position;
                return t;
            }).ToList();
            if (set.Length > 0)
                SetMouse(set[0].position, set[0].phase == TouchPhase.Ended || set[0].phase == TouchPhase.Canceled ? false
                    : set[0].phase == TouchPhase.Began ? true : (bool?)null, true);
        }

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down) keys.Add(key);
            else keys.Remove(key);
        }

        internal static void SetAxis(string name, float value)
        {
            axes[name] = value;
            freshAxes.Add(name);
        }

        internal static void ResetState()
        {
            axes.Clear();
            foreach (var name in defaultAxes) axes[name] = 0f;
            freshAxes.Clear();
            keys.Clear();
            touches = new List<Touch>();
            pendingTouches = null;
            mousePos = Vector2.zero;
            mouseHeld = mouseDownQueued = mouseUpQueued = mouseDown = mouseUp = MouseFromTouch = false;
            InputSystem.Gamepad.current = null;
        }

        static Input() => ResetState();
    }

    public static partial class StandIn
    {
        /// <summary>Moves the mouse to screenPos and presses the left button (seen from the next frame).</summary>
        public static void PointerDown(Vector2 screenPos) => Input.SetMouse(screenPos, true, false);
        public static void PointerMove(Vector2 screenPos) => Input.SetMouse(screenPos, null, false);
        public static void PointerUp() => Input.SetMouse(Input.mousePosition, false, false);
        /// <summary>The touches of the next frame; each lives on as Stationary until one with phase Ended/Canceled is set.</summary>
        public static void SetTouches(params Touch[] touches) => Input.SetTouches(touches);
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);
        /// <summary>Sets an axis (defining it, as the project's Input Manager would); the scroll wheel lasts one frame.</summary>
        public static void SetAxis(string name, float value) => Input.SetAxis(name, value);
        /// <summary>Connects a gamepad (Gamepad.current) if none is, and sets its right stick and d-pad.</summary>
        public static void SetGamepad(Vector2 rightStick, Vector2 dpad)
        {
            var pad = InputSystem.Gamepad.current ??= new InputSystem.Gamepad();
            pad.rightStick.Value = rightStick;
            pad.dpad.Value = dpad;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
    public class StickControl : Vector2Control { }
    public class DpadControl : Vector2Control { }
}

namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        internal Gamepad() { }
        public static Gamepad current { get; internal set; }
        public Controls.StickControl rightStick { get; } = new Controls.StickControl();
        public Controls.DpadControl dpad { get; } = new Controls.DpadControl();
    }
}
