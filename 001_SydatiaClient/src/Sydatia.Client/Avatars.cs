/*
 * Builds circular avatar badges for room participants from two fixed palettes of 16 emoji and 8
 * colours, picked by index. View stacks a coloured circle, an optional accent ring from
 * Theme.Accent and a centred emoji glyph in a square grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sydatia.Client;

/// <summary>Набор из 16 иконок и 8 цветов для аватаров участников комнаты.</summary>
internal static class Avatars
{
    /// <summary>
    /// Callers pass positions in this array; View clamps any index outside 0–15 to the nearest end.
    /// </summary>
    public static readonly string[] Icons = { "🐱", "🐶", "🦊", "🐻", "🐼", "🐸", "🐵", "🦁",
                                              "☠", "♛", "★", "⚡", "♠", "♥", "☕", "😎" };

    /// <summary>
    /// Eight colours, chosen by index; each is frozen by Frz so one shared instance can be reused
    /// by every avatar.
    /// </summary>
    public static readonly Brush[] Colors = { Frz(0x5B, 0x8D, 0xEF), Frz(0xE0, 0x7A, 0x5F),
                                              Frz(0x3E, 0x9C, 0x6B), Frz(0xC7, 0x7D, 0xD8),
                                              Frz(0xE6, 0xA5, 0x32), Frz(0x4E, 0xC5, 0xC1),
                                              Frz(0xD9, 0x53, 0x4F), Frz(0x6B, 0x72, 0x80) };

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared between elements and threads.
    /// </summary>
    private static Brush Frz(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }

    /// <summary>Круг выбранного цвета с эмодзи. <paramref name="ring"/> — обводка кольцом акцентного цвета.</summary>
    public static FrameworkElement View(int icon, int color, double size, bool ring = false)
    {
        var root = new Grid { Width = size, Height = size };
        // Clamping turns out-of-range input into the nearest colour instead of throwing, e.g.
        // color 12 gives index 7 and -1 gives 0.
        root.Children.Add(new Ellipse { Fill = Colors[Math.Clamp(color, 0, Colors.Length - 1)] });
        // The ring's negative margin draws it 4 units outside the filled circle on every side.
        if (ring)
            root.Children.Add(new Ellipse { Stroke = Theme.Accent, StrokeThickness = 2, Margin = new Thickness(-4) });
        // Glyph height follows the badge: size 40 gives a font size of 19.2.
        root.Children.Add(new TextBlock
        {
            Text = Icons[Math.Clamp(icon, 0, Icons.Length - 1)],
            FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol"), FontSize = size * 0.48,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return root;
    }
}
