/*
 * Draws and drives a three-player Thousand table in WPF. Each server state arrives through Show,
 * which compares the new ThousandView with the previous one. Render then builds a fresh set of
 * target positions and reconciles the sprite dictionary against it, animating only what changed.
 * RenderUi and RenderControls rebuild the seat boxes, score table, hint and buttons from scratch
 * on every call. Clicks, drag-drops, stepper buttons and AutoStep become ThousandMove messages
 * through Send. While a finished trick is being swept away, playing is blocked until the sweep
 * callbacks run and call Snap, which redraws from the current state without transition effects.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sydatia.Core;
using Sydatia.Core.Thousand;

namespace Sydatia.Client.Boards;

public sealed class ThousandBoard : Board
{
    /// <summary>
    /// MoveMs is the duration of one sprite flight, and it is also the base unit for several
    /// delays. TrickHoldMs is the delay before the trick sweep sound, and the point at which the
    /// deal animation may start after a sweep.
    /// </summary>
    private const int MoveMs = 420;
    private const int TrickHoldMs = 1500;
    private const int MarriageDropMs = 240;      // падение карты с марьяжем
    private const double OppScale = 0.90;        // карты соперников и их взяток/возврата
    private const double TrickScale = 0.90;

    /// <summary>
    /// SeatH is the height of a sample seat box measured once, unconstrained. Seats and
    /// SweepTrickTo use it to place my seat above the bottom edge and to aim swept cards at the
    /// middle of my box.
    /// </summary>
    private static readonly double SeatH = Measure(Board.SeatBox(
        new PlayerView { Name = "Я", Info = new SeatInfo { Sub = "0 очк.", Badge = "ходит" } }, false, true, double.PositiveInfinity)).Height;

    private readonly Canvas SpriteLayer;
    private readonly Canvas UiLayer;
    private readonly Canvas effects;
    private readonly TextBlock HintText;
    private readonly Border HintBox;
    private readonly StackPanel Buttons;
    private readonly StackPanel bottom;
    /// <summary>
    /// Keys are Key(card) for face cards, "pk0".."pk2" for the prikup backs, and "o{seat}_{index}"
    /// for opponent backs. Render tells these kinds apart by their first letters.
    /// </summary>
    private readonly Dictionary<string, Sprite> sprites = new();
    private readonly Button lastTrickButton;
    /// <summary>
    /// dealTimer is a one-shot timer that reveals the bottom hint and button panel once the deal
    /// animation has landed.
    /// </summary>
    private readonly DispatcherTimer dealTimer = new();
    private StateMsg? st;
    private ThousandView? sv;
    private Card? selected;
    /// <summary>
    /// myBid is the value shown on the bid and contract buttons. Show resets and clamps it, and the
    /// stepper moves it in steps of 5.
    /// </summary>
    private int myBid;
    /// <summary>
    /// seats holds the seat anchors from the last Render. DropCard measures drop distances against
    /// these anchors.
    /// </summary>
    private Point[] seats = new Point[3];
    /// <summary>
    /// handTop is the Y limit for drops. A drop lower than this counts as a drop back onto the hand
    /// and is ignored.
    /// </summary>
    private double handTop;
    private int sweepingCards;     // карты взятки, летящие к выигравшему — живут SpriteLayer, но перерисовки их не трогают
    private bool scoreOpen;        // открыта таблица очков

    public ThousandBoard(MainWindow win) : base(win)
    {
        Table.Dress(this, Table.PokerRail);
        // Children added later draw on top. The effects layer sits under the cards, and the UI
        // layer sits above them.
        Children.Add(effects = new Canvas { IsHitTestVisible = false });
        Children.Add(SpriteLayer = new Canvas());
        Children.Add(UiLayer = new Canvas());
        // При смене размера — сразу перерисовать
        SpriteLayer.SizeChanged += (_, _) => Snap();
        HintBox = HintPlate(HintText = new TextBlock { FontSize = 16, Foreground = Brushes.White }, false);
        Buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        bottom = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 182),   // вровень с зоной карт, по центру стола
            Visibility = Visibility.Collapsed    // раскрывается после раздачи
        };
        bottom.Children.Add(HintBox);
        bottom.Children.Add(Buttons);
        Children.Add(bottom);
        // The lambda reads sv and st when it runs. It yields the name of each last-trick card's
        // player, the card, and whether that seat took the trick. The button is only made visible
        // when LastTrick is non-empty.
        lastTrickButton = LastTrickButton(() => sv!.LastTrick.Select(t => (st!.Players[t.Seat].Name, t.Card, t.Seat == sv!.LastTaker)));
        Children.Add(lastTrickButton);
        // The timer stops itself on its first tick, so it acts as a single delayed reveal.
        dealTimer.Tick += (_, _) => { dealTimer.Stop(); bottom.Visibility = Visibility.Visible; };
    }

    /// <summary>
    /// For example, rank 12 of suit 2 gives "c12_2". The leading "c" marks a face card as opposed
    /// to "o" and "pk" keys.
    /// </summary>
    private static string Key(Card c) => $"c{c.Rank}_{c.Suit}";
    public override void Show(StateMsg s, StateMsg? prev)
    {
        var view = ViewOf<ThousandView>(s);
        // sv still holds the previous view here, because it is replaced on the next line. ps is
        // null on the first state, which turns off every comparison below.
        var ps = prev is null ? null : sv;
        st = s; sv = view;
        // During bidding in the same deal, a rise in the number of passed seats plays the check
        // sound once.
        if (ps is not null && ps.Phase == TPhase.Bidding && view.Deal == ps.Deal)
            if (view.Passed.Count(p => p) > ps.Passed.Count(p => p)) Sound.Play(Sfx.Check);
        lastTrickButton.Visibility = Vis(view.LastTrick.Count > 0);
        // On a new phase or deal, myBid restarts at the minimum legal value. In Contract that is
        // the bid itself; otherwise it is bid + 5. For example, a bid of 100 in Bidding gives 105.
        if (ps == null || ps.Phase != view.Phase || ps.Deal != view.Deal)
            myBid = view.Phase == TPhase.Contract ? view.Bid : view.Bid + 5;
        // Even without a reset, myBid is raised if an opponent's bid pushed the minimum above it.
        // It is never lowered here.
        myBid = Math.Max(myBid, view.Phase == TPhase.Contract ? view.Bid : view.Bid + 5);
        // A selected card that has left the hand, for example one just given away, is cleared so
        // it is not highlighted or offered again.
        if (selected is { } c && !view.Hand.Contains(c)) selected = null;
        Render(s, view, prev, ps);
        RenderControls(s, view);
        // The deal result is shown when the deal number changes, or when the game has just
        // finished. It is not shown on the very first state.
        if (ps != null && (ps.Deal != view.Deal || s.Finished && prev != null && !prev.Finished))
            ShowDealResult(s.Log);
    }

    /// <summary>
    /// Redrawing puts every sprite back on its target, so a dragged card whose move failed returns
    /// to the hand.
    /// </summary>
    public override void OnError() => Snap();
    public override bool LogClickable => sv != null;
    public override string LogTip => "Таблица очков";
    public override void LogClick() { scoreOpen = !scoreOpen; Snap(); }

    /// <summary>
    /// The winner is the first seat holding the highest score, so a tie goes to the lowest seat
    /// index.
    /// </summary>
    public override string? FinishTitle(StateMsg s) => sv is { Scores.Length: 3 } v ? "Победитель — " + s.Players[Array.IndexOf(v.Scores, v.Scores.Max())].Name : null;

    public override string? FinishIcon(StateMsg s) => sv is { Scores.Length: 3 } ? "trophy" : null;

    public override string? FinishSub(StateMsg s) => sv is not { Scores.Length: 3 } v ? null :
        $"Ты {1 + v.Scores.Count(x => x > v.Scores[s.You])}-й: {v.Scores[s.You]} очков\n\n" +
        string.Join("\n", Enumerable.Range(0, 3).OrderByDescending(p => v.Scores[p]).Select(p => $"{s.Players[p].Name} — {v.Scores[p]}"));

    public override int FinishDelayMs => 2500;

    /// <summary>
    /// Passing the current state as its own previous means there is no deal change, no sweep and no
    /// marriage drop. justSwept is also true whenever it is my turn, so the your-turn sound is not
    /// replayed.
    /// </summary>
    private void Snap()
    { if (st != null && sv != null) { Render(st, sv, st, sv); RenderControls(st, sv); } }

    // Авто-ход: торговля (поднимает/пасует), раздача прикупа, взятка
    public override void AutoStep(Random rng)
    {
        // AutoStep acts only on my turn in an unfinished game. In Play it also waits for any sweep
        // to finish.
        if (st is not { Finished: false } s || sv is not { } v || v.Turn != s.You) return;
        if (v.Phase == TPhase.Play && sweepingCards > 0) return;    // взятку ещё собирают — прыгать рано
        switch (v.Phase)
        {
            case TPhase.Bidding:
                // While the bid is under 140, it raises by 5 one time in three and otherwise
                // passes.
                if (rng.Next(3) == 0 && v.Bid < 140) Send(new ThousandMove { Kind = TKind.Bid, Value = v.Bid + 5 });
                else Send(new ThousandMove { Kind = TKind.Pass });
                break;
            case TPhase.Giving:
            {
                // The card goes to the lowest-index opponent who has not yet received one, and the
                // card itself is chosen at random.
                int to = Enumerable.Range(0, 3).First(q => q != s.You && !v.Got[q]);
                Send(new ThousandMove { Kind = TKind.Give, Card = v.Hand[rng.Next(v.Hand.Count)], To = to });
                break;
            }
            case TPhase.Contract:
                // The contract is always declared at exactly the winning bid.
                Send(new ThousandMove { Kind = TKind.Contract, Value = v.Bid });
                break;
            default:
                if (v.Legal.Count > 0) PlayCard(v.Legal[rng.Next(v.Legal.Count)]);
                break;
        }
    }

    private void PlayCard(Card c)
    {
        if (sv == null) return;
        // Cards cannot be played while a trick is still flying away. The Marriage flag is set
        // whenever the card is one of the marriage cards.
        if (sweepingCards > 0) return;
        Send(new ThousandMove { Kind = TKind.Play, Card = c, Marriage = sv.MarriageCards.Contains(c) });
    }

    // Бросок карты: ход в розыгрыше или передача сопернику, ближайшему к точке броска
    private void DropCard(Card c, Point pt)
    {
        // A drop that is out of turn, in a finished game, or below handTop snaps everything back.
        if (st is not { Finished: false } s || sv is not { } v || v.Turn != s.You || pt.Y > handTop) { Snap(); return; }
        // An illegal card in Play falls through to the Snap at the end.
        if (v.Phase == TPhase.Play && v.Legal.Contains(c)) { PlayCard(c); return; }
        if (v.Phase == TPhase.Giving)
        {
            // The target is the opponent without a given card whose seat anchor lies nearest the
            // drop point. The result is -1 when no such opponent is left.
            int to = Enumerable.Range(0, 3).Where(j => j != s.You && !v.Got[j])
                .OrderBy(j => (seats[j] - pt).Length).DefaultIfEmpty(-1).First();
            if (to >= 0)
            {
                selected = null;
                Send(new ThousandMove { Kind = TKind.Give, Card = c, To = to });
                return;
            }
        }
        Snap();
    }

    private void HandClick(Card c)
    {
        // In Giving, a click toggles the selection, and RenderControls then offers one button for
        // each eligible opponent.
        if (st == null || sv == null || sv.Turn != st.You) return;
        if (sv.Phase == TPhase.Play) PlayCard(c);
        else if (sv.Phase == TPhase.Giving) { selected = selected == c ? null : c; Snap(); }
    }

    private Point[] Seats(StateMsg s, double W, double H)
    {
        var seat = new Point[3];
        seat[s.You] = new Point(W / 2, H - 46 - SeatH);
        seat[(s.You + 1) % 3] = new Point(W * 0.23, Table.PokerRail.Top + 132);
        seat[(s.You + 2) % 3] = new Point(W * 0.77, Table.PokerRail.Top + 132);
        return seat;
    }

    /// <summary>
    /// This is the anchor for each seat's card fan. Mine is 34 above my seat anchor (28 − 62); an
    /// opponent's is 30.132 above theirs.
    /// </summary>
    private Point Hold(StateMsg s, Point[] seat, int j) =>
        j == s.You ? new Point(seat[j].X, seat[j].Y + 28 - 62) : new Point(seat[j].X, seat[j].Y - 30.132);

    private static Size Measure(FrameworkElement e)
    {
        e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return e.DesiredSize;
    }

    private Point TrickPos(StateMsg s, int seat, double W, double H)
    {
        // For example, with You = 1, seat 0 gives (0 − 1 + 3) % 3 = 2, so its card lies 62 right
        // and 14 up from the centre at 42% of the height.
        int rel = (seat - s.You + 3) % 3;      // 0 — я, 1 — следующий, 2 — предыдущий
        var c = new Point(W / 2, H * 0.42);
        return rel switch
        {
            0 => c + new Vector(0, 46),
            1 => c + new Vector(-62, -14),
            _ => c + new Vector(62, -14)
        };
    }

    private void Render(StateMsg s, ThousandView v, StateMsg? ps, ThousandView? p)
    {
        double W = SpriteLayer.ActualWidth, H = SpriteLayer.ActualHeight;
        // Rendering is skipped before layout. The SizeChanged handler calls Snap once real sizes
        // exist.
        if (W < 50 || H < 50) return;
        // A fresh deal is any render with no previous view, a new deal number, or an empty sprite
        // set. All of these deal the cards out from the centre.
        bool freshDeal = p == null || p.Deal != v.Deal || sprites.Count == 0;
        var myTrickCard = v.Trick.FirstOrDefault();     // заход с объявленным марьяжем падает на стол с «дзынь!»
        // The lead card of the trick is set to drop in with the marriage effect only when its
        // seat's marriage count rose since the previous view.
        var justMine = p != null && !freshDeal && myTrickCard != null && v.Marriages[myTrickCard.Seat] > p.Marriages[myTrickCard.Seat] ? myTrickCard : null;

        if (p == null) { SpriteLayer.Children.Clear(); sprites.Clear(); }

        var seat = Seats(s, W, H);
        var hold = Enumerable.Range(0, 3).Select(j => Hold(s, seat, j)).ToArray();
        // handTop is 82 above my fan anchor. The bottom panel below is placed so its lower edge
        // sits 4 px above that line.
        seats = seat; handTop = hold[s.You].Y - 62 - 20;
        var tc = new Point(W / 2, H * 0.42);
        bottom.Margin = new Thickness(0, 0, 0, H - (hold[s.You].Y - 62 - 20) + 4);   // над картами руки

        // Gained is how many cards seat j holds compared with the previous view. It is 0 on the
        // first render.
        int Gained(int j) => p != null ? v.Cards[j] - p.Cards[j] : 0;

        // Карта взятки задерживается на столе, затем уезжает к взявшему рубашкой вверх
        void SweepTrickTo(Sprite sp, TrickCard t, Action? swept = null)
        {
            var dst = v.LastTaker == s.You ? new Point(seat[s.You].X - 170, seat[s.You].Y + SeatH / 2) : hold[v.LastTaker];
            var q = TrickPos(s, t.Seat, W, H);
            // The second flight is chained after the first with a 1080 ms delay, so it starts at
            // about 420 + 1080 = 1500 ms, matching TrickHoldMs. The flip at 1550 ms and the fade
            // at 1820 ms follow during that flight.
            sp.MoveTo(q.X, q.Y, Jitter(t.Card, 6), TrickScale, 0, MoveMs, () => sp.MoveTo(dst.X, dst.Y, 0, TrickScale, 1080, MoveMs, null));
            sp.FlipTo(false, 1550, 110);
            sp.FadeOut(1820, 160, () => { SpriteLayer.Children.Remove(sp.Root); swept?.Invoke(); });
        }

        var want = new Dictionary<string, Target>();
        // A sweep means a taker exists, the previous view had cards on the table, and the table is
        // now empty within the same deal. The last trick is kept in want at its table spots so the
        // removal pass below does not discard those sprites.
        bool sweeping = p != null && !freshDeal && v.LastTaker >= 0 && v.Trick.Count == 0 && p.Trick.Count > 0;
        if (sweeping)
            foreach (var t in v.LastTrick)
            {
                var q = TrickPos(s, t.Seat, W, H);
                want[Key(t.Card)] = new Target(q.X, q.Y, Jitter(t.Card, 6), TrickScale, 100 + v.LastTrick.IndexOf(t), true, t.Card);
            }
        for (int i = 0; i < v.Trick.Count; i++)
        {
            var t = v.Trick[i]; var q = TrickPos(s, t.Seat, W, H);
            // Z 100 + play order stacks later trick cards over earlier ones. Both sit above
            // opponent backs (50+) and below the hand (200+).
            want[Key(t.Card)] = new Target(q.X, q.Y, Jitter(t.Card, 6), TrickScale, 100 + i, true, t.Card);
        }
        // Прикуп во время торговли — 3 карты рубашкой в центре
        if (v.Phase == TPhase.Bidding)
            for (int j = 0; j < 3; j++) want["pk" + j] = new Target(tc.X + (j - 1) * 34, tc.Y - 20, (j - 1) * 6, 0.8, 10 + j, false, null);
        bool selfTurn = !s.Finished && v.Turn == s.You;
        bool cardPlay = v.Phase == TPhase.Play && selfTurn;
        // lockHand blocks my hand while it is my turn to play but the last trick is still
        // sweeping. Such cards lose hover and, further down, hit testing.
        bool lockHand = cardPlay && (sweeping || sweepingCards > 0);
        var order = v.Hand.OrderBy(c => c.Suit).ThenByDescending(Sydatia.Core.Thousand.ThousandGame.Order).ToList();
        int n = order.Count;
        // The spacing is at most 78 px and otherwise shrinks so the hand fits in 62% of the width.
        // For example, W = 1000 and n = 10 gives 62.
        double pitch = Math.Min(78, W * 0.62 / Math.Max(1, n));
        for (int j = 0; j < n; j++)
        {
            var c = order[j]; double o = j - (n - 1) / 2.0;
            // o is the distance from the middle of the fan. The card drops by o² × 1.2, capped at
            // 40, which forms an arc, and tilts by o × min(3.5, 30 / n). For example, with n = 7
            // the first card has o = −3, sits 10.8 lower and tilts −10.5 degrees.
            want[Key(c)] = new Target(W / 2 + o * pitch, hold[s.You].Y + Math.Min(o * o * 1.2, 40), o * Math.Min(3.5, 30.0 / n), 1.0, 200 + j, true, c)
            {
                Click = () => HandClick(c), Drop = pt => DropCard(c, pt),
                Hover = cardPlay ? (!lockHand && v.Legal.Contains(c)) : (selfTurn && v.Phase == TPhase.Giving),
                Dim = cardPlay && !v.Legal.Contains(c),
                Glow = cardPlay && v.MarriageCards.Contains(c) || (v.Prikup != null && v.Prikup.Contains(c) && v.Declarer == s.You && selected == null),
                Selected = selected is { } sel && sel == c
            };
        }
        for (int j = 0; j < 3; j++)
        {
            if (j == s.You) continue;
            // The spacing is 92 / (count − 1), capped at 55.44. Each fan spans 10 degrees in
            // total, so 7 backs sit 15.33 apart and tilt from −5 to 5. The keys are indexed, so
            // when a count falls, the highest index is the one that disappears.
            int cnt = v.Cards[j]; double o = Math.Min(55.44, 92.0 / Math.Max(1, cnt - 1));
            for (int q = 0; q < cnt; q++)
            {
                double d = q - (cnt - 1) / 2.0;
                want[$"o{j}_{q}"] = new Target(hold[j].X + d * o, hold[j].Y, d * 10.0 / Math.Max(1, cnt - 1), OppScale, 50 + q, false, null);
            }
        }
        int sweepMs = 0;
        // On a new deal after an earlier one, the old table is cleared first. If the last trick of
        // the previous deal was swept, its missing sprites are created face up at the players'
        // fans and then swept. Other face cards and prikup backs fly to the centre and fade out,
        // and opponent backs vanish at once.
        if (freshDeal && p != null)
        {
            var isSweep = p.Trick.Count > 0 && v.Trick.Count == 0 && v.LastTrick.Count == 3 && v.LastTaker >= 0;
            var last = isSweep ? v.LastTrick.ToDictionary(t => Key(t.Card)) : new Dictionary<string, TrickCard>();
            foreach (var t in from t in last.Values where !sprites.ContainsKey(Key(t.Card)) select t)
            {
                var o = hold[t.Seat];
                var sp = new Sprite(t.Card, true); sp.Place(o.X, o.Y, 0, OppScale);
                SpriteLayer.Children.Add(sp.Root); sprites[Key(t.Card)] = sp;
                Sound.PlayLater(Sfx.CardPlace, 300);
            }
            foreach (var (k, sp) in sprites)
            {
                sp.Click = null; sp.Hoverable = false;
                if (last.TryGetValue(k, out var t))
                {
                    Panel.SetZIndex(sp.Root, 100 + v.LastTrick.IndexOf(t));
                    if (!sp.FaceUp) sp.FlipTo(true, 0, 110);
                    SweepTrickTo(sp, t);
                }
                else if (k.StartsWith('c') || k.StartsWith("pk"))
                { sp.MoveTo(tc.X, tc.Y, 0, OppScale, 0, MoveMs, null); sp.FadeOut(300, 160, () => SpriteLayer.Children.Remove(sp.Root)); }
                else SpriteLayer.Children.Remove(sp.Root);
            }
            // Emptying the dictionary makes every wanted entry a new sprite dealt from the centre.
            // Dealing waits sweepMs = 1500 + 420 = 1920 ms when a sweep is running.
            sprites.Clear();
            if (isSweep) { Sound.PlayLater(Sfx.CardsSweep, TrickHoldMs); sweepMs = TrickHoldMs + MoveMs; }
        }
        // Sprites that are no longer wanted fly off at Z 500. Prikup backs go to the declarer. A
        // face card goes to the first opponent whose count grew, or else to the last taker, or
        // else to the declarer. Opponent backs are removed immediately.
        foreach (var k in sprites.Keys.Except(want.Keys).ToList())
        {
            var sp = sprites[k]; sprites.Remove(k);
            if (k.StartsWith('c') || k.StartsWith("pk"))
            {
                // Ушедшие карты улетают к тому, у кого их прибавилось; прикуп — к разыгрывающему
                int vi = freshDeal ? -1 : (k.StartsWith("pk") ? v.Declarer : Enumerable.Range(0, 3).Where(j => j != s.You && Gained(j) > 0).DefaultIfEmpty(v.LastTaker >= 0 ? v.LastTaker : v.Declarer).First());
                var o = vi < 0 ? tc : hold[vi];
                Panel.SetZIndex(sp.Root, 500);
                sp.MoveTo(o.X, o.Y, 0, vi == s.You ? 1.0 : OppScale, 0, MoveMs, null);
                sp.FadeOut(300, 160, () => SpriteLayer.Children.Remove(sp.Root));
            }
            else SpriteLayer.Children.Remove(sp.Root);
        }
        if (freshDeal && p != null) Table.SweepLater(SpriteLayer, () => sprites.Values.Select(x => x.Root), sweepMs + 2000);
        int dealN = 0;
        foreach (var (k, t) in want)
        {
            if (!sprites.ContainsKey(k))
            {
                // My own new cards are created face down, so the flips below can turn them up on
                // screen.
                bool mine = t.Card is { } c && v.Hand.Contains(c);
                var sp = new Sprite(t.Card, t.Face && !mine);
                sprites[k] = sp; SpriteLayer.Children.Add(sp.Root);
                if (freshDeal && (mine || k.StartsWith('o') || k.StartsWith("pk")))
                {
                    // Новая сдача: карты по очереди разлетаются из центра
                    sp.Place(tc.X, tc.Y, 90, 0.8);
                    // Cards leave 55 ms apart after any sweep. They fly at Z above 600 so a
                    // landing trick card cannot cover them, then settle to their target Z when the
                    // flight ends.
                    int delay = sweepMs + dealN++ * 55;
                    sp.FadeIn(delay, 60);
                    Panel.SetZIndex(sp.Root, 600 + dealN);           // новые — поверх: взятка не перекроет прилетающую карту
                    sp.MoveTo(t.X, t.Y, t.A, t.S, delay, MoveMs, () => Panel.SetZIndex(sp.Root, t.Z));
                    if (mine) sp.FlipTo(true, delay + 140, 110);
                    Sound.PlayLater(Sfx.CardDeal, delay);
                }
                else
                {
                    var orig = v.Trick.Concat(sweeping ? v.LastTrick : new List<TrickCard>()).FirstOrDefault(x => x.Card == t.Card);
                    var from = orig != null ? hold[orig.Seat] : mine && v.Phase == TPhase.Giving && v.Declarer == s.You ? tc : mine ? hold[v.Declarer] : k.StartsWith('o') && p != null && p.Phase == TPhase.Giving ? hold[v.Declarer] : new Point(t.X, t.Y);
                    sp.Place(from.X, from.Y, 0, k.StartsWith('o') || (orig != null && orig.Seat != s.You) ? OppScale : 1.0);
                    // The marriage lead is skipped here because it gets its own sound further
                    // down.
                    if (orig != null && orig != justMine) Sound.PlayLater(Sfx.CardPlace, 300);   // карта встаёт на стол
                    if (mine && !sp.FaceUp) sp.FlipTo(true, 100, 110);   // прикуп к себе — из рубашки
                }
            }
        }
        // dealEndMs is when the last dealt card lands. For example, 24 dealt sprites with no sweep
        // give 24 × 55 + 420 = 1740 ms. With nothing dealt it is only sweepMs + MoveMs.
        int dealEndMs = sweepMs + dealN * 55 + MoveMs;
        if (freshDeal)
        {
            dealTimer.Stop();
            // The hint and buttons stay hidden until the deal has landed, unless nothing was
            // dealt.
            bottom.Visibility = Vis(dealN == 0);
            if (dealN > 0) { dealTimer.Interval = TimeSpan.FromMilliseconds(dealEndMs); dealTimer.Start(); }
        }
        foreach (var (k, t) in want)
        {
            var sp = sprites[k];
            sp.Click = t.Click;
            sp.Drop = t.Drop;
            // Hand cards ignore the mouse while the hand is locked. Trick cards, backs and prikup
            // stay hit-testable.
            sp.Root.IsHitTestVisible = !lockHand || t.Card == null || !v.Hand.Contains(t.Card.Value);
            sp.Hoverable = t.Hover;
            sp.Root.Cursor = t.Click != null ? System.Windows.Input.Cursors.Hand : null;
            sp.Root.Effect = t.Glow ? CardArt.Glow : CardArt.Shadow;
            if (sp.Selected != t.Selected) sp.SetSelected(t.Selected);
            sp.Root.Opacity = t.Dim ? 0.55 : 1;
            // Freshly dealt cards already have their flights scheduled, so moving them again here
            // would cut the deal animation short.
            if (freshDeal && (k.StartsWith('o') || k.StartsWith("pk"))) continue;
            if (freshDeal && t.Card is { } c && v.Hand.Contains(c)) continue;
            Panel.SetZIndex(sp.Root, t.Z);
            if (justMine != null && t.Card == justMine.Card)
            {
                // The marriage lead starts 110 higher, tilted −12 degrees and 1.65 times larger,
                // then drops into place in MarriageDropMs, ringing as it lands.
                sp.Place(t.X, t.Y - 110, t.A - 12, t.S * 1.65);   // с вершины на место — «дзынь!» одной вспышкой
                sp.MoveTo(t.X, t.Y, t.A, t.S, 0, MarriageDropMs, null);
                MarriageRing(new Point(t.X, t.Y));
                Sound.PlayLater(Sfx.Marriage, MarriageDropMs, 1.0);
                continue;
            }
            sp.MoveTo(t.X, t.Y, t.A, t.S, 0, MoveMs, null);
        }
        // Взятка уезжает к взявшему
        if (sweeping)
            foreach (var t in v.LastTrick)
                if (sprites.Remove(Key(t.Card), out var sp))
                {
                    sp.Click = null;
                    sweepingCards++;
                    SweepTrickTo(sp, t, () =>
                    {
                        // Only the last callback to finish acts. It plays the your-turn sound if
                        // Play is waiting on me, then redraws to unlock the hand.
                        if (--sweepingCards != 0) return;
                        if (st is { } latest && !latest.Finished && sv is { Phase: TPhase.Play } latestView && latestView.Turn == latest.You) Sound.PlayLater(Sfx.YourTurn, 0);
                        Snap();
                    });
                }
        if (sweeping) Sound.PlayLater(Sfx.CardsSweep, TrickHoldMs);
        RenderUi(s, v, seat, tc, justMine?.Seat);
        // When the previous view was already my turn, the your-turn sound is not played again.
        bool justSwept = ps != null && p != null && !ps.Finished && p.Turn == ps.You;
        // The sound plays 200 ms before the deal or sweep finishes, and never with a negative
        // delay.
        if (selfTurn && !justSwept && sweepingCards == 0) Sound.PlayLater(Sfx.YourTurn, Math.Max(0, dealEndMs - 200));
        if (s.Finished && ps != null && !ps.Finished) Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.FinalWin : Sfx.Loss, dealEndMs);
    }

    /// <summary>
    /// This gives a fixed tilt per card, so a card keeps the same angle across redraws. For
    /// non-negative rank and suit the result lies in [−amp, amp] in tenths. For example, rank 10,
    /// suit 1: 471 % 21 = 9, so the tilt is −0.1 × 6 = −0.6.
    /// </summary>
    private static double Jitter(Card c, double amp) => ((c.Rank * 37 + c.Suit * 101) % 21 - 10) / 10.0 * amp;

    // Расходящееся кольцо при марьяже
    private void MarriageRing(Point center)
    {
        var st = new ScaleTransform(0.45, 0.45);
        var ring = new Ellipse { Width = 140, Height = 75, Stroke = Theme.Accent, StrokeThickness = 2, Opacity = 0, RenderTransform = st, RenderTransformOrigin = new Point(0.5, 0.5) };
        Put(effects, ring, center.X, center.Y, 0.5, 0.5);
        // Both animations wait 240 ms, the same as MarriageDropMs, so the ring appears exactly as
        // the dropping card lands. The ring is removed when its fade completes.
        var exp = new DoubleAnimation(1.7, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(240), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, exp);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, exp);
        var fade = new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(240) };
        fade.Completed += (_, _) => effects.Children.Remove(ring);
        ring.BeginAnimation(OpacityProperty, fade);
    }

    private void RenderUi(StateMsg s, ThousandView v, Point[] seat, Point center, int? marriageSeat)
    {
        // The UI layer is rebuilt from scratch on every render, so no element survives between
        // states.
        UiLayer.Children.Clear();
        for (int j = 0; j < 3; j++)
        {
            var box = SeatBox(s.Players[j], j == s.You, true, double.PositiveInfinity);
            Put(UiLayer, box, seat[j].X, seat[j].Y, 0.5, 0);
            if (v.Phase == TPhase.Play && !s.Finished)
            {
                int q = v.Taken[j] + v.Marriages[j];       // взятки вместе с марьяжами
                var chip = Chip($"+{q}", 15, q > 0 ? Theme.Accent : Theme.Text2);
                if (j == marriageSeat)
                {
                    // счёт игрока с марьяжем пульсирует один раз
                    var ct = new ScaleTransform();
                    chip.RenderTransformOrigin = new Point(0.5, 0.5); chip.RenderTransform = ct;
                    var pulse = new DoubleAnimation(1.24, TimeSpan.FromMilliseconds(120))
                    { BeginTime = TimeSpan.FromMilliseconds(240), AutoReverse = true, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
                    ct.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
                    ct.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
                }
                // Chips of opponents on the right of centre go to the left of their box,
                // right-aligned. All other chips go to the right, at the box's bottom edge.
                bool right = j != s.You && seat[j].X > center.X;
                double m = box.DesiredSize.Width / 2 + 6;
                Put(UiLayer, chip, seat[j].X + (right ? -m : m), seat[j].Y + box.DesiredSize.Height, right ? 1 : 0, 1);
            }
        }
        // A negative Trump means no trump, and then no plate is drawn. Suits 2 and up are shown in
        // red.
        if (v.Trump is >= 0 and var trump)
        {
            var trumpPlate = Plate("КОЗЫРЬ " + Card.SuitName(trump), trump >= 2 ? "#FF8A8A" : "#FFFFFF", 24);
            ((TextBlock)trumpPlate.Child).FontWeight = FontWeights.Bold;
            Put(UiLayer, trumpPlate, center.X, center.Y - 155, 0.5, 0);
            // After a marriage, the trump plate stays hidden until the card lands.
            // FillBehavior.Stop then returns it to its normal opacity.
            if (marriageSeat != null)
                trumpPlate.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
                { KeyFrames = { new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)), new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MarriageDropMs))) }, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
        }
        // During bidding the plate shows the current bid and bidder. Afterwards it shows the
        // declarer with the contract in Play, or with the bid in Giving and Contract.
        string head = v.Phase != TPhase.Bidding
            ? $"{s.Players[v.Declarer].Name} играет {(v.Phase == TPhase.Play ? v.Contract : v.Bid)}"
            : $"Торговля: {v.Bid} у {s.Players[v.Bidder].Name}";
        Put(UiLayer, Plate(head, "#FFE3A3", 13), center.X, center.Y - 106, 0.5, 0);
        var sc = new Grid { Margin = new Thickness(0) };
        for (int j = 0; j < 3; j++) sc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        void Cell(string text, int row, int col, bool bold = false, Brush? fg = null)
        {
            var t = new TextBlock { Text = text, Foreground = fg ?? Theme.Text, FontSize = 13, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            while (sc.RowDefinitions.Count <= row) sc.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(t, row); Grid.SetColumn(t, col); sc.Children.Add(t);
        }
        for (int j = 0; j < 3; j++) Cell(s.Players[j].Name, 0, j, true, j == s.You ? Theme.Accent : null);
        // The name row is built even when the table is closed, but nothing is placed unless
        // scoreOpen is set.
        if (!scoreOpen) return;
        var hist = v.Table.TakeLast(12).ToList();                // последние 12 строк
        // Up to 12 recent rows are shown. The newest row is bold, older ones are dimmed, and a row
        // of zeros stands in when there is no history.
        for (int i = 0; i < hist.Count; i++) for (int j = 0; j < 3; j++) Cell(hist[i][j].ToString(), 1 + i, j, i == hist.Count - 1, i == hist.Count - 1 ? null : Theme.Text2);
        if (hist.Count == 0) for (int j = 0; j < 3; j++) Cell("0", 1, j, fg: Theme.Text2);
        // Крестик сворачивает таблицу
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var collapse = MakeButton("✕", (_, _) => { scoreOpen = false; Snap(); }, "Secondary");
        collapse.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(collapse, Dock.Right);
        header.Children.Add(collapse);
        header.Children.Add(new TextBlock { Text = $"Таблица очков · до 1000 · сдача {v.Deal}", Foreground = Theme.Text, FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        // The panel is centred at the top of the table, 60 from the top.
        Put(UiLayer, new Border { Background = Theme.Surface85, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 14, 18, 14), Child = new StackPanel { Children = { header, sc } } }, center.X, 60, 0.5, 0);
    }

    private static Border Plate(string text, string color, double size)
        => Chip(text, size, color == "#FF8A8A" ? Hex(color) : Theme.Text);

    private void RenderControls(StateMsg s, ThousandView v)
    {
        Buttons.Children.Clear();
        // myTurn also controls the highlight on the hint plate, so it is cleared while a trick is
        // still being swept.
        bool myTurn = !s.Finished && v.Turn == s.You;
        string turnName = s.Players[v.Turn].Name;
        string hint;
        if (s.Finished) hint = "";
        else if (!myTurn)
            hint = v.Phase switch { TPhase.Bidding => "Торгуется " + turnName, TPhase.Giving => turnName + " смотрит прикуп и раздаёт по карте", TPhase.Contract => turnName + " решает, сколько играть", _ => "Ходит " + turnName };
        else if (v.Phase == TPhase.Play && sweepingCards > 0) { hint = "Собираем взятку…"; myTurn = false; }
        else switch (v.Phase)
        {
            case TPhase.Bidding:
                hint = $"Торговля: сейчас {v.Bid}. Поднимешь?";
                // Bidding must go at least 5 above the current bid. The bid button sends whatever
                // myBid currently holds.
                AddStepper(v.Bid + 5);
                Buttons.Children.Add(MakeButton($"Ставлю {myBid}", (_, _) => Send(new ThousandMove { Kind = TKind.Bid, Value = myBid })));
                Buttons.Children.Add(MakeButton("Пас", (_, _) => Send(new ThousandMove { Kind = TKind.Pass }), "Secondary"));
                break;
            case TPhase.Giving:
                hint = selected != null ? "Кому отдать эту карту?" : "Прикуп твой! Перетащи карту на соперника или выбери её";
                if (selected is { } c)
                    for (int j = 0; j < 3; j++) if (j != s.You && !v.Got[j])
                        { int to = j; Buttons.Children.Add(MakeButton("→ " + s.Players[j].Name, (_, _) => { selected = null; Send(new ThousandMove { Kind = TKind.Give, Card = c, To = to }); })); }
                break;
            case TPhase.Contract:
                hint = $"Сколько играешь? Не меньше {v.Bid}";
                // The contract may equal the winning bid but not go below it.
                AddStepper(v.Bid);
                Buttons.Children.Add(MakeButton($"Играю {myBid}", (_, _) => Send(new ThousandMove { Kind = TKind.Contract, Value = myBid })));
                break;
            default:
                hint = v.Trick.Count > 0
                    ? "Твой ход — в масть, нет масти — козырем"
                    : (v.MarriageCards.Count > 0 ? "Твой заход. Король или дама с подсветкой — объявишь марьяж!" : "Твой заход");
                break;
        }
        HintText.Text = hint;
        HintBox.Visibility = Vis(hint != "");
        SetMyTurn(HintBox, myTurn);
    }

    private void AddStepper(int min)
    {
        // Steps are 5 points, floored at min and capped at 300. For example, with min 105 and
        // myBid 105, minus leaves it at 105. Only the controls are redrawn, which refreshes the
        // button labels.
        Buttons.Children.Add(MakeButton("−", (_, _) => { myBid = Math.Max(min, myBid - 5); RenderControls(st!, sv!); }, "Secondary"));
        Buttons.Children.Add(MakeButton("+", (_, _) => { myBid = Math.Min(300, myBid + 5); RenderControls(st!, sv!); }, "Secondary"));
    }

    /// <summary>
    /// Target is a sprite's wanted position, angle, scale, Z and face. The mutable fields carry the
    /// interaction state that Render copies onto the sprite.
    /// </summary>
    private record Target(double X, double Y, double A, double S, int Z, bool Face, Card? Card)
    {
        public Action? Click;
        public Action<Point>? Drop;
        public bool Hover;
        public bool Dim;
        public bool Glow;
        public bool Selected;
    }
}
