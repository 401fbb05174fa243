/*
 * Runs one three-player preferans table: dealing, bidding, discard and contract, whisting, trick
 * play, scoring per deal, and ending the game once every pulya reaches the limit. Moves go through
 * Apply, which picks a handler by Phase; each handler checks the move, returns an error string or
 * null, and moves the game to the next phase. All handlers share the seat state (Turn, Declarer,
 * Said, WhistSay, Whisting), and EndDeal adds up the scores and starts a fresh deal from NewDeal.
 * Bot builds a move for a seat from the same legality helpers, and View and Seat give each seat a
 * snapshot of the table.
 */
namespace Sydatia.Core.Pref;

// Преферанс на троих, 32 карты.
//
// Заявка: 6♠ 6♣ 6♦ 6♥ 6б 7♠… и мизер (15).
// Нормы на висте: 6 — четыре, 7 — две, 8 и 9 — одна.
// Распасы подряд — множитель растёт, но не выше трёх.
public sealed class PrefGame : Game<PrefMove>
{
    public const int Players = 3;
    public const int Mizer = 15;
    /// <summary>
    /// Bids run from 0 to 25: 0–14 are the six-, seven- and eight-level bids, 15 is Mizer, and
    /// 16–25 are the nine- and ten-level bids. LegalBids and LegalContracts both rely on this
    /// range.
    /// </summary>
    public const int BidCount = 26;

    /// <summary>
    /// Index 4 means no trumps. Suit returns 4 for no-trump bids and for Mizer, and Trump turns
    /// that into -1.
    /// </summary>
    static readonly string[] SuitNames = { "♠", "♣", "♦", "♥", "б/к" };

    // Заявка 6♠ — 0 … 6б — 4, 7♠ — 5 … 7б — 9, 8♠ — 10 … 8б — 14.
    public static int Level(int b) => b == Mizer ? 0 : b >= Mizer ? 9 + (b - Mizer - 1) / 5 : 6 + b / 5;
    /// <summary>
    /// Bids above Mizer are shifted down by Mizer+1 before the modulo, so 16 is 9♠ (suit 0) and 25
    /// is 10 б/к (suit 4).
    /// </summary>
    public static int Suit(int b) => b == Mizer ? 4 : b >= Mizer ? (b - Mizer - 1) % 5 : b % 5;
    /// <summary>
    /// Inverse of Level and Suit, skipping 15 for levels 9 and up: BidOf(10, 4) = 16 + 5 + 4 = 25,
    /// and BidOf(7, 1) = 5 + 1 = 6.
    /// </summary>
    public static int BidOf(int level, int suit) => level <= 8 ? (level - 6) * 5 + suit : 16 + (level - 9) * 5 + suit;
    /// <summary>
    /// AdvanceBidding and WhistMove compare the strings written to Said against "мизер" and "пас",
    /// so the text produced here must not change.
    /// </summary>
    public static string BidName(int b) => b == Mizer ? "мизер" : $"{Level(b)}{(Suit(b) == 4 ? " " : "")}{SuitNames[Suit(b)]}";

    // Цена игры: 6 — 2, 7 — 4, 8 — 6, 9 — 8, мизер — 10.
    public static int Cost(int b) => b == Mizer ? 10 : (Level(b) - 5) * 2;

    /// <summary>
    /// Any level without a listed norm gets 0, so a ten-level contract and Mizer (whose Level is 0)
    /// leave the whisters no quota.
    /// </summary>
    public static int Norm(int level) => level switch { 6 => 4, 7 => 2, 8 or 9 => 1, _ => 0 };

    /// <summary>
    /// Set once from the first game setting. EndDeal ends the game when every pulya reaches this
    /// value, and Help caps each pulya at it.
    /// </summary>
    public int Limit { get; }

    public PPhase Phase { get; private set; }
    public int Deal { get; private set; }
    public int Dealer { get; private set; }
    /// <summary>
    /// The seat to the dealer's left, which starts bidding and leads the first trick of play and of
    /// raspasy.
    /// </summary>
    public int FirstHand => Next(Dealer);
    public int Turn { get; private set; }

    // Колода идёт по кругу: 30 карт — три руки, две — в прикуп.
    public List<Card>[] Hands { get; } = { new(), new(), new() };
    public List<Card> Prikup { get; } = new();
    /// <summary>
    /// Holds the declarer's two discarded cards. CardsInPlay counts them so the deck stays fully
    /// accounted for.
    /// </summary>
    public List<Card> Discards { get; } = new();

    // Торговля
    public int HighBid { get; private set; } = -1;
    /// <summary>
    /// The seat holding HighBid, or -1 before anyone has bid. It can point to a seat that has since
    /// passed.
    /// </summary>
    public int HighBy { get; private set; } = -1;
    public bool[] Passed { get; } = new bool[Players];
    /// <summary>
    /// Marks seats that have already made a bid, because Mizer is allowed only as a player's first
    /// bid.
    /// </summary>
    readonly bool[] hasBid = new bool[Players];
    /// <summary>
    /// The last word each seat has said, shown on its badge. BidMove, AdvanceBidding and WhistMove
    /// all read it back.
    /// </summary>
    public string[] Said { get; } = new string[Players];

