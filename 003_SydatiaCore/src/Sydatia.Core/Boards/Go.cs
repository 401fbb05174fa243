namespace Sydatia.Core.Boards;

public sealed class GoMove { public GKind Kind { get; set; } public int Cell { get; set; } }

public sealed class GoView
{
    public int Size { get; set; }
    public int Turn { get; set; }
    public int Black { get; set; }
    public double Komi { get; set; }
    public bool Scoring { get; set; }
    public int[] Cells { get; set; } = [];
    public int Last { get; set; } = -1;
    public int[] Captures { get; set; } = new int[2];
    public int[] Dead { get; set; } = [];
    public bool[] Agreed { get; set; } = new bool[2];
    public int[] Area { get; set; } = [];
    public double[] Score { get; set; } = new double[2];
}
