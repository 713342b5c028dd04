// Stand-in for UnityEngine.Assertions and UnityEngine.Diagnostics: src only imports the namespaces, which hold a type each so that
// they exist.
using System;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
    }
}

namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation = 0, FatalError = 1, Abort = 2, PureVirtualFunction = 3, MonoAbort = 4 }
}
