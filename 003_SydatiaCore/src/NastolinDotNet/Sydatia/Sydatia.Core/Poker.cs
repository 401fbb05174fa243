using System;
using System.Collections.Generic;

namespace Sydatia.Core.Poker;

public sealed class PokerMove { public PKind Kind { get; set; } public int Amount { get; set; } }

public sealed class PokerView
{
    public bool Waiting { get; set; }
    public int Checks { get; set; }
    public int Pot { get; set; }
    public List<Card?>[] Hole { get; set; } = Array.Empty<List<Card?>>();
    public int[] Chips { get; set; } = Array.Empty<int>();
    public int[] Bets { get; set; } = Array.Empty<int>();
    public bool[] Folded { get; set; } = Array.Empty<bool>();
    public bool[] AllIn { get; set; } = Array.Empty<bool>();
    public bool[] Out { get; set; } = Array.Empty<bool>();
    public bool[] InHand { get; set; } = Array.Empty<bool>();
    public int Turn { get; set; }
    public int Dealer { get; set; }
    public int SbSeat { get; set; }
    public int BbSeat { get; set; }
    public int CurrentBet { get; set; }
    public bool Reveal { get; set; }
    public string MyHand { get; set; }
    public int ToCall { get; set; }
    public int MinRaiseTo { get; set; }
    public int MaxRaiseTo { get; set; }
    public bool CanRaise { get; set; }
    public int Sb { get; set; }
    public int Bb { get; set; }
    public int Ante { get; set; }
    public int HandNo { get; set; }
    public int LevelIn { get; set; }
    public List<Card> Board { get; set; } = new();
    public bool RunOut { get; set; }
    public bool[] Away { get; set; } = Array.Empty<bool>();
    public string[] Acts { get; set; } = Array.Empty<string>();
    public bool[] MyShown { get; set; } = new bool[2];
    public int TimeLeft { get; set; } = -1;
    public int[] TimeBanks { get; set; } = Array.Empty<int>();
    public bool CanShow { get; set; }
    public bool Paused { get; set; }
    public int PauseAsk { get; set; } = -1;
    public int ResumeIn { get; set; } = -1;
    public int[] Equity { get; set; } = Array.Empty<int>();
    public int[] Won { get; set; } = Array.Empty<int>();
    public List<Card>[] Outs { get; set; } = Array.Empty<List<Card>>();
    public List<Card>[] FlushOuts { get; set; } = Array.Empty<List<Card>>();
    public List<Card> Fox { get; set; }
    public bool CanFox { get; set; }
    public string[] HandNames { get; set; } = Array.Empty<string>();
    public int[] Places { get; set; } = Array.Empty<int>();
    public List<Card> WinCards { get; set; } = new();
    public List<PokerHandView> History { get; set; } = new();
}

public sealed class PokerHandView
{
    public int No { get; set; }
    public List<Card> Board { get; set; } = new();
    public List<PokerSeatView> Seats { get; set; } = new();
    public List<string> Actions { get; set; } = new();
}

public sealed class PokerSeatView
{
    public string Name { get; set; } = "";
    public List<Card?> Hole { get; set; } = new();
    public int Won { get; set; }
    public string Hand { get; set; }
    public bool Folded { get; set; }
}
