// Stand-in for the Input System's Key, Keyboard and KeyControl: a run presses and releases keys with
// Keyboard.Press/Release, and scripts read them with Unity's per-frame rules.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    // Unity's names and values (Digit1 = 41 .. Digit0 = 50), so arithmetic on keys works as in Unity.
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // The "this frame" rule shared by keys and actions. Unity reads input at the start of a frame,
    // so a press or release, whether made between frames (a test) or during a frame, is seen by the
    // NEXT frame: it is stamped with Time.frameCount + 1, and wasPressedThisFrame is true
    // exactly while Time.frameCount equals that stamp. Held state
    // (isPressed) changes at once.
    internal static class InputFrame
    {
        public static int Next => Time.frameCount + 1;
        public static bool IsThisFrame(int stamp) => stamp > 0 && Time.frameCount == stamp;
    }

    public partial class Keyboard
    {
        public static Keyboard current { get; private set; }

        private readonly KeyControl[] keys;

        public Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[(int)all[all.Length - 1] + 1];
            foreach (Key k in all) keys[(int)k] = new KeyControl(k);
        }

        public void MakeCurrent() => current = this;

        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        // Stand-in: the player presses, releases or lets go of every key.
        public void Press(Key key) => this[key].Press();
        public void Release(Key key) => this[key].Release();
        public void ReleaseAll() { for (int i = 1; i < keys.Length; i++) keys[i].Release(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class KeyControl
    {
        private int pressFrame;

        public KeyControl(Key key) { }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => InputFrame.IsThisFrame(pressFrame);

        // Pressing a held key, or releasing a key that is up, changes nothing.
        internal void Press()
        {
            if (isPressed) return;
            isPressed = true;
            pressFrame = InputFrame.Next;
        }

        internal void Release() => isPressed = false;
    }
}
