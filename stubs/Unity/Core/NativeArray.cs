// Stand-in for Unity.Collections' NativeArray (stubs/Unity): only the members this project calls; a managed array underneath.
using System;

namespace Unity.Collections
{
    public enum Allocator { None = 0, Temp = 2, Persistent = 4 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Array;

        /// <summary>
        /// The allocator is ignored and a managed array is used, where Unity allocates unmanaged
        /// memory.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { m_Array = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }

        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;
        public T this[int index] { get => m_Array[index]; set => m_Array[index] = value; }
        public void Dispose() => m_Array = null;
        public void CopyTo(T[] array) => Array.Copy(m_Array, array, m_Array.Length);
        public T[] ToArray() => (T[])m_Array.Clone();
    }
}
