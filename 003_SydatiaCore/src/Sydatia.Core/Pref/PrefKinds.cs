/*
 * Declares eight move kinds and four phases for the Pref namespace.
 */
namespace Sydatia.Core.Pref;

public enum PKind { Bid, Pass, Discard, Whist, HalfWhist, Open, Closed, Play }
public enum PPhase { Bidding, Discard, Whist, Play }
