using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sydatia.Core;

namespace Sydatia.Client;

/// <summary>
/// A card on the table. Owns its own transform stack (flip, scale, rotate, lift) and animates it so the
/// client can say "it went THERE" and the sprite works out the easing. Ownership is the game's concern;
/// this is just a rectangle with faces and physics feel.
/// </summary>
internal sealed class Sprite
{
    /// <summary>
    /// One shared ease-out curve serves every Anim call, so every move slows as it settles.
    /// </summary>
    static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    public readonly Grid Root = new() { Width = CardArt.W, Height = CardArt.H };
    readonly ScaleTransform flip = new(), scale = new();
    readonly RotateTransform rot = new();
    readonly TranslateTransform lift = new();

    public Card? Card;
    public bool FaceUp;
    public Action? Click;
    public Action<Point>? Drop;
    Point? pressAt; bool dragging; double startLeft, startTop; bool hoverable; public bool Selected;

    /// <summary>
    /// Turning hover off while a card is lifted drops it back to rest, except when it is selected,
    /// which keeps its own -30 lift.
    /// </summary>
    public bool Hoverable { get => hoverable; set { if (hoverable && !value && !Selected) Anim(lift, TranslateTransform.YProperty, 0, 0, 160); hoverable = value; } }

    public Sprite(Card? card, bool faceUp)
    {
        Card = card; FaceUp = faceUp;
        Root.Children.Add(faceUp && card is Card c ? CardArt.Front(c) : CardArt.Back());
        // The centre origin makes flip, scale and rotate pivot on the card's middle.
        Root.RenderTransformOrigin = new Point(.5, .5);
        var tg = new TransformGroup();
        // Order matters: lift is applied last, so a card lifts straight up on screen whatever its
        // angle.
        tg.Children.Add(flip); tg.Children.Add(scale); tg.Children.Add(rot); tg.Children.Add(lift);
        Root.RenderTransform = tg;
        Root.Effect = CardArt.Shadow;
        // Press and drop. The press isn't a drag until the pointer has actually moved — so a single click
        // is never mistaken for one. The point dropped is the card's CENTRE, measured in the same
        // coordinate space as the table, which ignores the render transform.
        Root.MouseLeftButtonDown += (_, e) =>
        {
            // Without a Drop handler the press is not handled or tracked, and the release counts
            // as a click.
            if (Drop is null || Root.Parent is not IInputElement parent) return;
            pressAt = e.GetPosition(parent); startLeft = Canvas.GetLeft(Root); startTop = Canvas.GetTop(Root);
            // Capture keeps move and release events coming after the pointer leaves the card.
            dragging = false; Root.CaptureMouse(); e.Handled = true;
        };
        Root.MouseMove += (_, e) =>
        {
            if (pressAt is not Point p || Root.Parent is not IInputElement parent) return;
            var delta = e.GetPosition(parent) - p;
            // The threshold is 6 units in the parent's coordinates.
            if (!dragging && delta.Length < 6) return;          // it's a click until the pointer really moves
            if (!dragging)
            {
                // The z-index of 900 is not reset on release.
                dragging = true; Panel.SetZIndex(Root, 900);
                Set(lift, TranslateTransform.YProperty, 0); Set(rot, RotateTransform.AngleProperty, 0);
                Set(scale, ScaleTransform.ScaleXProperty, 1.05); Set(scale, ScaleTransform.ScaleYProperty, 1.05);
            }
            // The offset is taken from the press position rather than added step by step, so it
            // cannot drift.
            Set(Root, Canvas.LeftProperty, startLeft + delta.X); Set(Root, Canvas.TopProperty, startTop + delta.Y);
        };
        Root.MouseLeftButtonUp += (_, e) =>
        {
            if (pressAt is null) { Click?.Invoke(); return; }   // released without a press → treat as a click
            pressAt = null; Root.ReleaseMouseCapture();
            if (!dragging) { Click?.Invoke(); return; }
            dragging = false;
            // Canvas.GetLeft ignores the 1.05 drag scale, so this is the card's true centre in
            // table space.
            Drop?.Invoke(new Point(Canvas.GetLeft(Root) + CardArt.W / 2, Canvas.GetTop(Root) + CardArt.H / 2));
        };
        Root.MouseEnter += (_, _) => { if (Hoverable && !Selected && !dragging) Anim(lift, TranslateTransform.YProperty, -18, 0, 140); };
        Root.MouseLeave += (_, _) => { if (!Selected) Anim(lift, TranslateTransform.YProperty, 0, 0, 160); };
    }

