/*
 * Declares four move kinds: attack, defend, take and pass, for Durak.
 */
namespace Sydatia.Core.Durak;

public enum MoveKind { Attack, Defend, Take, Pass }
