namespace Tellario.Core.Integration;

public static class Elevation
{
    /// <summary>Whether this process runs with administrator (Windows) or root rights.</summary>
    public static bool IsAdmin() => Environment.IsPrivilegedProcess;
}
