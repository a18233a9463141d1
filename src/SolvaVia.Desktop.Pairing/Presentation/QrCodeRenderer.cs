/*
 * Turns a pairing challenge's QR payload, or any string, into PNG bytes.
 */
using QRCoder;
using SolreVan.TrustedDeviceProtocol.Pairing;

namespace SolvaVia.Desktop.Pairing.Presentation;

public static class QrCodeRenderer
{
    public const int DefaultPixelsPerModule = 10;

    public static byte[] RenderPng(PairingChallenge challenge, int pixelsPerModule = DefaultPixelsPerModule) =>
        RenderPng(challenge.ToQrPayload(), pixelsPerModule);

    public static byte[] RenderPng(string payload, int pixelsPerModule = DefaultPixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M can recover roughly 15% of damaged codewords.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        // Each QR module is drawn as a square pixelsPerModule pixels wide.
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
