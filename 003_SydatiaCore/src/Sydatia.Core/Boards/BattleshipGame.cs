/*
 * Runs a two-player Battleship match on a 10×10 board, where a cell is numbered row * 10 + column.
 * Each side first sends a Place move, which Apply checks with CheckFleet and then stores. Once
 * both fleets exist, Shoot moves mark cells in the shot array of the side being fired at. A hit
 * keeps the turn and a miss passes it. Bot either generates a random fleet or picks a shot, and
 * View, Seat, Afloat and ShipCells all derive their output from the ships and shot arrays.
 */
using System.Text.Json;

namespace Sydatia.Core.Boards;

/// Морской бой: оба расставляют флот, потом по очереди стреляют по полю соперника.
/// Чужие корабли видны только потопленными или после конца игры.
public sealed class BattleshipGame : Game<BsMove>
{
    public const int Size = 10;
    /// Состав флота: десять кораблей, 20 клеток.
    public static readonly int[] Fleet = { 4, 3, 3, 2, 2, 2, 1, 1, 1, 1 };

    /// null — игрок ещё не расставил корабли.
    private readonly List<BsShip>?[] ships = new List<BsShip>?[2];
    /// <summary>
    /// shot[p][cell] records the cells fired at on player p's board, so a shooter writes into the
    /// opponent's array; sinking a ship also marks every cell around it.
    /// </summary>
    private readonly bool[][] shot = [ new bool[100], new bool[100] ];
    private readonly int first;
    /// <summary>
    /// lastShot and lastBy stay -1 until the first shot; shots counts the shots of both players
    /// together.
    /// </summary>
    private int lastShot = -1, lastBy = -1, shots;

    public BattleshipGame(string[] names, BattleshipGame? prev = null) : base(names)
    {
        if (N != 2) throw new ArgumentOutOfRangeException(nameof(names));
        // A rematch passed as prev gives the first move to the other player: if the earlier game
        // opened with 0, this one opens with 1.
        first = prev is null ? 0 : 1 - prev.first;
        Turn = first;
        Log = "Расставьте корабли";
    }

    public int Turn { get; private set; }

    public bool Battle => ships[0] is not null && ships[1] is not null;

    /// ---------------------------------------------------------------- правила

    public static IEnumerable<int> CellsOf(BsShip s) =>
        Enumerable.Range(0, s.Len).Select(i => s.Cell + i * (s.Vertical ? Size : 1));

    /// Клетка и её соседи по диагонали и прямо — кораблям нельзя касаться.
    public static IEnumerable<int> Around(int cell)
    {
        // Rows and columns are clamped to 0..9, so edge cells yield fewer cells: cell 0 gives 0,
        // 1, 10 and 11, while an inner cell gives nine, itself included.
        var r0 = cell / Size;
        var c0 = cell % Size;
        for (var r = Math.Max(0, r0 - 1); r <= Math.Min(9, r0 + 1); r++)
            for (var c = Math.Max(0, c0 - 1); c <= Math.Min(9, c0 + 1); c++)
                yield return r * Size + c;
    }

    /// Полный флот, корабли не выходят за поле и не касаются друг друга.
    public static string? CheckFleet(List<BsShip> fleet)
    {
        // Sorting the lengths in descending order lets ships arrive in any order and still match
        // Fleet; a null list, a wrong count or a wrong length fails here.
        if (fleet is null || !fleet.Select(s => s.Len).OrderDescending().SequenceEqual(Fleet))
            return "Нужен полный флот: 4, 3, 3, 2, 2, 2, 1, 1, 1, 1";
        // grid holds ship index + 1 for each occupied cell and 0 for water; a ship is written only
        // after its own check, so any nonzero neighbour belongs to an earlier ship.
        var grid = new int[100];
        for (var i = 0; i < fleet.Count; i++)
        {
            var s = fleet[i];
            var r = s.Cell / Size;
            var c = s.Cell % Size;
            // Only the far end needs checking: a horizontal 3-deck at cell 48 (row 4, column 8)
            // gives 8 + 3 > 10 and is rejected instead of wrapping into row 5.
            if (s.Cell < 0 || s.Cell >= 100 || (s.Vertical ? r + s.Len > Size : c + s.Len > Size))
                return "Корабль вылез за поле";
            foreach (var x in CellsOf(s))
                foreach (var y in Around(x))
                    if (grid[y] != 0 && grid[y] != i + 1) return "Корабли не должны касаться";
            foreach (var x in CellsOf(s)) grid[x] = i + 1;
        }
        return null;
    }

