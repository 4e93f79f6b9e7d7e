using System;

namespace Privobex.Diagnostics;

/// <summary>
/// A message that was logged.
/// </summary>
public sealed class LogMessageEventArgs : EventArgs, IMessage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LogMessageEventArgs"/> class.
    /// </summary>
    public LogMessageEventArgs(MessageLevel level, string message)
    {
        this.Level = level;
        this.Message = message;
    }

    /// <summary>
    /// Gets the severity of the message.
    /// </summary>
    public MessageLevel Level { get; }
    /// <summary>
    /// Gets the text of the message.
    /// </summary>
    public string Message { get; }
}
