// Stand-in for UnityEngine.InputSystem.LowLevel's event memory: the event header, state events and the pointer that walks them.
using System;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo
    {
        FourCC typeStatic { get; }
    }

    [StructLayout(LayoutKind.Explicit, Size = kBaseEventSize, Pack = 1)]
    public struct InputEvent
    {
        public const int kBaseEventSize = 20;
        public const int InvalidEventId = 0;
        const uint kHandledMask = 0x80000000;
        const uint kIdMask = 0x7FFFFFFF;

        [FieldOffset(0)] FourCC m_Type;
        [FieldOffset(4)] ushort m_SizeInBytes;
        [FieldOffset(6)] ushort m_DeviceId;
        [FieldOffset(8)] uint m_EventId;
        [FieldOffset(12)] double m_Time;

        public InputEvent(FourCC type, int sizeInBytes, int deviceId, double time = -1)
        {
            m_Type = type;
            m_SizeInBytes = (ushort)sizeInBytes;
            m_DeviceId = (ushort)deviceId;
            m_EventId = InvalidEventId;
            m_Time = time < 0 ? Time.realtimeSinceStartupAsDouble : time;
        }

        public FourCC type { get => m_Type; set => m_Type = value; }
        public uint sizeInBytes { get => m_SizeInBytes; set => m_SizeInBytes = (ushort)value; }
        public int eventId { get => (int)(m_EventId & kIdMask); set => m_EventId = ((uint)value & kIdMask) | (m_EventId & kHandledMask); }
        public int deviceId { get => m_DeviceId; set => m_DeviceId = (ushort)value; }
        public double time { get => m_Time; set => m_Time = value; }

        public bool handled
        {
            get => (m_EventId & kHandledMask) != 0;
            set { if (value) m_EventId |= kHandledMask; else m_EventId &= kIdMask; }
        }

        public override string ToString() => $"id={eventId} type={type} device={deviceId} size={sizeInBytes} time={time}";
    }

    public unsafe struct InputEventPtr : IEquatable<InputEventPtr>
    {
        readonly InputEvent* m_EventPtr;

        public InputEventPtr(InputEvent* eventPtr) { m_EventPtr = eventPtr; }

        public bool valid => m_EventPtr != null;

        public bool handled
        {
            get => valid && m_EventPtr->handled;
            set
            {
                if (!valid) throw new InvalidOperationException("The InputEventPtr is not valid");
                m_EventPtr->handled = value;
            }
        }

        public FourCC type => valid ? m_EventPtr->type : new FourCC();

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
        {
            if (m_EventPtr == null) return false;
            return m_EventPtr->type == default(TOtherEvent).typeStatic;
        }

        public InputEvent* ToPointer() => m_EventPtr;

        public static implicit operator InputEvent*(InputEventPtr eventPtr) => eventPtr.m_EventPtr;

        public bool Equals(InputEventPtr other) => m_EventPtr == other.m_EventPtr;
        public override bool Equals(object obj) => obj is InputEventPtr other && Equals(other);
        public override int GetHashCode() => unchecked((int)(long)m_EventPtr);
        public override string ToString() => valid ? m_EventPtr->ToString() : "null";
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = InputEvent.kBaseEventSize + 5)]
    public unsafe struct StateEvent : IInputEventTypeInfo
    {
        public const int Type = 0x53544154; // 'STAT'

        [FieldOffset(0)] public InputEvent baseEvent;
        [FieldOffset(InputEvent.kBaseEventSize)] public FourCC stateFormat;
        [FieldOffset(InputEvent.kBaseEventSize + 4)] internal fixed byte stateData[1];

        public void* state
        {
            get { fixed (byte* data = stateData) return data; }
        }

        public FourCC typeStatic => Type;

        public static StateEvent* From(InputEventPtr ptr)
        {
            if (!ptr.valid) throw new ArgumentNullException(nameof(ptr));
            if (!ptr.IsA<StateEvent>()) throw new InvalidCastException($"Cannot cast event with type '{ptr.type}' into StateEvent");
            return FromUnchecked(ptr);
        }

        public static StateEvent* FromUnchecked(InputEventPtr ptr) => (StateEvent*)ptr.ToPointer();
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = InputEvent.kBaseEventSize + 9)]
    public unsafe struct DeltaStateEvent : IInputEventTypeInfo
    {
        public const int Type = 0x444C5441; // 'DLTA'
        internal const int kStateDataOffset = InputEvent.kBaseEventSize + 8;

        [FieldOffset(0)] public InputEvent baseEvent;
        [FieldOffset(InputEvent.kBaseEventSize)] public FourCC stateFormat;
        [FieldOffset(InputEvent.kBaseEventSize + 4)] public uint stateOffset;
        [FieldOffset(InputEvent.kBaseEventSize + 8)] internal fixed byte stateData[1];

        public void* deltaState
        {
            get { fixed (byte* data = stateData) return data; }
        }

        public FourCC typeStatic => Type;

        public static DeltaStateEvent* From(InputEventPtr ptr)
        {
            if (!ptr.valid) throw new ArgumentNullException(nameof(ptr));
            if (!ptr.IsA<DeltaStateEvent>()) throw new InvalidCastException($"Cannot cast event with type '{ptr.type}' into DeltaStateEvent");
            return FromUnchecked(ptr);
        }

        public static DeltaStateEvent* FromUnchecked(InputEventPtr ptr) => (DeltaStateEvent*)ptr.ToPointer();
    }
}
