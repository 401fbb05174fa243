/*
 * Tests for minesweeper, Klondike, FreeCell, Spider, sudoku and nonograms, played through the test
 * Table with option numbers choosing size or variant. Some tests build a small game directly with
 * a fixed layout and send moves through Table.Send, so a rule can be checked on a known position.
 * In the mines view a closed cell reads -1, a flagged cell -2, an opened cell its count and a
 * revealed mine 10.
 */
using Sydatia.Core;
using Sydatia.Core.Solo;

namespace Sydatia.Tests.Core;

// Игры на одного: сапёр, пасьянсы, судоку, японский кроссворд.
public class SoloGameTests
{
    [Fact]
    public void MinesFirstClickIsSafeAndAFlagBlocksTheCell()
    {
        var t = new Table("mines", 1);
        // The first opening is never a mine, so cell 40 shows a count of zero or more and the game
        // goes on.
        Assert.Null(t.Move(0, new MinesMove { Cell = 40 }));
        var view = t.View<MinesView>();
        Assert.True(view.Cells[40] >= 0);
        Assert.False(t.Game.Finished);
        // The first cell still closed after the opening, used for the flag checks.
        var closed = Array.IndexOf(view.Cells, -1);
        Assert.Null(t.Move(0, new MinesMove { Cell = closed, Flag = true }));
        Assert.Equal(-2, t.View<MinesView>().Cells[closed]);
        // A flagged cell cannot be opened until the flag is removed.
        Assert.Equal("Здесь флажок — сначала сними его", t.Move(0, new MinesMove { Cell = closed }));
        // Cell 81 lies past the default board and is refused.
        Assert.Equal("Нет такой клетки", t.Move(0, new MinesMove { Cell = 81 }));
        // Option 1 is the larger board, 16 wide with 40 mines.
        Assert.Equal((16, 40), (new Table("mines", 1, 1).View<MinesView>().W, new Table("mines", 1, 1).View<MinesView>().Mines));
    }

    // Открыл все пустые клетки — победа, мины под флажками; открыл мину — проигрыш.
    [Fact]
    public void MinesWinsWhenEverySafeCellIsOpenAndLosesOnAMine()
    {
        // A 3 by 3 board with one mine at cell 0; cell 8 has no mine next to it, so opening it
        // spreads through 5, 7, 2, 3, 6, 1 and 4, opening all eight safe cells, and the win flags
        // the mine.
        var won = new MinesGame(3, 3, [0]);
        Assert.Null(Table.Send(won, 0, new MinesMove { Cell = 8 }));   // пустая область открывается сразу
        Assert.True(won.Finished);
        Assert.Equal(Outcome.Win, won.OutcomeOf(0));
        Assert.True(won.Flagged[0]);

        var lost = new MinesGame(3, 3, [0]);
        Assert.Null(Table.Send(lost, 0, new MinesMove { Cell = 0 }));
        Assert.Equal(Outcome.Lose, lost.OutcomeOf(0));
        // Opening the mine ends the game as a loss and shows it as 10.
        Assert.Equal(10, ((MinesView)lost.View(0)).Cells[0]);
    }

    [Fact]
    public void KlondikeDrawsOneOrThreeAndUndoesTheDraw()
    {
        // Option 0 draws one card to the waste, option 1 draws three.
        foreach (var (option, drawn) in new[] { (0, 1), (1, 3) })
        {
            var t = new Table("klondike", 1, option);
            // At the start there is nothing to undo.
            Assert.Equal("Отменять нечего", t.Move(0, new SolMove { Kind = "undo" }));
            var stock = t.View<SolView>().Stock;
            Assert.Null(t.Move(0, new SolMove { Kind = "draw" }));
            var view = t.View<SolView>();
            // Pile 1 is the waste and holds exactly the drawn cards.
            Assert.Equal(drawn, view.Piles[1].Count);
            Assert.True(view.CanUndo);
            Assert.Null(t.Move(0, new SolMove { Kind = "undo" }));
            // Undo puts the draw back, leaving the waste empty.
            Assert.Empty(t.View<SolView>().Piles[1]);
            // Taking from the empty waste is refused.
            Assert.Equal("Отсюда не взять", t.Move(0, new SolMove { From = 1, Index = 0 }));
        }
    }

    [Fact]
    public void FreeCellMovesACardToAFreeCell()
    {
        var t = new Table("freecell", 1);
        var g = (FreeCellGame)t.Game;
        // Index 0 asks for the whole first tableau column at once, which cannot go into free cell
        // 0.
        var tab = g.Of("tab").First();
        var top = g.Piles[tab][^1];
        Assert.Equal("Эти карты вместе не взять", t.Move(0, new SolMove { From = tab, Index = 0, To = 0 }));
        // The top card alone moves into free cell 0, which then holds just that card.
        Assert.Null(t.Move(0, new SolMove { From = tab, Index = g.Piles[tab].Count - 1, To = 0 }));
        var view = t.View<SolView>();
        Assert.Equal(top, Assert.Single(view.Piles[0]));
        // A second card cannot go into the occupied free cell.
        Assert.Equal("Сюда нельзя", t.Move(0, new SolMove { From = tab, Index = g.Piles[tab].Count - 1, To = 0 }));
    }

