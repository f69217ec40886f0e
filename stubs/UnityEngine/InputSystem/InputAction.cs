// Stand-in for the Input System's InputAction, InputActionAsset, CallbackContext and PlayerInput:
// a run holds an action with a value (Hold) and lets go (Release); scripts read it with Unity's
// per-frame rules (see InputFrame in Keyboard.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public partial class InputAction
    {
        public const float PressPoint = 0.5f;   // Unity's default button press point

        private object value;
        private int pressFrame;

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Waiting;

        public event Action<CallbackContext> performed;

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(value, name);

        public bool IsPressed() => Magnitude(value) >= PressPoint;
        public bool WasPressedThisFrame() => InputFrame.IsThisFrame(pressFrame);

        // Stand-in: the player holds the action's control at a value (a Vector2 for a stick or
        // WASD, a float or bool for a button; null means a fully pressed button). Holding again
        // changes the value without a new press.
        public void Hold(object value = null)
        {
            bool wasPressed = IsPressed();
            bool wasActuated = Magnitude(this.value) > 0f;
            this.value = value ?? 1f;
            if (!wasPressed && IsPressed()) pressFrame = InputFrame.Next;
            if (!wasActuated && Magnitude(this.value) > 0f)
            {
                phase = InputActionPhase.Started;
            }
            if (Magnitude(this.value) > 0f)
            {
                phase = InputActionPhase.Performed;
                performed?.Invoke(new CallbackContext(InputActionPhase.Performed, this));
            }
        }

        // Stand-in: the player lets go.
        public void Release()
        {
            value = null;
            phase = InputActionPhase.Waiting;
        }

        private static float Magnitude(object v) => v switch
        {
            null => 0f,
            float f => Math.Abs(f),
            bool b => b ? 1f : 0f,
            int i => Math.Abs(i),
            double d => (float)Math.Abs(d),
            Vector2 v2 => v2.magnitude,
            Vector3 v3 => v3.magnitude,
            _ => 1f,
        };

        // Reads as Unity does: the control's own type, a float from a button; default when idle.
        internal static TValue Convert<TValue>(object v, string action) where TValue : struct
        {
            if (v == null) return default;
            if (v is TValue t) return t;
            if (typeof(TValue) == typeof(float) && v is bool or int or double) return (TValue)(object)Magnitude(v);
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{action}' holding a {v.GetType().Name}");
        }

        public partial struct CallbackContext
        {
            private readonly object value;

            // Stand-in: a context as the action sends it, e.g. new CallbackContext(InputActionPhase.Performed).
            public CallbackContext(InputActionPhase phase, InputAction action = null, object value = null)
            {
                this.phase = phase;
                this.action = action;
                this.value = value ?? action?.value ?? (phase == InputActionPhase.Performed ? 1f : null);
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool performed => phase == InputActionPhase.Performed;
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

        // Case-insensitive, as in Unity; "Map/Action" finds by the action part.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string wanted = actionNameOrId ?? "";
            int slash = wanted.LastIndexOf('/');
            if (slash >= 0) wanted = wanted.Substring(slash + 1);
            foreach (InputAction action in actions)
                if (string.Equals(action.name, wanted, StringComparison.OrdinalIgnoreCase)) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return null;
        }
    }

    public partial class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        public InputActionAsset actions { get => m_Actions; set => m_Actions = value; }
    }
}
