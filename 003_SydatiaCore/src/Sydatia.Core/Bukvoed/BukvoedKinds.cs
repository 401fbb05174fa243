/*
 * Declares three move kinds: place, exchange and pass, for Bukvoed.
 */
namespace Sydatia.Core.Bukvoed;

public enum BKind { Place, Exchange, Pass }
