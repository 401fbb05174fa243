/*
 * Tests for the mafia, crocodile and liar's dice games, each driven through the test Table, which
 * builds a catalogue game with a seeded random source and a hand-moved clock, sends moves as JSON
 * and reads per-seat views. Every test checks refused moves by their exact error text and checks
 * the state after an accepted move, where a null result from Move means accepted. The seeds fix
 * the deal of roles and dice, so assertions about who holds what depend on them.
 */
using Sydatia.Core;
using Sydatia.Core.Croc;
using Sydatia.Core.Liar;
using Sydatia.Core.Mafia;

namespace Sydatia.Tests.Core;

// Компанейские игры: мафия, крокодил, кости лжеца.
public class PartyGameTests
{
    [Fact]
    public void MafiaPicksAVictimAtNightSparesItsOwnAndAnnouncesATiedRevote()
    {
        // With six players and seed 3 the deal gives exactly two mafia, which the assertion below
        // confirms; the role checks that follow rely on that deal.
        var t = new Table("mafia", 6, seed: 3);
        var g = (MafiaGame)t.Game;
        var mafia = Enumerable.Range(0, 6).Where(i => MafiaGame.IsMafia(g.Roles[i])).ToArray();
        var town = Enumerable.Range(0, 6).First(i => !MafiaGame.IsMafia(g.Roles[i]));
        Assert.Equal(2, mafia.Length);
        // A mafia member cannot pick a fellow member at night, and a day vote is refused at night,
        // so only the Act on a town seat is accepted.
        Assert.Equal("Своих не трогаем", t.Move(mafia[0], new MafiaMove { Kind = MKind.Act, Target = mafia[1] }));
        Assert.Equal("Ночью можно только сделать свой выбор", t.Move(mafia[0], new MafiaMove { Kind = MKind.Vote, Target = town }));
        Assert.Null(t.Move(mafia[0], new MafiaMove { Kind = MKind.Act, Target = town }));
        // The second mafia seat sees its partner's night pick in MafiaVotes and its partner's real
        // role, so mafia share both with each other.
        var view = t.View<MafiaView>(mafia[1]);
        Assert.Equal(MPhase.Night, view.Phase);
        Assert.Equal(town, view.MafiaVotes[mafia[0]]);
        Assert.Equal(g.Roles[mafia[0]], view.Roles[mafia[0]]);   // своих мафия видит

        // Без доктора (третья настройка — «Нет») в партии нет и его роли.
        var info = Games.Find("mafia")!;
        // WithChoice(0, 2, 1) sets the third setting to its second value and leaves the others at
        // 0; that deal has no doctor, while the default deal g does.
        var noDoctor = (MafiaGame)new Table("mafia", 6, info.WithChoice(0, 2, 1)).Game;
        Assert.DoesNotContain(Role.Doctor, noDoctor.Roles);
        Assert.Contains(Role.Doctor, g.Roles);

        // Ночь без выбора, голоса 3 на 3 и снова 3 на 3: никого не выгнали, и это видно в новостях.
        var tie = new Table("mafia", 6, seed: 3);
        // Moving the clock past NightSeconds lets Tick end the night with no pick made; Tick
        // returns true because the timer changed the game.
        tie.Now = tie.Now.AddSeconds(MafiaGame.NightSeconds + 1);
        Assert.True(tie.Game.Tick());
        // All six seats report Ready, and after that the votes below are accepted.
        for (var i = 0; i < 6; i++) Assert.Null(tie.Move(i, new MafiaMove { Kind = MKind.Ready }));
        // In each round even seats vote for seat 1 and odd seats for seat 0, a 3 to 3 split; after
        // the second tie nobody is removed and the game moves to night 2, as both News and Log
        // show.
        for (var round = 0; round < 2; round++)
            for (var i = 0; i < 6; i++) Assert.Null(tie.Move(i, new MafiaMove { Kind = MKind.Vote, Target = i % 2 == 0 ? 1 : 0 }));
        var night = tie.View<MafiaView>(0);
        Assert.Equal((MPhase.Night, 2, "Опять ничья — никого не выгнали"), (night.Phase, night.Day, night.News));
        Assert.Equal("Опять ничья — никого не выгнали. Ночь 2", tie.Game.Log);
    }

