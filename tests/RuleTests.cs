/*
 * Checks the parts the plugin tests rest on: the curves of InspectAnim, the style, hand and swing
 * rules of ItemStyles, key parsing and icons of InputReader, member lookup of Refs, and random
 * picking. Most tests call static members directly on items built by Make, which are never held.
 * The input checks still step the shared World so key state advances, and Dispose resets it after
 * every test.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static GaldeMex.Tests.Game;
using InputKey = UnityEngine.InputSystem.Key;

namespace GaldeMex.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests : IDisposable
    {
        public RuleTests() => _ = World;

        public void Dispose() => Rest();

        // An item that is not held: a name, an optional UI name, mesh sizes and flags.
        private static Item Make(string name, string ui = null, bool rightHand = false, bool primary = false, params Vector3[] meshes)
        {
            var item = new GameObject(name).AddComponent<Item>();
            item.UIData.itemName = ui;
            item.UIData.hasMainInteract = primary;
            item.rightHandOnly = rightHand;
            foreach (var size in meshes)
            {
                // Each size becomes a child MeshRenderer whose bounds have that size around the
                // origin; this is how the size cases below give an item its dimensions.
                var mesh = new GameObject("Mesh", typeof(MeshRenderer));
                mesh.transform.SetParent(item.transform, false);
                mesh.GetComponent<MeshRenderer>().bounds = new Bounds(Vector3.zero, size);
            }
            return item;
        }

        [Fact]
        public void InspectAnim_LoopEvaluateSmoothEnvelope()
        {
            var classic = InspectAnim.ByName("classic");
            // Classic loops between 1.2 and 5.9 s of a 6.6 s run; Evaluate gives Euler angles e
            // and a position p for a time.
            Assert.Equal((1.2f, 5.9f, 6.6f), (classic.LoopStart, classic.LoopEnd, classic.Duration));
            classic.Evaluate(1.9f, out var e, out var p);
            Assert.Equal(new Vector3(-15, -40, -84), e);
            Assert.Equal(new Vector3(1, 0.10f, -0.12f), p);
            // At 0.25 s the pose is only partway in: x of -4 for the angle and 0.4 for the
            // position, to four places.
            classic.Evaluate(0.25f, out e, out p);
            Assert.Equal(-4f, e.x, 4);
            Assert.Equal(0.4f, p.x, 4);
            // Past the end of the run the rotation is back to zero.
            classic.Evaluate(9f, out e, out _);
            Assert.Equal(Vector3.zero, e);

            // Smooth clamps to the range 0 to 1 and keeps 0.5 at 0.5; Envelope is 0 at the start,
            // 0.5 at 0.25 s, 1 in the middle, 0.5 again at 6.3 s and 0 at the end.
            Assert.Equal(new[] { 0f, 0f, 0.5f, 1f, 1f }, new[] { -1f, 0f, 0.5f, 1f, 2f }.Select(InspectAnim.Smooth));
            Assert.Equal(new[] { 0f, 0.5f, 1f, 0.5f, 0f }, new[] { 0f, 0.25f, 3f, 6.3f, 6.6f }.Select(t => (float)Math.Round(classic.Envelope(t), 4)));
        }

        [Fact]
        public void Choose_UserRulesThenTableThenSize()
        {
            var compass = Make("Compass");
            // Rules are comma-separated name=Style entries; an entry with no '=', one with two '='
            // and one with an unknown style are all skipped, and style names match regardless of
            // case, so compass=gentle gives Gentle.
            Assert.Equal("Gentle", ItemStyles.Choose(compass, "compass, compass=Toss=Lift, compass=Nope, compass=gentle", out var why));
            Assert.Equal("правило 'compass' из конфига", why);
            // A rule for another name leaves the built-in choice; the compass has no mesh, which
            // alone would give Classic, so Flip comes from its name.
            Assert.Equal("Flip", ItemStyles.Choose(compass, "rope=Toss", out _));
            // A (Clone) suffix still matches the name, the UI name counts like the object name,
            // and a Lantern component alone gives Gentle.
            Assert.Equal("Lift", ItemStyles.Choose(Make("BingBongPlush(Clone)"), "", out _));
            Assert.Equal("Gentle", ItemStyles.Choose(Make("Thing", ui: "Old Rope"), "", out _));
            var lamp = Make("Thing");
            lamp.gameObject.AddComponent<Lantern>();
            Assert.Equal("Gentle", ItemStyles.Choose(lamp, "", out _));

            // The size cases, by mesh bounds: 0.8 x 0.2 x 0.2 is Gentle, 0.3 x 0.2 x 0.05 Flip,
            // 0.5 x 0.1 x 0.1 Classic, 0.2 x 0.15 x 0.1 Toss and a 0.3 cube Classic.
            foreach (var (size, style) in new[] { (0.8f, 0.2f, 0.2f, "Gentle"), (0.3f, 0.2f, 0.05f, "Flip"), (0.5f, 0.1f, 0.1f, "Classic"),
                (0.2f, 0.15f, 0.1f, "Toss"), (0.3f, 0.3f, 0.3f, "Classic") }.Select(s => (new Vector3(s.Item1, s.Item2, s.Item3), s.Item4)))
                Assert.Equal(style, ItemStyles.Choose(Make("Thing", meshes: size), "", out _));
            // No mesh at all is the default.
            Assert.Equal("Classic", ItemStyles.Choose(Make("Thing"), "", out why));
            // The reason string marks the fallback as the default.
            Assert.Equal("по умолчанию", why);
        }

        [Fact]
        public void WantsOneHand_RightHandTwoHandsListsSize()
        {
            Vector3 small = new Vector3(0.1f, 0.1f, 0.1f), big = new Vector3(1f, 1f, 1f);
            // A right-hand-only item is never freed, even when listed, and Cure Berry is refused
            // though small with the flag on; listed names such as Widget, and Berry with an empty
            // list, qualify at any size; with the flag on a 0.1 cube qualifies but a 0.35-long
            // item does not.
            Assert.False(ItemStyles.WantsOneHand(Make("Berry", rightHand: true, meshes: small), "berry", true));
            Assert.False(ItemStyles.WantsOneHand(Make("Cure Berry", meshes: small), "", true));
            Assert.True(ItemStyles.WantsOneHand(Make("Berry", meshes: big), "", false));
            Assert.True(ItemStyles.WantsOneHand(Make("Widget", meshes: big), "gadget, widget", false));
            Assert.True(ItemStyles.WantsOneHand(Make("Widget", meshes: small), "", true));
            Assert.False(ItemStyles.WantsOneHand(Make("Widget", meshes: small), "", false));
            Assert.False(ItemStyles.WantsOneHand(Make("Widget", meshes: new Vector3(0.35f, 0.1f, 0.1f)), "", true));
        }

        [Fact]
        public void IsSwingItem_OnlyListedWithoutMainAction()
        {
            // Only listed names count, and an item with a main interaction is never a swing item,
            // even when listed.
            Assert.True(ItemStyles.IsSwingItem(Make("Knife"), "dagger, knife"));
            Assert.False(ItemStyles.IsSwingItem(Make("Knife", primary: true), "dagger, knife"));
            Assert.False(ItemStyles.IsSwingItem(Make("Spoon"), "dagger, knife"));
        }

        private static bool PressedThisFrame(InputReader reader, ButtonControlPress press)
        {
            // Presses, steps one frame, reads both checks, then releases before returning, so the
            // next call starts with the key up.
            press(true);
            World.Step(Frame);
            var pressed = reader.WasPressedThisFrame() && reader.IsHeld();
            press(false);
            return pressed;
        }

        private delegate void ButtonControlPress(bool down);

        /// <summary>
        /// Wraps a keyboard key as a press and release delegate, so mouse buttons can be passed the
        /// same way.
        /// </summary>
        private static ButtonControlPress On(InputKey key) => down => { if (down) Key(key).Press(); else Key(key).Release(); };

        [Fact]
        public void InputReader_KeyCodesAliasesFallbackAndMouse()
        {
            // None, Mouse0 and Mouse1 all give F, and mouse numbers shift up by one, so
            // KeyCode.Mouse2 becomes Mouse3; the other keys get their Input System names.
            Assert.Equal(new[] { "F", "F", "F", "Mouse3", "Mouse5", "LeftCtrl", "Backquote", "Enter", "NumpadEnter", "LeftMeta", "Digit5", "Numpad5", "Space" },
                new[] { KeyCode.None, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Mouse4, KeyCode.LeftControl, KeyCode.BackQuote,
                    KeyCode.Return, KeyCode.KeypadEnter, KeyCode.LeftCommand, KeyCode.Alpha5, KeyCode.Keypad5, KeyCode.Space }.Select(InputReader.FromKeyCode));

            // Alt answers to either Alt key but not to F; an unknown name is trimmed, falls back
            // to F and logs a warning.
            var alt = new InputReader("Alt");
            Assert.True(PressedThisFrame(alt, On(InputKey.LeftAlt)));
            Assert.True(PressedThisFrame(alt, On(InputKey.RightAlt)));
            Assert.False(PressedThisFrame(alt, On(InputKey.F)));
            Assert.True(PressedThisFrame(new InputReader(" bogus "), On(InputKey.F)));
            Assert.Contains("Неизвестная клавиша 'bogus' — используется F", Log.ToString());
            var back = UnityEngine.InputSystem.Mouse.current.backButton;
            // Mouse4 reads the back button.
            Assert.True(PressedThisFrame(new InputReader("Mouse4"), down => { if (down) back.Press(); else back.Release(); }));
        }

        [Fact]
        public void IconTag_FirstKeyMouseOrName()
        {
            // Alt shows the LeftAlt sprite, Mouse3 the middle button and null the default F; an
            // unknown name is shown as bracketed text.
            Assert.Equal("<sprite name=\"LeftAlt\">", InputReader.IconTag("Alt"));
            Assert.Equal("<sprite name=\"middleButton\">", InputReader.IconTag("Mouse3"));
            Assert.Equal("<sprite name=\"F\">", InputReader.IconTag(null));
            Assert.Equal("[Bogus]", InputReader.IconTag("Bogus"));
        }

        /// <summary>
        /// Sets up the cases for Refs.Get: a private field that only the base has, a field hidden
        /// by a getter-only property, and one hidden by a setter-only property.
        /// </summary>
        private class Base
        {
#pragma warning disable CS0414
            private int secret = 7;
            public int shadowed = 1;
            public int setOnly = 3;
#pragma warning restore CS0414
        }

        private class Derived : Base
        {
            public new int shadowed => 2;
            public new int setOnly { set { } }
        }

        [Fact]
        public void RefsGet_BaseFieldsNearestClassAndMissing()
        {
            var d = new Derived();
            // The private base field reads 7; shadowed reads the Derived property's 2; setOnly,
            // which has no getter on Derived, reads Base's field, 3; a missing name throws with
            // Type.member in the message.
            Assert.Equal(7, Refs.Get(typeof(Derived), "secret").GetValue(d));
            Assert.Equal(2, Refs.Get(typeof(Derived), "shadowed").GetValue(d));
            Assert.Equal(3, Refs.Get(typeof(Derived), "setOnly").GetValue(d));
            Assert.Equal("Derived.nothing не найдено (игра обновилась?)", Assert.Throws<Exception>(() => Refs.Get(typeof(Derived), "nothing")).Message);
        }

        [Fact]
        public void PickAnimation_RandomNeverRepeats()
        {
            // With Style Random, 200 calls to the private PickAnimation never return the same
            // animation twice in a row, and every entry of InspectAnim.All appears.
            Set("Animation", "Style", "Random");
            var pick = typeof(Plugin).GetMethod("PickAnimation", BindingFlags.NonPublic | BindingFlags.Instance);
            var item = Make("Compass");
            var picks = Enumerable.Range(0, 200).Select(_ => (InspectAnim)pick.Invoke(World.Plugin, new object[] { item })).ToArray();
            Assert.All(picks.Zip(picks.Skip(1)), p => Assert.NotSame(p.First, p.Second));
            Assert.Equal(InspectAnim.All.Length, picks.Distinct().Count());
        }
    }
}
