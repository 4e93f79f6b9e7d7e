namespace Privobex.Diagnostics;

/// <summary>
/// Receives logged messages.
/// </summary>
public interface ILogSink
{
    /// <summary>
    /// Logs a message.
    /// </summary>
    void Log(IMessage message);
}
