/*
 * Builds the view models for the steps of a demo setup flow: a single-pick choice list, a list of
 * directory doors for one equipment record, and a settings list grouped under segment pills.
 * Choice rows share one command that reports the picked option's key through Commit. Each door
 * carries its own command that reports its caption, or a stream or string built from it, through
 * the process's Commit. All three step constructors call WireStep with a step kind and their
 * texts. In the settings step, picking a segment rebuilds Path from the settings path and the
 * segment label, then refills Options from Train.AnswerMaterialSet.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace ZalvoVo.Desktop.Setup.Engine;

/// <summary>
/// The hub's own single-pick choice (ADR-025). One <b>single-select</b> list at
/// the top; press Enter to commit and the answer is Response1.
/// </summary>
public sealed partial class DemoChoiceStepViewModel : ObservableObject
{
    /// <summary>
    /// One row for each input option, in input order, and every row holds the same commit command.
    /// </summary>
    public ObservableCollection<DemoOptionVm> Options { get; }

    /// <summary>
    /// Besides showing the box, this flag decides whether a matching default is copied into
    /// Response1.
    /// </summary>
    public bool ShowSearch { get; set; }

    /// <summary>Fixed visible rows when the list scrolls; 0 = size to content (ADR-025).</summary>
    [ObservableProperty] public partial int FitColumns { get; set; }

    public DemoChoiceStepViewModel(
        string statusLine, string subject, string leadText,
        IReadOnlyList<DemoOption> options, bool showSearch,
        string? defaultAnswer = null, int fitColumns = 0)
    {
        ShowSearch = showSearch;
        // A negative count is clamped, so -3 becomes 0, which sizes the list to its content.
        FitColumns = Math.Max(0, fitColumns);
        // The command's parameter is the clicked row. A null row or a null key reports nothing;
        // otherwise the option's key is reported once per press.
        var commit = new RelayCommand<DemoOptionVm?>(o => { if (o?.Option.Key is { } k) Commit.Report(k); });
        Options = new(options.Select(o => new DemoOptionVm(o, commit)));
        // The default must equal a key exactly. With duplicate keys the first match wins. A null,
        // empty or unmatched default leaves no row selected.
        var initial = string.IsNullOrEmpty(defaultAnswer)
            ? null
            : Options.FirstOrDefault(o => o.Option.Key == defaultAnswer);
        if (initial is not null) initial.IsSelected = true;
        // A pre-selected default is the answer on arrival — Enter(1) is a clean
        // no-op because unchanged text cannot fire (ADR-014). Only with a search
        // box: a fit list would otherwise sit showing a pre-chosen answer.
        if (ShowSearch && initial?.Option.Key is { } key) Response1 = key;

        WireStep("choice", null, statusLine, subject, leadText, string.Empty);
    }
}

public sealed partial class DemoOptionVm : ObservableObject
{
    /// <summary>
    /// The command comes from the owning step, so a row never reports anything by itself.
    /// </summary>
    public DemoOptionVm(DemoOption option, IRelayCommand commit)
    {
        Option = option;
        SelectCommand = commit;
    }

    public DemoOption Option { get; }
    public IRelayCommand SelectCommand { get; }

    [ObservableProperty] public partial bool IsSelected { get; set; }

    public bool HasIcon => Option.IconLeft is not MaterialIconKind.None;
    public MaterialIconKind Icon => Option.IconLeft;
    public string Title => Option.Label;
    /// <summary>
    /// A blank or whitespace-only description becomes null, which also turns HasCaption off.
    /// </summary>
    public string? Caption => string.IsNullOrWhiteSpace(Option.Description) ? null : Option.Description;
    public bool HasCaption => Caption is not null;
    public bool ShowCheck => IsSelected;
    /// <summary>
    /// A row can be picked only when Option.Disabled is null.
    /// </summary>
    public bool Selectable => Option.Disabled is null;
}

/// <summary>The element directory's doors: one inline label/value row for each
/// property that actually holds data, the ⊕ confirm command always last.
/// Untrusted strings are committed raw — Inline markup is never parsed.</summary>
public sealed partial class DemoDoorsStepViewModel : ObservableObject, IDemoStep
{
    public ObservableCollection<DemoDoorVm> Doors { get; }

    /// <summary>
    /// Doors appear in a fixed order, and only for fields that hold non-blank text, so an empty
    /// record yields just the confirm row.
    /// </summary>
    public DemoDoorsStepViewModel(StationProcess process, Equipment model, IDemoDirectory directory)
    {
        Doors = [];
        if (!string.IsNullOrWhiteSpace(model.SupplierName))
            Doors.Add(new(process, "SUPPLIER", model.SupplierName, "system:supplier"));
        // The Count check also guards the null-forgiving access in FormatDepartments, which runs
        // only after it passes.
        if (model.DepartmentRollCall is { Count: > 0 })
            Doors.Add(new(process, "ROLL CALL", FormatDepartments(model, directory),
                System.IO.Path.Combine(model.Sheet.Folder, MindBase.RollCallFileName)));
        // Query values are URI-escaped, so a make of "A B" becomes "q=A%20B".
        if (!string.IsNullOrWhiteSpace(model.Make))
            Doors.Add(new(process, "MAKE", model.Make, $"system:make?q={Uri.EscapeDataString(model.Make)}"));
        if (!string.IsNullOrWhiteSpace(model.ShortName))
            Doors.Add(new(process, "MODEL", model.ShortName, $"system:model?q={Uri.EscapeDataString(model.ShortName)}"));
        if (model.Properties.TryGetValue("VIN", out var vin) && !string.IsNullOrWhiteSpace(vin))
            Doors.Add(new(process, "VIN", vin, $"system:vin?q={Uri.EscapeDataString(vin)}"));
        if (model.Properties.TryGetValue("Chassis Code", out var chassis) && !string.IsNullOrWhiteSpace(chassis))
            Doors.Add(new(process, "CHASSIS", chassis,
                $"system:chassis?q={Uri.EscapeDataString(chassis)}",
                new("Equipment made by this supplier — sheet or roll-call tag", "https://schemas.example/schema/door-results.schema.json")));
        // This door is external and has no schema, so selecting it commits a ResponseString
        // holding directory.InputUri.
        var confirm = new DemoDoorVm(process, MaterialIconKind.Add, "Add to page", directory.InputUri, external: true);
        // It is added after every data door, so it always ends the list.
        Doors.Add(confirm);

        WireStep("directory", "DEM1", "RESULTS", model.Key, model.Title, model.SubTitle);
    }

    /// <summary>Comma-joined short names.</summary>
    private static string FormatDepartments(Equipment model, IDemoDirectory directory)
    {
        // A code with no entry in the directory's names stays as the raw code. For codes X and Y
        // where only X maps to "Alpha", the result is "Alpha, Y".
        var names = model.DepartmentRollCall!.Keys
            .Select(code => directory.Departments.TryGetValue(code, out var name) ? name : code)
            .ToList();
        return string.Join(", ", names);
    }
}

/// <summary>
/// One directory door — a command line returned on Enter (ADR-025).
/// External URIs advertise their response schema (ADR-022#8).
/// </summary>
public sealed partial class DemoDoorVm : ObservableObject
{
    public DemoDoorVm(StationProcess process, MaterialIconKind icon, string title, string caption, bool external = false, WellKnownDocType? schema = null)
    {
        Icon = icon;
        Title = title;
        Caption = caption;
        SelectCommand = new RelayCommand(() =>
        {
            // The row is marked selected before the commit is reported.
            IsSelected = true;
            Output.WriteLine(Savvy.Processes.FormatAwareProcess.Hide, "Preparing door response data");
            // External with a schema parses Caption as a Uri, which must be absolute for the Uri
            // constructor to succeed. External without a schema sends Caption as a ResponseString.
            // A non-external door reports the plain caption.
            if (external)
                process.Commit.Report(schema is { } s
                    ? new ResponseStream(new Uri(Caption), s)
                    : new ResponseString(Caption));
            else
                process.Commit.Report(Caption);
        });
    }

    [ObservableProperty] public partial bool IsSelected { get; set; }

    public MaterialIconKind Icon { get; }
    public string Title { get; }
    public string Caption { get; }
    /// <summary>
    /// Every door can be picked, including the confirm row.
    /// </summary>
    public bool Selectable => true;
    public IRelayCommand SelectCommand { get; }
}

/// <summary>Radio-style group pills + list + optional preview under the list.
/// No key returns the bare element (no table); a key adds <c>settings</c> as a
/// second table row (ADR-025).</summary>
public sealed partial class DemoSettingsStepViewModel : ObservableObject, IDemoStep
{
    public ObservableCollection<DemoSegmentVm> Segments { get; }
    public ObservableCollection<DemoOptionVm> Options { get; }

    public string? SegmentLabel { get; }

    [ObservableProperty] public partial string Preview { get; set; } = string.Empty;

    public DemoSettingsStepViewModel(
        string statusLine, string subject, string leadText,
        IReadOnlyList<DemoSegment> segments, string settingsPath, string? segmentLabel = null)
    {
        // A blank label becomes null; any other label is trimmed.
        SegmentLabel = string.IsNullOrWhiteSpace(segmentLabel) ? null : segmentLabel.Trim();

        Segments = new(segments.Select(s => new DemoSegmentVm(s, SelectSegment)));
        Options = [];
        var first = Segments.FirstOrDefault();
        // ShowList titles its page from the selected segment, so the first segment is marked
        // before the first rebuild.
        if (first is not null) first.IsSelected = true;

        WireStep("settings", settingsPath, statusLine, subject, leadText);
        ShowList();
    }

    public bool HasSegments => Segments.Count > 0;
    public bool HasPreview => Preview.Length > 0;

    public IRelayCommand LearnCommand { get; } = new RelayCommand(() => { });

    /// <summary>
    /// A null segment does nothing. Otherwise Path becomes the settings path plus the label (for
    /// example "prefs" and "Audio" give "prefs/Audio" on a slash platform), and the list is
    /// rebuilt. No segment's IsSelected is changed here.
    /// </summary>
    private void SelectSegment(DemoSegmentVm? segment)
    {
        if (segment is null) return;
        Path = System.IO.Path.Combine(_settingsPath, segment.Label);
        ShowList();
    }

    /// <summary>
    /// A single shared clause that targets each row's IsSelected member with the wildcard pattern.
    /// </summary>
    private static readonly MaterialSelectionClause IsSelected = new(
        Target: MaterialList.MemberPath<DemoOptionVm>(o => o.IsSelected),
        Pattern: "*");

    private void ShowList(string? preferredKey = null)
    {
        Options.Clear();
        // An empty Path is passed as null rather than as an empty string.
        IObservablePage page = new Page<Table>(Path.Length == 0 ? null : Path, $"Preferences for {Segments.First(s => s.IsSelected).Label}");

        // Without a preferred key, the current index is kept. A preferred key that is not found
        // gives -1, which the clamp below turns into 0.
        int index = preferredKey is null
            ? CurrentIndex
            : page.Options.FindIndex(o => o.Key == preferredKey);

        int count = page.Options.Count;
        // The clamp applies only when options exist. With three options, 7 becomes 2 and -1
        // becomes 0. With none, the index is left unchanged.
        if (count > 0) index = System.Math.Clamp(index, 0, count - 1);

        // Model → display once (Title case on Badge / Icon / Hinted); MVVM fills Options.
        var selection = new MaterialSetSelection(
            kind: MaterialKind.Single,
            options: page.Options,
            clauses: [IsSelected],
            initialIndex: index,
            initialInput: string.Empty,
            responseReason: Responses.RadioSelected);

        var opt = new MaterialOptions(
            title: page.Title ?? string.Empty,
            statusText: page.Path ?? string.Empty,
            subject: MaterialRow.Terminal("settings page", page.Path ?? string.Empty),
            defaultPrompt: "Select or type",
            autoCompleteOptions: MaterialRow.OptionCaptions(page),
            respondsTo: [ResponseCommand, ResponseText, ResponseMarkdownDocument, ResponseStream, ResponsePath],
            cancellationMessage: Messages.ProcessWasCancelled);

        // The set is answered against the commit task, with no prefix, suffix or arguments.
        var results = Train.AnswerMaterialSet(
            new MaterialSetQuestion(
                Selection: selection,
                Prefix: () => null,
                Suffix: () => null,
                CouplePrefixToSuffix: true,
                SetArguments: _ => []),
            Commit.Source.Task,
            opt);

        // Each returned row becomes a display row whose command is that row's own Enter command,
        // not a shared one.
        foreach (var row in results)
        {
            Options.Add(new DemoOptionVm(row.Option, row.Enter));
        }
    }
}

public sealed partial class DemoSegmentVm(DemoSegment segment, Action<DemoSegmentVm?> selectSegment) : ObservableObject
{
    public string Label { get; } = segment.Label;
    public bool IsSelected
    {
        get;
        set => SetProperty(ref field, value);
    }
    /// <summary>
    /// The callback receives the command parameter, not this instance. The view must pass the
    /// segment as the parameter, because a null parameter is ignored by SelectSegment.
    /// </summary>
    public IRelayCommand SelectCommand { get; } = new RelayCommand<DemoSegmentVm?>(selectSegment);
}
