/*
 * Tests VpnEngine's behaviour when no OpenConnect program is present and no tunnel is up, checking
 * the exceptions, the State value and the StateChanged events.
 */
using System.IO;
using Xunit;

namespace AnyConnectAssistant.Tests;

public class VpnEngineTests
{
    [Fact]
    public async Task ConnectWithoutOpenConnectThrowsAndStaysDisconnected()
    {
        var vpn = new VpnEngine();
        var states = new List<VpnState>();
        vpn.StateChanged += (state, _) => states.Add(state);

        // This test relies on OpenConnect not being installed on the test machine.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => vpn.ConnectAsync("node.vpn-provider.example", "user", "secret"));

        Assert.Equal("尚未安装 OpenConnect 连接组件。当前测试版需要先安装 OpenConnect Windows 命令行程序。", ex.Message);
        Assert.Equal(VpnState.Disconnected, vpn.State);
        // A failed connect must not raise any StateChanged event.
        Assert.Empty(states);
    }

    [Fact]
    public async Task DisconnectWithoutTunnelReportsDisconnectedInDiagnostics()
    {
        var vpn = new VpnEngine();
        var changes = new List<(VpnState, string)>();
        vpn.StateChanged += (state, detail) => changes.Add((state, detail));

        await vpn.DisconnectAsync();

        // Even with no tunnel, disconnecting raises exactly one Disconnected event.
        Assert.Equal([(VpnState.Disconnected, "已断开连接。")], changes);
        Assert.Contains("State: Disconnected", vpn.DiagnosticSummary);
    }
}