    // Игра
    public int Declarer { get; private set; } = -1;
    public int Contract { get; private set; } = -1;
    public bool Raspasy { get; private set; }
    public int PassRun { get; private set; }
    /// <summary>
    /// Consecutive raspasy deals give multipliers 1, 2, 3, 3, …. StartDiscard resets the run to
    /// zero.
    /// </summary>
    public int RaspMult => Math.Min(3, PassRun);

    public string[] WhistSay { get; } = new string[Players];
    public bool[] Whisting { get; } = new bool[Players];
    public bool OpenWhist { get; private set; }
    /// <summary>
    /// True while the only whister still has to choose open or closed whist. WhistMove and Bot take
    /// that branch before anything else.
    /// </summary>
    bool choosingOpen;

    public List<PrefTrickCard> Trick { get; } = new();
    public List<PrefTrickCard> LastTrick { get; private set; } = new();
    public int LastTaker { get; private set; } = -1;
    public int[] Tricks { get; } = new int[Players];
    public int TricksPlayed => Tricks.Sum();
    /// <summary>
    /// Cards still on the table plus those already taken in tricks (played). After a deal it should
    /// come back to the full deck.
    /// </summary>
    public int CardsInPlay => Hands.Sum(h => h.Count) + Prikup.Count + Discards.Count + Trick.Count + played;

    public int[] Pulya { get; } = new int[Players];
    public int[] Gora { get; } = new int[Players];
    /// <summary>
    /// Whists[a, b] is the number of whists seat a has written on seat b. Totals nets these against
    /// each other.
    /// </summary>
    public int[,] Whists { get; } = new int[Players, Players];

    readonly Random rng;
    /// <summary>
    /// Counts cards from finished tricks, three per trick, plus the prikup cleared after raspasy.
    /// </summary>
    int played;

    public PrefGame(string[] names, Random rng, int[] choices) : base(names)
    {
        if (N != Players) throw new ArgumentOutOfRangeException(nameof(names));
        this.rng = rng;
        // The first choice indexes the "Пуля" setting options 10/20/30. With no choices the limit
        // is 10.
        Limit = new[] { 10, 20, 30 }[choices.Length > 0 ? choices[0] : 0];
        Dealer = rng.Next(Players);
        NewDeal();
        Pause = 3150;
    }

    static int Next(int p) => (p + 1) % Players;

    void NewDeal()
    {
        Deal++;
        var deck = Card.Deck(7, rng);
        foreach (var h in Hands) h.Clear();
        Prikup.Clear(); Discards.Clear();
        // Cards are dealt one at a time round the table starting left of the dealer, so each hand
        // gets 10 of the first 30 cards. Whatever remains of the deck becomes the prikup.
        for (int i = 0; i < 30; i++) Hands[(Dealer + 1 + i) % Players].Add(deck[i]);
        Prikup.AddRange(deck.Skip(30));
        played = 0;
        Array.Clear(Passed); Array.Clear(hasBid); Array.Clear(Said);
        Array.Clear(WhistSay); Array.Clear(Whisting);
        Array.Clear(Tricks);
        Trick.Clear();
        // Trick history from the previous deal (LastTrick, LastTaker) is not reset here, so the
        // last trick stays visible into the next deal.
        Declarer = Contract = -1; HighBy = -1; HighBid = -1;
        Raspasy = false; OpenWhist = false; choosingOpen = false;
        Phase = PPhase.Bidding;
        Turn = FirstHand;
        Log = $"Сдача {Deal}. Торговлю начинает {Names[Turn]}";
    }

    public List<int> LegalBids(int p)
    {
        if (Phase != PPhase.Bidding || p != Turn) return new List<int>();
        // Yields every bid from HighBid+1 to 25. With no bid yet (HighBid = -1) that is all 26
        // bids; Mizer is dropped for a seat that has already bid.
        return Enumerable.Range(HighBid + 1, BidCount - HighBid - 1)
            .Where(b => b != Mizer || !hasBid[p])
            .ToList();
    }

    string? BidMove(int p, PrefMove m)
    {
        // Only the Pass and Bid kinds are accepted here. Any other kind returns an error, and no
        // state changes before the checks pass.
        if (p != Turn) return "Торгуется " + Names[Turn];
        if (m.Kind == PKind.Pass)
        {
            Passed[p] = true; Said[p] = "пас"; Log = $"{Names[p]}: пас";
        }
        else if (m.Kind == PKind.Bid)
        {
            if (m.Value < 0 || m.Value >= BidCount) return "Нет такой заявки";
            if (m.Value <= HighBid) return "Заявка должна быть выше " + BidName(HighBid);
            if (m.Value == Mizer && hasBid[p]) return "Мизер можно заявить только первой заявкой";
            HighBid = m.Value; HighBy = p; hasBid[p] = true; Said[p] = BidName(m.Value);
            Log = $"{Names[p]}: {BidName(m.Value)}";
        }
        else return "Сейчас торгуются";

        AdvanceBidding(p);
        return null;
    }

