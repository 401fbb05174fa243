/*
 * Runs one game of Deberc for two or three seats as a turn-driven state machine. Apply checks that
 * the mover holds the turn, then dispatches on phase and action, returning null on success or an
 * error message. Each deal goes through Upcard and Suit bidding, then Play with nine cards per
 * seat, then DealEnd, where EndDeal scores the deal and a Next action rotates the dealer and
 * starts a new one. StartDeal resets per-deal state, while Scores and failedContracts carry over
 * between deals. Bot and View read the same state to choose a move and to build a per-seat
 * snapshot.
 */
namespace Sydatia.Core.Deberc
{
    public sealed class DebercGame : Game<DebercMove>
    {
        public const int TargetScore = 1001;
        const int InitialCards = 6;
        const int CardsPerPlayer = 9;

        readonly Random rng;
        readonly List<Card> reserve = new();
        readonly List<DebercTrickCard> trick = new();
        readonly int[] trickPoints;
        readonly int[] tricksWon;
        /// <summary>
        /// Counts each seat's lost contracts over the whole game; StartDeal never resets it.
        /// </summary>
        readonly int[] failedContracts;
        readonly bool[] hasBella;
        readonly bool[] bellaAnnounced;
        /// <summary>
        /// Seat whose sequences count this deal, or -1 when no seat has one.
        /// </summary>
        int sequenceSeat;
        /// <summary>
        /// Winner of the latest completed trick, or -1 before the first trick of a deal completes;
        /// exchange and sequence announcement both test this.
        /// </summary>
        int lastTaker;
        /// <summary>
        /// Declarer points held back after a tie for best, added to the next deal's best scorers.
        /// </summary>
        int pendingPoints;
        List<DebercTrickCard> lastTrick = new();
        Card[][] sequences = Array.Empty<Card[]>();

        public DebercPhase Phase { get; private set; }
        public int Turn { get; private set; }
        public int Dealer { get; private set; }
        public int FirstHand => Next(Dealer);
        public int Declarer { get; private set; }
        public int Trump { get; private set; }
        public Card Upcard { get; private set; }
        public int Deal { get; private set; }
        public List<Card>[] Hands { get; }
        public int[] Scores { get; }
        /// <summary>
        /// Adds up every card the state accounts for: hands, reserve, the one upcard, the open
        /// trick, and N cards for each trick taken.
        /// </summary>
        public int CardsInPlay => Hands.Sum(h => h.Count) + reserve.Count + 1 + trick.Count + N * tricksWon.Sum();

        public DebercGame(string[] names, Random rng) : base(names)
        {
            if (N is < 2 or > 3) throw new ArgumentOutOfRangeException(nameof(names));
            this.rng = rng; Hands = names.Select(_ => new List<Card>()).ToArray();
            Scores = new int[N]; trickPoints = new int[N]; tricksWon = new int[N];
            failedContracts = new int[N]; hasBella = new bool[N]; bellaAnnounced = new bool[N];
            Dealer = rng.Next(N); StartDeal();
        }

        int Next(int seat) => (seat + 1) % N;
        /// <summary>
        /// Yields seats starting after the dealer and ending with it, e.g. N = 3, Dealer = 1 gives
        /// 2, 0, 1.
        /// </summary>
        IEnumerable<int> InDealOrder() => Enumerable.Range(1, N).Select(i => (Dealer + i) % N);

        void StartDeal()
        {
            Deal++; reserve.Clear(); reserve.AddRange(Card.Deck(7, rng));
            foreach (var hand in Hands) hand.Clear();
            Array.Clear(tricksWon); Array.Clear(trickPoints); Array.Clear(bellaAnnounced);
            trick.Clear(); lastTrick.Clear(); sequences = Array.Empty<Card[]>();
            Trump = lastTaker = sequenceSeat = -1; Declarer = -1;
            // Six cards go to each seat before the upcard is drawn, so the upcard is the next card
            // off the reserve.
            Phase = DebercPhase.Upcard; Turn = FirstHand; DealCards(InitialCards);
            Upcard = TakeTop();
            Log = $"Сдача {Deal} · {Names[Turn]} начинает торговлю"; Pause = 1200;
        }

