// Stand-in for UnityEngine.InputSystem.Utilities.FourCC: a four-character code packed into an int.
using System;

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC : IEquatable<FourCC>
    {
        int m_Code;

        public FourCC(int i) { m_Code = i; }

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public FourCC(string str) : this(
            str != null && str.Length > 0 ? str[0] : ' ',
            str != null && str.Length > 1 ? str[1] : ' ',
            str != null && str.Length > 2 ? str[2] : ' ',
            str != null && str.Length > 3 ? str[3] : ' ')
        {
            if (str == null) throw new ArgumentNullException(nameof(str));
            if (str.Length > 4) throw new ArgumentException("FourCC string must be four characters or less", nameof(str));
        }

        public static implicit operator int(FourCC fourCC) => fourCC.m_Code;
        public static implicit operator FourCC(int i) => new FourCC(i);

        public override string ToString()
            => $"{(char)(m_Code >> 24)}{(char)((m_Code & 0xff0000) >> 16)}{(char)((m_Code & 0xff00) >> 8)}{(char)(m_Code & 0xff)}";

        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC left, FourCC right) => left.m_Code == right.m_Code;
        public static bool operator !=(FourCC left, FourCC right) => left.m_Code != right.m_Code;
    }
}
