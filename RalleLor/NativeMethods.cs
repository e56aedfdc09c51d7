/*
 * Copies a native array of length structures into a new managed T array, reading each element with
 * one PtrToStructure call.
 */
using System;
using System.Runtime.InteropServices;

namespace RalleLor
{
    internal static partial class NativeMethods
    {
        public static void MarshalUnmananagedArrayToManagedArray<T>(IntPtr unmanagedArray, UInt32 length, out T[] mangagedArray)
        {
            int size = Marshal.SizeOf(typeof(T));
            mangagedArray = new T[length];

            for (int i = 0; i < length; i++)
            {
                // Each element starts size bytes after the previous one, so with a 16-byte T,
                // element 3 is read 48 bytes past the base pointer.
                IntPtr elementPtr = new IntPtr(unmanagedArray.ToInt64() + (i * size));
                mangagedArray[i] = Marshal.PtrToStructure<T>(elementPtr);
            }
        }
    }
}
