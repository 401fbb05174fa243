/*
 * Runs a multi-seat Texas hold'em table with rising blinds, side pots, turn timers with time
 * banks, agreed pauses, an away status and simple bots. PokerGame keeps the table in parallel
 * per-seat arrays indexed by seat number. Moves go through Apply, which returns an error message
 * or null when accepted, and Tick must be polled to apply timeouts, step all-in run-outs and end
 * the reveal phase. A hand flows from StartHand through betting rounds (RoundDone, EndRound,
 * DealBoard) to Award, then a timed reveal, then the next StartHand. View builds a per-seat
 * snapshot that hides other players' cards, and Bot chooses moves from sampled win chances.
 */
using System.Text.Json.Serialization;

namespace Sydatia.Core.Poker;

/// <summary>
/// Call covers both check and call. Next advances a run-out or ends the reveal. Time spends a time
/// bank. PauseYes lifts an active pause. Show reveals one hole card. Fox peeks at undealt cards.
/// </summary>
public enum PKind { Fold, Call, Raise, Next, Time, Away, Pause, PauseNo, PauseYes, Back, Show, Fox }

public sealed class PokerMove
{
    /// <summary>
    /// For Raise this is the total bet the player raises to on this street. For Show it is the hole
    /// card index, 0 or 1.
    /// </summary>
    public PKind Kind { get; set; }
    public int Amount { get; set; }
}

/// <summary>Card in view: null = back (face hidden).</summary>
public sealed class PokerSeatView
{
    public string Name { get; set; } = "";
    public List<Card?> Hole { get; set; } = [];
    public int Won { get; set; }
    public string? Hand { get; set; }
    public bool Folded { get; set; }
}

public sealed class PokerHandView
{
    public int No { get; set; }
    public List<Card> Board { get; set; } = [];
    public List<string> Actions { get; set; } = [];
    public List<PokerSeatView> Seats { get; set; } = [];
}

public sealed class PokerView
{
    /// <summary>
    /// Entry is null for seats not dealt in, or for seats whose cards are fully hidden. Inside a
    /// list, null marks a single hidden card.
    /// </summary>
    public List<Card?>[] Hole { get; set; } = [];
    public List<Card> Board { get; set; } = [];
    public int[] Chips { get; set; } = [];
    public int[] Bets { get; set; } = [];
    public bool[] Folded { get; set; } = [];
    public bool[] AllIn { get; set; } = [];
    public bool[] Out { get; set; } = [];
    public bool[] InHand { get; set; } = [];
    public string[] Acts { get; set; } = [];
    public List<PokerHandView> History { get; set; } = [];
    public bool[] Away { get; set; } = [];
    public int[] TimeBanks { get; set; } = [];
    public int[] Places { get; set; } = [];
    public bool Waiting { get; set; }
    public int Checks { get; set; }
    public int Pot { get; set; }
    public int Turn { get; set; }
    public int Dealer { get; set; }
    public int SbSeat { get; set; }
    public int BbSeat { get; set; }
    public int CurrentBet { get; set; }
    public int ToCall { get; set; }
    public int MinRaiseTo { get; set; }
    public int MaxRaiseTo { get; set; }
    public bool CanRaise { get; set; }
    public bool Reveal { get; set; }
    public int[] Won { get; set; } = [];
    public string? MyHand { get; set; }
    public int Sb { get; set; }
    public int Bb { get; set; }
    public int Ante { get; set; }
    public int TimeLeft { get; set; }
    public bool Paused { get; set; }
    public int PauseAsk { get; set; }
    public int ResumeIn { get; set; }
    public List<Card> WinCards { get; set; } = [];
    public int HandNo { get; set; }
    public int LevelIn { get; set; }
    public bool RunOut { get; set; }
    /// <summary>
    /// Win share in hundredths of a percent (5000 means 50%), or -1 for seats not live.
    /// </summary>
    public int[] Equity { get; set; } = [];
    public List<Card>[] Outs { get; set; } = [];
    public List<Card>[] FlushOuts { get; set; } = [];
    public string?[] HandNames { get; set; } = [];
    public bool[] MyShown { get; set; } = [];
    public bool CanShow { get; set; }
    public bool CanFox { get; set; }
    public List<Card>? Fox { get; set; }
}

/// <summary>Texas hold'em: 2 cards, flop/turn/river, betting with timer.</summary>
public sealed class PokerGame : Game<PokerMove>
{
    /// <summary>
    /// Combined chips at the start, stack times seat count. The value is fixed, because chips only
    /// move between seats.
    /// </summary>
    public int Total { get; }
    public int[] Chips { get; }
    public List<Card>[] Hole { get; }
    public bool[] Folded { get; }
    public bool[] AllIn { get; }
    public bool[] Out { get; }     // out of the game (no chips left)
    public bool[] InHand { get; }  // dealt cards this hand
    public int[] Bet { get; }
    /// <summary>
    /// Unlike Bet, which is cleared each street, this keeps growing over the whole hand. Award
    /// slices pots from these values.
    /// </summary>
    public int[] Contrib { get; }  // whole-hand contribution (for side pots)
    public List<Card> Board { get; } = [];

    /// <summary>
    /// After Award the chips have already moved to the winners, so the pot reads 0 rather than the
    /// spent contributions.
    /// </summary>
    public int Pot => awarded ? 0 : Contrib.Sum();
    public int Turn { get; private set; } = -1;
    public bool Reveal { get; private set; }

