using Tellario.Core.Quarantine;
using Tellario.Core.Services;

namespace Tellario.Core.Integration;

/// <summary>What a single elevated operation did, for the child process to report back.</summary>
public sealed record OperationResult(bool Success, string Message);

/// <summary>
/// Runs the operation that was asked for from the command line, with whatever rights the
/// process it was handed to has. The outcome goes back as an <see cref="OperationResult"/>,
/// so the non-elevated side can say what happened in a box.
/// </summary>
public static class ElevatedOperations
{
    public static OperationResult Run(TellarioCore core, AppArguments args,
        Func<bool>? isAdministrator = null)
    {
        isAdministrator ??= Elevation.IsAdmin;
        try
        {
            switch (args.Operation)
            {
                case AppOperation.RestoreQuarantined:
                {
                    var entry = core.Quarantine.Get(args.OperationArgument);
                    var restoredTo = core.Quarantine.Restore(args.OperationArgument);
                    TryRecord(core, entry, "restored");
                    return new OperationResult(true, $"Restored to {restoredTo}");
                }

                case AppOperation.DeleteQuarantined:
                {
                    var entry = core.Quarantine.Get(args.OperationArgument);
                    core.Quarantine.Delete(args.OperationArgument);
                    TryRecord(core, entry, "deleted");
                    return new OperationResult(true, "The file was deleted.");
                }

                case AppOperation.RegisterMenuAllUsers:
                    if (!isAdministrator())
                        return new OperationResult(false, "Administrator rights are required.");
                    return core.Shell.RegisterContextMenu(machineWide: true)
                        ? new OperationResult(true, "The Explorer menu is now on for all users.")
                        : new OperationResult(false, "Could not write to the machine-wide registry.");

                case AppOperation.UnregisterMenuAllUsers:
                    if (!isAdministrator())
                        return new OperationResult(false, "Administrator rights are required.");
                    var removed = core.Shell.UnregisterContextMenu(machineWide: true);
                    return removed.Failed.Count == 0
                        ? new OperationResult(true, "The Explorer menu was removed for all users.")
                        : new OperationResult(false,
                            $"{removed.Failed.Count} entr{(removed.Failed.Count == 1 ? "y" : "ies")} could not be removed.");

                default:
                    return new OperationResult(false, "Nothing to do.");
            }
        }
        catch (NeedsElevationException)
        {
            return new OperationResult(false, "Administrator rights are still needed for this file.");
        }
        catch (QuarantineException ex)
        {
            return new OperationResult(false, ex.Message);
        }
    }

    private static void TryRecord(TellarioCore core, QuarantineEntry entry, string action)
    {
        try
        {
            core.History.AddQuarantineAction(entry, action, "user (administrator)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The privileged work has already been done; a history entry that cannot be
            // written does not undo it.
        }
    }
}
