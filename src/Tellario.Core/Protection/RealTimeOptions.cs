/*
 * Groups intervals, counts and one flag as settings fixed at construction through init accessors,
 * each with a default when left unset; the enum beside it names four kinds of file event.
 */
namespace Tellario.Core.Protection;

public enum FileEventKind { Created, Changed, Moved, Deleted }

public sealed class RealTimeOptions
{
    public TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan StablePoll { get; init; } = TimeSpan.FromMilliseconds(400);
    public int StableAttempts { get; init; } = 10;
    public TimeSpan Tick { get; init; } = TimeSpan.FromMilliseconds(250);
    public int MaxSeen { get; init; } = 5000;
    public int MaxFolderFiles { get; init; } = 5000;
    public TimeSpan RecoveryWindow { get; init; } = TimeSpan.FromSeconds(60);
    public bool IgnoreNoisyFolders { get; init; } = true;
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
