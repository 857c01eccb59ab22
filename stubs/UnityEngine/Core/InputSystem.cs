// Stand-in for the Unity Input System package: UnityEngine.InputSystem (Keyboard, Mouse, Pointer, Key) and .Controls; state set by EngineHost.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>
    /// Exposes no name, path or device here, unlike Unity's InputControl, which carries all three.
    /// </summary>
    public abstract class InputControl
    {
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
    }

    /// <summary>Button and pointer state between frames; "this frame" flags are cleared at the end of each frame.</summary>
    internal static class InputState
    {
        internal static readonly Dictionary<Key, ButtonState> Keys = new Dictionary<Key, ButtonState>();
        internal static readonly ButtonState[] MouseButtons = { new ButtonState(), new ButtonState(), new ButtonState() };
        internal static Vector2 MousePosition;
        internal static Vector2 LastFramePosition;
        internal static Vector2 Scroll;

        internal static ButtonState Of(Key key)
        {
            if (!Keys.TryGetValue(key, out ButtonState s))
            {
                s = new ButtonState();
                Keys[key] = s;
            }
            return s;
        }

        internal static void EndFrame()
        {
            foreach (ButtonState s in Keys.Values) s.ClearFrame();
            foreach (ButtonState s in MouseButtons) s.ClearFrame();
            LastFramePosition = MousePosition;
            Scroll = Vector2.zero;
        }

        internal static void Reset()
        {
            Keys.Clear();
            foreach (ButtonState s in MouseButtons) s.Reset();
            MousePosition = Vector2.zero;
            LastFramePosition = Vector2.zero;
            Scroll = Vector2.zero;
        }
    }

    internal sealed class ButtonState
    {
        public bool Pressed, Down, Up;

        public void Set(bool down)
        {
            if (down == Pressed) return;
            Pressed = down;
            if (down) Down = true;
            else Up = true;
        }

        public void ClearFrame()
        {
            Down = false;
            Up = false;
        }

        public void Reset()
        {
            Pressed = Down = Up = false;
        }
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard s_Current = new Keyboard();
        private readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Always returns this one fixed instance in this stub, whereas Unity gives null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current => s_Current;

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out KeyControl c))
                {
                    c = new KeyControl(key);
                    m_Keys[key] = c;
                }
                return c;
            }
        }

        public ButtonControl anyKey { get; } = new AnyKeyControl();
        /// <summary>
        /// Builds a new control on every read, so two reads never return the same object, whereas
        /// Unity returns one fixed control per keyboard; shiftKey and altKey below do the same.
        /// </summary>
        public ButtonControl ctrlKey => new CompositeButton(Key.LeftCtrl, Key.RightCtrl);
        public ButtonControl shiftKey => new CompositeButton(Key.LeftShift, Key.RightShift);
        public ButtonControl altKey => new CompositeButton(Key.LeftAlt, Key.RightAlt);

        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];

        private sealed class CompositeButton : ButtonControl
        {
            private readonly Key a, b;

            public CompositeButton(Key a, Key b)
            {
                this.a = a;
                this.b = b;
            }

            internal override bool Pressed => InputState.Of(a).Pressed || InputState.Of(b).Pressed;
            internal override bool Down => InputState.Of(a).Down || InputState.Of(b).Down;
            internal override bool Up => (InputState.Of(a).Up || InputState.Of(b).Up) && !Pressed;
        }

        private sealed class AnyKeyControl : ButtonControl
        {
            private static bool Any(Func<ButtonState, bool> test)
            {
                foreach (ButtonState s in InputState.Keys.Values)
                    if (test(s)) return true;
                return false;
            }

            internal override bool Pressed => Any(s => s.Pressed);
            internal override bool Down => Any(s => s.Down);
            internal override bool Up => Any(s => s.Up) && !Pressed;
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new PositionControl();

        public DeltaControl delta { get; } = new MoveControl();

        private sealed class PositionControl : Vector2Control
        {
            public override Vector2 ReadValue() => InputState.MousePosition;
        }

        private sealed class MoveControl : DeltaControl
        {
            public override Vector2 ReadValue() => InputState.MousePosition - InputState.LastFramePosition;
        }
    }

    public class Mouse : Pointer
    {
        private static readonly Mouse s_Current = new Mouse();

        /// <summary>
        /// Always returns this one fixed instance in this stub, whereas Unity gives null when no
        /// mouse is present.
        /// </summary>
        public static Mouse current => s_Current;

        public DeltaControl scroll { get; } = new ScrollControl();

        public ButtonControl leftButton { get; } = new MouseButton(0);

        public ButtonControl rightButton { get; } = new MouseButton(1);

        public ButtonControl middleButton { get; } = new MouseButton(2);

        private sealed class ScrollControl : DeltaControl
        {
            public override Vector2 ReadValue() => InputState.Scroll;
        }

        private sealed class MouseButton : ButtonControl
        {
            private readonly int index;

            public MouseButton(int index)
            {
                this.index = index;
            }

            internal override bool Pressed => InputState.MouseButtons[index].Pressed;
            internal override bool Down => InputState.MouseButtons[index].Down;
            internal override bool Up => InputState.MouseButtons[index].Up;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        /// <summary>
        /// Always 0 in this stub, whereas Unity reads the control's current axis value; only the
        /// subclasses here report real state.
        /// </summary>
        public override float ReadValue() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal virtual bool Pressed => false;
        internal virtual bool Down => false;
        internal virtual bool Up => false;

        public bool isPressed => Pressed;

        public bool wasPressedThisFrame => Down;

        public bool wasReleasedThisFrame => Up;

        public override float ReadValue() => Pressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        internal override bool Pressed => InputState.Of(keyCode).Pressed;
        internal override bool Down => InputState.Of(keyCode).Down;
        internal override bool Up => InputState.Of(keyCode).Up;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        /// <summary>
        /// Always zero in this stub, whereas Unity reads the control's current state;
        /// PositionControl, MoveControl and ScrollControl override it to read the stored pointer
        /// values.
        /// </summary>
        public override Vector2 ReadValue() => Vector2.zero;
    }

    public class DeltaControl : Vector2Control
    {
    }
}
