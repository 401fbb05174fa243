/*
 * Declares three move kinds plus Bidding and Reveal phases for Liar.
 */
namespace Sydatia.Core.Liar;

public enum LKind { Bid, Liar, Next }
public enum LPhase { Bidding, Reveal }
