using System.Text.Json;
using QRCoder;

namespace CursordroidBridge;

/// <summary>Builds the pairing QR code that the phone app scans.</summary>
internal static class QrHelper
{
    /// <summary>JSON with the bridge's host, port and pairing code, plus the Tailscale name when there is one.</summary>
    public static string BuildPairingPayload(PairInfo pair)
    {
        var payload = new Dictionary<string, object?>
        {
            ["host"] = pair.host,
            ["port"] = AppPaths.BridgePort,
            ["code"] = pair.code,
        };
        if (!string.IsNullOrWhiteSpace(pair.tailscaleHostname))
            payload["tailscaleHostname"] = pair.tailscaleHostname;
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>Null when the code can't be drawn; the caller then keeps its placeholder.</summary>
    public static Image? CreatePairingQr(string payload, int pixelsPerModule)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            using var code = new QRCode(data);
            return code.GetGraphic(pixelsPerModule);
        }
        catch
        {
            return null;
        }
    }
}
