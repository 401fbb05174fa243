/*
 * Minesweeper on a W×H grid stored row-major in flat arrays, where cell index = y*W + x. Mines are
 * placed lazily on the first reveal, away from that cell and its neighbours; the test constructor
 * places them up front. Apply sends each move to flag toggling, to opening around an open number,
 * or to a reveal that flood-fills empty areas with a stack. Hitting a mine or opening every safe
 * cell finishes the game, and View encodes each cell as an int for the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Solo;

/// <summary>«Минное поле»: открыть все клетки без мин.
/// Первый ход всегда безопасен.</summary>
public sealed class MinesGame : SoloGame<MinesMove>
{
    /// <summary>
    /// The option passed to the constructor indexes this array: width, height and mine count.
    /// </summary>
    public static readonly (string Name, int W, int H, int Mines)[] Sizes =
        [("Новичок · 9×9", 9, 9, 10), ("Любитель · 16×16", 16, 16, 40), ("Профи · 30×16", 30, 16, 99)];

    public readonly int W, H, Total;
    public bool[] Mine { get; }
    public bool[] Open { get; }
    public bool[] Flagged { get; }
    private readonly Random rng;
    /// <summary>
    /// Stays false until the first reveal calls Place.
    /// </summary>
    private bool placed;
    /// <summary>
    /// Index of the mine that exploded; it stays -1 when no mine was hit, including after giving
    /// up.
    /// </summary>
    private int boom = -1;

    public MinesGame(string[] names, Random rng, int option) : base(names)
    {
        (_, W, H, Total) = Sizes[option];
        this.rng = rng;
        Mine = new bool[W * H]; Open = new bool[W * H]; Flagged = new bool[W * H];
    }

    /// <summary>Для проверок: поле с заранее расставленными минами.</summary>
    public MinesGame(int w, int h, IEnumerable<int> mines) : base(["T"])
    {
        W = w; H = h; rng = new(0);
        Mine = new bool[w * h]; Open = new bool[w * h]; Flagged = new bool[w * h];
        foreach (var c in mines) Mine[c] = true;
        // Duplicates in mines collapse, so Total counts distinct mine cells; placed stops Place
        // from running.
        Total = Mine.Count(x => x); placed = true;
    }

    public IEnumerable<int> Around(int c)
    {
        // For W = 9, c = 10 gives x = 1, y = 1 and yields 0, 1, 2, 9, 11, 18, 19, 20. The corner c
        // = 0 yields only 1, 9 and 10.
        int x = c % W, y = c / W;
        for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
            if ((dx != 0 || dy != 0) && x + dx >= 0 && x + dx < W && y + dy >= 0 && y + dy < H)
                yield return (y + dy) * W + x + dx;
    }

    /// <summary>
    /// Counts mines among the neighbours only, never the cell itself.
    /// </summary>
    public int Number(int c) => Around(c).Count(n => Mine[n]);

    private void Place(int first)
    {
        var safe = Around(first).Append(first).ToHashSet();
        // On a 9×9 board with 10 mines, 81 - 9 = 72 ≥ 10, so the whole 3×3 block stays clear. On a
        // 3×3 board with 2 mines, 9 - 9 = 0 < 2, so only the clicked cell does.
        if (W * H - safe.Count < Total) safe = [first];         // поле мало — безопасна только сама клетка
        var spots = Enumerable.Range(0, W * H).Where(c => !safe.Contains(c)).ToList();
        for (int i = 0; i < Total; i++)                         // первые N перемешанных клеток = мины:
        {
            // Only the first Total positions are shuffled, which is all the mine draw needs.
            int j = rng.Next(i, spots.Count);                   // перемешивание Фишера — Йейтса
            (spots[i], spots[j]) = (spots[j], spots[i]);
            Mine[spots[i]] = true;
        }
        placed = true;
    }

    protected override string Apply(int seat, MinesMove m)
    {
        // Passing -1 keeps boom at -1, so View shows no exploded mine.
        if (m.Give) { Lose(-1); return null; }
        if (m.Cell < 0 || m.Cell >= W * H) return "Нет такой клетки";
        int c = m.Cell;
        if (m.Flag)
        {
            if (Open[c]) return "Клетка уже открыта";
            Flagged[c] = !Flagged[c];
            Count();
            return null;
        }
        if (Flagged[c]) return "Здесь флажок — сначала сними его";
        if (Open[c])        // открытие групп
        {
            // Opening around a number is allowed only when the flagged neighbours match it. A
            // misplaced flag makes this open a mine and lose.
            if (Number(c) == 0 || Around(c).Count(n => Flagged[n]) != Number(c))
                return "Вокруг флажков не столько, сколько мин";
            var go = Around(c).Where(n => !Open[n] && !Flagged[n]).ToList();
            if (go.Count == 0) return "Вокруг уже всё открыто";
            Count();
            // Stops at the first explosion so CheckWin never runs after a loss.
            foreach (var n in go) if (Reveal(n)) return null;
            CheckWin();
            return null;
        }
        // Placement waits for the first reveal so that cell and its neighbours can be kept free of
        // mines.
        if (!placed) Place(c);
        Count();
        if (!Reveal(c)) CheckWin();
        return null;
    }

    /// <summary>True — подорвался. Пустая область поля открывается сразу.</summary>
    private bool Reveal(int c)
    {
        if (Mine[c]) { Lose(c); return true; }
        var st = new Stack<int>();
        st.Push(c);
        while (st.Count > 0)
        {
            int k = st.Pop();
            // Flagged cells are never opened by the flood. Cells pushed twice are skipped once
            // they are open.
            if (Open[k] || Flagged[k]) continue;
            Open[k] = true;
            if (Number(k) == 0)
                foreach (var n in Around(k)) if (!Open[n]) st.Push(n);
        }
        return false;
    }

    private void Lose(int c)
    {
        boom = c;
        Log = c < 0 ? "Сдался" : "Бах! Мина";
        Finish(false, c < 0 ? "Сдался — мины показаны" : "Подорвался на мине");
    }

    private void CheckWin()
    {
        // The game is won when the count of open cells equals the count of mine-free cells.
        if (Open.Count(o => o) != W * H - Total) return;
        for (int i = 0; i < W * H; i++) if (Mine[i]) Flagged[i] = true;     // все мины под флажками
        Log = "Все мины найдены";
        Finish(true, "Все мины найдены");
    }

    /// <summary>Бот: очевидные флажки и открытия по числам; если таких нет — случайная закрытая клетка.</summary>
    public override MinesMove Bot(int seat, Random rng)
    {
        // Rule one: if the closed neighbours of a number are exactly as many as the number, all
        // are mines, so one unflagged cell is flagged per call. Rule two: if the flags already
        // match the number, the rest are opened from that cell.
        for (int c = 0; c < W * H; c++)
        {
            if (!Open[c] || Number(c) == 0) continue;
            var area = Around(c).Where(n => !Open[n]).ToList();
            int f = area.Count(n => Flagged[n]);
            if (area.Count == Number(c) && f < area.Count)
                return new() { Cell = area.First(n => !Flagged[n]), Flag = true };
            if (f == Number(c) && area.Count > f) return new() { Cell = c };
        }
        var rest = Enumerable.Range(0, W * H).Where(c => !Open[c] && !Flagged[c]).ToList();
        // With no cell left to try, the bot gives up.
        return rest.Count != 0 ? new() { Cell = rest[rng.Next(rest.Count)] } : new() { Give = true };
    }

    public override object View(int me)
    {
        // Codes: an open cell shows its number, 0–8. After the end, an unflagged mine shows 9, or
        // 10 for the one that exploded, and a wrong flag shows 11. Otherwise a flag shows -2 and a
        // closed cell -1, so mines stay hidden during play.
        var cells = new int[W * H];
        for (int c = 0; c < cells.Length; c++)
            cells[c] = Open[c] ? Number(c)
                : Finished && Mine[c] && !Flagged[c] ? (c == boom ? 10 : 9)
                : Finished && Flagged[c] && !Mine[c] ? 11
                : Flagged[c] ? -2 : -1;
        return Fill(new MinesView { W = W, H = H, Mines = Total, Flags = Flagged.Count(f => f), Cells = cells });
    }
}

/// <summary>
/// Cell defaults to -1, which Apply rejects unless Give is set.
/// </summary>
public sealed class MinesMove { public int Cell { get; set; } = -1; public bool Flag { get; set; } public bool Give { get; set; } }

public sealed class MinesView : SoloView
{
    public int W { get; set; }
    public int H { get; set; }
    public int Mines { get; set; }
    public int Flags { get; set; }
    public int[] Cells { get; set; } = [];
}
