using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using ZalvoVo.Desktop.Core.Settings;

namespace ZalvoVo.Desktop.Core.Ui;

/// <summary>
/// The accessibility/appearance settings of Hub (text size, high contrast, reduced motion, compact
/// density) turned into one place where they take effect app-wide, so config/accessibility are
/// not dead preferences a page has to remember to honour.
/// </summary>
/// <remarks>
/// Applied at startup (Svc.ApplyAccessibility) and again whenever the settings are applied.
/// </remarks>
public static class Accessibility
{
    /// <summary>The text-size preference's range.</summary>
    public const double MinScale = 0.85, MaxScale = 1.5;

    public static double TextScale { get; private set; } = 1.0;
    public static bool ReducedMotion { get; private set; }
    public static bool HighContrast { get; private set; }
    public static bool Compact { get; private set; }

    /// <summary>Raised after the settings are applied, for live styling hooks.</summary>
    public static event Action Changed;

    private static IResourceProvider _contrast;
    private static Styles _styles;

    /// <summary>Apply every accessibility/appearance setting of <paramref name="s"/> to the running app.</summary>
    public static void Apply(AppSettings s)
    {
        var app = Application.Current;
        // Before an Application exists, nothing is applied and Changed is not raised.
        if (app is null) return;
        try
        {
            // Zero or negative values mean the default 1.0. The result is then clamped, so 2.0
            // becomes 1.5 and 0.5 becomes 0.85.
            TextScale = Math.Clamp(s.TextScale <= 0 ? 1.0 : s.TextScale, MinScale, MaxScale);
            ReducedMotion = s.ReducedMotion;
            HighContrast = s.HighContrast;
            Compact = s.CompactDensity;

            var merged = app.Resources.MergedDictionaries;
            // The contrast dictionary is loaded only when turned on and not already merged, so
            // repeated Apply calls add it once. Turning it off drops the reference, so the next
            // enable loads it again.
            if (HighContrast && _contrast is null)
            {
                _contrast = (IResourceProvider)AvaloniaXamlLoader.Load(new Uri(HighContrastUri));
                merged.Add(_contrast);
            }
            else if (!HighContrast && _contrast is not null)
            {
                merged.Remove(_contrast);
                _contrast = null;
            }

            // The previous generated styles are removed first, so switching compact or reduced
            // motion off leaves no stale setters behind.
            if (_styles is not null) { app.Styles.Remove(_styles); _styles = null; }
            var built = BuildStyles(Compact, ReducedMotion);
            // An empty set is not added, and _styles stays null.
            if (built.Count > 0) { app.Styles.Add(built); _styles = built; }
        }
        catch (Exception ex) { Log.Error("could not apply appearance settings", ex); }

        // Changed is raised even when applying failed and was logged, so listeners still re-read
        // the properties.
        Changed?.Invoke();
    }

    private const string HighContrastUri = "avares://ZalvoVo/Theme/Brand.Relink.HC.axaml";

    /// <summary>
    /// Build the compact-density and reduced-motion styles for the current settings.
    /// </summary>
    private static Styles BuildStyles(bool compact, bool reducedMotion)
    {
        var styles = new Styles();
        if (compact)
        {
            // General buttons exclude the link, icon and nav classes. Nav and icon get their own
            // padding below, and link keeps its own padding.
            styles.Add(Make(x => x.OfType<Button>().Not(n => n.Class("link")).Not(n => n.Class("icon")).Not(n => n.Class("nav")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6))));
            styles.Add(Make(x => x.OfType<Button>().Class("nav"), new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6))));
            styles.Add(Make(x => x.OfType<Button>().Class("icon"), new Setter(TemplatedControl.PaddingProperty, new Thickness(6))));
            styles.Add(Make(x => x.OfType<TextBox>(), new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6))));
            styles.Add(Make(x => x.OfType<ComboBox>(), new Setter(Layoutable.MinHeightProperty, 32.0)));
            styles.Add(Make(x => x.OfType<Border>().Class("card"),
                new Setter(Decorator.PaddingProperty, new Thickness(14))));
            styles.Add(Make(x => x.OfType<Border>().Class("banner"),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 7))));
        }
        if (reducedMotion)
        {
            // Clearing Transitions on every control stops animated property changes app-wide.
            styles.Add(Make(x => x.Is<Control>(), new Setter(Animatable.TransitionsProperty, null)));
            styles.Add(Make(x => x.OfType<Border>().Class("card").Class("interactive"), new Setter(Animatable.TransitionsProperty, null)));
        }
        return styles;
    }

    private static Style Make(Func<Selector, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var s in setters) style.Setters.Add(s);
        return style;
    }
}
