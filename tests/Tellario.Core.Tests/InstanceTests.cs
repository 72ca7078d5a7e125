using System.Collections.Concurrent;
using Tellario.Core.UI;

namespace Tellario.Core.Tests;

public sealed class InstanceTests
{
    [Fact]
    public void SecondStartForwardsScanToFirst()
    {
        var name = "Tellario.Test." + Guid.NewGuid().ToString("N");
        var lines = new BlockingCollection<string>();
        using var first = TellarioAppInstance.TryStart(name, lines.Add);
        Assert.NotNull(first);

        Assert.Null(TellarioAppInstance.TryStart(name, _ => { }));
        Assert.True(TellarioAppInstance.Send(name, InstanceMessage.ForScan("/tmp/some file")));
        Assert.True(TellarioAppInstance.Send(name, InstanceMessage.ForShow()));

        Assert.True(lines.TryTake(out var scan, 5000));
        Assert.Equal(new InstanceMessage("SCAN", "/tmp/some file"), InstanceMessage.Parse(scan));
        Assert.True(lines.TryTake(out var show, 5000));
        Assert.Equal(InstanceMessage.Show, show);
    }
}
