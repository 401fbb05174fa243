/*
 * Declares five player actions and four deal phases for Deberc.
 */
namespace Sydatia.Core.Deberc;

public enum DebercAction { Pass, Order, Exchange, Play, Next }
public enum DebercPhase { Upcard, Suit, Play, DealEnd }
