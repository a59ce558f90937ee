// Stand-in for the IL2CPP interop runtime (Il2CppInterop, Il2CppSystem): managed objects that each
// carry their own Pointer. The native class, field and boxing calls exist only in the game on Windows x64.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long nextPointer = 0x10000;
        public IntPtr Pointer { get; }
        /// <summary>
        /// Hands out made-up addresses 16 apart that point at no native memory; in the game each
        /// Pointer is a real IL2CPP object.
        /// </summary>
        public Il2CppObjectBase() : this((IntPtr)Interlocked.Add(ref nextPointer, 16)) { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        /// <summary>
        /// Plain managed casts; the interop runtime checks the native class instead and can wrap
        /// the same pointer as a derived type, which fails here.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType()} is not {typeof(T)}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase where T : unmanaged
    {
        readonly T[] items;
        public Il2CppStructArray(long size) => items = new T[size];
        public Il2CppStructArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public static implicit operator T[](Il2CppStructArray<T> array) => array?.items;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        static Exception Native() => new PlatformNotSupportedException("The IL2CPP runtime exists only in the game.");
        public static IntPtr GetIl2CppField(IntPtr klass, string name) => throw Native();
        public static uint il2cpp_field_get_offset(IntPtr field) => throw Native();
        public static int il2cpp_class_value_size(IntPtr klass, ref uint align) => throw Native();
        public static IntPtr il2cpp_value_box(IntPtr klass, IntPtr data) => throw Native();
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => throw Native();
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Registers nothing; the interop runtime creates a native class for T.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() { }
    }
}

namespace Il2CppSystem
{
    public class ArraySegment<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase where T : unmanaged
    {
        public ArraySegment(IntPtr pointer) : base(pointer) { }
        public ArraySegment(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T> array) : this(array, 0, array.Length) { }
        public ArraySegment(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T> array, int offset, int count)
        {
            Array = array; Offset = offset; Count = count;
        }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<T> Array { get; }
        public int Offset { get; }
        public int Count { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public interface IList<T>
    {
        int Count { get; }
        T this[int index] { get; }
    }

    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IList<T>, System.Collections.Generic.IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppSystem.Collections.ObjectModel
{
    public class ReadOnlyCollection<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        readonly Il2CppSystem.Collections.Generic.IList<T> list;
        public ReadOnlyCollection(Il2CppSystem.Collections.Generic.IList<T> list) => this.list = list;
        public int Count => list.Count;
        public T this[int index] => list[index];
    }
}
