/*
 * Plays two-seat k-in-a-row on a Width×Height grid. With Gravity off, a move fills the chosen
 * cell; with Gravity on, only the column matters and the piece lands in its lowest empty cell.
 * Apply places the mark and looks for a run of Need through that cell, ending the game with a win,
 * or with a draw once the board is full. The bot ranks candidate cells by run lengths for both
 * marks, and in gravity mode penalises moves that let the foe win just above.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Boards;

public sealed class TttMove { public int Cell { get; set; } }

public sealed class TttGame : Game<TttMove> {
    public int Width { get; }
    public int Height { get; }
    public int Need { get; }
    public bool Gravity { get; }            // «Четыре в ряд»: ход бросает фишку в столбец
    public int[] Cells { get; }
    public int Turn { get; private set; }
    /// <summary>
    /// Seat that plays mark 1 and moves first; a rematch gives it to the other seat.
    /// </summary>
    public int Cross { get; }
    /// <summary>
    /// Each direction is walked both ways, so these four cover rows, columns and both diagonals.
    /// </summary>
    static readonly (int r, int c)[] Dirs = { (0, 1), (1, 0), (1, 1), (1, -1) };
    int last = -1;
    /// <summary>
    /// Cells of the winning run; stays empty until someone wins.
    /// </summary>
    int[] line = Array.Empty<int>();

    public TttGame(string[] names, int width, int height, int need, bool gravity, TttGame? prev = null)
        : base(names) {
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        Width = width; Height = height; Need = need; Gravity = gravity;
        Cells = new int[width * height];
        Cross = prev == null ? 0 : 1 - prev.Cross;
        Turn = Cross;
        Log = Gravity ? "Красные у " + Names[Cross] + ", ходит первым"
            : "Крестики у " + Names[Cross] + ", ходит первым";
        Pause = 600;
    }

    public TttGame(string[] names, int size, TttGame? prev = null)
        : this(names, size, size, size == 3 ? 3 : 5, false, prev) { }

    int Mark(int p) => p == Cross ? 1 : 2;       // на доске крестик=1, нолик=2

    // название фишки для лога — в «четырёх в ряд» красные и жёлтые, не крестики
    string MarkName(int mark) => Gravity ? (mark == 1 ? "красную" : "жёлтую") : (mark == 1 ? "крестик" : "нолик");

    public int Drop(int col) {                   // нижняя пустая клетка в столбце, -1 если он заполнен
        // Row Height-1 is the bottom, so the scan returns the lowest empty cell in the column.
        for (int r = Height - 1; r >= 0; r--)
            if (Cells[r * Width + col] == 0) return r * Width + col;
        return -1;
    }

    protected override string? Apply(int p, TttMove m) {
        if (p != Turn) return "Ходит " + Names[Turn];
        if (m.Cell < 0 || m.Cell >= Cells.Length) return "Нет такой клетки";
        int cell = m.Cell;
        if (Gravity) {
            // Any in-range cell index selects its column, e.g. Width 7 and Cell 10 select column
            // 3.
            cell = Drop(m.Cell % Width);
            if (cell < 0) return "Столбец заполнен";
        }
        if (Cells[cell] != 0) return "Клетка занята";
        Cells[cell] = Mark(p);
        last = cell;
        Pause = Gravity ? 800 : 600;             // фишка падает — на ней стоит взгляд
        Log = Names[p] + " ставит " + MarkName(Mark(p));
        // Only the new cell can complete a line, so checking runs through it is enough.
        var win = LineThrough(cell);
        if (win != null) { line = win; Win($"{Names[p]} собрал {Need} в ряд!", p); }
        else if (Cells.All(c => c != 0)) Draw("Ничья — поле кончилось");
        else Turn = 1 - Turn;
        return null;
    }

    bool In(int r, int c) => r >= 0 && r < Height && c >= 0 && c < Width;
    int Run(int cell, int dr, int dc, int mark) {
        int n = 0;
        // Counts matching marks starting from the neighbour in the given direction, so the cell
        // itself is not included.
        for (int r = cell / Width + dr, c = cell % Width + dc; In(r, c) && Cells[r * Width + c] == mark; r += dr, c += dc) n++;
        return n;
    }
    int[]? LineThrough(int cell) {
        int mark = Cells[cell];
        foreach (var (dr, dc) in Dirs) {
            int a = Run(cell, -dr, -dc, mark), b = Run(cell, dr, dc, mark);
            if (a + b + 1 < Need) continue;
            // a + b + 1 is the full run length; e.g. a = 1 and b = 1 with Need 3 start the run one
            // step back and return three cells, and a longer run is returned whole.
            int r0 = cell / Width - a * dr, c0 = cell % Width - a * dc;
            return Enumerable.Range(0, a + b + 1).Select(i => (r0 + i * dr) * Width + (c0 + i * dc)).ToArray();
        }
        return null;
    }

    // насколько линия через клетку опасна/перспективна для этого знака
    double Score(int cell, int mark) {
        double s = 0;
        foreach (var (dr, dc) in Dirs) {
            // The cell is scored as if it held mark; with Need 5, a run of 3 open at both ends
            // adds 2000 and one open at a single end adds 1000.
            int a = Run(cell, -dr, -dc, mark), b = Run(cell, dr, dc, mark);
            int len = a + b + 1;
            int open = (Free(cell, -dr, -dc, a) ? 1 : 0) + (Free(cell, dr, dc, b) ? 1 : 0);
            if (len >= Need) s += 100000;
            else if (open > 0) s += Math.Pow(10, len) * open;   // цепочка, открытая с двух концов, дороже
        }
        return s;
    }
    bool Free(int cell, int dr, int dc, int skip) {
        // Looks at the cell just past a run of skip marks, which is what makes that end open.
        int r = cell / Width + dr * (skip + 1), c = cell % Width + dc * (skip + 1);
        return In(r, c) && Cells[r * Width + c] == 0;
    }

    public override TttMove? Bot(int p, Random rng) {
        if (p != Turn) return null;
        int me = Mark(p), foe = 3 - me;
        List<int> cand;
        if (Gravity) cand = Enumerable.Range(0, Width).Select(Drop).Where(c => c >= 0).ToList();
        else {
            cand = Enumerable.Range(0, Cells.Length).Where(i => Cells[i] == 0).ToList();
            if (Cells.All(c => c == 0))                 // первый ход — в центр, иногда в угол
                return new TttMove { Cell = Height / 2 * Width + Width / 2
                    - (Width == 3 && rng.Next(3) == 0 ? 1 + Width : 0) };
            // Keeps only cells within two rows and columns of some mark.
            if (Width > 3) cand = cand.Where(Near).ToList();  // иначе ветвление в миллионы
        }
        // Own runs are weighted 1.1 against blocking; in gravity mode Gift is subtracted and
        // central columns get a bonus, e.g. on Width 7 column 3 gets +3 and column 0 gets +0.
        var scored = cand.Select(i => (cell: i, s: Score(i, me) * 1.1 + Score(i, foe) + rng.NextDouble()
            - (Gravity ? Gift(i, foe) : 0) + (Gravity ? 3 - Math.Abs(i % Width - Width / 2) : 0))).OrderByDescending(x => x.s).ToList();
        // On 3×3, one time in five and when nothing scores 1000 or more, the bot passes the sorted
        // list to Pick instead of taking the top cell.
        if (Width == 3 && rng.Next(5) == 0 && scored[0].s < 1000) return new TttMove { Cell = Pick(scored, rng).cell };
        return new TttMove { Cell = scored[0].cell };
    }

    // «подарил линию»: если сразу над этой фишкой соперник выигрывает, ход плохой
    double Gift(int cell, int foe) {
        int above = cell - Width;
        if (above < 0) return 0;
        // Writing 3 makes Run treat the cell as filled but matching neither mark; it must be reset
        // to 0 because Cells is the live board.
        Cells[cell] = 3;                    // как будто фишка уже есть
        // The cell above is empty, since the candidate is the lowest empty cell in its column, so
        // this asks whether the foe would win right there.
        bool free = Score(above, foe) >= 100000;
        Cells[cell] = 0;
        return free ? 50000 : 0;
    }

    bool Near(int cell) {                   // только вокруг занятого — большая доска иначе вечная
        int r = cell / Width, c = cell % Width;
        // Checks a window of up to 5×5 clipped to the board, centred on the cell.
        for (int rr = Math.Max(0, r - 2); rr <= Math.Min(Height - 1, r + 2); rr++)
            for (int cc = Math.Max(0, c - 2); cc <= Math.Min(Width - 1, c + 2); cc++)
                if (Cells[rr * Width + cc] != 0) return true;
        return false;
    }

    /// <summary>
    /// Line is sent as is; Cells is a fresh copy.
    /// </summary>
    public override object View(int me) => new TttView {
        Width = Width, Height = Height, Need = Need, Gravity = Gravity,
        Cells = Cells.ToArray(), Turn = Turn, Cross = Cross, Last = last, Line = line };

    public override SeatInfo Seat(int i) {
        // Only the seat to move is active, and no one once the game has finished.
        bool active = !Finished && Turn == i;
        string sub = Gravity ? (i == Cross ? "красные" : "жёлтые")
            : (i == Cross ? "крестики ✕" : "нолики ◯");
        return new() { Sub = sub, Badge = active ? "ходит" : null, BadgeColor = "#E9A93A", Active = active };
    }
}

public sealed class TttView {
    public int Width { get; set; }
    public int Height { get; set; }
    public int Need { get; set; }
    public bool Gravity { get; set; }
    public int[] Cells { get; set; } = Array.Empty<int>();
    public int Turn { get; set; }
    public int Cross { get; set; }
    public int Last { get; set; } = -1;
    public int[] Line { get; set; } = Array.Empty<int>();
}
