namespace ZalvoVo.Desktop.Features.Children.Record.Sections.Photos;

/// <summary>Reads what kind of picture a file holds, for the name and file type it is saved under.</summary>
internal static class PhotoCodec
{
    /// <summary>The extension and the string key of the file type, from the file's first bytes; JPEG otherwise.</summary>
    public static (string Ext, string FilterKey) Sniff(byte[] bytes)
    {
        bool Starts(params byte[] magic) => bytes.Length >= magic.Length && magic.Select((b, i) => bytes[i] == b).All(x => x);
        if (Starts(0x89, (byte)'P', (byte)'N', (byte)'G')) return ("png", "child-sec-photos.file.png");
        if (Starts((byte)'G', (byte)'I', (byte)'F', (byte)'8')) return ("gif", "child-sec-photos.file.gif");
        if (bytes.Length >= 12 && Starts((byte)'R', (byte)'I', (byte)'F', (byte)'F')
            && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P') return ("webp", "child-sec-photos.file.webp");
        return ("jpg", "child-sec-photos.file.jpeg");
    }
}
