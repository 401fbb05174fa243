/*
 * Defines the JSON message shapes. ClientMsg is the single inbound type: its T string names the
 * kind of message, and the other fields are filled as that kind needs. StateMsg and ErrorMsg are
 * outbound, and each presets its own T.
 */
using System.Text.Json;

namespace Sydatia.Core;

public sealed class ClientMsg
{
    public string T { get; set; } = "";

    public string? Name { get; set; }
    public int Avatar { get; set; }
    public int Color { get; set; }
    public string? Code { get; set; }
    public Guid? ResumeToken { get; set; }
    public string? Game { get; set; }
    public int Option { get; set; }
    /// <summary>
    /// Defaults to -1, so a message that sends no seat can be told apart from seat 0.
    /// </summary>
    public int Seat { get; set; } = -1;
    /// <summary>
    /// Left as an unparsed JsonElement. It is null when the property is absent.
    /// </summary>
    public JsonElement? Move { get; set; }
}

public sealed class SeatInfo
{
    public string? Badge { get; set; }
    public string? BadgeColor { get; set; }
    public string Sub { get; set; } = "";
    public bool Active { get; set; }
    public bool Out { get; set; }
}

public sealed class PlayerView
{
    public string Name { get; set; } = "";
    public bool IsBot { get; set; }
    public int Avatar { get; set; }
    public int Color { get; set; }
    public SeatInfo? Info { get; set; }
}

public sealed class StateMsg
{
    public string T { get; set; } = "state";
    public string Code { get; set; } = "";
    public Guid? ResumeToken { get; set; }
    public bool WaitingForPlayer { get; set; }
    public int You { get; set; }
    public bool Host { get; set; }
    public string Game { get; set; } = "";
    public int Option { get; set; }
    public bool InGame { get; set; }
    public bool Finished { get; set; }
    public Outcome? Outcome { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json serializes the properties of the runtime type rather
    /// than none.
    /// </summary>
    public object? View { get; set; }
    public List<PlayerView> Players { get; set; } = [];
    public string Log { get; set; } = "";
    public string Result { get; set; } = "";
}

public sealed class ErrorMsg
{
    public string T { get; set; } = "error";
    public string Msg { get; set; } = "";
}
