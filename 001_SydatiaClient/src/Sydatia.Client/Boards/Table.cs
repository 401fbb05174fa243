using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Sydatia.Client.Boards;

/// <summary>
/// The casino room: a dark stage holding a green baize with rounded ends inside a leather rail.
/// Dealer — through <see cref="DealerChip"/>.
/// </summary>
internal static class Table
{
    public const double OpponentCardScale = 0.9;
    public const double RailW = 18;
    /// <summary>
    /// Dealer() hard-codes half of this (15) for its corner radius, and Put uses 15 to centre the
    /// token, so these move together.
    /// </summary>
    private const double DealerSize = 30;

    // ── palette ──
    public static readonly Brush Room = Frozen(new RadialGradientBrush(
        Color.FromRgb(54, 64, 68),   // --stage-2  #364044  (0.22, 0.26, 0.28)
        Color.FromRgb(22, 27, 30)) { RadiusX = 0.75, RadiusY = 0.8 }); // --stage-1 / --stage-3

    private static readonly Brush LogoInk = Frozen(new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)));
    private static readonly Brush Nap = MakeNap();

    // ── felt close-up ──
    public static readonly Thickness PokerRail = new(118, 72, 118, 108);

    // Rail bands: random stitch bands plus three fixed edge rings.
    private static readonly (double Inset, Brush Stroke, double Width, DoubleCollection? Dash, double Offset)[] Rail = MakeRail();

    /// <summary>
    /// Disc picks a colour by index modulo this length, so chip i and chip i + 5 share a colour.
    /// </summary>
    private static readonly Brush[] ChipFill = new[] { "#C8323C", "#2E6FD0", "#2E9E5B", "#24262E", "#E0A82E" }
        .Select(h => Frozen((Brush)new BrushConverter().ConvertFromString(h)!)).ToArray();

    private static readonly Brush DealerFace = Frozen(new RadialGradientBrush(Colors.White, Color.FromRgb(221, 216, 204))
    { GradientOrigin = new Point(0.35, 0.3) });
    private static readonly Brush DealerRim = Frozen(new SolidColorBrush(Color.FromRgb(154, 147, 132)));

    /// <summary>
    /// Centred baize + warm leather rail, filling its parent inside the given rail margin.
    /// </summary>
    public static FrameworkElement Felt(Thickness rail)
    {
        // The baize carries a faint "НАСТОЛКИН" wordmark and an inner ring. Both are decorative.
        Border inner = new()
        {
            Margin = new Thickness(12),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Color.FromArgb(69, 232, 200, 128)),
        };
        Border nap = new() { Background = Nap }; // the weave sits on the baize itself
        TextBlock logo = new() { Text = "НАСТОЛКИН", FontWeight = FontWeights.Black, Foreground = LogoInk,
            IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Children stack in insertion order: weave at the back, wordmark over it, inner ring on
        // top.
        Grid cloth = new();
        cloth.Children.Add(nap);
        cloth.Children.Add(logo);
        cloth.Children.Add(inner);
        Border baize = new()
        {
            // Baize colour: a soft radial light over the green cloth.
            Background = new RadialGradientBrush(Color.FromRgb(35, 122, 86), Color.FromRgb(15, 64, 45)) { RadiusX = 0.6, RadiusY = 0.65 },
            Child = cloth,
        };

        // Leather rail: three gradient stops from top to bottom.
        Border railBand = new()
        {
            BorderThickness = new Thickness(RailW),
            BorderBrush = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(122, 82, 51), 0.0),   // --rail-top
                new GradientStop(Color.FromRgb(90, 56, 32), 0.45),   // --rail-mid
                new GradientStop(Color.FromRgb(58, 34, 18), 1.0),    // --rail-bottom
            }, 90),
            Child = baize,
        };
        // The rings are added to this grid after the rail band, so they draw over the leather. Hit
        // testing is off, so the felt never takes clicks meant for the board.
        Grid table = new()
        {
            Margin = rail, IsHitTestVisible = false,
            Children = { railBand },
            Effect = new DropShadowEffect
            {
                BlurRadius = 34, ShadowDepth = 8, Direction = 270, Opacity = 0.6, Color = Colors.Black,
            },
        };
        // Once sized the felt does not change, so it is cached as a bitmap rather than redrawn
        // from gradients, dashes and shadow.
        table.CacheMode = new BitmapCache();

        // Each ring keeps its inset so the resize handler can shrink its corner radius by the same
        // amount and stay concentric with the rail.
        var rings = Rail.Select(x => (r: new Rectangle
        {
            Margin = new Thickness(x.Inset), Stroke = x.Stroke, StrokeThickness = x.Width,
            StrokeDashArray = x.Dash, StrokeDashOffset = x.Offset,
        }, x.Inset)).ToList();
        foreach ((Rectangle r, _) in rings)
        {
            table.Children.Add(r);
        }

        // Rounded ends: every corner radius is half the height, minus the element's own inset.
        railBand.SizeChanged += (_, e) =>
        {
            // Worked numbers: a rail 400 high gives mid 200, baize radius 182, a ring at inset 14
            // with radius 186, and a logo at font 44 with a 48 bottom margin.
            double mid = e.NewSize.Height / 2;
            foreach ((Rectangle r, double inset) in rings)
            {
                // Math.Max keeps each radius non-negative when the table is shorter than twice its
                // inset.
                r.RadiusX = r.RadiusY = Math.Max(0, mid - inset);
            }
            railBand.CornerRadius = new CornerRadius(mid);
            logo.FontSize = Math.Max(12, e.NewSize.Height * 0.11);
            logo.Margin = new Thickness(0, 0, 0, e.NewSize.Height * 0.12);
            baize.CornerRadius = nap.CornerRadius = new CornerRadius(Math.Max(0, mid - RailW));
            inner.CornerRadius = new CornerRadius(Math.Max(0, mid - DealerSize));
        };

        return table;
    }

    /// <summary>Cloth weave texture: grey fibres with equal R, G and B, so it adds no colour cast.</summary>
    private static Brush MakeNap()
    {
        // Fixed seed, so the weave is the same on every run and every board.
        Random R = new(11);
        var b = new byte[128 * 128 * 4];
        // Pbgra32 is premultiplied, so colour bytes must not exceed alpha. mid is either alpha or
        // 0, which keeps that rule. Alpha is at most 14.
        for (int i = 0; i < 128 * 128; i++)
        {
            double u = R.NextDouble() * 2 - 1;                      // signed fibre, zero mean
            byte alpha = (byte)(Math.Abs(u) * 14);                  // fibre strength
            byte mid = u > 0 ? alpha : (byte)0;                     // +fibre light, -fibre dark
            b[i * 4] = b[i * 4 + 1] = b[i * 4 + 2] = mid;
            b[i * 4 + 3] = alpha;                                   // R=G=B always
        }
        // Stride is 128 px × 4 bytes = 512. The absolute 128 px viewport tiles the bitmap at its
        // native size.
        ImageBrush nap = new(BitmapSource.Create(128, 128, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, b, 128 * 4))
        {
            Viewport = new Rect(0, 0, 128, 128), ViewportUnits = BrushMappingMode.Absolute,
            TileMode = TileMode.Tile, Stretch = Stretch.None,
        };
        return Frozen(nap);
    }

    /// <summary>One band set build: fourteen dashed stitch bands, then the inner, middle and outer edge rings.</summary>
    private static (double Inset, Brush Stroke, double Width, DoubleCollection? Dash, double Offset)[] MakeRail()
    {
        static Brush V(byte top, byte bottom, byte r, byte g, byte b) => Frozen(new LinearGradientBrush(
            Color.FromArgb(top, r, g, b), Color.FromArgb(bottom, r, g, b), 90));
        // Seed 7 fixes the stitch pattern, so every table looks the same.
        Random R = new(7);
        var list = new List<(double, Brush, double, DoubleCollection?, double)>();
        for (int i = 0; i < 14; i++)
        {
            bool dark = R.NextDouble() < 0.65;
            byte a = (byte)(dark ? 40 + R.Next(32) : 16 + R.Next(16));
            Brush col = Frozen(new SolidColorBrush(dark ? Color.FromArgb(a, 26, 12, 4) : Color.FromArgb(a, 255, 226, 184)));
            double thick = 0.5 + R.NextDouble() * 0.7;
            var dash = new DoubleCollection();
            // StrokeDashArray counts in stroke thicknesses, so dividing by thick keeps dashes
            // 40–200 px and gaps 6–46 px whatever the stroke width.
            for (int g = 0; g < 4; g++) { dash.Add((40 + R.NextDouble() * 160) / thick); dash.Add((6 + R.NextDouble() * 40) / thick); }
            dash.Freeze();
            // Insets of 2.5–15.5 keep the stitches within the 18 px rail. The random offset
            // staggers where each dash pattern starts.
            list.Add((2.5 + R.NextDouble() * 13, col, thick, dash, R.NextDouble() * 300)); // deterministic stitch bands
        }
        // Edge rings go last so they draw over the stitch bands.
        list.Add((1.5, V(80, 10, 255, 240, 216), 4, null, 0));   // light inner edge
        list.Add((14,  V(30, 110, 0, 0, 0),     4, null, 0));   // dark mid band
        list.Add((0,   V(40, 150, 0, 0, 0),     1.5, null, 0));  // outer edge
        return list.ToArray();
    }

    /// <summary>Room background plus the felt. Insert guarantees z-order regardless of call site.</summary>
    public static void Dress(Board b, Thickness rail) { b.Background = Room; b.Children.Insert(0, Felt(rail)); }

    /// <summary>Seat anchor (card centre) for seat j of k, walking around the table.</summary>
    /// <remarks>
    /// leftFirst mirrors the walk. Two seats sit at fixed angles; more than five seats widen the
    /// walk by a band at each end (crowd), and crowded seats low on the table drop by one dealer size.
    /// </remarks>
    public static Point Seat(int j, int k, double W, double H, bool leftFirst, out bool crowd)
    {
        // Worked numbers: k = 3 gives θ = 135°, 90° and 45°, so x ≈ 0.78W, 0.5W and 0.22W, and
        // seat 0 is on the right unless leftFirst. k = 6 widens the arc by 0.45 rad at each end,
        // which puts seat 0 at θ ≈ 3.01 rad. Its sin ≈ 0.13 is below 0.2, so it drops 30 px.
        crowd = k > 5;
        double a = crowd ? 0.45 : 0;                                  // half-angle of the end bands
        double dcx = W / 2, dcy = H * 0.42;
        double theta = k == 2
            ? (j == 0 ? 155 : 25) * Math.PI / 180
            : Math.PI + a - (j + 1) * (Math.PI + 2 * a) / (k + 1);
        if (leftFirst) { theta = Math.PI - theta; }
        double x = dcx - Math.Cos(theta) * W * 0.4;
        double y = dcy - Math.Sin(theta) * H * (crowd ? 0.34 : 0.3) - (crowd ? 30 : 40);
        if (crowd && Math.Sin(theta) < 0.2) { y += DealerSize; }
        return new Point (x, y);
    }

    /// <summary>Remove layer children after a delay unless still live, so overlapping ghost animations never drop each other mid-fly.</summary>
    public static void SweepLater(Canvas layer, Func<IEnumerable<UIElement>> live, int ms = 1000)
    {
        DispatcherTimer t = new() { Interval = TimeSpan.FromMilliseconds(ms) };
        // live() is read when the timer fires, not when scheduling, so sprites created in between
        // are kept.
        t.Tick += (_, _) => { t.Stop(); HashSet<UIElement> keep = live().ToHashSet();
            foreach (UIElement e in layer.Children.OfType<UIElement>().Where(e => !keep.Contains(e)).ToList()) { layer.Children.Remove(e); } };
        t.Start();
    }

    /// <summary>Coloured chip disc with a dashed white rim.</summary>
    public static Ellipse Disc(double size, int i) => new()
    {
        Width = size, Height = size, Fill = ChipFill[i % ChipFill.Length],
        Stroke = Brushes.White, StrokeThickness = size / 7,
        StrokeDashArray = new DoubleCollection { 1.2, 1.2 }, IsHitTestVisible = false,
    };

    /// <summary>In-seat pot read: a pile of chip discs (one to five) next to a label.</summary>
    public static FrameworkElement Stack(string label, int n)
    {
        // n outside 1..5 is clamped, so zero still shows one disc. For n = 3 the canvas is 27 high
        // with disc tops at 7, 3.5 and 0, so later discs sit higher and draw on top.
        n = Math.Clamp(n, 1, 5);
        Canvas stack = new() { Width = 20, Height = 20 + (n - 1) * 3.5, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < n; i++)
        {
            Ellipse c = Disc(20, i);
            Canvas.SetTop(c, (n - 1 - i) * 3.5);
            stack.Children.Add(c);
        }
        return new StackPanel { Orientation = Orientation.Horizontal, IsHitTestVisible = false,
            Children = { stack, new Border { Background = Theme.Surface80, CornerRadius = Theme.RSm, Padding = new Thickness(8, 3, 8, 4), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = label, FontSize = 13, Foreground = Theme.Text } } } };
    }

    /// <summary>
    /// Chips flying from a to b, staggered 50ms apart after the delay; each chip removes itself on landing.
    /// </summary>
    public static void FlyChips(Canvas fx, Point a, Point b, int delay, int count, int dur = 420)
    {
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        for (int i = 0; i < count; i++)
        {
            // RailW (18) is the chip size, and the −9 offsets centre it on a and b.
            Ellipse x = Disc(RailW, i);
            // Chips fan −5, 0, +5 px sideways and each rises 2 px, so a group reads as a pile. The
            // offset is kept all the way to b.
            double ox = (i % 3 - 1) * 5, oy = -i * 2;
            // Opacity starts at 0 so each chip stays hidden until its staggered BeginTime.
            Canvas.SetLeft(x, a.X - 9 + ox); Canvas.SetTop(x, a.Y - 9 + oy); x.Opacity = 0;
            fx.Children.Add(x);
            TimeSpan t = TimeSpan.FromMilliseconds(delay + i * 50);
            TimeSpan d = TimeSpan.FromMilliseconds(dur);
            var slide = new DoubleAnimation(a.X - 9 + ox, b.X - 9 + ox, d) { BeginTime = t, EasingFunction = ease };
            // Only the horizontal slide removes the chip. It ends together with the vertical slide
            // because both share begin time and duration.
            slide.Completed += (_, _) => fx.Children.Remove(x);
            x.BeginAnimation(Canvas.LeftProperty, slide);
            x.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(a.Y - 9 + oy, b.Y - 9 + oy, d) { BeginTime = t, EasingFunction = ease });
            x.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(60)) { BeginTime = t });
        }
    }

    /// <summary>Cream dealer button with a black "D".</summary>
    public static Border Dealer() => new()
    {
        Width = DealerSize, Height = DealerSize, CornerRadius = new CornerRadius(15),
        Background = DealerFace, IsHitTestVisible = false, BorderBrush = DealerRim, BorderThickness = new Thickness(1.5),
        Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 3, Direction = 270, Opacity = 0.55, Color = Colors.Black },
        Child = new TextBlock { Text = "D", FontSize = 16, FontWeight = FontWeights.Black, Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    /// <summary>The dealer token, remembering its seat between redraws.</summary>
    /// <remarks>
    /// When the dealer seat changes, the token slides from its previous spot to the new one over 400ms.
    /// Redrawing during the slide resumes it at the elapsed point; later redraws place it directly.
    /// </remarks>
    public sealed class DealerChip
    {
        /// <summary>
        /// −1 means no seat yet, so the first Put places the token without a slide.
        /// </summary>
        private int seat = -1;
        private Point at, from;
        private DateTime moveAt;

        public void Put(Canvas layer, int dealer, Point to)
        {
            if (dealer != seat)
            {
                // The slide starts from where the token was last drawn. With no earlier seat, from
                // equals to and no animation runs.
                from = seat >= 0 ? at : to;
                seat = dealer;
                moveAt = DateTime.Now;
            }
            at = to;
            Border d = Dealer();
            Canvas.SetLeft(d, to.X - 15);
            Canvas.SetTop(d, to.Y - 15);
            layer.Children.Add(d);
            // ago is zero or negative: milliseconds since the seat last changed. A negative
            // BeginTime starts the animation already that far in, which is how a redraw mid-slide
            // resumes it. After 400 ms, or with no distance to cover, the token is just placed.
            double ago = (moveAt - DateTime.Now).TotalMilliseconds;
            if (ago + 400 <= 0 || from == to) { return; }
            TranslateTransform tr = new();
            d.RenderTransform = tr;
            TimeSpan dur = TimeSpan.FromMilliseconds(400);
            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            tr.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(from.X - to.X, 0, dur) { BeginTime = TimeSpan.FromMilliseconds(ago), EasingFunction = ease });
            tr.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(from.Y - to.Y, 0, dur) { BeginTime = TimeSpan.FromMilliseconds(ago), EasingFunction = ease });
        }
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared by every element that uses these statics.
    /// </summary>
    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}
