/*
 * Declares seven roles, three phases and four move kinds for Mafia.
 */
namespace Sydatia.Core.Mafia;

public enum Role { Civilian, Mafia, Don, Commissar, Doctor, Maniac, Putana }
public enum MPhase { Night, Day, Vote }
public enum MKind { Act, Check, Vote, Ready }
