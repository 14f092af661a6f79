/*
 * Reads one configured key or mouse button each frame. It prefers Unity's new Input System,
 * reached through reflection, and falls back to the legacy Input class. The constructor resolves
 * the name once: a mouse alias picks a Mouse button property, any other name becomes one or more
 * Key values, and a legacy KeyCode is computed in every case. WasPressedThisFrame and IsHeld both
 * go through Read, which tries the mouse path, then the keyboard path, then the legacy delegate.
 * Static helpers turn a KeyCode into an Input System key name and look up a game sprite tag for a
 * key name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GaldeMex {
    /// <summary>
    /// Чтение клавиши из настроек: новый Input System через Reflection, если он есть,
    /// иначе старый Input Manager.
    /// </summary>
    internal class InputReader {
        // Имена Key из Input System; неоднозначные варианты — все сразу: Alt — левый и правый
        static readonly Dictionary<string, string[]> KeyAliases = new(StringComparer.OrdinalIgnoreCase) {
            { "Alt",    new[] { "LeftAlt", "RightAlt" } },
            { "Ctrl",   new[] { "LeftCtrl", "RightCtrl" } },
            { "Control",new[] { "LeftCtrl", "RightCtrl" } },
            { "Shift",  new[] { "LeftShift", "RightShift" } },
            { "LAlt",   new[] { "LeftAlt" } },
            { "RAlt",   new[] { "RightAlt" } },
            { "LCtrl",  new[] { "LeftCtrl" } },
            { "RCtrl",  new[] { "RightCtrl" } },
            { "LShift", new[] { "LeftShift" } },
            { "RShift", new[] { "RightShift" } },
            { "Tilde",  new[] { "Backquote" } },
            { "Ё",      new[] { "Backquote" } },
        };

        /// <summary>
        /// Values are property names on the Input System Mouse. These aliases are checked before
        /// KeyAliases in both IconTag and the constructor, so these names never reach Key parsing.
        /// </summary>
        static readonly Dictionary<string, string> MouseAliases = new(StringComparer.OrdinalIgnoreCase) {
            { "Mouse3", "middleButton" }, { "MiddleMouse", "middleButton" }, { "MMB", "middleButton" },
            { "Mouse4", "backButton" }, { "MouseBack", "backButton" },
            { "Mouse5", "forwardButton" }, { "MouseForward", "forwardButton" },
        };

        /// <summary>
        /// Имена клавиш для старого Input Manager (KeyCode).
        /// </summary>
        static readonly Dictionary<string, KeyCode> LegacyAliases = new(StringComparer.OrdinalIgnoreCase) {
            { "LeftCtrl", KeyCode.LeftControl },
            { "RightCtrl", KeyCode.RightControl },
            { "Mouse3", KeyCode.Mouse2 }, { "Mouse4", KeyCode.Mouse3 }, { "Mouse5", KeyCode.Mouse4 },
            { "Backquote", KeyCode.BackQuote }, { "Enter", KeyCode.Return },
            { "LeftMeta", KeyCode.LeftCommand }, { "RightMeta", KeyCode.RightCommand },
            { "MiddleMouse", KeyCode.Mouse2 }, { "MMB", KeyCode.Mouse2 },
            { "MouseBack", KeyCode.Mouse3 }, { "MouseForward", KeyCode.Mouse4 },
        };

        // Какая иконка из игровых будет внутри текста рядом с именем клавиши (TMP-спрайты)
        public static string IconTag(string keyName) {
            // A null name falls back to F, and Trim lets " Alt " match the case-insensitive alias
            // tables. For example, "Ctrl" is looked up as "LeftCtrl" in the keyboard sprite table;
            // if no sprite is found, the result is "[Ctrl]".
            keyName = (keyName ?? "F").Trim();
            if (MouseAliases.TryGetValue(keyName, out var button))
                return SpriteTag("inputPathToSpriteTagMouse", button) ?? $"[{keyName}]";
            // Only the first variant of a multi-key alias is used for the icon.
            var actual = KeyAliases.TryGetValue(keyName, out var variants) ? variants[0] : keyName;
            return SpriteTag("inputPathToSpriteTagKeyboard", actual) ?? $"[{keyName}]";
        }

        /// <summary>
        /// Finds the game's InputSpriteData, gets its static Instance, reads the named dictionary
        /// field and returns the value for key. Returns null when the dictionary is absent or has
        /// no match, and on any exception (which is logged), so callers can use their bracketed
        /// text fallback.
        /// </summary>
        internal static string SpriteTag(string dictName, string key) {
            try {
                var t = Refs.GameType("InputSpriteData");
                object instance = null;
                // Walks up the base types and stops at the first class whose Instance property
                // returns a non-null value.
                for (var c = t; c != null && instance == null; c = c.BaseType)
                    instance = c.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)?.GetValue(null);
                var dict = AccessTools.Field(t, dictName)?.GetValue(instance) as Dictionary<string, string>;
                if (dict == null) return null;
                // Uses a linear scan instead of the indexer, so the match ignores case whatever
                // comparer the game's dictionary uses.
                foreach (var kv in dict)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            } catch (Exception ex) { Plugin.Error("Не нашёл иконку клавиши: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Set only for mouse aliases; when it is non-null, Read uses the mouse path and never
        /// looks at _keys.
        /// </summary>
        readonly string _mouseButton;
        readonly PropertyInfo _keyboard, _keyIndexer, _mouse;
        /// <summary>
        /// Holds boxed Input System Key values, one per alias variant.
        /// </summary>
        readonly List<object> _keys = new();
        /// <summary>
        /// Caches the PropertyInfo for each property name, resolved from the first control passed
        /// to Check.
        /// </summary>
        readonly Dictionary<string, PropertyInfo> _props = new();
        readonly KeyCode _legacy;

        /// <summary>Имя клавиши в формате Input System по KeyCode.</summary>
        public static string FromKeyCode(KeyCode k) {
            // None and the left and right mouse buttons all map to the default F. Unity's
            // Mouse2..Mouse4 are named Mouse3..Mouse5 here, matching MouseAliases.
            switch (k) {
                case KeyCode.None: case KeyCode.Mouse0: case KeyCode.Mouse1:
                    return "F";
                case KeyCode.Mouse2: return "Mouse3";
                case KeyCode.Mouse3: return "Mouse4";
                case KeyCode.Mouse4: return "Mouse5";
                case KeyCode.LeftControl: return "LeftCtrl";
                case KeyCode.RightControl: return "RightCtrl";
                case KeyCode.BackQuote: return "Backquote";
                case KeyCode.Return: return "Enter";
                case KeyCode.KeypadEnter: return "NumpadEnter";
                case KeyCode.LeftCommand: return "LeftMeta";
                case KeyCode.RightCommand: return "RightMeta";
            }
            // For other values, the enum name is reused with prefixes rewritten: Alpha1 becomes
            // Digit1 and Keypad5 becomes Numpad5. KeypadEnter is handled earlier, so it becomes
            // NumpadEnter rather than NumpadEnter through the prefix rule.
            var s = k.ToString();
            if (s.StartsWith("Alpha")) return "Digit" + s.Substring(5);
            if (s.StartsWith("Keypad")) return "Numpad" + s.Substring(6);
            return s;
        }

        public InputReader(string keyName) {
            keyName = (keyName ?? "F").Trim();
            var kbType = AccessTools.TypeByName("UnityEngine.InputSystem.Keyboard");
            var keyType = AccessTools.TypeByName("UnityEngine.InputSystem.Key");
            var mouse = AccessTools.TypeByName("UnityEngine.InputSystem.Mouse");
            // Stays null when the Input System is not loaded; Read then falls back to legacy input
            // for mouse names.
            _mouse = mouse?.GetProperty("current", BindingFlags.Public | BindingFlags.Static);

            // A mouse alias leaves _keyboard and _keyIndexer null, so Read takes the mouse branch.
            if (MouseAliases.TryGetValue(keyName, out var button)) {
                _mouseButton = button;
            } else if (kbType != null && keyType != null) {
                _keyboard = kbType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                _keyIndexer = kbType.GetProperty("Item", new[] { keyType });
                var names = KeyAliases.TryGetValue(keyName, out var variants) ? variants : new[] { keyName };
                foreach (var n in names) {
                    // Each variant is parsed case-insensitively. An unknown name is logged and
                    // skipped, and if none parse, F is used; for example, "Foo" gives _keys = [F].
                    try { _keys.Add(Enum.Parse(keyType, n, true)); } catch {
                        Plugin.Error($"Неизвестная клавиша '{n}' — используется F");
                    }
                }
                if (_keys.Count == 0) _keys.Add(Enum.Parse(keyType, "F"));
            }
            // Старый Input Manager: алиас клавиатуры даёт первый вариант (Alt → LeftAlt), затем по алиасу
            // или по имени KeyCode (Digit1 → Alpha1, Numpad5 → Keypad5), иначе F
            var inputName = KeyAliases.TryGetValue(keyName, out var aliased) ? aliased[0] : keyName;
            // For example, "Digit1" becomes "Alpha1" and "Alt" becomes "LeftAlt". Mouse aliases
            // pass through unchanged and are matched in LegacyAliases.
            var legacyName = inputName.StartsWith("Digit", StringComparison.OrdinalIgnoreCase) ? "Alpha" + inputName.Substring(5)
                : inputName.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase) ? "Keypad" + inputName.Substring(6) : inputName;
            // The alias table is tried on the Input System style name first (for example, "Mouse4"
            // gives KeyCode.Mouse3). Then the converted name is parsed as a KeyCode, ignoring
            // case, with F as the last resort.
            if (!LegacyAliases.TryGetValue(inputName, out _legacy) && !Enum.TryParse(legacyName, true, out _legacy))
                _legacy = KeyCode.F;
        }

        /// <summary>
        /// The strings are ButtonControl property names; the lambda is used only when the Input
        /// System path is unavailable.
        /// </summary>
        public bool WasPressedThisFrame() =>
            Read("wasPressedThisFrame", () => Input.GetKeyDown(_legacy));

        public bool IsHeld() => Read("isPressed", () => Input.GetKey(_legacy));

        bool Read(string prop, Func<bool> legacy) {
            try {
                // For a mouse button, legacy input is used when no current Mouse exists.
                if (_mouseButton != null) {
                    var mouse = _mouse?.GetValue(null);
                    if (mouse == null) return legacy();
                    var button = mouse.GetType().GetProperty(_mouseButton)?.GetValue(mouse);
                    return Check(button, prop);
                }
                if (_keyboard != null && _keyIndexer != null && _keys.Count > 0) {
                    var kb = _keyboard.GetValue(null);
                    // With the Input System present but no current keyboard, the result is false,
                    // with no legacy fallback.
                    if (kb == null) return false;
                    // Returns true if any variant is pressed, so "Alt" matches either Alt key.
                    foreach (var key in _keys)
                        if (Check(_keyIndexer.GetValue(kb, new[] { key }), prop)) return true;
                    return false;
                }
                return legacy();
            } catch { return false; }
        }

        bool Check(object control, string prop) {
            if (control == null) return false;
            // The property is looked up once per name and reused for every later control. A
            // missing property or a null control reads as false.
            if (!_props.TryGetValue(prop, out var p)) _props[prop] = p = control.GetType().GetProperty(prop);
            return p != null && (bool)p.GetValue(control);
        }
    }

}