        /// <summary>
        /// The end of the reserve list is the top of the pile, so reserve[0] is the bottom card.
        /// </summary>
        Card TakeTop() { var c = reserve[^1]; reserve.RemoveAt(reserve.Count - 1); return c; }
        void DealCards(int count) { for (var k = 0; k < count; k++) foreach (var s in InDealOrder()) Hands[s].Add(TakeTop()); }
        /// <summary>
        /// The dealer may not pass once the Suit round is reached, so that round always ends with a
        /// suit ordered.
        /// </summary>
        bool CanPass => Phase == DebercPhase.Upcard || Phase == DebercPhase.Suit && Turn != Dealer;

        /// <summary>
        /// Swapping the trump seven for the upcard is allowed only during the first trick, and only
        /// when the trump was ordered from the upcard. Because the seven then becomes the upcard,
        /// the Rank check prevents a second swap.
        /// </summary>
        bool CanExchange(int seat) => Phase == DebercPhase.Play && seat == Turn && !Finished && lastTaker < 0 &&
            Trump == Upcard.Suit && Upcard.Rank != 7 && Hands[seat].Contains(new Card(7, Trump));

        protected override string Apply(int seat, DebercMove move)
        {
            if (seat != Turn) return "Сейчас очередь другого игрока";
            switch (Phase, move.Action)
            {
                case (DebercPhase.Upcard or DebercPhase.Suit, DebercAction.Pass):
                    if (!CanPass) return "Обязон — выбери козырь";
                    // A dealer who passes in the Upcard round is last in deal order, so the Suit
                    // round opens. In the Suit round CanPass already stops the dealer.
                    if (Turn == Dealer) Phase = DebercPhase.Suit;
                    Turn = Next(Turn);
                    Log = Names[seat] + ": пас";
                    return null;
                case (DebercPhase.Upcard or DebercPhase.Suit, DebercAction.Order):
                    return OrderTrump(seat, move.Suit);
                case (DebercPhase.Play, DebercAction.Exchange):
                    if (!CanExchange(seat)) return "Сейчас поменять семёрку нельзя";
                    var seven = new Card(7, Trump);
                    Hands[seat].Remove(seven); Hands[seat].Add(Upcard); Upcard = seven;
                    // Bella is recomputed because the upcard taken in may be the trump queen or
                    // king.
                    hasBella[seat] = HasBella(seat);
                    Log = Names[seat] + " меняет козырную семёрку";
                    return null;
                case (DebercPhase.Play, DebercAction.Play): return Play(seat, move.Card);
                case (DebercPhase.DealEnd, DebercAction.Next):
                    Dealer = Next(Dealer); StartDeal(); return null;
            }
            return "Сейчас это действие недоступно";
        }

        string OrderTrump(int seat, int suit)
        {
            // Parsed as (Phase is Upcard) != (suit is the upcard suit). The Upcard round accepts
            // only the upcard's suit, and the Suit round accepts only the other three.
            if (suit is < 0 or > 3 || Phase == DebercPhase.Upcard != (suit == Upcard.Suit))
                return "Эту масть сейчас нельзя заказать";
            Declarer = seat; Trump = suit; DealCards(CardsPerPlayer - InitialCards);
            // Every seat's bella is fixed here, after its last three cards arrive.
            for (var s = 0; s < N; s++) hasBella[s] = HasBella(s);
            Turn = FirstHand; Phase = DebercPhase.Play; Pause = 1000;
            Log = Names[seat] + " играет " + Card.SuitName(Trump);
            return null;
        }

        bool HasBella(int seat) => Hands[seat].Contains(new Card(Card.Queen, Trump)) && Hands[seat].Contains(new Card(Card.King, Trump));

        /// <summary>
        /// Trick-taking order within a suit: trump jack 16, then trump nine 15, ten 13, king 12,
        /// queen 11, off-trump jack 10. Other cards keep their raw rank.
        /// </summary>
        static int Strength(Card card, int trump) => card.Rank switch
        {
            Card.Jack => card.Suit == trump ? 16 : 10,
            Card.Nine when card.Suit == trump => 15,
            Card.Ten => 13,
            Card.King => 12,
            Card.Queen => 11,
            _ => card.Rank
        };

