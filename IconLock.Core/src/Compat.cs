// What Polyfill does not supply for net48 and the files use. The app compiles this file too.
namespace System.Collections.Generic
{
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        // The RuntimeHelpers below hides mscorlib's in this assembly, so its identity hash is reached by reflection.
        private static readonly Func<object, int> IdentityHash = (Func<object, int>)Delegate.CreateDelegate(typeof(Func<object, int>),
            typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("GetHashCode", new[] { typeof(object) })!);

        public int GetHashCode(object? obj) => obj == null ? 0 : IdentityHash(obj);
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System
{
    internal static class MathF
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float a) => Math.Abs(a);
    }

    internal static class EnvironmentCompat
    {
        extension(Environment)
        {
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }
    }
}
