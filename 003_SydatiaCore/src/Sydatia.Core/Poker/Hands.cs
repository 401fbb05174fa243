/*
 * Scores poker hands as one integer, where a larger number always means a better hand. Eval finds
 * the category and the deciding ranks, and Pack places the category in bits 20 and up with up to
 * five ranks in four bits each below it. Best tries every 5-card subset through Eval, and Describe
 * and Name read the category and leading ranks back out as text.
 */
using System.Numerics;
using System.Linq;

namespace Sydatia.Core.Poker;

/// Оценка покерных рук: категория в старших битах, ниже — упакованные ранги.
public static class Hands
{
    /// <summary>
    /// A pair of 8s with K, 9, 4 packs as 0x18D940. Missing ranks are padded with zero nibbles, so
    /// every score has the same layout.
    /// </summary>
    static int Pack(int cat, IEnumerable<int> ranks)
    {
        var s = cat;
        var n = 0;
        foreach (var r in ranks.Take(5))
        {
            s = s * 16 + r;
            n++;
        }
        for (; n < 5; n++) s *= 16;
        return s;
    }

    /// <summary>
    /// Ranks are bit positions 2..14, and the ace also sets bit 1 so A-2-3-4-5 counts with high
    /// card 5. Returns the top rank of the highest straight, or 0 if none.
    /// </summary>
    static int Straight(int mask)
    {
        if ((mask & (1 << 14)) != 0) mask |= 1 << 1; // туз как младшая карта
        for (var hi = 14; hi >= 5; hi--)
            if (((mask >> (hi - 4)) & 0b11111) == 0b11111) return hi;
        return 0;
    }

    /// Старшая рука из 7 карт.
    public static int Eval(IEnumerable<Card> cards)
    {
        // Expects at least one card, with ranks 2..14 and suits 0..3.
        var card = cards.ToList();
        var count = new int[15];
        var suitMask = new int[4];
        var all = 0;
        foreach (var c in card)
        {
            count[c.Rank]++;
            suitMask[c.Suit] |= 1 << c.Rank;
            all |= 1 << c.Rank;
        }

        // Флеш / стрит-флеш / роял.
        var fs = Array.FindIndex(suitMask, m => BitOperations.PopCount((uint)m) >= 5);
        // A straight flush is tested first because it outranks every other category.
        if (fs >= 0)
        {
            var sf = Straight(suitMask[fs]);
            if (sf > 0) return Pack(8, [sf]);
        }

        // Ranks are ordered by group size, then by rank, so 9-9-9-K-K-2-5 begins 9, K and the
        // first entry is always the largest group.
        var byCount = Enumerable.Range(2, 13).Reverse().Where(r => count[r] > 0)
            .OrderByDescending(r => count[r]).ThenByDescending(r => r).ToList();
        IEnumerable<int> Rest(params int[] skip) => byCount.Where(r => !skip.Contains(r)).OrderByDescending(r => r);

        var quad = byCount[0];
        if (count[quad] == 4) return Pack(7, new[] { quad }.Concat(Rest(quad).Take(1)));
        // A second set also counts as the pair of a full house.
        if (count[quad] == 3 && byCount.Count > 1 && count[byCount[1]] >= 2)
            return Pack(6, [quad, byCount[1]]); // фулл
        // Pack keeps the top five suited ranks.
        if (fs >= 0) return Pack(5, Enumerable.Range(2, 13).Reverse().Where(r => (suitMask[fs] >> r & 1) != 0)); // флеш
        var st = Straight(all);
        if (st > 0) return Pack(4, [st]);
        if (count[quad] == 3) return Pack(3, new[] { quad }.Concat(Rest(quad).Take(2)));
        // With three pairs, the lowest pair's rank can still serve as the kicker.
        if (count[quad] == 2 && byCount.Count > 1 && count[byCount[1]] == 2) return Pack(2, new[] { quad, byCount[1] }.Concat(Rest(quad, byCount[1]).Take(1)));
        if (count[quad] == 2) return Pack(1, new[] { quad }.Concat(Rest(quad).Take(3)));
        return Pack(0, byCount);
    }

    public static int Category(int score) => score >> 20;

    /// Лучшие 5 из 7 (для вскрытия победителя).
    public static List<Card> Best(IEnumerable<Card> cards)
    {
        var c = cards.ToList();
        if (c.Count <= 5) return c;
        var (best, bs) = (c, -1);
        // With 7 cards all 128 masks are tried, but only the 21 with five bits are scored; on a
        // tie the first found is kept.
        for (var mask = 0; mask < 1 << c.Count; mask++)
        {
            if (BitOperations.PopCount((uint)mask) != 5) continue;
            var h = Enumerable.Range(0, c.Count).Where(i => (mask >> i & 1) == 1).Select(i => c[i]).ToList();
            var s = Eval(h);
            if (s > bs) (bs, best) = (s, h);
        }
        return best;
    }

    static readonly string[] Cats =
    ["Старшая карта", "Пара", "Две пары", "Сет", "Стрит", "Флеш", "Фулл-хаус", "Каре", "Стрит-флеш"];
    /// <summary>
    /// Indexed by rank, so entries 0 and 1 go unused.
    /// </summary>
    static readonly string[] Of = ["", "", "двоек", "троек", "четвёрок", "пятёрок", "шестёрок", "семёрок", "восьмёрок", "девяток", "десяток", "вальтов", "дам", "королей", "тузов"];
    static string R(int r) => r switch { 11 => "J", 12 => "Q", 13 => "K", 14 => "A", _ => r.ToString() };
    /// По-русски: «две пары, 10 и 8», «стрит до 9».
    public static string Describe(int score)
    {
        // hi and lo are the first two packed ranks, each four bits wide.
        int c = Category(score), hi = score >> 16 & 15, lo = score >> 12 & 15;
        return c switch
        {
            0 => "старшая карта " + R(hi),
            1 => "пара " + Of[hi],
            2 => "две пары, " + R(hi) + " и " + R(lo),
            3 => "сет " + Of[hi],
            4 => "стрит до " + R(hi),
            5 => "флеш до " + R(hi),
            6 => "фулл-хаус, " + R(hi) + " и " + R(lo),
            7 => "каре " + Of[hi],
            _ => hi == 14 ? "роял-флеш" : "стрит-флеш до " + R(hi)
        };
    }

    // Короткое название руки: на кнопке и когда она не главная.
    public static string Name(int score)
    {
        int c = Category(score), hi = score >> 16 & 15;
        return c == 8 && hi == 14 ? "Роял-флеш" : Cats[c];
    }
}
