namespace Sydatia.Core;

/// <summary>Каталог игр — один источник правды для хоста и интерфейса.</summary>
public sealed record GameInfo(
    string Id, string Name, string Icon, int Min, int Max, string About,
    Func<string[], Random, IGame, int, IGame> Create,
    string[]? Options = null, (string Name, string[] Items)[]? Settings = null,
    string Group = "cards",
    bool Bots = true,
    bool Chat = true)
{
    /// <summary>«4 игрока» / «3–6 игроков» — под кнопкой каталога.</summary>
    public string Players => Max == 1 ? "на одного" : Min == Max ? $"{Min} игрока" : $"{Min}–{Max} игроков";

    /// <summary>Правила одной строкой.</summary>
    public string Rules => Sydatia.Core.Rules.Of(Id);

    /// <summary>Число вариантов создания: произведение числа вариантов всех настроек, иначе число опций.</summary>
    public int OptionCount => Settings?.Aggregate(1, (n, s) => n * s.Items.Length) ?? Options?.Length ?? 1;

    // Номер варианта — число со смешанным основанием: первая настройка меняется быстрее всех.

    /// <summary>Вес настройки k в номере варианта — произведение числа вариантов всех настроек до неё.</summary>
    int Radix(int k) => Settings!.Take(k).Aggregate(1, (n, s) => n * s.Items.Length);

    /// <summary>Какой вариант параметра k задан номером option.</summary>
    public int Choice(int option, int k) => option / Radix(k) % Settings![k].Items.Length;

    /// <summary>Какой вариант задан каждым параметром игры, по порядку.</summary>
    public int[] Choices(int option) => Enumerable.Range(0, Settings!.Length).Select(k => Choice(option, k)).ToArray();

    /// <summary>Номер option с параметром k, равным choice, — остальные настройки не трогаются.</summary>
    public int WithChoice(int option, int k, int choice) => option + (choice - Choice(option, k)) * Radix(k);
}
