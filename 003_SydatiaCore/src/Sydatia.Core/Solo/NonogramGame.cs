/*
 * Runs a single-player nonogram: a picture of filled cells is generated or supplied, its row and
 * column run lengths become the clues, and the player marks cells until the filled ones match the
 * picture. The random constructor keeps drawing smoothed noise pictures until Solvable fills the
 * whole grid without guessing, by applying Deduce to every row and column over and over. Apply
 * checks and records each mark, counts it as a move and finishes the game on a match. Bot fixes a
 * random mismatched cell, and View reveals the picture only once the game is finished.
 */
using System.Linq;

namespace Sydatia.Core.Solo;

/// <summary>
/// Cell defaults to -1, so a move with no cell set fails the range check in Apply; Mark is 0, 1 or
/// 2 as in Cells, and Give surrenders whatever the other fields hold.
/// </summary>
public sealed class NonoMove
{ public int Cell { get; set; } = -1; public int Mark { get; set; } public bool Give { get; set; } }
public sealed class NonoView : SoloView
{
    public int W { get; set; }
    public int H { get; set; }
    public int[][] Rows { get; set; } = [];
    public int[][] Cols { get; set; } = [];
    public int[] Cells { get; set; } = [];
    public bool[]? Picture { get; set; }
}

/// <summary>Японские кроссворды. 0..2 пуст / закрашена / крестик.</summary>
public sealed class NonogramGame : SoloGame<NonoMove>
{
    /// <summary>
    /// Option 0 gives a 10×10 grid; any other option gives 15×15.
    /// </summary>
    public static readonly string[] Options = ["10×10", "15×15"];
    public readonly int W, H;
    public bool[] Picture { get; }
    /// <summary>
    /// Player marks in row-major order, index y * W + x; only the value 1 counts as filled when
    /// compared with Picture.
    /// </summary>
    public int[] Cells { get; }
    /// <summary>
    /// Rows[y] lists the run lengths of row y from left to right, and Cols[x] those of column x
    /// from top to bottom; a blank line has an empty array.
    /// </summary>
    public int[][] Rows { get; }
    public int[][] Cols { get; }

    public NonogramGame(string[] names, Random rng, int option)
        : base(names, null)
    {
        W = H = option == 0 ? 10 : 15;
        // Перебираем картинки, пока построчная логика не разгадает их до конца.
        do Picture = Blob(W, H, rng); while (!Solvable(W, H, Clues(Picture, W, H, true), Clues(Picture, W, H, false)));
        // The clues are computed again here for the accepted picture, because the ones passed to
        // Solvable are not kept.
        Rows = Clues(Picture, W, H, true);
        Cols = Clues(Picture, W, H, false);
        Cells = new int[W * H];
    }

    /// <summary>Своя картинка: числа вычисляются по ней.</summary>
    public NonogramGame(int w, int h, bool[] picture) : base(["T"], null)
    {
        W = w; H = h; Picture = picture;
        Rows = Clues(picture, w, h, true);
        Cols = Clues(picture, w, h, false);
        Cells = new int[w * h];
    }

    /// <summary>Случайный «кусок чего-то»: шум, сглаженный дважды.</summary>
    static bool[] Blob(int w, int h, Random rng)
    {
        // Before smoothing, each cell is filled with probability 0.55.
        var b = Enumerable.Range(0, w * h).Select(_ => rng.NextDouble() < 0.55).ToArray();
        for (var pass = 0; pass < 2; pass++)
        {
            var c = new bool[w * h];
            for (var y = 0; y < h; y++) for (var x = 0; x < w; x++)
            {
                var n = 0;
                // Neighbours outside the grid count as empty, so a corner sees at most 4 cells and
                // always ends empty, while an edge cell needs 5 of its 6.
                for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
                    if (x + dx >= 0 && x + dx < w && y + dy >= 0 && y + dy < h && b[(y + dy) * w + x + dx]) n++;
                c[y * w + x] = n >= 5;  // 5 из 9: закрашено большинство соседства
            }
            // Each pass reads only the previous pass, which is why it builds a fresh array c
            // instead of updating b in place.
            b = c;
        }
        return b;
    }

    public static int[] Line(IEnumerable<bool> cells)
    {
        var l = new List<int>();
        var n = 0;
        // The appended false closes a run that reaches the end of the line: true, true, false,
        // true gives [2, 1].
        foreach (var c in cells.Append(false))
        {
            if (c) n++;
            else if (n > 0) { l.Add(n); n = 0; }
        }
        return [.. l];
    }

    public static int[][] Clues(bool[] p, int w, int h, bool rows) => rows
        ? Enumerable.Range(0, h).Select(y => Line(Enumerable.Range(0, w).Select(x => p[y * w + x]))).ToArray()
        : Enumerable.Range(0, w).Select(x => Line(Enumerable.Range(0, h).Select(y => p[y * w + x]))).ToArray();

