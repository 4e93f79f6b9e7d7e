namespace Privobex.Diagnostics;

/// <summary>
/// A logged message.
/// </summary>
public interface IMessage
{
    /// <summary>
    /// Gets the severity of the message.
    /// </summary>
    MessageLevel Level { get; }
    /// <summary>
    /// Gets the text of the message.
    /// </summary>
    string Message { get; }
}
