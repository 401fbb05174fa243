/*
 * Builds a seven-letter anagram round from BukvoedGame.Words. The letters come from a randomly
 * drawn seven-letter word, and All holds every listed word of three or more letters that those
 * letters can spell. Each typed word goes through Apply, which normalizes it and checks it before
 * adding it to Found and the score. The round ends on giving up, on finding every word in All, or
 * when Tick sees the clock reach Seconds; only then does View reveal All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydatia.Core.Bukvoed;

namespace Sydatia.Core.Solo;

/// <summary>Анаграммы: из семи букв за две минуты сложить как можно больше существительных.
/// Чем длиннее слово, тем больше очков.</summary>
public sealed class AnagramGame : SoloGame<WordMove>
{
    public const int Seconds = 120;
    public static readonly string[] Options = ["Буквы дня", "Случайные буквы"];
    public const int Len = 7;
    public const int MinLen = 3;
    public readonly string Letters;
    public readonly List<string> All;
    public List<string> Found { get; } = [];

    public AnagramGame(string[] names, Random rng, int option) : this(names, DayOr(option, rng, 0)) { }

    private AnagramGame(string[] names, (Random, string) d) : base(names, d.Item2)
    {
        // Буквы берём из семибуквенного слова: есть, из чего собрать словечки
        var bases = BukvoedGame.Words.Where(w => w.Length == Len)
            .OrderBy(w => w, StringComparer.Ordinal).ToList();
        string first;
        List<string> words;
        do
        {
            // The base word is redrawn until its letters spell at least 12 words. Because bases is
            // sorted ordinally first, the same Random sequence always picks the same word,
            // whatever order Words enumerates in.
            first = bases[d.Item1.Next(bases.Count)];
            words = Within(first);
        } while (words.Count < 12);
        // порядок букв — не как в слове: иначе в начале всегда есть подсказка
        Letters = new string(first.OrderBy(_ => d.Item1.Next()).ToArray());
        // Within returns the words longest first, then in ordinal order.
        All = words;
        StartClock();
    }

    /// <summary>
    /// Takes the letters as given, with no minimum word count, for a single seat "T".
    /// </summary>
    public AnagramGame(string letters) : base(["T"])
    {
        Letters = letters;
        All = Within(letters);
        StartClock();
    }

    public static bool Fits(string word, string letters)
    {
        // Each letter of the word takes one copy out of the pool, and All stops at the first
        // Remove that returns false. So repeated letters need repeated copies: "тот" against "тор"
        // fails on the second "т".
        var pool = letters.ToList();
        return word.All(pool.Remove);
    }

    private static List<string> Within(string letters) =>
        BukvoedGame.Words.Where(w => w.Length >= MinLen && w.Length <= letters.Length
            && Fits(w, letters)).OrderByDescending(w => w.Length)
            .ThenBy(w => w, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Lengths of 7 or more score 10; shorter words are rejected by Apply before this is reached.
    /// </summary>
    public static int Points(string w) => w.Length switch { 3 => 1, 4 => 2, 5 => 4, 6 => 6, _ => 10 };

    protected override string Apply(int seat, WordMove m)
    {
        if (m.Give) { End(); return null; }
        // Duplicates and dictionary lookups are checked on this normalized form, so "Ёж " and "еж"
        // count as the same word. The cheap length and letter checks run before the dictionary
        // lookup.
        var w = m.Word.Trim().ToLowerInvariant().Replace('ё', 'е');
        if (w.Length < MinLen) return $"Слово — от {MinLen} букв";
        if (!Fits(w, Letters)) return "Из этих букв так не сложить";
        if (Found.Contains(w)) return "Это слово уже есть";
        if (!BukvoedGame.IsWord(w)) return "Такого существительного нет в словаре";
        Found.Add(w); Score += Points(w);
        Count();
        Log = $"«{w}» +{Points(w)}";
        // Finding the last word of All ends the game early, without waiting for the clock.
        if (Found.Count == All.Count) End();
        return null;
    }

    private void End()
    {
        // The game counts as won if any points were scored.
        Log = "Время!";
        Finish(Score > 0, Score > 0
            ? $"{Words.Plural(Found.Count, "слово", "слова", "слов")} из {All.Count}"
            : "Ни одного слова");
    }

    public override bool Tick()
    {
        // Returns true only on the tick that ends the game; once Finished is set, later ticks do
        // nothing.
        if (Finished || Secs < Seconds) return false;
        End(); ForceVersion();
        return true;
    }

    public override WordMove Bot(int seat, Random rng)
    {
        var left = All.Where(w => !Found.Contains(w)).ToList();
        // The bot adds random unfound words until it has three, then gives up.
        return Found.Count < 3 && left.Count != 0 ? new WordMove { Word = left[rng.Next(left.Count)] } : new WordMove { Give = true };
    }

    public override object View(int me) => Fill(new AnagramView
    {
        Letters = Letters,
        Found = Found,
        Possible = All.Count,
        All = Finished ? All : null,    // что ещё можно было сложить — когда игра кончилась
        Limit = Seconds,
    });
}
