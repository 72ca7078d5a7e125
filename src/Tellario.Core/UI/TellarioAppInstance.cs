using System.IO.Pipes;

namespace Tellario.Core.UI;

public sealed record InstanceMessage(string Command, string Argument)
{
	public const string Show = "SHOW";
	public const string Scan = "SCAN";

	public static string ForScan(string path)
	{
		return Scan + "\t" + path;
	}

	public static string ForShow()
	{
		return Show;
	}

	public static InstanceMessage? Parse(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
		{
			return null;
		}

		var parts = line.Split('\t', 2);
		var command = parts[0].Trim().ToUpperInvariant();
		var argument = parts.Length > 1 ? parts[1].Trim() : "";

		return command switch
		{
			Show => new InstanceMessage(Show, ""),
			Scan when argument.Length > 0 => new InstanceMessage(Scan, argument),
			_ => null,
		};
	}
}
