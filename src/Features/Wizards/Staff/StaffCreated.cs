using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using QRCoder;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Platform;
using ZalvoVo.Desktop.Models;

namespace ZalvoVo.Desktop.Features.Wizards.Staff;

/// <summary><c>staff.create</c> reply: the new account, its badge code and the badge's verify link.</summary>
public sealed class StaffCreatedResponse
{
    public string? UserId { get; set; }
    public string? BadgeCode { get; set; }
    public string? VerifyUrl { get; set; }
}

/// <summary>The member just created, as the done screen shows them.</summary>
public sealed record StaffCreated(
    string UserId, string BadgeCode, string VerifyUrl, string Name, string Email, string? JobTitle,
    HubBrand Brand, HubLocation? Location, Dictionary<string, Dictionary<string, bool>> Schedule)
{
    /// <summary>The badge code as printed under the QR: its first eight characters, upper-cased.</summary>
    public string ShortCode => (BadgeCode.Length > 8 ? BadgeCode[..8] : BadgeCode).ToUpperInvariant();

    /// <summary>The member as the people pages know them, for opening their profile.</summary>
    public HubPerson ToPerson() => new()
    {
        UserId = UserId,
        Name = Name,
        FullName = Name,
        Email = Email,
        JobTitle = JobTitle,
        Roles = ["staff"],
        BrandId = Brand.Id,
        LocationId = Location?.Id,
        BadgeCode = BadgeCode,
        Schedule = JsonSerializer.SerializeToElement(Schedule),
    };
}

/// <summary><c>admin-config</c> list reply of the allowed staff domains.</summary>
public sealed class StaffDomainsResponse
{
    public List<StaffDomain>? Items { get; set; }
}

public sealed class StaffDomain
{
    public string? Domain { get; set; }
}

/// <summary>One <c>system_settings</c> row.</summary>
public sealed class StaffSettingRow
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("value")] public JsonElement? Value { get; set; }
}

/// <summary>The badge's QR and what can be done with it: show, copy, save, print.</summary>
public static class StaffBadge
{
    /// <summary>The QR of <paramref name="text"/> as PNG; null when it cannot be drawn.</summary>
    public static byte[]? QrPng(string text, int pixelsPerModule)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
        }
        catch (Exception ex)
        {
            Log.Warn("wizard-staff: QR failed: " + ex.Message);
            return null;
        }
    }

    public static Bitmap? ToBitmap(byte[]? png)
    {
        if (png is not { Length: > 0 }) return null;
        using var s = new MemoryStream(png);
        return new Bitmap(s);
    }

    /// <summary>Puts <paramref name="text"/> on the clipboard; false when there is none.</summary>
    public static async Task<bool> CopyAsync(string text)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window?.Clipboard is not { } clipboard) return false;
        try
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("wizard-staff: copy failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>The suggested file name: the prefix, the member's name and the extension.</summary>
    public static string FileName(StaffCreated c, string extension)
    {
        var slug = new string(c.Name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return $"eltador-badge-{(slug.Length > 0 ? slug : c.ShortCode.ToLowerInvariant())}.{extension}";
    }

    /// <summary>Writes a printable page of the badge and opens it in the browser.</summary>
    public static bool OpenPrintPage(StaffCreated c, byte[] png, out string path)
    {
        path = Path.Combine(AppPaths.CacheDir, FileName(c, "html"));
        var html = new StringBuilder()
            .Append("<!doctype html><meta charset=\"utf-8\"><title>").Append(Esc(c.Name)).Append("</title>")
            .Append("<body style=\"font-family:sans-serif;text-align:center;margin-top:40px\">")
            .Append("<h1>").Append(Esc(c.Name)).Append("</h1>")
            .Append("<p>").Append(Esc(c.Brand.Name)).Append("</p>")
            .Append("<img alt=\"\" src=\"data:image/png;base64,").Append(Convert.ToBase64String(png)).Append("\" style=\"width:320px\">")
            .Append("<p style=\"font-family:monospace;font-size:20px\">").Append(Esc(c.ShortCode)).Append("</p>")
            .Append("<script>window.print()</script></body>");
        try
        {
            Directory.CreateDirectory(AppPaths.CacheDir);
            File.WriteAllText(path, html.ToString());
        }
        catch (Exception ex)
        {
            Log.Warn("wizard-staff: print page failed: " + ex.GetType().Name);
            return false;
        }
        return Browser.TryOpen(new Uri(path).AbsoluteUri);
    }

    private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);
}

/// <summary>Sample answers for the designer.</summary>
internal static class StaffWizardDesignData
{
    public static void Apply(AddStaffViewModel vm)
    {
        var brand = new HubBrand { Id = "d-b1", Name = "Little Acorns", BackgroundColour = "#3F8686" };
        vm.DesignSet([brand], [new HubLocation { Id = "d-l1", BrandId = "d-b1", Name = "Oak Lane" }], ["littleacorns.example"]);
        vm.Name = "Priya Shah";
        vm.Email = "priya.shah@littleacorns.example";
        vm.DesignGo(AddStaffViewModel.EmailStep);
    }
}
