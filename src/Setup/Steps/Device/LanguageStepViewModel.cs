using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Localization;

namespace ZalvoVo.Desktop.Setup.Steps.Device;

/// <summary>Step 1: pick the app language. Every shipped language is chooseable — one
/// that isn't translated yet shows in English and says so on the spot. Switching later
/// from the toolbar is the same backend: every screen watches Loc.</summary>
[SetupStep("language", Phase = SetupPhase.Device, Order = 1)]
public sealed partial class LanguageStepViewModel : DeviceStepBase
{
    public override string TitleKey => "setup-device.language.rail";
    public override string IconKind => "Translate";

    /// <summary>Every supported language, as rows. Built once — the language never
    /// changes the list, so state lives on the row (<see cref="LanguageOption.IsCurrent"/>)
    /// rather than the items being re-created.</summary>
    private readonly List<LanguageOption> _all;

    public ObservableCollection<LanguageOption> Visible { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearSearchCommand))]
    private string _query = "";

    [ObservableProperty] private LanguageOption _selected;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowComingSoon), nameof(ShowReady), nameof(ShowRtlNote),
        nameof(ShowSuggestion), nameof(ComingSoonBody), nameof(ReadyBody), nameof(RtlBody))]
    private LanguageOption _current;

    /// <summary>The language the OS reported, when it's one we ship.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSuggestion), nameof(SuggestionText), nameof(SuggestionButton))]
    private LanguageOption _suggestion;

    public bool ShowComingSoon => !Current.IsTranslated;
    public bool ShowReady => Current.IsTranslated;
    public bool ShowRtlNote => Current.IsRightToLeft;
    /// <summary>
    /// The OS language is never suggested when it is already current or when its code starts with
    /// "en".
    /// </summary>
    public bool ShowSuggestion => Suggestion is not null
                               && Suggestion.Code != Current.Code
                               && !Suggestion.Code.StartsWith("en", System.StringComparison.OrdinalIgnoreCase);
    public bool NoMatches => Visible.Count == 0;
    public bool HasQuery => !string.IsNullOrWhiteSpace(Query);

    public string ComingSoonBody => Loc.T("setup-device.language.coming_soon_body", Current.Native);
    public string ReadyBody => Loc.T("setup-device.language.ready_body", Current.Native);
    public string RtlBody => Loc.T("setup-device.language.rtl_body", Current.Native);
    public string SuggestionText => Suggestion is null
        ? "" : Loc.T("setup-device.language.suggest", Suggestion.Native);
    public string SuggestionButton => Suggestion is null
        ? "" : Loc.T("setup-device.language.suggest_use", Suggestion.Native);
    public string NoMatchesText => Loc.T("setup-device.language.no_matches", Query.Trim());
    public string CountText => Loc.T("setup-device.language.count",
        _all.Count(o => o.IsTranslated), _all.Count);

    public LanguageStepViewModel()
    {
        _all = Loc.Supported
            .Select(s => new LanguageOption(s.Item1, s.Item2, s.Item3))
            .ToList();

        _current = Find(Loc.Instance.Language)
                ?? Find(Svc.Settings?.Language)
                ?? _all[0];

        _suggestion = FindOsLanguage();
        Refilter();
    }

    public override Task OnEnterAsync()
    {
        // Back here: resync the selection with whatever is actually applied.
        var applied = Find(Loc.Instance.Language);
        // Compared by code, so an equal language does not re-raise every note and suggestion
        // change.
        if (applied is not null && applied.Code != Current.Code)
            Current = applied;
        Refilter();
        return Task.CompletedTask;
    }

    public override Task<bool> OnLeavingAsync()
    {
        // Saves again on the way out, so the stored language matches Current even if nothing was
        // clicked on this step. Leaving is never refused.
        var code = Current.Code;
        UpdateSettings(x => x.Language = code);
        SaveSettings();
        return Task.FromResult(true);
    }

    partial void OnQueryChanged(string value) => Refilter();

    /// <summary>
    /// Setting Selected to the row that is already current is a no-op here, which is why Refilter,
    /// Choose and UseSuggestion can re-point the selection without applying the language a second
    /// time. A null selection (row filtered out) is ignored too.
    /// </summary>
    partial void OnSelectedChanged(LanguageOption value)
    {
        if (value is null || value.Code == Current.Code) return;
        Apply(value);
    }

    [RelayCommand]
    private void UseSuggestion()
    {
        if (Suggestion is null) return;
        // Clearing the query first refills Visible with every row, so the suggested row is there
        // to be selected once Apply has made it current.
        Query = "";
        Apply(Suggestion);
        Selected = Visible.FirstOrDefault(o => o.Code == Current.Code);
    }

    [RelayCommand(CanExecute = nameof(HasQuery))]
    private void ClearSearch() => Query = "";

    [RelayCommand]
    private void PickFirstMatch()
    {
        var first = Visible.FirstOrDefault();
        if (first is not null) Selected = first;
    }

    /// <summary>From clicking a card.</summary>
    public void Choose(string code)
    {
        var option = Find(code);
        if (option is null) return;

        Apply(option);

        // Re-point the list at the committed row.
        Selected = Visible.FirstOrDefault(o => o.Code == option.Code);
    }

    /// <summary>Switches the running UI AND records it as the chosen language. Writes only
    /// the language field of the current settings.</summary>
    private void Apply(LanguageOption option)
    {
        // The running UI switches first, then the choice is saved. Current and the row flags
        // follow, so every row's IsCurrent agrees with it, including rows the search hides.
        Loc.Instance.SetLanguage(option.Code);

        UpdateSettings(x => x.Language = option.Code);
        SaveSettings();

        Current = option;
        foreach (var o in _all) o.IsCurrent = o.Code == option.Code;
    }

    private void Refilter()
    {
        var q = (Query ?? "").Trim();

        List<LanguageOption> matches = q.Length == 0
            ? _all
            : _all.Where(o => o.Native.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)
                           || o.English.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                           || o.Code.StartsWith(q, System.StringComparison.OrdinalIgnoreCase))
                  .ToList();

        // Reassigning Visible would re-point every ItemsSource bound to it; refilling the
        // one collection keeps the bindings attached.
        Visible.Clear();
        foreach (var o in matches) Visible.Add(o);

        // IsCurrent is rebuilt on every row, not just the visible ones, so a row that reappears
        // after a search already shows the right state.
        foreach (var o in _all) o.IsCurrent = o.Code == Current.Code;

        // Re-point the selection at the current row in the new list.
        Selected = Visible.FirstOrDefault(o => o.Code == Current.Code);

        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(NoMatchesText));
        OnPropertyChanged(nameof(HasQuery));
    }

    protected override void OnLanguageChanged()
    {
        // Re-announce every row in the new language.
        foreach (var o in _all) o.Refresh();
        OnPropertyChanged(nameof(ComingSoonBody));
        OnPropertyChanged(nameof(ReadyBody));
        OnPropertyChanged(nameof(RtlBody));
        OnPropertyChanged(nameof(SuggestionText));
        OnPropertyChanged(nameof(SuggestionButton));
        OnPropertyChanged(nameof(NoMatchesText));
        OnPropertyChanged(nameof(CountText));
    }

    /// <summary>Exact code first ("pt-BR"), then the base language ("pt") — the OS's
    /// regional tag and our own chooser codes don't always agree, and a machine set to
    /// "de-DE" should still land on German rather than the silent default.</summary>
    private LanguageOption Find(string code)
    {
        // Null, empty or blank codes find nothing, so callers fall through to their next choice.
        if (string.IsNullOrWhiteSpace(code)) return null;
        return _all.FirstOrDefault(o => string.Equals(o.Code, code, System.StringComparison.OrdinalIgnoreCase))
            ?? _all.FirstOrDefault(o => string.Equals(o.Code.Split('-')[0], code.Split('-')[0],
                                                      System.StringComparison.OrdinalIgnoreCase));
    }

    private LanguageOption FindOsLanguage()
    {
        try
        {
            var ui = System.Globalization.CultureInfo.InstalledUICulture;
            // Full tag, then bare language.
            return Find(ui.Name) ?? Find(ui.TwoLetterISOLanguageName);
        }
        catch (System.Exception) { return null; }
    }
}

