using System.IO;

namespace Privobex.IO;

/// <summary>
/// A read/write/seek stream that holds its data until it is disposed.
/// </summary>
internal sealed class TemporaryStream : MemoryStream
{
}
