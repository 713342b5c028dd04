// Stand-in for UnityEngine's 2D physics: Rigidbody2D bodies moved by gravity, forces and torque in the fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum SimulationMode2D { FixedUpdate = 0, Update = 1, Script = 2 }

    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;

        internal static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();

        // Advances every simulated body by the step (seconds).
        public static bool Simulate(float step)
        {
            if (step <= 0f) return false;
            foreach (var rb in s_Bodies.ToArray()) rb.Step(step);
            return true;
        }

        internal static void AutoSimulate(SimulationMode2D phase, float step)
        {
            if (simulationMode == phase) Simulate(step);
        }
    }

    public sealed class Rigidbody2D : Component
    {
        Vector2 m_Force;
        float m_Torque;

        public bool isKinematic { get; set; }
        public bool simulated { get; set; } = true;
        public bool useFullKinematicContacts { get; set; }
        public float gravityScale { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }

        public Vector2 position
        {
            get { var p = transform.position; return new Vector2(p.x, p.y); }
            set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }

        public float rotation
        {
            get => transform.eulerAngles.z;
            set { var e = transform.eulerAngles; transform.eulerAngles = new Vector3(e.x, e.y, value); }
        }

        void OnEnable() { if (!Physics2D.s_Bodies.Contains(this)) Physics2D.s_Bodies.Add(this); }
        void OnDisable() { Physics2D.s_Bodies.Remove(this); }
        void OnDestroy() { Physics2D.s_Bodies.Remove(this); }

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (isKinematic) return;
            if (mode == ForceMode2D.Impulse) velocity += force;
            else m_Force += force;
        }

        public void AddTorque(float torque) => AddTorque(torque, ForceMode2D.Force);
        public void AddTorque(float torque, ForceMode2D mode)
        {
            if (isKinematic) return;
            // Torque works in radians; angularVelocity is in degrees per second (a body of unit mass and inertia).
            if (mode == ForceMode2D.Impulse) angularVelocity += torque * (180f / (float)Math.PI);
            else m_Torque += torque;
        }

        internal void Step(float dt)
        {
            if (m_Destroyed || !simulated || gameObject == null || !gameObject.activeInHierarchy) return;
            if (!isKinematic)
            {
                velocity += (Physics2D.gravity * gravityScale + m_Force) * dt;
                angularVelocity += m_Torque * (180f / (float)Math.PI) * dt;
                angularVelocity *= 1f / (1f + dt * 0.05f);   // the engine's default angular drag
            }
            m_Force = Vector2.zero;
            m_Torque = 0f;
            position += velocity * dt;
            if (angularVelocity != 0f) rotation += angularVelocity * dt;
        }
    }
}
