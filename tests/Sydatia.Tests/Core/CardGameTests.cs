using Sydatia.Core;
using Sydatia.Core.Deberc;
using Sydatia.Core.Durak;
using Sydatia.Core.Poker;
using Sydatia.Core.Pref;
using Sydatia.Core.Thousand;
using PKind = Sydatia.Core.Poker.PKind;

namespace Sydatia.Tests.Core;

// Карточные игры: ход из JSON доски, отказ с причиной и правила, на которых они стоят.
public class CardGameTests
{
    [Fact]
    public void DurakAttackLandsOnTheTableAndOnlyTheDefenderDefends()
    {
        var t = new Table("durak", 2, seed: 5);
        var g = (DurakGame)t.Game;
        int att = g.Attacker, def = g.Defender;
        // False sorts before true, so this is the lowest non-trump card, or the lowest trump when
        // the hand is all trumps.
        var card = g.Hands[att].OrderBy(c => c.Suit == g.TrumpSuit).ThenBy(c => c.Rank).First();
        // With nothing on the table yet, the defender's attack is refused first.
        Assert.Equal("Ты отбиваешься", t.Move(def, new DurakMove { Kind = MoveKind.Attack, Card = g.Hands[def][0] }));
        Assert.Null(t.Move(att, new DurakMove { Kind = MoveKind.Attack, Card = card }));
        var view = t.View<DurakView>(def);
        Assert.Equal(card, Assert.Single(view.Table).Attack);
        Assert.Equal(DurakGame.HandSize - 1, view.Seats[att].Cards);
        Assert.Equal("Отбивается не ты", t.Move(att, new DurakMove { Kind = MoveKind.Defend, Pair = 0, Card = g.Hands[att][0] }));
        // If every card in the defender's hand beats the attack, this stays default and the
        // refusal is not checked.
        var weak = g.Hands[def].FirstOrDefault(c => !DurakGame.Beats(card, c, g.TrumpSuit));
        if (weak != default)
            Assert.Equal("Этой картой не побить", t.Move(def, new DurakMove { Kind = MoveKind.Defend, Pair = 0, Card = weak }));
    }

    // Дурак — тот, у кого остались карты, когда колода пуста; вышли оба разом — ничья.
    [Fact]
    public void DurakLoserIsTheOneLeftWithCards()
    {
        var spades6 = new Card(6, 0);
        // Seat 0 attacks with its only card and the deck is empty; trump is suit 3. The 7 beats
        // the 6 in suit 0, and the defender keeps the trump 8.
        var game = new DurakGame([[spades6], [new Card(7, 0), new Card(8, 3)]], [], new Card(14, 3), 0);
        Assert.Null(Table.Send(game, 0, new DurakMove { Kind = MoveKind.Attack, Card = spades6 }));
        Assert.Null(Table.Send(game, 1, new DurakMove { Kind = MoveKind.Defend, Pair = 0, Card = new Card(7, 0) }));
        Assert.True(game.Finished);
        Assert.Equal(1, game.Loser);
        Assert.Equal((Outcome.Win, Outcome.Lose), (game.OutcomeOf(0), game.OutcomeOf(1)));

        // Both seats run out together, so there is no loser.
        var even = new DurakGame([[spades6], [new Card(7, 0)]], [], new Card(14, 3), 0);
        Table.Send(even, 0, new DurakMove { Kind = MoveKind.Attack, Card = spades6 });
        Table.Send(even, 1, new DurakMove { Kind = MoveKind.Defend, Pair = 0, Card = new Card(7, 0) });
        Assert.Null(even.Loser);
        Assert.Equal(Outcome.Draw, even.OutcomeOf(0));
    }

