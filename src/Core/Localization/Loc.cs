/*
 * Holds every embedded string catalogue in memory, keyed by language, and answers key lookups for
 * the current language through the indexer. The private constructor runs LoadEmbedded once, when
 * Instance is first touched, merging all JSON files of each language and choosing the "en"
 * catalogue as fallback. SetLanguage swaps the current catalogue, sets the thread cultures and
 * raises change notifications, so TExtension bindings on the indexer re-read their text.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Avalonia.Markup.Xaml;
using Avalonia.Markup;
using Avalonia.Styling;

namespace ZalvoVo.Desktop.Core.Localization;

/// <summary>
/// Runtime string table. Catalogues are per-language JSON files embedded in the assembly.
/// Missing keys fall back to English then show the key itself, so nothing renders blank.
/// Call <see cref="SetLanguage"/> to re-bind every visible string.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance; its construction loads every catalogue, so the first access pays the
    /// parsing cost.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Codes are either language-region or bare language; lookups accept both because SetLanguage
    /// and HasTranslations also try the part before the hyphen.
    /// </summary>
    public static readonly (string Code, string Native, string English)[] Supported =
    {
        ("en-GB", "English (UK)", "English (UK)"),
        ("cy-GB", "Cymraeg", "Welsh"),
        ("pl-PL", "Polski", "Polish"),
        ("ur-PK", "اردو", "Urdu"),
        ("pa-IN", "ਪੰਜਾਬੀ", "Punjabi"),
        ("ro-RO", "Română", "Romanian"),
        ("ar", "العربية", "Arabic"),
        ("es-ES", "Español", "Spanish"),
        ("fr-FR", "Français", "French"),
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Language { get; private set; } = "en-GB";

    /// <summary>
    /// True only for Arabic or Urdu codes that also have a catalogue, so an untranslated RTL choice
    /// still renders English left-to-right.
    /// </summary>
    public bool IsRightToLeft =>
        (Language.StartsWith("ar") || Language.StartsWith("ur"))
        && HasTranslations(Language);

    /// <summary>
    /// Outer keys ignore case, so a "PL" resource folder still matches "pl"; inner dictionaries
    /// compare keys ordinally.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _byLang =
        new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallback = new();

    private Loc() => LoadEmbedded();

    /// <summary>
    /// Lookup order: current catalogue, then English, then the key itself; a key missing
    /// everywhere, e.g. "auth.x", renders as "auth.x".
    /// </summary>
    public string this[string key] =>
        _current.TryGetValue(key, out var v) ? v
            : _fallback.TryGetValue(key, out var en) ? en
                : key;

    /// <summary>Convenience: <c>Loc.T("key")</c> from code-behind and view models.</summary>
    public static string T(string key) => Instance[key];

    /// <summary>Format a catalogue string with arguments (`{0}` placeholders).</summary>
    public static string T(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Instance[key], args);

    /// <summary>
    /// Example: "ur-PK" is true if either an "ur" or an "ur-PK" catalogue was loaded.
    /// </summary>
    public bool HasTranslations(string code) =>
        _byLang.ContainsKey(Short(code)) || _byLang.ContainsKey(code);

    public void SetLanguage(string code)
    {
        Language = code;
        // Exact code first, then the bare language, then English; e.g. "pl-PL" picks the "pl"
        // catalogue.
        _current = _byLang.TryGetValue(code, out var b) ? b
            : _byLang.TryGetValue(Short(code), out var s) ? s
                : _fallback;
        try
        {
            // Setting the cultures before notifying means formatting through T(key, args) already
            // uses the new culture when listeners re-read.
            var culture = new CultureInfo(code);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch
        {
            // Unknown culture string — keep the thread culture.
        }
        // Indexer bindings are refreshed by an indexer change notification; both common names are
        // raised so every binding re-reads.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRightToLeft)));
    }

    /// <summary>
    /// "pl-PL" gives "pl"; a code without a hyphen, such as "ar", is returned whole.
    /// </summary>
    private static string Short(string code) => code.Split('-')[0];

    /// <summary>
    /// Applied to every value at load; the ordinal replace matches only these two exact spellings,
    /// so other casings pass through unchanged.
    /// </summary>
    private static string Rebrand(string v) =>
        v.Replace("ZalvoVo", "Re:Link Hub", StringComparison.Ordinal)
         .Replace("zalvovo", "Re:Link Hub", StringComparison.Ordinal);

    private void LoadEmbedded()
    {
        // Embedded resources named strings/<lang>/<file>.json; files of the same language merge.
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            var normalized = name.Replace('\\', '/');
            if (!normalized.StartsWith("strings/", StringComparison.OrdinalIgnoreCase) || !normalized.EndsWith(".json"))
                continue;
            // "strings/pl/auth.json" splits into three parts and yields language "pl".
            var parts = normalized.Split('/');
            if (parts.Length < 3)
                continue;
            var lang = parts[1];
            using var s = asm.GetManifestResourceStream(name)!;
            try
            {
                // Parsing completes before merging, so a malformed file adds nothing while other
                // files of that language still load.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
                if (!_byLang.TryGetValue(lang, out var acc))
                    _byLang[lang] = acc = new Dictionary<string, string>(StringComparer.Ordinal);
                // Duplicate keys across files of one language: the file enumerated last wins.
                foreach (var (k, v) in dict)
                    acc[k] = Rebrand(v);
            }
            catch (JsonException e)
            {
                Log.Error("bad string file " + normalized, e);
            }
        }
        // With no "en" catalogue the fallback is empty and missing keys show as the keys
        // themselves.
        _fallback = _byLang.TryGetValue("en", out var en) ? en : new();
        _current = _fallback;
    }
}

/// <summary>XAML: <c>Text="{loc:T auth.forgot.send}"</c></summary>
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>
    /// A one-way binding to the indexer path "[key]", so the text updates whenever SetLanguage
    /// raises its indexer notifications.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Avalonia.Data.Binding
        {
            Source = Loc.Instance,
            Path = "[" + Key + "]",
            Mode = Avalonia.Data.BindingMode.OneWay,
        };
}
