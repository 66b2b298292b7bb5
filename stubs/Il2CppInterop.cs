// Stand-in for Il2CppInterop: the managed array wrapper that the engine's look-ups return under
// IL2CPP, the cast between wrapper types and the game-side type of an object. Here every object is
// already of its own type, so the cast is a plain one.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array.items;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType()
        {
            return new Type(GetType().Name);
        }
    }

    public class Type
    {
        public Type(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
