/*
 * Drives the plugin end to end in a simulated game. Each test holds or presses an item, advances
 * World frame by frame, and checks what the plugin did to the item, the hands, physics, prompts
 * and log. All tests share one World, and Dispose calls Rest after each test so held items and
 * changed settings do not carry over. Durations are in seconds; the helper loops take seconds * 60
 * steps of Frame each.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static GaldeMex.Tests.Game;
using InputKey = UnityEngine.InputSystem.Key;

namespace GaldeMex.Tests
{
    /// <summary>
    /// One test for each thing the plugin does, through the plugin as the host loads and plays it.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The value is discarded; the read only makes sure World is set up before the test body
        /// runs.
        /// </summary>
        public JobTests() => _ = World;

        /// <summary>
        /// xUnit builds and disposes a fresh instance for every test, so Rest runs after each one
        /// whether it passed or failed.
        /// </summary>
        public void Dispose() => Rest();

        /// <summary>
        /// Keeps the largest Turn over the whole run, so a peak in the middle of the animation
        /// counts even if the item has eased back by the end; 4 seconds is 240 steps.
        /// </summary>
        private static float MaxTurn(Item item, float seconds)
        {
            float max = 0f;
            for (int i = 0; i < seconds * 60; i++) { World.Step(Frame); max = Math.Max(max, Turn(item)); }
            return max;
        }

        [Fact]
        public void LoadWritesSettingsFindsGameAndPatches()
        {
            var cfg = File.ReadAllLines(Path.Combine("BepInEx", "config", "lanveno.iteminspect.cfg"));
            // BepInEx setting lines start with the key name and hold ' = ', while comment lines
            // start with '#' and section headers with '[', so the count is the number of settings
            // written: 15.
            Assert.Equal(15, cfg.Count(l => l.Length > 0 && char.IsLetter(l[0]) && l.Contains(" = ")));
            Assert.NotNull(Refs.F_localCharacter);
            // Six patched methods after load; the same six after the failed second load below
            // shows that it added none.
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
            Assert.Contains("Item Inspect 1.1.0 загружен. Клавиша осмотра: F", Log.ToString());

            // A game without the looked-up members: the error, and no patches, so the mod stays off.
            var game = Refs.Game;
            // Pointing Refs.Game at the core library, which has none of the game's types, makes
            // the lookups fail; the finally restores it and destroys the host so later tests see
            // the real game.
            Refs.Game = typeof(object).Assembly;
            var host = new GameObject("Second");
            try { host.AddComponent<Plugin>(); }
            finally { Refs.Game = game; UnityEngine.Object.Destroy(host); }
            Assert.Contains("не удалось инициализироваться, мод отключён", Log.ToString());
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void InspectTurnsBringsCloserAndEasesBack()
        {
            var item = Press("Idol", new Vector3(0.5f, 0.5f, 0.5f));
            // Releasing F at once lets the animation play through once and ease back, unlike
            // LoopsWhileHeldAndBridgesOnSecondPress, which keeps it held.
            Key(InputKey.F).Release();
            var rest = new Vector3(0.3f, 1.3f, 0.5f);
            // The peak turn over 4 s must pass 20 degrees; by then the held position has moved to
            // x below 0.1 and its forward has moved by a chord over 0.05, about three degrees.
            float full = MaxTurn(item, 4f);
            Assert.True(full > 20f, $"turn {full}");
            Assert.True(World.ItemSync.position.x < 0.1f, "toward the centre: " + World.ItemSync.position);
            Assert.True((World.ItemSync.rotation * Vector3.forward - Vector3.forward).magnitude > 0.05f);
            // Rolled, so the game's hold up was turned too: the item's right side leaves the horizontal.
            Assert.True(Math.Abs((item.transform.rotation * new Vector3(1f, 0f, 0f)).y) > 0.1f);
            // After Settle the turn is under half a degree and ItemSync is back within a
            // millimetre of rest.
            Settle();
            Assert.True(Turn(item) < 0.5f);
            Assert.True((World.ItemSync.position - rest).magnitude < 0.001f);

            // At half the rotation intensity and triple speed, the peak over 2.5 s must stay under
            // 70% of the first run, and one more second is enough for the shorter run to end.
            Set("Animation", "RotationIntensity", "0.5");
            Set("Animation", "Speed", "3");
            Press("Idol", new Vector3(0.5f, 0.5f, 0.5f));
            Key(InputKey.F).Release();
            Assert.True(MaxTurn(World.CurrentItem, 2.5f) < full * 0.7f);
            World.Step(1f);
            Assert.False(Plugin.Active);
        }

        // Largest change of the item's forward from one frame to the next, in degrees.
        private static float MaxStep(Item item, float seconds)
        {
            // Steps are measured between consecutive frames rather than against the start, so a
            // snap at a loop wrap or a restart shows up as one large step.
            float max = 0f;
            var last = item.transform.rotation * Vector3.forward;
            for (int i = 0; i < seconds * 60; i++)
            {
                World.Step(Frame);
                var now = item.transform.rotation * Vector3.forward;
                max = Math.Max(max, Angle(now, last));
                last = now;
            }
            return max;
        }

        [Fact]
        public void LoopsWhileHeldAndBridgesOnSecondPress()
        {
            var item = Press("Compass", new Vector3(0.1f, 0.1f, 0.02f));
            // F stays held for 12 s so the loop keeps repeating, and any jump where it wraps is
            // caught.
            float loop = MaxStep(item, 12f);
            Assert.True(Plugin.Active);
            // After a second of easing back, a second press must pick up from the item's current
            // pose: both largest steps stay under 5 degrees.
            Key(InputKey.F).Release();
            World.Step(1f);
            Key(InputKey.F).Press();
            float again = MaxStep(item, 1f);
            Assert.True(Plugin.Active);
            Assert.True(loop < 5f && again < 5f, $"jumps of {loop}° and {again}°");
        }

        /// <summary>
        /// Reads the private _anim field by reflection and returns its Name, or null when no
        /// animation is set.
        /// </summary>
        private static string Playing() =>
            ((InspectAnim)typeof(Plugin).GetField("_anim", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(World.Plugin))?.Name;

        [Fact]
        public void StyleByNameRuleOrSetting()
        {
            // Shovel gets Heavy from its name, and the log line gives both the style and the
            // reason.
            Press("Shovel", new Vector3(1.2f, 0.2f, 0.1f));
            Assert.Contains("Shovel: анимация Heavy (название содержит 'shovel')", Log.ToString());
            Settle();
            // A user rule in ItemStyles beats the name rule and is logged as a rule from the
            // config.
            Set("Animation", "ItemStyles", "compass=Toss");
            Press("Compass", new Vector3(0.1f, 0.1f, 0.02f));
            Assert.Contains("Compass: анимация Toss (правило 'compass' из конфига)", Log.ToString());
            Assert.Equal("Toss", Playing());
            Settle();
            // A fixed Style setting overrides even the user rule that still names compass.
            Set("Animation", "Style", "Blade");
            Press("Compass", new Vector3(0.1f, 0.1f, 0.02f));
            Assert.Equal("Blade", Playing());
        }

        [Fact]
        public void SmallItemFreesTheLeftHandAndGivesItBack()
        {
            var item = Press("Compass", new Vector3(0.1f, 0.1f, 0.02f));
            // Half a second in, a small item has the left hand unjoined and its IK weight near
            // zero; after Settle the joint and full weight return, with the hand within 5 cm of
            // the game's left grip point.
            World.Step(0.5f);
            Assert.False(World.LeftHandJoined(item));
            Assert.True(World.Character.refs.ikLeft.weight < 0.05f);
            Settle();
            Assert.True(World.LeftHandJoined(item));
            Assert.Equal(1f, World.Character.refs.ikLeft.weight);
            Assert.True((World.LeftHand.position - World.Character.refs.items.GetItemPosLeftWorld(item)).magnitude < 0.05f);

            // A big item keeps both hands: the left stays joined at full weight.
            var big = Press("Shovel", new Vector3(1.2f, 0.2f, 0.1f));
            World.Step(0.5f);
            Assert.True(World.LeftHandJoined(big));
            Assert.Equal(1f, World.Character.refs.ikLeft.weight);
        }

        [Fact]
        public void SteadiesTheItemAndRestoresIt()
        {
            // The lantern gets a CenterOfMass component and a centre of mass 0.2 up.
            var item = Press("Lantern", new Vector3(0.2f, 0.4f, 0.2f), with: "CenterOfMass", com: new Vector3(0f, 0.2f, 0f));
            var centre = item.GetComponent<CenterOfMass>();
            World.Step(0.5f);
            // While it is inspected, the component is off, the centre of mass is zeroed, three
            // collider pairs are ignored and TowardFaceScale is cut to 0.3; Settle must undo all
            // four.
            Assert.False(centre.enabled);
            Assert.Equal(Vector3.zero, item.rig.centerOfMass);
            Assert.Equal(3, World.IgnoredPairs(item));
            Assert.Equal(0.3f, Stabilizer.TowardFaceScale);
            Settle();
            Assert.True(centre.enabled);
            Assert.Equal(0.2f, item.rig.centerOfMass.y);
            Assert.Equal(0, World.IgnoredPairs(item));
            Assert.Equal(1f, Stabilizer.TowardFaceScale);
        }

        [Fact]
        public void SwingOnClickAndAgainWhileHeld()
        {
            // Pressing Left on a knife swings it at once, and a second 0.7 s window still sees
            // more than 30 degrees, so holding the button swings again.
            var knife = Press("Knife", new Vector3(0.3f, 0.03f, 0.02f), Left);
            Assert.True(Plugin.Active);
            Assert.True(MaxTurn(knife, 0.7f) > 30f);
            Assert.True(MaxTurn(knife, 0.7f) > 30f, "a second swing while held");
            Settle();

            // With primary: true the item has its own main action, so the click belongs to the
            // game and no swing starts.
            World.Hold("Knife", new Vector3(0.3f, 0.03f, 0.02f), primary: true);
            World.Step(0.1f);
            Left.Press();
            World.Step(0.1f);
            Assert.False(Plugin.Active);
        }

        [Fact]
        public void PromptRows()
        {
            World.Hold("Knife", new Vector3(0.3f, 0.03f, 0.02f));
            World.Step(0.1f);
            // Each row maps a prompt key to its cells: the label, then the key icon.
            var rows = World.PromptRows();
            Assert.Equal(new[] { "осмотр", "<sprite name=\"F\">" }, rows["ItemInspectPrompt"]);
            Assert.Equal(new[] { "взмах", "<sprite name=\"leftButton\">" }, rows["ItemSwingPrompt"]);
            // The idol is not a swing item, so its swing row is gone; ShowPrompt false removes the
            // inspect row but leaves the game's own Drop row.
            World.Hold("Idol", new Vector3(0.5f, 0.5f, 0.5f));
            World.Step(0.1f);
            Assert.False(World.PromptRows().ContainsKey("ItemSwingPrompt"));
            Set("Prompt", "ShowPrompt", "false");
            World.Step(0.1f);
            Assert.False(World.PromptRows().ContainsKey("ItemInspectPrompt"));
            Assert.True(World.PromptRows().ContainsKey("Drop"));
        }

        [Fact]
        public void RebindTakesEffectAtOnce()
        {
            // After rebinding to G, the F from Press no longer starts an inspection, while one
            // frame of G does, and the prompt icon follows the new key.
            Set("General", "InspectKey", "G");
            Press("Idol", new Vector3(0.5f, 0.5f, 0.5f));
            World.Step(0.1f);
            Assert.False(Plugin.Active);
            Key(InputKey.G).Press();
            World.Step(Frame);
            Assert.True(Plugin.Active);
            Assert.Contains("<sprite name=\"G\">", World.PromptRows()["ItemInspectPrompt"]);
            Settle();
            // The Mouse2 setting answers to the middle mouse button.
            Set("General", "InspectKey", "Mouse2");
            UnityEngine.InputSystem.Mouse.current.middleButton.Press();
            World.Step(Frame);
            Assert.True(Plugin.Active);
        }

        [Fact]
        public void StatesRefuseAndStop()
        {
            var data = World.Character.data;
            var item = World.Hold("Idol", new Vector3(0.5f, 0.5f, 0.5f));
            World.Step(0.1f);
            // Each action switches one state that must block a start: climbing, passed out, fully
            // passed out, dead, the item's primary or secondary use, or a cursor that is not
            // locked.
            foreach (var state in new Action<bool>[] { v => data.isClimbing = v, v => data.passedOut = v, v => data.fullyPassedOut = v,
                v => data.dead = v, v => item.isUsingPrimary = v, v => item.isUsingSecondary = v,
                v => Cursor.lockState = v ? CursorLockMode.None : CursorLockMode.Locked })
            {
                // Each state is cleared and one frame is stepped before the next case, so every
                // case starts from an idle plugin.
                state(true);
                Key(InputKey.F).Press();
                World.Step(0.1f);
                Assert.False(Plugin.Active);
                Key(InputKey.F).Release();
                state(false);
                World.Step(Frame);
            }

            // A running inspection stops and the item eases back.
            Key(InputKey.F).Press();
            // Climbing during an inspection does not cut it off; one frame later the plugin is
            // still active and the item still turned, and within 1.5 s it has eased back and
            // stopped.
            World.Step(1.5f);
            data.isClimbing = true;
            World.Step(Frame);
            Assert.True(Plugin.Active && Turn(item) > 1f);
            World.Step(1.5f);
            Assert.False(Plugin.Active);
            Assert.True(Turn(item) < 0.5f);
            data.isClimbing = false;
            Settle();

            // Switching and dropping end it at once, with hand and physics restored.
            foreach (var end in new Action[] { () => World.Hold("Idol"), () => World.Character.refs.items.UnAttachItem() })
            {
                // Switching to another item and unattaching both end the inspection within one
                // frame: the centre of mass is back at 0.05, no collider pairs stay ignored, and
                // the left hand is not rejoined to the item that left the hand.
                var small = Press("Compass", new Vector3(0.1f, 0.1f, 0.02f), com: new Vector3(0f, 0.05f, 0f));
                World.Step(0.5f);
                Assert.False(World.LeftHandJoined(small));
                Assert.Equal(Vector3.zero, small.rig.centerOfMass);
                end();
                World.Step(Frame);
                Assert.False(Plugin.Active);
                Assert.Equal(0.05f, small.rig.centerOfMass.y);
                Assert.Equal(0, World.IgnoredPairs(small));
                Assert.False(World.LeftHandJoined(small));
                Settle();
            }
        }
    }
}
