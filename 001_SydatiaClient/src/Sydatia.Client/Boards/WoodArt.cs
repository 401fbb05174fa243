/*
 * Builds a frozen DrawingBrush of a 100×100 wood texture: a light-to-dark gradient at 75 degrees
 * overlaid with thin wavy Bezier fibers. A seeded Random makes the pattern the same for the same
 * arguments. Tabletop is one shared instance built with 180 fibers.
 */
using System.Windows;
using System.Windows.Media;

namespace Sydatia.Client.Boards;

internal static class WoodArt
{
    public static readonly Brush Tabletop = Grain("#594337", "#2B201B", 29, 180);

    public static Brush Grain(string light, string dark, int seed, int fibers = 26)
    {
        // Stroke width shrinks linearly and wave amplitude by the square root as fibers grow past
        // 26; at 180 fibers scale≈0.144 and density≈0.38.
        double scale = 26.0 / fibers, density = Math.Sqrt(scale);
        var box = new Rect(0, 0, 100, 100);
        var art = new DrawingGroup();
        var rng = new Random(seed);
        using (var cx = art.Open())
        {
            // The clip keeps wide strokes and curve overshoot inside the box.
            cx.PushClip(new RectangleGeometry(box));
            cx.DrawRectangle(new LinearGradientBrush((Color)ColorConverter.ConvertFromString(light), (Color)ColorConverter.ConvertFromString(dark), 75), null, box);
            for (int i = 0; i < fibers; i++)
            {
                // Each fiber lies in its own horizontal band of height 100/fibers, jittered within
                // that band.
                double y = 100.0 * (i + rng.NextDouble()) / fibers;
                double amp = (rng.NextDouble() * 9.0 - 4.5) * density;
                // Every third fiber spans the full width in a dark tint; the rest cover a random
                // partial span in a light tint.
                bool maple = i % 3 == 0;
                double x0 = maple ? 0 : rng.NextDouble() * 45, x1 = maple ? 100 : 55 + rng.NextDouble() * 45;
                var geo = new StreamGeometry();
                using (var g = geo.Open())
                {
                    g.BeginFigure(new Point(x0, y), false, false);
                    // Control points at +amp and -amp make each fiber an S-shaped wave.
                    g.BezierTo(new Point(x0 + (x1 - x0) * 0.35, y + amp), new Point(x0 + (x1 - x0) * 0.7, y - amp), new Point(x1, y + amp), true, false);
                }
                var pen = new Pen(new SolidColorBrush(maple ? Color.FromArgb(37, 85, 44, 21) : Color.FromArgb(37, 255, 235, 196)), (0.22 + rng.NextDouble() * 0.52) * scale);
                cx.DrawGeometry(null, pen, geo);
            }
            cx.Pop();
        }
        var brush = new DrawingBrush(art);
        // Freezing makes the brush read-only, so it can be shared as a static field.
        brush.Freeze();
        return brush;
    }
}
