using System;

namespace Privobex.Agents;

/// <summary>
/// Identifies a unique endpoint for a hosted pull agent.
/// </summary>
public sealed class PullAgentHostIdentifier : IEquatable<PullAgentHostIdentifier>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PullAgentHostIdentifier"/> class.
    /// </summary>
    /// <param name="uniqueKey">Unique agent key.</param>
    public PullAgentHostIdentifier(byte[] uniqueKey) 
        => this.UniqueKey = uniqueKey ?? throw new ArgumentNullException(nameof(uniqueKey));
    /// <summary>
    /// Gets the unique agent key.
    /// </summary>
    public byte[] UniqueKey { get; }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="other">Other identifier.</param>
    /// <returns>True if equal; otherwise false.</returns>
    public bool Equals(PullAgentHostIdentifier other)
    {
        // Equality compares key contents through AH rather than array references, so two
        // identifiers built from equal bytes match as dictionary keys.
        if (ReferenceEquals(this, other))
            return true;
        if (other is null)
            return false;
        return AH.Equals(this.UniqueKey, other.UniqueKey);
    }
    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">Other identifier.</param>
    /// <returns>True if equal; otherwise false.</returns>
    public override bool Equals(object? obj) => obj is PullAgentHostIdentifier o && this.Equals(o);
    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
    public override int GetHashCode() => AH.GetHashCode(this.UniqueKey);
}
