/*
 * Runs a three-player game of Thousand from a random first dealer. Each deal moves through
 * bidding, giving cards, naming the contract and trick play, then scoring, and then either a new
 * deal or a win. Apply checks each move against Phase and the seat on turn, returning an error
 * text or null and moving the phase on. PlayCard settles each trick and calls EndDeal once every
 * hand is empty, and EndDeal calls NewDeal. Bot picks moves from the same state and helpers, View
 * copies the state for one seat, and Seat builds that seat's badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Thousand;

/// <summary>Ход: ставка или пас, отдача карты, заказ, ход картой или марьяж.</summary>
public sealed class ThousandMove
{
    public TKind Kind { get; set; }
    /// <summary>
    /// Used as the bid in bidding and as the ordered amount in the contract phase.
    /// </summary>
    public int Value { get; set; }          // ставка / заказ
    public int To { get; set; } = -1;       // кому отдаётся карта
    public Card Card { get; set; }
    public bool Marriage { get; set; }      // карта идёт марьяжным заходом
}

public sealed class TrickCard { public int Seat { get; set; } public Card Card { get; set; } }

public sealed class ThousandView
{
    public TPhase Phase { get; set; }
    public int Deal { get; set; }
    public int Dealer { get; set; }
    public int Turn { get; set; }
    public List<Card> Hand { get; set; } = new();
    public int[] Cards { get; set; } = Array.Empty<int>();
    public List<Card> Prikup { get; set; }
    public int Bid { get; set; }
    public int Bidder { get; set; }
    public bool[] Passed { get; set; } = Array.Empty<bool>();
    public int Contract { get; set; }
    public int Declarer { get; set; }
    public bool[] Got { get; set; } = Array.Empty<bool>();
    public int Trump { get; set; } = -1;
    public List<TrickCard> Trick { get; set; } = new();
    public List<TrickCard> LastTrick { get; set; } = new();
    public int LastTaker { get; set; } = -1;
    public int[] Scores { get; set; } = Array.Empty<int>();
    public int[] Taken { get; set; } = Array.Empty<int>();
    public int[] Tricks { get; set; } = Array.Empty<int>();
    public int[] Marriages { get; set; } = Array.Empty<int>();
    public int[] Bolts { get; set; } = Array.Empty<int>();
    public int[] Barrel { get; set; } = Array.Empty<int>();
    public List<int[]> Table { get; set; } = new();
    public List<Card> Legal { get; set; } = new();
    public List<Card> MarriageCards { get; set; } = new();
}

/// <summary>
/// «Тысяча» на троих: торг от 100 до 300 с шагом 5, прикуп объявившему
/// и отдача по карте соперникам, марьяж — король и дама одной масти после
/// первой своей взятки, болт, бочка на 880 очках, на 555 — в ноль,
/// победа первым, кто набрал 1000.
/// </summary>
public sealed class ThousandGame : Game<ThousandMove>
{
    /// <summary>
    /// Card values for scoring tricks. A trick of ace, ten and king is worth 11 + 10 + 4 = 25.
    /// </summary>
    public static int Points(Card c) => c.Rank switch { Card.Ace => 11, Card.Ten => 10, Card.King => 4, Card.Queen => 3, Card.Jack => 2, _ => 0 };
    /// <summary>
    /// Strength within a suit when deciding tricks. Ten ranks above king, and every rank below jack
    /// ties at 1.
    /// </summary>
    public static int Order(Card c) => c.Rank switch { Card.Ace => 6, Card.Ten => 5, Card.King => 4, Card.Queen => 3, Card.Jack => 2, _ => 1 };
    private static readonly int[] MarriageValue = { 40, 60, 80, 100 };
    /// <summary>
    /// Indexed by suit number, so a suit outside 0–3 throws.
    /// </summary>
    public static int MarriagePoints(int suit) => MarriageValue[suit];

    public const int Players = 3;
    public const int WinScore = 1000;
    public const int BarrelAt = 880;
    public const int MaxBid = 300;

    private readonly Random rng;

    public ThousandGame(string[] names, Random rng)
        : base(names)
    {
        // N comes from the base class, and any player count other than three is rejected.
        if (N != Players) throw new ArgumentOutOfRangeException(nameof(names));
        this.rng = rng;
        Dealer = rng.Next(Players);
        NewDeal();
        Pause = 2940;
    }

    public TPhase Phase { get; private set; }
    public int Deal { get; private set; }
    public int Dealer { get; private set; }
    public int Turn { get; private set; }
    public int Bid { get; private set; }
    public int Bidder { get; private set; }
    public int Contract { get; private set; }
    public int Declarer { get; private set; }
    /// <summary>
    /// Prikup is counted only while bidding because after bidding its cards are already in the
    /// declarer's hand. It is not cleared until both cards are given, so counting it then would
    /// count them twice. With Discarded growing by 3 per trick, the total stays fixed through the
    /// deal.
    /// </summary>
    public int CardsInPlay =>
        Hands.Sum(h => h.Count) + (Phase == TPhase.Bidding ? Prikup.Count : 0) + Trick.Count + Discarded;
    public int Discarded { get; private set; }
    public List<Card>[] Hands { get; } = { new(), new(), new() };
    public List<Card> Prikup { get; } = new();
    public bool[] Passed { get; } = new bool[Players];
    public bool[] Got { get; } = new bool[Players];
    public int Trump { get; private set; } = -1;
    public List<TrickCard> Trick { get; } = new();
    public List<TrickCard> LastTrick { get; private set; } = new();
    public int LastTaker { get; private set; } = -1;
    public int[] Scores { get; } = new int[Players];
    public int[] Taken { get; } = new int[Players];
    public int[] Tricks { get; } = new int[Players];
    public int[] Marr { get; } = new int[Players];
    public int[] Bolts { get; } = new int[Players];
    public int[] Barrel { get; } = new int[Players];
    public List<int[]> History { get; } = new();

    private void NewDeal()
    {
        Deal++;
        // Seven cards go to each seat in turn, starting left of the dealer. Whatever remains after
        // the first 21 becomes the prikup.
        var cards = Card.Deck(9, rng);
        foreach (var h in Hands) h.Clear();
        Prikup.Clear();
        for (var i = 0; i < 21; i++) Hands[(Dealer + 1 + i) % Players].Add(cards[i]);
        Prikup.AddRange(cards.Skip(21));
        Discarded = 0;
        Array.Clear(Passed);
        Array.Clear(Got);
        Array.Clear(Taken);
        Array.Clear(Tricks);
        Array.Clear(Marr);
        Trick.Clear();
        Trump = -1;
        Contract = 0;
        Phase = TPhase.Bidding;
        // The seat after the dealer is forced to 100 and the bidding opens with the seat after
        // that.
        Bidder = (Dealer + 1) % Players;
        Bid = 100;
        Turn = Next(Bidder);
        Log = $"Сдача {Deal}. {Names[Bidder]} обязан: 100";
    }

    private int Next(int p) => (p + 1) % Players;
    /// <summary>
    /// Returns the first seat after p that has not passed. If all have passed, the loop wraps
    /// around to p itself.
    /// </summary>
    private int NextBidder(int p)
    {
        for (var i = 1; i <= Players; i++)
        {
            var q = (p + i) % Players;
            if (!Passed[q]) return q;
        }
        return p;
    }

    protected override string? Apply(int p, ThousandMove m)
    {
        switch (Phase)
        {
            case TPhase.Bidding:
                if (p != Turn) return "Торгуется " + Names[Turn];
                if (m.Kind == TKind.Pass)
                {
                    Passed[p] = true;
                    Log = Names[p] + ": пас";
                }
                else if (m.Kind == TKind.Bid)
                {
                    if (m.Value <= Bid || m.Value % 5 != 0 || m.Value > MaxBid)
                        return $"Ставка — больше {Bid}, кратная 5, до {MaxBid}";
                    Bid = m.Value;
                    Bidder = p;
                    Log = $"{Names[p]}: {Bid}";
                }
                else return "Сейчас торгуются";
                // Two passes end the bidding whichever move caused them. The standing Bidder wins
                // at Bid, so if both others pass at once, the forced seat plays 100.
                if (Passed.Count(x => x) >= 2)
                {
                    Declarer = Bidder;
                    Contract = Bid;
                    Log = $"{Names[Declarer]} играет {Bid} и забирает прикуп";
                    // The prikup is added but not yet cleared. The Giving phase clears it after
                    // both gives.
                    Hands[Declarer].AddRange(Prikup);
                    Phase = TPhase.Giving;
                    Turn = Declarer;
                    Pause = 2200;
                }
                else Turn = NextBidder(p);
                return null;

            case TPhase.Giving:
                if (p != Declarer) return "Карты раздаёт " + Names[Declarer];
                if (m.Kind != TKind.Give) return "Отдай по карте двум другим";
                // Seats are 0–2 and the declarer cannot give to itself. The Got check below stops
                // a second card going to the same seat.
                if (m.To < 0 || m.To >= Players || m.To == p) return "Кому отдать?";
                if (Got[m.To]) return Names[m.To] + " уже получил карту";
                if (!Hands[p].Remove(m.Card)) return "Нет такой карты";
                Hands[m.To].Add(m.Card);
                Got[m.To] = true;
                Log = Names[p] + " отдал карту " + Names[m.To];
                // The phase moves on only after both opponents hold a card. Turn stays with the
                // declarer for the contract.
                if (Got.Count(x => x) == 2)
                {
                    Prikup.Clear();               // прикуп больше не в игре
                    Phase = TPhase.Contract;
                }
                return null;

            case TPhase.Contract:
                if (p != Declarer) return "Заказ делает " + Names[Declarer];
                if (m.Kind != TKind.Contract) return "Назови, сколько играешь";
                // The contract may equal the winning bid but not drop below it. After a bid of
                // 120, 120, 125 … 300 are accepted.
                if (m.Value < Bid || m.Value % 5 != 0 || m.Value > MaxBid)
                    return $"Заказ — от {Bid}, кратный 5";
                Contract = m.Value;
                Phase = TPhase.Play;
                Turn = Declarer;
                Log = $"{Names[p]} заказал {Contract}";
                return null;

            default:
                return PlayCard(p, m);
        }
    }

    /// <summary>
    /// The leader may play anything. Others must follow the led suit, otherwise play a trump if one
    /// is set and held, otherwise play anything. A seat that is not on turn gets an empty list,
    /// which View relies on.
    /// </summary>
    public List<Card> LegalCards(int p)
    {
        if (Phase != TPhase.Play || p != Turn) return new List<Card>();
        var hand = Hands[p];
        if (Trick.Count == 0) return hand.ToList();
        var lead = Trick[0].Card.Suit;
        var follow = hand.Where(c => c.Suit == lead).ToList();
        if (follow.Count > 0) return follow;
        var trumps = Trump >= 0 ? hand.Where(c => c.Suit == Trump).ToList() : new List<Card>();
        return trumps.Count > 0 ? trumps : hand.ToList();
    }

    /// <summary>
    /// Offered only to the leader of a trick who already has a trick of its own. Each king or queen
    /// whose partner is in the same hand is listed, so one pair yields both cards.
    /// </summary>
    public List<Card> MarriageCards(int p) =>
        Phase == TPhase.Play && p == Turn && Trick.Count == 0 && Tricks[p] > 0
            ? Hands[p].Where(c => c.Rank is Card.Queen or Card.King && Hands[p].Contains(new Card(c.Rank == Card.Queen ? Card.King : Card.Queen, c.Suit))).ToList()
            : new List<Card>();

    private string? PlayCard(int p, ThousandMove m)
    {
        if (m.Kind != TKind.Play) return "Сейчас ходят картами";
        if (p != Turn) return "Ходит " + Names[Turn];
        if (!Hands[p].Contains(m.Card)) return "Нет такой карты";
        // The message distinguishes failing to follow the led suit from failing to play a trump
        // when void.
        if (!LegalCards(p).Contains(m.Card))
            return Trick.Count > 0 && Hands[p].Any(c => c.Suit == Trick[0].Card.Suit)
                ? "Надо в масть: " + Card.SuitName(Trick[0].Card.Suit)
                : "Надо козырем: " + Card.SuitName(Trump);
        if (m.Marriage)
        {
            // марьяж: заход с короля или дамы при паре назначает козырь и приносит очки
            if (!MarriageCards(p).Contains(m.Card))
                return Tricks[p] == 0
                    ? "Марьяж — только после первой своей взятки"
                    : "Марьяж объявляют заходом с короля или дамы, когда на руках пара";
            // Trump is set before the card is removed, so the log line below and the trick result
            // both see the new trump.
            Trump = m.Card.Suit;
            Marr[p] += MarriagePoints(Trump);
        }
        Hands[p].Remove(m.Card);
        Trick.Add(new TrickCard { Seat = p, Card = m.Card });
        Log = m.Marriage ? $"{Names[p]}: марьяж {Card.SuitName(Trump)} +{MarriagePoints(Trump)}, козырь {Card.SuitName(Trump)}" : $"{Names[p]}: {m.Card}";
        if (Trick.Count < Players)
        {
            Turn = Next(p);
            return null;
        }
        var lead = Trick[0].Card.Suit;
        // Trumps rank above the led suit, and off-suit cards can never win. With hearts led and no
        // trump, ten of hearts, ace of spades and king of hearts give the trick to the ten, worth
        // 25 points.
        var win = Trick.OrderByDescending(t => t.Card.Suit == Trump ? 2 : t.Card.Suit == lead ? 1 : 0)
            .ThenByDescending(t => Order(t.Card)).First();
        var pts = Trick.Sum(t => Points(t.Card));
        Taken[win.Seat] += pts;
        Tricks[win.Seat]++;
        // Keeps CardsInPlay unchanged after the three trick cards are cleared.
        Discarded += 3;
        LastTrick = Trick.ToList();
        LastTaker = win.Seat;
        Trick.Clear();
        Turn = win.Seat;
        Log = $"{Names[win.Seat]} забирает взятку (+{pts})";
        Pause = 1900;
        // All hands empty at once means the last trick is done. Scoring and the next deal happen
        // inside this call.
        if (Hands.All(h => h.Count == 0)) EndDeal();
        return null;
    }

    /// <summary>
    /// Rounds to the nearest multiple of 5: 62 gives 60 and 63 gives 65.
    /// </summary>
    private static int Round5(int x) => (x + 2) / 5 * 5;

    private void EndDeal()
    {
        var decl = Declarer;
        var lines = new List<string>();
        for (var p = 0; p < Players; p++)
        {
            var total = Taken[p] + Marr[p];
            // The declarer's card points plus marriages must reach the contract. The declarer then
            // gains or loses exactly the contract, with no rounding or barrel cap.
            if (p == decl)
            {
                var made = total >= Contract;
                Scores[p] += made ? Contract : -Contract;
                lines.Add($"{Names[p]} {(made ? "сыграл" : "не сыграл")} {Contract}: {(made ? "+" : "−")}{Contract}");
                continue;
            }
            // Only defenders can collect a bolt. The third bolt resets the count and costs 120.
            if (Tricks[p] == 0)
            {
                Bolts[p]++;
                if (Bolts[p] >= 3)
                {
                    Bolts[p] = 0;
                    Scores[p] -= 120;
                    lines.Add(Names[p] + ": третий болт, −120");
                }
                else lines.Add(Names[p] + ": болт");
                continue;
            }
            if (Scores[p] >= BarrelAt)
            {
                lines.Add(Names[p] + " на бочке — чужие очки не пишутся");
                continue;
            }
            // A defender's rounded points are capped so they stop at 880. At 850 with 63 points:
            // Round5 gives 65, min(65, 30) = 30, giving a total of 880.
            var add = Math.Min(Round5(total), BarrelAt - Scores[p]);
            Scores[p] += add;
            lines.Add($"{Names[p]}: +{add}");
        }
        for (var p = 0; p < Players; p++)
        {
            // The 555 check runs before the barrel check, so a reset score also clears the barrel
            // count.
            if (Scores[p] is -555 or 555)
            {
                Scores[p] = 0;
                lines.Add(Names[p] + ": самосвал на 555 — в ноль!");
            }
            if (Scores[p] is >= BarrelAt and < WinScore)
            {
                // The count rises at each deal end spent in 880–999. The fourth in a row resets it
                // and costs 120, and any score outside that range clears it.
                if (++Barrel[p] > 3)
                {
                    Barrel[p] = 0;
                    Scores[p] -= 120;
                    lines.Add(Names[p] + " упал с бочки: −120");
                }
            }
            else Barrel[p] = 0;
        }
        History.Add(Scores.ToArray());
        var log = string.Join(". ", lines);
        Log = log;
        Pause = 4500;
        // On tied scores the lower seat comes first, because the ordering keeps the original seat
        // order.
        var leader = Enumerable.Range(0, Players).OrderByDescending(p => Scores[p]).First();
        if (Scores[leader] >= WinScore)
        {
            Win($"{Names[leader]} набрал {Scores[leader]}! Итог: " +
                string.Join(", ", Enumerable.Range(0, Players).Select(p => $"{Names[p]} {Scores[p]}")),
                leader);
            return;
        }
        Dealer = Next(Dealer);
        NewDeal();
        // NewDeal overwrites Log with its own opening line, so the scoring summary is restored
        // afterwards.
        Log = log;
    }

    /// <summary>Набор на руках для грубого торга: очки, марьяжи, тузы.</summary>
    private static int Strength(List<Card> hand)
    {
        // A rough bidding estimate: card points, plus the value of each held marriage, plus 10 per
        // ace, plus a flat 25.
        var s = hand.Sum(Points);
        for (var suit = 0; suit < 4; suit++)
            if (hand.Contains(new Card(Card.Queen, suit)) && hand.Contains(new Card(Card.King, suit))) s += MarriagePoints(suit);
        s += hand.Count(c => c.Rank == Card.Ace) * 10;
        return s + 25; // прикуп
    }

    public override ThousandMove? Bot(int p, Random rng)
    {
        if (p != Turn) return null;
        switch (Phase)
        {
            case TPhase.Bidding:
                // The bot raises by 5 only while the raise stays within its strength rounded down
                // to 5, within MaxBid and within 160. With strength 137 the cap is 135: at 130 it
                // bids 135, and at 135 it passes.
                var cap = Strength(Hands[p]) / 5 * 5;
                return Bid + 5 <= Math.Min(cap, MaxBid) && Bid + 5 <= 160
                    ? new ThousandMove { Kind = TKind.Bid, Value = Bid + 5 }
                    : new ThousandMove { Kind = TKind.Pass };
            case TPhase.Giving:
                // Gives first to the lowest-numbered opponent still without a card.
                var to = Enumerable.Range(0, Players).First(q => q != p && !Got[q]);
                var keep = Hands[p].Where(c => c.Rank is Card.Queen or Card.King && Hands[p].Contains(
                    new Card(c.Rank == Card.Queen ? Card.King : Card.Queen, c.Suit))).ToHashSet();
                // Cards in a marriage pair are kept. Of the rest, the one with the fewest points
                // is given, with ties broken by lowest Order. If no card lies outside the pairs,
                // the cheapest card overall is given.
                var give = Hands[p].Where(c => !keep.Contains(c)).OrderBy(Points).ThenBy(Order).FirstOrDefault();
                if (give == default) give = Hands[p].OrderBy(Points).First();
                return new ThousandMove { Kind = TKind.Give, Card = give, To = to };
            case TPhase.Contract:
                // The bot always orders exactly its winning bid.
                return new ThousandMove { Kind = TKind.Contract, Value = Bid };
            default:
                var legal = LegalCards(p);
                if (legal.Count == 0) return null;
                var mar = MarriageCards(p);
                // Any available marriage is played first, choosing the highest-valued suit and
                // then the lower Rank value.
                if (mar.Count > 0)
                    return new ThousandMove { Kind = TKind.Play, Marriage = true,
                        Card = mar.OrderByDescending(c => MarriagePoints(c.Suit)).ThenBy(c => c.Rank).First() };
                if (Trick.Count == 0)
                {
                    var ace = legal.FirstOrDefault(c => c.Rank == Card.Ace);
                    return new ThousandMove { Kind = TKind.Play, Card = ace != default ? ace : legal.OrderBy(Points).ThenBy(Order).First() };
                }
                var lead = Trick[0].Card.Suit;
                // Finds the card currently winning the trick with the same ranking PlayCard uses.
                var best = Trick.OrderByDescending(t => t.Card.Suit == Trump ? 2 : t.Card.Suit == lead ? 1 : 0)
                    .ThenByDescending(t => Order(t.Card)).First().Card;
                // A card beats the winner if it is a higher card of the winner's suit, or any
                // trump when the winner is not a trump. The weakest such card is played, otherwise
                // the cheapest legal card.
                var beat = legal.Where(c => c.Suit == best.Suit && Order(c) > Order(best) || c.Suit == Trump && best.Suit != Trump)
                    .OrderBy(Order).FirstOrDefault();
                return new ThousandMove { Kind = TKind.Play,
                    Card = beat != default ? beat : legal.OrderBy(Points).ThenBy(Order).First() };
        }
    }

    public override object View(int me) => new ThousandView
    {
        Phase = Phase, Deal = Deal, Dealer = Dealer, Turn = Turn,
        Hand = Hands[me].ToList(),
        Cards = Hands.Select(h => h.Count).ToArray(),
        Prikup = Phase == TPhase.Giving && me == Declarer ? Prikup.ToList() : null,
        Bid = Bid, Bidder = Bidder, Passed = Passed.ToArray(), Contract = Contract, Declarer = Declarer, Got = Got.ToArray(),
        Trump = Trump, Trick = Trick.ToList(), LastTrick = LastTrick, LastTaker = LastTaker,
        Scores = Scores.ToArray(), Taken = Taken.ToArray(), Tricks = Tricks.ToArray(),
        Marriages = Marr.ToArray(), Bolts = Bolts.ToArray(), Barrel = Barrel.ToArray(), Table = History,
        Legal = LegalCards(me), MarriageCards = MarriageCards(me)
    };

    public override SeatInfo Seat(int i)
    {
        string? badge = null, color = null;
        // Nobody is marked as on turn once the game is finished.
        var now = !Finished && Turn == i;
        switch (Phase)
        {
            case TPhase.Bidding:
                if (Passed[i]) { badge = "пас"; color = "#55606A"; }
                else if (Bidder == i) { badge = $"{Bid}"; color = "#3E7FC1"; }
                // During bidding, and again during play, the turn badge replaces any pass, bid or
                // contract badge set just above.
                if (now) { badge = "торгуется"; color = "#E9A93A"; }
                break;
            case TPhase.Giving or TPhase.Contract:
                if (i == Declarer) { badge = Phase == TPhase.Giving ? "раздаёт" : "заказывает"; color = "#E9A93A"; }
                break;
            default:
                if (i == Declarer) { badge = $"играет {Contract}"; color = "#C0504D"; }
                if (now) { badge = "ходит"; color = "#E9A93A"; }
                break;
        }
        var sub = $"{Scores[i]} очк." + (Barrel[i] > 0 ? " 🛢" : "") + (Bolts[i] > 0 ? " " + new string('⚡', Bolts[i]) : "");
        return new SeatInfo { Sub = sub, Badge = badge, BadgeColor = color, Active = now };
    }
}
