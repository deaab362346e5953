/*
 * Adapts the children list to its width and fills the CareGrid with columns supplied by the view
 * model. The constructor subscribes two observers to bounds changes: one on RightPanel sets the
 * toolbar's content alignment, and one on Toolbar switches between AllPill and AllPillBelow. Each
 * DataContext change hooks CustomColumnsChanged and rebuilds the columns. The first rebuild adds
 * the custom columns and then sets ItemsSource. Later rebuilds drop every column after the first
 * two and add the custom ones again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalvoVo.Desktop.Features.Children.List
{
    /// <summary>
    /// Backs <see cref="ChildrenListView"/>. It only owns responsive layout for
    /// the toolbar and the grid's columns; everything else is driven by
    /// <see cref="ChildrenListViewModel"/> via bindings.
    /// </summary>
    public partial class ChildrenListView : UserControl
    {
        /// <summary>
        /// Compared with RightPanel's width: at 1200 the toolbar content stretches, and at 1000 it
        /// aligns left.
        /// </summary>
        private const double WideThreshold = 1160;
        /// <summary>
        /// A toolbar exactly 1080 wide shows AllPill; at 1079.5 it shows AllPillBelow, so exactly
        /// one of the two is visible.
        /// </summary>
        private const double ToolbarWideThreshold = 1080;

        // Plain text cell: one line, trimmed with an ellipsis.
        private static readonly FuncDataTemplate<object> TextCellTemplate = new((_, _) =>
        {
            // The template ignores both of its arguments, and the cell's data context must expose
            // Value.
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Bind(TextBlock.TextProperty, new Binding("Value"));
            return text;
        });

        // Name cell: a link-style button with the avatar (initials or photo) and the name.
        private static readonly FuncDataTemplate<object> NameCellTemplate = new((_, _) =>
        {
            // Keeping the button out of the tab order leaves keyboard focus to the grid itself.
            var button = new Button { IsTabStop = false };
            button.Classes.Add("namelink");
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            button.Bind(ToolTip.TipProperty, new Binding("StatusTooltip"));

            // The Auto column holds the 32x32 avatar host, and the star column gives the rest of
            // the width to the name.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            button.Content = grid;

            var avatarHost = new Panel
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(avatarHost);

            var avatar = new Border();
            avatar.Classes.Add("kidavatar");
            avatar.BindClass("ok", new Binding("IsOk"), null);
            avatar.BindClass("warn", new Binding("IsWarn"), null);
            avatar.BindClass("neutral", new Binding("IsNeutral"), null);
            // Avatar and photo frame share one host panel, and the negated binding against
            // HasPhoto means only one of them shows.
            avatar.Bind(Visual.IsVisibleProperty, new Binding("!HasPhoto"));
            var initials = new TextBlock();
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            avatar.Child = initials;
            avatarHost.Children.Add(avatar);

            var photoFrame = new Border();
            photoFrame.Classes.Add("kidphoto");
            photoFrame.Bind(Visual.IsVisibleProperty, new Binding("HasPhoto"));
            var photo = new Image { Stretch = Stretch.UniformToFill };
            photo.Bind(Image.SourceProperty, new Binding("Photo"));
            photoFrame.Child = photo;
            avatarHost.Children.Add(photoFrame);

            var name = new TextBlock { Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(name, 1);
            name.Classes.Add("rowname");
            name.BindClass("inactive", new Binding("!IsActive"), null);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            return button;
        });

        public ChildrenListView()
        {
            InitializeComponent();
            // Runs on every DataContext change, so each new view model gets its handler attached.
            DataContextChanged += (_, _) => AttachVm();
            RightPanel.GetObservable(Control.BoundsProperty)
                .Subscribe(new BoundsObserver(this));
            Toolbar.GetObservable(Control.BoundsProperty)
                .Subscribe(new ToolbarObserver(this));
            // Runs once so the toolbar has an alignment before any bounds update arrives.
            UpdateColumns();
        }

        private void AttachVm()
        {
            if (DataContext is ChildrenListViewModel vm)
                vm.CustomColumnsChanged += ApplyCustomColumns;
            // Also runs when DataContext is not a ChildrenListViewModel; ApplyCustomColumns then
            // returns at once.
            ApplyCustomColumns();
        }

        private void ApplyCustomColumns()
        {
            if (DataContext is not ChildrenListViewModel vm) return;
            // Replace the custom columns in place, keeping the two fixed ones first
            // (Name, Status).
            var custom = vm.CustomTemplateColumns;
            // On the first pass, any custom columns are added before ItemsSource is set.
            if (CareGrid.ItemsSource == null)
            {
                // The custom columns go in before ItemsSource is set, so the grid is bound with
                // its full column set.
                if (custom != null) foreach (var c in custom) CareGrid.Columns.Add(c);
                CareGrid.ItemsSource = vm.Rows;
                return;
            }
            // With 5 columns, the loop removes indices 4, 3 and 2 and keeps Name and Status. Going
            // backwards keeps the remaining indices valid during the loop.
            int fixedCount = 2;
            int total = CareGrid.Columns.Count;
            for (int i = total - 1; i >= fixedCount; i--)
                CareGrid.Columns.RemoveAt(i);
            // A null list leaves only the two fixed columns.
            if (custom != null)
                foreach (var c in custom) CareGrid.Columns.Add(c);
        }

        private void UpdateColumns()
        {
            Toolbar.HorizontalContentAlignment = RightPanel.Bounds.Width >= WideThreshold
                ? Avalonia.Layout.HorizontalAlignment.Stretch
                : Avalonia.Layout.HorizontalAlignment.Left;
        }

        private void UpdateToolbar(double width)
        {
            AllPill.IsVisible = width >= ToolbarWideThreshold;
            AllPillBelow.IsVisible = width < ToolbarWideThreshold;
        }

        private sealed class ToolbarObserver : System.IObserver<Avalonia.Rect>
        {
            private readonly ChildrenListView _view;
            public ToolbarObserver(ChildrenListView view) { _view = view; }
            /// <summary>
            /// Every reported width reaches UpdateToolbar, with no filtering of repeats.
            /// </summary>
            public void OnNext(Avalonia.Rect r) => _view.UpdateToolbar(r.Width);
            public void OnError(System.Exception error) { }
            public void OnCompleted() { }
        }

        private sealed class BoundsObserver : System.IObserver<Avalonia.Rect>
        {
            private readonly ChildrenListView _view;
            /// <summary>
            /// Starts at -1 so the first width, even 0, always passes the change check.
            /// </summary>
            private double _last;

            public BoundsObserver(ChildrenListView view) { _view = view; _last = -1; }

            public void OnNext(Avalonia.Rect r)
            {
                // After a width of 800, a width of 800.2 is skipped, while 800.6 calls
                // UpdateColumns and becomes the new reference.
                if (System.Math.Abs(r.Width - _last) < 0.5) return;
                _last = r.Width;
                _view.UpdateColumns();
            }

            /// <summary>
            /// Errors and completion from the bounds stream are ignored, so the last layout stays
            /// as it is.
            /// </summary>
            public void OnError(System.Exception error) { }
            public void OnCompleted() { }
        }
    }
}