    /// <summary>Clock source.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// pauseAsk holds the seat waiting for agreement to pause, or -1. revealMs is how long the
    /// reveal lasts before Tick starts the next hand.
    /// </summary>
    private int pauseAsk = -1, revealMs = RevealMs;
    private List<Card> winCards = [];
    private List<string> actions = [];
    /// <summary>
    /// The last hands played, capped at 20 by Award. Each entry holds copies of the board, hole
    /// cards, winnings, fold, in-hand and shown flags, per-card shows, hand names and the action
    /// log.
    /// </summary>
    private readonly List<(int No, List<Card> Board, List<Card>[] Hole, int[] Won, bool[] Folded, bool[] InHand, bool[] Shown, (bool[][] ShowCard, string[] Names, List<string> Actions) Extra)> history = [];
    /// <summary>
    /// acted marks seats that acted since the last full raise. shown marks seats whose whole hand
    /// is face up.
    /// </summary>
    private readonly bool[] acted, shown;
    /// <summary>
    /// Raises this street per seat. Bot uses it to stop raising after two.
    /// </summary>
    private readonly int[] raises;
    private readonly int[] won;
    /// <summary>
    /// Undealt cards. DealBoard and Fox read from its front.
    /// </summary>
    private List<Card> deck = [];
    private readonly string[] acts;
    private readonly bool[] fox, away;
    /// <summary>
    /// Per seat, two flags marking hole cards shown one at a time after the hand.
    /// </summary>
    private bool[][] showCard;
    /// <summary>
    /// Consecutive turns lost to timeout. Two in a row set the seat away.
    /// </summary>
    private readonly int[] misses;
    private readonly int[] timeBanks;
    /// <summary>
    /// Finishing position. 0 means still playing.
    /// </summary>
    private readonly int[] place;
    /// <summary>
    /// True while every remaining player but at most one is all-in and the board is dealt card by
    /// card on Tick.
    /// </summary>
    private bool runout;
    private readonly int[] equity;
    private List<Card>[] outs, flushOuts;
    private int dealer = -1;
    /// <summary>
    /// lastRaise is the size of the last full raise and sets the minimum next raise.
    /// </summary>
    private int sbSeat, bbSeat, currentBet, lastRaise;
    /// <summary>
    /// waiting means nobody active is at the table. awarded means this hand's pot is already paid
    /// out.
    /// </summary>
    private bool waiting, awarded;
    private int hands, checks;
    private readonly Random rng;
    private readonly int startSb, every;
    private int sb, bb, ante;
    private readonly double mult;
    private readonly bool anteOn;

    public const int TurnSeconds = 30;
    public const int BankSeconds = 15;
    public const int Banks = 3;
    /// <summary>
    /// deadline ends the current turn. stepAt times run-out and reveal steps. pausedAt marks when
    /// the pause began, so timers can be shifted on resume.
    /// </summary>
    private DateTime deadline, stepAt, pausedAt;
    private bool paused;
    private DateTime? resumeAt;
    private const int RevealMs = 5000, IdleMs = 2000;

    public PokerGame(string[] names, Random rng, int[] choices) : base(names)
    {
        // Hold'em needs at least two seats.
        if (N < 2) throw new ArgumentOutOfRangeException(nameof(names));
        this.rng = rng;
        // choices holds indexes into the Settings rows, in order: stack, small blind, level
        // length, growth factor and ante switch.
        startSb = Sbs[choices[1]];
        every = Every[choices[2]];
        mult = Mults[choices[3]];
        anteOn = choices[4] == 1;
        // Stack counted in big blinds. For example, choice 1 with a small blind of 25 gives 100 ×
        // 25 × 2 = 5000 chips per seat.
        var stack = Stacks[choices[0]] * startSb * 2;
        Total = stack * N;
        Chips = Enumerable.Repeat(stack, N).ToArray();
        Hole = Enumerable.Range(0, N).Select(_ => new List<Card>()).ToArray();
        Folded = new bool[N]; AllIn = new bool[N]; Out = new bool[N]; InHand = new bool[N];
        Bet = new int[N]; Contrib = new int[N]; acted = new bool[N];
        raises = new int[N]; won = new int[N]; shown = new bool[N];
        acts = new string[N]; fox = new bool[N]; away = new bool[N];
        misses = new int[N]; timeBanks = Enumerable.Repeat(Banks, N).ToArray();
        place = new int[N];
        equity = Enumerable.Repeat(-1, N).ToArray(); outs = NoOuts(); flushOuts = NoOuts();
        showCard = NewShow();
        // StartHand moves the button with Next from this value. The first dealer is therefore the
        // first seated seat at or after rng.Next(N).
        dealer = rng.Next(N) - 1; // first hand: random dealer
        StartHand();
    }

    /// <summary>Replaces the remaining deck.</summary>
    public void SetDeck(IEnumerable<Card> cards) => deck = [.. cards];

    public int Dealer => dealer;
    public int SbSeat => sbSeat;
    public int BbSeat => bbSeat;

    /// <summary>
    /// Walks clockwise from the seat after from, wrapping once around the table. It returns the
    /// first seat that passes ok, or -1 if none does. The from seat itself is checked last.
    /// </summary>
    private int Next(int from, Func<int, bool> ok)
    {
        for (int k = 1; k <= N; k++)
        {
            // The double modulo keeps q in range even when from is negative. From -1 the first
            // candidate is seat 0.
            int q = ((from + k) % N + N) % N;
            if (ok(q)) return q;
        }
        return -1;
    }

    private bool[][] NewShow() => Enumerable.Range(0, N).Select(_ => new bool[2]).ToArray();

    /// <summary>
    /// Log shows the latest line, while actions keeps the whole log of the hand for history.
    /// </summary>
    private void Say(string text)
    {
        Log = text;
        actions.Add(text);
    }

    /// <summary>
    /// Every change of turn restarts the 30-second turn clock.
    /// </summary>
    private void SetTurn(int p)
    {
        Turn = p;
        deadline = Clock().AddSeconds(TurnSeconds);
    }

    /// <summary>
    /// Live means still contesting this hand. Seated means has chips. Active means seated and not
    /// away. CanAct means live and not all-in.
    /// </summary>
    private bool Live(int p) => InHand[p] && !Folded[p];
    private bool Seated(int p) => !Out[p];
    private bool Active(int p) => !Out[p] && !away[p];
    private bool CanAct(int p) => Live(p) && !AllIn[p];

    /// <summary>Rounds a blind to a tidy number; the step grows with its size.</summary>
    private static int Nice(double x)
    {
        // For example, 37.5 with step 5 gives Math.Round(7.5) = 8, so 40. 56.25 gives 11.25, so
        // 55.
        int step = x < 20 ? 1 : x < 100 ? 5 : x < 1000 ? 25 : 100;
        return Math.Max(1, (int)Math.Round(x / step) * step);
    }