    [Fact]
    public void CrocodileDrawerChoosesAWordAndAGuessScores()
    {
        var info = Games.Find("croc")!;
        // WithChoice(0, 0, 1) picks the second value of the first setting, two rounds, so three
        // players give six turns.
        var t = new Table("croc", 3, info.WithChoice(0, 0, 1));   // два круга
        var g = (CrocGame)t.Game;
        Assert.Equal(6, g.Turns);
        int drawer = g.Drawer, guesser = (drawer + 1) % 3;
        // Only the drawer may choose from the offered words; the guesser's Choose is refused.
        Assert.Equal("Слово выбирает ведущий", t.Move(guesser, new CrocMove { Kind = CKind.Choose, Index = 0 }));
        Assert.Null(t.Move(drawer, new CrocMove { Kind = CKind.Choose, Index = 1 }));
        // The drawer's view exposes the chosen word, which must equal entry 1 of Choices.
        var word = t.View<CrocView>(drawer).Word;
        Assert.Equal(word, g.Choices[1]);
        // The drawer may not send the word itself as a guess.
        Assert.Equal("Слово называть нельзя!", t.Move(drawer, new CrocMove { Kind = CKind.Guess, Text = word }));
        // The guess is accepted with surrounding spaces and in upper case, so the match trims and
        // ignores case.
        Assert.Null(t.Move(guesser, new CrocMove { Kind = CKind.Guess, Text = " " + word.ToUpperInvariant() + " " }));
        var view = t.View<CrocView>(guesser);
        Assert.True(view.Scores[guesser] > 0);
        // The drawer earns half the guesser's points, by integer division, and the drawer role
        // passes to the next seat.
        Assert.Equal(view.Scores[guesser] / 2, view.Scores[drawer]);
        Assert.Equal((drawer + 1) % 3, view.Drawer);             // угадали — рисует следующий
    }

    // Ставка растёт; «Не верю» считает единицы джокерами, кубик теряет тот, кто ошибся.
    [Fact]
    public void LiarBidsRiseAndTheChallengeCostsTheWrongSideADie()
    {
        var t = new Table("liar", 2, seed: 6);
        var g = (LiarGame)t.Game;
        int bidder = g.Turn, caller = 1 - bidder;
        // A bid on face 1 is refused because ones are jokers; bids only name faces 2 to 6.
        Assert.Equal("Ставят на грани 2–6, единицы — джокеры", t.Move(bidder, new LiarMove { Kind = LKind.Bid, Count = 1, Face = 1 }));
        // The non-bidding seat cannot bid out of turn; the error names whose turn it is.
        Assert.Equal("Ставит " + g.Names[bidder], t.Move(caller, new LiarMove { Kind = LKind.Bid, Count = 1, Face = 2 }));
        // Three fours is accepted and the turn passes to the caller, as the view below confirms.
        Assert.Null(t.Move(bidder, new LiarMove { Kind = LKind.Bid, Count = 3, Face = 4 }));
        var view = t.View<LiarView>(caller);
        Assert.Equal((3, 4, bidder, caller), (view.BidCount, view.BidFace, view.Bidder, view.Turn));
        // Three threes is not higher than three fours: with the same count only a higher face
        // raises the bid.
        Assert.Equal("Ставка должна быть выше: больше кубиков или та же цифра, но грань старше",
            t.Move(caller, new LiarMove { Kind = LKind.Bid, Count = 3, Face = 3 }));

        // Counted before the challenge, over every cup, with fours and jokers both counting toward
        // the bid of fours.
        var actual = g.Dice.Sum(d => d.Count(x => x is 4 or 1));
        Assert.Null(t.Move(caller, new LiarMove { Kind = LKind.Liar }));
        var reveal = t.View<LiarView>(caller);
        Assert.Equal(actual, reveal.Actual);
        // The bid of three stands when at least three such dice exist, so the caller loses;
        // otherwise the bidder loses.
        var loser = actual >= 3 ? caller : bidder;
        Assert.Equal(loser, reveal.RoundLoser);
        // The loser drops from Start to Start minus 1 dice, and the winner keeps Start.
        Assert.Equal(LiarGame.Start - 1, reveal.Counts[loser]);
        Assert.Equal(LiarGame.Start, reveal.Counts[1 - loser]);
        // Вскрытие показывает все кубики, что были под стаканами, и проигранный тоже.
        var all = reveal.All!;
        Assert.Equal(actual, all.Sum(d => d.Count(x => x is 4 or 1)));
        Assert.All(all, d => Assert.Equal(LiarGame.Start, d.Count));
    }
}