        /// <summary>
        /// Card values for scoring, distinct from Strength: for example, the trump nine is worth 14
        /// but an off-trump nine is worth 0.
        /// </summary>
        public static int CardPoints(Card card, int trump) => (card.Rank, card.Suit == trump) switch
        {
            (Card.Jack, true) => 20,
            (Card.Jack, false) => 2,
            (Card.Nine, true) => 14,
            (Card.Nine, false) => 0,
            (Card.Ace, _) => 11,
            (Card.Ten, _) => 10,
            (Card.King, _) => 4,
            (Card.Queen, _) => 3,
            _ => 0
        };

        /// <summary>
        /// A card of a different suit wins only if it is trump. An off-suit non-trump never beats
        /// the current winner.
        /// </summary>
        static bool Beats(Card card, Card winner, int trump) => card.Suit == winner.Suit ? Strength(card, trump) > Strength(winner, trump) : card.Suit == trump;
        /// <summary>
        /// Folds the trick in play order, keeping the earlier card unless a later one beats it.
        /// </summary>
        DebercTrickCard WinningCard() => trick.Aggregate((best, entry) => Beats(entry.Card, best.Card, Trump) ? entry : best);

        public List<Card> LegalCards(int seat)
        {
            if (seat != Turn || Phase != DebercPhase.Play || Finished) return new();
            var hand = Hands[seat]; if (trick.Count == 0) return hand.ToList();
            var lead = trick[0].Card.Suit;
            var follow = hand.Where(c => c.Suit == lead).ToList();
            // When trump is led and the player can beat the current winner, only the beating
            // trumps are legal.
            if (lead == Trump && follow.Any(c => Beats(c, WinningCard().Card, Trump))) return follow.Where(c => Beats(c, WinningCard().Card, Trump)).ToList();
            if (follow.Count > 0) return follow;
            // A player void in the led suit must play a trump if they have any, though not
            // necessarily a higher one.
            var trumps = hand.Where(c => c.Suit == Trump).ToList();
            return trumps.Count > 0 ? trumps : hand.ToList();
        }

        string Play(int seat, Card card)
        {
            if (!LegalCards(seat).Contains(card)) return "Этой картой сейчас ходить нельзя";
            // Bella is announced on the first trump queen or king played by a seat that held both
            // at bidding or after an exchange.
            var bella = hasBella[seat] && !bellaAnnounced[seat] && card.Suit == Trump && card.Rank is Card.Queen or Card.King;
            if (bella) bellaAnnounced[seat] = true;
            Hands[seat].Remove(card); trick.Add(new DebercTrickCard(seat, card));
            Log = $"{Names[seat]}: {card}" + (bella ? " · белла" : "");
            Turn = Next(Turn);
            if (trick.Count < N) return null;
            // Sequences are announced once, when the first trick of the deal completes.
            if (lastTaker < 0) AnnounceSequences();
            lastTaker = WinningCard().Seat; tricksWon[lastTaker]++;
            trickPoints[lastTaker] += trick.Sum(t => CardPoints(t.Card, Trump));
            lastTrick = trick.ToList(); trick.Clear(); Turn = lastTaker; Pause = 1500;
            Log += " · взятку берёт " + Names[lastTaker];
            // Every seat holds the same number of cards, so an empty hand for this player means
            // all hands are empty.
            if (Hands[seat].Count == 0) EndDeal();
            return null;
        }

        void AnnounceSequences()
        {
            var bestScore = 0;
            foreach (var seat in InDealOrder())
            {
                // Each seat's full nine-card hand is rebuilt from its remaining cards plus the
                // card it played in this trick.
                var card = trick.Single(t => t.Seat == seat).Card;
                var found = FindSequences(Hands[seat].Append(card));
                // A sequence scores length × 16 plus its top rank, so length outweighs rank. Seats
                // with no sequence score 0 through DefaultIfEmpty.
                var score = found.DefaultIfEmpty().Max(seq => seq is null ? 0 : seq.Length * 16 + seq[^1].Rank);
                // The comparison is strict, so on a tie the earlier seat in deal order keeps the
                // announcement.
                if (score > bestScore) { bestScore = score; sequenceSeat = seat; sequences = found; }
            }
        }

