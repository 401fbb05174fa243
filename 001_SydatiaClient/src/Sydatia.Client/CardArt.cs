/*
 * Builds WPF visuals for playing cards: full faces, corner-only faces, backs, and small
 * rank-and-suit or suit-only chips. Brushes, fonts, geometries and effects are created once as
 * frozen static fields and reused by every element, while each public call returns a new element
 * tree. Ink picks the colour for a card from either the four-colour scheme or the red/black split.
 * Front layers two corner indexes, one rotated half a turn, over pips for low ranks, a large suit
 * sign for the ace, or a framed rank for face cards. Shadow and Glow are exposed for callers to
 * apply to card elements.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;

namespace Sydatia.Client;

/// <summary>Карты «взаправду»: белая бумага, чёрно-красные масти, рубашка с узором.
/// Ранги — шрифт "Georgia, Segoe UI Symbol", значки мастей — Segoe UI Symbol.</summary>
internal static class CardArt
{
    /// <summary>
    /// Card size in device-independent units; Front, CornerFace, Back, Index and Pips all size to
    /// it, and pip positions are fractions of it.
    /// </summary>
    public const double W = 88, H = 124;

    // Frozen: карты рисуются сотни раз; замороженная кисть/эффект не меняется при ресайзе.
    private static T Frz<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private static readonly FontFamily SuitFamily = new("Segoe UI Symbol");
    /// <summary>
    /// The typeface is needed because FormattedText builds suit geometry from it in SuitMark and
    /// Pips, while SuitFamily serves plain TextBlocks.
    /// </summary>
    private static readonly Typeface SuitFace = new("Segoe UI Symbol");     // начертание для Geometry значков
    private static readonly Brush RedInk = Frz(new SolidColorBrush(Color.FromRgb(0xC4, 0x1E, 0x30)));
    private static readonly Brush BlackInk = Frz(new SolidColorBrush(Color.FromRgb(0x1A, 0x1E, 0x2B)));
    private static readonly Brush GreenInk = Frz(new SolidColorBrush(Color.FromRgb(0x1E, 0x8A, 0x3C)));
    private static readonly Brush BlueInk = Frz(new SolidColorBrush(Color.FromRgb(0x1F, 0x5F, 0xC4)));
    /// <summary>
    /// A 90-degree angle runs the gradient vertically, from white at the top to cream at the
    /// bottom.
    /// </summary>
    private static readonly Brush FaceFill = Frz(new LinearGradientBrush(Colors.White, Color.FromRgb(0xF2, 0xEE, 0xE4), 90));
    private static readonly Brush Edge = Frz(new SolidColorBrush(Color.FromRgb(0xC9, 0xC1, 0xB0)));
    private static readonly Brush CrownGold = Frz(new SolidColorBrush(Color.FromRgb(0xC0, 0x8A, 0x1E)));
    private static readonly FontFamily Serif = new("Georgia, Segoe UI Symbol");  // символы добирает Segoe UI Symbol
    /// <summary>
    /// Raw coordinates spill past 0..32, but the King's Path uses Stretch.Uniform in a 20×11 box,
    /// so only the shape's proportions matter.
    /// </summary>
    private static readonly Geometry Crown = Frz(Geometry.Parse("M0,16 L-2,0 L8,8 L15,-4 L22,8 L32,0 L30,16 Z"));
    private static readonly Brush Gold = Frz(new SolidColorBrush(Color.FromRgb(0xE8, 0xC7, 0x7A)));
    private static readonly Brush BackFill = Frz(new LinearGradientBrush(Color.FromRgb(0xB0, 0x22, 0x3A), Color.FromRgb(0x6A, 0x0E, 0x20), 45));
    /// <summary>
    /// Called during static initialisation, so the pattern is built once and shared by every back.
    /// </summary>
    private static readonly Brush BackPattern = MakePattern();
    /// <summary>
    /// Direction 270 casts the shadow straight down beneath the card.
    /// </summary>
    public static readonly Effect Shadow = Frz(new DropShadowEffect { BlurRadius = 9, ShadowDepth = 2, Opacity = 0.35, Direction = 270 });
    /// <summary>
    /// With zero depth the shadow is centred on the element, giving an even golden halo.
    /// </summary>
    public static readonly Effect Glow = Frz(new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 1, Color = Color.FromRgb(0xFF, 0xD3, 0x5C) });

    private static Brush MakePattern()
    {
        // Alpha 56 of 255 keeps the diamond lines faint; freezing the DrawingBrush below also
        // freezes this pen.
        var tile = new Pen(new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)), 0.8);
        // A diamond touching the midpoints of a 10×10 tile; with an absolute 10×10 viewport it
        // repeats every 10 units whatever the size of the area being filled.
        var d = Geometry.Parse("M 5,0 L 10,5 L 5,10 L 0,5 Z");
        return Frz(new DrawingBrush(new GeometryDrawing(null, tile, d))
        { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 10, 10), ViewportUnits = BrushMappingMode.Absolute });
    }

    /// <summary>Мини-карта: ранг сверху, масть снизу, на белой бумаге.
    /// <paramref name="four"/> — цвета четырёхцветной колоды.</summary>
    public static FrameworkElement Mini(Card c, bool four = false)
    {
        // Mini chips are 26×36, far smaller than W×H, so only rank and suit are shown.
        var ink = Ink(c, four);
        var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(new TextBlock { Text = c.RankText, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -2, 0, -3) });
        col.Children.Add(new TextBlock { Text = c.SuitText, FontFamily = SuitFamily, FontSize = 14, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center });
        return new Border { Width = 26, Height = 36, CornerRadius = new CornerRadius(4), Background = FaceFill, BorderBrush = Edge, BorderThickness = new Thickness(1), Child = col };
    }

    /// <summary>Лицевая сторона карты только с угловым индексом: ранг и масть в левом верхнем углу.</summary>
    public static UIElement CornerFace(Card c, bool four = false)
    {
        var ink = Ink(c, four);
        var corner = new StackPanel { Margin = new Thickness(5, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        corner.Children.Add(new TextBlock { Text = c.RankText, FontFamily = Serif, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center });
        corner.Children.Add(new TextBlock { Text = c.SuitText, FontFamily = SuitFamily, FontSize = IndexSuitSize, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -4, 0, 0) });
        return new Border { Width = W, Height = H, CornerRadius = new CornerRadius(8), Background = FaceFill, BorderBrush = Edge, BorderThickness = new Thickness(1), Child = corner };
    }

    private const double IndexSuitSize = 21;

    /// <summary>
    /// In four-colour mode suit 0 is black, 1 green, 2 blue, and any other value red; otherwise
    /// only IsRed decides between red and black.
    /// </summary>
    private static Brush Ink(Card c, bool four) => four ? c.Suit switch
    {
        0 => BlackInk,
        1 => GreenInk,
        2 => BlueInk,
        _ => RedInk,
    } : (c.IsRed ? RedInk : BlackInk);

    /// <summary>Рубашка: белый кант вокруг бордового поля с узором + пиковый медальон в золотой обводке.</summary>
    public static UIElement Back()
    {
        // A 34-unit maroon disc with a gold rim and a gold spade, centred over the pattern.
        var medallion = new Grid
        {
            Width = 34, Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        medallion.Children.Add(new Ellipse { Fill = BackFill, Stroke = Gold, StrokeThickness = 1.4 });
        medallion.Children.Add(new TextBlock
        {
            Text = "♠", FontSize = 18, Foreground = Gold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0),
        });
        var felt = new Grid();
        // The 4-unit margin leaves a band of plain maroon between the white rim and the
        // gold-bordered patterned field.
        felt.Children.Add(new Border { CornerRadius = new CornerRadius(4), BorderBrush = Gold, BorderThickness = new Thickness(1.2), Margin = new Thickness(4), Background = BackPattern });
        felt.Children.Add(medallion);
        // Layers from the outside in: white card with 5-unit padding forming the rim, maroon
        // panel, then the pattern frame and medallion.
        return new Border
        {
            Width = W, Height = H, CornerRadius = new CornerRadius(8),
            Background = Brushes.White, BorderBrush = Edge, BorderThickness = new Thickness(1), Padding = new Thickness(5),
            Child = new Border { CornerRadius = new CornerRadius(5), Background = BackFill, Child = felt },
        };
    }

    /// <summary>Мини-карта без ранга — только знак масти <paramref name="suit"/>.</summary>
    public static FrameworkElement Blank(int suit, bool four = false)
    {
        var pip = new Card(2, suit);                          // ранг не важен, нужна только масть
        var f = new Border
        {
            Width = 26, Height = 36, CornerRadius = new CornerRadius(4),
            BorderBrush = Edge, BorderThickness = new Thickness(1),
            Background = FaceFill,
            Child = new TextBlock
            { Text = pip.SuitText,
              FontFamily = SuitFamily,
              FontSize = 20,
              Foreground = Ink(pip, four),
              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        return f;
    }

    /// <summary>Лицевая сторона карты <paramref name="c"/>: индексы в двух углах, очки для 2–10,
    /// крупный знак масти для туза, рамка с рангом для фигур.</summary>
    public static UIElement Front(Card c, bool four = false)
    {
        var ink = Ink(c, four);
        var root = new Grid { Width = W, Height = H };
        // Two full-size Index overlays: the second is rotated half a turn, which puts its stack in
        // the bottom-right corner.
        root.Children.Add(Index(c, ink, false));
        root.Children.Add(Index(c, ink, true));

        // Ranks up to Ten get pips; only ranks above that are tested for Ace, and everything left
        // is drawn as a face card.
        if (c.Rank <= Card.Ten)
            root.Children.Add(Pips(c, ink));
        else if (c.Rank == Card.Ace)
            // Туз: один крупный знак масти посередине.
            root.Children.Add(new TextBlock
            { Text = c.SuitText, FontSize = 50, HorizontalAlignment = HorizontalAlignment.Center,
              VerticalAlignment = VerticalAlignment.Center, Foreground = ink, Margin = new Thickness(0, -4, 0, 0) });
        else
        {
            // Фигуры: двойная рамка, внутри ранг и знак масти.
            var frames = new Grid { Margin = new Thickness(24, 8, 24, 8) };
            frames.Children.Add(new Border { CornerRadius = new CornerRadius(4), BorderBrush = ink, BorderThickness = new Thickness(0.9) });
            frames.Children.Add(new Border { Margin = new Thickness(2.5), CornerRadius = new CornerRadius(3), BorderBrush = ink, BorderThickness = new Thickness(0.5) });
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            // Король — с короной.
            if (c.Rank == Card.King) col.Children.Add(new Path { Data = Crown, Fill = CrownGold, Width = 20, Height = 11, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 1) });
            // The King's rank is set 4 points smaller to make room for the crown above it.
            col.Children.Add(new TextBlock { Text = c.RankText, FontFamily = Serif, FontSize = c.Rank == Card.King ? 34 : 38, FontWeight = FontWeights.Bold, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -5, 0, 3) });
            col.Children.Add(SuitMark(c, 18, ink));
            frames.Children.Add(col);
            root.Children.Add(frames);
        }

        return new Border { Width = W, Height = H, CornerRadius = new CornerRadius(8), Background = FaceFill, BorderBrush = Edge, BorderThickness = new Thickness(1), Child = root };
    }

    // Десятку компактим: две цифры ранга в полный размер не помещаются в угол.
    /// <summary>Угловой индекс (ранг над мастью); <paramref name="flipped"/> — в противоположном углу, повёрнутый на 180°.</summary>
    private static UIElement Index(Card c, Brush ink, bool flipped)
    {
        // Ten gets a 1-unit smaller left margin and a 15-point rank instead of 17, per the comment
        // above.
        var stack = new StackPanel
        {
            Margin = new Thickness(c.Rank == Card.Ten ? 3 : 4, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        stack.Children.Add(new TextBlock { Text = c.RankText, FontFamily = Serif, FontSize = c.Rank == Card.Ten ? 15 : 17, FontWeight = FontWeights.Bold, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = c.SuitText, FontFamily = SuitFamily, FontSize = IndexSuitSize, Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -3, 0, 0) });
        // The wrapper covers the whole card, so rotating it 180° around its centre moves the
        // top-left stack to the bottom-right and turns it upside down.
        var wrap = new Grid { Width = W, Height = H };
        wrap.Children.Add(stack);
        if (flipped)
        {
            wrap.RenderTransformOrigin = new Point(0.5, 0.5);
            wrap.RenderTransform = new RotateTransform(180);
        }
        return wrap;
    }

    /// <summary>Знак масти как Path с геометрией глифа Segoe UI Symbol, растянутый точно по своим границам.</summary>
    private static Path SuitMark(Card c, double fs, Brush ink)
    {
        // Glyph geometry built at the origin carries the font's side bearings and ascent, so its
        // bounds do not start at zero.
        var ft = new FormattedText(c.SuitText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SuitFace, fs, ink, 1)
                 .BuildGeometry(new Point(0, 0));
        var r = ft.Bounds;
        // Sizing the Path to the bounds with Stretch.Fill maps the glyph's bounding box exactly
        // onto the element, with no font padding around it.
        return new Path { Data = ft, Fill = ink, Width = r.Width, Height = r.Height, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center };
    }

    /// <summary>Очки карты <paramref name="c"/> (2–10): знаки масти по классической раскладке, нижние перевёрнуты.</summary>
    private static UIElement Pips(Card c, Brush ink)
    {
        // xs holds vertical positions for three-pip columns; v2 gives four evenly spread rows for
        // 9 and 10.
        double[] xs = { 0.2, 0.5, 0.8 }, v2 = { .215, .405, .595, .785 };
        var pts = new List<(double X, double Y)>();
        void Col(double x, double[] ys) { foreach (var y in ys) pts.Add((x, y)); }
        // Nines and tens use the smaller 17-point pips.
        bool f = c.Rank >= Card.Nine;
        // Side columns sit at 0.36 and 0.64 of the width, with the centre column at 0.5.
        const double L = 0.36, C = 0.5, R = 1 - L;
        double fs = f ? 17 : 20;   // у 9 и 10 знаки мельче, иначе столбцы сливаются

        // Each case adds exactly as many points as the rank: 7 gives three left, three right and
        // one centre pip at 0.35; 10 gives four per side plus two in the centre.
        switch (c.Rank)
        {
            case 2: pts.Add((C, .2)); pts.Add((C, .8)); break;
            case 3: Col(C, xs); break;
            case 4: Col(L, new[] { .2, .8 }); Col(R, new[] { .2, .8 }); break;
            case 5: Col(L, new[] { .2, .8 }); Col(R, new[] { .2, .8 }); pts.Add((C, .5)); break;
            case 6: Col(L, xs); Col(R, xs); break;
            case 7: Col(L, xs); Col(R, xs); pts.Add((C, .35)); break;
            case 8: Col(L, xs); Col(R, xs); pts.Add((C, .35)); pts.Add((C, .65)); break;
            case 9: Col(L, v2); Col(R, v2); pts.Add((C, .5)); break;
            default: Col(L, v2); Col(R, v2); pts.Add((C, .315)); pts.Add((C, .685)); break;
        }

        // One frozen geometry is shared by every pip Path on the card instead of being rebuilt per
        // pip.
        var suitGeom = new FormattedText(c.SuitText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SuitFace, fs, ink, 1)
                       .BuildGeometry(new Point(0, 0));
        suitGeom.Freeze();
        var r = suitGeom.Bounds;

        var pan = new Canvas { Width = W, Height = H };
        foreach (var (px, py) in pts)
        {
            var p = new Path { Data = suitGeom, Fill = ink };
            // Offsetting by the bounds puts the glyph's visual centre on the target point: px 0.36
            // on an 88-wide card centres the pip 31.68 units from the left.
            Canvas.SetLeft(p, px * W - r.X - r.Width / 2);
            Canvas.SetTop(p, py * H - r.Y - r.Height / 2);
            // Only pips below the middle are turned, around the glyph's own centre; a centre pip
            // at exactly 0.5, as on 5 and 9, stays upright.
            if (py > .5) p.RenderTransform = new RotateTransform(180, r.X + r.Width / 2, r.Y + r.Height / 2);
            pan.Children.Add(p);
        }
        return pan;
    }
}