    void AdvanceBidding(int from)
    {
        // Looks at up to three seats clockwise from the one that just spoke, counting active seats
        // again on each step. If nobody is left, raspasy starts; if only the top bidder is left,
        // the discard starts. Otherwise the first active seat gets the turn. With i = 3 the
        // speaker itself can come round again.
        for (int i = 1; i <= Players; i++)
        {
            int left = Passed.Count(x => !x);
            if (left == 0) { StartRaspasy(); return; }
            if (left == 1 && HighBy >= 0 && !Passed[HighBy]) { StartDiscard(); return; }
            int c = (from + i) % Players;
            if (Passed[c]) continue;
            // A seat whose word is still "мизер" after someone else has outbid it is marked as
            // passed and skipped.
            if (Said[c] == "мизер" && HighBy != c) { Passed[c] = true; continue; }
            Turn = c;
            return;
        }
        // Reached only if the loop found no seat to move. Raspasy is then the fallback.
        StartRaspasy();
    }

    void StartDiscard()
    {
        Declarer = HighBy; Contract = HighBid;
        // A real contract breaks the run of raspasy, so the next raspasy starts again at
        // multiplier 1.
        PassRun = 0;
        Phase = PPhase.Discard; Turn = Declarer;
        Log = $"{Names[Declarer]} берёт прикуп: {string.Join(" ", Prikup)}";
        Pause = 2200;
    }

    void StartRaspasy()
    {
        Raspasy = true;
        // Raspasy skips the discard and whist phases and goes straight to play, with the prikup
        // still in place so LeadSuit can read it.
        PassRun++;
        Phase = PPhase.Play;
        Turn = FirstHand;
        Log = $"Все спасовали — распасы{(RaspMult > 1 ? $" ×{RaspMult}" : "")}. Первые две взятки — в масть прикупа";
        Pause = 1800;
    }

    public List<int> LegalContracts(int p)
    {
        if (Phase != PPhase.Discard || p != Declarer) return new List<int>();
        if (HighBid == Mizer) return new List<int> { Mizer };
        // The declarer may raise to any bid from HighBid up to 25 except Mizer. After a Mizer bid
        // the only contract allowed is Mizer.
        return Enumerable.Range(HighBid, BidCount - HighBid).Where(b => b != Mizer).ToList();
    }

    string? DiscardMove(int p, PrefMove m)
    {
        if (p != Declarer) return "Сносит " + Names[Declarer];
        if (m.Kind != PKind.Discard) return "Снеси две карты и закажи игру";
        var all = Hands[p].Concat(Prikup).ToList();
        // The two cards must be different and must come from the hand plus the prikup. Nothing is
        // changed until both this check and the contract check pass.
        if (m.Cards.Count != 2 || m.Cards[0] == m.Cards[1] || m.Cards.Any(c => !all.Contains(c)))
            return "Выбери две карты в снос";
        if (!LegalContracts(p).Contains(m.Value))
            return HighBid == Mizer ? "Заявлен мизер — играй мизер" : "Заказ — не ниже " + BidName(HighBid);

        // The prikup is merged into the hand before the discards are removed, so prikup cards can
        // be thrown straight back.
        Hands[p].AddRange(Prikup); Prikup.Clear();
        foreach (var c in m.Cards) Hands[p].Remove(c);
        Discards.AddRange(m.Cards);
        Contract = m.Value;
        Log = $"{Names[p]} заказал {BidName(Contract)}";

        // Mizer is not whisted. Play starts at once, and the opponents are recorded only as
        // catching.
        if (Contract == Mizer) { StartPlay(); return null; }
        Phase = PPhase.Whist;
        Turn = Next(p);
        return null;
    }

    // Полвиста: на 6 и 7, когда первый спасовал, второй может сказать полвиста.
    public bool CanHalf(int p) => Phase == PPhase.Whist && p == Turn && !choosingOpen
        && Level(Contract) <= 7
        && p == Next(Next(Declarer)) && WhistSay[Next(Declarer)] == "пас"
        && WhistSay[p] == null;

    string? WhistMove(int p, PrefMove m)
    {
        if (p != Turn) return "Решает " + Names[Turn];

        // The defenders are fixed relative to the declarer: first is on the declarer's left,
        // second is after that.
        int first = Next(Declarer), second = Next(first);

        if (choosingOpen)
        {
            if (m.Kind is not (PKind.Open or PKind.Closed)) return "Открытый или закрытый вист?";
            OpenWhist = m.Kind == PKind.Open;
            Log = $"{Names[p]}: вист {(OpenWhist ? "в открытую" : "в закрытую")}";
            StartPlay();
            return null;
        }

        if (m.Kind == PKind.HalfWhist && !CanHalf(p))
            return "Полвиста — только на 6 и 7, когда первый спасовал";
        if (m.Kind is not (PKind.Pass or PKind.Whist or PKind.HalfWhist))
            return "Вист или пас?";

        string say = m.Kind switch { PKind.Whist => "вист", PKind.Pass => "пас", _ => "полвиста" };
        // Worked out before WhistSay[p] is overwritten. It is true only when the first defender is
        // deciding again after the second said half-whist.
        bool wasHalf = p == first && WhistSay[second] == "полвиста";
        WhistSay[p] = say; Said[p] = say; Log = $"{Names[p]}: {say}";

        // First defender's initial answer: play passes to the second whatever was said.
        if (p == first && !wasHalf) { Turn = second; return null; }
        // Второй сказал полвиста — первый решает ещё раз.
        if (p == second && say == "полвиста") { Turn = first; return null; }

        // The first defender passed again after a half-whist, so the deal ends without play and
        // the half-whister is paid.
        if (wasHalf && say == "пас") { HalfWhist(second); return null; }

        // Only full "вист" counts. A half-whist that reaches this point has been superseded by the
        // first defender whisting.
        int whisters = Enumerable.Range(0, Players).Count(q => WhistSay[q] == "вист");
        if (whisters == 0) { PlayedWithoutPlay($"{Names[Declarer]}: оба спасовали, {BidName(Contract)} сыграна"); return null; }

        for (int i = 0; i < Players; i++) Whisting[i] = WhistSay[i] == "вист";

        // Первый вистует после полвиста — второй остаётся пасующим.
        if (wasHalf) { Said[second] = WhistSay[second] = "пас"; }

        // A single whister chooses open or closed. Until then choosingOpen redirects the next move
        // from that seat.
        if (whisters == 1) { choosingOpen = true; Turn = Whisting[first] ? first : second; return null; }

        StartPlay();
        return null;
    }

