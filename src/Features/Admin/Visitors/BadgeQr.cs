using System;
using System.IO;
using Avalonia.Media.Imaging;
using QRCoder;

namespace ZalvoVo.Desktop.Features.Admin.Visitors;

/// <summary>
/// Renders a badge code as a QR for the printout.
/// </summary>
internal static class BadgeQr
{
    /// <summary>PNG bytes for the code, on white with a quiet zone; null when rendering fails.</summary>
    public static byte[]? Png(string code, int pixelsPerModule = 12)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            // Level M error correction lets a scanner recover roughly 15% damaged codewords, which
            // keeps the QR grid smaller than level Q or H would.
            using var data = generator.CreateQrCode(code, QRCodeGenerator.ECCLevel.M);
            var qr = new PngByteQRCode(data);
            return qr.GetGraphic(pixelsPerModule, drawQuietZones: true);
        }
        catch (Exception ex)
        {
            // A render failure is logged and turned into null, so every caller must handle a
            // missing image.
            Core.Log.Error("admin-visitors: could not render a badge QR", ex);
            return null;
        }
    }

    /// <summary>The same QR as a decoded bitmap, for previews and print layout.</summary>
    public static Bitmap? Render(string code)
    {
        var png = Png(code);
        if (png is null)
        {
            return null;
        }
        // The bitmap is decoded from the same PNG bytes, so the preview matches the printout.
        using var ms = new MemoryStream(png);
        return new Bitmap(ms);
    }
}
