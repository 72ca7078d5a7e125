/*
 * Exceptions for quarantine failures. NeedsElevationException derives from QuarantineException, so
 * a handler for the base type also catches it unless the subtype is caught first.
 */
namespace Tellario.Core.Quarantine;

public class QuarantineException : Exception
{
    public QuarantineException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class NeedsElevationException : QuarantineException
{
    public NeedsElevationException(string message, Exception? inner = null) : base(message, inner) { }
}
