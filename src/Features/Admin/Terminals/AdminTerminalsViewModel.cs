using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoVo.Desktop.Core;
using ZalvoVo.Desktop.Core.Http;
using ZalvoVo.Desktop.Core.Localization;
using ZalvoVo.Desktop.Core.Navigation;
using ZalvoVo.Desktop.Core.Ui;
using ZalvoVo.Desktop.Models;
using ZalvoVo.Desktop.ViewModels;

namespace ZalvoVo.Desktop.Features.Admin.Terminals
{
    /// <summary>
    /// Tablets → Terminals: every provisioned tablet, its live health, what it
    /// is allowed to do (feature toggles), and an operator broadcast composer.
    /// </summary>
    /// <remarks>
    /// Terminals is staff infrastructure, so it is admin-gated like Providers
    /// and Compliance. This screen writes only <c>terminals.features</c>, and
    /// every switch is written from the server's current set, never from this
    /// device's copy.
    /// </remarks>
    [NavFeature("admin-terminals",
        TitleKey = "admin-terminals.nav",
        Icon = "TabletCellphone",
        Section = NavSection.Admin,
        Order = 60,
        Roles = new[] { "admin", "support" },
        Hidden = true)]
    public sealed partial class AdminTerminalsViewModel : PageViewModel
    {
        // The cached entry holds only the terminal list; brands, sites, heartbeats and features
        // are never saved under this key, so a cached view has no names for them.
        private const string CacheKey = "admin-terminals.v1";

        protected override string? TitleKey => "admin-terminals.title";

        // Null hides the subtitle on an empty list; for five tablets with three online the text
        // gets the arguments (5, 3).
        public override string? Subtitle =>
            Terminals.Count == 0 ? null
                : Loc.T("admin-terminals.subtitle", Terminals.Count, Terminals.Count(t => t.IsOnline));

