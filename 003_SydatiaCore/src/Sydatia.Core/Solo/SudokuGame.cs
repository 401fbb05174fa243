/*
 * Runs a single-player Sudoku: Full fills a random valid grid by backtracking, and Carve clears
 * cells in random order as long as Solutions still finds exactly one completion. Option 0 seeds
 * the random source from today's date through DayOr, while the other options use the generator
 * passed in. Apply handles surrender, a check that flags wrong digits, up to three hints, pencil
 * notes and digit entries. Put writes a digit and clears it from the notes of its peers, and Done
 * finishes the game once the grid equals the solution.
 */
namespace Sydatia.Core.Solo;

public sealed class SudokuGame : SoloGame<SudokuMove>
{
    public static readonly string[] Options = ["Судоку дня", "Лёгкое", "Среднее", "Сложное"];
    /// <summary>
    /// The target number of givens for each option; Carve keeps more when no further cell can be
    /// cleared without losing uniqueness.
    /// </summary>
    private static readonly int[] Clues = [30, 40, 32, 25];

    /// <summary>
    /// Each cell has 20 peers: 8 in its row, 8 in its column and 4 more in its box.
    /// </summary>
    private static readonly int[][] PeerTable = [.. Enumerable.Range(0, 81).Select(c => Peers(c).ToArray())];

    public const int MaxHints = 3;
    private int hints;
    private readonly string level;
    public int[] Cells { get; }
    public bool[] Given { get; }
    /// <summary>
    /// Bit d is set when digit d is noted, so notes 3 and 5 give 8 + 32 = 40.
    /// </summary>
    public int[] Notes { get; } = new int[81];
    public int[] Solution { get; }
    /// <summary>
    /// The cells flagged by the last check; any digit placed through Put clears them.
    /// </summary>
    private int[] wrong = [];

    public SudokuGame(string[] names, Random rng, int option)
        : this(names, DayOr(option, rng), option) { }

    private SudokuGame(string[] names, (Random rng, string day) d, int option) : base(names, d.day)
    {
        // The daily puzzle shows the medium label while carving down to 30 givens.
        level = option == 0 ? "среднее" : Options[option].ToLowerInvariant();
        Solution = Full(d.rng);
        Cells = Carve(Solution, Clues[option], d.rng);
        Given = [.. Cells.Select(c => c != 0)];
    }

    public SudokuGame(int[] puzzle, int[] solution) : base(["T"])
    {
        level = "тест";
        Solution = solution;
        Cells = (int[])puzzle.Clone();
        Given = [.. Cells.Select(c => c != 0)];
    }

    public static IEnumerable<int> Peers(int c)
    {
        // br and bc are the top-left row and column of the cell's box: for cell 40, at row 4 and
        // column 4, the box starts at 3, 3.
        int r = c / 9, col = c % 9, br = r / 3 * 3, bc = col / 3 * 3;
        for (int i = 0; i < 81; i++)
            if (i != c && (i / 9 == r || i % 9 == col || (i / 9 / 3 * 3 == br && i % 9 / 3 * 3 == bc))) yield return i;
    }

    private static bool Fits(int[] g, int c, int d) => PeerTable[c].All(p => g[p] != d);

    public static int Solutions(int[] puzzle, int limit = 2)
    {
        int[] g = (int[])puzzle.Clone();
        int count = 0;
        Go();
        return count;
        void Go()
        {
            // The search stops once limit completions are found, so a limit of 2 is enough to tell
            // a unique puzzle from an ambiguous one.
            if (count >= limit) return;
            // MRV: клетка с наименьшим числом вариантов; ноль вариантов — тупик
            int best = -1, bestCount = 10;
            for (int c = 0; c < 81; c++)
                if (g[c] == 0)
                {
                    int n = 0;
                    for (int d = 1; d <= 9; d++)
                        if (Fits(g, c, d)) n++;
                    if (n < bestCount) { bestCount = n; best = c; if (n == 0) return; }
                }
            // When no empty cell is left, the grid is complete and counts as one solution.
            if (best < 0) { count++; return; }
            // Each digit that fits is tried and then undone, so g is back in its earlier state for
            // the next candidate.
            for (int d = 1; d <= 9 && count < limit; d++)
                if (Fits(g, best, d)) { g[best] = d; Go(); g[best] = 0; }
        }
    }