    /// <summary>
    /// Resets per-hand state, posts antes and blinds, deals two cards to each playing seat and
    /// gives the turn to the seat after the big blind. It branches when fewer than two seats are
    /// active.
    /// </summary>
    private void StartHand()
    {
        // Seats at zero chips leave before anything is counted, so they take no button, blind or
        // cards.
        foreach (int p in Enumerable.Range(0, N))
            if (Chips[p] == 0) Out[p] = true;
        int seated = Enumerable.Range(0, N).Count(Seated);
        int active = Enumerable.Range(0, N).Count(Active);
        // Blinds are not posted here, and the hand counter does not advance. Back calls StartHand
        // again when someone returns.
        if (active == 0)
        {
            // Nobody can act — everyone is out or away.
            // The game waits for someone to return.
            waiting = true;
            runout = Reveal = false;
            awarded = true;
            Board.Clear();
            Turn = -1;
            foreach (int p in Enumerable.Range(0, N))
            {
                InHand[p] = Folded[p] = AllIn[p] = fox[p] = false;
                Bet[p] = 0;
                acts[p] = null;
                Hole[p].Clear();
            }
            Log = "Пауза: все отошли — ждём, кто вернётся";
            return;
        }
        waiting = false;
        hands++;
        // Blind level from the hand count. With every = 5, hands 1 to 5 are level 0 and hand 6 is
        // level 1.
        int lvl = (hands - 1) / every;
        sb = Nice(startSb * Math.Pow(mult, lvl));
        bb = sb * 2;
        // A tenth of the big blind, at least 1. A big blind of 50 gives an ante of 5.
        ante = anteOn ? Math.Max(1, bb / 10) : 0;
        dealer = Next(dealer, Seated);
        // Heads-up the dealer posts the small blind. Otherwise the next seated player does.
        sbSeat = seated == 2 ? dealer : Next(dealer, Seated);
        bbSeat = Next(sbSeat, Seated);
        // A fresh shuffled deck every hand. Blinds and antes are taken only from seated players,
        // including away ones.
        deck = Card.Deck(2, rng);
        Board.Clear();
        runout = awarded = Reveal = false;
        winCards = [];
        Array.Fill(equity, -1);
        outs = NoOuts();
        flushOuts = NoOuts();
        showCard = NewShow();
        actions = [];
        foreach (int p in Enumerable.Range(0, N))
        {
            // Away seats are not dealt in. With only one active seat, nobody is dealt in and
            // BlindsOnly settles the hand.
            InHand[p] = Active(p) && active >= 2;
            Folded[p] = AllIn[p] = acted[p] = shown[p] = false;
            Bet[p] = Contrib[p] = raises[p] = won[p] = 0;
            acts[p] = null;
            fox[p] = false;
            Hole[p].Clear();
            if (InHand[p])
            {
                Hole[p].AddRange(deck.Take(2));
                deck.RemoveRange(0, 2);
            }
        }
        // Antes go only into Contrib, not Bet, so they do not count toward the street's amount to
        // call.
        if (ante > 0)
            for (int p = 0; p < N; p++)
                if (Seated(p)) Put(p, Math.Min(ante, Chips[p]), false);
        // A short stack posts what it has and becomes all-in through Put.
        Put(sbSeat, Math.Min(sb, Chips[sbSeat]), true);
        Put(bbSeat, Math.Min(bb, Chips[bbSeat]), true);
        if (active == 1)
        {
            // Alone at the table: just take the blinds back - no play.
            BlindsOnly();
            return;
        }
        // Preflop the big blind is the bet to match, and the minimum raise adds another big blind.
        currentBet = bb;
        lastRaise = bb;
        Say($"Раздача {hands}: блайнды {sb}/{bb}{(ante > 0 ? $", анте {ante}" : "")}");
        // Extra delay grows with the number of cards dealt. Three players give 600 + 3 × 2 × 80 =
        // 1080.
        Pause = 600 + Enumerable.Range(0, N).Count(x => InHand[x]) * 2 * 80;
        SetTurn(Next(bbSeat, CanAct));
        // If the blinds left nobody able to act, or the round is already settled, move on at once.
        if (Turn < 0 || RoundDone()) EndRound();
    }

    private void Put(int p, int amount, bool bet)
    {
        Chips[p] -= amount;
        Contrib[p] += amount;
        if (bet) Bet[p] += amount;
        // Only a seat in the hand becomes all-in. Blinds taken from a seat not dealt in leave its
        // flags unchanged.
        if (Chips[p] == 0 && InHand[p]) AllIn[p] = true;
    }

    /// <summary>Only one active seat remains: it takes the blinds without
    /// playing the hand.</summary>
    private void BlindsOnly()
    {
        // Takes the whole pot, including blinds and antes posted by away seats.
        int win = Enumerable.Range(0, N).First(Active);
        int pot = Contrib.Sum();
        Turn = -1;
        Split([win], pot);
        awarded = Reveal = true;
        Say($"{Names[win]} забирает блайнды");
        // Shorter reveal than after a played hand, so Tick starts the next hand sooner.
        revealMs = Pause = IdleMs;
        stepAt = Clock();
        Busts();
    }

    /// <summary>
    /// A betting round ends when nobody can act, or when one player can act and has matched the
    /// highest live bet (everyone else is all-in). Otherwise it ends when every player who can act
    /// has acted since the last full raise and matched currentBet.
    /// </summary>
    private bool RoundDone()
    {
        var canAct = Enumerable.Range(0, N).Where(CanAct).ToList();
        if (canAct.Count == 0) return true;
        if (canAct.Count == 1 && Bet[canAct[0]] >= Enumerable.Range(0, N).Where(Live).Max(p => Bet[p])) return true;
        return canAct.All(p => acted[p] && Bet[p] == currentBet);
    }

    /// <summary>
    /// Called when RoundDone is true. It either goes to showdown, starts an all-in run-out, or
    /// deals the next street and resets the round.
    /// </summary>
    private void EndRound()
    {
        if (Board.Count == 5) { Showdown(); return; }
        // With at most one seat able to bet, no more betting is possible. Hands turn face up, and
        // Tick deals the rest of the board step by step.
        if (Enumerable.Range(0, N).Count(CanAct) <= 1)
        {
            runout = true;
            for (int p = 0; p < N; p++) { Bet[p] = 0; acts[p] = null; }
            foreach (int p in Enumerable.Range(0, N).Where(Live)) shown[p] = true;
            CalcEquity();
            Say("Ва-банк — открываем карты");
            stepAt = Clock();
            Pause = 2200;
            return;
        }
        DealBoard();
        foreach (int p in Enumerable.Range(0, N)) { Bet[p] = 0; acted[p] = false; raises[p] = 0; acts[p] = null; }
        currentBet = 0;
        // Each street opens with a zero bet, and the minimum bet is one big blind.
        lastRaise = bb;
        // After the flop, the first seat clockwise from the dealer that can act goes first.
        SetTurn(Next(dealer, CanAct));
        Say(StreetLog());
        Pause = 1100;
    }