    // Полвиста: заказчику — игра в пулю, полвисту — половина вистов за норму.
    void HalfWhist(int half)
    {
        int cost = Cost(Contract);
        // Half the whists a full norm would earn. For 6♠ the cost is 2 and the norm 4, so 2*4/2 =
        // 4 whists; for a seven, 4*2/2 = 4.
        int wists = cost * Norm(Level(Contract)) / 2;
        Pulya[Declarer] += cost;
        Whists[half, Declarer] += wists;
        EndDeal($"{Names[half]}: полвиста, пишет {wists} вистов. {Names[Declarer]}: +{cost} в пулю");
    }

    void PlayedWithoutPlay(string text)
    {
        // Both defenders passed, so the declarer scores as if the contract was made, without any
        // play.
        Pulya[Declarer] += Cost(Contract);
        EndDeal($"{text}, +{Cost(Contract)} в пулю");
    }

    void StartPlay()
    {
        Phase = PPhase.Play;
        Turn = FirstHand;
        Pause = 1500;
    }

    // Козыря нет на распасах и в бескозырке.
    int Trump => Raspasy || Suit(Contract) == 4 ? -1 : Suit(Contract);

    // Масть первых двух взяток распасов — масть лежащего открытым прикупа.
    public int LeadSuit => Raspasy && TricksPlayed < 2 && Prikup.Count > TricksPlayed
        ? Prikup[TricksPlayed].Suit
        : Trick.Count > 0 ? Trick[0].Card.Suit : -1;

    /// <summary>
    /// The defender who is not whisting. First throws if there is none, so it is used only where
    /// one seat is whisting.
    /// </summary>
    int Passer => Enumerable.Range(0, Players).First(q => q != Declarer && !Whisting[q]);

    // При открытом висте за пасующего ходит вистующий.
    public int Controller(int seat) => OpenWhist && seat != Declarer && !Whisting[seat]
        ? Enumerable.Range(0, Players).First(q => Whisting[q])
        : seat;

    /// <summary>
    /// After the first trick on Mizer the catchers' hands are shown, and in open whist both
    /// defenders' hands are shown. The declarer's hand is never opened here.
    /// </summary>
    public bool IsOpen(int seat) => Phase == PPhase.Play && seat != Declarer && !Raspasy
        && (OpenWhist || Contract == Mizer && TricksPlayed > 0);

    public List<Card> LegalCards(int hand)
    {
        if (Phase != PPhase.Play || hand != Turn) return new List<Card>();
        var cards = Hands[hand];
        int lead = LeadSuit;
        // Follow suit if possible, otherwise trump, otherwise any card. With no lead suit (an
        // empty trick outside the prikup tricks) every card is legal.
        if (lead < 0) return cards.ToList();
        var match = cards.Where(c => c.Suit == lead).ToList();
        if (match.Count > 0) return match;
        var trump = Trump >= 0 ? cards.Where(c => c.Suit == Trump).ToList() : new();
        return trump.Count > 0 ? trump : cards.ToList();
    }