    private static int[] Full(Random rng)
    {
        int[] g = new int[81];
        bool Shuffled(int c)
        {
            if (c == 81) return true;
            // Digits are tried in random order; if every candidate fails, the cell is reset to 0
            // and the caller moves on to its own next digit.
            foreach (int d in Enumerable.Range(1, 9).OrderBy(_ => rng.Next()))
                if (Fits(g, c, d)) { g[c] = d; if (Shuffled(c + 1)) return true; }
            g[c] = 0;
            return false;
        }
        Shuffled(0);
        return g;
    }

    private static int[] Carve(int[] full, int clues, Random rng)
    {
        int[] g = (int[])full.Clone();
        int left = 81;
        foreach (int c in Enumerable.Range(0, 81).OrderBy(_ => rng.Next()))
        {
            if (left <= clues) break;
            int keep = g[c]; g[c] = 0;
            // A removal is kept only if the puzzle still has exactly one solution.
            if (Solutions(g, 2) == 1) left--; else g[c] = keep;
        }
        return g;
    }

    protected override string? Apply(int seat, SudokuMove m)
    {
        switch (m.Kind)
        {
            case "give":
                Log = "Сдался";
                Array.Copy(Solution, Cells, 81);
                Finish(false, "Решение показано");
                return null;
            case "check":
                // Only filled cells are checked, and a check counts as a move.
                wrong = [.. Enumerable.Range(0, 81).Where(c => Cells[c] != 0 && Cells[c] != Solution[c])];
                Count();
                Log = wrong.Length == 0 ? "Ошибок нет" : $"Ошибок: {wrong.Length}";
                return null;
            case "hint":
                if (hints >= MaxHints) return "Подсказки кончились";
                // Empty cells count too, so a hint can fill a blank cell or replace a wrong digit.
                var wrongCells = Enumerable.Range(0, 81).Where(c => Cells[c] != Solution[c]).ToList();
                if (wrongCells.Count == 0) return "Подсказывать нечего";
                // The requested cell is used if it needs help; otherwise the cell with the most
                // filled peers is chosen, the first one on a tie.
                int pick = wrongCells.Contains(m.Cell)
                    ? m.Cell
                    : wrongCells.OrderByDescending(c => PeerTable[c].Count(p => Cells[p] != 0)).First();
                hints++;
                Put(pick, Solution[pick]);
                Helped = true;
                Log = $"Подсказка: {Solution[pick]}";
                return Done();
        }
        if (m.Cell is < 0 or >= 81) return "Нет такой клетки";
        // Given cells refuse every change, notes included.
        if (Given[m.Cell]) return "Эта цифра дана в условии";
        if (m.Digit is < 0 or > 9) return "Цифры от 1 до 9";
        if (m.Note)
        {
            if (m.Digit == 0) Notes[m.Cell] = 0;
            else
            {
                if (Cells[m.Cell] != 0) return "Клетка уже заполнена";
                // Toggles the note bit for the digit; only empty cells take notes.
                Notes[m.Cell] ^= 1 << m.Digit;
            }
            Count();
            return null;
        }
        // Entering the digit a cell already holds changes nothing and is not counted.
        if (Cells[m.Cell] == m.Digit) return null;
        Put(m.Cell, m.Digit);
        return Done();
    }

    private void Put(int c, int d)
    {
        Cells[c] = d;
        Notes[c] = 0;
        // Placing d removes d from the notes of every peer, since no peer can hold it.
        if (d != 0) foreach (int p in PeerTable[c]) Notes[p] &= ~(1 << d);
        wrong = [];
        Count();
    }

    private string? Done()
    {
        if (Cells.SequenceEqual(Solution))
        {
            Log = "Решено!";
            Finish(true, "Судоку решено");
        }
        return null;
    }

    public override SudokuMove Bot(int seat, Random rng)
    {
        var todo = Enumerable.Range(0, 81).Where(c => Cells[c] != Solution[c]).ToList();
        if (todo.Count == 0) return new() { Kind = "give" };
        int c = todo[rng.Next(todo.Count)];
        // Nine times in ten the bot enters the right digit; otherwise it enters Solution[c] % 9 +
        // 1, the next digit, with 9 wrapping to 1.
        return rng.Next(10) != 0 ? new() { Cell = c, Digit = Solution[c] } : new() { Cell = c, Digit = Solution[c] % 9 + 1 };
    }

    public override object View(int me) => Fill(new SudokuView
    {
        Cells = Cells, Given = Given, Notes = Notes, Wrong = wrong,
        HintsLeft = MaxHints - hints, Level = level,
    });
}