    private string StreetLog() => Board.Count switch
    {
        3 => "Флоп: " + string.Join(" ", Board),
        4 => $"Тёрн: {Board[3]}",
        _ => $"Ривер: {Board[4]}",
    };

    /// <summary>One step of the run-out: deal the next card, redo equities.</summary>
    private void RunStep()
    {
        // Reached on the Tick after the river was dealt, so the river stays visible with its
        // equities before the showdown.
        if (Board.Count == 5) { runout = false; Showdown(); return; }
        foreach (int p in Enumerable.Range(0, N)) Bet[p] = 0;
        DealBoard();
        Say(StreetLog());
        stepAt = Clock();
        Pause = Board.Count == 5 ? 3200 : 2200;
        CalcEquity();
    }

    /// <summary>Win shares of each live player for the current board - exact
    /// over all runouts on flop/turn, random simulation on the preflop.</summary>
    private void CalcEquity()
    {
        // Cards in live hands and on the board are removed from a fresh deck, so only unseen cards
        // are drawn. Folded hands stay in the pool.
        var live = Enumerable.Range(0, N).Where(Live).ToList();
        var known = live.SelectMany(p => Hole[p]).Concat(Board).ToHashSet();
        var rest = Card.Deck(2, rng).Where(c => !known.Contains(c)).ToArray();
        // 0 after the river scores the board once. 1 on the turn tries each remaining card. 2 on
        // the flop tries every pair. 5 preflop uses 1500 random draws.
        int need = 5 - Board.Count;
        var share = new double[N];
        int runs = 0;
        void Score(IEnumerable<Card> extra)
        {
            var board = Board.Concat(extra).ToList();
            var sc = live.ToDictionary(p => p, p => Hands.Eval([.. Hole[p], .. board]));
            int best = sc.Values.Max();
            var win = live.Where(p => sc[p] == best).ToList();
            foreach (int p in win) share[p] += 1.0 / win.Count;
            runs++;
        }
        // Each Score call splits one unit among the players tied for the best Hands.Eval value.
        // Higher values win, so a two-way tie adds 0.5 to each.
        if (need == 0) Score([]);
        else if (need == 1) foreach (var c in rest) Score([c]);
        else if (need == 2)
            for (int i = 0; i < rest.Length; i++)
                for (int j = i + 1; j < rest.Length; j++)
                    Score([rest[i], rest[j]]);
        else
            for (int it = 0; it < 1500; it++)
            {
                // Partial Fisher-Yates shuffle: only the first need slots are randomised, which is
                // all that Score reads.
                for (int i = 0; i < need; i++)
                {
                    int j = i + rng.Next(rest.Length - i);
                    (rest[i], rest[j]) = (rest[j], rest[i]);
                }
                Score(rest.Take(need));
            }
        // share over runs scaled to hundredths of a percent. A share of 0.5 per run gives 5000.
        for (int p = 0; p < N; p++)
            equity[p] = live.Contains(p) ? (int)Math.Round(10000.0 * share[p] / runs) : -1;
        outs = NoOuts();
        flushOuts = NoOuts();
        if (Board.Count is 3 or 4) // outs only exist before the last card
        {
            var now = live.ToDictionary(p => p, p => Hands.Eval([.. Hole[p], .. Board]));
            int lead = now.Values.Max();
            // Only players behind on the current board get outs. An out is a card that, added as
            // the next board card, puts them strictly ahead of every other live hand.
            foreach (int p in live.Where(p => now[p] < lead))
                foreach (var c in rest.OrderBy(c => c.Suit).ThenByDescending(c => c.Rank))
                {
                    var board = Board.Append(c).ToList();
                    int mine = Hands.Eval([.. Hole[p], .. board]);
                    // Cards whose resulting hand has Hands.Category 5 or 8 go to flushOuts, and
                    // all others to outs. Ties do not count.
                    if (live.Where(q => q != p).All(q => Hands.Eval([.. Hole[q], .. board]) < mine))
                        (Hands.Category(mine) is 5 or 8 ? flushOuts : outs)[p].Add(c);
                }
        }
    }

    private List<Card>[] NoOuts() => Enumerable.Range(0, N).Select(_ => new List<Card>()).ToArray();

    /// <summary>
    /// Polled to advance time-driven state. Returns true when something changed. It handles pause
    /// resume, run-out steps, the end of the reveal and turn timeouts, and only one of them applies
    /// per call.
    /// </summary>
    public override bool Tick()
    {
        if (Finished) return false;
        var now = Clock();
        // Pause ends once its resume time has come; timers shift by the time it lasted.
        if (paused)
        {
            // A pause without a resume time waits forever. The shift keeps the turn clock and step
            // timer at the same remaining time they had when the pause began.
            if (resumeAt is not { } r || now < r) return false;
            var d = now - pausedAt;
            deadline += d;
            stepAt += d;
            paused = false;
            resumeAt = null;
            Log = "Игра продолжается";
            return true;
        }
        if (waiting) return false;
        if (runout)
        {
            // River steps are held 3.5 s, earlier streets 2.5 s. The Next move goes in as seat 0,
            // since either of these phases accepts Next from any seat.
            if (now - stepAt > TimeSpan.FromMilliseconds(Board.Count == 5 ? 3500 : 2500))
                return Do(0, new PokerMove { Kind = PKind.Next }) == null;
            return false;
        }
        if (Reveal)
        {
            if (now - stepAt > TimeSpan.FromMilliseconds(revealMs))
                return Do(0, new PokerMove { Kind = PKind.Next }) == null;
            return false;
        }
        // Nothing happens while the turn holder still has time or cannot act.
        if (Turn < 0 || !CanAct(Turn) || now <= deadline) return false;
        int p = Turn;
        // An expired turn first burns one time bank, which gives 15 s from now. Only when no banks
        // are left is the seat auto-played.
        if (timeBanks[p] > 0)
        {
            // Bank: add 15 seconds instead of folding.
            timeBanks[p]--;
            deadline = now.AddSeconds(BankSeconds);
            Log = $"{Names[p]}: тайм-банк +{BankSeconds} с";
            return true;
        }
        // With nothing to call the seat checks. Otherwise it folds.
        bool check = currentBet == Bet[p];
        int marker = actions.Count;
        int miss = misses[p];
        Do(p, new PokerMove { Kind = check ? PKind.Call : PKind.Fold });
        Log = Names[p] + ": время вышло — " + (check ? "чек" : "фолд");
        // Replaces the logged action with the timeout message when Do added one. miss is saved
        // beforehand because Do's fold or call resets misses.
        if (marker < actions.Count) actions[marker] = Log;
        misses[p] = miss + 1;
        // Two timeouts in a row without a manual move set the seat away. Away seats are not dealt
        // into later hands.
        if (misses[p] >= 2 && !away[p])
        {
            away[p] = true;
            Log += " — отходит от стола";
        }
        return true;
    }

