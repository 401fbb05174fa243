/*
 * Declares five move kinds plus Choose and Draw phases for Croc.
 */
namespace Sydatia.Core.Croc;

public enum CKind { Choose, Stroke, Undo, Clear, Guess }
public enum CPhase { Choose, Draw }
