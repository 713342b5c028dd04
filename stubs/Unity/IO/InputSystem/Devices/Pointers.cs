// Stand-in for UnityEngine.InputSystem's Pointer, Mouse and Joystick devices.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        static Pointer s_Current;

        public Pointer() : this("Pointer") { }

        protected Pointer(string layout) : base(layout)
        {
            position = AddChild(new Vector2Control(), "position", "Position", "Vector2").Setup();
            delta = (DeltaControl)AddChild(new DeltaControl(), "delta", "Delta", "Delta").Setup();
            press = AddChild(new ButtonControl(), "press", "Press", "Button");
            press.m_Synthetic = true;
        }

        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }

        public override void MakeCurrent() { s_Current = this; }
    }

    public class Mouse : Pointer
    {
        static Mouse s_CurrentMouse;

        public new static Mouse current
        {
            get { InputSystem.EnsureInitialized(); return s_CurrentMouse; }
            private set => s_CurrentMouse = value;
        }

        public Mouse() : base("Mouse")
        {
            m_StateFormat = new FourCC('M', 'O', 'U', 'S');
            scroll = (DeltaControl)AddChild(new DeltaControl(), "scroll", "Scroll", "Delta").Setup();
            leftButton = AddChild(new ButtonControl(), "leftButton", "Left Button", "Button");
            rightButton = AddChild(new ButtonControl(), "rightButton", "Right Button", "Button");
            middleButton = AddChild(new ButtonControl(), "middleButton", "Middle Button", "Button");
            forwardButton = AddChild(new ButtonControl(), "forwardButton", "Forward", "Button");
            backButton = AddChild(new ButtonControl(), "backButton", "Back", "Button");
        }

        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public override void MakeCurrent() { base.MakeCurrent(); s_CurrentMouse = this; }

        internal override void OnStateChanged(AxisControl control)
        {
            if (control == press) return;
            float value = leftButton.isPressed ? 1f : 0f;
            if (press.m_Value != value) InputSystem.ApplyValue(press, value);
        }
    }

    public class Joystick : InputDevice
    {
        public const int ButtonCount = 32;

        static readonly List<Joystick> s_All = new List<Joystick>();
        readonly ButtonControl[] m_Buttons;

        static Joystick s_Current;

        public Joystick() : this("Joystick") { }

        protected Joystick(string layout) : base(layout)
        {
            m_StateFormat = new FourCC('J', 'O', 'Y', ' ');
            trigger = AddChild(new ButtonControl(), "trigger", "Trigger", "Button");
            stick = AddChild(new Vector2Control(), "stick", "Stick", "Stick").Setup();
            twist = AddChild(new AxisControl(), "twist", "Twist", "Axis");
            m_Buttons = new ButtonControl[ButtonCount + 1];
            m_Buttons[1] = trigger;
            for (int i = 2; i <= ButtonCount; i++)
                m_Buttons[i] = AddChild(new ButtonControl(), "button" + i, "Button " + i, "Button");
        }

        public ButtonControl trigger { get; }
        public Vector2Control stick { get; }
        public AxisControl twist { get; }

        public override void MakeCurrent() { s_Current = this; }

        protected override void OnAdded() { s_All.Add(this); }
    }
}