    [Fact]
    public void ThousandBidRaisesTheAuctionInStepsOfFive()
    {
        var t = new Table("thousand", 3);
        var g = (ThousandGame)t.Game;
        var turn = g.Turn;
        // 103 is above 100 but not a multiple of 5.
        Assert.Equal("Ставка — больше 100, кратная 5, до 300", t.Move(turn, new ThousandMove { Kind = TKind.Bid, Value = 103 }));
        // A pass from the wrong seat is refused and names the seat whose turn it is.
        Assert.Equal("Торгуется " + g.Names[turn], t.Move((turn + 1) % 3, new ThousandMove { Kind = TKind.Pass }));
        Assert.Null(t.Move(turn, new ThousandMove { Kind = TKind.Bid, Value = 105 }));
        var view = t.View<ThousandView>(turn);
        Assert.Equal((105, turn, TPhase.Bidding), (view.Bid, view.Bidder, view.Phase));
        Assert.NotEqual(turn, view.Turn);
    }

    // Конец сдачи: заявивший пишет ± заказ, без взяток — болт, остальным их очки с марьяжами, округлённые до 5.
    [Fact]
    public void ThousandScoresTheDealAtItsEnd()
    {
        var t = new Table("thousand", 3, seed: 2);
        var g = (ThousandGame)t.Game;
        int[] taken = [], tricks = [], marr = [];
        int contract = 0, declarer = 0;
        // The snapshot is taken before each step, so when the first deal is scored the arrays
        // still lack the last trick.
        while (g.History.Count == 0)
        {
            (taken, tricks, marr, contract, declarer) = (g.Taken.ToArray(), g.Tricks.ToArray(), g.Marr.ToArray(), g.Contract, g.Declarer);
            Assert.True(t.Step());
        }
        // последняя взятка сдачи лежит в LastTrick у того, кто её взял
        taken[g.LastTaker] += g.LastTrick.Sum(c => ThousandGame.Points(c.Card));
        tricks[g.LastTaker]++;
        // The declarer gets ± the contract. Other seats round to the nearest 5, with ties going
        // up: 42 + 2 = 44 → 40, and 43 + 2 = 45 → 45.
        var expected = Enumerable.Range(0, 3).Select(p =>
            p == declarer ? (taken[p] + marr[p] >= contract ? contract : -contract)
            : tricks[p] == 0 ? 0 : (taken[p] + marr[p] + 2) / 5 * 5).ToArray();
        Assert.Equal(expected, g.History[0]);
    }

    [Fact]
    public void PrefBidIsSaidAndPulyaLengthFollowsTheSetting()
    {
        var info = Games.Find("pref")!;
        // Setting 0 at choice 1 gives a pulya of 20.
        var t = new Table("pref", 3, info.WithChoice(0, 0, 1));
        var view = t.View<PrefView>();
        Assert.Equal(20, view.Limit);
        var turn = view.Turn;
        Assert.Equal("Торгуется " + ((PrefGame)t.Game).Names[turn], t.Move((turn + 1) % 3, new PrefMove { Kind = Sydatia.Core.Pref.PKind.Pass }));
        // 999 is not among the bids offered.
        Assert.Equal("Нет такой заявки", t.Move(turn, new PrefMove { Kind = Sydatia.Core.Pref.PKind.Bid, Value = 999 }));
        // The lowest bid the bidder is offered, taken from their own view.
        var bid = t.View<PrefView>(turn).Bids[0];
        Assert.Null(t.Move(turn, new PrefMove { Kind = Sydatia.Core.Pref.PKind.Bid, Value = bid }));
        var after = t.View<PrefView>(turn);
        // Said keeps the bid as text, not a pass.
        Assert.False(string.IsNullOrEmpty(after.Said[turn]));
        Assert.NotEqual("пас", after.Said[turn]);
        Assert.NotEqual(turn, after.Turn);
    }

    // Распасы: первые две взятки начинает первая рука, третью — взявший вторую.
    [Fact]
    public void PrefRaspasyThirdTrickIsLedByTheTakerOfTheSecond()
    {
        var t = new Table("pref", 3);
        var g = (PrefGame)t.Game;
        // Three passes in a row start raspasy.
        for (var i = 0; i < 3; i++) Assert.Null(t.Move(g.Turn, new PrefMove { Kind = Sydatia.Core.Pref.PKind.Pass }));
        Assert.True(g.Raspasy);
        while (g.TricksPlayed < 2)
        {
            var legal = g.LegalCards(g.Turn).OrderBy(c => c.Rank);
            // The first hand plays its lowest legal card and the others their highest, so someone
            // else takes the second trick.
            var card = g.Turn == g.FirstHand ? legal.First() : legal.Last();
            Assert.Null(t.Move(g.Turn, new PrefMove { Kind = Sydatia.Core.Pref.PKind.Play, Card = card }));
        }
        Assert.NotEqual(g.FirstHand, g.LastTaker);
        Assert.Equal(g.LastTaker, g.Turn);
    }

