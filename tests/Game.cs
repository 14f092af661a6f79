using System;
using System.IO;
using GaldeMex.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Patches are process-wide and the plugin's state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeMex.Tests
{
    /// <summary>
    /// One world and one plugin for the whole run, as the example host builds them; the console is kept for the log.
    /// </summary>
    internal static class Game
    {
        internal static readonly StringWriter Log = new StringWriter();
        private static World _world;

        internal static World World
        {
            get
            {
                if (_world != null) return _world;
                Console.SetOut(Log);
                var path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
                if (File.Exists(path)) File.Delete(path);
                _world = World.Build();
                _world.Load();
                return _world;
            }
        }

        internal const float Frame = World.Frame;

        internal static ButtonControl Key(Key key) => Keyboard.current[key];
        internal static ButtonControl Left => Mouse.current.leftButton;

        internal static void Set(string section, string key, string value) => World.Plugin.Config[section, key].SetSerializedValue(value);

        // Angle in degrees between two unit vectors.
        internal static float Angle(Vector3 a, Vector3 b) => (float)(Math.Acos(Math.Min(1.0, Vector3.Dot(a, b))) * 180.0 / Math.PI);

        // Angle between the held item's forward and the look direction.
        internal static float Turn(Item item) => Angle(item.transform.rotation * Vector3.forward, Vector3.forward);

        internal static Item Press(string name, Vector3? size = null, ButtonControl button = null, string with = null, Vector3 com = default)
        {
            var item = World.Hold(name, size, com: com, with: with);
            World.Step(0.1f);
            (button ?? Key(UnityEngine.InputSystem.Key.F)).Press();
            World.Step(Frame);
            return item;
        }

        // Buttons up, and frames until the inspection is over.
        internal static void Settle()
        {
            foreach (var k in Enum.GetValues<Key>()) Key(k).Release();
            foreach (var b in new[] { Mouse.current.leftButton, Mouse.current.middleButton, Mouse.current.backButton, Mouse.current.forwardButton }) b.Release();
            for (int i = 0; i < 60 * 20 && Plugin.Active; i++) World.Step(Frame);
            Assert.False(Plugin.Active);
        }

        /// <summary>
        /// Leaves the world at rest: the inspection over, nothing in hand, states and settings back to their defaults.
        /// </summary>
        internal static void Rest()
        {
            var data = World.Character.data;
            data.isClimbing = data.passedOut = data.fullyPassedOut = false;
            data.dead = false;
            Cursor.lockState = CursorLockMode.Locked;
            Settle();
            World.Character.refs.items.UnAttachItem();
            foreach (var e in new[] { ("General", "InspectKey"), ("General", "LoopWhileHeld"), ("Animation", "Style"), ("Animation", "ItemStyles"),
                ("Animation", "Speed"), ("Animation", "RotationIntensity"), ("Prompt", "ShowPrompt"), ("Swing", "EnableSwing") })
            {
                var entry = World.Plugin.Config[e.Item1, e.Item2];
                entry.BoxedValue = entry.DefaultValue;
            }
            World.Step(Frame);
        }
    }
}
