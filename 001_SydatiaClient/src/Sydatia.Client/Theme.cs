using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sydatia.Client;

/// <summary>
/// Nav/tooling colours, a single source of truth. There are TWO palettes in this app and they must not
/// be mixed by accident:
///   • UI CHROME (anything that isn't the felt) — warm near-black ink, faint 8% hairlines, and ONE
///     saturated amber accent that means "active / pressed / chosen". Use the Surface/Border/Accent set.
///   • THE FELT (the card-game table) — its own green felt-gradient colours.
/// </summary>
public static class Theme
{
    /// <summary>
    /// rgb is 0xRRGGBB, and each byte cast keeps the low 8 bits of one channel. a runs from 0 to 1
    /// and is rounded: 0.08 gives 20 and 0.65 gives 166.
    /// </summary>
    static SolidColorBrush B(uint rgb, double a = 1.0)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(a * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // Frozen brushes cannot change, so one static instance can back many elements.
        b.Freeze(); return b;
    }

    // ── UI chrome — warm near-black ink + ONE saturated amber accent ──
    // Status colours stay semantic and never double as the accent.
    public static readonly SolidColorBrush Bg             = B(0x121311, 1.00); // window/field base — near-black
    public static readonly SolidColorBrush Surface        = B(0x1A1C19, 1.00); // card fill — raised ink
    public static readonly SolidColorBrush Surface2       = B(0x232521, 1.00); // raised wells
    public static readonly SolidColorBrush Surface3       = B(0x2D302B, 1.00); // subtle hover
    /// <summary>
    /// These are the same ink as Surface at 80% and 85% alpha.
    /// </summary>
    public static readonly SolidColorBrush Surface80       = B(0x1A1C19, 0.80);
    public static readonly SolidColorBrush Surface85       = B(0x1A1C19, 0.85);
    public static readonly SolidColorBrush Border          = B(0xFFFFFF, 0.08); // hairline — white @8%
    public static readonly SolidColorBrush BorderStrong   = B(0xFFFFFF, 0.14);
    public static readonly SolidColorBrush Scrim          = B(0x000000, 0.65); // modal scrim
    public static readonly SolidColorBrush Text           = B(0xF2F1EC, 1.00); // body — warm near-white
    public static readonly SolidColorBrush Text2          = B(0xB9B8B0, 1.00); // secondary
    public static readonly SolidColorBrush Text3          = B(0x8C8B83, 1.00); // labels, hints
    public static readonly SolidColorBrush Accent         = B(0xF0B03C, 1.00); // amber — ONE saturated accent (actions, active state)
    public static readonly SolidColorBrush AccentHover    = B(0xF6C25E, 1.00);
    public static readonly SolidColorBrush AccentSoft     = B(0xF0B03C, 0.14); // tint behind accent
    public static readonly SolidColorBrush OnAccent       = B(0x1F1504, 1.00); // dark ink for glyphs on the accent
    public static readonly SolidColorBrush Good           = B(0x4CB782, 1.00);
    public static readonly SolidColorBrush Bad            = B(0xE5534B, 1.00);
    public static readonly SolidColorBrush BadHover       = B(0xEA6D66, 1.00);
    public static readonly SolidColorBrush Info           = B(0x5B9BE6, 1.00);
    public static readonly SolidColorBrush Neutral        = B(0x6B6E66, 1.00);

    // ── THE FELT (card-game table) ──
    public static readonly Color FeltCenter = Color.FromRgb(0x1C, 0x5A, 0x43); // deep emerald
    public static readonly Color FeltEdge   = Color.FromRgb(0x0A, 0x23, 0x1A); // deep near-black rim

    // Radii: workhorse controls/inputs/buttons ≈ 8, card/panel/dialog ≈ 12–20.
    public static readonly CornerRadius RSm = new(8), RMd = new(12), RLg = new(20);

    // Flat icon from the "Icon.*" geometry resources: unless a brush is given, the stroke is bound to the
    // inherited text Foreground, so it takes whatever text colour its carrier has.
    // `size` is the outer box; the 24×24 icon scales inside it.
    public static FrameworkElement Icon(string key, double size, Brush? brush = null)
    {
        // FindResource throws if the "Icon." + key resource is missing. It needs
        // Application.Current.
        var p = new Path { Data = (Geometry)Application.Current.FindResource("Icon." + key) };
        p.StrokeThickness = 1.75; p.StrokeLineJoin = PenLineJoin.Round; p.StrokeStartLineCap = PenLineCap.Round; p.StrokeEndLineCap = PenLineCap.Round;
        if (brush is not null) p.Stroke = brush;
        else p.SetBinding(Path.StrokeProperty, new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
        // The 24×24 canvas is the icon's design box, and the Viewbox scales it evenly: size 18
        // gives a scale of 0.75.
        var cv = new Canvas { Width = 24, Height = 24 }; cv.Children.Add(p);
        return new Viewbox { Width = size, Height = size, Child = cv, VerticalAlignment = VerticalAlignment.Center };
    }

    // Icon + label, vertically centred, with the icon to the left of the words.
    public static FrameworkElement IconText(string key, string text, double size = 18)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Icon(key, size); icon.Margin = new Thickness(0, 0, 8, 0);
        sp.Children.Add(icon);
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    // Ask Windows for a dark native title bar on our windows; builds without support ignore it.
    // Safe to call where dwmapi is missing: the P/Invoke throws DllNotFoundException there, which we swallow.
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void DarkTitle(Window w)
    {
        try
        {
            // Handle stays zero until the window has its native source, so the call has effect
            // only after that.
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            int on = 1;
            // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE; falls back to 19, its index on older Windows 10 builds.
            if (DwmSetWindowAttribute(h, 20, ref on, sizeof(int)) != 0) DwmSetWindowAttribute(h, 19, ref on, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