    string? PlayMove(int p, PrefMove m)
    {
        if (m.Kind != PKind.Play) return "Сейчас ходят картами";
        // The sender must control the seat whose turn it is. In open whist that lets the whister
        // play the passer's cards, while Turn still names the seat being played.
        if (p != Controller(Turn)) return "Ходит " + Names[Turn];
        int hand = Turn;
        if (!Hands[hand].Contains(m.Card)) return "Нет такой карты";
        if (!LegalCards(hand).Contains(m.Card))
        {
            // Chooses the error text. If the hand holds the lead suit, following was required;
            // otherwise the illegal card skipped an available trump.
            bool inLead = Hands[hand].Any(c => c.Suit == LeadSuit);
            return inLead ? "Надо в масть: " + Card.SuitName(LeadSuit)
                : "Надо козырем: " + Card.SuitName(Trump);
        }

        // The lead suit is saved before the card is added, so the whole trick is judged against
        // the suit in force when it began.
        int lead = LeadSuit;
        Hands[hand].Remove(m.Card);
        Trick.Add(new PrefTrickCard { Seat = hand, Card = m.Card });
        Log = $"{Names[hand]}: {m.Card}";

        if (Trick.Count < Players) { Turn = Next(hand); return null; }

        // The highest trump wins, otherwise the highest card of the lead suit. If no card matches
        // either (on raspasy the prikup can set a suit nobody plays), the first card played takes
        // the trick.
        var win = Trick.Where(t => t.Card.Suit == Trump || t.Card.Suit == lead)
            .OrderByDescending(t => t.Card.Suit == Trump ? 1 : 0)
            .ThenByDescending(t => t.Card.Rank)
            .FirstOrDefault() ?? Trick[0];
        Tricks[win.Seat]++;
        // TricksPlayed is the sum of Tricks, so after the first raspasy trick it is 1 and the
        // first hand leads again. After the second it is 2 and the winner leads.
        played += Players;
        LastTrick = Trick.ToList();
        LastTaker = win.Seat;
        Trick.Clear();
        // На распасах первые две взятки начинает первая рука.
        Turn = Raspasy && TricksPlayed < 2 ? FirstHand : win.Seat;
        Log = $"{Names[win.Seat]} берёт взятку";
        Pause = 1900;
        // Hands empty together, so scoring happens once, after the tenth trick.
        if (Hands.All(h => h.Count == 0)) Score();
        return null;
    }

    void Score()
    {
        if (Raspasy)
        {
            // The prikup cards are added to played so the card count stays whole after they are
            // removed.
            played += Prikup.Count;
            Prikup.Clear();
            var parts = new List<string>();
            // Распасы подряд — множитель растёт до трёх.
            int m = RaspMult;
            for (int p = 0; p < Players; p++)
            {
                // The multiplier applies to both sides: with m = 2, no tricks gives +2 to the
                // pulya, and 3 tricks gives 6 to the gora.
                if (Tricks[p] == 0) { Pulya[p] += m; parts.Add($"{Names[p]}: ни одной взятки, +{m} в пулю"); }
                else { Gora[p] += m * Tricks[p]; parts.Add($"{Names[p]}: {Tricks[p]} — в гору {m * Tricks[p]}"); }
            }
            EndDeal(string.Join(". ", parts));
            return;
        }

        var contractParts = new List<string>();
        int d = Declarer, cost = Cost(Contract), dTricks = Tricks[d];

        if (Contract == Mizer)
        {
            // A clean Mizer earns 10 in the pulya. Each trick taken adds 10 to the gora instead,
            // so 2 tricks cost 20.
            if (dTricks == 0)
            {
                Pulya[d] += cost;
                contractParts.Add($"{Names[d]} сыграл мизер: +{cost} в пулю");
            }
            else
            {
                Gora[d] += cost * dTricks;
                contractParts.Add($"{Names[d]} поймали на мизере ({Words.Plural(dTricks, "взятка", "взятки", "взяток")}): {cost * dTricks} в гору");
            }
            EndDeal(string.Join(". ", contractParts));
            return;
        }

        int level = Level(Contract);
        // Number of tricks the declarer fell short. Extra tricks are not rewarded.
        int under = Math.Max(0, level - dTricks);
        if (under == 0)
        {
            Pulya[d] += cost;
            contractParts.Add($"{Names[d]} сыграл {BidName(Contract)}: +{cost} в пулю");
        }
        else
        {
            Gora[d] += cost * under;
            contractParts.Add($"{Names[d]} без {under}: {cost * under} в гору");
            // When the contract fails, each other seat, whisting or not, writes cost*under whists
            // on the declarer.
            for (int q = 0; q < Players; q++)
                if (q != d) Whists[q, d] += cost * under;
        }

        // Nobody is whisting after a half-whist pass or after both defenders passed. Both cases
        // end the deal elsewhere, so here whisters can only be one or two.
        var writers = Enumerable.Range(0, Players).Where(q => Whisting[q]).ToList();
        int norm = Norm(level);
        if (writers.Count == 2)
        {
            foreach (int q in writers)
            {
                Whists[q, d] += cost * Tricks[q];
                // The quota is shared. If the whisters together reach the norm there is no
                // penalty; an even norm is split in half per whister; a norm of 1 that was missed
                // means both had 0 tricks. Example for 6: tricks 1 and 2 against norm 4 make the
                // first 2−1 = 1 short, costing 2/2*1 = 1 to the gora.
                int mustMore = writers.Sum(x => Tricks[x]) >= norm ? 0
                    : norm % 2 == 0 ? Math.Max(0, norm / 2 - Tricks[q])
                    : norm - writers.Sum(x => Tricks[x]);
                if (under == 0 && mustMore > 0)
                {
                    Gora[q] += cost / 2 * mustMore;
                    contractParts.Add($"{Names[q]} недобрал на висте: {cost / 2 * mustMore} в гору");
                }
            }
        }
        else if (writers.Count == 1)
        {
            // A lone whister writes for the passer's tricks as well and must reach the whole norm
            // with them.
            int q = writers[0], half = Tricks[q] + Tricks[Passer];
            Whists[q, d] += cost * half;
            int mustMore = Math.Max(0, norm - half);
            if (under == 0 && mustMore > 0)
            {
                Gora[q] += cost / 2 * mustMore;
                contractParts.Add($"{Names[q]} недобрал на висте: {cost / 2 * mustMore} в гору");
            }
        }

        EndDeal(string.Join(". ", contractParts));
    }

