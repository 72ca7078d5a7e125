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

/// <summary>
/// Keeps Tellario to one running copy per user. The first copy owns a named mutex and listens on a named pipe of the
/// same name; a later copy sends its request there as one line and exits.
/// </summary>
public sealed class TellarioAppInstance : IDisposable
{
	private readonly Mutex _owner;
	private readonly string _name;
	private readonly Action<string> _onLine;
	private readonly CancellationTokenSource _stop = new();
	private readonly Task _loop;

	private TellarioAppInstance(Mutex owner, string name, Action<string> onLine)
	{
		_owner = owner;
		_name = name;
		_onLine = onLine;
		_loop = Task.Run(ListenAsync);
	}

	public static string DefaultName => "Tellario.Instance." + Environment.UserName;

	/// <summary>The first instance, listening for lines; null when another instance already owns the name.</summary>
	public static TellarioAppInstance? TryStart(string name, Action<string> onLine)
	{
		var owner = new Mutex(false, name, out var createdNew);
		if (!createdNew)
		{
			owner.Dispose();
			return null;
		}

		return new TellarioAppInstance(owner, name, onLine);
	}

	/// <summary>Hands one line to the running instance; false when none answered within the timeout.</summary>
	public static bool Send(string name, string line, int timeoutMs = 2000)
	{
		try
		{
			using var client = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
			client.Connect(timeoutMs);
			using var writer = new StreamWriter(client);
			writer.WriteLine(line);
			writer.Flush();
			return true;
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	private async Task ListenAsync()
	{
		NamedPipeServerStream? server = null;
		while (!_stop.IsCancellationRequested)
		{
			NamedPipeServerStream? connected = null;
			try
			{
				server ??= CreateServer();
				await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
				// The next server is up before this one closes, so the name never stops listening (on Unix a client
				// queued on a closing socket would be dropped).
				connected = server;
				server = null;
				server = CreateServer();
				using var reader = new StreamReader(connected);
				while (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line)
				{
					_onLine(line);
				}
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// A client that broke off, or a pipe that could not be opened this time: listen again shortly.
				if (connected is null)
				{
					server?.Dispose();
					server = null;
				}
				await Task.Delay(200).ConfigureAwait(false);
			}
			finally
			{
				connected?.Dispose();
			}
		}

		server?.Dispose();
	}

	private NamedPipeServerStream CreateServer()
	{
		return new NamedPipeServerStream(_name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
			PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
	}

	public void Dispose()
	{
		if (_stop.IsCancellationRequested)
		{
			return;
		}

		_stop.Cancel();
		try
		{
			_loop.Wait(2000);
		}
		catch (AggregateException)
		{
			// The loop ended with its own error; the instance is being closed anyway.
		}

		_stop.Dispose();
		_owner.Dispose();
	}
}
