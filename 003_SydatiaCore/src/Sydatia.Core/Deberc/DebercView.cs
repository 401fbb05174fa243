/*
 * Plain data types for Deberc with no logic of their own: a move (action, optional suit, card), a
 * trick entry pairing a seat with a card, and a view of settable properties.
 */
using Sydatia.Core;

namespace Sydatia.Core.Deberc;

public sealed class DebercMove
{
  public DebercAction Action { get; set; }
  /// <summary>
  /// Starts at -1, not the int default 0.
  /// </summary>
  public int Suit { get; set; } = -1;
  public Card Card { get; set; }
}

public sealed record DebercTrickCard(int Seat, Card Card);

public sealed class DebercView
{
  public DebercPhase Phase { get; set; }
  public int Deal { get; set; }
  public int Dealer { get; set; }
  public int Turn { get; set; }
  public int Declarer { get; set; }
  public int Trump { get; set; }
  public Card Upcard { get; set; }
  public Card? BottomCard { get; set; }
  public bool CanPass { get; set; }
  public bool CanExchange { get; set; }
  public int LastTaker { get; set; }
  public int SequenceSeat { get; set; }
  /// <summary>
  /// Collections start empty rather than null, so reading code can enumerate them without null
  /// checks.
  /// </summary>
  public int[] Counts { get; set; } = [];
  public int[] Scores { get; set; } = [];
  public int[] TricksWon { get; set; } = [];
  public List<Card> Hand { get; set; } = [];
  public List<Card> Legal { get; set; } = [];
  public List<DebercTrickCard> Trick { get; set; } = [];
  public List<DebercTrickCard> LastTrick { get; set; } = [];
  /// <summary>
  /// Also starts at -1, unlike the other int properties.
  /// </summary>
  public int Winner { get; set; } = -1;
  public Card[][] Sequences { get; set; } = [];
}
