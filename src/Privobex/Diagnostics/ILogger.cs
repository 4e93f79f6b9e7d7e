namespace Privobex.Diagnostics;

/// <summary>
/// Writes log messages.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Logs a message at the given level.
    /// </summary>
    void Log(MessageLevel logLevel, string message);
}
