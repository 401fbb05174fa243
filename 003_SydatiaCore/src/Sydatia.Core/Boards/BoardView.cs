/*
 * Plain data sent to clients: BoardMove is a from/to square pair with Promo, and BoardView is a
 * snapshot of the cells, turn, legal moves and last move.
 */
namespace Sydatia.Core.Boards;

public sealed class BoardMove
{
    public int From { get; set; }
    public int To { get; set; }
    public int Promo { get; set; }
}

/// Срез доски для клиента. Индексация клеток: row * 8 + col.
public sealed class BoardView
{
    public int[] Cells { get; set; } = [];
    public int Turn { get; set; }
    public int Me { get; set; }
    public List<BoardMove> Legal { get; set; } = [];
    public int LastFrom { get; set; } = -1;
    public int LastTo { get; set; } = -1;
    public int Moves { get; set; }
    public bool Check { get; set; }
    public List<int> Captured { get; set; } = [];
    /// <summary>
    /// -1 when no capture series is in progress.
    /// </summary>
    public int Chain { get; set; } = -1;
    public long[]? Clock { get; set; }
    public bool ClockRuns { get; set; }
}