        public ObservableCollection<TerminalRow> Terminals { get; } = new();
        public ObservableCollection<HubLocation> Sites { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowDetail))]
        private TerminalRow? _selected;

        [ObservableProperty] private string? _staleMessage;

        /// <summary>
        /// The heartbeat read failed while the rest load: every live dot on the
        /// open list would read "offline" from that, which may be false, so say
        /// that the health is missing rather than show a wrong dot.
        /// </summary>
        [ObservableProperty] private bool _healthUnavailable;

        /// <summary>
        /// The feature read failed: the list still shows every tablet, and its
        /// switches show off as a blocked state rather than a settled answer
        /// (<see cref="TerminalRow.FeaturesKnown"/>).
        /// </summary>
        [ObservableProperty] private bool _featuresUnavailable;

        public bool HasSelection => Selected is not null;

        /// <summary>
        /// Support loads this page too, so the toggles and sending are disabled
        /// for them. Design mode is always editable so the saved-success state
        /// is demonstrable.
        /// </summary>
        public bool CanEdit => Svc.Auth?.IsAdmin == true || DesignMode;

        public bool HasRows => Terminals.Count > 0;
        public bool ShowList => HasRows;
        // The skeleton shows only on a first load: a refresh over an existing list keeps the rows
        // visible.
        public bool ShowSkeleton => IsLoading && !HasRows;
        // An error suppresses the empty state, so a failed load is never mistaken for "no
        // tablets".
        public bool ShowEmpty => !IsLoading && ErrorMessage is null && !HasRows;
        public bool IsStale => StaleMessage is not null;
        public bool ShowDetail => !IsComposing && HasSelection;

        partial void OnSelectedChanged(TerminalRow? value)
        {
            // Selection fills in the tablet target only while another target is chosen, so
            // browsing the list never replaces a tablet the operator already picked to receive a
            // broadcast.
            if (value is not null && Target != "tablet") TargetTabletChoice = value;
        }

        partial void OnStaleMessageChanged(string? value) => OnPropertyChanged(nameof(IsStale));

        // ──────────────────────────────────────────────────────────── compose

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowDetail))]
        private bool _isComposing;

        /// <summary>
        /// The backend's channel keys, not display words, so a rename cannot
        /// change what a broadcast targets.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TargetAll), nameof(TargetSite), nameof(TargetTablet), nameof(CanSend))]
        private string _target = "all";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSend))]
        private HubLocation? _targetSiteChoice;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSend))]
        private TerminalRow? _targetTabletChoice;

        /// <summary>
        /// Everyone, one site or one tablet: the chosen site or tablet is sent
        /// along with the broadcast.
        /// </summary>
        public bool TargetAll
        {
            get => Target == "all";
            // Radio buttons also write false to the option being unchecked, and that write is
            // ignored so it cannot change the target.
            set { if (value) Target = "all"; }
        }

        public bool TargetSite
        {
            get => Target == "site";
            set { if (value) Target = "site"; }
        }

        public bool TargetTablet
        {
            get => Target == "tablet";
            set { if (value) Target = "tablet"; }
        }

        [ObservableProperty]
        private string _heading = "";

        /// <summary>
        /// Starts empty, and a broadcast cannot be sent without it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSend), nameof(MessageCount))]
        private string _message = "";

        public const int MessageMax = 300;

        /// <summary>
        /// How long the broadcast stays on the tablets, one of <see cref="MinuteChoices"/>.
        /// </summary>
        [ObservableProperty] private int _minutes = 30;
        public static readonly int[] MinuteChoices = { 15, 30, 60 };

        // These setters raise all three flags themselves, because changing Minutes alone notifies
        // none of them.
        public bool Minutes15 { get => Minutes == 15; set { if (value) { Minutes = 15; NotifyMinutes(); } } }
        public bool Minutes30 { get => Minutes == 30; set { if (value) { Minutes = 30; NotifyMinutes(); } } }
        public bool Minutes60 { get => Minutes == 60; set { if (value) { Minutes = 60; NotifyMinutes(); } } }
        private void NotifyMinutes()
        {
            OnPropertyChanged(nameof(Minutes15));
            OnPropertyChanged(nameof(Minutes30));
            OnPropertyChanged(nameof(Minutes60));
        }

        // Counts the untrimmed text, the same length CanSend checks against MessageMax, e.g. "12 /
        // 300".
        public string MessageCount =>
            Loc.T("admin-terminals.compose.count", Message.Length, MessageMax);

        public bool CanSend
        {
            get
            {
                // Support users and an in-flight send both block sending before the text is looked
                // at.
                if (!CanEdit || IsSending) return false;
                if (string.IsNullOrWhiteSpace(Message) || Message.Length > MessageMax) return false;
                return Target switch
                {
                    "site" => TargetSiteChoice is not null,
                    "tablet" => TargetTabletChoice is not null,
                    _ => true,
                };
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSend))]
        private bool _isSending;

        [RelayCommand] private void Compose() => IsComposing = true;
        [RelayCommand] private void CloseComposer() => IsComposing = false;
        [RelayCommand] private void AddTerminal() => Svc.Nav.Open("add-terminal");

        [RelayCommand]
        private async Task Send()
        {
            // The command has no CanExecute of its own, so the same rules are checked again here.
            if (!CanSend) return;
            // Built once, so the confirm dialog and the success toast name the same audience.
            var audience = Target switch
            {
                "site" => Loc.T("admin-terminals.compose.audience.site", TargetSiteChoice!.DisplayName),
                "tablet" => Loc.T("admin-terminals.compose.audience.tablet", TargetTabletChoice!.Name),
                _ => Loc.T("admin-terminals.compose.audience.all"),
            };
            var go = await Svc.Dialogs.ConfirmAsync(
                Loc.T("admin-terminals.compose.confirm.title"),
                Loc.T("admin-terminals.compose.confirm.body", audience, Minutes),
                Loc.T("admin-terminals.compose.send"));
            if (!go) return;

            if (DesignMode)
            {
                Svc.Toast.Show(Loc.T("admin-terminals.compose.sent", audience), ToastKind.Success);
                return;
            }

            // Holding IsSending makes CanSend false, so a second click cannot start a duplicate
            // send while this one is awaited.
            IsSending = true;
            try
            {
                // The target fields are simply not sent for a broadcast to
                // everyone.
                var p = new Dictionary<string, object?>
                {
                    ["p_message"] = Message.Trim(),
                    ["p_minutes"] = Minutes,
                };
                // A blank heading is left out rather than sent as an empty string.
                if (!string.IsNullOrWhiteSpace(Heading)) p["p_title"] = Heading.Trim();
                if (Target == "site") p["p_location_id"] = TargetSiteChoice!.Id;
                if (Target == "tablet") p["p_terminal_id"] = TargetTabletChoice!.Id;

                var r = await Svc.Api.RpcAsync<bool>("broadcast_send", p);
                if (r is ApiResult<bool>.Ok)
                {
                    Svc.Toast.Show(Loc.T("admin-terminals.compose.sent", audience), ToastKind.Success);
                    // The form is cleared only on success; target and minutes are kept. A failed
                    // send leaves the text in place for a retry.
                    Heading = "";
                    Message = "";
                    return;
                }
                Svc.Toast.Show(r.ErrorMessage ?? Loc.T("admin-terminals.compose.failed"), ToastKind.Error);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// One switch, one write of every other key intact. The saved set comes
        /// off the server rather than this device's copy, so a second admin's
        /// change is never overwritten by a stale client.
        /// </summary>
        private async Task ToggleFeature(FeatureToggle f, bool on)
        {
            var tRow = f.Owner;
            // Support cannot edit, so the switch is flipped back to its previous state without a
            // write.
            if (!CanEdit) { f.SetQuietly(!on); return; }
            // Off is a value, not "we don't know yet": writing from a stale off
            // would turn features off on a tablet that still has them. Retry
            // needs one successful refresh.
            if (!tRow.FeaturesKnown)
            {
                f.SetQuietly(!on);
                Svc.Toast.Show(Loc.T("admin-terminals.features.unknown_blocked"), ToastKind.Error);
                return;
            }
            // Each write carries the row's whole feature set, so a second switch on the same row
            // is refused while one save is in flight; otherwise the two writes could each drop the
            // other's change.
            if (tRow.IsSaving) { f.SetQuietly(!on); return; }

            if (DesignMode)
            {
                // Design mode builds the next set from the row's current map and applies it as if
                // the server had confirmed it.
                var next = new Dictionary<string, bool>(tRow.FeatureMap) { [f.Key] = on };
                tRow.ApplyServerFeatures(next);
                return;
            }

            // The row flag gates the other switches on this row; the toggle flag marks only the
            // switch being saved.
            tRow.IsSaving = true;
            f.IsSaving = true;
            try
            {
                // The same filter scopes both the read and the PATCH to this one tablet; the id is
                // escaped so it cannot change the query.
                var filter = $"terminals?id=eq.{Uri.EscapeDataString(tRow.Id)}&select=id,features";
                var read = await Svc.Api.GetAsync<List<TerminalFeaturesWire>>(filter);
                if (read is not ApiResult<List<TerminalFeaturesWire>>.Ok { Value: { } rows })
                {
                    f.SetQuietly(!on);
                    Svc.Toast.Show(read.ErrorMessage ?? Loc.T("admin-terminals.features.failed"), ToastKind.Error);
                    return;
                }
                // No row for this id means the tablet was deleted after the list loaded.
                if (rows.Count == 0) { TerminalGone(f, on); return; }

                // A null patch means no write can be built from the server's set, so nothing is
                // written and the switch reverts.
                JsonObject? patch = rows[0].WithKey(f.Key, on);
                if (patch is null)
                {
                    f.SetQuietly(!on);
                    Svc.Toast.Show(Loc.T("admin-terminals.features.failed"), ToastKind.Error);
                    return;
                }

                // The read back decides what the switch shows: a write that
                // matches nothing returns no row, and an echo of what was sent
                // would say "saved" for a write that never happened.
                var result = await Svc.Api.WriteAsync<List<TerminalFeaturesWire>>(
                    HttpMethod.Patch, filter, new JsonBody<JsonObject>(new JsonObject { ["features"] = patch }),
                    prefer: "return=representation");

                // Only a non-empty echoed row counts as applied; its map replaces the row's state
                // even when it differs from what was asked.
                if (result is ApiResult<List<TerminalFeaturesWire>>.Ok { Value: { Count: > 0 } back })
                {
                    var map = back[0].ToMap();
                    tRow.ApplyServerFeatures(map);
                    // The same terminal may be open in the side panel: both
                    // rows read one truth, so neither paints its own guess.
                    var same = Terminals.FirstOrDefault(x => x.Id == tRow.Id);
                    // The lookup may return tRow itself, which is skipped, and a twin in the
                    // middle of its own save is left alone.
                    if (same is not null && !ReferenceEquals(same, tRow) && !same.IsSaving)
                        same.ApplyServerFeatures(map);

                    // A feature missing from the returned map reads as off, so switching it on and
                    // getting no key back is reported as a failure.
                    var confirmed = map.GetValueOrDefault(f.Key) == on;
                    Svc.Toast.Show(
                        confirmed
                            ? Loc.T(on ? "admin-terminals.features.saved_on"
                                       : "admin-terminals.features.saved_off", tRow.Name, f.Title)
                            : Loc.T("admin-terminals.features.failed"),
                        confirmed ? ToastKind.Success : ToastKind.Error);
                    return;
                }

                // A successful write that returned no row matched nothing: the tablet is gone.
                if (result is ApiResult<List<TerminalFeaturesWire>>.Ok)
                {
                    TerminalGone(f, on);
                    return;
                }
                f.SetQuietly(!on);
                Svc.Toast.Show(result.ErrorMessage ?? Loc.T("admin-terminals.features.failed"), ToastKind.Error);
            }
            finally
            {
                f.IsSaving = false;
                tRow.IsSaving = false;
            }
        }

        /// <summary>
        /// The write matched no row: the tablet was deleted since this screen
        /// loaded. Say that and refresh, rather than saying "failed" and leaving
        /// a row that will never accept a switch.
        /// </summary>
        private void TerminalGone(FeatureToggle f, bool on)
        {
            f.SetQuietly(!on);
            Svc.Toast.Show(Loc.T("admin-terminals.features.gone", f.Owner.Name), ToastKind.Error);
            // The CanExecute check skips the refresh while one is already running.
            if (RefreshCommand.CanExecute(null)) RefreshCommand.Execute(null);
        }

        // ─────────────────────────────────────────────────────────── loading

        protected override async Task LoadAsync()
        {
            var terminalsTask = Svc.People.CallAsync<TerminalsListResponse>("terminals.list");
            var brandsTask = Svc.People.CallAsync<TerminalsBrandsResponse>("brands.list");
            var locationsTask = Svc.People.CallAsync<TerminalsLocationsResponse>("locations.list");
            // The heartbeat record, one row per terminal, with its columns
            // selected explicitly so a server-side column can't silently widen
            // what's fetched.
            var beatsTask = Svc.Api.GetAsync<List<TerminalHeartbeatWire>>(
                "terminal_heartbeats?select=terminal_id,battery,charging,app_version,updated_at");
            // The tablet row only, never beside a credential.
            var featuresTask = Svc.Api.GetAsync<List<TerminalFeaturesWire>>("terminals?select=id,features");

            // All five reads are started before the first await and run together; the awaits below
            // only collect finished results.
            await Task.WhenAll(terminalsTask, brandsTask, locationsTask, beatsTask, featuresTask);

            var terminals = await terminalsTask;
            if (terminals is not ApiResult<TerminalsListResponse>.Ok tOk)
            {
                // Keep what's on screen when there's anything: a refresh that
                // fails shouldn't blank a page someone is reading.
                if (Terminals.Count == 0)
                {
                    var cached = Svc.Cache.TryLoad<List<TerminalWire>>(CacheKey);
                    if (cached is { Count: > 0 })
                    {
                        // A cached list has no brands, sites, heartbeats or features, so every row
                        // shows health and features as unavailable, and the stale banner says why.
                        Populate(cached, new(), new(), null, null);
                        StaleMessage = Loc.T("admin-terminals.stale");
                    }
                }
                // The error is set even when cached rows are shown, so the failure stays visible
                // above the stale list.
                ErrorMessage = terminals.ErrorMessage ?? Loc.T("common.load_failed");
                Changed();
                return;
            }

            StaleMessage = null;
            Svc.Cache.Save(CacheKey, tOk.Value.Terminals);

            // Brands and sites degrade to empty lists, leaving names blank. Heartbeats and
            // features degrade to null, so a failed read is not taken for a server that returned
            // none.
            var brands = await brandsTask is ApiResult<TerminalsBrandsResponse>.Ok bo ? bo.Value.Brands : new List<HubBrand>();
            var locations = await locationsTask is ApiResult<TerminalsLocationsResponse>.Ok lo ? lo.Value.Locations : new List<HubLocation>();
            var hb = await beatsTask;
            var beats = hb is ApiResult<List<TerminalHeartbeatWire>>.Ok bo2 ? bo2.Value : null;
            var fe = await featuresTask;
            var features = fe is ApiResult<List<TerminalFeaturesWire>>.Ok ff ? ff.Value : null;

            Populate(tOk.Value.Terminals, brands, locations, beats, features);
            Changed();
        }

        /// <summary>
        /// Joins the lists client-side and rebuilds the whole collections, so
        /// a stale cached read and a fresh one both land on the same code path.
        /// </summary>
        private void Populate(
            List<TerminalWire> wires, List<HubBrand> brands, List<HubLocation> locations,
            List<TerminalHeartbeatWire>? beats, List<TerminalFeaturesWire>? features)
        {
            var keepId = Selected?.Id;

            // GroupBy with First tolerates duplicate ids, where a plain ToDictionary would throw
            // on the second one.
            var brandName = brands.GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
            var locationName = locations.GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().DisplayName);
            var beatBy = (beats ?? new List<TerminalHeartbeatWire>()).GroupBy(x => x.TerminalId)
                .ToDictionary(g => g.Key, g => g.First());
            var featuresBy = (features ?? new List<TerminalFeaturesWire>()).GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().ToMap());

            // An empty list never raises the warning, since there is no dot to get wrong.
            HealthUnavailable = beats is null && wires.Count > 0;

            Terminals.Clear();
            // A null name sorts as an empty string, ahead of every named tablet.
            foreach (var w in wires.OrderBy(w => (w.Name ?? "").ToLowerInvariant()))
            {
                var row = new TerminalRow(w,
                    w.BrandId is not null && brandName.TryGetValue(w.BrandId, out var bn) ? bn : null,
                    w.LocationId is not null && locationName.TryGetValue(w.LocationId, out var ln) ? ln : null)
                {
                    Heartbeat = beatBy.GetValueOrDefault(w.Id),
                };
                foreach (var key in FeatureToggle.Keys)
                    row.Features.Add(new FeatureToggle(row, key, false) { OnUserToggle = ToggleFeature });
                if (featuresBy.TryGetValue(w.Id, out var saved)) row.ApplyServerFeatures(saved);
                Terminals.Add(row);
            }
            // A tablet missing from the features read also counts, not only a failed read.
            FeaturesUnavailable = Terminals.Any(t => !t.FeaturesKnown);

            Sites.Clear();
            foreach (var s in locations.OrderBy(s => s.DisplayName.ToLowerInvariant())) Sites.Add(s);

            // Keeps the chosen site if it still exists after the refresh; otherwise the first
            // site, or null when there are none.
            TargetSiteChoice ??= Sites.FirstOrDefault();
            if (TargetSiteChoice is not null && Sites.All(s => s.Id != TargetSiteChoice.Id))
                TargetSiteChoice = Sites.FirstOrDefault();

            // Rows are rebuilt as new objects, so the selection is restored by id, falling back to
            // the first tablet when the selected one has gone.
            Selected = Terminals.FirstOrDefault(t => t.Id == keepId) ?? Terminals.FirstOrDefault();
            // Rebinds the tablet target to the new row with the same id, so a broadcast never
            // points at a discarded row object.
            TargetTabletChoice = Terminals.FirstOrDefault(t => t.Id == TargetTabletChoice?.Id) ?? Selected;
        }

        private void Changed()
        {
            IsEmpty = Terminals.Count == 0;
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(ShowList));
            OnPropertyChanged(nameof(ShowSkeleton));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(Subtitle));
            // CanSend reads CanEdit and the target choices, which Populate may have changed
            // without raising it.
            OnPropertyChanged(nameof(CanSend));
            RefreshTitle();
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The skeleton and empty gates read IsLoading and ErrorMessage.
            if (e.PropertyName is nameof(IsLoading) or nameof(ErrorMessage))
            {
                // Raised through the base so these derived names do not pass back through this
                // override.
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(ShowSkeleton)));
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(ShowEmpty)));
            }
        }

        // ──────────────────────────────────────────────────────────── live

        private DispatcherTimer? _timer;

        /// <summary>
        /// Re-fetches the heartbeat every 60 s while this page is on screen, so
        /// a tablet that stops reporting tips to offline without anyone
        /// pressing refresh. The last good list is already painted, so a
        /// failed tick is swallowed rather than raised (<see cref="OnTick"/>).
        /// This is a status read, never a write.
        /// </summary>
        public override void OnActivated()
        {
            // Design data is static, so no timer runs.
            if (DesignMode) return;
            _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // Unsubscribing first keeps a second activation from attaching the handler twice,
            // which would fetch twice per tick.
            _timer.Tick -= OnTick;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        // The timer is kept after stopping and reused by the next activation.
        public override void OnDeactivated() => _timer?.Stop();

        private async void OnTick(object? sender, EventArgs e)
        {
            // With no rows there is nothing to update, and no request is made.
            if (Terminals.Count == 0) return;
            var hb = await Svc.Api.GetAsync<List<TerminalHeartbeatWire>>(
                "terminal_heartbeats?select=terminal_id,battery,charging,app_version,updated_at");
            // One captured "now" for this tick, dealt to every row below, so
            // every dot is judged against the same moment.
            var now = DateTimeOffset.UtcNow;
            if (hb is ApiResult<List<TerminalHeartbeatWire>>.Ok ok)
            {
                var beatBy = ok.Value.GroupBy(x => x.TerminalId).ToDictionary(g => g.Key, g => g.First());
                // A tablet missing from this read gets a null heartbeat, not its previous one.
                foreach (var t in Terminals) t.Heartbeat = beatBy.GetValueOrDefault(t.Id);
                // A read that worked again clears the missing-health warning.
                HealthUnavailable = false;
            }
            // When the re-fetch failed the rows keep their last heartbeat, so
            // the online count decays with the clock from the data on screen.
            foreach (var t in Terminals) t.Now = now;
            OnPropertyChanged(nameof(Subtitle));
            RefreshTitle();
        }

        // ──────────────────────────────────────────────────────────── design

        public override void ApplyDesignData()
        {
            static TerminalFeaturesWire F(string id, string[] on) => new()
            {
                Id = id,
                Features = JsonSerializer.SerializeToElement(on.ToDictionary(k => k, _ => true)),
            };

            var now = DateTimeOffset.UtcNow;
            var brands = new List<HubBrand>
            {
                new() { Id = "b1", Name = "Willow Tree Nursery" },
                new() { Id = "b2", Name = "Maple Lane Pre-school" },
            };
            var locations = new List<HubLocation>
            {
                new() { Id = "l1", BrandId = "b1", Name = "Willow Room" },
                new() { Id = "l2", BrandId = "b1", Name = "Orchard Room" },
                new() { Id = "l3", BrandId = "b2", Name = "Maple Lane" },
            };
            var wires = new List<TerminalWire>
            {
                new() { Id = "t1", Name = "Front door kiosk", BrandId = "b1", LocationId = "l1", Email = "willow.door@example-nursery.test", Type = "attendance", UserId = "u1" },
                new() { Id = "t2", Name = "Garden room tablet", BrandId = "b1", LocationId = "l1", Email = "willow.garden@example-nursery.test", Type = "onsite", UserId = "u2" },
                new() { Id = "t3", Name = "Observation tablet", BrandId = "b1", LocationId = "l2", Email = "orchard.obs@example-nursery.test", Type = "observation", UserId = "u3" },
                new() { Id = "t4", Name = "Maple Lane entrance", BrandId = "b2", LocationId = "l3", Email = "maple.door@example-nursery.test", Type = "attendance", UserId = "u4" },
                new() { Id = "t5", Name = "Spare tablet", BrandId = "b2", LocationId = "l3", Email = "maple.spare@example-nursery.test", Type = "onsite", UserId = "u5" },
            };
            var beats = new List<TerminalHeartbeatWire>
            {
                new() { TerminalId = "t1", Battery = 86, Charging = true, AppVersion = "3.7 (34)", UpdatedAt = now.AddMinutes(-2) },
                new() { TerminalId = "t2", Battery = 14, Charging = false, AppVersion = "3.7 (34)", UpdatedAt = now.AddMinutes(-4) },
                new() { TerminalId = "t3", Battery = 52, Charging = false, AppVersion = "3.6 (31)", UpdatedAt = now.AddHours(-3) },
                new() { TerminalId = "t4", Battery = 100, Charging = true, AppVersion = "3.7 (34)", UpdatedAt = now.AddMinutes(-1) },
            };
            var features = new List<TerminalFeaturesWire>
            {
                F("t1", new[] { "ratio", "mood", "allergy", "tts", "lockdown" }),
                F("t2", new[] { "ratio", "incident", "medication", "lockdown", "personal_care" }),
                F("t3", new[] { "allergy" }),
                F("t4", new[] { "ratio", "mood", "allergy", "tts", "lockdown" }),
                F("t5", Array.Empty<string>()),
            };

            Populate(wires, brands, locations, beats, features);
            Heading = "";
            Message = "";
            Changed();
        }
    }
}
