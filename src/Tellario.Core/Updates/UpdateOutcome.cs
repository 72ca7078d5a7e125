/*
 * Six outcomes an update attempt can report; Locked is the zero default.
 */
namespace Tellario.Core.Updates;

public enum UpdateOutcome
{
    Locked,
    Backoff,
    Error,
    Updated,
    Current,
    Available
}
