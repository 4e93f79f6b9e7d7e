using System;
using System.IO;
using System.Linq;

namespace Privobex.Serialization;

/// <summary>
/// Writes the values that remote calls carry, each behind a one-byte tag: null, strings, numbers,
/// enums, Guids, byte arrays and arrays of these.
/// </summary>
internal static class SlimBinaryFormatter
{
    /// <summary>
    /// These tag values are the wire format, so both ends must use the same numbers.
    /// </summary>
    private enum Tag : byte
    {
        Null = 0,
        String = 1,
        Int32 = 2,
        Int64 = 3,
        Enum = 4,
        Guid = 5,
        Bytes = 6,
        Array = 7
    }

    /// <summary>
    /// This is a 7-bit encoded length: under 128 takes one byte, and 300 takes two, 0xAC 0x02.
    /// </summary>
    public static void WriteLength(Stream stream, int length) => new BinaryWriter(stream).Write7BitEncodedInt(length);
    public static int ReadLength(Stream stream) => new BinaryReader(stream).Read7BitEncodedInt();

    public static void Serialize(object value, Stream stream)
    {
        var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding);
        switch (value)
        {
            case null:
                writer.Write((byte)Tag.Null);
                break;
            case string text:
                writer.Write((byte)Tag.String);
                writer.Write(text);
                break;
            // The enum is sent with its type and assembly name so the receiver rebuilds the same
            // enum. Deserialize throws if it cannot load that type.
            case Enum enumValue:
                var type = enumValue.GetType();
                writer.Write((byte)Tag.Enum);
                writer.Write(type.FullName + "," + type.Assembly.GetName().Name);
                // The value always goes as an Int64, whatever the enum's underlying type.
                writer.Write(Convert.ToInt64(enumValue));
                break;
            case int number:
                writer.Write((byte)Tag.Int32);
                writer.Write(number);
                break;
            case long number:
                writer.Write((byte)Tag.Int64);
                writer.Write(number);
                break;
            case Guid guid:
                writer.Write((byte)Tag.Guid);
                // These are 16 bytes in ToByteArray order, and Deserialize reads exactly 16.
                writer.Write(guid.ToByteArray());
                break;
            case byte[] bytes:
                writer.Write((byte)Tag.Bytes);
                WriteLength(stream, bytes.Length);
                writer.Write(bytes);
                break;
            // Through array covariance a string[] also matches here, and it comes back as
            // object[].
            case object[] items:
                writer.Write((byte)Tag.Array);
                WriteLength(stream, items.Length);
                foreach (var item in items)
                    Serialize(item, stream);
                break;
            default:
                // Any other type, such as bool or double, cannot be sent.
                throw new NotSupportedException($"Values of type {value.GetType()} cannot be sent.");
        }
    }

    public static object Deserialize(Stream stream)
    {
        var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding);
        // The tag byte is read first, and an unknown tag throws InvalidDataException.
        return (Tag)reader.ReadByte() switch
        {
            Tag.Null => null,
            Tag.String => reader.ReadString(),
            Tag.Enum => Enum.ToObject(Type.GetType(reader.ReadString(), true), reader.ReadInt64()),
            Tag.Int32 => reader.ReadInt32(),
            Tag.Int64 => reader.ReadInt64(),
            Tag.Guid => new Guid(reader.ReadBytes(16)),
            Tag.Bytes => reader.ReadBytes(ReadLength(stream)),
            Tag.Array => Enumerable.Range(0, ReadLength(stream)).Select(_ => Deserialize(stream)).ToArray(),
            var tag => throw new InvalidDataException($"Unknown value tag {tag}.")
        };
    }

    public static byte[] SerializeToByteArray(object value)
    {
        using var stream = new MemoryStream();
        Serialize(value, stream);
        return stream.ToArray();
    }

    public static object DeserializeFromByteArray(byte[] bytes) => Deserialize(new MemoryStream(bytes));
}
