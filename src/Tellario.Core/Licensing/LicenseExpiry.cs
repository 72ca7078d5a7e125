using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Tellario.Core.Licensing;

/// <summary>How the service words a server verdict for the alert box.</summary>
internal sealed record VerifyResponse(
    VerifyOutcome Outcome,
    string? Message = null,
    DateTimeOffset? ExpiresAt = null,
    string? Code = null);

/// <summary>Licence expiry dates, which the backend writes in three different shapes in one deployment.</summary>
/// <remarks>
/// <para>A date-only string (<c>yyyy-MM-dd</c>) has no time zone in it, so it is taken to mean the
/// end of that day in UTC: a key bought on 31 December runs out on 31 December, not at the start
/// of that day.</para>
/// </remarks>
public static class LicenseExpiry
{
    /// <summary>Reads the date the backend gave, whichever of the three shapes it is in. <c>null</c> when there is no usable date.</summary>
    public static DateTimeOffset? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        try
        {
            // All digits is a Unix time, and which of the two scales you have to find out.
            if (text.All(char.IsAsciiDigit))
                return FromEpoch(double.Parse(text, CultureInfo.InvariantCulture));

            if (text.Length == 10 && DateOnly.TryParseExact(
                    text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return new DateTimeOffset(day.Year, day.Month, day.Day, 23, 59, 59, TimeSpan.Zero);

            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : null;
        }
        catch (Exception ex)
            when (ex is OverflowException or ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Reads the same field out of JSON. A JSON number is already numeric, so no culture applies.</summary>
    public static DateTimeOffset? Parse(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => Parse(element.GetString()),
        JsonValueKind.Number when element.TryGetDouble(out var number) => SafeEpoch(number),
        _ => null,
    };

    /// <summary>Parses a JSON number, because <see cref="DateTimeOffset.FromUnixTimeSeconds"/> throws instead of returning null.</summary>
    private static DateTimeOffset? SafeEpoch(double number)
    {
        try { return FromEpoch(number); }
        catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>The same Unix time carries seconds or milliseconds; anything above 10^11 is taken as milliseconds.</summary>
    private static DateTimeOffset FromEpoch(double seconds)
        => seconds > 100_000_000_000
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)seconds)
            : DateTimeOffset.FromUnixTimeSeconds((long)seconds);
}
