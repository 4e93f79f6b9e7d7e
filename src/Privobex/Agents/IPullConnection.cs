namespace Privobex.Agents;

/// <summary>
/// The connection a pull agent dialled in with.
/// </summary>
public interface IPullConnection
{
}
