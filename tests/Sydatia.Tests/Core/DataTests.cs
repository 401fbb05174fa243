using Sydatia.Core.Boards;
using Sydatia.Core.Bukvoed;
using Sydatia.Core.Solo;

namespace Sydatia.Tests.Core;

public class DataTests
{
    // Словарь: строчные буквы из набора фишек, «е» вместо «ё», без повторов, и в нём все ответы «Слова дня».
    [Fact]
    public void DictionaryHoldsEveryAnswerOfTheWordOfTheDay()
    {
        using var s = typeof(BukvoedGame).Assembly.GetManifestResourceStream("Sydatia.Core.Bukvoed.nouns.txt")!;
        // Only '\n' splits lines, so a stray '\r' would fail the letter check below.
        var lines = new StreamReader(s).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Single letters do not count as words.
        Assert.All(lines, w => Assert.True(w.Length > 1 && w.All(BukvoedGame.Letters.Contains), w));
        Assert.Equal(lines.Length, lines.Distinct().Count());
        Assert.All(WordDayGame.Answers, a => Assert.True(BukvoedGame.IsWord(a), a));
    }

    // Каждая задача — мат ровно в заявленное число ходов по движку ChessGame, по одному королю,
    // у стороны, которая не ходит, нет шаха; есть задачи обоих видов и за обе стороны.
    [Fact]
    public void EveryPuzzleIsMateInItsNumberOfMoves()
    {
        Assert.All(ChessPuzzleGame.All, p =>
        {
            var cells = ChessPuzzleGame.Parse(p.Board);
            // Kings are signed by side: one positive, one negative.
            Assert.Equal(1, cells.Count(c => c == ChessGame.K));
            Assert.Equal(1, cells.Count(c => c == -ChessGame.K));
            var g = new ChessGame(cells, p.Turn);
            // The side not to move may not be in check.
            Assert.False(g.InCheck(1 - p.Turn), p.Board);
            Assert.True(ChessPuzzleGame.MateWithin(g, p.MateIn), p.Board);
            // A mate in 2 must not also allow a mate in 1.
            if (p.MateIn == 2) Assert.False(ChessPuzzleGame.MateWithin(g, 1), p.Board);
        });
        // Each mate length has puzzles for both side 0 and side 1.
        foreach (var n in new[] { 1, 2 })
            Assert.Equal([0, 1], ChessPuzzleGame.All.Where(p => p.MateIn == n).Select(p => p.Turn).Distinct().Order());
    }
}
