/*
 * Drives the world from text commands. Main builds the world, adds the plugin once, then echoes
 * and runs each input line until standard input ends. Run picks the action by the first word, and
 * most commands change state at once: an item in the hands, a key or mouse button, a character or
 * item flag, or a plugin setting. Only wait steps frames, printing snapshots of the held item, the
 * item sync transform, the left hand and the ignored collider pairs. All commands share the static
 * _world, and an exception from any of them is printed without ending the loop.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GaldeMex.Example
{
    /// <summary>
    /// Builds the world, loads the plugin and takes a player's commands from standard input, one a line.
    /// </summary>
    internal static class Program
    {
        private const string Help =
            "команды: hold NAME [size=W,H,D] [ui=TEXT] [com=X,Y,Z] [with=CenterOfMass|Lantern] [primary] [righthand] | drop | "
            + "press KEY | release KEY | wait SECONDS | state climbing|passedout|fullypassedout|dead|usingprimary|usingsecondary|cursor on|off | "
            + "set SECTION KEY VALUE | prompts";

        private static World _world;

        private static void Main()
        {
            // Build must come first, because Load adds the plugin and its Awake runs at once. By
            // then the character, the prompt bar and Character.localCharacter are already in
            // place.
            _world = World.Build();
            _world.Load();
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Empty entries are dropped, so several spaces count as one. A missing argument,
                // such as press with no key, ends in an exception that the catch prints.
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { Console.WriteLine("ошибка: " + ex.Message); }
            }
        }

        private static void Run(string[] a)
        {
            switch (a[0])
            {
                case "hold":
                    // Options are looked for only after the item name, and the first one starting
                    // with name= wins. "hold box size=1,2,3" gives Opt("size") = "1,2,3". A ui
                    // text can be only one word, since the line was already split on spaces.
                    string Opt(string name) => a.Skip(2).FirstOrDefault(o => o.StartsWith(name + "="))?.Substring(name.Length + 1);
                    string size = Opt("size"), com = Opt("com");
                    _world.Hold(a[1], size != null ? Vec(size) : (Vector3?)null, Opt("ui"),
                        com != null ? Vec(com) : Vector3.zero, Opt("with"),
                        a.Contains("primary"), a.Contains("righthand"));
                    break;
                case "drop":
                    _world.Character.refs.items.UnAttachItem();
                    break;
                case "press":
                case "release":
                    var button = Button(a[1]);
                    if (a[0] == "press") button.Press(); else button.Release();
                    break;
                case "wait":
                    Wait(float.Parse(a[1], CultureInfo.InvariantCulture));
                    break;
                case "state":
                    // Anything but the exact word on turns the state off.
                    State(a[1], a[2] == "on");
                    break;
                case "set":
                    // The value is the rest of the line joined by single spaces. The echo reads it
                    // back from the entry, so it shows the value as stored, after any clamping.
                    var entry = _world.Plugin.Config[a[1], a[2]] ?? throw new ArgumentException($"нет настройки {a[1]}.{a[2]}");
                    entry.SetSerializedValue(string.Join(" ", a.Skip(3)));
                    Console.WriteLine($"{a[1]}.{a[2]} = {entry.GetSerializedValue()}");
                    break;
                case "prompts":
                    foreach (var row in _world.PromptRows())
                        Console.WriteLine($"{row.Key}: " + string.Join(" | ", row.Value));
                    break;
                default:
                    throw new ArgumentException("неизвестная команда. " + Help);
            }
        }

        /// <summary>
        /// A mouse button is matched by its exact property name, such as leftButton. Any other name
        /// is parsed as a Key ignoring case, so "q" gives Key.Q, and an unknown name throws.
        /// </summary>
        private static ButtonControl Button(string name) =>
            typeof(Mouse).GetProperty(name)?.GetValue(Mouse.current) as ButtonControl
            ?? Keyboard.current[Enum.Parse<Key>(name, true)];

        private static Vector3 Vec(string s)
        {
            // This needs at least three comma-separated numbers in invariant format; extra ones
            // are ignored and fewer throw.
            var v = s.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        private static void State(string what, bool on)
        {
            var data = _world.Character.data;
            var item = _world.CurrentItem;
            switch (what)
            {
                case "climbing": data.isClimbing = on; break;
                case "passedout": data.passedOut = on; break;
                case "fullypassedout": data.fullyPassedOut = on; break;
                case "dead": data.dead = on; break;
                case "usingprimary": item.isUsingPrimary = on; break;
                case "usingsecondary": item.isUsingSecondary = on; break;
                // The cursor on screen means a menu is open.
                case "cursor": Cursor.lockState = on ? CursorLockMode.None : CursorLockMode.Locked; break;
                default: throw new ArgumentException("неизвестное состояние " + what);
            }
        }

        // Frames of 1/60 s, with a line every 0.25 s.
        private static void Wait(float seconds)
        {
            // Seconds are rounded to whole frames: 0.5 gives 30, 0.01 gives 1 (0.6 rounded), and
            // 0.005 gives 0, so nothing runs or prints.
            int frames = (int)Math.Round(seconds / World.Frame);
            for (int i = 1; i <= frames; i++)
            {
                _world.Step(World.Frame);
                // A line is printed every 15th frame and after the last one, so wait 0.6 (36
                // frames) prints at frames 15, 30 and 36.
                if (i % 15 != 0 && i != frames) continue;
                var item = _world.CurrentItem;
                var sync = _world.ItemSync;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "t={0:F2} active={1} fwd={2} up={3} item={4} rot={5} joined={6} ik={7:F2} com={8} ignored={9}",
                    Time.time, Plugin.Active,
                    item ? item.transform.rotation * Vector3.forward : Vector3.zero,
                    item ? item.transform.rotation * Vector3.up : Vector3.zero,
                    sync.position, sync.rotation.eulerAngles, _world.LeftHandJoined(item),
                    _world.Character.refs.ikLeft.weight, item ? item.rig.centerOfMass : Vector3.zero,
                    _world.IgnoredPairs(item)));
            }
        }
    }
}
