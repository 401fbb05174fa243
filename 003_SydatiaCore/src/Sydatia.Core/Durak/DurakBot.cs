/*
 * Chooses one Durak move for seat p from the game state, or returns null to wait: the defender
 * beats or takes, the attacker leads, and any seat may throw in or pass.
 */
namespace Sydatia.Core.Durak;

public static class DurakBot
{
    /// <summary>
    /// The +100 makes every trump cost more than any non-trump of rank below 100, so sorting by
    /// cost puts trumps last.
    /// </summary>
    static int Cost(Card c, int trump) => c.Rank + (c.Suit == trump ? 100 : 0);   // козырную берегут
    static DurakMove M(MoveKind k, Card c = default, int pair = -1) => new() { Kind = k, Card = c, Pair = pair };

    public static DurakMove? Decide(DurakGame g, int p)
    {
        if (g.Finished || g.Hands[p].Count == 0) return null;
        var hand = g.Hands[p].OrderBy(c => Cost(c, g.TrumpSuit)).ToList();
        if (p == g.Defender)
        {
            if (g.Taking) return null;
            int open = g.Table.FindIndex(t => t.Defense == null);
            if (open < 0) return null;
            // Only the first unbeaten attack is answered, with the cheapest card that beats it.
            foreach (var def in hand) if (DurakGame.Beats(g.Table[open].Attack, def, g.TrumpSuit)) return M(MoveKind.Defend, def, open);
            return M(MoveKind.Take);                               // нечем — берёт
        }
        if (g.Table.Count == 0)
        {
            if (p != g.Attacker) return null;
            return M(MoveKind.Attack, hand[0]);                    // открывает с самой дешёвой
        }
        if (g.Table.Count < g.Limit)
        {
            foreach (var c in hand)
                if (g.RankOnTable(c.Rank) && (c.Suit != g.TrumpSuit || g.Deck.Count == 0))
                    return M(MoveKind.Attack, c);
        }
        if (g.AllBeaten || g.Taking) { if (!g.Passed.Contains(p)) return M(MoveKind.Pass); }
        return null;
    }
}