    void EndDeal(string text)
    {
        Log = text;
        Pause = 4500;
        Help();
        // Help runs first, so overflow is spread before the check. The game ends only when every
        // pulya is at the limit.
        if (Pulya.All(x => x >= Limit)) { Finish(); return; }
        Dealer = Next(Dealer);
        NewDeal();
        // NewDeal overwrites Log with the new deal's heading, so the result of this deal is put
        // back.
        Log = text;
    }

    // Перебор пули уходит в пули соседей — по десять вистов за очко;
    // что не поместилось — по пять вистов на каждого.
    void Help()
    {
        for (int p = 0; p < Players; p++)
        {
            // Excess over the limit is cut off first. It then fills neighbours' pulyas clockwise,
            // 10 whists on each per point given. Whatever does not fit is written as 5 whists per
            // point on each other seat. Example with limit 10 and pulyas 13/9/10: 1 point goes to
            // the next seat for 10 whists, and the other 2 give 10 whists on each opponent.
            int over = Pulya[p] - Limit;
            if (over <= 0) continue;
            Pulya[p] = Limit;
            for (int k = 1; k < Players && over > 0; k++)
            {
                int q = (p + k) % Players;
                int take = Math.Min(over, Limit - Pulya[q]);
                if (take <= 0) continue;
                Pulya[q] += take;
                Whists[p, q] += take * 10;
                over -= take;
            }
            for (int k = 1; k < Players; k++) Whists[p, (p + k) % Players] += over * 5;
        }
    }

    public int[] Totals()
    {
        var t = new int[Players];
        for (int p = 0; p < Players; p++)
        {
            double sum = 0;
            // Each pair is settled as whists written minus whists received, plus the gora
            // difference at 10/3 whists per point. With gora 0 and 3 against another seat, the
            // difference adds 10 whists.
            for (int q = 0; q < Players; q++) if (q != p) sum += Whists[p, q] - Whists[q, p] + (Gora[q] - Gora[p]) * 10.0 / 3.0;
            t[p] = (int)Math.Round(sum);
        }
        return t;
    }

    void Finish()
    {
        var t = Totals();
        int best = t.Max();
        // Every seat tied on the top total is passed as a winner.
        var champs = Enumerable.Range(0, Players).Where(p => t[p] == best).ToArray();
        Win("Пуля закрыта. Итог в вистах: " +
            string.Join(", ", Enumerable.Range(0, Players).Select(p => $"{Names[p]} {(t[p] > 0 ? "+" : "")}{t[p]}")), champs);
    }

    /// <summary>
    /// Discard, whist and play moves are matched to a phase here. Anything not in the first three
    /// phases is treated as trick play.
    /// </summary>
    protected override string? Apply(int p, PrefMove m) => Phase switch
    {
        PPhase.Bidding => BidMove(p, m),
        PPhase.Discard => DiscardMove(p, m),
        PPhase.Whist => WhistMove(p, m),
        _ => PlayMove(p, m),
    };

    // ---------- боты

    // Грубая цена руки на козыре: старшие, длина, пустые масти.
    public static double Estimate(IEnumerable<Card> hand, int trump)
    {
        double total = 0;
        // Scores each suit on its own: an ace is 1, a guarded king 0.9 with the ace or 0.6
        // without, a queen in three cards 0.4. A trump suit adds one per card past three plus 0.3
        // from four up. Example: trumps A K x x x give 1 + 0.9 + 2 + 0.3 = 4.2.
        foreach (var g in hand.GroupBy(c => c.Suit))
        {
            var ranks = g.Select(c => c.Rank).OrderByDescending(x => x).ToList();
            int len = ranks.Count;
            if (ranks.Contains(Card.Ace)) total += 1;
            if (ranks.Contains(Card.King) && len >= 2) total += ranks.Contains(Card.Ace) ? .9 : .6;
            if (ranks.Contains(Card.Queen) && len >= 3) total += .4;
            if (g.Key == trump) total += Math.Max(0, len - 3) + (len >= 4 ? .3 : 0);
            else if (trump < 0 && ranks.Contains(Card.Ace) && len >= 5) total += len - 4;
        }
        return total;
    }

    /// <summary>
    /// Tries no trumps (-1) and the four suits. A small length bonus breaks ties toward longer
    /// suits.
    /// </summary>
    static int BestSuit(IEnumerable<Card> hand) =>
        Enumerable.Range(-1, 5).OrderByDescending(s => Estimate(hand, s) + (s >= 0 ? hand.Count(c => c.Suit == s) * .05 : 0)).First();

