/*
 * Draws the Deberc table for the local player from each incoming state and sends the player's
 * moves back through Send. Show stores the state and its Deberc view and calls Render. Render
 * places opponents' card backs, the sorted hand, the upcard, the current or last trick and any
 * declared sequences, then builds the bidding or exchange buttons, but only on the player's turn.
 * Card visuals live in a dictionary of string-keyed sprites that every Render reuses, moves and
 * prunes. AutoStep chooses a move automatically from the same view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sydatia.Core;
using Sydatia.Core.Deberc;

namespace Sydatia.Client.Boards;

public sealed class DebercBoard : Board
{
    readonly Canvas cards = new(), labels = new();
    /// <summary>
    /// Keys such as "back{seat}.{i}", "hand"+card and "trick"+card stay the same across renders, so
    /// an existing sprite is moved rather than rebuilt. Entries not touched by a Render are removed
    /// at its end.
    /// </summary>
    readonly Dictionary<string, Sprite> sprites = new();
    readonly TextBlock hint = new();
    readonly Border hintBox;
    readonly StackPanel controls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    readonly StackPanel bottom = new() { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 210) };
    readonly Button lastTrickButton;
    /// <summary>
    /// Both are null until the first Show, and Render does nothing until then.
    /// </summary>
    StateMsg state; DebercView view;

    public DebercBoard(MainWindow window) : base(window)
    {
        Table.Dress(this, Table.PokerRail);
        Children.Add(cards); Children.Add(labels);
        hintBox = HintPlate(hint);
        bottom.Children.Add(hintBox);
        bottom.Children.Add(controls);
        Children.Add(bottom);
        // The lambda reads view and state when it runs, so it always lists the latest last trick
        // and marks the last taker's card with true.
        lastTrickButton = LastTrickButton(() => view.LastTrick.Select(t => (state.Players[t.Seat].Name, t.Card, t.Seat == view.LastTaker)));
        Children.Add(lastTrickButton);
        // Layout depends on the canvas's actual size, so a resize redraws everything.
        cards.SizeChanged += (_, _) => Render();
    }

    public override int FinishDelayMs => 1600;
    public override string? FinishIcon(StateMsg s) => "trophy";
    /// <summary>
    /// A negative Winner means there is no winner yet, so no title is given.
    /// </summary>
    public override string? FinishTitle(StateMsg s) => view is { Winner: >= 0 } v ? "Победитель — " + s.Players[v.Winner].Name : null;

    public override void Show(StateMsg s, StateMsg? prev)
    {
        var old = view;
        state = s; view = ViewOf<DebercView>(s);
        lastTrickButton.Visibility = Vis(view.LastTrick.Count > 0);
        Render();
        // The deal result pops up only on the change into DealEnd. A first snapshot (prev null), a
        // repeat DealEnd state or a finished game shows nothing.
        if (prev is not null && !s.Finished && old?.Phase != DebercPhase.DealEnd && view.Phase == DebercPhase.DealEnd)
            ShowDealResult(s.Log);
    }

    public override void OnError() => Render();

    string Hint(StateMsg s, DebercView v)
    {
        // A finished game gives an empty hint, and Render hides the hint plate when the text is
        // empty.
        bool me = s.You == v.Turn;
        return s.Finished ? "" : v.Phase == DebercPhase.DealEnd ? s.Log : v.Phase switch
        {
            DebercPhase.Upcard => me ? "Играть в масть вскрышки или пас?" : "Торгуется " + s.Players[v.Turn].Name,
            DebercPhase.Suit => me ? (v.CanPass ? "Выбери другую масть или пасуй" : "Обязон — выбери козырь")
                                          : "Торгуется " + s.Players[v.Turn].Name,
            _ => me ? (v.Trick.Count == 0 ? "Твой заход" : "Твой ход — выбери карту для взятки")
                    : "Ходит " + s.Players[v.Turn].Name
        };
    }

    void Render()
    {
        if (state is not { } s || view is not { } v) return;
        double w = cards.ActualWidth, h = cards.ActualHeight;
        // Below 50 pixels either way the layout is skipped.
        if (w < 50 || h < 50) return;
        int n = s.Players.Count;
        double cx = w / 2, cy = h * 0.42;
        labels.Children.Clear();
        // Collects every sprite key placed in this pass, so stale sprites can be found afterwards.
        var live = new HashSet<string>();

        void put(string key, Card? card, double x, double y, double angle, double scale, int z, bool playable = false, bool dim = false)
        {
            live.Add(key);
            if (!sprites.TryGetValue(key, out var sp))
            {
                // A sprite is created only the first time its key appears. After that only its
                // z-order, hit-testing, opacity, click handler and position change.
                sp = new Sprite(card, card != null);
                sprites.Add(key, sp); cards.Children.Add(sp.Root);
            }
            Panel.SetZIndex(sp.Root, z);
            sp.Root.IsHitTestVisible = playable;
            sp.Root.Cursor = playable ? Cursors.Hand : null;
            sp.Root.Opacity = dim ? 0.55 : 1;
            sp.Hoverable = playable;
            sp.Click = playable && card != null ? () => Send(new DebercMove { Action = DebercAction.Play, Card = card.Value }) : null;
            sp.Place(x, y, angle, scale);
        }

        for (int other = 0; other < n - 1; other++)
        {
            // Opponents are visited starting from the seat after You. For example, with n=3 and
            // You=1, seat 2 goes at 23% of the width and seat 0 at 77%. With two players the
            // single opponent is centred.
            int seat = (s.You + 1 + other) % n;
            int count = v.Counts[seat];
            double x = n == 2 ? cx : w * (other == 0 ? 0.23 : 0.77);
            var rail = Table.PokerRail;
            double y = rail.Top + (n == 2 ? 40 : 132);
            const double scale = 0.9;
            // The step is the smaller of 88*0.9*0.7=55.44 and 92/(count-1). With 9 cards that
            // gives 11.5, so large fans stay within about 92 pixels.
            double step = Math.Min(88 * scale * 0.7, 92.0 / Math.Max(1, count - 1));
            for (int i = 0; i < count; i++)
            {
                // This centres the fan. With 4 cards the offsets are -1.5, -0.5, 0.5 and 1.5, and
                // the end cards tilt ±5 degrees.
                double o = i - (count - 1) / 2.0;
                put($"back{seat}.{i}", null, x + o * step, y - 124 * scale * 0.27, o * 10 / Math.Max(1, count - 1), scale, i);
            }
            Put(labels, SeatBox(s.Players[seat], false, true, 120), x, y, 0.5, 0);
        }

        var me = SeatBox(s.Players[s.You], true, true, double.PositiveInfinity);
        // The box is measured first so that its height can set meY, 46 pixels above the bottom.
        me.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        double meY = h - 46 - me.DesiredSize.Height;
        Put(labels, me, cx, meY, 0.5, 0);
        // Ordering by a bool puts false first, so non-trump suits come before trumps, then cards
        // are ordered by suit and by rank from high to low.
        var hand = v.Hand.OrderBy(c => c.Suit == v.Trump).ThenBy(c => c.Suit).ThenByDescending(c => c.Rank).ToArray();
        // The gap is capped at 75. For example, with w=800 and 8 cards it is 800*0.62/8=62.
        double spread = Math.Min(75, w * 0.62 / Math.Max(1, hand.Length));
        for (int j = 0; j < hand.Length; j++)
        {
            var c = hand[j];
            double off = j - (hand.Length - 1) / 2.0;
            bool playable = v.Legal.Contains(c);
            // Adding off*off drops the outer cards into an arc. Illegal cards are dimmed only when
            // it is the player's turn to play a card.
            put("hand" + c, c, cx + off * spread, meY + 28 - 62 + off * off, off * 4, 1, 200 + j, playable,
                v.Phase == DebercPhase.Play && v.Turn == s.You && !playable);
        }
        bool buy = v.Phase is DebercPhase.Upcard or DebercPhase.Suit;
        string tag = $"Сдача {v.Deal} · {(buy ? "Выбор козыря" : $"Козырь {Card.SuitName(v.Trump)} · {s.Players[v.Declarer].Name} играет")}";
        Put(labels, Chip(tag, 14, Theme.Text), cx, cy - (buy ? 118 : 142), 0.5, 0);

        // While bidding, the upcard sits large in the centre. Afterwards it shrinks to the left
        // side next to the bottom card.
        if (buy)
        {
            put("upcard" + v.Upcard, v.Upcard, cx, cy - 25, 0, 1, 30);
            Put(labels, Chip("Вскрышка", 13), cx, cy + 46, 0.5, 0);
        }
        else
        {
            double kx = w * 0.2, ky = cy + 115;
            put("upcard" + v.Upcard, v.Upcard, kx - 33, ky - 40, -4, 0.57, 30);
            if (v.BottomCard is { } bottom)
                put("bottom" + bottom, bottom, kx + 33, ky - 40, 4, 0.57, 31);
            Put(labels, Chip("Вскрышка и фреза", 13), kx, ky + 5, 0.5, 0);
        }

        // With no trick in progress, the last completed trick stays on the table together with its
        // taker's chip.
        var trick = v.Trick.Count > 0 ? v.Trick : v.LastTrick;
        foreach (var t in trick)
        {
            // rel 0 is the local player, shown below centre. rel 1 goes left and any other seat
            // goes right. With two players the opponent's card sits straight above.
            int rel = (t.Seat - s.You + n) % n;
            double x = cx + (n == 2 || rel == 0 ? 0 : rel == 1 ? -76 : 76);
            double y = cy + (rel == 0 ? 54 : n == 2 ? -55 : -20);
            put("trick" + t.Card, t.Card, x, y, 0, 0.9, 40 + rel);
        }
        if (trick.Count > 0 && v.Trick.Count == 0)
            Put(labels, Chip("Взятка · " + s.Players[v.LastTaker].Name, 13), cx, cy + 115, 0.5, 0);
        // A negative SequenceSeat means nobody has shown combinations. Each row goes 28 pixels
        // below the previous one.
        if (v.SequenceSeat >= 0)
        {
            double sx = w * 0.8, y = cy + 68;
            Put(labels, Chip("Комбинации · " + s.Players[v.SequenceSeat].Name, 13), sx, y, 0.5, 0);
            foreach (var sequence in v.Sequences)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var card in sequence) line.Children.Add(CardArt.Mini(card));
                Put(labels, line, sx, y += 28, 0.5, 0);
            }
        }

        // The keys are copied with ToArray because the dictionary is changed inside the loop.
        foreach (string key in sprites.Keys.Where(key => !live.Contains(key)).ToArray())
        {
            cards.Children.Remove(sprites[key].Root); sprites.Remove(key);
        }

        controls.Children.Clear();
        bool myTurn = s is { } && s.You == v.Turn && !s.Finished;
        hint.Text = Hint(s, v); hintBox.Visibility = Vis(hint.Text.Length > 0); SetMyTurn(hintBox, myTurn);
        // The hint is updated before this return, so it also changes on other players' turns.
        if (!myTurn) return;
        void Add(string text, DebercAction action, int suit = -1, string? style = null) =>
            controls.Children.Add(MakeButton(text, (_, _) => Send(new DebercMove { Action = action, Suit = suit }), style));
        if (buy)
        {
            if (v.Phase == DebercPhase.Upcard)
                Add("Играть " + v.Upcard.SuitText, DebercAction.Order, v.Upcard.Suit);
            else
                foreach (int suit in Enumerable.Range(0, 4).Where(i => i != v.Upcard.Suit))
                    Add("Играть " + Card.SuitName(suit), DebercAction.Order, suit);
            if (v.CanPass) Add("Пас", DebercAction.Pass, style: "Secondary");
        }
        if (v.CanExchange) Add("Поменять семёрку", DebercAction.Exchange, style: "Secondary");
        if (v.Phase == DebercPhase.DealEnd) Add("Следующая сдача", DebercAction.Next);
    }

    /// <summary>
    /// This acts only on the player's own unfinished turn. In Play it prefers the exchange when
    /// allowed, otherwise it plays a random legal card. In bidding it passes when allowed,
    /// otherwise it orders suit (upcard+1)%4, which always differs from the upcard's suit (upcard
    /// suit 3 gives 0).
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (state is not { } s || s.Finished || view is not { } v || s.You != v.Turn) return;
        if (v.Phase == DebercPhase.DealEnd) { Send(new DebercMove { Action = DebercAction.Next }); return; }
        if (v.Phase == DebercPhase.Play && v.Legal.Count > 0)
        {
            Send(v.CanExchange
                ? new DebercMove { Action = DebercAction.Exchange }
                : new DebercMove { Action = DebercAction.Play, Card = v.Legal[rng.Next(v.Legal.Count)] });
            return;
        }
        if (v.Phase is DebercPhase.Upcard or DebercPhase.Suit)
            Send(v.CanPass
                ? new DebercMove { Action = DebercAction.Pass }
                : new DebercMove { Action = DebercAction.Order, Suit = (v.Upcard.Suit + 1) % 4 });
    }
}
