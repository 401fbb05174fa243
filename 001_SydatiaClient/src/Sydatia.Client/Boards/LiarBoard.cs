/*
 * Renders one player's view of a liar's dice table in WPF and turns the player's clicks into
 * LiarMove messages. Show takes each new StateMsg and compares the stored LiarView with the new
 * one to spot a new round, turn or bid. It then refreshes the pending bid and the player's own
 * dice views, calls Draw, and plays sounds on state transitions. Draw rebuilds the opponents, the
 * central bid panel and the action buttons from the fields st and v on every call. The player's
 * own cup lives on a separate canvas, so its shake and peek animations survive those redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Sydatia.Core;
using Sydatia.Core.Liar;

namespace Sydatia.Client.Boards;

/// <summary>
/// Show must run before Draw or AutoStep do anything, since both return early while st or v is
/// null.
/// </summary>
public sealed class LiarBoard : Board
{
    /// <summary>
    /// Maps the hex strings used by the text helpers in this class onto theme brushes. Any other
    /// string, such as "#FFFFFF" or "#FFE3A3", falls through to Theme.Text, so the value only
    /// selects a brush and is never parsed.
    /// </summary>
    static Brush Ink(string color) => color switch
    {
        "#FFDB7E" => Theme.Accent,
        "#C8E6D6" => Theme.Text2,
        "#9FC7B3" => Theme.Text3,
        "#9FE0B5" => Theme.Good,
        "#FF9C94" => Theme.Bad,
        _ => Theme.Text,
    };

    /// <summary>
    /// Draw clears and refills layer (dice and cups) and ui (text and buttons) on every call.
    /// cupLayer is added last, so it is drawn on top, and it keeps the player's own cup between
    /// redraws.
    /// </summary>
    readonly Canvas layer = new(), ui = new(), cupLayer = new();
    /// <summary>
    /// Own dice views are kept and only resized, so the opacity set by ShowDice survives Draw
    /// clearing layer and putting them back.
    /// </summary>
    readonly List<DiceView> mine = [];
    /// <summary>
    /// Dice views shown at reveal, keyed by seat, index and size. The map is cleared on a new
    /// round, so each die rolls in once per reveal.
    /// </summary>
    readonly Dictionary<string, DiceView> revealed = [];
    /// <summary>
    /// Show reads the old v as the previous view before it replaces both fields.
    /// </summary>
    StateMsg? st; LiarView? v;
    /// <summary>
    /// The bid being composed with the buttons. ResetBid resets it whenever the round, the turn or
    /// the standing bid changes.
    /// </summary>
    int myCount, myFace;
    FrameworkElement? myCup;
    bool peek;
    /// <summary>
    /// Transforms of the current own cup. SlamCup replaces them for each new cup, and Peek animates
    /// whichever pair is current.
    /// </summary>
    RotateTransform cupRot = new();
    TranslateTransform cupMove = new();
    const int ShakeMs = 700;                       // дольше трясём — сильнее интрига

    public LiarBoard(MainWindow win) : base(win)
    {
        Children.Add(TableOval());
        Children.Add(layer);
        Children.Add(ui);
        Children.Add(cupLayer);
        // Draw returns early until the canvas is at least 50 px each way, so this handler produces
        // the first real drawing.
        layer.SizeChanged += (_, _) => Draw(null, false);
    }

    public override void Show(StateMsg s, StateMsg? prev)
    {
        // The previous view is taken from the field only when the caller passed a previous state.
        // With prev null, everything below treats the call as the start of a round.
        var pv = prev is null ? null : v;
        st = s; v = ViewOf<LiarView>(s);
        bool newRound = pv is null || pv.Round != v.Round;

        if (newRound || pv!.Turn != v.Turn || pv.BidCount != v.BidCount || pv.BidFace != v.BidFace)
            ResetBid(v);
        if (newRound) revealed.Clear();           // скрытые фишки переворачиваем заново

        // Views are rebuilt only when the number of own dice changes or a round starts. Otherwise
        // they keep their values and animations.
        bool structChanged = mine.Count != v.MyDice.Count || newRound;
        if (structChanged)
        {
            while (mine.Count > v.MyDice.Count) mine.RemoveAt(mine.Count - 1);
            while (mine.Count < v.MyDice.Count) mine.Add(new DiceView(1, 40));
            for (int i = 0; i < mine.Count; i++) mine[i].Set(v.MyDice[i]);
            if (newRound && v.MyDice.Count > 0)       // встряхни стакан при новом раунде
            {
                // A new cup starts closed. The slam sound waits ShakeMs so it lands when SlamCup's
                // drop animation reaches the table at 700 ms.
                peek = false;
                myCup = SlamCup(v.MyDice.Count);
                Sound.Play(Sfx.CupShake);                                   // трясём стакан…
                Sound.PlayLater(Sfx.CupSlam, ShakeMs);                      // …и только после — удар об стол
            }
            // Applies the current peek state instantly. After a new round, peek is false, so the
            // dice stay hidden until the cup is held.
            ShowDice(peek, 0);
        }
        // Once all dice are shown, or the player has none left, the own cup is dropped and Draw
        // then clears cupLayer.
        if (v.All != null || v.MyDice.Count == 0) { myCup = null; peek = false; }

        Draw(pv, newRound);

        // The turn sound plays only on the transition into this player's bidding turn, not on
        // every redraw while the turn lasts.
        if (!s.Finished && v.Phase == LPhase.Bidding && v.Turn == s.You &&
            (pv is null || pv.Turn != s.You || pv.Phase != LPhase.Bidding))
            Sound.PlayLater(Sfx.YourTurn, 400);

        if (pv != null && v.Phase == LPhase.Reveal && pv.Phase == LPhase.Bidding)
        {
            Sound.Play(Sfx.CupLift);                                         // вскрытие — поднимается стакан
            if (v.RoundLoser == s.You) Sound.PlayLater(Sfx.RoundLost, 300);
        }
        // Checking that prev was not finished makes the win or loss sound play once.
        if (s.Finished && prev != null && !prev.Finished)
            Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.GameWon : Sfx.GameLost, 600);
    }

    void ResetBid(LiarView lv)
    {
        // The default face is one above the standing face, wrapping 6 to 2. Without a standing
        // face from 2 to 6, as before the first bid, the face best backed by own dice is used. For
        // example, standing 3 × 4 gives 5 with count 3, and standing 3 × 6 gives 2 with count 4.
        myFace = lv.BidFace >= 2 && lv.BidFace < 6 ? lv.BidFace + 1
               : lv.BidFace == 6 ? 2
               : MostCommon(lv);
        myCount = Math.Max(1, MinCount(lv, myFace));
    }

    /// <summary>
    /// Scores faces 2–6 by own dice that match them, with ones counting as wild, and breaks ties
    /// toward the higher face. Dice [1,3,3,5] score 3 for face 3 and 2 for face 5, so 3 wins. With
    /// no dice, every score is 0 and 6 is chosen.
    /// </summary>
    static int MostCommon(LiarView lv) =>
        Enumerable.Range(2, 5).OrderByDescending(f => lv.MyDice.Count(x => x == f || x == 1)).ThenByDescending(f => f).First();

    /// <summary>
    /// Returns 1 before any bid. Otherwise it needs one more than the standing count when the face
    /// is not higher, and the same count when it is higher. Draw still checks the result with
    /// LiarGame.Higher.
    /// </summary>
    static int MinCount(LiarView lv, int face) =>
        lv.Bidder < 0 ? 1 : (face <= lv.BidFace ? lv.BidCount + 1 : lv.BidCount);

    public override void AutoStep(Random rng)
    {
        // The "is not false" test returns both when st is null and when the game is finished.
        if (st?.Finished is not false || st is null || v is null) return;
        // At reveal it advances to the next round without waiting for a turn.
        if (v.Phase == LPhase.Reveal) { Send(new LiarMove { Kind = LKind.Next }); return; }
        if (v.Turn != st.You) return;
        // While a bid stands, it calls liar with a chance of one in three.
        if (v.Bidder >= 0 && rng.Next(3) == 0) { Send(new LiarMove { Kind = LKind.Liar }); return; }
        // Picks a random face from 2 to 6 and the smallest count for it. If that count is more
        // than all the dice on the table, the bid cannot be made, so it calls liar instead.
        int face = rng.Next(2, 7), c = MinCount(v, face);
        if (c > v.Total) { Send(new LiarMove { Kind = LKind.Liar }); return; }   // блеф, на который не ответить
        Send(new LiarMove { Kind = LKind.Bid, Count = c, Face = face });
    }

    // ---------- визуал ----------

    void ShowDice(bool on, int ms)
    {
        // With ms 0 the change is immediate. A later BeginAnimation on the same property replaces
        // the running one.
        foreach (var d in mine)
            d.BeginAnimation(OpacityProperty, new DoubleAnimation(on ? 1 : 0, TimeSpan.FromMilliseconds(ms)));
    }

    /// <summary>Новый раунд: стакан трясётся и становится на стол. Тот же стакан потом берут в руку.</summary>
    FrameworkElement SlamCup(int count)
    {
        var cup = MakeCup(count);
        cupRot = new RotateTransform(); cupMove = new TranslateTransform();
        var scale = new ScaleTransform(1.35, 1.35);
        // The pivot near the bottom makes the cup rock on its base.
        cup.RenderTransformOrigin = new Point(0.5, 0.9);
        cup.RenderTransform = new TransformGroup { Children = { scale, cupRot, cupMove } };
        cup.Cursor = System.Windows.Input.Cursors.Hand;
        cup.Background = System.Windows.Media.Brushes.Transparent;
        // Capturing the mouse keeps the peek going while the button is held, even off the cup.
        // Release drops the capture, and LostMouseCapture ends the peek in either case.
        cup.MouseLeftButtonDown += (_, e) => { cup.CaptureMouse(); Peek(true); e.Handled = true; };
        cup.MouseLeftButtonUp += (_, _) => cup.ReleaseMouseCapture();
        cup.LostMouseCapture += (_, _) => Peek(false);

        // тряска в воздухе по очереди, потом глухой удар об стол с отскоком
        var shake = new DoubleAnimationUsingKeyFrames();
        // Keyframes fall every 100 ms (ShakeMs/7): −12 and 12 alternate from 0 to 500 ms, then the
        // angle returns to 0 at 600 ms, before the drop.
        for (int i = 0; i <= 6; i++)
            shake.KeyFrames.Add(new LinearDoubleKeyFrame(i == 6 ? 0 : (i % 2 == 0 ? -12 : 12),
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * ShakeMs / 7.0))));
        cupRot.BeginAnimation(RotateTransform.AngleProperty, shake);
        // The cup hangs 40 px up until 580 ms, then falls on an accelerating spline to rest at 700
        // ms.
        var drop = new DoubleAnimationUsingKeyFrames();
        drop.KeyFrames.Add(new LinearDoubleKeyFrame(-40, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        drop.KeyFrames.Add(new LinearDoubleKeyFrame(-40, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(580))));
        drop.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700)),
            new KeySpline(0.6, 0, 1, 1.0)));
        cupMove.BeginAnimation(TranslateTransform.YProperty, drop);
        // A brief vertical squash from 1.35 to 1.20 and back between 700 and 860 ms follows the
        // landing. The X scale stays at 1.35.
        var dip = new DoubleAnimationUsingKeyFrames();
        dip.KeyFrames.Add(new LinearDoubleKeyFrame(1.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
        dip.KeyFrames.Add(new LinearDoubleKeyFrame(1.20, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
        dip.KeyFrames.Add(new LinearDoubleKeyFrame(1.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(860))));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, dip);
        return cup;
    }

    // «Подсмотреть»: стакан наклоняется к игроку и чуть отъезжает — кубики под ним видны
    void Peek(bool on)
    {
        // Calls that don't change the state are ignored, so the down, up and lost-capture events
        // can't replay the animation or the set-down sound.
        if (peek == on || myCup is null) return;
        peek = on;
        // Lifting takes 220 ms easing out and setting down takes 170 ms easing in. These
        // animations replace any shake or drop still running on the same transforms.
        var ease = new CubicEase { EasingMode = on ? EasingMode.EaseOut : EasingMode.EaseIn };
        var d = TimeSpan.FromMilliseconds(on ? 220 : 170);
        cupRot.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(on ? -26 : 0, d) { EasingFunction = ease });
        cupMove.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(on ? -120 : 0, d) { EasingFunction = ease });
        cupMove.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(on ? -40 : 0, d) { EasingFunction = ease });
        ShowDice(on, on ? 160 : 120);                     // поднесли — кубики выступают, отпустили — скрылись
        if (!on) Sound.PlayLater(Sfx.CupSlam, 140, 0.5);  // вернули на стол — как удар об стол
        Draw(null, false);                                // переставить подсказку «зажми»
    }

    void Draw(LiarView? pv, bool shake)
    {
        if (layer.ActualWidth < 50 || layer.ActualHeight < 50 || v is null || st is null) return;
        // cupLayer is not cleared here, so the own cup and its running animations remain.
        layer.Children.Clear(); ui.Children.Clear();
        int n = st.Players.Count;
        // The view is copied to lv because, inside the opponents loop, the name v refers to the
        // local curve value.
        var lv = v;
        bool reveal = lv.All != null;

        // соперники: плашка и прикрытые стаканчики
        int others = n - 1;
        for (int k = 0; k < others; k++)
        {
            // Opponents are seated in order after this player, wrapping around: with 4 players and
            // You = 2, the row is seats 3, 0, 1.
            int seat = (st.You + 1 + k) % n;
            // off centres the row on zero, so three opponents get −1, 0 and 1. Spacing is the
            // smaller of 0.19 and 0.82/others of the width, which places them at 0.31, 0.5 and
            // 0.69.
            double off = others == 1 ? 0 : k - (others - 1) / 2.0;
            double x = layer.ActualWidth * (0.5 + off * Math.Min(0.19, 0.82 / others));
            // Normalised distance from the centre, from 0 to 1, squared. The centre seat sits at
            // 105 and the outermost seats at 145.
            double v = others == 1 ? 0 : Math.Abs(off) / ((others - 1) / 2.0);
            double y = 105 + v * v * 40;                       // крайние соседи сидят чуть ниже
            Put(ui, SeatBox(st.Players[seat], false), x, y - 30, 0.5, 0);
            // при вскрытии — кубики, иначе — стакан
            if (lv.Counts[seat] != 0 || reveal)
            {
                // The cup shakes only when Show passes true for a new round; all other redraws
                // pass false.
                if (reveal && lv.All![seat].Count > 0) DiceRow(seat, lv.All[seat], x, y + 54, 22, lv);
                else if (lv.Counts[seat] > 0) Cup(x, y + 46, lv.Counts[seat], shake);
            }
        }

        // центр
        var center = new Point(layer.ActualWidth / 2, layer.ActualHeight * 0.4);
        var c = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        if (reveal)
        {
            // The bid holds when the actual number of the bid face reaches the bid count.
            bool tight = lv.Actual >= lv.BidCount;
            c.Children.Add(FaceLine($"Ставка {st.Players[lv.Bidder].Name}: {lv.BidCount} ×", lv.BidFace, 18, "#FFE3A3"));
            c.Children.Add(FaceLine($"На столе: {lv.Actual} ×", lv.BidFace, 30, "#FFFFFF", true));
            c.Children.Add(Line(tight ? "Правда! Кубик теряет тот, кто не поверил" : "Враньё! Кубик теряет тот, кто ставил",
                16, tight ? "#9FE0B5" : "#FF9C94"));
        }
        else if (lv.Bidder >= 0)
        {
            c.Children.Add(Line(st.Players[lv.Bidder].Name + " ставит:", 15, "#C8E6D6"));
            c.Children.Add(FaceLine($"{lv.BidCount} ×", lv.BidFace, 44, "#FFDB7E", true));
            c.Children.Add(Line($"на столе хотя бы {Words.Plural(lv.BidCount, "кубик", "кубика", "кубиков")} с «{lv.BidFace}»",
                13, "#C8E6D6"));
        }
        else c.Children.Add(Line("Ставок пока нет", 18, "#C8E6D6"));
        c.Children.Add(Line($"Всего кубиков на столе: {lv.Total} · единицы — за любую грань", 12, "#9FC7B3"));
        Put(ui, new Border { Background = Theme.Surface80, BorderBrush = Theme.Border, BorderThickness = new Thickness(1),
            CornerRadius = Theme.RLg, Padding = new Thickness(24, 12, 24, 14), Child = c, IsHitTestVisible = false },
            center.X, center.Y + 60, 0.5, 0.5);

        // свои кубики видны, только пока подглядываешь под стакан или при вскрытии
        double baseY = layer.ActualHeight - 70;
        // At reveal, own dice come from All like everyone else's. Otherwise the reused views are
        // placed 72 px apart and are seen only through their ShowDice opacity.
        if (reveal)
            DiceRow(st.You, lv.All![st.You], layer.ActualWidth / 2, baseY - 26, 40, lv);
        else
            for (int i = 0; i < mine.Count; i++)
                Put(layer, mine[i], layer.ActualWidth / 2 + (i - (mine.Count - 1) / 2.0) * 72, baseY, 0.5, 0.5);
        Put(ui, SeatBox(st.Players[st.You], true), 20, layer.ActualHeight - 20, 0, 1);

        // панель действий снизу
        var p = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        string hint = "";
        if (st.Finished) { }
        else if (reveal)
        {
            hint = "Все кубики на столе. Дальше — новый раунд";
            p.Children.Add(MakeButton("Дальше", (_, _) => Send(new LiarMove { Kind = LKind.Next })));
        }
        else if (lv.Counts[st.You] == 0) hint = "Ты выбыл — смотрим, кто кого переврёт";
        else if (lv.Turn != st.You) hint = $"Думает {st.Players[lv.Turn].Name}";
        else
        {
            hint = lv.Bidder < 0 ? "Твоя ставка первая: сколько кубиков с какой гранью на всём столе?"
                 : "Перебей ставку или скажи «Не верю!»";
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The count is kept between 1 and Total. Draw recreates the panel so the label shows
            // the new value.
            row.Children.Add(MakeButton("−", (_, _) => { myCount = Math.Max(1, myCount - 1); Draw(null, false); }, "Secondary"));
            row.Children.Add(new TextBlock { Text = myCount.ToString(), FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), MinWidth = 30, TextAlignment = TextAlignment.Center });
            row.Children.Add(MakeButton("+", (_, _) => { myCount = Math.Min(lv.Total, myCount + 1); Draw(null, false); }, "Secondary"));
            row.Children.Add(new TextBlock { Text = "×", FontSize = 22, Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
            // Only faces 2–6 are offered. The selected face uses the default style and the rest
            // use Secondary. Picking a face raises the count to its minimum but never lowers it.
            for (int f = 2; f <= 6; f++)
            {
                int face = f;
                var b = MakeButton("", (_, _) => { myFace = face; myCount = Math.Max(myCount, MinCount(lv, face)); Draw(null, false); },
                    f == myFace ? null : "Secondary");
                b.Content = Face(f, 30);
                b.Padding = new Thickness(7);
                row.Children.Add(b);
            }
            p.Children.Add(row);
            var row2 = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var bid = MakeButton("", (_, _) => Send(new LiarMove { Kind = LKind.Bid, Count = myCount, Face = myFace }));
            bid.Content = FaceLine($"Ставлю {myCount} ×", myFace, 15, null, true);
            // The bid is enabled only when LiarGame.Higher accepts it against the standing bid and
            // the count does not exceed the dice on the table.
            bid.IsEnabled = LiarGame.Higher(myCount, myFace, lv.BidCount, lv.BidFace) && myCount <= lv.Total;
            row2.Children.Add(bid);
            // The "Не верю!" button appears only when there is a bid to challenge.
            if (lv.Bidder >= 0) row2.Children.Add(MakeButton("Не верю!", (_, _) => Send(new LiarMove { Kind = LKind.Liar }), "Danger"));
            p.Children.Add(row2);
        }
        if (hint != "") p.Children.Insert(0, HintPlate(new TextBlock { Text = hint }, MyTurn(st)));
        Put(ui, p, layer.ActualWidth / 2, baseY - 52, 0.5, 1);

        // стакан над своими кубиками — «зажми, чтобы подглядеть»; когда всплыли кубики всех — он не нужен
        if (myCup is null || reveal) { cupLayer.Children.Clear(); return; }
        // The cup is re-added only when it is not already on the canvas, so redraws don't restart
        // its animations. A new round's cup replaces the old one.
        if (!cupLayer.Children.Contains(myCup)) { cupLayer.Children.Clear(); cupLayer.Children.Add(myCup); }
        Canvas.SetLeft(myCup, layer.ActualWidth / 2 - 32);
        // Centres the 64-px-wide cup and sets its top at baseY − 30.
        Canvas.SetTop(myCup, baseY + 40 - 70);
        // The hint chip is hidden while peeking. Peek redraws to show it again.
        if (!peek) Put(ui, Chip("зажми стакан —\nподглядеть", 13), layer.ActualWidth / 2 + 62, baseY + 8, 0, 0.5);
    }

    static FrameworkElement Face(int f, double size)
    {
        // Hit testing is off so the face doesn't take clicks meant for the button that holds it.
        var box = new Canvas { Width = size, Height = size, IsHitTestVisible = false };
        box.Children.Add(new Rectangle { Width = size, Height = size, RadiusX = size * 0.18, RadiusY = size * 0.18,
            Fill = Hex("#FBF7EE"), Stroke = Hex("#B9AE95"), StrokeThickness = 1 });
        // The pip radius is a tenth of the size, and the pips of face 1 are red.
        double r = size * 0.1;
        foreach (var (fx, fy) in Dots(f))
        {
            var d = new Ellipse { Width = r * 2, Height = r * 2, Fill = Hex(f == 1 ? "#C0392B" : "#2B2118") };
            Canvas.SetLeft(d, size * fx - r); Canvas.SetTop(d, size * fy - r);
            box.Children.Add(d);
        }
        return box;
    }

    /// <summary>
    /// Pip centres are fractions of the die size. Any value outside 1–5 draws six pips.
    /// </summary>
    static (double, double)[] Dots(int f) => f switch
    {
        1 => [(0.5, 0.5)],
        2 => [(0.27, 0.27), (0.73, 0.73)],
        3 => [(0.27, 0.27), (0.5, 0.5), (0.73, 0.73)],
        4 => [(0.27, 0.27), (0.73, 0.27), (0.27, 0.73), (0.73, 0.73)],
        5 => [(0.27, 0.27), (0.73, 0.27), (0.5, 0.5), (0.27, 0.73), (0.73, 0.73)],
        _ => [(0.27, 0.27), (0.73, 0.27), (0.27, 0.5), (0.73, 0.5), (0.27, 0.73), (0.73, 0.73)],
    };

    // строка текста с гранью кубика справа
    static StackPanel FaceLine(string text, int face, double size, string? color, bool bold = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center };
        // A null color leaves the foreground inherited, for example from a button.
        if (color != null) t.Foreground = Ink(color);
        row.Children.Add(t);
        var f = Face(face, size * 0.95);
        f.Margin = new Thickness(size * 0.3, 0, 0, 0);
        f.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(f);
        return row;
    }

    static TextBlock Line(string text, double size, string color, bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = Ink(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center };

    void DiceRow(int p, List<int> dice, double x, double y, double size, LiarView lv)
    {
        for (int i = 0; i < dice.Count; i++)
        {
            // при вскрытии каждый кубик один раз «выкатывается» с короткой задержкой
            string key = $"{p}_{i}_{size}";
            if (!revealed.TryGetValue(key, out var d))
            {
                revealed[key] = d = new DiceView(dice[i], size);
                // Only opponents' dice are thrown in, staggered by 60 ms per index. Own dice
                // appear in place.
                if (p != st!.You)
                    d.ThrowTo(dice[i], new Vector(Random.Shared.Next(-30, 30), -50), i * 60);
            }
            // Dice that count toward the bid (the bid face or a wild one) stay opaque, and the
            // others dim to 0.35.
            bool keeps = dice[i] == lv.BidFace || dice[i] == 1;
            d.Opacity = keeps ? 1 : 0.35;
            Put(layer, d, x + (i - (dice.Count - 1) / 2.0) * size * 1.55, y, 0.5, 0.5);
        }
    }

    void Cup(double x, double y, int count, bool shake)
    {
        var cup = MakeCup(count);
        // The opponent's cup swings ±9° in 90 ms steps, reversing, four times. FillBehavior.Stop
        // then removes the animation so the cup stands upright.
        if (shake)
        {
            var rot = new RotateTransform();
            cup.RenderTransform = rot;
            rot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(-9, 9, TimeSpan.FromMilliseconds(90)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(4), FillBehavior = FillBehavior.Stop });
        }
        Put(layer, cup, x, y, 0.5, 0);
    }

    static Grid MakeCup(int count)
    {
        // The 64×70 size matches the offsets Draw uses to place the own cup.
        var cup = new Grid { Width = 64, Height = 70 };
        cup.Children.Add(new Path
        {
            Data = Geometry.Parse("M 6,4 L 58,4 L 52,66 Q 32,72 12,66 Z"),
            Fill = new System.Windows.Media.LinearGradientBrush(Color.FromRgb(0x7A, 0x4A, 0x2A), Color.FromRgb(0x3E, 0x22, 0x10), 0),
            Stroke = Hex("#2A160A"), StrokeThickness = 1.5,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 3, Opacity = 0.5 },
        });
        cup.Children.Add(new Ellipse { Width = 54, Height = 10, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -1, 0, 0),
            Fill = Hex("#5A341C"), Stroke = Hex("#2A160A") });
        cup.Children.Add(new TextBlock { Text = $"🎲×{count}", FontSize = 13, Foreground = Hex("#F2D9A0"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji, Segoe UI") });
        cup.RenderTransformOrigin = new Point(0.5, 0.9);
        return cup;
    }
}
