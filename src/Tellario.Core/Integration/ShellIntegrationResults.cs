namespace Tellario.Core.Integration;

/// <summary>What <see cref="ShellIntegration.UnregisterContextMenu"/> managed to remove.</summary>
public sealed record UnregisterResult(
    IReadOnlyList<string> Removed,
    /// <summary>Where something was there but could not be removed.</summary>
    IReadOnlyList<string> Failed);

/// <summary>Which Explorer menu entries are switched on, per user and machine-wide.</summary>
public sealed record ContextMenuState(bool User, bool Machine)
{
    public bool Any => User || Machine;
}
