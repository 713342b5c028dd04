// Stand-in for Unity.Burst: src only imports Unity.Burst.Intrinsics (code runs as ordinary .NET here); the namespace holds its
// register type so that it exists.
namespace Unity.Burst.Intrinsics
{
    public struct v128
    {
    }
}
