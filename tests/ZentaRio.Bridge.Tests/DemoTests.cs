/*
 * Checks the demo backend, which pairs the real device list with the simulator's scans: the listed
 * network device is scanned by the simulator, and the simulator's own ids are not accepted.
 */
namespace ZentaRio.Bridge.Tests;

/// <summary>--demo: the real device list, the simulator's scans.</summary>
public sealed class DemoTests
{
    [Fact]
    public async Task TheListedNetworkScannerIsPlayedByFakeNet()
    {
        using var real = Naps2Backend.CreateDefault(TextWriter.Null, null);
        // DemoBackend wraps the real backend for listing and a two-sided FakeBackend for scanning,
        // both writing to the session's log.
        var session = new ProtocolSession(backend: log => new DemoBackend(real, new FakeBackend(new FakeOptions(PageDelayMs: 1, Duplex: true), log), log));
        var devices = (await session.AskAsync(1, "list-devices")).GetProperty("data").EnumerateArray().ToList();
        var network = devices.Single(device => device.GetProperty("connection").GetString() == "network").GetProperty("id").GetString();
        Assert.Equal(2, devices.Count);

        var scan = await session.AskAsync(2, "scan", $$"""{"deviceId":"{{network}}","source":"feeder","preset":"batch","color":"color","duplex":true}""");
        Assert.Equal(6, scan.GetProperty("data").GetProperty("pages").GetArrayLength());
        // Under the demo the simulator's own id is unknown, so status answers NO_DEVICE.
        Assert.Equal("NO_DEVICE", (await session.AskAsync(3, "status", """{"deviceId":"fake-net"}""")).GetProperty("error").GetProperty("code").GetString());
    }
}
