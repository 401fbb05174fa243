/*
 * Stores user preferences as JSON in the roaming application-data folder. Load falls back to
 * defaults when the file is missing or unreadable, and Save creates the folder and ignores I/O and
 * permission errors. Avatar and Color start random, and saving keeps the first values chosen.
 */
using System.IO;
using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Client;

internal sealed class Settings
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "localhost";
    public bool Muted { get; set; }
    public double Volume { get; set; } = 0.7;
    public bool MusicMuted { get; set; }
    public double MusicVolume { get; set; } = 0.07;
    /// <summary>
    /// Only used when the file has no Avatar value, because deserialization overwrites it.
    /// </summary>
    public int Avatar { get; set; } = Random.Shared.Next(Protocol.AvatarCount);
    public int Color { get; set; } = Random.Shared.Next(Protocol.ColorCount);
    public string Game { get; set; } = "durak";
    public int Option { get; set; }
    public bool PokerBb { get; set; }
    public bool FourColor { get; set; }

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SydatiaOnServer", "settings.json");

    public static Settings Load()
    {
        Settings s;
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch (Exception) { s = new(); }
        if (s.Game is "nardy-long" or "nardy-short")  // старый формат: вариант нард хранился в названии игры
        {
            // Example: "nardy-short" becomes Game "nardy" with Option 1, and "nardy-long" becomes
            // Option 0.
            s.Option = s.Game == "nardy-short" ? 1 : 0;
            s.Game = "nardy";
        }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // настройки не сохранились — не беда
    }
}