    [Fact]
    public void DebercOrdersTheUpcardSuitAndDealsTheRest()
    {
        var t = new Table("deberc", 2, seed: 4);
        var g = (DebercGame)t.Game;
        var turn = g.Turn;
        var upcard = g.Upcard;
        // With two seats, 1 - turn is the other player.
        Assert.Equal("Сейчас очередь другого игрока", t.Move(1 - turn, new DebercMove { Action = DebercAction.Pass }));
        // In this round only the upcard's suit may be ordered.
        Assert.Equal("Эту масть сейчас нельзя заказать", t.Move(turn, new DebercMove { Action = DebercAction.Order, Suit = (upcard.Suit + 1) % 4 }));
        Assert.Null(t.Move(turn, new DebercMove { Action = DebercAction.Order, Suit = upcard.Suit }));
        var view = t.View<DebercView>(turn);
        Assert.Equal((DebercPhase.Play, upcard.Suit, turn), (view.Phase, view.Trump, view.Declarer));
        // The declarer's hand is filled up to 9 cards.
        Assert.Equal(9, view.Hand.Count);
    }

    // Очки деберца: колода из 32 карт даёт 152 при любом козыре (валет 20, девятка 14),
    // комбинации — подряд в масти, берц по четыре, терц по три.
    [Fact]
    public void DebercCardPointsAndSequences()
    {
        var deck = Card.Deck(7, new Random(1));
        Assert.All(Enumerable.Range(0, 4), trump => Assert.Equal(152, deck.Sum(c => DebercGame.CardPoints(c, trump))));
        // The trump jack scores 20 and an off-trump jack 2. The trump nine scores 14 and an
        // off-trump nine 0.
        Assert.Equal((20, 2, 14, 0), (DebercGame.CardPoints(new Card(11, 1), 1), DebercGame.CardPoints(new Card(11, 2), 1),
            DebercGame.CardPoints(new Card(9, 1), 1), DebercGame.CardPoints(new Card(9, 2), 1)));
        // Ranks 7–A of suit 0 without its 10, plus a 10 of suit 3. The gap splits the run into J–A
        // and 7–9, and the longer run comes first.
        var hand = new[] { 7, 8, 9, 11, 12, 13, 14 }.Select(r => new Card(r, 0)).Append(new Card(10, 3));
        var found = DebercGame.FindSequences(hand);
        Assert.Equal([[11, 12, 13, 14], [7, 8, 9]], found.Select(seq => seq.Select(c => c.Rank).ToArray()));
    }

    [Fact]
    public void PokerCallRaiseAndRefusedFoldAndStackFollowsTheSetting()
    {
        var info = Games.Find("poker")!;
        // Setting 0 at choice 1 gives stacks of 100 big blinds.
        var t = new Table("poker", 2, info.WithChoice(0, 0, 1));   // стек 100 ББ
        var g = (PokerGame)t.Game;
        var first = t.View<PokerView>();
        // Two seats of 100 big blinds each.
        Assert.Equal(2 * 100 * first.Bb, g.Total);
        int sb = first.SbSeat, bb = first.BbSeat;
        Assert.Equal(sb, first.Turn);                              // один на один первым говорит малый блайнд
        // The big blind may not act before the small blind.
        Assert.Equal("Ходит " + g.Names[sb], t.Move(bb, new PokerMove { Kind = PKind.Call }));
        // The small blind completes to the big blind, so the big blind has nothing to call.
        Assert.Null(t.Move(sb, new PokerMove { Kind = PKind.Call }));
        var view = t.View<PokerView>(bb);
        Assert.Equal((bb, 0), (view.Turn, view.ToCall));
        Assert.Equal(view.Bb, view.Bets[sb]);
        // A free check makes folding pointless, so the fold is refused.
        Assert.Equal("Можно чек бесплатно — сбрасывать незачем", t.Move(bb, new PokerMove { Kind = PKind.Fold }));
        // One chip below the minimum raise is refused; the exact minimum is accepted.
        Assert.Equal($"Минимальный подъём — до {view.MinRaiseTo}", t.Move(bb, new PokerMove { Kind = PKind.Raise, Amount = view.MinRaiseTo - 1 }));
        Assert.Null(t.Move(bb, new PokerMove { Kind = PKind.Raise, Amount = view.MinRaiseTo }));
        Assert.Equal(view.MinRaiseTo, t.View<PokerView>(sb).Bets[bb]);
        // The small blind must add the raise above its big blind already in.
        Assert.Equal(view.MinRaiseTo - view.Bb, t.View<PokerView>(sb).ToCall);
    }

