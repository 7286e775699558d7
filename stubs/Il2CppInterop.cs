// Stand-in for Il2CppInterop, the layer through which a mod sees the game's Il2Cpp objects. Here
// every object is an ordinary managed object, so a "pointer" is only a unique number per object
// and a cast is an ordinary type test.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;
        private IntPtr _pointer;

        public Il2CppObjectBase()
        {
            RenewPointer();
        }

        public IntPtr Pointer => _pointer;

        // A copied object is a new native object, so it gets its own pointer.
        protected void RenewPointer()
        {
            _pointer = new IntPtr(System.Threading.Interlocked.Add(ref _nextPointer, 16));
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // The game hands arrays back wrapped; the mod indexes them, counts them and converts them to
    // plain arrays.
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items)
        {
            _items = items ?? new T[0];
        }

        public int Length => _items.Length;

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array == null ? null : (T[])array._items.Clone();
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        // Without a separate Il2Cpp type system the managed type stands for itself.
        public static Type From(Type type)
        {
            return type;
        }
    }
}
