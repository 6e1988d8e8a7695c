// Stand-in for the game engine's keyboard (new Input System and legacy Input) and cursor (the
// engine is not served here). A host presses keys through EngineHost.PressKey.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        internal KeyControl(bool pressed) { wasPressedThisFrame = pressed; }
        public bool wasPressedThisFrame { get; private set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] { get { return new KeyControl(Input.IsDown(key.ToString(), typeof(Key))); } }
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum CursorLockMode
    {
        None, Locked, Confined
    }

    public static class Cursor
    {
        /// <summary>
        /// These only hold what is set here; in Unity, setting lockState and visible also locks,
        /// frees, shows or hides the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        // Keys are held as "Enum.Name", so Key.F10 and KeyCode.F10 are told apart.
        private static HashSet<string> pending = new HashSet<string>();
        private static HashSet<string> down = new HashSet<string>();

        public static bool GetKeyDown(KeyCode key) { return IsDown(key.ToString(), typeof(KeyCode)); }

        internal static bool IsDown(string name, Type keyEnum) { return down.Contains(keyEnum.Name + "." + name); }

        internal static bool Press(string name)
        {
            bool known = false;
            foreach (Type keyEnum in new[] { typeof(InputSystem.Key), typeof(KeyCode) })
                foreach (string n in Enum.GetNames(keyEnum))
                    if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) { pending.Add(keyEnum.Name + "." + n); known = true; }
            return known;
        }

        internal static void BeginFrame()
        {
            down = pending;
            pending = new HashSet<string>();
        }
    }
}
