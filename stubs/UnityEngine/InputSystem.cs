// Stand-in for Unity's Input System package: a keyboard and a mouse whose buttons the host presses.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Names match Unity's Key, but the numbers do not; Unity's enum starts with Space.
    /// </summary>
    public enum Key
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, NumpadEnter,
        Enter, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftShift, RightShift, LeftMeta, RightMeta,
        Backquote, Space, Tab,
    }

    public class ButtonControl
    {
        int _downFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && _downFrame == Time.frameCount;

        // A press between frames is seen as this frame's press by the next frame.
        public void Press()
        {
            if (!isPressed) _downFrame = Time.frameCount + 1;
            isPressed = true;
        }

        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();
    }

    /// <summary>
    /// Unity's Mouse also has rightButton, which is absent here.
    /// </summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
    }
}
