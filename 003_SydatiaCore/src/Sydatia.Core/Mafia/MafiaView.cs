namespace Sydatia.Core.Mafia;

public sealed class MafiaMove
{
    public MKind Kind { get; set; }
    public int Target { get; set; } = -1;
}

public sealed class MafiaView
{
    public MPhase Phase { get; set; }
    public int Day { get; set; }
    public Role Me { get; set; }
    public Role?[] Roles { get; set; } = [];
    public bool[] Alive { get; set; } = [];
    public int Left { get; set; }

    public string Action { get; set; }
    public bool NeedCheck { get; set; }
    /// <summary>
    /// Choices default to -1 so that an unset target cannot be read as seat 0, which is the first
    /// index of Alive and Roles.
    /// </summary>
    public int MyTarget { get; set; } = -1;
    public int MyCheck { get; set; } = -1;
    public int[] MafiaVotes { get; set; } = [];
    public Dictionary<int, string> Checks { get; set; } = [];
    public List<int> Between { get; set; }
    public int[] Votes { get; set; } = [];
    public bool[] Voted { get; set; } = [];
    public bool[] Ready { get; set; } = [];
    public string News { get; set; } = "";
    public string Winner { get; set; }
}
