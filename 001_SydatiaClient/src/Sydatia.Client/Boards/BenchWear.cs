/*
 * Builds a bench surface that ignores the mouse: a grid filled with a packaged texture, with a
 * drop shadow and two tilted, faded inscriptions on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Sydatia.Client.Boards;

/// Поверхность скамейки для домино: текстура с тенью и две надписи на ней.
static class BenchWear
{
    public static FrameworkElement Surface()
    {
        BitmapImage wear = new(new("pack://application:,,,/Sydatia;component/DominoBench.png"));
        // Freezing makes the bitmap read-only, so WPF skips change tracking for it.
        wear.Freeze();
        Grid g = new() {
            Margin = new(18, 74, 18, 16), IsHitTestVisible = false,
            Background = new ImageBrush(wear) { Stretch = Stretch.Fill },
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 4,
                                            Direction = 270, Opacity = .48 }
        };
        // Five equal rows. The text goes only in rows 1 and 3, so rows 0, 2 and 4 are spacers and
        // the height splits into fifths.
        for (int i = 0; i < 5; i++)
            g.RowDefinitions.Add(new RowDefinition());
        foreach (int row in new[] { 1, 3 })   // строки с надписями
        {
            // Row 1 gets the smaller left-aligned line tilted -6°, row 3 the larger right-aligned
            // one tilted 8°. Alpha 115 of 255, about 45%, lets the texture show through.
            TextBlock t = new() {
                Text = row == 1 ? "ЗДЕСЬ БЫЛ ВАСЯ" : "7 : 0",
                FontFamily = new("Segoe Print"), FontSize = row == 1 ? 17 : 21,
                Foreground = new SolidColorBrush(Color.FromArgb(115, 42, 29, 20)),
                Margin = new(56, 0, 56, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = row == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                RenderTransform = new RotateTransform(row == 1 ? -6 : 8)
            };
            Grid.SetRow(t, row);
            g.Children.Add(t);
        }
        return g;
    }
}
