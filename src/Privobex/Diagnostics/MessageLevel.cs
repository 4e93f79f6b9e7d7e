namespace Privobex.Diagnostics;

/// <summary>
/// Severity of a logged message.
/// </summary>
public enum MessageLevel : byte
{
    Debug = 0,
    Information = 1,
    Warning = 2,
    Error = 3
}
