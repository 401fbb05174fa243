namespace Sydatia.Core.Poker;

public enum PKind { Fold, Call, Raise, Next, Time, Show, Pause, PauseNo, Resume, Fox, Away, Back }
