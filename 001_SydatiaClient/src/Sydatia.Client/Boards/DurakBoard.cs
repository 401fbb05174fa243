/*
 * Draws and animates a Durak card table in WPF for two or more seats. Each state message and its
 * DurakView become card sprites, seat boxes and pile markers, and clicks or drags on hand cards
 * become DurakMove messages. Show stores the new state, records the order seats go out, then calls
 * RenderBoard and updates the buttons and hint. RenderBoard builds a keyed set of wanted sprite
 * targets, retires sprites that are no longer wanted, places new ones at a start point inferred
 * from the previous view, and staggers the deal animations. The fields st and sv hold the latest
 * state and view, and every handler, Snap and AutoStep read them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sydatia.Core;
using Sydatia.Core.Durak;
using static Sydatia.Client.Boards.Table;
using static Sydatia.Core.Words;

namespace Sydatia.Client.Boards;

public sealed class DurakBoard : Board
{
    /// <summary>
    /// SpriteLayer is added before UiLayer, so seat boxes and pile markers draw above the cards;
    /// the bottom panel holds the hint and the two move buttons.
    /// </summary>
    public DurakBoard(MainWindow win) : base(win)
    {
        Dress(this, PokerRail);
        Children.Add(SpriteLayer);
        Children.Add(UiLayer);
        // Passing the current state and view as the previous ones makes RenderBoard treat a resize
        // as no change, so sprites glide to their recomputed spots instead of being cleared and
        // dealt again.
        SpriteLayer.SizeChanged += (_, _) => { if (st != null) RenderBoard(st, sv, st, sv); };
        HintBox = HintPlate(HintText, false);

        TakeBtn = MakeButton("Беру", (_, _) => Send(new DurakMove { Kind = MoveKind.Take }), "Danger");
        PassBtn = MakeButton("Бито", (_, _) => Send(new DurakMove { Kind = MoveKind.Pass }));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(TakeBtn);
        bar.Children.Add(PassBtn);
        // RenderBoard overwrites this bottom margin from handTop on every render, so the hint and
        // buttons sit just above the player's hand.
        bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 182) };
        bottom.Children.Add(HintBox);
        bottom.Children.Add(bar);
        Children.Add(bottom);

        SeriesScore.HorizontalAlignment = HorizontalAlignment.Right;
        SeriesScore.VerticalAlignment = VerticalAlignment.Top;
        SeriesScore.Margin = new Thickness(0, 68, 16, 0);
        SeriesScore.Visibility = Visibility.Collapsed;
        Children.Add(SeriesScore);
    }

    /// <summary>
    /// MoveMs is the duration passed for sprite moves; DealStep spaces cards during a first deal
    /// and DrawStep spaces them during a refill.
    /// </summary>
    private const int MoveMs = 430, DealStep = 120, DrawStep = 150;
    private const double OppScale = 0.90, TableScale = 0.92;

    /// <summary>
    /// Measured once from a sample seat box with unbounded width; RenderBoard puts the player's own
    /// seat at h - 46 - SeatH.
    /// </summary>
    private static readonly double SeatH = Measure(SeatBox(new() { Name = "Я", Info = new() { Sub = "6 карт" } }, false, true, double.PositiveInfinity)).Height;

    private readonly Canvas SpriteLayer = new(), UiLayer = new();
    /// <summary>
    /// Keys are "c{rank}_{suit}" for known cards, "deck{k}" for deck backs and "o{j}_{i}" for
    /// opponent j's i-th hidden card; RenderBoard branches on the first letter.
    /// </summary>
    private readonly Dictionary<string, Sprite> sprites = [];
    /// <summary>
    /// Holds at most 10 discarded sprites; the oldest is removed from the canvas when an 11th
    /// arrives.
    /// </summary>
    private readonly List<Sprite> discardPile = [];
    private readonly TextBlock HintText = new() { FontSize = 16, Foreground = Brushes.White };
    private readonly Border HintBox;
    private readonly System.Windows.Controls.Button TakeBtn, PassBtn;
    private readonly Border SeriesScore = Chip("", 15, Theme.Text);
    private double handTop;
    /// <summary>
    /// Rebuilt on each render with one entry per undefended pair and its centre; HandClick,
    /// DropCard and AutoStep all search it.
    /// </summary>
    private readonly List<(int Pair, Point At)> dropZones = [];
    /// <summary>
    /// Seat indexes in the order they were seen going out; FinishSub reads the player's place from
    /// it.
    /// </summary>
    private readonly List<int> outOrder = [];
    /// <summary>
    /// A hand card the defender chose when it could cover more than one pair; RenderBoard clears it
    /// once the card is no longer playable.
    /// </summary>
    private Card? selected;
    private StackPanel bottom;
    private StateMsg st;
    private DurakView sv;

    private static string Key(Card c) => $"c{c.Rank}_{c.Suit}";

    /// <summary>
    /// pv is the previously stored view, not one built from prev; a null prev makes pv null, which
    /// clears outOrder and makes RenderBoard deal from scratch.
    /// </summary>
    public override void Show(StateMsg s, StateMsg prev)
    {
        var v = ViewOf<DurakView>(s);
        var pv = prev == null ? null : sv;
        st = s;
        sv = v;
        if (pv == null) outOrder.Clear();
        // Seats already out in the first state are not recorded, because pv must be non-null, so
        // the order counts only exits seen after that state.
        for (var i = 0; i < v.Seats.Count; i++)
            if (v.Seats[i].Out && !outOrder.Contains(i) && pv != null) outOrder.Add(i);

        RenderBoard(s, v, prev, pv);

        var me = v.Seats[s.You];
        // All is true on an empty table, so this hides TakeBtn there; PassBtn separately requires
        // at least one pair.
        var allBeaten = v.Table.All(p => p.Defense != null);
        TakeBtn.Visibility = Vis(!s.Finished && me.Defender && !v.Taking && !allBeaten);
        // PassBtn is offered to non-defenders once something is on the table and either every
        // attack is covered or the defender is taking, while they still hold cards and have not
        // passed; its label changes while the defender is taking.
        PassBtn.Visibility = Vis(!s.Finished && !me.Defender && v.Table.Count > 0 && (allBeaten || v.Taking) && !me.Passed && v.Hand.Count > 0);
        PassBtn.Content = v.Taking ? "Пас" : "Бито";
        HintText.Text = Hint(s, v, me, allBeaten);
        HintBox.Visibility = Vis(HintText.Text != "");
        SetMyTurn(HintBox, MyTurn(s));

        SeriesScore.Visibility = Vis(v.SeriesWins != null);
        // With two seats the chip shows one line with the player's score first; with more it is
        // capped at 156 px and lists each seat's wins on its own line.
        if (v.SeriesWins is { } w)
        {
            var tb = (TextBlock)SeriesScore.Child;
            var two = w.Length == 2;
            SeriesScore.MaxWidth = two ? double.PositiveInfinity : 156;
            tb.FontSize = two ? 15 : 13;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.Text = two
                ? $"Ты  {w[s.You]}–{w[1 - s.You]}  {s.Players[1 - s.You].Name}"
                : "Победы\n" + string.Join("\n", Enumerable.Range(0, w.Length).Select(i => $"{w[i]}  {(i == s.You ? "Ты" : s.Players[i].Name)}"));
        }
    }

    public override bool ShowHistory => false;
    /// <summary>
    /// After a server error the sprites snap back to the layout of the current state.
    /// </summary>
    public override void OnError() => Snap();
    /// <summary>
    /// The title names the loser only when the player won and some seat is still in.
    /// </summary>
    public override string FinishTitle(StateMsg s) => s.Outcome == Outcome.Win && Loser(s) is { } d ? $"Дурак — {s.Players[d].Name}" : null;
    public override string FinishSub(StateMsg s)
    {
        var my = outOrder.IndexOf(s.You);
        // Example: outOrder [2, 0] with You = 0 gives the player's place as 2.
        return s.Outcome == Outcome.Win && my >= 0 ? $"Ты вышел {my + 1}-м\n\n{s.Result}" : null;
    }

    /// <summary>
    /// The loser is the first seat not out; FindIndex gives -1 when every seat is out and the
    /// pattern fails when sv is null, so both cases yield null.
    /// </summary>
    private int? Loser(StateMsg s) => sv?.Seats.FindIndex(x => !x.Out) is >= 0 and var i ? i : null;
    public override int FinishDelayMs => 1500;

    /// <summary>
    /// Cards are ranked by rank plus 100 for trumps, so the lowest non-trump is tried first. A
    /// defender covers the first open pair it can, an attacker drops its lowest card at the table
    /// centre, and otherwise whichever button is visible is pressed.
    /// </summary>
    public override void AutoStep(Random rng)
    {
        if (st is not { Finished: false } || sv is not { } v) return;
        var me = v.Seats[st.You];
        var trump = v.Trump?.Suit ?? -1;
        int Pri(Card c) => c.Rank + (c.Suit == trump ? 100 : 0);
        var play = Playable(v, me, out var myPhase).OrderBy(Pri).ToList();
        if (myPhase && me.Defender)
        {
            for (var i = 0; i < v.Table.Count; i++)
            {
                if (v.Table[i].Defense != null) continue;
                var a = v.Table[i].Attack;
                // Card is a value type, so FirstOrDefault returns a default card when nothing
                // beats the attack and the pattern still matches; the second Beats check rejects
                // that default.
                if (play.FirstOrDefault(c => DurakGame.Beats(a, c, trump)) is { } d && DurakGame.Beats(a, d, trump))
                {
                    DropCard(d, dropZones.First(z => z.Pair == i).At + new Vector(20, 15));
                    return;
                }
            }
        }
        else if (myPhase && play.Count > 0)
        {
            DropCard(play[0], new Point(SpriteLayer.ActualWidth / 2, SpriteLayer.ActualHeight * 0.42));
            return;
        }
        if (TakeBtn.IsVisible) Send(new DurakMove { Kind = MoveKind.Take });
        else if (PassBtn.IsVisible) Send(new DurakMove { Kind = MoveKind.Pass });
    }

    /// <summary>
    /// Only playable cards get this handler. An attacker's click sends the attack at once. A
    /// defender's click defends directly when exactly one pair can be covered, and otherwise
    /// toggles the selection and redraws so the coverable pairs glow.
    /// </summary>
    private void HandClick(Card c)
    {
        if (st == null || st.Finished || sv == null) return;
        if (!sv.Seats[st.You].Defender) { Send(new DurakMove { Kind = MoveKind.Attack, Card = c }); return; }
        if (sv.Taking) return;
        var targets = dropZones.Where(z => CanCover(sv, z.Pair, c)).ToList();
        if (targets.Count == 0) return;
        if (targets.Count == 1) DefendPair(c, targets[0].Pair);
        else { selected = selected == c ? null : c; Snap(); }
    }

    private void PairClick(int pair)
    {
        if (selected is { } c && sv != null && CanCover(sv, pair, c))
            DefendPair(c, pair);
    }

    private void DefendPair(Card c, int pair)
    {
        selected = null;
        Send(new DurakMove { Kind = MoveKind.Defend, Pair = pair, Card = c });
    }

    private static bool CanCover(DurakView v, int pair, Card c) =>
        !v.Taking && v.Table[pair].Defense == null && DurakGame.Beats(v.Table[pair].Attack, c, v.Trump?.Suit ?? -1);

    /// <summary>
    /// X and Y are the centre, A the angle, S the scale, Z the z-index and Face whether the card
    /// shows face up; the mutable members carry per-render interaction and styling.
    /// </summary>
    private record Target(double X, double Y, double A, double S, int Z, bool Face, Card? Card)
    {
        public Action Click;
        public Action<Point> Drop;
        public bool Hover, Dim, Glow, Selected;
    }

    /// <summary>
    /// s and v are the new state and view, ps and p the previous ones; a null p means a first
    /// render, which clears every sprite and deals again. Nothing is drawn while the canvas is
    /// under 50 px on a side.
    /// </summary>
    private void RenderBoard(StateMsg s, DurakView v, StateMsg ps, DurakView p)
    {
        var w = SpriteLayer.ActualWidth;
        var h = SpriteLayer.ActualHeight;
        if (w < 50 || h < 50) return;

        var n = s.Players.Count;
        var me = v.Seats[s.You];
        var trump = v.Trump?.Suit ?? -1;
        var first = p == null;
        if (first) { SpriteLayer.Children.Clear(); sprites.Clear(); discardPile.Clear(); }

        // svept means the table held pairs before and is empty now.
        var svept = p != null && p.Table.Count > 0 && v.Table.Count == 0;
        // If the table was cleared and the discard count did not change, the cards went to a hand,
        // so took is the previous defender's seat; otherwise it is -1.
        var took = svept && v.Discard == p.Discard ? p.Seats.FindIndex(x => x.Defender) : -1;
        // True on a first render or when a clear coincides with the deck shrinking; in both cases
        // new hand cards are animated out of the deck.
        var skipRefill = first || svept && p.Deck > v.Deck;
        // When the defender took without a refill, thrower is the first other seat whose count
        // fell, so the taker's last card can appear from that hand.
        var thrower = took >= 0 && !skipRefill
            ? Enumerable.Range(0, n).FirstOrDefault(q => q != took && v.Seats[q].Cards < p.Seats[q].Cards, -1)
            : -1;
        // Gain is the change in a seat's card count since the previous view, and 0 on a first
        // render.
        int Gain(int q) => p == null ? 0 : v.Seats[q].Cards - p.Seats[q].Cards;

        var m = Table.PokerRail;
        var nOpp = n - 1;
        var wide = nOpp >= 3;
        var deckPt = new Point(w * 0.2, (h + m.Top - m.Bottom) / 2 - (wide ? 28 : 0));
        var discPt = new Point(w * (wide ? 0.76 : 0.78), deckPt.Y);
        var seat = new Point[n];
        var hand = new Point[n];
        // With three or more opponents the first and last sit low on the left and right edges, and
        // the rest spread evenly across the top.
        var topCount = wide ? nOpp - 2 : nOpp;
        var handW = Math.Clamp(w * 0.1 - 45, 50, 92);
        var free = (79.2 + handW) / 2 + 6;
        // Example: w = 1200 gives handW = 75, free = 83.1 and span = min(252, 252.9) = 252.
        var span = Math.Min(w * 0.21, w / 2 - 264 - free);
        for (var k = 0; k < nOpp; k++)
        {
            // Opponents are laid out starting from the seat after the player and going up the seat
            // order.
            var j = (s.You + 1 + k) % n;
            double x;
            if (wide && (k == 0 || k == nOpp - 1))
            {
                var edge = m.Left + 4;
                x = k == 0 ? edge : w - edge;
                seat[j] = new Point(x, Math.Max(h * 0.64, deckPt.Y + 174));
            }
            else
            {
                var r = wide ? k - 1 : k;
                // f runs from -1 to 1; with topCount 3 the top rows get -1, 0 and 1, and seat
                // boxes use a 21% offset while hands use span.
                var f = topCount == 1 ? 0 : 2.0 * r / (topCount - 1) - 1;
                seat[j] = new Point(w / 2 + f * w * 0.21, m.Top + 40);
                x = w / 2 + f * span;
            }
            hand[j] = new Point(x, seat[j].Y - 30.132);
        }
        var seatY = h - 46 - SeatH;
        seat[s.You] = new(w / 2, seatY);
        hand[s.You] = new(w / 2, seatY + 28 - 62);

        var want = new Dictionary<string, Target>();
        // The trump lies face up under the deck while cards remain, and is raised 36 px when more
        // than one card is left.
        if (v.Trump is { } trumpCard)
            if (v.Deck > 0) want[Key(trumpCard)] = new(deckPt.X, deckPt.Y - (v.Deck > 1 ? 36 : 0), 0, 1, 1, true, trumpCard);

        // One back per six cards, rounded up, at most five, and none when only the trump remains;
        // Deck = 13 gives 17 / 6 = 2.
        var drawn = v.Deck > 1 ? Math.Min(5, (v.Deck + 4) / 6) : 0;
        for (var k = 0; k < drawn; k++)
        {
            var off = (drawn - 1 - k) * 1.4;
            want[$"deck{k}"] = new(deckPt.X + off, deckPt.Y + off, 90, 1, 2 + k, false, null);
        }
        dropZones.Clear();
        // handTop is the upper edge of the player's fan; DropCard treats drops above it as plays
        // onto the table.
        handTop = hand[s.You].Y - 62 - 20;
        bottom.Margin = new(0, 0, 0, h - handTop + 4);

        // All pairs go in one row when there are at most three or they fit at 116 px each between
        // the piles; otherwise three per row. Five crowded pairs give rows of 3 and 2 at scale 0.8
        // and 104 px spacing.
        var room = v.Table.Count <= 3 || w - 2 * deckPt.X - 160 >= v.Table.Count * 116
            ? Math.Max(1, v.Table.Count) : 3;
        var rows = (v.Table.Count + room - 1) / Math.Max(1, room);
        for (var i = 0; i < v.Table.Count; i++)
        {
            var r = i / room;
            var col = i % room;
            var inRow = Math.Min(room, v.Table.Count - r * room);
            var sc = rows > 1 ? 0.8 : TableScale;
            var x = w / 2 + (col - (inRow - 1) / 2.0) * (rows > 1 ? 104 : 116) - 8;
            var y = h * 0.42 + (r - (rows - 1) / 2.0) * 116 - 10;
            var pair = v.Table[i];
            var idx = i;
            var t = new Target(x, y, Jitter(pair.Attack, 4), sc, 100 + i * 2, true, pair.Attack);
            // Only uncovered pairs become drop targets.
            if (pair.Defense == null) dropZones.Add((i, new(x, y)));
            if (me.Defender && selected is { } sel && CanCover(v, i, sel))
            {
                t.Glow = true;
                t.Click = () => PairClick(idx);
            }
            want[Key(pair.Attack)] = t;
            if (pair.Defense is { } b)
                want[Key(b)] = new(x + 17 * sc, y + 26 * sc, 9 + Jitter(b, 3), sc, 101 + i * 2, true, b);
        }

        // Non-trumps come first, then cards are grouped by suit and ordered by rank.
        var handCards = v.Hand.OrderBy(c => c.Suit == trump ? 1 : 0).ThenBy(c => c.Suit).ThenBy(c => c.Rank).ToList();
        var myPhase = false;
        var play = s.Finished ? [] : Playable(v, me, out myPhase);
        if (selected is { } ss && !play.Contains(ss)) selected = null;
        var cw = handCards.Count;
        // Card spacing is at most 80 px and shrinks so the hand spans no more than 62% of the
        // width.
        var step = Math.Min(80, w * 0.62 / Math.Max(1, cw));
        for (var i = 0; i < cw; i++)
        {
            var across = i - (cw - 1) / 2.0;
            var pt = handCards[i];
            var mine = play.Contains(pt);
            // The fan arcs by dropping each card by the square of its distance from the centre,
            // capped at 40 px, and tilting it by up to 3.5 degrees per step, less for large hands.
            want[Key(pt)] = new(w / 2 + across * step, hand[s.You].Y + Math.Min(across * across * 1.2, 40),
                across * Math.Min(3.5, 30.0 / cw), 1, 200 + i, true, pt)
            {
                Click = mine ? () => HandClick(pt) : null,
                Drop = mine ? at => DropCard(pt, at) : null,
                Hover = mine,
                Dim = myPhase && !mine,
                Selected = selected == pt
            };
        }

        for (var j = 0; j < n; j++)
        {
            if (j == s.You) continue;
            // Each opponent shows at most 14 backs, spaced up to 55.44 px within a span of about
            // handW.
            var cards = Math.Min(v.Seats[j].Cards, 14);
            var fan = Math.Min(55.44, handW / Math.Max(1, cards - 1));
            for (var i = 0; i < cards; i++)
            {
                var across = i - (cards - 1) / 2.0;
                want[$"o{j}_{i}"] = new(hand[j].X + across * fan, hand[j].Y, across * 10 / Math.Max(1, cards - 1), OppScale, 50 + i, false, null);
            }
        }

        // Card sprites that were on the previous table fly to the discard pile unless someone
        // took; other leaving card sprites fly toward a hand and fade out, and deck or opponent
        // backs are simply removed.
        foreach (var k in sprites.Keys.Except(want.Keys).ToList())
        {
            var sp = sprites[k];
            sprites.Remove(k);
            var tabled = p != null && sp.Card is { } lc && p.Table.Any(t => t.Attack == lc || t.Defense == lc);
            if (k.StartsWith('c') && tabled && took < 0)
            {
                Panel.SetZIndex(sp.Root, 20 + discardPile.Count);
                sp.MoveTo(discPt.X + Jitter(sp.Card.Value, 10), discPt.Y + Jitter(sp.Card.Value, 8),
                    90 + Jitter(sp.Card.Value, 25), 1, 0, 550, null);
                sp.FlipTo(false, DealStep, 110);
                sp.Click = null;
                discardPile.Add(sp);
                if (discardPile.Count > 10)
                {
                    SpriteLayer.Children.Remove(discardPile[0].Root);
                    discardPile.RemoveAt(0);
                }
            }
            else if (k.StartsWith('c'))
            {
                // The target is the taker, or the opponent whose count rose most when nobody took
                // or the player took.
                var to = took < 0 || took == s.You
                    ? Enumerable.Range(0, n).Where(q => q != s.You).OrderByDescending(Gain).FirstOrDefault()
                    : took;
                Panel.SetZIndex(sp.Root, 500);
                sp.MoveTo(hand[to].X, hand[to].Y, 0, OppScale, 0, MoveMs, null);
                var victim = sp;
                sp.FadeOut(310, 160, () => SpriteLayer.Children.Remove(victim.Root));
            }
            else
                SpriteLayer.Children.Remove(sp.Root);
        }
        if (svept) Sound.Play(Sfx.CardsSweep);

        // Sprites to deal from the deck, each with a sort key; they are animated afterwards in key
        // order.
        var newCards = new List<(double Delay, string Key)>();
        var prevAtt = p?.Seats.FindIndex(x => x.Attacker) ?? 0;
        var prevDef = p?.Seats.FindIndex(x => x.Defender) ?? 0;
        if (prevAtt < 0) prevAtt = 0;
        // The previous attacker draws first, other seats by distance from the attacker, and the
        // defender last; n = 4, attacker 1, defender 2 gives seat 1 → 0, 3 → 2, 0 → 3, 2 → 99.
        double Age(int q) => q == prevAtt ? 0 : q == prevDef ? 99 : (q - prevAtt + n) % n;

        var isNew = new HashSet<string>();
        // Maps each hand card to its position in v.Hand, which orders the player's own dealt
        // cards.
        var batch = v.Hand.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);

        foreach (var (k, t) in want)
        {
            if (sprites.ContainsKey(k)) continue;
            // The trump under the deck starts face down and is flipped after it moves into place.
            var trumpUnder = t.Card is { } tc && tc == v.Trump && v.Deck > 0;
            var isMine = IsMine(t.Card, v);
            var dealt = isMine && skipRefill;
            var sp = new Sprite(t.Card, t.Face && !dealt && !trumpUnder);
            sprites[k] = sp;
            SpriteLayer.Children.Add(sp.Root);
            if (k.StartsWith("deck")) sp.Place(t.X, t.Y, t.A, t.S);
            else if (k.StartsWith('o'))
            {
                // Opponent keys hold the seat and card index, which are parsed back out here.
                var j = int.Parse(k[1..k.IndexOf('_')]);
                var i = int.Parse(k[(k.IndexOf('_') + 1)..]);
                if (skipRefill && j != took)
                {
                    sp.Place(deckPt.X, deckPt.Y, 90, 1);
                    // On a first render the key i * n + seat offset deals one card to each seat in
                    // turn; during a refill, Age * 100 + i gives each seat its cards in a run.
                    newCards.Add((first ? i * n + (j - prevAtt + n) % n : Age(j) * 100 + i, k));
                }
                else if (j == took && thrower >= 0 && i == Math.Min(v.Seats[j].Cards, 14) - 1)
                    sp.Place(hand[thrower].X, hand[thrower].Y, 0, thrower == s.You ? 1 : OppScale);
                else
                {
                    sp.Place(t.X, t.Y, t.A, t.S);
                    // Other new opponent backs fade in where they belong, waiting 330 ms after a
                    // table clear.
                    sp.FadeIn(svept ? 330 : 0, 200);
                }
            }
            else if (dealt && t.Card is { } mc)
            {
                sp.Place(deckPt.X, deckPt.Y, 90, 1);
                newCards.Add((first ? batch[mc] * n + (s.You - prevAtt + n) % n : Age(s.You) * 100 + batch[mc], k));
            }
            else if (isMine && took == s.You)
            {
                // Cards the player took appear from the thrower's hand, or from the previous
                // attacker's hand when there is no thrower.
                var src = thrower >= 0 ? thrower : prevAtt;
                sp.Place(hand[src].X, hand[src].Y, 0, OppScale);
            }
            else if (isMine)
                sp.Place(t.X, t.Y, t.A, t.S);
            else if (trumpUnder)
            {
                isNew.Add(k);
                sp.Place(deckPt.X, deckPt.Y, 90, 1);
                // On a first render the trump waits for the whole deal, n × HandSize × DealStep,
                // plus DrawStep, and flips DealStep after it starts moving.
                var at = (first ? n * DurakGame.HandSize * DealStep : 0) + DrawStep;
                sp.MoveTo(t.X, t.Y, t.A, t.S, at, MoveMs, null);
                sp.FlipTo(true, at + DealStep, 110);
            }
            else
            {
                // A new table card starts in a hand: a defence from the current or previous
                // defender, an attack from the first other seat that lost cards, falling back to
                // the player. In a finished game with no known source it is placed directly.
                var from = v.Seats.FindIndex(x => x.Defender);
                var isDefense = v.Table.Any(x => x.Defense == t.Card);
                if (!isDefense && p != null)
                    from = Enumerable.Range(0, n).Where(q => q != from && Gain(q) < 0).DefaultIfEmpty(s.You).First();
                if (isDefense && from < 0 && p != null)
                    from = p.Seats.FindIndex(x => x.Defender);
                if (s.Finished && (first || from < 0))
                { sp.Place(t.X, t.Y, t.A, t.S); continue; }
                if (from < 0) from = s.You;
                sp.Place(hand[from].X, hand[from].Y, 0, from == s.You ? 1 : OppScale);
                Sound.PlayLater(Sfx.CardPlace, 310, 1);
            }
        }
        // After a table clear, deals wait 420 ms so they start after the sweep to the discard.
        var stEnd = svept ? 420 : 0;
        var gap = first ? DealStep : DrawStep;
        var dealIdx = 0;
        foreach (var (_, k) in newCards.OrderBy(x => x.Delay))
        {
            var sp = sprites[k];
            var t = want[k];
            isNew.Add(k);
            // Example: after a clear with gap 150, the third dealt card starts at 420 + 2 × 150 =
            // 720 ms.
            var d = stEnd + dealIdx++ * gap;
            // Cards in flight are raised above everything, and the completion callback restores
            // their resting z-index.
            Panel.SetZIndex(sp.Root, 600 + dealIdx);
            sp.MoveTo(t.X, t.Y, t.A, t.S, d, MoveMs, () => Panel.SetZIndex(sp.Root, t.Z));
            if (k.StartsWith('c'))
                sp.FlipTo(true, d + 143, 110);
            Sound.PlayLater(Sfx.CardDeal, d, 1);
        }
        // delayEnd is when the last deal lands; the turn and finish sounds are timed from it.
        var delayEnd = stEnd + dealIdx * gap + MoveMs;

        var deckHint = v.Deck > 0 ? $"В колоде {Cards(v.Deck)}" : null;
        // Every wanted sprite gets its handlers and styling refreshed; sprites not newly dealt
        // glide to their targets, and deck backs snap into place.
        foreach (var (k, t) in want)
        {
            var sp = sprites[k];
            sp.Click = t.Click;
            sp.Drop = t.Drop;
            sp.Hoverable = t.Hover;
            sp.Root.ToolTip = deckHint != null && (k.StartsWith("deck") || t.Card == v.Trump) ? deckHint : null;
            sp.Root.Cursor = t.Click != null ? Cursors.Hand : null;
            sp.Root.Effect = t.Glow ? CardArt.Glow : CardArt.Shadow;
            sp.Root.Opacity = t.Dim ? 0.55 : 1;
            if (sp.Selected != t.Selected)
                sp.SetSelected(t.Selected);

            if (!isNew.Contains(k))
            {
                Panel.SetZIndex(sp.Root, t.Z);
                if (k.StartsWith("deck")) sp.Place(t.X, t.Y, t.A, t.S);
                else sp.MoveTo(t.X, t.Y, t.A, t.S, 0, MoveMs, null);
            }
        }

        RenderSeats(s, seat);
        RenderPiles(v, deckPt, discPt);
        // The turn sound plays only when it becomes the player's turn, not while it stays so, and
        // 200 ms before the deals finish.
        if (MyTurn(s, v, me) && !(p != null && ps != null && MyTurn(ps, p, p.Seats[ps.You])))
            Sound.PlayLater(Sfx.YourTurn, Math.Max(0, delayEnd - 200), 1);
        if (s.Finished && ps is { Finished: false })
            Sound.PlayLater(s.Outcome != Outcome.Lose ? Sfx.Win : Random.Shared.Next(4) == 0 ? Sfx.Lose2 : Sfx.Lose1, delayEnd, 1);
    }

    /// <summary>
    /// A defender's drop covers the nearest coverable open pair within 90 px, or the only coverable
    /// pair if the card lands above the hand. An attacker's drop above handTop sends an attack.
    /// Every other drop snaps the card back.
    /// </summary>
    private void DropCard(Card c, Point pt)
    {
        if (st == null || st.Finished || sv == null) { Snap(); return; }
        if (sv.Seats[st.You].Defender)
        {
            var targets = dropZones.Where(z => CanCover(sv, z.Pair, c)).ToList();
            var best = targets.OrderBy(z => (z.At - pt).Length).FirstOrDefault(z => (z.At - pt).Length < 90);
            // A default Point marks that no zone was within range.
            if (best.At == default && targets.Count == 1 && pt.Y < handTop)
                best = targets[0];
            if (best.At != default)
            {
                DefendPair(c, best.Pair);
                return;
            }
        }
        else if (pt.Y < handTop)
        {
            Send(new DurakMove { Kind = MoveKind.Attack, Card = c });
            return;
        }
        Snap();
    }

    private void Snap()
    {
        if (st != null && sv != null)
            RenderBoard(st, sv, st, sv);
    }

    private static bool IsMine(Card? c, DurakView v) => c is { } card && v.Hand.Contains(card);

    /// <summary>
    /// Clears the whole UI layer, so RenderPiles must run after this call; the player's seat is
    /// unbounded in width and the others are capped at 120 px.
    /// </summary>
    private void RenderSeats(StateMsg s, Point[] seat)
    {
        UiLayer.Children.Clear();
        for (var i = 0; i < s.Players.Count; i++)
            Put(UiLayer, SeatBox(s.Players[i], i == s.You, true, i == s.You ? double.PositiveInfinity : 120), seat[i].X, seat[i].Y, 0.5, 0);
    }

    private void RenderPiles(DurakView v, Point deckPt, Point discPt)
    {
        // Once the deck is empty, an outlined slot showing the trump suit stays where the deck
        // was.
        if (v.Deck == 0 && v.Trump is { } t)
        {
            var empty = new Border
            {
                Width = 88, Height = 124, CornerRadius = new(8),
                Background = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)),
                BorderBrush = new LinearGradientBrush(Color.FromArgb(110, 0, 0, 0), Color.FromArgb(75, 255, 255, 255), 90),
                BorderThickness = new(2), ToolTip = "Колода пуста",
                Child = new TextBlock { Text = t.SuitText, FontFamily = new("Segoe UI Symbol"), FontSize = 44, Foreground = t.IsRed ? new SolidColorBrush(Color.FromRgb(0xff, 0x8a, 0x8a)) : Theme.Text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            Put(UiLayer, empty, deckPt.X, deckPt.Y, 0.5, 0.5);
        }
        if (v.Discard > 0)
        {
            var b = Chip($"отбой {v.Discard}", 13, null);
            Canvas.SetLeft(b, discPt.X - 30);
            Canvas.SetTop(b, discPt.Y + 70);
            UiLayer.Children.Add(b);
        }
    }

    /// <summary>
    /// Gives each card a fixed offset in [-amp, amp]; rank 6 of suit 2 gives 424 % 21 = 4, so (4 -
    /// 10) / 10 × amp = -0.6 × amp.
    /// </summary>
    private static double Jitter(Card c, double amp) => ((c.Rank * 37 + c.Suit * 101) % 21 - 10) / 10.0 * amp;

    /// <summary>
    /// It is the player's turn when they attack onto an empty table, or when they defend an
    /// uncovered attack without taking; adding cards never counts as a turn.
    /// </summary>
    private static bool MyTurn(StateMsg s, DurakView v, DurakSeat me)
    {
        if (s.Finished) return false;
        if (me.Attacker && v.Table.Count == 0) return true;
        return me.Defender && !v.Taking && v.Table.Any(x => x.Defense == null);
    }

    /// <summary>
    /// A defender may play cards that beat any open attack, and none while taking. On an empty
    /// table only the attacker may play, and any card. Once pairs are down every non-defender is in
    /// phase but may add only cards whose rank is on the table, and nothing once the Limit is
    /// reached.
    /// </summary>
    private static HashSet<Card> Playable(DurakView v, DurakSeat me, out bool myPhase)
    {
        var trump = v.Trump?.Suit ?? -1;
        myPhase = false;
        if (v.Hand.Count == 0) return [];
        if (me.Defender)
        {
            var open = v.Table.Where(x => x.Defense == null).Select(x => x.Attack).ToList();
            myPhase = !v.Taking && open.Count > 0;
            return !myPhase ? [] : v.Hand.Where(c => open.Any(a => DurakGame.Beats(a, c, trump))).ToHashSet();
        }
        if (v.Table.Count == 0)
        {
            myPhase = me.Attacker;
            return me.Attacker ? v.Hand.ToHashSet() : [];
        }
        myPhase = true;
        if (v.Table.Count >= v.Limit) return [];
        var ranks = v.Table.SelectMany(x => x.Defense is { } b ? new[] { x.Attack, b } : new[] { x.Attack }).Select(c => c.Rank).ToHashSet();
        return v.Hand.Where(c => ranks.Contains(c.Rank)).ToHashSet();
    }

    private static string Hint(StateMsg s, DurakView v, DurakSeat me, bool allBeaten)
    {
        if (s.Finished) return "";
        // Math.Max falls back to seat 0's name when no seat is marked attacker or defender.
        var att = s.Players[Math.Max(0, v.Seats.FindIndex(p => p.Attacker))].Name;
        var def = s.Players[Math.Max(0, v.Seats.FindIndex(p => p.Defender))].Name;
        if (me.Out) return "Ты вышел — смотрим, кто останется дураком";
        if (me.Defender)
        {
            if (v.Table.Count == 0) return $"На тебя ходит {att}";
            if (v.Taking) return "Забираешь. Ждём, что ещё подкинут";
            if (allBeaten) return "Отбился! Ждём, подкинут ли ещё";
            return "Выбери карту для защиты или жми «Беру»";
        }
        if (v.Table.Count == 0) return me.Attacker ? $"Твой ход — кидай любую карту на {def}" : $"Ходит {att}";
        if (me.Passed) return "Ждём остальных";
        if (v.Table.Count >= v.Limit) return "Больше подкидывать нельзя";
        var hasCard = Playable(v, me, out _).Count > 0;
        if (v.Taking) return hasCard ? $"{def} забирает — докинь или жми «Пас»" : $"{def} забирает — жми «Пас»";
        if (allBeaten) return hasCard ? "Подкинь такое же достоинство или жми «Бито»" : "Нечего подкинуть — жми «Бито»";
        return hasCard ? $"{def} отбивается — можешь подкинуть" : $"{def} отбивается";
    }

    private static Size Measure(FrameworkElement e)
    {
        // Measuring against infinite space makes DesiredSize the element's natural size without a
        // layout pass.
        e.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        return e.DesiredSize;
    }
}
