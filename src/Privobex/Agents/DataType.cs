namespace Privobex.Agents;

/// <summary>
/// First byte of a frame that a remote job posts.
/// </summary>
internal enum DataType : byte
{
    Log = 0,
    Data = 1
}
