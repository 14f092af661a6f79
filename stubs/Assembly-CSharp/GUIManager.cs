// Stand-in for the game's prompt bar, its key icons and the key sprite table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class GUIManager : MonoBehaviour
{
    public TextMeshProUGUI itemPromptDrop, itemPromptThrow;

    void Update() => UpdateItemPrompts();

    // The drop and throw rows show while an item is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemPrompts()
    {
        var character = Character.localCharacter;
        bool held = character && character.data.currentItem;
        itemPromptDrop.gameObject.SetActive(held);
        itemPromptThrow.gameObject.SetActive(held);
    }
}

// Draws the bound key of an action; hold shows when the action wants the key held.
public class InputIcon : MonoBehaviour
{
    public GameObject hold;
}

public class LocalizedText : MonoBehaviour { }

public class InputSpriteData
{
    public static InputSpriteData Instance { get; } = new InputSpriteData();

    public Dictionary<string, string> inputPathToSpriteTagKeyboard =
        Enum.GetNames(typeof(Key)).ToDictionary(name => name, Tag);

    public Dictionary<string, string> inputPathToSpriteTagMouse =
        new[] { "leftButton", "middleButton", "backButton", "forwardButton" }.ToDictionary(name => name, Tag);

    static string Tag(string name) => $"<sprite name=\"{name}\">";
}