    /// Случайная расстановка: на каждый корабль до 200 попыток, не вышло — заново.
    public static List<BsShip> RandomFleet(Random rng)
    {
        List<BsShip> fleet;
        do
        {
            // If any length uses up its 200 tries, the fleet comes out short, the while condition
            // repeats, and the whole placement restarts with a fresh list.
            fleet = new List<BsShip>();
            foreach (var len in Fleet)
                for (var tries = 0; tries < 200; tries++)
                {
                    var v = rng.Next(2) == 0;
                    // The ranges keep the ship on the board: a vertical 4-deck gets rows 0..6 and
                    // any column, a horizontal one any row and columns 0..6.
                    var r = rng.Next(v ? Size - len + 1 : Size);
                    var c = rng.Next(v ? Size : Size - len + 1);
                    var ship = new BsShip { Cell = r * Size + c, Len = len, Vertical = v };
                    fleet.Add(ship);
                    if (!Overlaps(fleet)) break;
                    fleet.RemoveAt(fleet.Count - 1);
                }
        } while (fleet.Count != Fleet.Length);
        return fleet;
    }

    /// Новый корабль задевает прежние — отменять расстановку целиком
    /// не нужно, хватает проверить только его.
    private static bool Overlaps(List<BsShip> fleet)
    {
        var ship = fleet[^1];
        // The zone covers every cell within one step of the new ship, so an earlier ship that only
        // touches it also counts as an overlap.
        var zone = CellsOf(ship).SelectMany(Around).ToHashSet();
        return fleet.Take(fleet.Count - 1).Any(s => CellsOf(s).Any(zone.Contains));
    }

    /// --------------------------------------------------------------- механика

    private BsShip? ShipAt(int p, int cell) =>
        ships[p]?.FirstOrDefault(s => CellsOf(s).Contains(cell));

    private bool Sunk(int p, BsShip s) => CellsOf(s).All(c => shot[p][c]);

    protected override string? Apply(int p, BsMove m)
    {
        if (m.Kind == BsKind.Place)
        {
            if (Battle) return "Бой уже идёт";
            if (ships[p] is not null) return "Ты уже расставил";
            var bad = CheckFleet(m.Ships);
            if (bad is not null) return bad;
            // Stores its own list built from the move's values, so later changes to the move's
            // list do not reach the game.
            ships[p] = m.Ships.Select(s => new BsShip { Cell = s.Cell, Len = s.Len, Vertical = s.Vertical }).ToList();
            Log = Battle ? $"Бой! Первым стреляет {Names[Turn]}" : $"{Names[p]} расставил корабли";
            Pause = 600;
            return null;
        }

        if (!Battle) return "Сначала все расставляют корабли";
        if (p != Turn) return "Стреляет " + Names[Turn];
        var foe = 1 - p;
        if (m.Cell is < 0 or >= 100) return "Нет такой клетки";
        if (shot[foe][m.Cell]) return "Сюда уже стреляли";
        shot[foe][m.Cell] = true;
        lastShot = m.Cell;
        lastBy = p;
        shots++;
        // The column picks a letter from the string and the row is shown counting from 1: cell 23
        // is column 3, row 2, which gives the fourth letter and 3.
        var name = $"{"АБВГДЕЖЗИК"[m.Cell % Size]}{m.Cell / Size + 1}";
        Pause = 900;
        var hit = ShipAt(foe, m.Cell);
        if (hit is null)
        {
            Log = $"{Names[p]}: {name} — мимо";
            Turn = foe;
            return null;
        }
        // A hit that does not sink leaves Turn unchanged, so the same player shoots again.
        if (!Sunk(foe, hit))
        {
            Log = $"{Names[p]}: {name} — ранил!";
            return null;
        }
        // Убил — окрестность автоматически пустая.
        foreach (var c in CellsOf(hit).SelectMany(Around)) shot[foe][c] = true;
        Log = $"{Names[p]}: {name} — убил {Deck(hit.Len)}!";
        if (ships[foe]!.All(s => Sunk(foe, s))) Win($"{Names[p]} потопил весь флот!", p);
        return null;
    }