    /// <summary>
    /// Preflop the flop comes as three cards, and later streets add one. No burn card is taken.
    /// </summary>
    private void DealBoard()
    {
        int take = Board.Count == 0 ? 3 : 1;
        Board.AddRange(deck.Take(take));
        deck.RemoveRange(0, take);
    }

    /// <summary>Peeking at the undealt cards is allowed only after everyone
    /// else folded before the river.</summary>
    private bool FoxReady => Reveal && !runout && Board.Count < 5 && Enumerable.Range(0, N).Count(Live) == 1;

    /// <summary>
    /// Cards can be shown only during the reveal by a seat that did not fold and whose hand is not
    /// already face up.
    /// </summary>
    private bool CanShowCards(int p) => Live(p) && Reveal && !shown[p];

    private void StartPause(int p)
    {
        paused = true;
        pauseAsk = -1;
        pausedAt = Clock();
        resumeAt = null;
        Log = "Пауза — поставил " + Names[p];
    }

    /// <summary>Pause is two-player-only and must be agreed by both; it
    /// resumes three seconds after one side un-pauses.</summary>
    private string PauseMove(int p, PKind k)
    {
        // The first Pause request records pauseAsk. A Pause from the other seat then starts it,
        // PauseNo cancels the request, and the default branch (PauseYes) schedules a resume.
        switch (k)
        {
            case PKind.Pause:
                if (paused) return "Уже пауза";
                if (Out[p]) return "Ты выбыл — пауза за теми, кто играет";
                if (pauseAsk == p) return "Ждём ответа соперника";
                if (Enumerable.Range(0, N).Count(Seated) > 2) return "Пауза — только один на один";
                // A second request while another seat's request is pending counts as agreement.
                if (pauseAsk >= 0) StartPause(p);
                else { pauseAsk = p; Log = $"{Names[p]} просит паузу"; }
                return null;
            case PKind.PauseNo:
                if (pauseAsk < 0 || Out[p]) return "Никто не просит паузу";
                Log = pauseAsk == p ? $"{Names[p]} передумал про паузу" : $"{Names[p]} против паузы";
                pauseAsk = -1;
                return null;
            default: // resume
                // Fails when there is no pause or a resume is already scheduled. The actual resume
                // happens in Tick.
                if (!paused || resumeAt != null) return "Сейчас не пауза";
                if (Out[p]) return "Ты выбыл — паузу снимают те, кто играет";
                resumeAt = Clock().AddSeconds(3);
                Log = $"{Names[p]} снимает паузу — продолжаем через 3 секунды";
                return null;
        }
    }

