/*
 * Declares four move kinds: play, draw, pass and next, for Domino.
 */
namespace Sydatia.Core.Domino;

public enum DKind { Play, Draw, Pass, Next }
