/*
 * Keeps per-game solo results in a JSON file next to the settings file, with no server involved.
 * Load reads the whole object back and falls back to an empty record set on any read or parse
 * error. Add updates one record keyed by game and option and then rewrites the whole object. Line
 * reads back what Add stored, preferring the option last played for that game.
 */
using System.IO;
using System.Text.Json.Serialization;
using Sydatia.Core;
using Sydatia.Core.Solo;

namespace Sydatia.Client.Boards;

/// Рекорды соло-игр — на этом компьютере, без сервера.
internal sealed class SoloRecords
{
    /// <summary>
    /// Keys are game + ":" + option, so each option of a game keeps its own counters and best
    /// result.
    /// </summary>
    public Dictionary<string, Rec> Games { get; set; } = new();
    /// <summary>
    /// Holds the option last played for each game; Line uses it to choose which record to show.
    /// </summary>
    public Dictionary<string, int> Last { get; set; } = new();

    public sealed class Rec
    {
        public int Played { get; set; }
        public int Won { get; set; }
        /// Лучший результат: по времени — минимальное время в секундах, по очкам — максимальное число очков.
        public int? Best { get; set; }
        public bool ByScore { get; set; }
        /// Игра дня: какой день и сколько дней подряд она взята.
        public string? Day { get; set; }
        public int Streak { get; set; }
        public int BestStreak { get; set; }
    }

    /// <summary>
    /// Sits in the same folder as the settings file, under the name solo.json.
    /// </summary>
    private static string FilePath => Path.Combine(Path.GetDirectoryName(Settings.FilePath)!, "solo.json");

    public static SoloRecords Load()
    {
        // A missing file, bad JSON or a literal null all yield a fresh empty instance.
        try { return System.Text.Json.JsonSerializer.Deserialize<SoloRecords>(File.ReadAllText(FilePath)) ?? new SoloRecords(); }
        catch (Exception) { return new SoloRecords(); }
    }
    /// <summary>
    /// I/O and access errors are swallowed, so a result stays in memory even when it can't be
    /// written.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string Fmt(Rec r) => r.ByScore ? Words.Plural(r.Best.GetValueOrDefault(), "очко", "очка", "очков") : SoloBoard.Time(r.Best.GetValueOrDefault());

    /// <summary>Закрепить итог партии — возвращает «новый рекорд» для экрана итогов или null.</summary>
    public string? Add(string game, int option, SoloView v)
    {
        Last[game] = option;
        var key = game + ":" + option;
        if (!Games.TryGetValue(key, out var r)) Games[key] = r = new Rec();
        string? streak = null;
        if (v.Daily is { } day)
        {
            // Replaying the daily game on the same day returns before Played, Won or Best change;
            // only Last is saved.
            if (r.Day == day) { Save(); return "Игру дня ты сегодня уже играл — в рекорды идёт первая попытка"; }
            // Только дата, без времени.
            var prev = DateTime.ParseExact(day, "yyyy-MM-dd", null).AddDays(-1).ToString("yyyy-MM-dd");
            // Streak grows by one only when the stored day is exactly the day before. A loss
            // resets it to 0, and a win after a gap restarts it at 1.
            r.Streak = !v.Won ? 0 : r.Day == prev ? r.Streak + 1 : 1;
            r.BestStreak = Math.Max(r.BestStreak, r.Streak);
            r.Day = day;
            if (v.Won) streak = "серия: " + Words.Plural(r.Streak, "день", "дня", "дней") + " подряд";
        }
        r.Played++;
        string? best = null;
        if (v.Won)
        {
            r.Won++;
            // A positive score makes the result score-based, where higher is better; otherwise
            // seconds are compared, where lower is better. For example, a best of 120 s and a win
            // in 95 s gives "new record".
            var byScore = v.Score > 0;
            var val = byScore ? v.Score : v.Secs;
            var first = r.Best is null;
            // A win with hints still counts in Won but never touches Best.
            if (v.Helped) best = "С подсказками — без рекорда";
            else if (first || (byScore ? val > r.Best : val < r.Best))
            {
                r.Best = val; r.ByScore = byScore;
                best = first ? "Первая победа — это твой рекорд" : "Новый рекорд!";
            }
            else best = "Рекорд — " + Fmt(r);
        }
        Save();
        // When both the record message and the streak message exist they are joined with " · ";
        // either one alone is returned as is.
        return best is null ? streak : streak is null ? best : best + " · " + streak;
    }

    /// <summary>Что вписать в подпись игры: рекорд или серию дня — и чей рекорд, если игра с вариантами.</summary>
    public string? Line(string game)
    {
        // With no remembered option, it falls back to the first key with the game prefix in
        // dictionary order.
        var key = Last.TryGetValue(game, out var o) ? game + ":" + o : Games.Keys.FirstOrDefault(k => k.StartsWith(game + ":"));
        if (key is null || !Games.TryGetValue(key, out var r)) return null;
        // A running daily streak is shown in preference to the best result.
        if (r.Day is not null && r.Streak > 0) return "серия " + Words.Plural(r.Streak, "день", "дня", "дней");
        return r.Best is { } b ? "рекорд " + Fmt(r) : null;
    }
}
