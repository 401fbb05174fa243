/*
 * Declares five move kinds and four phases for the Thousand namespace.
 */
namespace Sydatia.Core.Thousand;

public enum TKind { Bid, Pass, Give, Contract, Play }
public enum TPhase { Bidding, Giving, Contract, Play }