    /// <summary>
    /// Checks run in order: pause moves, away and back, then the paused block, show and peek, then
    /// run-out and reveal Next, then turn-based betting. Returns a message on rejection or null on
    /// success.
    /// </summary>
    protected override string Apply(int p, PokerMove m)
    {
        // Pause handling comes first so these moves work while paused and outside the player's
        // turn.
        if (m.Kind is PKind.Pause or PKind.PauseNo or PKind.PauseYes) return PauseMove(p, m.Kind);
        if (m.Kind == PKind.Away)
        {
            if (Out[p]) return "Ты выбыл";
            if (away[p]) return "Ты уже отошёл";
            away[p] = true;
            misses[p] = 0;
            // A player still in the hand keeps playing it. Away only stops the seat being dealt in
            // next time.
            Log = $"{Names[p]} отходит от стола" + (Live(p) && !Reveal ? " со следующей раздачи" : "");
            return null;
        }
        if (m.Kind == PKind.Back)
        {
            if (!away[p]) return "Ты и так за столом";
            away[p] = false;
            misses[p] = 0;
            Log = $"{Names[p]} возвращается" + (waiting || Live(p) ? "" : " со следующей раздачи");
            // Returning ends the waiting state by starting a hand, unless a pause is running.
            if (waiting && !paused) StartHand();
            return null;
        }
        // Every move below this point is blocked while paused.
        if (paused) return "Пауза";
        if (m.Kind == PKind.Show)
        {
            if (!CanShowCards(p))
                return Folded[p] ? "Ты сбросил — показывать нечего" : "Показать карты можно, когда раздача кончилась";
            // Amount picks which hole card to show.
            if (m.Amount is not (0 or 1)) return "Нет такой карты";
            if (showCard[p][m.Amount]) return "Эту карту уже показал";
            showCard[p][m.Amount] = true;
            Log = $"{Names[p]} показывает {Hole[p][m.Amount]}";
            Pause = 3000;
            return null;
        }
        if (m.Kind == PKind.Fox)
        {
            if (!FoxReady) return "Лисёнок подглядывает, только когда все сбросили до ривера";
            fox[p] = true;
            // Sets the delay to the reveal time still left, measured from stepAt.
            Pause = Math.Max(0, RevealMs - (int)(Clock() - stepAt).TotalMilliseconds);
            return null;
        }
        // During a run-out only Next is accepted, from any seat. Each Next deals one step.
        if (runout)
        {
            if (m.Kind != PKind.Next) return "Все ва-банк — открываем карты";
            RunStep();
            return null;
        }
        // Next from any seat ends the reveal and starts the next hand.
        if (Reveal)
        {
            if (m.Kind != PKind.Next) return "Раздача окончена — следующая начнётся сама";
            StartHand();
            return null;
        }
        if (waiting) return "Ждём, кто вернётся за стол";
        // From here on the move must be a betting move by the seat whose turn it is.
        if (m.Kind == PKind.Next) return "Раздача ещё идёт";
        if (p != Turn) return "Ходит " + Names[Turn];
        if (m.Kind == PKind.Time)
        {
            if (timeBanks[p] == 0) return "Тайм-банк кончился";
            timeBanks[p]--;
            // Voluntary time extends the current deadline, while the timeout path in Tick restarts
            // it from now.
            deadline = deadline.AddSeconds(BankSeconds);
            Log = $"{Names[p]} берёт ещё {BankSeconds} секунд";
            return null;
        }
        // Amount still needed to match the street's highest bet. 0 means check.
        int toCall = currentBet - Bet[p];
        // A manual betting move clears the timeout streak that leads to away.
        if (m.Kind is PKind.Fold or PKind.Call or PKind.Raise) misses[p] = 0;
        switch (m.Kind)
        {
            case PKind.Fold:
                // Folding is refused when checking is free.
                if (toCall == 0) return "Можно чек бесплатно — сбрасывать незачем";
                Folded[p] = true;
                Say($"{Names[p]} сбрасывает");
                break;
            case PKind.Call:
            {
                // A short stack calls for what it has and goes all-in.
                int pay = Math.Min(toCall, Chips[p]);
                Put(p, pay, true);
                Say(toCall == 0 ? $"{Names[p]}: чек"
                    : AllIn[p] ? $"{Names[p]} отвечает ва-банк ({pay})" : $"{Names[p]} отвечает {pay}");
                acts[p] = toCall == 0 ? "Чек" : AllIn[p] ? "Ва-банк" : "Колл";
                if (toCall == 0) checks++;
                break;
            }
            case PKind.Raise:
                // Raising is pointless when nobody else can still put chips in.
                if (!OthersCanAct(p)) return "Все остальные уже ва-банк — можно только ответить";
                // acted is cleared for others only by a full raise. A seat that acted and then
                // faced a short all-in raise may call or fold but not re-raise.
                if (acted[p]) return "Ва-банк меньше полного подъёма — повышать нельзя, можно ответить или сбросить";
                // max is the most this seat can bet this street, its current bet plus its chips.
                int max = Bet[p] + Chips[p];
                // Minimum raise: currentBet 100 with lastRaise 100 gives 200. A stack that can't
                // reach that may still go all-in for less.
                int minTo = Math.Min(max, currentBet + lastRaise);
                if (m.Amount > max) return $"У тебя только {Chips[p]} фишек";
                if (m.Amount <= currentBet) return "Поднимать нужно выше текущей ставки";
                if (m.Amount < minTo) return $"Минимальный подъём — до {minTo}";
                bool isBet = currentBet == 0; // nobody bet this street - it's the opening bet
                Put(p, m.Amount - Bet[p], true);
                // Only a full raise resets the raise size and reopens action. A short all-in to
                // 150 over 100 leaves lastRaise at 100 and others' acted flags as they were.
                if (m.Amount - currentBet >= lastRaise)
                {
                    lastRaise = m.Amount - currentBet;
                    for (int q = 0; q < N; q++) if (q != p) acted[q] = false;
                }
                // Even a short all-in raises the amount everyone must match.
                currentBet = m.Amount;
                raises[p]++;
                Say(AllIn[p] ? $"{Names[p]}: ва-банк {m.Amount}"
                    : $"{Names[p]} {(isBet ? "ставит" : "поднимает до")} {m.Amount}");
                acts[p] = AllIn[p] ? "Ва-банк" : isBet ? "Ставка" : "Рейз";
                break;
            default:
                return "Непонятный ход";
        }
        // The acting seat counts as having acted, whatever the move.
        acted[p] = true;
        // When all others have folded, the last live seat wins without showdown, and no further
        // cards are dealt.
        if (Enumerable.Range(0, N).Where(Live).ToList() is { Count: 1 })
        {
            Award();
            return null;
        }
        // Otherwise the turn passes clockwise to the next seat that can act.
        if (RoundDone()) EndRound();
        else SetTurn(Next(p, CanAct));
        return null;
    }

    private bool OthersCanAct(int p) => Enumerable.Range(0, N).Any(q => q != p && CanAct(q));

    /// <summary>
    /// A seat may raise if someone else can still respond, action has reopened for it, and its
    /// chips can go above currentBet.
    /// </summary>
    private bool MayRaise(int p) => OthersCanAct(p) && !acted[p] && Bet[p] + Chips[p] > currentBet;

    /// <summary>
    /// Turns every live hand face up before paying out, so it appears in history and hand names.
    /// </summary>
    private void Showdown()
    {
        foreach (int p in Enumerable.Range(0, N).Where(Live)) shown[p] = true;
        Award();
    }

    /// <summary>Pots level by level: each level goes to the best of the
    /// players who put it in.</summary>
    private void Award()
    {
        var live = Enumerable.Range(0, N).Where(Live).ToList();
        // With one live player nobody is compared, so score 0 stands in for that uncontested win.
        var score = live.ToDictionary(p => p,
            p => live.Count == 1 ? 0 : Hands.Eval([.. Hole[p], .. Board]));
        // Ends up as the winners of the highest level. They take any chips above it, put in by
        // players who later folded.
        var remaining = live;
        int pot = Contrib.Sum();
        int done = 0, prev = 0;
        // Example: live A, B and C put in 100, 300 and 300, and D folded after 50. Level 100
        // collects 100+100+100+50 = 350, contested by all three. Level 300 collects 200+200 = 400,
        // contested by B and C.
        foreach (int level in live.Select(p => Contrib[p]).Distinct().OrderBy(x => x))
        {
            // contributions of those who folded go straight in
            int size = Enumerable.Range(0, N).Sum(i => Math.Min(Contrib[i], level) - Math.Min(Contrib[i], prev));
            prev = level;
            // Only live players who put in at least this level can win it. Folded contributions
            // are counted in size but never contend.
            var contend = live.Where(p => Contrib[p] >= level).ToList();
            int best = contend.Max(p => score[p]);
            var win = contend.Where(p => score[p] == best).ToList();
            Split(win, size);
            done += size;
            remaining = win;
        }
        // Pays whatever the levels did not cover. Split ignores zero or negative amounts.
        Split(remaining, pot - done);
        awarded = Reveal = true;
        // winCards collects the best five cards of each top-scoring hand, for highlighting during
        // the reveal.
        if (live.Count > 1)
        {
            int top = live.Max(p => score[p]);
            winCards = live.Where(p => score[p] == top)
                .SelectMany(p => Hands.Best([.. Hole[p], .. Board])).Distinct().ToList();
        }
        // Winners are sorted by amount won, so the hand name in the message belongs to the biggest
        // winner.
        var winners = Enumerable.Range(0, N).Where(p => won[p] > 0).OrderByDescending(p => won[p]).ToList();
        Say(live.Count == 1 ? $"{Names[live[0]]} забирает {pot}"
            : string.Join(", ", winners.Select(p => $"{Names[p]} +{won[p]}")) + ": " + Hands.Describe(score[winners[0]]));
        revealMs = Pause = RevealMs;
        stepAt = Clock();
        // Copies are stored so the next hand's resets don't alter the record. showCard and actions
        // are replaced with new objects each hand rather than cleared.
        history.Add((hands, [.. Board], Hole.Select(h => h.ToList()).ToArray(), [.. won], [.. Folded], [.. InHand], [.. shown],
            (showCard, Enumerable.Range(0, N).Select(q => shown[q] ? Hands.Describe(score[q]) : null).ToArray(), actions)));
        // Only the last 20 hands are kept.
        if (history.Count > 20) history.RemoveAt(0);
        Busts();
    }

