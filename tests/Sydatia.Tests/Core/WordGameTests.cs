/*
 * Tests for Bukvoed, Word of the Day, anagrams and chess puzzles, played through the test Table.
 * Each test checks refusals by their exact text, then an accepted move and its effect on score or
 * board, and Bukvoed is then played out by bots. The anagram test moves the table clock to reach
 * the time limit.
 */
using Sydatia.Core.Boards;
using Sydatia.Core.Bukvoed;
using Sydatia.Core.Solo;

namespace Sydatia.Tests.Core;

// Игры на словаре и задачнике: Буквоед, Слово дня, Анаграммы, Шахматная задача.
public class WordGameTests
{
    [Fact]
    public void BukvoedPlacesAWordThroughTheCentreAndRefusesALetterNotInTheRack()
    {
        var t = new Table("bukvoed", 2, seed: 3);
        var g = (BukvoedGame)t.Game;
        var me = g.Turn;
        // The first letter of the tile set missing from the current rack; placing it on the centre
        // cell, 7 * 15 + 7, is refused, with the letter shown in upper case.
        var missing = BukvoedGame.Letters.First(l => !g.Racks[me].Contains(l));
        Assert.Equal($"У тебя нет буквы {char.ToUpperInvariant(missing)}", t.Move(me, new BukvoedMove
        {
            Kind = BKind.Place, Tiles = [new PlacedTile { Cell = 7 * 15 + 7, Letter = missing }]
        }));
        // The other player cannot pass out of turn.
        Assert.Equal($"Ходит {g.Names[me]}", t.Move(1 - me, new BukvoedMove { Kind = BKind.Pass }));

        // The bot's chosen move is sent through Move, so it must be a legal placement.
        var word = g.Bot(me, new Random(1))!;
        Assert.Equal(BKind.Place, word.Kind);
        Assert.Null(t.Move(me, word));
        var view = t.View<BukvoedView>(me);
        // Every placed letter now stands in its cell, the mover scores and the turn passes.
        Assert.All(word.Tiles, tile => Assert.Equal(tile.Letter, view.Cells[tile.Cell]));
        Assert.True(view.Scores[me] > 0);
        Assert.Equal(1 - me, view.Turn);

        // After the bots play out the game, the board holds more than 20 letters.
        t.PlayOut();   // боты доигрывают, выкладывая слова
        Assert.True(g.Finished);
        Assert.True(g.Cells.Count(c => c != ' ') > 20);
    }

    [Fact]
    public void WordOfTheDayMarksADictionaryWordAndRefusesANonWord()
    {
        var t = new Table("wordday", 1);
        var answer = ((WordDayGame)t.Game).Answer;
        // A string missing from the dictionary is refused before its length is checked against
        // five.
        Assert.Equal("Такого существительного нет в словаре", t.Move(0, new WordMove { Word = "ывапр" }));
        Assert.Equal("Нужно слово из 5 букв", t.Move(0, new WordMove { Word = "кот" }));

        var guess = WordDayGame.Answers.First(a => a != answer);
        // An upper-case guess is accepted, and the view stores it in lower case.
        Assert.Null(t.Move(0, new WordMove { Word = guess.ToUpperInvariant() }));
        var view = t.View<WordDayView>();
        Assert.Equal([guess], view.Guesses);
        Assert.Equal(WordDayGame.Mark(guess, answer), view.Marks[0]);
        // Sending the same word again is refused even though the first send was upper case.
        Assert.Equal("Это слово уже было", t.Move(0, new WordMove { Word = guess }));
        // Лишняя повторная буква помечается не больше раз, чем она есть в ответе.
        Assert.Equal([1, 0, 2, 0, 2], WordDayGame.Mark("сосна", "касса"));

        Assert.Null(t.Move(0, new WordMove { Word = answer }));
        Assert.True(t.View<WordDayView>().Won);
        // Winning on the second try scores Tries minus 1.
        Assert.Equal(WordDayGame.Tries - 1, t.View<WordDayView>().Score);
    }

    [Fact]
    public void AnagramStartsOnBothOptionsAndScoresAFoundWord()
    {
        foreach (var option in new[] { 0, 1 })
        {
            var started = DateTime.UtcNow;
            var t = new Table("anagram", 1, option);
            // Creating the game, for either option, must take under two seconds.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2));
            var g = (AnagramGame)t.Game;
            // At least twelve findable words, with the last one used as a valid find.
            Assert.True(g.All.Count >= 12);
            var word = g.All[^1];
            Assert.Null(t.Move(0, new WordMove { Word = word }));
            // The score equals that word's Points.
            Assert.Equal(AnagramGame.Points(word), t.View<AnagramView>().Score);
            Assert.Equal("Это слово уже есть", t.Move(0, new WordMove { Word = word }));
            // A dictionary word of three or more letters that does not fit the given letters is
            // refused.
            var notFromLetters = BukvoedGame.Words.First(w => w.Length >= 3 && !AnagramGame.Fits(w, g.Letters));
            Assert.Equal("Из этих букв так не сложить", t.Move(0, new WordMove { Word = notFromLetters }));
            // Через две минуты время выходит.
            t.Now = t.Now.AddSeconds(AnagramGame.Seconds + 1);
            // Past the Seconds limit Tick reports a change and ends the game.
            Assert.True(g.Tick());
            Assert.True(g.Finished);
        }
    }

    [Fact]
    public void ChessPuzzleIsSolvedByItsKeyMovesAndRefusesAWrongOne()
    {
        foreach (var option in new[] { 1, 2 })
        {
            // Option 1 is a mate in one and option 2 a mate in two.
            var t = new Table("puzzle", 1, option);
            var g = (ChessPuzzleGame)t.Game;
            Assert.Equal(option, g.MateIn);
            // Keys gives the moves that still mate within the moves left; any other legal move is
            // refused with a message that depends on the option.
            var keys = ChessPuzzleGame.Keys(g.Pos, g.Left);
            var wrong = g.Pos.Legal().First(m => !keys.Any(k => k.From == m.From && k.To == m.To));
            Assert.Equal(option == 1 ? "Это не мат — ищи дальше" : "Не то — так мат в 2 хода не поставить",
                t.Move(0, new BoardMove { From = wrong.From, To = wrong.To }));
            // A move onto its own square is refused as illegal.
            Assert.Equal("Так ходить нельзя", t.Move(0, new BoardMove { From = wrong.From, To = wrong.From }));
            // Playing the first key move each time finishes the puzzle, taking exactly MateIn
            // moves and leaving no legal moves.
            while (!g.Finished)
            {
                var key = ChessPuzzleGame.Keys(g.Pos, g.Left)[0];
                Assert.Null(t.Move(0, new BoardMove { From = key.From, To = key.To, Promo = key.Promo }));
            }
            var view = t.View<PuzzleView>();
            Assert.True(view.Won);
            Assert.Equal(option, view.Moves);
            Assert.Empty(view.Legal);
        }
    }
}
