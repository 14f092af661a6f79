// Stand-in for the game's character: its data, references, body parts, items, IK and ragdoll,
// with the plain per-frame behaviour that the plugin patches.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum BodypartType { Torso, Head, Hand_L }

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    public class CharacterRefs
    {
        public Transform animationItemTransform, animationLookTransform;
        public CharacterItems items;
        public LimbIK ikLeft;
    }

    // Body parts are child objects named after their BodypartType.
    public Rigidbody GetBodypartRig(BodypartType part) =>
        GetComponentsInChildren<Rigidbody>(true).FirstOrDefault(r => r.name == part.ToString());
}

public class CharacterData
{
    public Item currentItem;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Up = Vector3.up;
    public bool isClimbing, passedOut, fullyPassedOut;
    public bool dead { get; set; }
}

// An arm's IK: weight 1 keeps the hand on its target, 0 lets it hang.
public class LimbIK
{
    public float weight { get; set; }
}

public class CharacterItems : MonoBehaviour
{
    // Where the left hand grips an item, in the item's own frame.
    static readonly Vector3 LeftGrip = new Vector3(-0.12f, 0f, 0f);

    public Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemHoldForward() => character.data.lookDirection;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemHoldUp() => character.data.lookDirection_Up;

    public Vector3 GetItemPosLeftWorld(Item item) => item.transform.position + item.transform.rotation * LeftGrip;

    // The held item is turned to the hold directions every frame.
    void Update()
    {
        var item = character.data.currentItem;
        if (item) item.transform.rotation = Quaternion.LookRotation(GetItemHoldForward(), GetItemHoldUp());
    }

    // Puts the item in the hands; the previous one goes back to the inventory.
    public void EquipItem(Item item)
    {
        var previous = character.data.currentItem;
        if (previous) { UnAttachItem(); previous.gameObject.SetActive(false); }
        character.data.currentItem = item;
        if (!item.rightHandOnly)
            character.GetBodypartRig(BodypartType.Hand_L).gameObject.AddComponent<FixedJoint>().connectedBody = item.rig;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnAttachItem()
    {
        var item = character.data.currentItem;
        if (!item) return;
        foreach (var joint in character.GetComponentsInChildren<FixedJoint>(true))
            if (joint.connectedBody == item.rig) Destroy(joint);
        character.data.currentItem = null;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    // Where the left hand hangs without IK, from the character's origin.
    static readonly Vector3 LeftHandRest = new Vector3(-0.3f, 0.9f, 0.1f);

    public Character character;

    void Update()
    {
        HandleIK();
        var item = character.data.currentItem;
        var rest = character.transform.position + LeftHandRest;
        character.GetBodypartRig(BodypartType.Hand_L).position = item
            ? Vector3.Lerp(rest, character.refs.items.GetItemPosLeftWorld(item), character.refs.ikLeft.weight)
            : rest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleIK() => character.refs.ikLeft.weight = character.data.currentItem ? 1f : 0f;
}

public class CharacterRagdoll : MonoBehaviour
{
    public Character character;

    // After Update: the animated item transform is saved, and the held item follows it.
    void LateUpdate()
    {
        SaveAdditionalTransformPositions();
        var item = character.data.currentItem;
        if (item) item.rig.position = character.refs.animationItemTransform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAdditionalTransformPositions()
    {
        var look = character.refs.animationLookTransform;
        var sync = character.refs.animationItemTransform;
        var item = character.data.currentItem;
        sync.rotation = look.rotation;
        sync.position = look.position + look.rotation * (item ? item.defaultPos : Vector3.zero);
    }
}
