// Stand-in for the game's items and the item components that the plugin knows.
using UnityEngine;

public class Item : MonoBehaviour
{
    public Vector3 defaultPos;
    public Rigidbody rig;
    public bool rightHandOnly;
    public ItemUIData UIData = new ItemUIData();

    public bool isUsingPrimary { get; set; }
    public bool isUsingSecondary { get; set; }

    public bool CanUsePrimary() => UIData.hasMainInteract;
}

public class ItemUIData
{
    public string itemName;
    public bool hasMainInteract;
}

// Moves an item's centre of mass while it is held.
public class CenterOfMass : MonoBehaviour { }

public class Lantern : MonoBehaviour { }
