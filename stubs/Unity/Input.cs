// Stand-in for the Unity Input System: keyboards and a mouse whose state changes only through
// InputState.Change, with "pressed this frame" measured against the state at the end of the last
// frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices join through InputSystem.AddDevice, which names them and makes them current, and
    /// leave through RemoveDevice, which clears current if it pointed at them. InputState.Change
    /// replaces a device's whole set of held codes. InputSystem.EndFrame copies that set into
    /// before, and each ButtonControl compares the two sets, so a press counts as new only until
    /// the next EndFrame.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftCtrl, RightCtrl
    }

    public class InputControl
    {
        public string name { get; internal set; }
    }

    public class InputDevice : InputControl
    {
        public bool added { get; internal set; }
        internal HashSet<int> down = new(), before = new();
        public virtual void MakeCurrent() { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        private readonly Dictionary<Key, KeyControl> keys = new();
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl(this, (int)key);
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl ctrlKey => new(this, (int)Key.LeftCtrl, (int)Key.RightCtrl);
        public override void MakeCurrent() => current = this;
        internal static void Forget(Keyboard k) { if (current == k) current = null; }
    }

    public enum MouseButton { Left, Right, Middle }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        public ButtonControl leftButton => new(this, (int)MouseButton.Left);
        public ButtonControl rightButton => new(this, (int)MouseButton.Right);
        public ButtonControl middleButton => new(this, (int)MouseButton.Middle);
        public override void MakeCurrent() => current = this;
        internal static void Forget(Mouse m) { if (current == m) current = null; }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> devices = new();

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var device = new T { name = name ?? typeof(T).Name, added = true };
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            devices.Remove(device);
            device.added = false;
            if (device is Keyboard k) Keyboard.Forget(k);
            if (device is Mouse m) Mouse.Forget(m);
        }

        internal static void EndFrame()
        {
            foreach (var device in devices) device.before = new HashSet<int>(device.down);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private readonly InputDevice device;
        private readonly int[] codes;
        internal ButtonControl(InputDevice device, params int[] codes) { this.device = device; this.codes = codes; }
        public bool isPressed => codes.Any(device.down.Contains);
        public bool wasPressedThisFrame => isPressed && !codes.Any(device.before.Contains);
        public bool wasReleasedThisFrame => !isPressed && codes.Any(device.before.Contains);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, params int[] codes) : base(device, codes) { }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct KeyboardState
    {
        internal readonly Key[] keys;
        public KeyboardState(params Key[] pressed) => keys = pressed;
    }

    public struct MouseState
    {
        internal int buttons;
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            buttons = state ? buttons | (1 << (int)button) : buttons & ~(1 << (int)button);
            return this;
        }
    }

    public static class InputState
    {
        /// <summary>The new state replaces the device's whole state.</summary>
        public static void Change(InputControl control, KeyboardState state) =>
            ((InputDevice)control).down = new HashSet<int>((state.keys ?? new Key[0]).Select(k => (int)k));

        public static void Change(InputControl control, MouseState state) =>
            ((InputDevice)control).down = new HashSet<int>(Enumerable.Range(0, 3).Where(b => (state.buttons & (1 << b)) != 0));
    }
}

namespace UnityEngine
{
    /// <summary>
    /// KeyCode here has six names numbered 0 to 5, unlike Unity, where each value follows a
    /// character code (Space is 32, Escape is 27).
    /// </summary>
    public enum KeyCode { None, Space, Escape, E, Q, R }
}
