/*
 * Shows a Die as a WPF image by rendering it into a WriteableBitmap at the device's pixel density.
 * The element is twice the given size on each side. RollTo starts a roll timed by a shared
 * stopwatch and hooks the per-frame rendering event. Each frame, Tick advances the die and redraws
 * until the die reports it has stopped, then unhooks. ThrowTo layers an animated fly-in and squash
 * over RollTo.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Sydatia.Dice;

namespace Sydatia.Client;

public sealed class DiceView : Image
{
    /// <summary>
    /// One stopwatch shared by all instances gives the millisecond time base passed to the die.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private readonly Die die;
    private readonly double size;
    private WriteableBitmap? bmp;
    /// <summary>
    /// Prevents subscribing Tick twice when RollTo is called during a roll.
    /// </summary>
    private bool hooked;

    public DiceView(int value, double size, int style = 0)
    {
        this.size = size;
        die = new Die(value, style);
        Width = Height = size * 2;
        IsHitTestVisible = false;
        // First paint happens once the element is loaded.
        Loaded += (_, _) => Draw();
    }

    public int Value => die.Value;

    public void Set(int value)
    {
        die.Set(value);
        Draw();
    }

    public void RollTo(int value)
    {
        die.RollTo(value, Clock.Elapsed.TotalMilliseconds);
        if (!hooked)
        {
            CompositionTarget.Rendering += Tick;
            hooked = true;
        }
    }

    /// <summary>Flies in from the given offset while tumbling.</summary>
    public void ThrowTo(int value, Vector from, int delayMs = 0)
    {
        RollTo(value);
        // Children apply in order: scale about the centre, then translate, so the offset is not
        // enlarged by the 1.35 scale.
        var shift = new TranslateTransform(from.X, from.Y);
        var squash = new ScaleTransform(1.35, 1.35);
        RenderTransformOrigin = new Point(0.5, 0.5);
        var t = new TransformGroup();
        t.Children.Add(squash);
        t.Children.Add(shift);
        RenderTransform = t;
        var delay = TimeSpan.FromMilliseconds(delayMs);
        var flight = TimeSpan.FromMilliseconds(820);
        shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from.X, 0, flight)
        {
            BeginTime = delay,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });
        // Y bounces twice on landing while X simply eases out, giving an arc.
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from.Y, 0, flight)
        {
            BeginTime = delay,
            EasingFunction = new BounceEase { Bounces = 2, Bounciness = 2.6, EasingMode = EasingMode.EaseOut }
        });
        // One animation drives both axes so they shrink in lockstep, finishing at 500 ms within
        // the 820 ms flight.
        var settle = new DoubleAnimation(1.35, 1, TimeSpan.FromMilliseconds(500))
        {
            BeginTime = delay,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        squash.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
        squash.BeginAnimation(ScaleTransform.ScaleYProperty, settle);
    }

    private void Unhook()
    {
        if (hooked)
            CompositionTarget.Rendering -= Tick;
        hooked = false;
    }

    private void Tick(object? sender, EventArgs e)
    {
        var moving = die.Tick(Clock.Elapsed.TotalMilliseconds);
        Draw();
        if (!moving)
            Unhook();
    }

    private unsafe void Draw()
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // E.g. Width 64 at 150% scale gives 96 pixels; the bitmap is rebuilt only when that count
        // changes.
        var px = (int)Math.Ceiling(Width * scale);
        if (bmp is null || bmp.PixelWidth != px)
        {
            // A DPI of 96 times scale maps each bitmap pixel to one device pixel; Pbgra32 is
            // premultiplied alpha.
            bmp = new WriteableBitmap(px, px, 96 * scale, 96 * scale, PixelFormats.Pbgra32, null);
            Source = bmp;
        }
        bmp.Lock();
        var buffer = (uint*)bmp.BackBuffer;
        // Clears to transparent so each frame starts blank.
        new Span<uint>(buffer, px * px).Clear();
        // The die size is given in device pixels, half the bitmap's width.
        die.Render(buffer, px, px, size * scale);
        bmp.AddDirtyRect(new Int32Rect(0, 0, px, px));
        bmp.Unlock();
    }
}
