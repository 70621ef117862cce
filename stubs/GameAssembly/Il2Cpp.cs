// Stand-in for Il2CppInterop and the Il2CppSystem corlib proxies: every object has a unique
// Pointer, TryCast/Cast act on what the object behind that pointer is, and Il2Cpp collections
// are plain managed collections that also enumerate the .NET way.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next = 0x10000;
        static readonly ConcurrentDictionary<IntPtr, Il2CppObjectBase> live = new();
        public IntPtr Pointer { get; private set; }
        public Il2CppObjectBase(IntPtr pointer) => Bind(pointer == IntPtr.Zero ? Allocate() : pointer);
        internal static IntPtr Allocate() => (IntPtr)System.Threading.Interlocked.Add(ref next, 16);
        internal void Bind(IntPtr pointer) { Pointer = pointer; live.TryAdd(pointer, this); }
        internal static Il2CppObjectBase? Resolve(IntPtr pointer) => live.TryGetValue(pointer, out var o) ? o : null;
        internal static System.Collections.Generic.IEnumerable<Il2CppObjectBase> All => live.Values;
        public T? TryCast<T>() where T : Il2CppObjectBase => Resolve(Pointer) as T ?? this as T;
        public T Cast<T>() where T : Il2CppObjectBase => TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
        public Il2CppSystem.Type GetIl2CppType() => new((Resolve(Pointer) ?? this).GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Collections.Generic.IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        protected override System.Collections.Generic.IEnumerable<T> Items => items;
    }
    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        /// <summary>Internal calls resolve to the stand-in's managed implementations.</summary>
        public static T ResolveICall<T>(string name) where T : Delegate
        {
            // Only these three internal calls resolve here, each to a managed method of
            // AudioDecoder, and any other name throws; Il2CppInterop looks up any internal call in
            // the game's runtime.
            var method = name switch
            {
                "UnityEngine.Networking.DownloadHandlerAudioClip::Create" => nameof(UnityEngine.Networking.AudioDecoder.Create),
                "UnityEngine.Networking.DownloadHandlerAudioClip::get_audioClip" => nameof(UnityEngine.Networking.AudioDecoder.GetClip),
                "UnityEngine.Networking.DownloadHandlerAudioClip::set_streamAudio" => nameof(UnityEngine.Networking.AudioDecoder.SetStream),
                _ => throw new EntryPointNotFoundException(name)
            };
            return (T)Delegate.CreateDelegate(typeof(T), typeof(UnityEngine.Networking.AudioDecoder).GetMethod(method)!);
        }
        /// <summary>
        /// This stub returns a UTF-16 buffer allocated on the unmanaged heap, unlike Il2CppInterop,
        /// which returns a pointer to a new Il2Cpp string object.
        /// </summary>
        public static IntPtr ManagedStringToIl2Cpp(string value) => Marshal.StringToHGlobalUni(value);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// This stub registers nothing, unlike Il2CppInterop, which creates an Il2Cpp class for T
        /// that the runtime can then construct.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() { }
        public static IntPtr DerivedConstructorPointer<T>() => Il2CppObjectBase.Allocate();
        public static void DerivedConstructorBody(Il2CppObjectBase value) { }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
    }
    public sealed class Type
    {
        readonly System.Type type;
        internal Type(System.Type type) => this.type = type;
        public string? FullName => type.FullName;
        public string Name => type.Name;
    }
    public class IDisposable : Object, System.IDisposable { public virtual void Dispose() { } }
    public struct Nullable<T> where T : struct
    {
        public Nullable(T value) { this.value = value; has_value = true; }
        public bool has_value;
        public T value;
    }
    public struct ValueTuple<T1, T2>
    {
        public ValueTuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
        public T1 Item1;
        public T2 Item2;
    }
}

namespace Il2CppSystem.Collections
{
    public class IEnumerator : IDisposable { public virtual bool MoveNext() => false; }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerator<T> : Il2CppSystem.Collections.IEnumerator
    {
        readonly System.Collections.Generic.IEnumerator<T>? inner;
        protected IEnumerator() { }
        internal IEnumerator(System.Collections.Generic.IEnumerator<T> inner) => this.inner = inner;
        public virtual T Current => inner!.Current;
        public override bool MoveNext() => inner!.MoveNext();
        public override void Dispose() => inner?.Dispose();
    }
    /// <summary>An Il2Cpp enumerable; it also enumerates as .NET's, so foreach and LINQ work.</summary>
    public abstract class IEnumerable<T> : Object, System.Collections.Generic.IEnumerable<T>
    {
        protected abstract System.Collections.Generic.IEnumerable<T> Items { get; }
        public IEnumerator<T> GetEnumerator() => new(Items.GetEnumerator());
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
    /// <summary>An enumerable over a managed sequence, such as a coroutine's steps.</summary>
    public sealed class Sequence<T> : IEnumerable<T>
    {
        readonly System.Collections.Generic.IEnumerable<T> items;
        public Sequence(System.Collections.Generic.IEnumerable<T> items) => this.items = items;
        protected override System.Collections.Generic.IEnumerable<T> Items => items;
    }
    public class List<T> : IEnumerable<T>
    {
        internal readonly System.Collections.Generic.List<T> items = new();
        protected override System.Collections.Generic.IEnumerable<T> Items => items;
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
    }
    public class Dictionary<TKey, TValue> : IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>> where TKey : notnull
    {
        internal readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>> Items => items;
        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value!);
        public System.Collections.Generic.IEnumerable<TValue> Values => items.Values;
    }
}

namespace Il2CppSystem.IO
{
    public class Stream : IDisposable
    {
        public virtual int ReadByte() => -1;
        public virtual void Write(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> buffer, int offset, int count) { }
        public virtual long Position { get; set; }
    }
    public class MemoryStream : Stream
    {
        readonly System.IO.MemoryStream inner;
        public MemoryStream() => inner = new();
        public MemoryStream(byte[] bytes) => inner = new(bytes);
        public override int ReadByte() => inner.ReadByte();
        public override void Write(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> buffer, int offset, int count)
        { for (int i = offset; i < offset + count; i++) inner.WriteByte(buffer[i]); }
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Dispose() => inner.Dispose();
    }
}
