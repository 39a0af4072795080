// Stand-in for Unity's Input System: the keyboard's key names and one key press a frame,
// pressed by the host.
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, Backspace,
        Insert, Delete, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        private Key _pressed;

        public static Keyboard current { get; set; } = new Keyboard();

        public Controls.KeyControl this[Key key]
        {
            get { return new Controls.KeyControl(key != Key.None && key == _pressed); }
        }

        /// <summary>
        /// The key counts as pressed in this frame only; EngineHost.RunFrame releases it.
        /// </summary>
        public void Press(Key key)
        {
            _pressed = key;
        }

        internal void Release()
        {
            _pressed = Key.None;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        internal KeyControl(bool wasPressedThisFrame)
        {
            this.wasPressedThisFrame = wasPressedThisFrame;
        }

        public bool wasPressedThisFrame { get; }
    }
}
