/*
 * Plain property bags with no logic of their own. CrocMove carries a move's kind, index, flag,
 * colour, width and point and text payloads. CrocView groups strokes, chat lines, phase, turn
 * counters and per-seat score and guessed arrays. Strings and collections start empty, except
 * Choices, Word and LastWord, which stay null until assigned.
 */
namespace Sydatia.Core.Croc
{
    public sealed class CrocMove
    {
        public CKind Kind { get; set; }
        public int Index { get; set; }
        public bool New { get; set; }
        public int Color { get; set; }
        public int Width { get; set; }
        public string Points { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public sealed class Stroke
    {
        public int C { get; set; }
        public int W { get; set; }
        public string P { get; set; } = "";
    }

    public sealed class ChatLine
    {
        public int Seat { get; set; }
        public bool System { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class CrocView
    {
        public List<Stroke> Strokes { get; set; } = new();
        public List<ChatLine> Chat { get; set; } = new();
        public CPhase Phase { get; set; }
        public int Drawer { get; set; }
        public int Turn { get; set; }
        public int Turns { get; set; }
        /// <summary>
        /// Scores and Guessed are indexed by seat, so callers should size both to the seat count.
        /// </summary>
        public int[] Scores { get; set; } = Array.Empty<int>();
        public bool[] Guessed { get; set; } = Array.Empty<bool>();
        public List<string> Choices { get; set; }
        public string Word { get; set; }
        public string Mask { get; set; } = "";
        public int Left { get; set; }
        public string LastWord { get; set; }
        public bool Close { get; set; }
    }
}
