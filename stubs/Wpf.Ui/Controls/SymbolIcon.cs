// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Draws a <see cref="SymbolRegular" /> glyph from the Windows icon font, in the inherited foreground.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol),
        typeof(SymbolRegular),
        typeof(SymbolIcon),
        new FrameworkPropertyMetadata(default(SymbolRegular), OnSymbolChanged));

    /// <summary>
    /// This stub draws the glyphs with the Windows icon fonts, unlike WPF-UI, which uses its own
    /// bundled Fluent System Icons font, so the icons here only look alike.
    /// </summary>
    private static readonly FontFamily GlyphFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private readonly System.Windows.Controls.TextBlock _glyph;

    public SymbolIcon()
    {
        _glyph = new System.Windows.Controls.TextBlock
        {
            FontFamily = GlyphFont,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AddVisualChild(_glyph);
    }

    public SymbolIcon(SymbolRegular symbol)
        : this()
    {
        Symbol = symbol;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _glyph : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        _glyph.Measure(availableSize);
        return _glyph.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _glyph.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (SymbolIcon)d;
        var symbol = (SymbolRegular)e.NewValue;
        icon._glyph.Text = Enum.IsDefined(symbol) ? ((char)(int)symbol).ToString() : string.Empty;
    }
}
