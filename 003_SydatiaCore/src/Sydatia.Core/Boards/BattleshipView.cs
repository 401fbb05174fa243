/*
 * Plain data shapes for a ship-battle board: BsShip places one ship, BsMove pairs a BsKind with an
 * optional ship list and a single cell, and BsView is one seat's snapshot of both grids, readiness
 * flags, ship lists, turn and the latest shot.
 */
namespace Sydatia.Core.Boards;

/// <summary>Корабль — с какой клетки, сколько клеток и в какую сторону.</summary>
public sealed class BsShip
{
    public int Cell { get; set; }
    public int Len { get; set; }
    public bool Vertical { get; set; }
}

public sealed class BsMove
{
    public BsKind Kind { get; set; }
    public List<BsShip>? Ships { get; set; }
    public int Cell { get; set; }
}

public sealed class BsView
{
    public bool Battle { get; set; }
    public int[] Mine { get; set; } = Array.Empty<int>();
    public int[] Enemy { get; set; } = Array.Empty<int>();
    public bool[] Ready { get; set; } = Array.Empty<bool>();
    public List<BsShip> MyShips { get; set; } = new();
    public List<BsShip> EnemyShips { get; set; } = new();
    public int Turn { get; set; }
    /// <summary>
    /// LastShot and LastBy start at -1 rather than 0 until they are set.
    /// </summary>
    public int LastShot { get; set; } = -1;
    public int LastBy { get; set; } = -1;
    public int Shots { get; set; }
}