        public static Card[][] FindSequences(IEnumerable<Card> hand)
        {
            var found = new List<Card[]>();
            foreach (var suitCards in hand.GroupBy(c => c.Suit))
            {
                var cards = suitCards.OrderByDescending(c => c.Rank).ToArray();
                for (var i = 0; i < cards.Length;)
                {
                    var start = i;
                    // Advances i past a run of consecutive descending ranks, so i ends one past
                    // the run.
                    while (++i < cards.Length && cards[i].Rank == cards[i - 1].Rank - 1) { }
                    // Long runs are cut into chunks of four from the top, and a remainder shorter
                    // than three is dropped. For example, a run of six gives one four-card chunk,
                    // and the last two cards are discarded.
                    while (i - start >= 3)
                    {
                        var length = Math.Min(4, i - start);
                        found.Add(cards[start..(start + length)].Reverse().ToArray());
                        start += length;
                    }
                }
            }
            return found.ToArray();
        }

        void EndDeal()
        {
            // The taker of the last trick gets 10 extra points.
            trickPoints[lastTaker] += 10;
            var earned = Enumerable.Range(0, N).Select(i => trickPoints[i] + (bellaAnnounced[i] ? 20 : 0)).ToArray();
            // Sequence bonus: 50 for a four-card chunk and 20 for a three-card chunk. It counts
            // only if that seat took at least one trick.
            if (sequenceSeat >= 0 && tricksWon[sequenceSeat] > 0) earned[sequenceSeat] += sequences.Sum(seq => seq.Length == 4 ? 50 : 20);
            var points = earned.ToArray();
            var best = earned.Max();
            var winners = InDealOrder().Where(i => earned[i] == best).ToArray();
            var defenders = winners.Where(i => i != Declarer).ToArray();
            // Held points go to the best scorers other than the declarer, or to the declarer if it
            // alone is best.
            SplitPoints(pendingPoints, defenders.Length > 0 ? defenders : winners, points); pendingPoints = 0;
            var note = "";
            if (earned[Declarer] < best)
            {
                // On a failed contract the declarer's whole haul is split among the best scorers.
                // From the third failure onward the declarer also loses 100 each time, because the
                // counter is never reset.
                points[Declarer] = 0; SplitPoints(earned[Declarer], defenders, points);
                if (++failedContracts[Declarer] >= 3) points[Declarer] -= 100;
                note = " · байт у " + Names[Declarer];
            }
            else if (defenders.Length > 0)
            {
                // If the declarer ties a defender for best, its points are held for the next deal
                // and it scores 0 now.
                pendingPoints = earned[Declarer]; points[Declarer] = 0; note = $" · висячий байт {pendingPoints}";
            }
            // A seat that took no tricks loses 50.
            for (var i = 0; i < N; i++) { if (tricksWon[i] == 0) points[i] -= 50; Scores[i] += points[i]; }
            // The custom format shows a plus sign, a minus sign, or a bare 0.
            var summary = string.Join(" · ", Names.Select((name, i) => $"{name} {points[i]:+0;−0;0}"));
            Log = $"Сдача {Deal}: {summary}{note}";
            Phase = DebercPhase.DealEnd; Turn = Next(Dealer); Pause = 3400;
            var top = Scores.Max(); if (top < TargetScore) return;
            var leaders = InDealOrder().Where(i => Scores[i] == top).ToArray();
            // Among tied leaders at or above TargetScore, a non-declarer is preferred; otherwise
            // the first leader in deal order wins.
            var winner = leaders.FirstOrDefault(i => i != Declarer, leaders[0]);
            Win(string.Join(" · ", Names.Select((name, i) => $"{name} — {Scores[i]}")), new[] { winner });
        }

