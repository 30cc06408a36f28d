/*
 * Checks that the pairing payload carries the code, host, port and Tailscale name, and that it
 * renders to a non-empty image. It then checks that a null Tailscale name drops that key.
 */
using System.Text.Json;
using Xunit;

namespace CursordroidBridge.Tests;

public class QrHelperTests
{
    [Fact]
    public void Pairing_qr_carries_host_port_code_and_tailscale_name_when_known()
    {
        var pair = new PairInfo { code = "483920", host = "desk-pc", tailscaleHostname = "desk" };

        var payload = JsonDocument.Parse(QrHelper.BuildPairingPayload(pair)).RootElement;
        using var image = QrHelper.CreatePairingQr(QrHelper.BuildPairingPayload(pair), 3);

        Assert.Equal("483920", payload.GetProperty("code").GetString());
        Assert.Equal("desk-pc", payload.GetProperty("host").GetString());
        Assert.Equal(AppPaths.BridgePort, payload.GetProperty("port").GetInt32());
        Assert.Equal("desk", payload.GetProperty("tailscaleHostname").GetString());
        Assert.NotNull(image);
        Assert.True(image!.Width > 0);

        // Null fails the IsNullOrWhiteSpace check, so the key is left out rather than written as
        // null.
        pair.tailscaleHostname = null;
        Assert.False(JsonDocument.Parse(QrHelper.BuildPairingPayload(pair)).RootElement.TryGetProperty("tailscaleHostname", out _));
    }
}
