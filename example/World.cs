/*
 * Sets up a small scene and gives the command driver probes into it. Build creates the character
 * with three rigidbody parts, a look transform, an item sync transform, a left-hand IK, and item,
 * animation and ragdoll components. It then adds a prompt bar with Drop and Throw rows and locks
 * the cursor, and Load adds the plugin afterwards. Hold builds an item from its arguments and
 * equips it, Step advances whole frames through PlayerLoop, and the remaining members read state
 * back for printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace GaldeMex.Example
{
    /// <summary>
    /// The game's side on the stand-ins: the local character, the prompt bar, items put in its hands,
    /// and the plugin added as the BepInEx loader adds it.
    /// </summary>
    public sealed class World
    {
        public const float Frame = 1f / 60f;

        public Character Character;
        public GUIManager Gui;
        public Plugin Plugin;

        public static World Build()
        {
            var world = new World();
            var body = new GameObject("Character");
            var ch = world.Character = body.AddComponent<Character>();
            // This is set before the remaining components are added, so it is already in place
            // when their Awake methods run.
            Character.localCharacter = ch;
            // Each part is a child with its own Rigidbody and Collider; these three are the only
            // colliders Build puts on the character.
            Part(body, "Torso", new Vector3(0f, 1.2f, 0f));
            Part(body, "Head", new Vector3(0f, 1.6f, 0f));
            Part(body, "Hand_L", new Vector3(-0.3f, 0.9f, 0.1f));
            var look = new GameObject("Look").transform;
            look.SetParent(body.transform, false);
            look.position = new Vector3(0f, 1.6f, 0f);
            look.rotation = Quaternion.LookRotation(ch.data.lookDirection, ch.data.lookDirection_Up);
            // ItemSync is left at the world origin, and Hold places each new item wherever this
            // transform is at that moment.
            var sync = new GameObject("ItemSync").transform;
            sync.SetParent(body.transform, false);
            ch.refs.animationLookTransform = look;
            ch.refs.animationItemTransform = sync;
            ch.refs.ikLeft = new LimbIK();
            ch.refs.items = body.AddComponent<CharacterItems>();
            ch.refs.items.character = ch;
            body.AddComponent<CharacterAnimations>().character = ch;
            body.AddComponent<CharacterRagdoll>().character = ch;

            var bar = new GameObject("ItemPrompts", typeof(RectTransform));
            world.Gui = bar.AddComponent<GUIManager>();
            world.Gui.itemPromptDrop = Row(bar, "Drop", "бросить", "Q");
            world.Gui.itemPromptThrow = Row(bar, "Throw", "выкинуть", "G");
            // Gameplay keeps the cursor locked; a menu unlocks it.
            Cursor.lockState = CursorLockMode.Locked;
            return world;
        }

        /// <summary>
        /// As the loader does: the plugin goes on its own object, and its Awake runs.
        /// </summary>
        public void Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        static void Part(GameObject body, string name, Vector3 position)
        {
            var part = new GameObject(name, typeof(Rigidbody), typeof(Collider));
            part.transform.SetParent(body.transform, false);
            part.transform.position = position;
        }

        static TextMeshProUGUI Row(GameObject bar, string name, string text, string key)
        {
            // Each row is a label with a child Key icon, whose text is
            // InputSpriteData.Instance.inputPathToSpriteTagKeyboard[key]. The icon's Hold child
            // goes to InputIcon.hold, and only the label is returned.
            var row = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
            row.transform.SetParent(bar.transform, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(200f, 30f);
            var icon = new GameObject("Key", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(InputIcon));
            icon.transform.SetParent(row.transform, false);
            icon.GetComponent<TextMeshProUGUI>().text = InputSpriteData.Instance.inputPathToSpriteTagKeyboard[key];
            var hold = new GameObject("Hold", typeof(RectTransform));
            hold.transform.SetParent(icon.transform, false);
            icon.GetComponent<InputIcon>().hold = hold;
            var label = row.GetComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>
        /// Puts a new item in the character's hands. Size is the mesh's in metres; without it the item has no mesh.
        /// </summary>
        public Item Hold(string name, Vector3? size = null, string ui = null, Vector3 com = default,
            string with = null, bool primary = false, bool rightHand = false)
        {
            var go = new GameObject(name, typeof(Rigidbody), typeof(Collider));
            go.transform.position = Character.refs.animationItemTransform.position;
            var item = go.AddComponent<Item>();
            item.rig = go.GetComponent<Rigidbody>();
            item.rig.centerOfMass = com;
            item.defaultPos = new Vector3(0.3f, -0.3f, 0.5f);
            item.UIData.itemName = ui;
            item.UIData.hasMainInteract = primary;
            item.rightHandOnly = rightHand;
            // Only a given size adds a Mesh child, whose renderer bounds are centred on the item
            // with that size; size=0.2,0.4,0.2 gives a box 0.4 tall.
            if (size != null)
            {
                var mesh = new GameObject("Mesh", typeof(MeshRenderer));
                mesh.transform.SetParent(go.transform, false);
                mesh.GetComponent<MeshRenderer>().bounds = new Bounds(go.transform.position, size.Value);
            }
            // The name must be the full name of a type in Item's assembly, namespace included. An
            // unknown name throws after the object already exists, so that object is left
            // unequipped.
            if (with != null) go.AddComponent(typeof(Item).Assembly.GetType(with) ?? throw new ArgumentException("нет компонента " + with));
            // Equipping comes last, so that the Rigidbody settings, the mesh and any extra
            // component are in place when EquipItem runs.
            Character.refs.items.EquipItem(item);
            return item;
        }

        public void Step(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / Frame); i < n; i++) PlayerLoop.RunFrame(Frame);
        }

        public Item CurrentItem => Character.data.currentItem;
        public Transform ItemSync => Character.refs.animationItemTransform;
        public Rigidbody LeftHand => Character.GetBodypartRig(BodypartType.Hand_L);

        /// <summary>
        /// This is true when any FixedJoint on the left hand's rigidbody connects to the item's
        /// rig; with no item it is false.
        /// </summary>
        public bool LeftHandJoined(Item item) =>
            LeftHand.GetComponents<FixedJoint>().Any(j => item && j.connectedBody == item.rig);

        /// <summary>
        /// Counts each pair of an item collider and a body collider that physics ignores, inactive
        /// ones included. An item with one collider ignored by the three parts gives 3.
        /// </summary>
        public int IgnoredPairs(Item item)
        {
            if (!item) return 0;
            var body = Character.GetComponentsInChildren<Collider>(true);
            return item.GetComponentsInChildren<Collider>(true).Sum(c => body.Count(b => Physics.GetIgnoreCollision(c, b)));
        }

        /// <summary>
        /// Texts of each active row of the prompt bar, by row name: a row is a text on the bar itself.
        /// </summary>
        public Dictionary<string, string[]> PromptRows() =>
            Gui.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.transform.parent == Gui.transform)
                .ToDictionary(t => t.name, t => t.GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).ToArray());
    }
}
