// Stand-in for Unity's player loop, Time, Cursor, Debug, KeyCode and the legacy Input class.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The host's frame step: what Unity's player loop does once a frame.
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            MonoBehaviour.all.RemoveAll(mb => mb.destroyed);
            var behaviours = MonoBehaviour.all.ToArray();
            foreach (var mb in behaviours)
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) mb.Run("Update");
            foreach (var mb in behaviours)
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) mb.Run("LateUpdate");
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift, LeftCommand, RightCommand,
        BackQuote, Return, Tab, Space,
    }

    // Legacy input: key states that the host sets with SetKey; mouse button n is KeyCode.Mouse0 + n.
    public static class Input
    {
        static readonly Dictionary<KeyCode, int> _down = new Dictionary<KeyCode, int>();

        // A key set down now reads as pressed this frame in the next frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) _down.Remove(key);
            else if (!_down.ContainsKey(key)) _down[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => _down.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => _down.TryGetValue(key, out var frame) && frame == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }
}
