/*
 * Draws a three-seat trick-taking card game from server snapshots and sends the local player's
 * moves. Show stores each StateMsg and its game view in st and sv, then calls Render, RenderUi
 * (through Render) and RenderControls. Render builds a target position for every card sprite,
 * keyed by string id. It then retires sprites that have no target, creates the missing ones, and
 * animates every sprite toward its target. RenderUi redraws the seat boxes, the headline chip and
 * the optional score sheet, while RenderControls rebuilds the hint and the buttons. Snap renders
 * the stored snapshot against itself, so local changes such as discard picks, the sheet toggle or
 * a resize redraw without any deal animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sydatia.Core;
using Sydatia.Core.Pref;

namespace Sydatia.Client.Boards
{
    public sealed class PrefBoard : Board
    {
        /// <summary>
        /// Timings in milliseconds. MoveMs is the length of each sprite move. TrickHoldMs is how
        /// long a finished trick stays before the sweep sound, and MoveMs plus TrickHoldMs is the
        /// delay before a new deal starts after a trick is collected.
        /// </summary>
        const int MoveMs = 420, TrickHoldMs = 1500;
        /// <summary>
        /// Scales for opponents' face-down cards, for opened hands (also used to cap the width of
        /// the local hand's fan) and for cards lying in the trick.
        /// </summary>
        const double OppScale = 0.9, OpenScale = 0.62, TrickScale = 0.9;
        /// <summary>
        /// Height of a seat box, measured once from sample content. Seats and Hold use it to place
        /// the local seat above the bottom edge and to put opened hands below an opponent's box.
        /// </summary>
        static readonly double SeatH = Measure(SeatBox(
            new PlayerView { Name = "Я", Info = new SeatInfo { Sub = "пуля 0/10 · гора 0", Badge = "ходит" } }, false, true)).Height;

        /// <summary>
        /// Every card sprite lives on SpriteLayer, and its actual size drives all layout. UiLayer
        /// holds the seat boxes, chips and the sheet, and RenderUi clears and rebuilds it on every
        /// call.
        /// </summary>
        readonly Canvas SpriteLayer = new();
        readonly Canvas UiLayer = new();
        readonly TextBlock HintText = new();
        readonly Border HintBox;
        readonly StackPanel Buttons = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Live sprites by id: "c{rank}_{suit}" for known cards, "pk0"/"pk1" for the face-down
        /// placeholders shown during bidding, and "o{seat}_{index}" for opponents' hidden cards.
        /// Render reconciles this map with its targets, and the id prefixes choose how a retired
        /// sprite leaves.
        /// </summary>
        readonly Dictionary<string, Sprite> sprites = new();
        /// <summary>
        /// Holds at most two cards, which the local declarer has chosen to discard. It is cleared
        /// on a phase or deal change and when the discard is sent.
        /// </summary>
        readonly List<Card> picked = new();
        readonly StackPanel bottom;
        readonly Button lastTrickButton;
        /// <summary>
        /// Both stay null until the first Show, and Snap, CardClick, AutoStep and the sheet do
        /// nothing before then.
        /// </summary>
        StateMsg? st;
        PrefView? sv;
        /// <summary>
        /// allBids makes BidGrid show every bid level, not just the first two, and resets on a
        /// phase or deal change. sheetOpen is toggled by LogClick and by the sheet's close button.
        /// </summary>
        bool allBids, sheetOpen;
        public PrefBoard(MainWindow win) : base(win)
        {
            // Children are added in paint order (table, sprites, UI, bottom panel, last-trick
            // button), so each later layer draws above the earlier ones.
            Table.Dress(this, Table.PokerRail);
            Children.Add(SpriteLayer);
            Children.Add(UiLayer);
            // Render returns early while the layer is smaller than 50×50, so the first real layout
            // arrives through this handler.
            SpriteLayer.SizeChanged += (_, _) => Snap();
            HintBox = HintPlate(HintText, false);
            // The bottom margin of 182 only holds until the first Render, which recomputes it from
            // the local hand's position.
            bottom = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 182),
            };
            bottom.Children.Add(HintBox);
            bottom.Children.Add(Buttons);
            Children.Add(bottom);

            // последняя взятка — по кнопке
            lastTrickButton = LastTrickButton(() => sv!.LastTrick.Select(t => (st!.Players[t.Seat].Name, t.Card, t.Seat == sv.LastTaker)));
            Children.Add(lastTrickButton);
        }
        /// <summary>
        /// For example, rank 12 of suit 3 gives "c12_3". The leading 'c' lets Render tell real
        /// cards apart from "o" and "pk" placeholders with StartsWith.
        /// </summary>
        static string Key(Card c) => $"c{c.Rank}_{c.Suit}";

        public override int FinishDelayMs => 2500;

        // по кнопке — весь лист пули
        public override bool LogClickable => sv != null;
        public override string LogTip => "Лист пули";
        /// <summary>
        /// Render draws the sheet only while sheetOpen is set, so toggling the flag needs a redraw.
        /// </summary>
        public override void LogClick() { sheetOpen = !sheetOpen; Snap(); }

        /// <summary>
        /// Each player's balance against the other two: whists i wrote on j, minus whists j wrote
        /// on i, plus (Gora[j] − Gora[i]) × 10/3, rounded. Example: Whists[0][1]=20,
        /// Whists[1][0]=5, Gora=[2,5,0], other whists 0. Player 0 gets 15+10 from seat 1 and −6.67
        /// from seat 2, which is 18.33, rounded to 18. Every term flips sign between i and j, so
        /// the unrounded totals add up to zero.
        /// </summary>
        static int[] Totals(PrefView v) => Enumerable.Range(0, 3)
            .Select(i => (int)Math.Round(Enumerable.Range(0, 3).Where(j => j != i)
                .Sum(j => v.Whists[i][j] - v.Whists[j][i] + (v.Gora[j] - v.Gora[i]) * 10.0 / 3)))
            .ToArray();
        /// <summary>
        /// Returns null unless the view has exactly three whist rows. Every player who shares the
        /// top total is named, joined with " и ".
        /// </summary>
        public override string? FinishTitle(StateMsg s)
        {
            if (sv is not { Whists.Length: 3 } v) return null;
            var t = Totals(v);
            var win = Enumerable.Range(0, 3).Where(p => t[p] == t.Max()).Select(p => s.Players[p].Name).ToList();
            return win.Count == 1 ? "Победитель — " + win[0] : "Победили " + string.Join(" и ", win);
        }
        public override string? FinishIcon(StateMsg s) => sv is { Whists.Length: 3 } ? "trophy" : null;
        /// <summary>
        /// Place is 1 plus the number of strictly higher totals, so ties share a place. For
        /// example, totals 10, 10 and −20 make both leaders first. The "+" appears only on positive
        /// totals.
        /// </summary>
        public override string? FinishSub(StateMsg s)
        {
            if (sv is not { Whists.Length: 3 } v) return null;
            var t = Totals(v);
            int me = t[s.You];
            return $"Ты {1 + t.Count(x => x > me)}-й: {(me > 0 ? "+" : "")}{Words.Plural(me, "вист", "виста", "вистов")}\n\n{s.Result}";
        }

        /// <summary>
        /// Without prev, pv is null even if a view is stored. Render then rebuilds every sprite
        /// from scratch, and no deal-result popup appears. st and sv must be set before Render,
        /// because MyDiscard and the closures in Render read them.
        /// </summary>
        public override void Show(StateMsg s, StateMsg? prev)
        {
            PrefView v = ViewOf<PrefView>(s);
            PrefView? pv = prev is null ? null : sv;
            st = s; sv = v;
            lastTrickButton.Visibility = Vis(v.LastTrick.Count > 0);
            if (pv is null || pv.Phase != v.Phase || pv.Deal != v.Deal) { allBids = false; picked.Clear(); }
            Render(s, v, prev, pv);
            RenderControls(s, v);
            // The popup fires on a new deal number, or when the game has just finished. It shows
            // each player's change in Totals. The "+0;−0;0" format writes 18 as "+18", −5 with a
            // minus sign and 0 bare.
            if (pv is not null && (pv.Deal != v.Deal || (s.Finished && prev is not null && !prev.Finished)))
            {
                int[] before = Totals(pv), after = Totals(v);
                string diff = string.Join(" · ", s.Players.Select((player, i) => $"{player.Name} {after[i] - before[i]:+0;−0;0}"));
                ShowDealResult(s.Log + "\nИзменение в вистах: " + diff);
            }
        }

        public override void OnError() => Snap();

        /// <summary>
        /// Passing the same snapshot as previous makes Render see no new deal and no just-finished
        /// trick, so sprites only glide to their current targets.
        /// </summary>
        void Snap() { if (st is not null && sv is not null) { Render(st, sv, st, sv); RenderControls(st, sv); } }

        /// <summary>
        /// True only in the Discard phase, while the local player is the declarer and the game is
        /// still running.
        /// </summary>
        bool MyDiscard => st is not null && sv is { Phase: PPhase.Discard, Declarer: var d } && d == st.You && !st.Finished;

        /// <summary>
        /// Random automatic play. Whenever the local player controls a hand with legal cards it
        /// plays one at random, even off its own turn. Otherwise it acts only on its turn. In
        /// bidding it has a 1-in-3 chance of bidding the first offered bid when that bid is below
        /// 5, and otherwise passes. In discard it sends the first two hand cards with the first
        /// offered bid. In whist it picks at random between the two available choices.
        /// </summary>
        public override void AutoStep(Random rng)
        {
            StateMsg? a = st;
            if (a == null || a.Finished || sv is not PrefView v) return;
            if (v.Control >= 0 && v.Legal.Count > 0) { Send(new PrefMove { Kind = PKind.Play, Card = v.Legal[rng.Next(v.Legal.Count)] }); return; }
            if (v.Turn != a.You) return;
            switch (v.Phase)
            {
                case PPhase.Bidding: Send(rng.Next(3) == 0 && v.Bids.Count > 0 && v.Bids[0] < 5 ? new PrefMove { Kind = PKind.Bid, Value = v.Bids[0] } : new PrefMove { Kind = PKind.Pass }); break;
                case PPhase.Discard: Send(new PrefMove { Kind = PKind.Discard, Value = v.Bids[0], Cards = v.Hand.Take(2).ToList() }); break;
                case PPhase.Whist: Send(new PrefMove { Kind = v.ChooseOpen ? (rng.Next(2) == 0 ? PKind.Open : PKind.Closed) : (rng.Next(2) == 0 ? PKind.Whist : PKind.Pass) }); break;
            }
        }

        void CardClick(Card c)
        {
            if (st == null || sv == null) return;
            if (sv.Phase == PPhase.Play && sv.Control >= 0)
                Send(new PrefMove { Kind = PKind.Play, Card = c });
            else if (MyDiscard)
            {
                // Clicking a picked card unpicks it, and a third pick drops the oldest. For
                // example, picked [A,B] plus a click on C gives [B,C]. Snap then refreshes the
                // highlights, and the contract buttons appear once two cards are picked.
                if (!picked.Remove(c)) { if (picked.Count == 2) picked.RemoveAt(0); picked.Add(c); }
                Snap();
            }
        }

        /// <summary>
        /// The local seat sits bottom-centre. Seat (You+1)%3 goes at 23% of the width and (You+2)%3
        /// at 77%, both at the same height below the rail. For example, with You=2, seat 0 is on
        /// the left and seat 1 on the right.
        /// </summary>
        static Point[] Seats(StateMsg s, double W, double H)
        {
            var seat = new Point[3];
            seat[s.You] = new(W / 2, H - 46 - SeatH);
            seat[(s.You + 1) % 3] = new(W * 0.23, Table.PokerRail.Top + 132);
            seat[(s.You + 2) % 3] = new(W * 0.77, Table.PokerRail.Top + 132);
            return seat;
        }
        /// <summary>
        /// Where a seat's cards are fanned: 34 px above the local seat's point, above an opponent's
        /// box when that hand is closed, and below it when the hand is open.
        /// </summary>
        static Point Hold(Point seat, bool mine, bool open) => mine
            ? new(seat.X, seat.Y + 28 - 62)
            : new(seat.X, open ? seat.Y + SeatH + 8 + 38.44 : seat.Y - 30.132);
        /// <summary>
        /// Measures against unlimited space and returns the desired size. Used once, for SeatH.
        /// </summary>
        static Size Measure(FrameworkElement e) { e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return e.DesiredSize; }
        Point TrickPos(StateMsg s, int seat, double W, double H)
        {
            var c = new Point(W / 2, H * 0.42);
            // The relative seat (seat − You + 3) % 3 puts the local card below centre, seat +1
            // up-left and seat +2 up-right, matching the left and right placement in Seats.
            return ((seat - s.You + 3) % 3) switch
            {
                0 => c + new Vector(0, 46),
                1 => c + new Vector(-62, -14),
                _ => c + new Vector(62, -14),
            };
        }

        // состояние прошлого снапшота, чтобы анимировать прикуп/взятку и понять, новая ли сдача
        void Render(StateMsg s, PrefView v, StateMsg? ps, PrefView? p)
        {
            // Sprite positions come from this layer's actual size. The steps are: build tgt (id →
            // Target), clear the table on a new deal, retire sprites with no target, create
            // sprites for new targets, move everything, then send a just-finished trick to its
            // taker and play the turn sounds.
            double W = SpriteLayer.ActualWidth, H = SpriteLayer.ActualHeight;
            if (W < 50 || H < 50) return;
            // fresh means a new deal number or no previous view. With no previous view, every
            // sprite is dropped at once with no exit animation.
            bool fresh = p is null || p.Deal != v.Deal;
            if (p is null) { SpriteLayer.Children.Clear(); sprites.Clear(); }

            Point[] seat = Seats(s, W, H);
            Point[] hold = Enumerable.Range(0, 3).Select(j => Hold(seat[j], j == s.You, j < v.Open.Length && v.Open[j] != null)).ToArray();
            Point center = new(W / 2, H * 0.42);
            // Normally 110 px above centre, but on short windows H−550 takes over. For example,
            // with H=600 the value is min(142, 50), which is 50.
            double auctionY = Math.Min(center.Y - 110, H - 550);
            // Puts the hint and buttons panel's bottom edge 86 px above the local hand's fan line,
            // so it follows window height.
            bottom.Margin = new Thickness(0, 0, 0, H - (hold[s.You].Y - 62 - 20) + 4);

            // взятка уходит к взявшему: к его месту или в руку соперника
            void CollectToWinner(Sprite sp, PrefTrickCard t)
            {
                // The local player's tricks go 190 px left of the own seat at mid-height, and
                // others go to the taker's hand. The card first settles at its trick spot, moves
                // to the destination after 1080 ms, flips face-down at 1550 and fades out at 1820,
                // when it is removed from the layer.
                Point dst = v.LastTaker == s.You ? new(seat[s.You].X - 190, seat[s.You].Y + SeatH / 2) : hold[v.LastTaker];
                Point from = TrickPos(s, t.Seat, W, H);
                sp.MoveTo(from.X, from.Y, Jitter(t.Card, 6), TrickScale, 0, MoveMs, () => sp.MoveTo(dst.X, dst.Y, 0, TrickScale, 1080, MoveMs));
                sp.FlipTo(false, 1550, 110);
                sp.FadeOut(1820, 160, () => SpriteLayer.Children.Remove(sp.Root));
            }

            // Цели
            var tgt = new Dictionary<string, Target>();
            // A trick has just completed within the same deal: the previous view had trick cards,
            // the current one has none, and a taker is known. Its cards get trick targets so they
            // stay visible before being collected at the end.
            bool lastRun = p is not null && !fresh && v.LastTaker >= 0 && v.Trick.Count == 0 && p.Trick.Count > 0;
            if (lastRun) foreach (var t in v.LastTrick)
            {
                Point dst = TrickPos(s, t.Seat, W, H);
                tgt[Key(t.Card)] = new(dst.X, dst.Y, Jitter(t.Card, 6), TrickScale, 100 + v.LastTrick.IndexOf(t), true, t.Card);
            }
            // Z order 100+i stacks trick cards in the order they were played.
            for (int i = 0; i < v.Trick.Count; i++)
            {
                var t = v.Trick[i];
                Point dst = TrickPos(s, t.Seat, W, H);
                tgt[Key(t.Card)] = new(dst.X, dst.Y, Jitter(t.Card, 6), TrickScale, 100 + i, true, t.Card);
            }
            bool mine = MyDiscard;
            // Two face-down placeholders sit ±22 px either side of centre on the auction line,
            // tilted ±4°.
            if (v.Phase == PPhase.Bidding)
                for (int i = 0; i < 2; i++) tgt[$"pk{i}"] = new(center.X + (i - 0.5) * 44, auctionY, (i - 0.5) * 8, 1, 10 + i, false, null);
            // The revealed prikup is shown unless the local declarer is discarding, in which case
            // it joins the hand below. During play it shrinks to a 0.6-scale row left of centre. A
            // card that already has a trick target keeps that target.
            if (v.Prikup is not null && !mine)
            {
                bool dim = v.Phase == PPhase.Play;
                for (int i = 0; i < v.Prikup.Count; i++)
                {
                    var c = v.Prikup[i];
                    if (tgt.ContainsKey(Key(c))) continue;
                    tgt[Key(c)] = dim
                        ? new(center.X - 190 + i * 30, center.Y - 30, 0, 0.6, 10 + i, true, c)
                        : new(center.X + (i - 0.5) * 78, center.Y - 10, 0, 0.85, 10 + i, true, c);
                }
            }
            var hand = v.Hand.AsEnumerable();
            if (mine && v.Prikup is not null) hand = hand.Concat(v.Prikup);
            // Sorting by suit, then by rank from high to low, keeps the fan order stable between
            // renders.
            var cards = hand.OrderBy(c => c.Suit).ThenByDescending(c => c.Rank).ToList();
            int n = cards.Count;
            // Card spacing is capped at 74 px, otherwise OpenScale of the width shared among the
            // cards. For example, W=1000 with 10 cards gives min(74, 62), which is 62.
            double step = Math.Min(74, W * OpenScale / Math.Max(1, n));
            bool myTurn = v.Control == s.You;
            for (int i = 0; i < n; i++)
            {
                // d is the offset from the middle of the fan, from −4.5 to 4.5 for 10 cards. The y
                // drop d²·1.2 is capped at 40 px and forms an arc, so d=4.5 drops 24.3 px. The
                // tilt is d·min(3.5, 30/n), which for 10 cards gives ±13.5°.
                double d = i - (n - 1) / 2.0;
                var c = cards[i];
                // Cards are clickable when the local player controls their own hand or is
                // discarding. Legal cards hover and illegal ones dim. Prikup cards glow until the
                // first pick.
                tgt[Key(c)] = new(W / 2 + d * step, hold[s.You].Y + Math.Min(d * d * 1.2, 40), d * Math.Min(3.5, 30.0 / n), 1, 200 + i, true, c)
                {
                    Click = myTurn || mine ? () => CardClick(c) : null,
                    Hover = myTurn ? v.Legal.Contains(c) : mine,
                    Dim = myTurn && !v.Legal.Contains(c),
                    Glow = mine && v.Prikup is not null && v.Prikup.Contains(c) && picked.Count == 0,
                    Selected = picked.Contains(c),
                };
            }
            // An opponent's open hand is spread face-up and can be clicked when the local player
            // controls that seat. A closed hand becomes v.Cards[j] face-down placeholders.
            for (int j = 0; j < 3; j++)
            {
                if (j == s.You) continue;
                if (j < v.Open.Length && v.Open[j] is { } op && op != null)
                {
                    var cs = op.OrderBy(c => c.Suit).ThenByDescending(c => c.Rank).ToList();
                    bool myc = v.Control == j;
                    for (int i = 0; i < cs.Count; i++)
                    {
                        double d = i - (cs.Count - 1) / 2.0;
                        var c = cs[i];
                        Point hp = hold[j];
                        tgt[Key(c)] = new(hp.X + d * Math.Min(24, W * 0.022), hp.Y, 0, OpenScale, 50 + i, true, c)
                        {
                            Click = myc ? () => CardClick(c) : null,
                            Hover = myc && v.Legal.Contains(c),
                            Dim = myc && !v.Legal.Contains(c),
                        };
                    }
                    continue;
                }
                int on = v.Cards[j];
                // Placeholder spacing is 92/(count−1), capped. For example, 10 cards sit 10.2 px
                // apart. Tilts run evenly from −5° to +5° across the fan.
                double ov = Math.Min(55.44, 92.0 / Math.Max(1, on - 1));
                for (int i = 0; i < on; i++)
                {
                    double d = i - (on - 1) / 2.0;
                    tgt[$"o{j}_{i}"] = new(hold[j].X + d * ov, hold[j].Y, d * 10.0 / Math.Max(1, on - 1), OppScale, 50 + i, false, null);
                }
            }

            int lateral = 0;
            if (fresh && p is not null) // предыдущая сдача ещё лежит на сукне — собрать и раздать наново
            {
                // The old trick is collected only if the previous view was mid-trick and the
                // finished last trick has all three cards and a taker. Sprites for any of those
                // cards not yet on screen start at their player's hand.
                bool collect = p.Trick.Count > 0 && v.LastTrick.Count == 3 && v.LastTaker >= 0;
                var old = collect
                    ? v.LastTrick.ToDictionary(t => Key(t.Card)) : new Dictionary<string, PrefTrickCard>();
                foreach (var t in old.Values.Where(t => !sprites.ContainsKey(Key(t.Card))))
                {
                    Sprite g = new(t.Card, true);
                    Point hp = hold[t.Seat];
                    g.Place(hp.X, hp.Y, 0, TrickScale);
                    SpriteLayer.Children.Add(g.Root);
                    sprites[Key(t.Card)] = g;
                    Sound.PlayLater(Sfx.CardPlace, 300);
                }
                // Every old sprite loses interaction. The collected trick goes to its taker, other
                // cards and pk placeholders fly to centre and fade, and opponent placeholders
                // vanish at once.
                foreach (var (id, sp) in sprites)
                {
                    sp.Click = null; sp.Hoverable = false;
                    if (old.TryGetValue(id, out var t))
                    {
                        Panel.SetZIndex(sp.Root, 100 + v.LastTrick.IndexOf(t));
                        if (!sp.FaceUp) sp.FlipTo(true, 0, 110);
                        CollectToWinner(sp, t);
                        continue;
                    }
                    if (id.StartsWith('c') || id.StartsWith("pk"))
                    {
                        sp.MoveTo(center.X, center.Y, 0, TrickScale, 0, MoveMs);
                        sp.FadeOut(300, 160, () => SpriteLayer.Children.Remove(sp.Root));
                    }
                    else SpriteLayer.Children.Remove(sp.Root);
                }
                // After clearing, every target in the new deal gets a fresh sprite. When a trick
                // is collected, lateral delays the deal by 1500+420 ms.
                sprites.Clear();
                if (collect) { Sound.PlayLater(Sfx.CardsSweep, TrickHoldMs); lateral = TrickHoldMs + MoveMs; }
            }

            // Within a deal, a sprite with no target is leaving. Placeholders are simply removed.
            // pk cards fly to the declarer, and other cards go to the last taker, or to the
            // declarer if there is none. A card reaches full scale when it lands in the local
            // hand.
            foreach (var id in sprites.Keys.Except(tgt.Keys).ToList())
            {
                var sp = sprites[id];
                sprites.Remove(id);
                if (id.StartsWith('c') || id.StartsWith("pk"))
                {
                    // ушедшая карта летит к взявшему взятку или к разыгрывающему
                    int dest = fresh ? -1 : id.StartsWith("pk") ? v.Declarer : v.LastTaker >= 0 ? v.LastTaker : v.Declarer;
                    Point dst = dest < 0 ? center : hold[dest];
                    Panel.SetZIndex(sp.Root, 500);
                    sp.MoveTo(dst.X, dst.Y, 0, dest == s.You ? 1 : TrickScale, 0, MoveMs);
                    sp.FadeOut(300, 160, () => SpriteLayer.Children.Remove(sp.Root));
                }
                else SpriteLayer.Children.Remove(sp.Root);
            }
            if (fresh && p is not null)
                Table.SweepLater(SpriteLayer, () => sprites.Values.Select(x => (UIElement)x.Root), lateral + 2000);
            int appeared = 0;
            foreach (var (id, t) in tgt)
            {
                if (!sprites.TryGetValue(id, out var sp))
                {
                    // Cards in the local hand are created face-down so the deal can flip them
                    // after they take off.
                    bool dealt = t.Card != null && v.Hand.Contains((Card)t.Card);
                    sp = new(t.Card, t.Face && !dealt);
                    sprites[id] = sp;
                    SpriteLayer.Children.Add(sp.Root);
                    // Dealt cards start at centre, turned 90° at scale 0.8, staggered by 45 ms
                    // each. The third card, after a collected trick, starts at 1920+90 ms. Z is
                    // raised to 600+ in flight and restored to the target's Z on arrival.
                    if (fresh && (dealt || id.StartsWith('o') || id.StartsWith("pk")))
                    {
                        sp.Place(center.X, center.Y, 90, 0.8);
                        int delay = lateral + appeared++ * 45;
                        sp.FadeIn(delay, 60);
                        Panel.SetZIndex(sp.Root, 600 + appeared);
                        sp.MoveTo(t.X, t.Y, t.A, t.S, delay, MoveMs, () => Panel.SetZIndex(sp.Root, t.Z));
                        if (dealt) sp.FlipTo(true, delay + 140, 110);
                        Sound.PlayLater(Sfx.CardDeal, delay);
                        continue;
                    }
                    // Other new cards: a trick card starts at its player's hand, smaller if it
                    // comes from an opponent, a prikup card starts at centre, and anything else
                    // appears in place.
                    var tr = v.Trick.Concat(lastRun ? v.LastTrick : []).FirstOrDefault(x => x.Card == t.Card);
                    Point src = tr != null ? hold[tr.Seat]
                        : v.Prikup is not null && t.Card is Card pc && v.Prikup.Contains(pc) ? center
                        : new(t.X, t.Y);
                    sp.Place(src.X, src.Y, 0, tr != null && tr.Seat != s.You ? OpenScale * TrickScale : t.S);
                    if (tr != null) Sound.PlayLater(Sfx.CardPlace, 300);
                    if (t.Face && !sp.FaceUp) sp.FlipTo(true, 100, 110);
                }
            }

            // The approximate time the deal animation ends, used to time sounds.
            int turn = lateral + appeared * 45 + MoveMs;
            // Interaction state is reapplied on every render. Cards dealt this render skip the
            // move, because their staggered MoveTo is already scheduled.
            foreach (var (id, t) in tgt)
            {
                var sp = sprites[id];
                sp.Click = t.Click; sp.Hoverable = t.Hover;
                // Cursors.Hand ТОЛЬКО у своих кликабельных карт — иначе последняя доигранная (остаётся в tgt) держит руку
                sp.Root.Cursor = t.Click is null ? null : Cursors.Hand;
                sp.Root.Effect = t.Glow ? CardArt.Glow : CardArt.Shadow;
                if (sp.Selected != t.Selected) sp.SetSelected(t.Selected);
                if (t.Face && !sp.FaceUp) sp.FlipTo(true, 0, 110);
                sp.Root.Opacity = t.Dim ? 0.55 : 1;
                if (fresh && (id.StartsWith('o') || id.StartsWith("pk") || (t.Card != null && v.Hand.Contains((Card)t.Card)))) continue;
                Panel.SetZIndex(sp.Root, t.Z);
                sp.MoveTo(t.X, t.Y, t.A, t.S, 0, MoveMs);
            }
            // The trick cards were just moved to their trick spots above. Removing them from
            // sprites stops later renders from retargeting them while they fly to the taker.
            if (lastRun)
            {
                foreach (var t in v.LastTrick)
                    if (sprites.Remove(Key(t.Card), out var sp)) { sp.Click = null; CollectToWinner(sp, t); }
                Sound.PlayLater(Sfx.CardsSweep, TrickHoldMs);
            }
            RenderUi(s, v, seat, center, auctionY);

            // The local player must act when controlling any hand, or when it is their turn
            // outside play. The sound plays only when this turns from false to true, 200 ms before
            // the animations end, plus 900 ms while a trick is collected.
            bool act = !s.Finished && (v.Control >= 0 || v.Turn == s.You && v.Phase != PPhase.Play);
            bool prevAct = ps is not null && p is not null && !ps.Finished && (p.Control >= 0 || p.Turn == ps.You && p.Phase != PPhase.Play);
            if (act && !prevAct) Sound.PlayLater(Sfx.YourTurn, Math.Max(0, turn - 200) + (lastRun ? 900 : 0));
            if (s.Finished && ps is not null && !ps.Finished) Sound.PlayLater(s.Outcome == Outcome.Win ? Sfx.Win : Sfx.Lose, turn);
        }

        /// <summary>
        /// Gives each card a fixed tilt in [−amp, amp], so trick cards look scattered but never
        /// wobble between renders. For example, rank 7 of suit 1 gives 360 % 21 = 3, which yields
        /// −7/10·6 = −4.2°.
        /// </summary>
        static double Jitter(Card c, double amp) => ((c.Rank * 37 + c.Suit * 101) % 21 - 10) / 10.0 * amp;

        void RenderUi(StateMsg s, PrefView v, Point[] seat, Point center, double auctionY)
        {
            UiLayer.Children.Clear();
            for (int j = 0; j < 3; j++) Put(UiLayer, SeatBox(s.Players[j], j == s.You, true), seat[j].X, seat[j].Y);
            string head = v.Phase switch
            {
                PPhase.Bidding => v.Bid >= 0 ? $"Торговля: {PrefGame.BidName(v.Bid)} у {s.Players[v.Bidder].Name}" : "Торговля",
                PPhase.Discard => $"{s.Players[v.Declarer].Name} берёт прикуп · заявка {PrefGame.BidName(v.Bid)}",
                PPhase.Whist => $"{s.Players[v.Declarer].Name} играет {PrefGame.BidName(v.Contract)} · вист?",
                _ => v.Raspasy
                    ? "Распасы" + (v.RaspMult > 1 ? $" ×{v.RaspMult}" : "") + " · не бери взяток"
                    : s.Players[v.Declarer].Name + " играет " + PrefGame.BidName(v.Contract) + (v.OpenWhist ? " · вист в открытую" : ""),
            };
            // During bidding the headline sits above the auction line, and otherwise 165 px above
            // centre.
            Put(UiLayer, Chip(head, 13, Theme.Text), center.X, v.Phase == PPhase.Bidding ? auctionY - 92 : center.Y - 165);
            // In raspasy the lead suit is shown only between tricks, once it is set.
            if (v.Phase == PPhase.Play && v.LeadSuit >= 0 && v.Trick.Count == 0 && v.Raspasy)
                Put(UiLayer, Chip("масть взятки " + Card.SuitName(v.LeadSuit), 13, v.LeadSuit >= 2 ? Hex("#FF8A8A") : Theme.Text), center.X, center.Y - 80);
            if (v.Prikup is not null && v.Phase == PPhase.Discard && !MyDiscard)
                Put(UiLayer, Chip("прикуп", 12, null), center.X, center.Y + 56);

            // Everything below builds the sheet, drawn only while sheetOpen is set.
            if (!sheetOpen) return;
            var sheet = new StackPanel();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var close = MakeButton("✕", (_, _) => { sheetOpen = false; Snap(); }, "Secondary");
            close.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(close, Dock.Right);
            top.Children.Add(close);
            top.Children.Add(new TextBlock
            {
                Text = $"Лист пули · до {v.Limit} · сдача {v.Deal}",
                Foreground = Theme.Text, FontSize = 16, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            sheet.Children.Add(top);
            for (int j = 0; j < 3; j++)
            {
                var row = new StackPanel { Margin = new Thickness(0, j == 0 ? 0 : 8, 0, 0) };
                row.Children.Add(new TextBlock { Text = s.Players[j].Name, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = j == s.You ? Theme.Accent : Theme.Text });
                var cols = new StackPanel { Orientation = Orientation.Horizontal };
                // Pulya is highlighted once it reaches the limit, and gora is coloured when
                // positive. Each row also lists the whists this player wrote on each of the other
                // two.
                cols.Children.Add(new TextBlock { Text = $"пуля {v.Pulya[j]}", FontSize = 13, Foreground = v.Pulya[j] >= v.Limit ? Theme.Good : Theme.Text, Width = 70 });
                cols.Children.Add(new TextBlock { Text = $"гора {v.Gora[j]}", FontSize = 13, Foreground = v.Gora[j] > 0 ? Theme.Bad : Theme.Text2 });
                row.Children.Add(cols);
                foreach (int o in Enumerable.Range(0, 3).Where(k => k != j))
                    row.Children.Add(new TextBlock { Text = $"висты на {s.Players[o].Name}: {v.Whists[j][o]}", FontSize = 12, Foreground = Theme.Text2, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis });
                sheet.Children.Add(row);
            }
            Put(UiLayer, new Border
            {
                Background = Theme.Surface85, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Child = sheet,
            }, center.X, 60);
        }

        // сначала два нижних уровня заявок, остальные — по кнопке «Ещё заявки…»
        void BidGrid(List<int> bids, Func<int, string> text, Action<int> send, Button? pass = null)
        {
            // Every row gets the same compact button sizing before being added to Buttons.
            void AddRow(IEnumerable<Button> bs)
            {
                var panel = Row(bs.ToArray());
                foreach (Button b in panel.Children)
                {
                    b.MinHeight = 32;
                    b.Padding = new Thickness(12, 0, 12, 0);
                    b.Margin = new Thickness(3, 2, 3, 2);
                }
                Buttons.Children.Add(panel);
            }
            // Bids are grouped by PrefGame.Level in their order of first appearance. Only the
            // first two groups show until allBids is set. Bid 15 never enters a group and goes on
            // the final row with the expand and pass buttons.
            var levels = bids.Where(b => b != 15).GroupBy(PrefGame.Level).ToList();
            foreach (var row in allBids ? levels : levels.Take(2)) AddRow(row.Select(Pill));
            var extra = bids.Where(b => b == 15).Select(Pill).ToList();
            if (!allBids && levels.Count > 2)
                extra.Add(MakeButton("Ещё заявки…", (_, _) => { allBids = true; RenderControls(st!, sv!); }, "Quiet"));
            if (pass is not null) extra.Add(pass);
            if (extra.Count > 0) AddRow(extra);
            Button Pill(int b)
            {
                var btn = MakeButton(text(b), (_, _) => send(b), "Secondary");
                btn.MinWidth = 56;
                // Suits 2 and 3 get a different foreground, except bid 15.
                if (PrefGame.Suit(b) is >= 2 and <= 3 && b != 15) btn.Foreground = Hex("#FF8A8A");
                return btn;
            }
        }
        StackPanel Row(params Button[] bs)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var b in bs)
                panel.Children.Add(b);
            return panel;
        }
        /// <summary>
        /// Rebuilt from scratch on every render. humanAct covers only the local player's own turn
        /// outside play, while play controls come from clickable cards.
        /// </summary>
        void RenderControls(StateMsg s, PrefView v)
        {
            Buttons.Children.Clear();
            bool humanAct = !s.Finished && v.Turn == s.You && v.Phase != PPhase.Play;
            string turn = s.Players[v.Turn].Name;
            // During play the hint depends on who controls the move. In other phases it names the
            // acting player, or prompts the local player for the current phase.
            string hint = s.Finished ? "" : v.Phase switch
            {
                PPhase.Play => v.Control < 0 ? "Ходит " + turn
                    : v.Control != s.You ? "Ходи за " + s.Players[v.Control].Name + " — его карты открыты"
                    : v.Raspasy ? "Твой ход. Распасы — старайся не брать взяток"
                    : v.Trick.Count > 0 ? "Твой ход — в масть, нет масти — козырем" : "Твой заход",
                _ when !humanAct => v.Phase switch
                {
                    PPhase.Bidding => "Торгуется " + turn,
                    PPhase.Discard => turn + " смотрит прикуп и сносит",
                    _ => turn + " решает: вист или пас",
                },
                PPhase.Bidding => v.Bid < 0
                    ? "Твоя заявка: от 6♠ и выше, или пас"
                    : "Сейчас " + PrefGame.BidName(v.Bid) + ". Перебьёшь?",
                PPhase.Discard => picked.Count < 2
                    ? $"Прикуп твой! Выбери две карты в снос ({picked.Count}/2)"
                    : "Что играешь?",
                _ => v.ChooseOpen
                    ? "Вистуешь один: в открытую (ходишь за обоих) или в закрытую?"
                    : s.Players[v.Declarer].Name + " играет " + PrefGame.BidName(v.Contract) + ". Вистуешь?",
            };
            switch (v.Phase)
            {
                case PPhase.Bidding when humanAct:
                    BidGrid(v.Bids, PrefGame.BidName, b => Send(new PrefMove { Kind = PKind.Bid, Value = b }),
                        MakeButton("Пас", (_, _) => Send(new PrefMove { Kind = PKind.Pass }), null));
                    break;
                case PPhase.Discard when humanAct:
                    // Contract buttons appear only after two discard picks. The picks are copied
                    // when the buttons are built, so clearing picked in the handler does not empty
                    // the move being sent.
                    if (picked.Count == 2)
                    {
                        var cards = picked.ToList();
                        BidGrid(v.Bids, b => PrefGame.BidName(b), b => { picked.Clear(); Send(new PrefMove { Kind = PKind.Discard, Value = b, Cards = cards }); });
                    }
                    break;
                case PPhase.Whist when humanAct && v.ChooseOpen:
                    Buttons.Children.Add(Row(
                        MakeButton("В открытую", (_, _) => Send(new PrefMove { Kind = PKind.Open }), null),
                        MakeButton("В закрытую", (_, _) => Send(new PrefMove { Kind = PKind.Closed }), "Secondary")));
                    break;
                case PPhase.Whist when humanAct:
                    var w = Row(
                        MakeButton("Вист", (_, _) => Send(new PrefMove { Kind = PKind.Whist }), null),
                        MakeButton("Пас", (_, _) => Send(new PrefMove { Kind = PKind.Pass }), "Secondary"));
                    // The half-whist button is added only when the view allows it.
                    if (v.CanHalf)
                        w.Children.Add(MakeButton("Полвиста", (_, _) => Send(new PrefMove { Kind = PKind.HalfWhist }), "Secondary"));
                    Buttons.Children.Add(w);
                    break;
            }
            HintText.Text = hint;
            HintBox.Visibility = Vis(hint != "");
            // The hint box is flagged whenever the local player must act, whether by their own
            // turn or by controlling a hand.
            SetMyTurn(HintBox, humanAct || v.Control >= 0);
        }

        /// <summary>
        /// A sprite's destination: centre X/Y, angle A, scale S, z-order Z, face-up flag, and Card,
        /// which is null for placeholders. Z bands: 10+ prikup and pk, 50+ opponents' cards, 100+
        /// trick, 200+ local hand. The mutable fields carry interaction state into the apply loop.
        /// </summary>
        record Target(double X, double Y, double A, double S, int Z, bool Face, Card? Card)
        {
            public Action? Click;
            public bool Hover;
            public bool Dim;
            public bool Glow;
            public bool Selected;
        }
    }
}