    // Турнир вчетвером до конца: фишки не появляются и не пропадают ни в одном банке, включая побочные.
    [Fact]
    public void PokerPotsKeepEveryChipToTheEndOfTheTournament()
    {
        var t = new Table("poker", 4, seed: 8);
        var g = (PokerGame)t.Game;
        // The step cap keeps the test finite; the assert after the loop fails if the tournament is
        // still going.
        for (int s = 0; s < 100_000 && !g.Finished; s++)
        {
            t.Step();
            // Chips are conserved after every step: stacks plus the pot always make the starting
            // total.
            Assert.Equal(g.Total, g.Chips.Sum() + g.Pot);
        }
        Assert.True(g.Finished);
        // The winner holds every chip.
        Assert.Equal(g.Total, g.Chips.Max());
    }

    // Старшинство рук: от старшей карты до роял-флеша, туз бывает младшим в стрите.
    [Fact]
    public void PokerHandsRankFromHighCardToRoyalFlush()
    {
        // Ranks 2–A map to 2–14, and suits s, c, d, h map to 0–3 in that order.
        static int Eval(string cards) => Hands.Eval(cards.Split(' ').Select(c =>
            new Card("23456789TJQKA".IndexOf(c[0]) + 2, "scdh".IndexOf(c[1]))));
        string[] ladder =
        [
            "2s 5d 7h 9c Jd Ks 3h",   // старшая карта
            "2s 2d 7h 9c Jd Ks 3h",   // пара
            "2s 2d 7h 7c Jd Ks 3h",   // две пары
            "2s 2d 2h 9c Jd Ks 3h",   // сет
            "As 2d 3h 4c 5d Ks 9h",   // стрит с младшим тузом
            "6s 2d 3h 4c 5d Ks 9h",   // стрит до шестёрки
            "2s 5s 7s 9s Js Kd 3h",   // флеш
            "2s 2d 2h 9c 9d Ks 3h",   // фулл-хаус
            "2s 2d 2h 2c Jd Ks 3h",   // каре
            "As 2s 3s 4s 5s Kd 9h",   // стрит-флеш
            "Ts Js Qs Ks As 2d 3h",   // роял-флеш
        ];
        var scores = ladder.Select(Eval).ToArray();
        // Scores sorted and distinct means they strictly increase up the ladder.
        Assert.Equal(scores.Order(), scores);
        Assert.Equal(scores.Length, scores.Distinct().Count());
        Assert.Equal("роял-флеш", Hands.Describe(scores[^1]));
        // Index 4 is the straight with a low ace, described as topping out at 5.
        Assert.Equal("стрит до 5", Hands.Describe(scores[4]));
        // та же пара решается кикером, третья пара становится кикером двух пар
        Assert.True(Eval("As Ad 7h 9c Jd Ks 3h") > Eval("As Ad 7h 9c Jd Qs 3h"));
        // Only the top two pairs and one kicker count, so the pair of 2s and the pair of 3s tie
        // when both have an ace.
        Assert.Equal(Eval("Ks Kd Qh Qc 2d 2s As"), Eval("Ks Kd Qh Qc 3d 3s Ah"));
    }
}
