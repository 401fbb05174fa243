/*
 * A playing card is a rank and a suit index from 0 to 3, where suits 2 and 3 are red and ranks
 * 11–14 print as J, Q, K, A. Deck builds a full set of cards and shuffles it.
 */
using System.Text.Json.Serialization;

namespace Sydatia.Core;

public readonly record struct Card(int Rank, int Suit)
{
    public const int Nine = 9, Ten = 10, Jack = 11, Queen = 12, King = 13, Ace = 14;

    static readonly string[] SuitChars = { "♠", "♣", "♦", "♥" };

    [JsonIgnore] public bool IsRed => Suit >= 2;
    [JsonIgnore] public string RankText => Rank switch { Jack => "J", Queen => "Q", King => "K", Ace => "A", _ => Rank.ToString() };
    [JsonIgnore] public string SuitText => SuitChars[Suit];

    public static string SuitName(int s) => SuitChars[s];

    public override string ToString() => RankText + SuitText;

    public static List<Card> Deck(int fromRank, Random rng)
    {
        var d = new List<Card>();
        // Each suit gets every rank from fromRank through 14, so fromRank 9 gives 6 × 4 = 24
        // cards.
        for (int s = 0; s < 4; s++)
            for (int r = fromRank; r <= 14; r++)
                d.Add(new Card(r, s));
        // This is a Fisher–Yates shuffle: each position i swaps with a random index from 0 to i.
        for (int i = d.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (d[i], d[j]) = (d[j], d[i]);
        }
        return d;
    }
}
