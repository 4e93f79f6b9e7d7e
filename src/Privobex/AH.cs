using System;

namespace Privobex;

/// <summary>
/// Array helpers that compare byte arrays by content.
/// </summary>
internal static class AH
{
    /// <summary>
    /// Returns whether two arrays hold the same bytes.
    /// </summary>
    public static bool Equals(byte[] array1, byte[] array2) => array1.AsSpan().SequenceEqual(array2);

    /// <summary>
    /// Returns a hash code of the array's bytes.
    /// </summary>
    public static int GetHashCode(byte[] array)
    {
        var hash = new HashCode();
        hash.AddBytes(array);
        return hash.ToHashCode();
    }
}
