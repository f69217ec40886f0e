// Stand-in for the Input System's InputAction, InputActionAsset, CallbackContext and PlayerInput:
// a run holds an action with a value (Hold) and lets go (Release); scripts read it with Unity's
// per-frame rules (see InputFrame in Keyboard.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public partial class InputAction
    {
        public const float PressPoint = 0.5f;   // Unity's default button press point

        private object value;
        private int pressFrame;

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }

        public event Action<CallbackContext> performed;

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(value, name);

        public bool IsPressed() => Magnitude(value) >= PressPoint;
        public bool WasPressedThisFrame() => InputFrame.IsThisFrame(pressFrame);

        // Stand-in: the player holds the action's control at a value (a Vector2 for a stick or
        // WASD, a float for a button; null means a fully pressed button). Holding again changes
        // the value without a new press.
        public void Hold(object value = null)
        {
            bool wasPressed = IsPressed();
            this.value = value ?? 1f;
            if (!wasPressed && IsPressed()) pressFrame = InputFrame.Next;
            if (Magnitude(this.value) > 0f) performed?.Invoke(new CallbackContext(true));
        }

        // Stand-in: the player lets go.
        public void Release() => value = null;

        private static float Magnitude(object v) => v switch
        {
            null => 0f,
            float f => Math.Abs(f),
            Vector2 v2 => v2.magnitude,
            _ => 1f,
        };

        // Reads as Unity does: the control's own type; default when idle.
        internal static TValue Convert<TValue>(object v, string action) where TValue : struct
        {
            if (v == null) return default;
            if (v is TValue t) return t;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{action}' holding a {v.GetType().Name}");
        }

        public partial struct CallbackContext
        {
            internal CallbackContext(bool performed) { this.performed = performed; }
            public bool performed { get; }
        }
    }

    public partial class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        // Stand-in: adds an action (Unity adds them through action maps in the editor).
        public InputAction AddAction(string name)
        {
            var action = new InputAction(name);
            actions.Add(action);
            return action;
        }

        // Case-insensitive, as in Unity.
        public InputAction FindAction(string actionNameOrId)
        {
            foreach (InputAction action in actions)
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return action;
            return null;
        }
    }

    public partial class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        public InputActionAsset actions { get => m_Actions; set => m_Actions = value; }
    }
}