        static void SplitPoints(int total, int[] seats, int[] scores)
        {
            // Integer split, with the remainder given one point each to the earliest seats: 25
            // over two seats gives 13 and 12. seats must not be empty.
            for (var i = 0; i < seats.Length; i++) scores[seats[i]] += total / seats.Length + (i < total % seats.Length ? 1 : 0);
        }

        public override DebercMove Bot(int seat, Random rng)
        {
            if (seat != Turn || Finished) return null;
            if (Phase == DebercPhase.DealEnd) return new() { Action = DebercAction.Next };
            if (Phase != DebercPhase.Play)
            {
                // Candidate suits are the upcard's suit in the Upcard round, or the other three in
                // the Suit round.
                var options = Phase == DebercPhase.Upcard ? new[] { Upcard.Suit } : Enumerable.Range(0, 4).Where(s => s != Upcard.Suit).ToArray();
                // Rates a suit as the hand's card points with that suit as trump, plus 5 per card
                // of that suit.
                int Score(int suit) => Hands[seat].Sum(c => CardPoints(c, suit) + (c.Suit == suit ? 5 : 0));
                var best = options.MaxBy(Score);
                // The bot passes when it may and the best suit rates under 44 or has fewer than
                // two cards; otherwise, for example as the forced dealer, it orders that suit.
                return CanPass && (Score(best) < 44 || Hands[seat].Count(c => c.Suit == best) < 2)
                    ? new() { Action = DebercAction.Pass }
                    : new() { Action = DebercAction.Order, Suit = best };
            }
            if (CanExchange(seat)) return new() { Action = DebercAction.Exchange };
            var legal = LegalCards(seat);
            // When leading, the bot plays its strongest legal card.
            if (trick.Count == 0) return new() { Action = DebercAction.Play, Card = legal.MaxBy(c => Strength(c, Trump)) };
            var winner = WinningCard().Card;
            var winning = legal.Where(c => Beats(c, winner, Trump)).ToList();
            // When following, the bot plays the cheapest card that wins if any do, otherwise the
            // cheapest legal card. Trumps are weighted 18 higher so that non-trumps are spent
            // first.
            return new() { Action = DebercAction.Play, Card = (winning.Count > 0 ? winning : legal).MinBy(c => Strength(c, Trump) + (c.Suit == Trump ? 18 : 0)) };
        }

        /// <summary>
        /// Builds the snapshot for seat me. Hand and Legal are fresh lists. BottomCard is shown
        /// only once a trump is ordered. Winner is -1 until some outcome is a win.
        /// </summary>
        public override object View(int me) => new DebercView
        {
            Phase = Phase,
            Deal = Deal,
            Dealer = Dealer,
            Turn = Turn,
            Declarer = Declarer,
            Trump = Trump,
            Upcard = Upcard,
            BottomCard = Trump < 0 ? null : reserve[0],
            Counts = Hands.Select(h => h.Count).ToArray(),
            Scores = Scores,
            TricksWon = tricksWon,
            Hand = Hands[me].ToList(),
            Legal = LegalCards(me),
            CanPass = me == Turn && CanPass,
            CanExchange = CanExchange(me),
            Trick = trick,
            LastTrick = lastTrick,
            LastTaker = lastTaker,
            SequenceSeat = sequenceSeat,
            Sequences = sequences,
            Winner = Array.IndexOf(Outcomes, Outcome.Win)
        };

        public override SeatInfo Seat(int seat)
        {
            var active = seat == Turn && !Finished;
            // The current mover shows its phase action. Otherwise the declarer label takes
            // precedence over the dealer label.
            string badge = active ? Phase == DebercPhase.Play ? "ходит" : Phase == DebercPhase.DealEnd ? "сдаёт" : "торгуется"
                : seat == Declarer ? "играет" : seat == Dealer ? "сдающий" : null;
            return new() { Sub = $"{Scores[seat]} / {TargetScore} · {Words.Cards(Hands[seat].Count)}", Active = active, Badge = badge, BadgeColor = active ? "#E9A93A" : "#55606A" };
        }
    }
}