    /// <summary>Instantly put the sprite on a point (centre), at an angle, at a scale. Used for snapshots.</summary>
    public void Place(double x, double y, double angle, double s)
    {
        Set(Root, Canvas.LeftProperty, x - CardArt.W / 2); Set(Root, Canvas.TopProperty, y - CardArt.H / 2);
        Set(rot, RotateTransform.AngleProperty, angle); Set(scale, ScaleTransform.ScaleXProperty, s); Set(scale, ScaleTransform.ScaleYProperty, s);
    }

    /// <summary>Glide to a point with a delay (the "stagger"), at a target scale and angle. Duration in ms.</summary>
    public void MoveTo(double x, double y, double angle, double s, int delay, int dur, Action? done = null)
    {
        // Only the Left animation reports completion. All five share the same delay and duration,
        // so they end together.
        Anim(Root, Canvas.LeftProperty, x - CardArt.W / 2, delay, dur, done);
        Anim(Root, Canvas.TopProperty, y - CardArt.H / 2, delay, dur);
        Anim(rot, RotateTransform.AngleProperty, angle, delay, dur);
        Anim(scale, ScaleTransform.ScaleXProperty, s, delay, dur);
        Anim(scale, ScaleTransform.ScaleYProperty, s, delay, dur);
    }

    public void SetSelected(bool sel) { Selected = sel; Anim(lift, TranslateTransform.YProperty, sel ? -30 : 0, 0, 150); }

    /// <summary>Flip with the classic "pinch": squash to 0, swap face at the midpoint, expand back.</summary>
    public void FlipTo(bool faceUp, int delay, int half = 110)
    {
        // Asking for the face already shown does nothing, so the pinch is not replayed.
        if (FaceUp == faceUp) return;
        // FaceUp changes right away, and the face shown is read again at the midpoint. The whole
        // flip takes 2 × half, which is 220 ms by default, after the delay.
        FaceUp = faceUp;
        var sq = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(half)) { BeginTime = TimeSpan.FromMilliseconds(delay) };
        sq.Completed += (_, _) =>
        {
            Root.Children.Clear();
            Root.Children.Add(FaceUp && Card is Card c ? CardArt.Front(c) : CardArt.Back());
            // This half has no BeginTime, so it starts exactly at the midpoint.
            flip.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(half)));
        };
        flip.BeginAnimation(ScaleTransform.ScaleXProperty, sq);
    }

    /// <summary>Staggered opacity-in for the deal build (holds 0 until <paramref name="delay"/>).</summary>
    public void FadeIn(int delay, int dur)
    {
        // With Stop, the animation lets go at the end and opacity falls back to its base value.
        // For delay 200 and dur 300, the card is hidden until 200 ms and fully shown at 500 ms.
        var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + dur))));
        Root.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    /// <summary>Fade out, then fire <paramref name="done"/> (removal for the sweep).</summary>
    public void FadeOut(int delay, int dur, Action done)
    {
        // The default HoldEnd keeps opacity at 0 after done runs.
        var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(dur)) { BeginTime = TimeSpan.FromMilliseconds(delay) };
        a.Completed += (_, _) => done();
        Root.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>
    /// Clearing the animation first is required, because a running or held animation would override
    /// the local value.
    /// </summary>
    static void Set(IAnimatable o, DependencyProperty p, double v) { o.BeginAnimation(p, null); ((DependencyObject)o).SetValue(p, v); }
    static void Anim(IAnimatable o, DependencyProperty p, double to, int delay, int dur, Action? done = null)
    {
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(dur)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = Ease };
        if (done is not null) a.Completed += (_, _) => done();
        // SnapshotAndReplace starts from the current animated value, so retargeting mid-flight
        // does not jump.
        o.BeginAnimation(p, a, HandoffBehavior.SnapshotAndReplace);
    }
}
