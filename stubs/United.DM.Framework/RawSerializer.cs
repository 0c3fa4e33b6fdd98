// Stand-in for the host framework's byte utilities (United.DM.Framework.Util): reads primitives and
// packed sequential header types from a byte array in either byte order. Not the host's own code.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace United.DM.Framework.Util
{
    public enum SerializerEndian
    {
        Little,
        Big,
    }

    public static class RawSerializer
    {
        /// <summary>
        /// Reads a primitive, or a struct or class of primitive fields laid out in sequence, at
        /// offset; each field is byte-swapped for Big. Returns the number of bytes read.
        /// </summary>
        public static int RawDeserialize<T>(byte[] data, int offset, out T value, SerializerEndian endian)
        {
            Type type = typeof(T);
            if (type.IsPrimitive)
            {
                value = (T)ReadPrimitive(type, data, offset, endian);
                return Marshal.SizeOf(type);
            }
            object boxed = Activator.CreateInstance(type);
            int read = 0;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(f => Marshal.OffsetOf(type, f.Name).ToInt64()))
            {
                field.SetValue(boxed, ReadPrimitive(field.FieldType, data, offset + read, endian));
                read += Marshal.SizeOf(field.FieldType);
            }
            value = (T)boxed;
            return read;
        }

        private static object ReadPrimitive(Type type, byte[] data, int offset, SerializerEndian endian)
        {
            int size = Marshal.SizeOf(type);
            if (offset < 0 || offset + size > data.Length)
            {
                throw new ArgumentOutOfRangeException("offset", "Not enough data for " + type.Name);
            }
            byte[] bytes = new byte[size];
            Array.Copy(data, offset, bytes, 0, size);
            if ((endian == SerializerEndian.Big) == BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }
    }

    public static class ByteArrayExtensions
    {
        /// <summary>Bit n is bit n%8 of byte n/8, least significant bit first.</summary>
        public static bool IsSet(this byte[] data, int bit)
        {
            return (data[bit / 8] & (1 << (bit % 8))) != 0;
        }
    }
}
