namespace Sydatia.Core.Nardy;

public enum NKind { Roll, Move }
