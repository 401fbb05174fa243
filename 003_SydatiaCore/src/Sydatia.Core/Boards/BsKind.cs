/*
 * Declares a two-value enumeration, Place and Shoot, in Boards.
 */
namespace Sydatia.Core.Boards;

public enum BsKind { Place, Shoot }
