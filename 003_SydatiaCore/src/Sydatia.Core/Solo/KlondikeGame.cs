using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Solo;

/// <summary>«Пасьянс Клондайк»: семь колод с растущим числом карт,
/// четыре дома, карты из колоды — по одной или по три.</summary>
public sealed class KlondikeGame : SolitaireGame
{
    public static readonly string[] Options = ["Из колоды по 1", "Из колоды по 3"];
    /// <summary>
    /// Indices: 0 stock, 1 waste, 2–5 foundations, 6–12 columns.
    /// </summary>
    private static readonly string[] Layout = [.. "stock waste".Split(' '), .. Enumerable.Repeat("found", 4), .. Enumerable.Repeat("tab", 7)];
    private readonly int take;

    public KlondikeGame(string[] names, int deal, int option) : base(names, Layout, deal)
    {
        take = option == 1 ? 3 : 1;
        var d = Shuffled(1, deal, 4);
        int n = 0;
        for (int i = 0; i < 7; i++)
        {
            // Column i gets i + 1 cards, which uses 28 cards in all.
            Piles[6 + i].AddRange(d.GetRange(n, i + 1));   // в i-й колоде i карт лежат рубашкой вверх
            Down[6 + i] = i;
            n += i + 1;
        }
        Piles[0].AddRange(d.Skip(n));   // остаток — в колоду
        Dealt();
    }

    private List<Card> Stock => Piles[0];
    private List<Card> Waste => Piles[1];

    protected override bool CanDraw => Stock.Count + Waste.Count > 0;

    protected override string Draw()
    {
        // Reversing puts the card that was drawn first back on top of the stock, since the top is
        // the last element.
        if (Stock.Count == 0)       // колода пуста — сброс переворачиваем обратно
        {
            if (Waste.Count == 0) return "Колода кончилась";
            Waste.Reverse();
            Stock.AddRange(Waste);
            Waste.Clear();
            return null;
        }
        // Takes fewer cards when the stock runs short.
        for (int i = 0; i < take && Stock.Count > 0; i++)   // из колоды
        {
            Waste.Add(Stock[^1]);
            Stock.RemoveAt(Stock.Count - 1);
        }
        return null;
    }

    protected override bool CanPick(int pile, int index)
    {
        if (Kinds[pile] == "tab") return Run(Piles[pile], index);
        return index == Piles[pile].Count - 1;
    }

    /// <summary>От index и ниже — карты по убыванию с чередованием цветов.</summary>
    public static bool Run(List<Card> p, int index)
    {
        // Each card must differ in colour from the card below it and have an R one higher. A run
        // starting at the last card always passes.
        for (int i = index; i + 1 < p.Count; i++)
            if (p[i].IsRed == p[i + 1].IsRed || R(p[i]) != R(p[i + 1]) + 1) return false;
        return true;
    }

    protected override bool CanDrop(List<Card> cards, int to) => Kinds[to] switch
    {
        "found" => ToFound(Piles[to], cards),
        "tab" => Piles[to].Count == 0 ? R(cards[0]) == 13 : OnTab(Piles[to][^1], cards[0]),
        _ => false,
    };

    /// <summary>В дом — по одной карте той же масти, начиная с туза.</summary>
    public static bool ToFound(List<Card> f, List<Card> cards) => cards.Count == 1 && (f.Count == 0
        ? R(cards[0]) == 1 : f[^1].Suit == cards[0].Suit && R(cards[0]) == R(f[^1]) + 1);

    /// <summary>На колоду — карта другого цвета на единицу младше.</summary>
    public static bool OnTab(Card top, Card c) => top.IsRed != c.IsRed && R(top) == R(c) + 1;

    protected override void After()
    {
        // The game finishes itself once the stock and waste are empty and no card is face down.
        // All cards then go to piles 2–5, one suit per pile in ascending R, so Home becomes 52.
        if (Stock.Count + Waste.Count > 0 || Down.Any(d => d > 0)) return;
        var all = Of("tab").SelectMany(t => Piles[t]).Concat(Of("found").SelectMany(f => Piles[f])).ToList();
        foreach (var i in Of("tab").Concat(Of("found"))) Piles[i].Clear();
        int h = 2;      // всё открыто — раскладываем по домам, каждую масть по возрастанию
        foreach (var g in all.GroupBy(c => c.Suit)) Piles[h++].AddRange(g.OrderBy(R));
    }

    public override bool Won => Home == 52;
    public override int Home => Of("found").Sum(f => Piles[f].Count);
}
