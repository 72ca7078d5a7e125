namespace Tellario.Core.Engine;

/// <summary>The rule a file matched, or <see cref="None"/>.</summary>
public sealed record RuleMatch(string Rule)
{
    public static RuleMatch None { get; } = new("");

    public bool IsMatch => Rule.Length > 0;
}