    private void Busts()
    {
        // Players busted in the same hand: the one who put more into it
        // takes the higher place.
        var alive = Enumerable.Range(0, N).Where(p => Chips[p] > 0).ToList();
        // Only players newly at zero get a place. Those already placed keep it.
        var bust = Enumerable.Range(0, N).Where(p => Chips[p] == 0 && place[p] == 0)
            .OrderByDescending(p => Contrib[p]).ToList();
        // Places count up from just below the survivors. With 2 alive and busts that put in 400
        // and 200, they take 3rd and 4th.
        for (int k = 0; k < bust.Count; k++) place[bust[k]] = alive.Count + 1 + k;
        // One seat with chips ends the game. The message lists every seat by place.
        if (alive.Count == 1)
        {
            place[alive[0]] = 1;
            Win(string.Join("\n", Enumerable.Range(0, N).OrderBy(q => place[q]).Select(q => $"{place[q]}. {Names[q]}")), [.. alive]);
        }
    }

    /// <summary>
    /// Divides amount as evenly as possible among ws, adding to both chips and this hand's
    /// winnings.
    /// </summary>
    private void Split(List<int> ws, int amount)
    {
        // Nothing is paid for empty winner lists or empty pots.
        if (amount <= 0 || ws.Count == 0) return;
        // odd chip goes to the winner nearest the left of the button
        var ordered = ws.OrderBy(p => (p - dealer - 1 + N) % N).ToList();
        for (int k = 0; k < ordered.Count; k++)
        {
            // The first amount % count seats in order get one extra chip. With 101 chips between
            // two winners, the one closer to the dealer's left gets 51.
            int part = amount / ordered.Count + (k < amount % ordered.Count ? 1 : 0);
            Chips[ordered[k]] += part;
            won[ordered[k]] += part;
        }
    }

    /// <summary>Chance of winning against a few random opponents (Monte Carlo).</summary>
    private double Equity(int p, Random rng, int sims = 40)
    {
        // At most three opponents are simulated. A lone live player counts as a certain win.
        int opp = Math.Min(3, Enumerable.Range(0, N).Count(q => q != p && Live(q)));
        if (opp == 0) return 1;
        var known = Hole[p].Concat(Board).ToHashSet();
        var rest = Card.Deck(2, rng).Where(c => !known.Contains(c)).ToArray();
        // Cards per run: the rest of the board plus two for each simulated opponent. Preflop with
        // two opponents that is 5 + 4 = 9.
        int need = 5 - Board.Count + 2 * opp;
        double wins = 0;
        var best = new List<Card>(7);
        var rival = new List<Card>(7);
        for (int sim = 0; sim < sims; sim++)
        {
            // take the needed cards from the front of a shuffled pile
            for (int i = 0; i < need; i++)
            {
                int j = i + rng.Next(rest.Length - i);
                (rest[i], rest[j]) = (rest[j], rest[i]);
            }
            // The first 5 - Board.Count shuffled cards complete the board. The following pairs
            // become the opponents' hands.
            var extra = Board.Concat(rest.Take(5 - Board.Count)).ToList(); // runout
            best.Clear(); best.AddRange(Hole[p]); best.AddRange(extra);
            int mine = Hands.Eval(best);
            int theirs = 0, ties = 0;
            for (int o = 0; o < opp; o++)
            {
                rival.Clear();
                rival.Add(rest[5 - Board.Count + 2 * o]);
                rival.Add(rest[6 - Board.Count + 2 * o]);
                rival.AddRange(extra);
                int s = Hands.Eval(rival);
                // theirs tracks the best opponent score and ties the number of opponents sharing
                // it.
                if (s > theirs) { theirs = s; ties = 0; }
                if (s == theirs) ties++;
            }
            // A tie for best splits the win with every opponent sharing the top score. Against one
            // tied rival the run is worth 0.5.
            if (mine > theirs) wins += 1;
            else if (mine == theirs) wins += 1.0 / (ties + 1);
        }
        return wins / sims;
    }

    /// <summary>
    /// Picks a move for seat p, or null when it has nothing to do. It agrees to a pending pause,
    /// pushes run-outs and reveals on, and otherwise acts only on its own turn.
    /// </summary>
    public override PokerMove Bot(int p, Random rng)
    {
        if (paused) return null;
        // A bot always agrees to another seat's pause request, which starts the pause.
        if (pauseAsk >= 0 && pauseAsk != p && !Out[p]) return new PokerMove { Kind = PKind.Pause };
        if (Reveal || runout) return new PokerMove { Kind = PKind.Next };
        if (p != Turn) return null;
        int toCall = currentBet - Bet[p];
        int pot = Contrib.Sum();
        int max = Bet[p] + Chips[p];
        int minTo = Math.Min(max, currentBet + lastRaise);
        int opp = Enumerable.Range(0, N).Count(q => q != p && Live(q));
        double eq = Equity(p, rng);
        double price = (double)toCall / (pot + toCall); // pot odds
        // Bots raise at most twice per street.
        bool can = MayRaise(p) && raises[p] < 2;
        // The raise threshold drops as opponents grow, capped at 80%.
        double need = Math.Min(0.80, 1.4 / (opp + 1) + 0.12);
        // Raise threshold: 0.8 with one opponent, about 0.587 with two, 0.47 with three. There is
        // also a 4% random bluff raise.
        if (can && (eq > need || rng.NextDouble() < 0.04))
        {
            if (Chips[p] <= bb * 12 && eq > 0.45) return new PokerMove { Kind = PKind.Raise, Amount = max }; // push
            // Raise by at least a full raise and otherwise by 50–100% of the pot, clamped into the
            // legal range.
            int target = currentBet + Math.Max(lastRaise, (int)(pot * (0.5 + rng.NextDouble() * 0.5)));
            return new PokerMove { Kind = PKind.Raise, Amount = Math.Clamp(target, minTo, max) };
        }
        // Folds when equity is below 1.15 times the pot odds, except in 5% of cases. With 50 to
        // call into 150 the price is 0.25, so it folds under 0.2875.
        if (toCall > 0 && eq < price * 1.15 && rng.NextDouble() > 0.05) return new PokerMove { Kind = PKind.Fold };
        return new PokerMove { Kind = PKind.Call };
    }