    private static string Deck(int len) => len switch { 4 => "четырёхпалубный", 3 => "трёхпалубный", 2 => "двухпалубный", _ => "однопалубный" };

    public override BsMove Bot(int p, Random rng)
    {
        // During placement the bot only places ships, and it returns null once its own fleet is
        // in.
        if (!Battle) return ships[p] is null ? new BsMove { Kind = BsKind.Place, Ships = RandomFleet(rng) } : null;
        if (p != Turn) return null;
        var foe = 1 - p;
        var free = Enumerable.Range(0, 100).Where(c => !shot[foe][c]).ToList();
        // Раненый корабль — добиваем соседями, пока не затонет.
        var wounded = Enumerable.Range(0, 100).Where(c =>
        {
            if (!shot[foe][c]) return false;
            var s = ShipAt(foe, c);
            return s is not null && !Sunk(foe, s);
        }).ToList();
        if (wounded.Count > 0)
        {
            // With two or more wounded cells, line is true when the first two share a column (a
            // vertical ship) and false otherwise; with one cell it is null and all four directions
            // stay open.
            var line = wounded.Count > 1 ? wounded[0] % Size == wounded[1] % Size : (bool?)null;
            // The same-row-or-column test drops wrap-around neighbours: for cell 10, c - 1 is 9,
            // which is in row 0 and column 9, so it is skipped.
            var around = wounded.SelectMany(c => new[] { c - Size, c + Size, c - 1, c + 1 }
                .Where(n => n is >= 0 and < 100 && !shot[foe][n]
                    && (n / Size == c / Size || n % Size == c % Size)
                    && (line is null || line == (n % Size == c % Size)))).Distinct().ToList();
            if (around.Count > 0) return new BsMove { Kind = BsKind.Shoot, Cell = around[rng.Next(around.Count)] };
        }
        // Иначе в шахматном порядке, а если там пусто — в любую свободную.
        var shade = free.Where(c => (c / Size + c % Size) % 2 == 0).ToList();
        return new BsMove { Kind = BsKind.Shoot, Cell = Pick(shade.Count > 0 ? shade : free, rng) };
    }

    /// 0 чистое море, 1 мимо, 2 ранен, 3 потоплен.
    private int[] Grid(int p)
    {
        var g = new int[100];
        for (var i = 0; i < g.Length; i++)
            if (shot[p][i])
            {
                var s = ShipAt(p, i);
                g[i] = s is null ? 1 : Sunk(p, s) ? 3 : 2;
            }
        return g;
    }

    public override object View(int me)
    {
        var foe = 1 - me;
        return new BsView
        {
            Battle = Battle,
            Ready = [ships[0] is not null, ships[1] is not null],
            Turn = Turn,
            Mine = Grid(me),
            Enemy = Grid(foe),
            MyShips = ships[me]?.ToList() ?? [],
            // Чужой флот — только потопленный или конец игры.
            EnemyShips = ships[foe]?.Where(s => Finished || Sunk(foe, s)).ToList() ?? [],
            LastShot = lastShot,
            LastBy = lastBy,
            Shots = shots,
        };
    }

    /// Сколько кораблей игрока ещё на плаву.
    public int Afloat(int p) => ships[p] is { } fleet ? fleet.Count(s => !Sunk(p, s)) : Fleet.Length;

    public override SeatInfo Seat(int i)
    {
        if (!Battle) return new SeatInfo
        {
            Sub = "расстановка",
            Badge = ships[i] is null ? "расставляет" : "готов",
            BadgeColor = ships[i] is null ? "#E9A93A" : "#2E7D4F",
            Active = ships[i] is null,
        };
        // Once the game is Finished no seat is active, even though Turn still holds the last
        // shooter.
        var on = !Finished && Turn == i;
        return new SeatInfo { Sub = $"на плаву {Afloat(i)} из {Fleet.Length}", Badge = on ? "стреляет" : null, BadgeColor = "#E9A93A", Active = on };
    }

    /// Сколько клеток занимает флот игрока.
    public int ShipCells(int p) => ships[p] is { } fleet ? fleet.Sum(s => s.Len) : Fleet.Sum();
}
