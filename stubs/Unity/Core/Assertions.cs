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
    public enum ForcedCrashCategory { }
}
