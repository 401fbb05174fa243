/*
 * SudokuMove is one player action, where Kind give, check or hint triggers those actions and any
 * other Kind writes Digit (or a note); SudokuView is the state sent back.
 */
namespace Sydatia.Core.Solo;

public sealed class SudokuMove
{
    public string Kind { get; set; } = "set";
    public int Cell { get; set; } = -1;
    public int Digit { get; set; }
    public bool Note { get; set; }
}

public sealed class SudokuView : SoloView
{
    public int[] Cells { get; set; } = [];
    public bool[] Given { get; set; } = [];
    public int[] Notes { get; set; } = [];
    public int[] Wrong { get; set; } = [];
    public string Level { get; set; } = "";
    public int HintsLeft { get; set; }
}
