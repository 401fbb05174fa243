/*
 * Plain data holders with no logic: a tile placed during a move, a move that places tiles or swaps
 * letters depending on its kind, and a per-seat snapshot of a letter-board game with board, rack,
 * scores and the last move.
 */
using System;
using System.Collections.Generic;

namespace Sydatia.Core.Bukvoed;

/// <summary>Фишка, выложенная на доску за ход</summary>
public sealed class PlacedTile
{
    public int Cell { get; set; }
    public char Letter { get; set; }
    public bool Star { get; set; }
}

public sealed class BukvoedMove
{
    public BKind Kind { get; set; }
    public List<PlacedTile> Tiles { get; set; } = new();   // Place
    public string Swap { get; set; } = "";                 // Swap
}

/// <summary>
/// Every string, list and array member defaults to an empty value rather than null, so a freshly
/// built view has no null members.
/// </summary>
public sealed class BukvoedView
{
    public int Bag { get; set; }
    public int Turn { get; set; }
    public string Cells { get; set; } = "";                // '.' или буква
    public List<int> Stars { get; set; } = new();          // клетки, где лежит звёздочка
    public string Rack { get; set; } = "";
    public int[] RackCounts { get; set; } = Array.Empty<int>();
    public int[] Scores { get; set; } = Array.Empty<int>();
    public List<int> LastMove { get; set; } = new();
    public string LastWords { get; set; } = "";
}