    /// <summary>
    /// Builds what seat me may see. Others' hole cards are hidden unless shown, and the betting
    /// controls are filled only when it is me's turn and betting is live.
    /// </summary>
    public override object View(int me)
    {
        // myTurn gates the amount to call and the raise button. Outside it ToCall is 0 and
        // CanRaise false.
        bool myTurn = !Reveal && !runout && !Finished && Turn == me && CanAct(me);
        // The raise limits are built from this seat's own stack even when it is not its turn.
        int mine = Bet[me] + Chips[me];
        return new PokerView
        {
            Hole = Enumerable.Range(0, N).Select(p => InHand[p]
                // other players' cards stay face down unless shown, whole or card by card
                ? (p == me || shown[p] ? Hole[p].Select(c => (Card?)c).ToList()
                    : showCard[p][0] || showCard[p][1] ? Hole[p].Select((c, i) => showCard[p][i] ? c : (Card?)null).ToList() : null)
                : null).ToArray(),
            Board = [.. Board],
            Chips = [.. Chips],
            Bets = [.. Bet],
            Folded = [.. Folded],
            AllIn = [.. AllIn],
            Out = [.. Out],
            InHand = [.. InHand],
            Acts = [.. acts],
            Away = [.. away],
            Waiting = waiting,
            Checks = checks,
            Pot = Pot,
            Turn = Turn,
            Dealer = dealer,
            SbSeat = sbSeat,
            BbSeat = bbSeat,
            CurrentBet = currentBet,
            ToCall = myTurn ? Math.Min(currentBet - Bet[me], Chips[me]) : 0,
            MinRaiseTo = Math.Min(mine, currentBet + lastRaise),
            MaxRaiseTo = mine,
            CanRaise = myTurn && MayRaise(me),
            Reveal = Reveal,
            Won = [.. won],
            HandNames = Enumerable.Range(0, N).Select(p => shown[p] && Reveal ? Hands.Describe(Hands.Eval([.. Hole[p], .. Board])) : null).ToArray(),
            MyHand = InHand[me] && Board.Count >= 3 ? Hands.Describe(Hands.Eval([.. Hole[me], .. Board])) : null,
            Sb = sb,
            Bb = bb,
            Ante = ante,
            TimeLeft = Reveal || runout || Finished || Turn < 0 || !CanAct(Turn)
                ? -1 : (int)Math.Max(0, (deadline - (paused ? pausedAt : Clock())).TotalMilliseconds),
            Paused = paused,
            PauseAsk = pauseAsk,
            ResumeIn = resumeAt is { } r ? (int)Math.Max(0, (r - Clock()).TotalMilliseconds) : -1,
            TimeBanks = [.. timeBanks],
            Places = [.. place],
            WinCards = Reveal ? winCards : [],
            HandNo = hands,
            LevelIn = every - (hands - 1) % every,
            RunOut = runout,
            Equity = [.. equity],
            Outs = outs,
            FlushOuts = flushOuts,
            MyShown = [.. showCard[me]],
            CanShow = CanShowCards(me) && !Finished,
            CanFox = FoxReady,
            Fox = FoxReady && fox[me] ? deck.Take(Board.Count == 0 ? 3 : 5 - Board.Count).ToList() : null,
            History = history.Select(h => new PokerHandView
            {
                No = h.No,
                Board = h.Board,
                Actions = [.. h.Extra.Actions],
                Seats = Enumerable.Range(0, N).Where(q => h.InHand[q]).Select(q => new PokerSeatView
                {
                    Name = Names[q],
                    Won = h.Won[q],
                    Hand = h.Extra.Names[q],
                    Folded = h.Folded[q],
                    // hidden cards stay face down in the history, as on the table
                    Hole = h.Hole[q].Select((c, i) => q != me && !h.Shown[q] && !h.Extra.ShowCard[q][i] ? (Card?)null : c).ToList(),
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>
    /// Sidebar summary for seat i: chip count and a status badge. The badge is highlighted for the
    /// player to act, winners during the reveal, and all-in seats.
    /// </summary>
    public override SeatInfo Seat(int i)
    {
        bool active = !Finished && !Reveal && !runout && Turn == i && CanAct(i);
        // Badge priority: out, to act, amount won during the reveal, folded, all-in. Otherwise
        // there is none.
        string badge = Out[i] ? "выбыл" : active ? "ходит"
            : Reveal && won[i] > 0 ? $"+{won[i]}" : Folded[i] ? "пас" : AllIn[i] ? "ва-банк" : null;
        return new SeatInfo
        {
            Sub = $"фишек {Chips[i]}",
            Badge = badge,
            BadgeColor = active || badge?.StartsWith('+') == true || badge == "ва-банк" ? "#E9A93A" : "#8A8F98",
            Active = active,
        };
    }

    /// <summary>
    /// Labels for the five setup choices. The option order in each row matches the value tables
    /// below and the choices indexes in the constructor.
    /// </summary>
    public static readonly (string, string[])[] Settings =
    {
        ("Стартовый стек", new[] { "50 ББ", "100 ББ", "200 ББ" }),
        ("Малый блайнд", new[] { "10", "25", "50", "100" }),
        ("Блайнды растут каждые", new[] { "5 раздач", "10 раздач", "15 раздач", "20 раздач" }),
        ("Во сколько раз", new[] { "×1.5", "×2" }),
        ("Анте", new[] { "нет", "есть" }),
    };
    /// <summary>
    /// Stack sizes in big blinds, starting small blinds, and hands per blind level, each indexed by
    /// the matching Settings choice.
    /// </summary>
    private static readonly int[] Stacks = { 50, 100, 200 }, Sbs = { 10, 25, 50, 100 }, Every = { 5, 10, 15, 20 };
    private static readonly double[] Mults = { 1.5, 2 };
}
