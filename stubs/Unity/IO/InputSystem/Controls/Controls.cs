// Stand-in for UnityEngine.InputSystem.Controls: axis, button, key and 2D vector controls.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        internal int m_StateIndex = -1;

        public override float ReadValue() => m_Value;
        public override float EvaluateMagnitude() => Math.Abs(m_Value);
    }

    public class ButtonControl : AxisControl
    {
        public const float kDefaultButtonPressPoint = 0.5f;

        internal int m_PressedFrame = -1;
        internal int m_ReleasedFrame = -1;

        public float pressPoint = -1f;
        public float pressPointOrDefault => pressPoint > 0 ? pressPoint : kDefaultButtonPressPoint;

        public bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;
        public bool isPressed => IsValueConsideredPressed(m_Value);
        public override float EvaluateMagnitude() => Math.Min(1f, Math.Abs(m_Value));
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        public int scanCode { get; internal set; }
    }

    // Pressed while any key of its keyboard is pressed.
    public class AnyKeyControl : ButtonControl
    {
        public AnyKeyControl() { m_Synthetic = true; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        internal Vector2Control Setup()
        {
            x = AddChild(new AxisControl(), "x", "X", "Axis");
            y = AddChild(new AxisControl(), "y", "Y", "Axis");
            return this;
        }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());

        public override float EvaluateMagnitude()
        {
            float vx = x.ReadValue(), vy = y.ReadValue();
            return (float)Math.Sqrt(vx * vx + vy * vy);
        }
    }

    public class DeltaControl : Vector2Control { }
}