    public override PrefMove? Bot(int p, Random rng)
    {
        switch (Phase)
        {
            case PPhase.Bidding:
            {
                if (p != Turn) return null;
                var hand = Hands[p];
                // The bot makes the cheapest legal bid only if its level fits the rounded-down
                // estimate: an estimate of 5.6 gives cap 6.3, which allows only six-level bids. It
                // never bids Mizer.
                double cap = Estimate(hand, BestSuit(hand)) + 0.7;
                // LegalBids is in ascending order, so First is the lowest raise.
                int best = LegalBids(p).Where(b => b != Mizer).DefaultIfEmpty(-1).First();
                return best >= 0 && Level(best) <= (int)Math.Floor(cap)
                    ? new PrefMove { Kind = PKind.Bid, Value = best }
                    : new PrefMove { Kind = PKind.Pass };
            }
            case PPhase.Discard:
            {
                if (p != Declarer) return null;
                var all = Hands[p].Concat(Prikup).ToList();
                // On Mizer the two highest cards of hand plus prikup are thrown away.
                if (HighBid == Mizer)
                    return new PrefMove { Kind = PKind.Discard, Value = Mizer, Cards = all.OrderByDescending(c => c.Rank).Take(2).ToList() };
                int s = BestSuit(all);
                // Discards prefer, in order: cards outside the chosen suit, non-aces, cards from
                // shorter suits, lower ranks.
                var discard = all.OrderBy(c => c.Suit == s ? 1 : 0).ThenBy(c => c.Rank == Card.Ace ? 1 : 0).ThenBy(c => all.Count(x => x.Suit == c.Suit)).ThenBy(c => c.Rank).Take(2).ToList();
                var rest = all.Except(discard).ToList();
                int suit = s < 0 ? 4 : s;
                // The contract level comes from what is left after the discard, clamped to 6–10,
                // and is placed in the chosen suit (4 for no trumps).
                int dc = Math.Clamp((int)Math.Floor(Estimate(rest, s) + 0.3), 6, 10);
                var contracts = LegalContracts(p);
                int want = BidOf(dc, suit);
                // If that exact bid is below HighBid, the bot takes the lowest legal bid in the
                // same suit, or else the lowest legal contract.
                int chosen = contracts.Contains(want) ? want
                    : contracts.Where(b => Suit(b) == suit).DefaultIfEmpty(contracts[0]).First();
                return new PrefMove { Kind = PKind.Discard, Value = chosen, Cards = discard };
            }
            case PPhase.Whist:
            {
                if (p != Turn) return null;
                // The bot always picks closed whist.
                if (choosingOpen) return new PrefMove { Kind = PKind.Closed };
                double e = Estimate(Hands[p], Trump);
                int norm = Norm(Level(Contract));
                // Half-whist is offered only when the first defender has passed, and it sits
                // between the thresholds for whist and pass.
                if (CanHalf(p))
                    return new PrefMove { Kind = e >= 1.5 ? PKind.Whist : e >= .6 ? PKind.HalfWhist : PKind.Pass };
                // True only when the first defender is deciding again, which calls for a stronger
                // hand: norm*0.8, or 3.2 instead of 2.3 for a six.
                bool half = WhistSay[Next(Next(Declarer))] == "полвиста";
                return new PrefMove { Kind = e >= (half ? norm * .8 : norm / 2.0 + .3) ? PKind.Whist : PKind.Pass };
            }
            default:
            {
                // The bot for seat p also plays the seat it controls, so in open whist the
                // whister's bot plays the passer's hand.
                int hand = Controller(Turn);
                if (hand != p) return null;
                var legal = LegalCards(Turn);
                if (legal.Count == 0) return null;
                return new PrefMove { Kind = PKind.Play, Card = BotCard(Turn, legal) };
            }
        }
    }

    Card BotCard(int hand, List<Card> legal)
    {
        // На распасах и на своём мизере бот старается не брать взяток.
        bool hunter = Raspasy || Contract == Mizer && hand == Declarer;
        // Trump and lead are read once. They describe the trick as it stands, before this card is
        // added.
        int trump = Trump;
        int lead = LeadSuit;
        // The card currently taking the trick, using the same order as PlayMove. It is null when
        // the trick is empty or nothing matches.
        var winning = Trick.Where(t => t.Card.Suit == trump || t.Card.Suit == lead)
            .OrderByDescending(t => t.Card.Suit == trump ? 1 : 0).ThenByDescending(t => t.Card.Rank).FirstOrDefault();

        // Against a winner, a card wins by beating it in its suit or by trumping a non-trump. On
        // an empty trick any card counts as winning.
        bool Wins(Card c) => winning != null
            ? c.Suit == winning.Card.Suit && c.Rank > winning.Card.Rank
                || trump >= 0 && c.Suit == trump && winning.Card.Suit != trump
            : c.Suit == lead || lead < 0;

        if (hunter)
        {
            // Avoiding tricks: lead the lowest card, or follow with the highest card that still
            // loses. If every legal card wins, play the lowest.
            if (Trick.Count == 0 && lead < 0) return legal.OrderBy(c => c.Rank).First();
            var under = legal.Where(c => !Wins(c))
                .OrderByDescending(c => c.Rank).FirstOrDefault();
            return under != default ? under : legal.OrderBy(c => c.Rank).First();
        }

        // Free lead when taking tricks: an ace if one is held, otherwise the lowest card.
        if (Trick.Count == 0 && lead < 0)
            return legal.FirstOrDefault(c => c.Rank == Card.Ace) is { Rank: Card.Ace } ace ? ace : legal.OrderBy(c => c.Rank).First();

        // Two defenders do not fight each other: if one is already winning, the other drops its
        // cheapest card.
        bool give = winning != null && hand != Declarer && winning.Seat != Declarer && !Raspasy;
        // The cheapest winning card, non-trumps before trumps and then by rank.
        var win = legal.Where(Wins)
            .OrderBy(c => c.Suit == trump ? 1 : 0).ThenBy(c => c.Rank).FirstOrDefault();
        if (!give && win != default)
            return win;
        return legal.OrderBy(c => c.Suit == trump ? 1 : 0).ThenBy(c => c.Rank).First();
    }

