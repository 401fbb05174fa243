/*
 * Plain data holders with settable properties and no logic: a move made of a kind, count and face,
 * and a snapshot of round state built from dice, bids and player indices.
 */
using System.Collections.Generic;

namespace Sydatia.Core.Liar;

public sealed class LiarMove
{
    public LKind Kind { get; set; }
    public int Count { get; set; }  // bid
    public int Face { get; set; }
}

public sealed class LiarView
{
    public LPhase Phase { get; set; }
    public int Round { get; set; }
    public int Turn { get; set; }
    public List<int> MyDice { get; set; } = new();
    public int Total { get; set; }
    public int[] Counts { get; set; } = Array.Empty<int>();
    public int BidCount { get; set; }
    public int BidFace { get; set; }
    /// <summary>
    /// These three indices start at -1 rather than 0, so index 0 stays distinguishable from an
    /// unset value.
    /// </summary>
    public int Bidder { get; set; } = -1;
    public int Challenger { get; set; } = -1;
    public int RoundLoser { get; set; } = -1;
    /// <summary>
    /// All stays null unless a caller assigns it.
    /// </summary>
    public List<List<int>>? All { get; set; }
    public int Actual { get; set; }
}
