/*
 * Stand-in for Il2CppInterop: wrappers over native objects with a unique pointer, the registry of
 * injected managed types, and the IL2CPP list type. Pointers are handed out by a counter.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    internal static class IL2CPP
    {
        private static long _lastPointer;

        internal static IntPtr NewObject() => new IntPtr(Interlocked.Increment(ref _lastPointer) * 16);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public IntPtr Pointer { get; }

        /// <summary>True once the native object is gone.</summary>
        public bool WasCollected { get; internal set; }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        /// <summary>The runtime's own types, plus managed types registered above.</summary>
        internal static bool IsKnown(Type type) => type.Assembly == typeof(ClassInjector).Assembly || Registered.Contains(type);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