    /// <summary>
    /// A snapshot for seat me. Other hands appear only when IsOpen allows. On raspasy the prikup is
    /// shown only as far as the tricks have reached, and on Discard it is shown in full. Legal
    /// cards and Control are filled in only for the viewer who moves the current seat.
    /// </summary>
    public override object View(int me) => new PrefView
    {
        Phase = Phase, Deal = Deal, Dealer = Dealer, Turn = Turn,
        Control = Phase == PPhase.Play && !Finished && Controller(Turn) == me ? Turn : -1,
        Hand = Hands[me].ToList(),
        Cards = Hands.Select(h => h.Count).ToArray(),
        Open = Enumerable.Range(0, Players).Select(q => q != me && IsOpen(q) ? Hands[q].ToList() : null).ToArray(),
        Prikup = Phase is PPhase.Discard || Raspasy
            ? (Raspasy ? Prikup.Take(Math.Min(2, TricksPlayed + 1)).ToList() : Prikup.ToList()) : null,
        Bid = HighBid, Bidder = HighBy, Said = Said.ToArray(),
        Declarer = Declarer, Contract = Contract, Raspasy = Raspasy, RaspMult = RaspMult,
        OpenWhist = OpenWhist, Whisting = Whisting.ToArray(),
        LeadSuit = Phase == PPhase.Play ? LeadSuit : -1,
        Trick = Trick.ToList(), LastTrick = LastTrick, LastTaker = LastTaker,
        Tricks = Tricks.ToArray(),
        Limit = Limit, Pulya = Pulya.ToArray(), Gora = Gora.ToArray(),
        Whists = Enumerable.Range(0, Players).Select(i => Enumerable.Range(0, Players).Select(j => Whists[i, j]).ToArray()).ToArray(),
        Bids = Phase == PPhase.Bidding ? LegalBids(me) : LegalContracts(me),
        CanHalf = CanHalf(me),
        ChooseOpen = choosingOpen && Turn == me && !Finished,
        Legal = Phase == PPhase.Play && !Finished && Controller(Turn) == me ? LegalCards(Turn) : new List<Card>()
    };

    public override SeatInfo Seat(int i)
    {
        string? badge = null, color = null;
        // In play the active seat is the one that moves the cards, so in open whist it is the
        // whister and not the passer.
        bool active = !Finished && (Phase == PPhase.Play ? Controller(Turn) == i : Turn == i);
        switch (Phase)
        {
            case PPhase.Bidding:
                if (Said[i] != null) { (badge, color) = (Said[i]!, Said[i] == "пас" ? "#55606A" : "#3E7FC1"); }
                if (Turn == i) { badge = "торгуется"; color = "#E9A93A"; }
                break;
            case PPhase.Discard:
                if (i == Declarer) { badge = "сносит"; color = "#E9A93A"; }
                break;
            case PPhase.Whist:
                if (i == Declarer) { badge = BidName(Contract); color = "#C0504D"; }
                else if (WhistSay[i] != null) { badge = WhistSay[i]!; color = WhistSay[i] == "пас" ? "#55606A" : "#3E7FC1"; }
                if (Turn == i) { badge = "думает"; color = "#E9A93A"; }
                break;
            default:
                if (Raspasy)
                {
                    badge = $"взяток {Tricks[i]}"; color = "#55606A";
                }
                else if (i == Declarer)
                {
                    badge = $"{BidName(Contract)} · {Tricks[i]}"; color = "#C0504D";
                }
                else if (Contract == Mizer)
                {
                    badge = $"ловит · {Tricks[i]}"; color = "#3E7FC1";
                }
                else
                {
                    badge = Whisting[i] ? $"вист · {Tricks[i]}" : $"пас · {Tricks[i]}";
                    color = Whisting[i] ? "#3E7FC1" : "#55606A";
                }
                if (Turn == i) { badge = "ходит"; color = "#E9A93A"; }
                break;
        }
        return new SeatInfo { Sub = $"пуля {Pulya[i]}/{Limit} · гора {Gora[i]}", Badge = badge, BadgeColor = color, Active = active };
    }

    /// <summary>
    /// The index of the chosen option becomes choices[0] in the constructor.
    /// </summary>
    public static readonly (string Title, string[] Items)[] Settings =
    {
        ("Пуля", new[] { "10", "20", "30" }),
    };
}