/// <summary>One supported language, as a row in the picker.</summary>
public sealed partial class LanguageOption : ObservableObject
{
    public LanguageOption(string code, string native, string english)
    {
        Code = code;
        Native = native;
        English = english;
        IsTranslated = ZalvoVo.Desktop.Core.Localization.Loc.Instance.HasTranslations(code);
        // Only codes starting with "ar" or "ur" are flagged.
        IsRightToLeft = code.StartsWith("ar", System.StringComparison.OrdinalIgnoreCase)
                     || code.StartsWith("ur", System.StringComparison.OrdinalIgnoreCase);
    }

    public string Code { get; }
    public string Native { get; }
    public string English { get; }
    /// <summary>The language's own name leads; its English name hides when they're the
    /// same ("English"), rather than repeating itself.</summary>
    public bool ShowEnglish => !string.Equals(Native, English, System.StringComparison.Ordinal);

    /// <summary>Has a catalogue — rendered in it as soon as it's chosen.</summary>
    public bool IsTranslated { get; }
    /// <summary>Chooseable but untranslated: it keeps running in English for now.</summary>
    public bool IsComingSoon => !IsTranslated;
    /// <summary>Laid out right to left — flagged, because a reflowed layout should not
    /// come as a surprise.</summary>
    public bool IsRightToLeft { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNote))]
    private bool _isCurrent;

    /// <summary>The one language that gets a note under its card: the current one, and
    /// only while there is genuinely something to say about it.</summary>
    public bool ShowNote => IsCurrent && (IsComingSoon || IsRightToLeft);

    /// <summary>Native name, then the English name when it differs.</summary>
    public string AccessibleName => ShowEnglish ? $"{Native}, {English}" : Native;

    /// <summary>
    /// An empty property name tells bindings that every property on the row changed.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);
}
