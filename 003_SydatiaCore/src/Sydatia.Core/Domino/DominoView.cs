/*
 * Carries domino data between the game and its callers. Tile is a two-ended stone with a pip total
 * and a double test, DominoMove names a placement at the chain's right or left end, and DominoView
 * holds one snapshot of hands, chain, counts and scores.
 */
namespace Sydatia.Core.Domino;

public sealed record Tile(int A, int B)
{
    public int Pips => A + B;
    public bool Double => A == B;
    public bool Has(int v) => A == v || B == v;
    /// <summary>
    /// Record equality compares A and B in order, so Tile(3,5) == Tile(5,3) is false while Same
    /// returns true.
    /// </summary>
    public bool Same(Tile t) => (A == t.A && B == t.B) || (A == t.B && B == t.A);   // тот же камень, как ни поверни
    public override string ToString() => $"{A}:{B}";
}

public sealed class DominoMove
{
    public DKind Kind { get; set; }
    public int A { get; set; }
    public int B { get; set; }
    public bool Right { get; set; }       // false — влево
}

public sealed class DominoView
{
    public List<Tile> Hand { get; set; } = [];
    public int[] Counts { get; set; } = [];
    public int Bazaar { get; set; }
    public int Turn { get; set; }
    public bool RoundOver { get; set; }
    public bool Teams { get; set; }
    public string RoundResult { get; set; } = "";
    public Tile? Must { get; set; }
    public List<Tile> Chain { get; set; } = [];
    public List<Tile>[]? Hands { get; set; }
    public int Round { get; set; }
    public int Steps { get; set; }
    public bool LastRight { get; set; }
    public int LastBy { get; set; } = -1;
    public int Origin { get; set; }
    public int[] Scores { get; set; } = [];
}
