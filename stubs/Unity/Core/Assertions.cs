// Stand-in for UnityEngine.Assertions and UnityEngine.Diagnostics: checks that log (or throw) on failure, and deliberate crashes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        readonly string m_UserMessage;
        public AssertionException(string message, string userMessage) : base(message) { m_UserMessage = userMessage; }
        public override string Message => m_UserMessage == null ? base.Message : base.Message + "\n" + m_UserMessage;
    }

    public static class Assert
    {
        public static bool raiseExceptions = true;

        static void Fail(string message, string userMessage)
        {
            if (raiseExceptions) throw new AssertionException(message, userMessage);
            Debug.LogAssertion(userMessage == null ? message : message + "\n" + userMessage);
        }

        public static void IsTrue(bool condition) => IsTrue(condition, null);
        public static void IsTrue(bool condition, string message) { if (!condition) Fail("Value was False", message); }
        public static void IsFalse(bool condition) => IsFalse(condition, null);
        public static void IsFalse(bool condition, string message) { if (condition) Fail("Value was True", message); }
        public static void IsNull(object value) => IsNull(value, null);
        public static void IsNull(object value, string message) { if (!(value == null || (value is Object o && !o))) Fail("Value was not Null", message); }
        public static void IsNotNull(object value) => IsNotNull(value, null);
        public static void IsNotNull(object value, string message) { if (value == null || (value is Object o && !o)) Fail("Value was Null", message); }
        public static void AreEqual<T>(T expected, T actual) => AreEqual(expected, actual, null);
        public static void AreEqual<T>(T expected, T actual, string message) { if (!EqualityComparer<T>.Default.Equals(expected, actual)) Fail($"Values are not equal.\nExpected: {expected} == {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual) => AreNotEqual(expected, actual, null);
        public static void AreNotEqual<T>(T expected, T actual, string message) { if (EqualityComparer<T>.Default.Equals(expected, actual)) Fail($"Values are equal.\nExpected: {expected} != {actual}", message); }
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance = 0.00001f, string message = null) { if (Math.Abs(expected - actual) > tolerance) Fail($"Values are not close enough.\nExpected: {expected} == {actual}", message); }
        public static void AreNotApproximatelyEqual(float expected, float actual, float tolerance = 0.00001f, string message = null) { if (Math.Abs(expected - actual) <= tolerance) Fail($"Values are close enough.\nExpected: {expected} != {actual}", message); }
    }
}

namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation = 0, FatalError = 1, Abort = 2, PureVirtualFunction = 3, MonoAbort = 4 }

    public static class Utils
    {
        public static void ForceCrash(ForcedCrashCategory crashCategory) => Environment.FailFast("Forced crash: " + crashCategory);
        public static void NativeAssert(string message) => Debug.LogAssertion(message);
        public static void NativeError(string message) => Debug.LogError(message);
        public static void NativeWarning(string message) => Debug.LogWarning(message);
    }
}