    /// <summary>Решается ли картинка построчной логикой до конца, без перебора.</summary>
    public static bool Solvable(int w, int h, int[][] rows, int[][] cols)
    {
        // The grid uses -1 for unknown, 0 for empty and 1 for filled; Deduce writes into it in
        // place, so later lines in the same sweep already use what earlier lines found.
        var g = new int[w * h];
        Array.Fill(g, -1);
        var changed = true;
        // Sweeps repeat until a full pass over rows and columns fixes no new cell; a contradiction
        // ends the check at once with false.
        while (changed)
        {
            changed = false;
            for (var y = 0; y < h; y++)
            {
                var a = Enumerable.Range(0, w).Select(x => y * w + x).ToArray();
                if (Deduce(g, a, rows[y]) is not { } d) return false;
                changed |= d;
            }
            for (var x = 0; x < w; x++)
            {
                var a = Enumerable.Range(0, h).Select(y => y * w + x).ToArray();
                if (Deduce(g, a, cols[x]) is not { } d) return false;
                changed |= d;
            }
        }
        // If the sweeps stall with unknown cells left, line logic alone cannot finish the picture
        // and it is rejected.
        return !g.Contains(-1);
    }

    /// <summary>Общее у всех раскладок линии: то, в чём все они сходятся.
    /// null – ни одной раскладки (противоречие).</summary>
    static bool? Deduce(int[] g, int[] idx, int[] clue)
    {
        var known = idx.Select(i => g[i]).ToArray();  // -1 неизвестно, 0 пусто, 1 закрашена
        var n = idx.Length;
        int[]? always = null;
        var cur = new int[n];
        // Rec places the block numbered block at some start no earlier than from and writes the
        // trial line into cur; once every block is placed, it merges cur into always, where a cell
        // that differs between placements becomes 2.
        void Rec(int block, int from)
        {
            if (block == clue.Length)
            {
                // The cells left over must all be empty, so a cell known to be filled here rules
                // out this placement.
                for (var x = from; x < n; x++) if (known[x] == 1) return;
                for (var x = from; x < n; x++) cur[x] = 0;
                if (always is null) always = (int[])cur.Clone();
                else for (var x = 0; x < n; x++) if (always[x] != cur[x]) always[x] = 2;
                return;
            }
            var len = clue[block];
            // rest is the least room the later blocks need, their lengths plus one gap each: for
            // clue [2, 1] on 5 cells the first block gets rest 2 and may start at 0 or 1.
            var rest = clue.Skip(block + 1).Sum() + clue.Length - block - 1;
            for (var start = from; start + len + rest <= n; start++)
            {
                if (start > from && known[start - 1] == 1) break;  // закрашенную клетку левее блока уже не покрыть
                var fits = true;
                for (var x = start; x < start + len && fits; x++) if (known[x] == 0) fits = false;
                // The cell right after the block must be able to stay empty as a separator.
                if (fits && start + len < n && known[start + len] == 1) fits = false;
                if (!fits) continue;
                for (var x = from; x < start; x++) cur[x] = 0;
                for (var x = start; x < start + len; x++) cur[x] = 1;
                if (start + len < n) cur[start + len] = 0;
                // The next block starts at least one cell past this block's separator; Math.Min
                // holds from at n when the block ends at the edge of the line.
                Rec(block + 1, Math.Min(n, start + len + 1));
            }
        }
        Rec(0, 0);
        // No placement fits the known cells, so the clues contradict them.
        if (always is null) return null;
        var progress = false;
        // Only unknown cells on which every placement agreed are fixed; progress tells Solvable
        // whether another sweep is needed.
        for (var x = 0; x < n; x++) if (known[x] == -1 && always[x] != 2)
        {
            g[idx[x]] = always[x];
            progress = true;
        }
        return progress;
    }

    protected override string? Apply(int seat, NonoMove m)
    {
        if (m.Give)
        {
            Log = "Сдался";
            Finish(false, "Картинка показана");
            return null;
        }
        // The checks run before any change, so an invalid move returns its message and leaves
        // Cells and the move count as they were.
        if (m.Cell < 0 || m.Cell >= Cells.Length) return "Нет такой клетки";
        if (m.Mark is < 0 or > 2) return "Непонятная отметка";
        // Repeating the mark a cell already has is accepted silently and is not counted as a move.
        if (Cells[m.Cell] == m.Mark) return null;
        Cells[m.Cell] = m.Mark;
        Count();
        // Crosses and empty cells both count as not filled, so the game is won as soon as the
        // filled cells match the picture exactly.
        var solved = Enumerable.Range(0, Cells.Length).All(i => (Cells[i] == 1) == Picture[i]);
        if (solved)
        {
            Log = "Картинка собрана!";
            Finish(true, "Картинка собрана");
        }
        return null;
    }

    public override NonoMove Bot(int seat, Random rng)
    {
        var todo = Enumerable.Range(0, Cells.Length).Where(i => (Cells[i] == 1) != Picture[i]).ToList();
        // When no cell differs from the picture, the bot surrenders.
        if (todo.Count == 0) return new NonoMove { Give = true };
        var i = todo[rng.Next(todo.Count)];
        // Cells that should be filled get 1; the others get 0 or 2 at random, and both read as not
        // filled.
        return new NonoMove { Cell = i, Mark = Picture[i] ? 1 : rng.Next(2) * 2 };
    }

    public override object View(int me) => Fill(new NonoView
    {
        W = W, H = H, Rows = Rows, Cols = Cols, Cells = Cells,
        Picture = Finished ? Picture : null,  // картинку раньше смотреть нечестно
    });
}
