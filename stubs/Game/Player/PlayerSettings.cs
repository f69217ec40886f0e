// Stands in for the game's IngamePlayerSettings (the player's input actions) and QuickMenuManager
// (the pause menu, open or not).
using UnityEngine;
using UnityEngine.InputSystem;

public partial class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    // Its input has the game's Move, Sprint, Jump and Interact actions.
    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
        actions.name = "InputActions";
        foreach (string action in new[] { "Move", "Sprint", "Jump", "Interact" }) actions.AddAction(action);
        playerInput.actions = actions;
    }
}

public partial class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
