/*
 * Serialises values by reflection, using one recursive writer and a matching reader that test the
 * same type cases in the same order. Enums go as their underlying type, and primitives and strings
 * go through BinaryWriter. A nullable is a presence flag and then its value; an array is an Int32
 * length (-1 for null) and then its elements; any other value type is its fields in turn. Field
 * lists are built once per type and cached. Only order is written, so adding, removing or
 * reordering a field changes the format for both sides.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elbevo.Core.Networking
{
    /// <summary>
    /// Binary codec for the plain data structs of the wire and the replay file (entity states, intents, player
    /// records): every instance field in declaration order. Handles primitives, strings, enums, nullables,
    /// one-dimensional arrays and nested structs.
    /// </summary>
    public static class BinaryFields
    {
        /// <summary>
        /// Shared by all threads. GetOrAdd may run the factory twice in a race, but both runs build
        /// the same array.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> Fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static void Write<T>(BinaryWriter writer, T value) => WriteValue(writer, typeof(T), value);

        public static T Read<T>(BinaryReader reader) => (T)ReadValue(reader, typeof(T));

        public static void WriteArray<T>(BinaryWriter writer, T[] values) => WriteValue(writer, typeof(T[]), values);

        public static T[] ReadArray<T>(BinaryReader reader) => (T[])ReadValue(reader, typeof(T[]));

        /// <summary>
        /// Sorting by metadata token gives declaration order, which GetFields does not promise.
        /// Private fields are included, so auto-property backing fields are serialised too.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type) =>
            Fields.GetOrAdd(type, t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(f => f.MetadataToken).ToArray());

        private static void WriteValue(BinaryWriter w, Type type, object value)
        {
            // An enum is written as its underlying integer, so an enum based on byte takes one
            // byte.
            if (type.IsEnum)
            {
                WriteValue(w, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: w.Write((bool)value); return;
                case TypeCode.Byte: w.Write((byte)value); return;
                case TypeCode.SByte: w.Write((sbyte)value); return;
                case TypeCode.Int16: w.Write((short)value); return;
                case TypeCode.UInt16: w.Write((ushort)value); return;
                case TypeCode.Int32: w.Write((int)value); return;
                case TypeCode.UInt32: w.Write((uint)value); return;
                case TypeCode.Int64: w.Write((long)value); return;
                case TypeCode.Single: w.Write((float)value); return;
                case TypeCode.Double: w.Write((double)value); return;
                // This uses BinaryWriter's length-prefixed string. A null string is written as
                // empty and reads back as empty, not null.
                case TypeCode.String: w.Write((string)value ?? string.Empty); return;
            }

            var nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null)
            {
                // A bool flag comes before the value, so a null nullable costs just that one byte.
                w.Write(value != null);
                if (value != null) WriteValue(w, nullable, value);
                return;
            }

            if (type.IsArray)
            {
                var array = (Array)value;
                // Length -1 marks a null array, which lets ReadValue return null rather than an
                // empty array.
                w.Write(array?.Length ?? -1);
                if (array == null) return;
                var element = type.GetElementType();
                for (var i = 0; i < array.Length; i++) WriteValue(w, element, array.GetValue(i));
                return;
            }

            // Any reference type other than string and arrays is refused.
            if (!type.IsValueType) throw new NotSupportedException("No binary form for " + type);
            // Structs recurse field by field with no marker between them, so nested structs are
            // flattened in order.
            foreach (var field in FieldsOf(type)) WriteValue(w, field.FieldType, field.GetValue(value));
        }

        private static object ReadValue(BinaryReader r, Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, ReadValue(r, Enum.GetUnderlyingType(type)));

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.String: return r.ReadString();
            }

            var nullable = Nullable.GetUnderlyingType(type);
            // This mirrors the writer: a false flag means no value follows.
            if (nullable != null) return r.ReadBoolean() ? ReadValue(r, nullable) : null;

            if (type.IsArray)
            {
                var length = r.ReadInt32();
                if (length < 0) return null;
                // Every element takes at least one byte, so a longer count means damaged data.
                if (length > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Array length " + length);
                var element = type.GetElementType();
                var array = Array.CreateInstance(element, length);
                for (var i = 0; i < length; i++) array.SetValue(ReadValue(r, element), i);
                return array;
            }

            if (!type.IsValueType) throw new NotSupportedException("No binary form for " + type);
            // The struct is boxed here so that SetValue writes into the box. Setting fields on an
            // unboxed copy would be lost.
            var boxed = Activator.CreateInstance(type);
            foreach (var field in FieldsOf(type)) field.SetValue(boxed, ReadValue(r, field.FieldType));
            return boxed;
        }
    }
}
