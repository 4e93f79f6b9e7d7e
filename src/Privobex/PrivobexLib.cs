using System.Text;
using System.Threading.Tasks;

namespace Privobex;

/// <summary>
/// Values shared across the library.
/// </summary>
internal static class PrivobexLib
{
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static readonly UTF8Encoding UTF8Encoding = new(false);

    /// <summary>
    /// Gets a task that has already completed.
    /// </summary>
    public static Task NullTask => Task.CompletedTask;
}
