/*
 * Reports the left mouse button's pressed-this-frame and held state. When the Input System type
 * and a current mouse exist, it reads Mouse.current.leftButton through reflection; otherwise it
 * uses legacy Input button 0. Property lookups are cached lazily on first use, and any exception
 * returns false.
 */
using System.Reflection;
using HarmonyLib;

namespace GaldeMex {
    /// <summary>
    /// Чтение левой кнопки мыши: новый Input System через Reflection, если он есть, иначе старый Input.
    /// </summary>
    internal class MouseReader {
        readonly PropertyInfo _current;
        PropertyInfo _left, _pressed, _held;

        public MouseReader() {
            var mouse = AccessTools.TypeByName("UnityEngine.InputSystem.Mouse");
            _current = mouse?.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
        }

        object Button() {
            var m = _current?.GetValue(null);
            if (m == null) return null;
            return (_left ??= m.GetType().GetProperty("leftButton"))?.GetValue(m);
        }

        public bool LeftPressedThisFrame() {
            try {
                var b = Button();
                // A null button covers both a missing Input System and no current mouse, and both
                // fall back to legacy button 0.
                if (b == null) return UnityEngine.Input.GetMouseButtonDown(0);
                return (bool)(_pressed ??= b.GetType().GetProperty("wasPressedThisFrame")).GetValue(b);
            } catch { return false; }
        }

        public bool LeftHeld() {
            try {
                var b = Button();
                if (b == null) return UnityEngine.Input.GetMouseButton(0);
                return (bool)(_held ??= b.GetType().GetProperty("isPressed")).GetValue(b);
            } catch { return false; }
        }
    }
}
