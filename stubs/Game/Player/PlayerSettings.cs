// Stands in for the game's IngamePlayerSettings (the player's input actions) and QuickMenuManager
// (the pause menu, open or not).
using UnityEngine;
using UnityEngine.InputSystem;

public partial class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    // Without actions of its own it gets the game's Move, Sprint, Jump and Interact.
    private void Awake()
    {
        Instance = this;
        if (playerInput == null) playerInput = GetComponent<PlayerInput>();
        if (playerInput == null) playerInput = gameObject.AddComponent<PlayerInput>();
        if (playerInput.actions == null)
        {
            InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
            actions.name = "InputActions";
            foreach (string action in new[] { "Move", "Sprint", "Jump", "Interact" }) actions.AddAction(action);
            playerInput.actions = actions;
        }
    }
}

public partial class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