    [Fact]
    public void SpiderDealsARowToEveryColumnAndOneSuitIsAllSpades()
    {
        var t = new Table("spider", 1);
        // Resetting an untouched deal is refused.
        Assert.Equal("Это и так начало раздачи", t.Move(0, new SolMove { Kind = "reset" }));
        var before = t.View<SolView>();
        // Option 0 is one suit, so every card, with empty slots counted as 0, has suit 0.
        Assert.All(before.Piles.SelectMany(p => p), c => Assert.Equal(0, c?.Suit ?? 0));
        // A draw deals one card onto each of the ten columns and takes ten from the stock.
        Assert.Null(t.Move(0, new SolMove { Kind = "draw" }));
        var after = t.View<SolView>();
        Assert.Equal(before.Stock - 10, after.Stock);
        Assert.All(Enumerable.Range(0, 10), i => Assert.Equal(before.Piles[i].Count + 1, after.Piles[i].Count));
        // Option 2 deals all four suits.
        var four = (SpiderGame)new Table("spider", 1, 2).Game;
        Assert.Equal(4, four.Piles.SelectMany(p => p).Select(c => c.Suit).Distinct().Count());
    }

    // Цифра ставится в пустую клетку, данную менять нельзя; заполнил верно — решено.
    [Fact]
    public void SudokuTakesDigitsAndIsSolvedWhenTheGridMatches()
    {
        var t = new Table("sudoku", 1, 1);
        var g = (SudokuGame)t.Game;
        // Option 1 gives more digits in the puzzle than option 3.
        Assert.True(g.Given.Count(x => x) > ((SudokuGame)new Table("sudoku", 1, 3).Game).Given.Count(x => x));
        var given = Array.IndexOf(g.Given, true);
        // A given cell cannot be changed.
        Assert.Equal("Эта цифра дана в условии", t.Move(0, new SudokuMove { Cell = given, Digit = 1 }));
        var empty = Enumerable.Range(0, 81).Where(c => !g.Given[c]).ToList();
        // Solution % 9 + 1 is always a different digit: 9 becomes 1 and 3 becomes 4, so this entry
        // is wrong.
        Assert.Null(t.Move(0, new SudokuMove { Cell = empty[0], Digit = g.Solution[empty[0]] % 9 + 1 }));
        // Check lists the wrong cell, only the one just entered.
        Assert.Null(t.Move(0, new SudokuMove { Kind = "check" }));
        Assert.Equal([empty[0]], t.View<SudokuView>().Wrong);
        // Filling every empty cell from the solution also corrects the wrong entry; the game stays
        // unfinished until the last cell is set.
        foreach (var c in empty)
        {
            Assert.False(t.Game.Finished);
            Assert.Null(t.Move(0, new SudokuMove { Cell = c, Digit = g.Solution[c] }));
        }
        Assert.True(t.View<SudokuView>().Won);
    }

    // Числа считаются по картинке; собрана, когда закрашены ровно её клетки — крестики не мешают.
    [Fact]
    public void NonogramMarksCellsAndIsSolvedByThePicture()
    {
        var t = new Table("nonogram", 1);
        // Mark 1 fills a cell, 2 marks a cross and any other mark is refused.
        Assert.Null(t.Move(0, new NonoMove { Cell = 0, Mark = 1 }));
        Assert.Equal(1, t.View<NonoView>().Cells[0]);
        Assert.Equal("Непонятная отметка", t.Move(0, new NonoMove { Cell = 0, Mark = 3 }));
        // Option 1 is the 15-wide picture.
        Assert.Equal(15, new Table("nonogram", 1, 1).View<NonoView>().W);

        // Line turns a row into run lengths: filled, filled, empty, filled gives [2, 1].
        Assert.Equal([2, 1], NonogramGame.Line([true, true, false, true]));
        // A 2 by 2 diagonal picture has one filled cell in each row.
        var g = new NonogramGame(2, 2, [true, false, false, true]);
        Assert.Equal([[1], [1]], g.Rows);
        Table.Send(g, 0, new NonoMove { Cell = 0, Mark = 1 });
        // A cross on an empty cell neither blocks nor counts; the picture is solved once cells 0
        // and 3 are filled.
        Table.Send(g, 0, new NonoMove { Cell = 1, Mark = 2 });
        Assert.False(g.Finished);
        Table.Send(g, 0, new NonoMove { Cell = 3, Mark = 1 });
        Assert.True(g.Finished);
        Assert.Equal(Outcome.Win, g.OutcomeOf(0));
    }
}
