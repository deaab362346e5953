/*
 * Keeps three integer styled properties and lays them out as the widths of a three-column grid.
 * The widths are recomputed once at construction and again whenever any of the three properties
 * changes. Update clamps the counts, then gives each non-zero part a star width equal to its count
 * and any zero part no width.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace ZalvoVo.Desktop.Features.Consent.Admin
{
    /// <summary>
    /// A thin bar split in proportion to its counts: the signed part, then the declined part,
    /// then the remainder.
    /// </summary>
    public partial class ConsentCountsBar : UserControl
    {
        public static readonly StyledProperty<int> TotalProperty =
            AvaloniaProperty.Register<ConsentCountsBar, int>(nameof(Total));

        public static readonly StyledProperty<int> SignedProperty =
            AvaloniaProperty.Register<ConsentCountsBar, int>(nameof(Signed));

        public static readonly StyledProperty<int> DeclinedProperty =
            AvaloniaProperty.Register<ConsentCountsBar, int>(nameof(Declined));

        public int Total { get => GetValue(TotalProperty); set => SetValue(TotalProperty, value); }
        public int Signed { get => GetValue(SignedProperty); set => SetValue(SignedProperty, value); }
        public int Declined { get => GetValue(DeclinedProperty); set => SetValue(DeclinedProperty, value); }

        public ConsentCountsBar()
        {
            InitializeComponent();
            // Draws the starting state, where all counts are zero, so the whole track shows as
            // remainder.
            Update();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TotalProperty || change.Property == SignedProperty || change.Property == DeclinedProperty)
            {
                Update();
            }
        }

        /// <summary>
        /// Sets the column widths in proportion to the signed, declined and remaining counts.
        /// An empty total leaves the whole track as remainder.
        /// </summary>
        private void Update()
        {
            // Property changes that arrive while Track is still null are skipped.
            if (Track is null)
            {
                return;
            }

            int total = Math.Max(Total, 0);
            int signed = Math.Clamp(Signed, 0, total);
            // Declined may only fill what Signed leaves. For example, Total 10, Signed 7 and
            // Declined 5 give 7, 3 and 0 parts, and a negative Total counts as 0.
            int declined = Math.Clamp(Declined, 0, total - signed);
            int other = total - signed - declined;

            Avalonia.Controls.GridLength part(int n) =>
                n > 0 ? new Avalonia.Controls.GridLength(n, Avalonia.Controls.GridUnitType.Star)
                      : new Avalonia.Controls.GridLength(0);

            Track.ColumnDefinitions[0].Width = part(signed);
            Track.ColumnDefinitions[1].Width = part(declined);
            // With a zero total every part is zero, so a single star keeps the remainder column
            // filling the track.
            Track.ColumnDefinitions[2].Width =
                total == 0 ? Avalonia.Controls.GridLength.Star : part(other);
        }
    }
}
