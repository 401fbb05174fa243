/*
 * Holds a card game's moves and state as plain settable properties with no logic of their own:
 * PrefMove describes one action by its kind, with an optional number, card or card list;
 * PrefTrickCard ties a played card to a seat; and PrefView gathers the game snapshot, grouped by
 * phase, for callers to fill.
 */
namespace Sydatia.Core.Pref;

public sealed class PrefMove
{
    public PKind Kind { get; set; }
    public int Value { get; set; }
    public Card Card { get; set; }
    public List<Card> Cards { get; set; } = [];
}

public sealed class PrefTrickCard
{
    public int Seat { get; set; }
    public Card Card { get; set; }
}

public sealed class PrefView
{
    // секретное
    public List<Card> Hand { get; set; } = [];
    public int[] Cards { get; set; } = []; //по местам: сколько карт

    //видно всем
    public PPhase Phase { get; set; }
    public int Deal { get; set; }
    public int Dealer { get; set; }
    public int Turn { get; set; }
    /// <summary>
    /// Starts at -1, as do the other seat and index fields below, so an unset value stays distinct
    /// from seat or suit 0.
    /// </summary>
    public int Control { get; set; } = -1;
    public List<Card>? Prikup { get; set; }

    // Сочинка
    public bool Raspasy { get; set; }
    public int RaspMult { get; set; }
    public bool OpenWhist { get; set; }
    public List<Card>[] Open { get; set; } = [];
    // Торги
    public int Bid { get; set; } = -1;
    public int Bidder { get; set; } = -1;
    public List<int> Bids { get; set; } = [];
    public string[] Said { get; set; } = []; //кто что сказал
    public int Declarer { get; set; } = -1;
    public int Contract { get; set; } = -1;
    public int Limit { get; set; }
    public bool[] Whisting { get; set; } = [];
    public bool CanHalf { get; set; }
    // Розыгрыш
    public int LeadSuit { get; set; } = -1;
    public List<PrefTrickCard> Trick { get; set; } = [];
    public List<PrefTrickCard> LastTrick { get; set; } = [];
    public int LastTaker { get; set; } = -1;
    public int[] Tricks { get; set; } = [];
    public int[] Pulya { get; set; } = [];
    public int[] Gora { get; set; } = [];
    /// <summary>
    /// Jagged, with one inner array per entry and each row sized on its own.
    /// </summary>
    public int[][] Whists { get; set; } = [];
    public bool ChooseOpen { get; set; }
    public List<Card> Legal { get; set; } = [];
}
