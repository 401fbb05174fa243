using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Solo;

/// <summary>«Свободная ячейка»: четыре ячейки, четыре дома и восемь открытых колод.
/// Правила домов и колод — как в <see cref="KlondikeGame"/>.</summary>
public sealed class FreeCellGame : SolitaireGame
{
    private static readonly string[] Layout = [.. Enumerable.Repeat("cell", 4), .. Enumerable.Repeat("found", 4), .. Enumerable.Repeat("tab", 8)];

    public FreeCellGame(string[] names, int deal) : base(names, Layout, deal)
    {
        var d = Shuffled(1, deal, 4);
        // Card i goes to column i % 8 (piles 8–15). With 52 cards the first four columns get 7 and
        // the rest get 6.
        for (int i = 0; i < d.Count; i++)
            Piles[8 + i % 8].Add(d[i]);
        Dealt();
    }

    protected override bool CanPick(int pile, int index)
    {
        if (Kinds[pile] == "tab") return KlondikeGame.Run(Piles[pile], index);
        return index == Piles[pile].Count - 1;      // из ячеек и домов — только верхнюю
    }

    /// <summary>Сколько карт можно перенести разом: свободные ячейки и пустые колоды, кроме целевой.</summary>
    public int Capacity(int to)
    {
        var free = Of("cell").Count(c => Piles[c].Count == 0);
        var empty = Of("tab").Count(t => t != to && Piles[t].Count == 0);
        // Each free cell adds one card and each empty column doubles the total. With 2 free cells
        // and 1 empty column: 3 << 1 = 6. An empty target is excluded because it receives the run.
        return (free + 1) << empty;
    }

    /// <summary>
    /// Unlike Klondike, an empty column here accepts any card.
    /// </summary>
    protected override bool CanDrop(List<Card> cards, int to) => Kinds[to] switch
    {
        "cell" => cards.Count == 1 && Piles[to].Count == 0,
        "found" => KlondikeGame.ToFound(Piles[to], cards),
        "tab" => cards.Count <= Capacity(to) &&
                 (Piles[to].Count == 0 || KlondikeGame.OnTab(Piles[to][^1], cards[0])),
        _ => false,
    };

    public override bool Won => Home == 52;
    public override int Home => Of("found").Sum(f => Piles[f].Count);
}
