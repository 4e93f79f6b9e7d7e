/*
 * Encodes a method call into a stream and rebuilds it on the other side: the declaring type,
 * method name, parameter types, target object and arguments. It also encodes the call's result.
 * Serialize and Deserialize must walk the same field order: names as BinaryWriter strings, then
 * length-prefixed counts and SlimBinaryFormatter byte blocks. Deserialize resolves the type and
 * the exact overload by reflection and returns the pieces in a DeserializedMethod. The response
 * pair agrees on a one-byte flag that chooses between a plain and a Deflate-compressed payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.Agents
{
    /// <summary>
    /// Serializes methods for remote calls.
    /// </summary>
    internal static class RemoteMethodSerializer
    {
        public static void Serialize(MethodBase method, object targetObject, object[] arguments, Stream stream)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // The writer is never disposed, which leaves the caller's stream open for further
            // writes.
            var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding);

            // fully qualify the method name and assembly (DeclaringType.FullName really should include the assembly already)
            writer.Write(method.DeclaringType.FullName + "," + method.DeclaringType.Assembly.GetName().Name);
            writer.Write(method.Name);

            // write types of parameters to disambiguate for different overloads
            var parameters = method.GetParameters().Select(p => p.ParameterType.FullName + "," + p.ParameterType.Assembly.GetName().Name).ToList();
            SlimBinaryFormatter.WriteLength(writer.BaseStream, parameters.Count);
            foreach (var p in parameters)
                writer.Write(p);

            // The target is stored as a length-prefixed byte block, which lets Deserialize pull
            // exactly that many bytes with ReadBytes.
            var serializedTarget = SlimBinaryFormatter.SerializeToByteArray(targetObject);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, serializedTarget.Length);
            writer.Write(serializedTarget);

            if (arguments != null)
            {
                SlimBinaryFormatter.WriteLength(writer.BaseStream, arguments.Length);
                foreach (var argument in arguments)
                {
                    serializedTarget = SlimBinaryFormatter.SerializeToByteArray(argument);
                    SlimBinaryFormatter.WriteLength(writer.BaseStream, serializedTarget.Length);
                    writer.Write(serializedTarget);
                }
            }
            else
            {
                // A null argument array is written as a count of 0, so it comes back as an empty
                // array rather than null.
                SlimBinaryFormatter.WriteLength(writer.BaseStream, 0);
            }
        }
        public static DeserializedMethod Deserialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding);

            // read the fully qualified type and method name
            var methodType = reader.ReadString();
            ForwardCoreAssembly(ref methodType);
            // Passing true makes an unresolvable type name throw instead of returning null.
            var type = Type.GetType(methodType, true);
            var methodName = reader.ReadString();

            // read the disambiguated types of parameters
            var parameters = new Type[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < parameters.Length; i++)
            {
                var typeName = reader.ReadString();
                ForwardCoreAssembly(ref typeName);
                parameters[i] = Type.GetType(typeName, true);
            }

            // Matches the exact parameter types written by Serialize, whether public or not and
            // whether instance or static. If no overload matches, the ArgumentException below is
            // thrown.
            var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, parameters, null);

            if (method == null)
                throw new ArgumentException();

            var lengthPrefixedObject = reader.ReadBytes(SlimBinaryFormatter.ReadLength(reader.BaseStream));
            var targetObject = SlimBinaryFormatter.DeserializeFromByteArray(lengthPrefixedObject);

            // Each argument is read as its own length followed by that many bytes, mirroring the
            // loop in Serialize.
            var arguments = new object[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < arguments.Length; i++)
            {
                var objLength = SlimBinaryFormatter.ReadLength(reader.BaseStream);
                arguments[i] = SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(objLength));
            }

            return new DeserializedMethod(method, targetObject, arguments);
        }

        public static void SerializeResponse(Stream stream, object response)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            using (var tempStream = new TemporaryStream())
            {
                SlimBinaryFormatter.Serialize(response, tempStream);
                tempStream.Position = 0;

                // A payload of up to 4096 bytes goes out uncompressed after flag byte 0, so 3000
                // bytes become 3001 bytes on the wire. A larger payload gets flag 1 and Deflate.
                if (tempStream.Length <= 4096)
                {
                    stream.WriteByte(0);
                    tempStream.CopyTo(stream, 4096);
                }
                else
                {
                    stream.WriteByte(1);
                    // leaveOpen keeps the caller's stream usable afterwards. Disposing the
                    // compressor is what writes the final compressed block.
                    using (var compressingStream = new DeflateStream(stream, CompressionLevel.Fastest, true))
                        tempStream.CopyTo(compressingStream);
                }
            }
        }

        public static object? DeserializeResponse(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Any value other than 0 takes the Deflate path, including the -1 that ReadByte
            // returns at the end of the stream.
            if (stream.ReadByte() == 0)
            {
                return SlimBinaryFormatter.Deserialize(stream);
            }
            else
            {
                using (var decompressingStream = new DeflateStream(stream, CompressionMode.Decompress, true))
                    return SlimBinaryFormatter.Deserialize(decompressingStream);
            }
        }

        private static void ForwardCoreAssembly(ref string typeName)
        {
        }

        /// <summary>
        /// Immutable holder for what Deserialize resolved: the method, the deserialized target, and
        /// the arguments in parameter order.
        /// </summary>
        public sealed class DeserializedMethod
        {
            internal DeserializedMethod(MethodBase method, object targetObject, object[] arguments)
            {
                this.Method = method;
                this.TargetObject = targetObject;
                this.Arguments = arguments;
            }

            public MethodBase Method { get; }
            public object TargetObject { get; }
            public object[] Arguments { get; }
        }
    }
}
