/*
 * Runs a hidden-role table game on a clock. The constructor deals shuffled roles and opens night
 * one, and play then cycles Night → Day → Vote → Night. Player input reaches Apply, which routes
 * by Phase to NightMove, DayMove or VoteMove. Tick moves the phase on once the deadline passes, so
 * each phase ends either when every living player has acted or when time runs out. Night choices
 * sit in target and check until Dawn resolves them all at once, and every death by night or by
 * vote is followed by CheckWin. View and Seat build each player's picture of the table, showing
 * only the roles that player may see.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Mafia;

/// <summary>Mafia: at night the roles act in secret; by day the town discusses, then
/// votes one player out. Discussion ends early when every living player is ready to vote.</summary>
public sealed class MafiaGame : Game<MafiaMove>
{
    /// <summary>
    /// Any role not listed, Civilian included, falls to the default label.
    /// </summary>
    public static string RoleName(Role r) => r switch
    {
        Role.Mafia => "Мафия", Role.Don => "Дон", Role.Commissar => "Комиссар",
        Role.Doctor => "Доктор", Role.Maniac => "Маньяк", Role.Putana => "Путана",
        _ => "Мирный",
    };
    /// <summary>
    /// The don counts as mafia everywhere IsMafia is used: kill agreement, the win count, who sees
    /// whom, and the commissar's check result.
    /// </summary>
    public static bool IsMafia(Role r) => r is Role.Mafia or Role.Don;
    public Role[] Roles { get; }
    public bool[] Alive { get; }
    public MPhase Phase { get; private set; }
    public int Day { get; private set; }
    public const int NightSeconds = 60;
    public const int VoteSeconds = 45;
    /// <summary>
    /// Picked in the constructor from setting index 5 and reused for every Day.
    /// </summary>
    private readonly int discussSeconds;
    public string News { get; private set; } = "";

    /// <summary>
    /// End of the current phase. StartNight, Dawn and StartVote set it, and Tick and Left read it.
    /// </summary>
    private DateTime deadline;
    /// <summary>
    /// Replaceable time source for every deadline and the seconds-left count, so a test can drive
    /// the phases without real waiting.
    /// </summary>
    public Func<DateTime> Clock = () => DateTime.UtcNow;

    // Night actions for this night (-1 = not chosen yet).
    private readonly int[] target;          // who each active role points at
    /// <summary>
    /// Indexed by seat and refilled with -1 at each night start. The don fills both target and
    /// check; the commissar fills only check.
    /// </summary>
    private readonly int[] check;           // the commissar's / don's check
    /// <summary>
    /// Each player's check results, keyed by the checked seat. They are kept across nights, and a
    /// later check of the same seat overwrites the entry.
    /// </summary>
    private readonly Dictionary<int, string>[] checks; // every check result this player has got
    // Day voting.
    private readonly int[] votes;
    /// <summary>
    /// voted marks who has cast a ballot, abstentions included; votes holds the chosen seat or -1.
    /// </summary>
    private readonly bool[] voted;
    /// <summary>
    /// Toggled by each Ready move during Day and cleared at every dawn.
    /// </summary>
    private readonly bool[] ready;
    // Last night's healing/visit used again → not allowed two nights running.
    private int lastHealed = -1, lastVisited = -1;
    /// <summary>
    /// Null during an open vote. In a revote it holds the tied leaders, the only seats that may
    /// receive votes.
    /// </summary>
    private List<int>? between;             // tie → only between the leaders

    /// <summary>
    /// choices follow the Settings order. For don, commissar and doctor a value of 0 means the role
    /// takes part; for maniac and putana a value of 1 does. Missing entries count as 0.
    /// </summary>
    public MafiaGame(string[] names, Random rng, int[] choices) : base(names)
    {
        int n = N;
        var extra = new List<Role>();
        if (choices.Length < 1 || choices[0] == 0) extra.Add(Role.Don);
        // The mafia side gets Math.Max(1, (n + 1) / 3) seats, don included. With 7 players that is
        // 2, so don plus one mafia; with 3 players it is 1, the don alone.
        for (int i = extra.Contains(Role.Don) ? 1 : 0; i < Math.Max(1, (n + 1) / 3); i++) extra.Add(Role.Mafia);
        if (choices.Length < 2 || choices[1] == 0) extra.Add(Role.Commissar);
        if (choices.Length < 3 || choices[2] == 0) extra.Add(Role.Doctor);
        // Maniac and putana join only while two seats stay free for others. With 5 players, don,
        // mafia, commissar and doctor already fill 4, so 4 < 4 fails and no maniac is added.
        if (choices.Length > 3 && choices[3] == 1 && extra.Count < n - 1) extra.Add(Role.Maniac);
        if (choices.Length > 4 && choices[4] == 1 && extra.Count < n - 1) extra.Add(Role.Putana);
        while (extra.Count < n) extra.Add(Role.Civilian);
        // Roles are shuffled with random sort keys, so seat order reveals nothing.
        Roles = extra.OrderBy(_ => rng.Next()).ToArray();
        Alive = Enumerable.Repeat(true, n).ToArray();
        target = new int[n]; check = new int[n];
        checks = Enumerable.Range(0, n).Select(_ => new Dictionary<int, string>()).ToArray();
        votes = new int[n]; voted = new bool[n]; ready = new bool[n];
        // The index must be 0..3, giving 120, 60, 180 or 300 seconds to match the Settings labels.
        discussSeconds = new[] { 120, NightSeconds, 180, 300 }[choices.Length > 5 ? choices[5] : 0];
        StartNight();
        Pause = 2500; // let everyone read their role before night falls
    }

    /// <summary>
    /// True while any living player holds role r; CheckWin uses it for the maniac.
    /// </summary>
    private bool Has(Role r) => Enumerable.Range(0, N).Any(i => Alive[i] && Roles[i] == r);

    /// <summary>
    /// Null means the role picks no night target; NightDone and NightMove both rely on that.
    /// </summary>
    public static string? ActionOf(Role r) => r switch
    {
        Role.Mafia or Role.Don => "убить",
        Role.Doctor => "вылечить",
        Role.Maniac => "убить",
        Role.Putana => "навестить",
        _ => null,
    };

    private static bool Checks(Role r) => r is Role.Commissar or Role.Don;

    private void StartNight()
    {
        // Day is incremented here, so the first night is night 1 and each following day shares its
        // night's number.
        Phase = MPhase.Night; Day++;
        Array.Fill(target, -1); Array.Fill(check, -1);
        deadline = Clock().AddSeconds(NightSeconds);
        Log = $"Ночь {Day}. Город засыпает";
    }

    /// <summary>
    /// Dead players count as done. A living player is done once the needed choices are set: a
    /// target for roles with an action, and a check for the commissar and the don. The don needs
    /// both.
    /// </summary>
    private bool NightDone(int p) => !Alive[p] ||
        ((ActionOf(Roles[p]) == null || target[p] >= 0) && (!Checks(Roles[p]) || check[p] >= 0));

    /// <summary>
    /// Each accepted move may replace an earlier choice. The move that completes everyone's night
    /// triggers Dawn at once instead of waiting for the timer.
    /// </summary>
    private string? NightMove(int p, MafiaMove m)
    {
        if (!Alive[p]) return "Ты выбыл";
        var role = Roles[p];
        // Checks and actions alike must name a living seat. The doctor may choose himself, since
        // no rule below forbids it.
        if (m.Target < 0 || m.Target >= N || !Alive[m.Target]) return "Выбери живого игрока";
        if (m.Kind == MKind.Check)
        {
            if (!Checks(role)) return "Проверять может только комиссар или дон";
            if (m.Target == p) return "Себя проверять незачем";
            check[p] = m.Target;
        }
        else if (m.Kind == MKind.Act)
        {
            switch (role)
            {
                // Each case refuses only when its when-condition holds. Otherwise the switch ends
                // with no return and the generic action check follows.
                case Role.Mafia or Role.Don when IsMafia(Roles[m.Target]):
                    return "Своих не трогаем";
                case Role.Doctor when m.Target == lastHealed:
                    return "Одного и того же две ночи подряд не лечат";
                case Role.Maniac when m.Target == p:
                    return "Только не себя";
                case Role.Putana when m.Target == p:
                    return "Только не себя";
                case Role.Putana when m.Target == lastVisited:
                    return "К одному и тому же две ночи подряд не ходят";
            }
            // Commissar and civilians sending Act are refused here.
            if (ActionOf(role) == null) return "Ночью ты спишь";
            target[p] = m.Target;
        }
        else return "Ночью можно только сделать свой выбор";

        if (Enumerable.Range(0, N).All(NightDone)) Dawn();
        return null;
    }

    /// <summary>
    /// Resolves the whole night in a fixed order: the putana's block, the doctor's heal, the mafia
    /// and maniac kills, then the checks. Deaths are applied only at the end, so every step reads
    /// the board as it stood during the night.
    /// </summary>
    private void Dawn()
    {
        // The putana's visit comes first: whoever she visits does nothing tonight.
        int putana = Enumerable.Range(0, N).FirstOrDefault(i => Alive[i] && Roles[i] == Role.Putana, -1);
        int visited = putana >= 0 ? target[putana] : -1;
        // Recorded even when the visit had no effect, so next night's repeat rule still applies.
        lastVisited = visited;
        // Healing: the doctor's patient survives (if the doctor is alive and not visited).
        int doc = Enumerable.Range(0, N).FirstOrDefault(i => Alive[i] && Roles[i] == Role.Doctor, -1);
        // A blocked doctor heals nobody, yet lastHealed below still records his choice for the
        // repeat rule.
        int healed = doc >= 0 && doc != visited ? target[doc] : -1;
        lastHealed = doc >= 0 ? target[doc] : -1;

        // Visited mafia members and those who chose nobody don't count toward agreement.
        var mafia = Enumerable.Range(0, N).Where(i => Alive[i] && IsMafia(Roles[i]) && i != visited && target[i] >= 0).ToList();
        int don = Enumerable.Range(0, N).FirstOrDefault(i => Alive[i] && Roles[i] == Role.Don, -1);
        // The mafia's victim is their shared pick if they agree, else the don's (no don → nobody).
        int killed = mafia.Select(i => target[i]).Distinct().Count() == 1 ? target[mafia[0]]
            : don >= 0 && don != visited ? target[don] : -1;
        var names = new List<int>();
        // The mafia's victim survives if healed or if visited by the putana.
        if (killed >= 0 && killed != healed && killed != visited) names.Add(killed);
        int mania = Enumerable.Range(0, N).FirstOrDefault(i => Alive[i] && Roles[i] == Role.Maniac, -1);
        // The maniac's victim is spared only by healing, not by the putana's visit. A maniac who
        // chose the mafia's victim adds no second entry.
        if (mania >= 0 && mania != visited && target[mania] >= 0 && target[mania] != healed && !names.Contains(target[mania])) names.Add(target[mania]);

        // Checks are resolved now.
        foreach (int i in Enumerable.Range(0, N).Where(i => Alive[i] && check[i] >= 0))
        {
            // Alive still reflects the state before tonight's deaths, so a checker killed tonight
            // still receives the result. The don learns commissar or not; the commissar learns
            // mafia or not.
            int c = check[i];
            if (i == visited) checks[i][c] = "не вышло — помешали";
            else checks[i][c] = Roles[i] == Role.Don
                ? (Roles[c] == Role.Commissar ? "комиссар" : "не комиссар")
                : (IsMafia(Roles[c]) ? "мафия" : "не мафия");
        }
        // Deaths land only after every kill and check has been resolved.
        foreach (int n in names) Alive[n] = false;
        // CheckWin prefixes this News to its win message.
        News = names.Count == 0 ? "Этой ночью никто не погиб"
            : "Этой ночью " + (names.Count == 1 ? "погиб" : "погибли") + ": " +
              string.Join(", ", names.Select(d => $"{Names[d]} ({RoleName(Roles[d])})"));
        Log = $"Утро {Day}. {News}";
        Pause = 3000;

        if (CheckWin()) return; // sets Finished before the Day starts (whose timeout would move the phase on)
        Phase = MPhase.Day;
        // Every living player must opt in again each day.
        Array.Clear(ready); deadline = Clock().AddSeconds(discussSeconds);
    }

    private string? DayMove(int p, MafiaMove m)
    {
        if (!Alive[p]) return "Ты выбыл и не голосуешь";
        if (m.Kind != MKind.Ready) return "Сейчас обсуждение";
        // Sending Ready a second time withdraws it.
        ready[p] = !ready[p];
        Log = ready[p] ? $"{Names[p]} готов голосовать" : $"{Names[p]} ещё хочет поговорить";
        // Only living players count. The last one to become ready starts the vote without waiting
        // for the timer.
        if (Enumerable.Range(0, N).Where(i => Alive[i]).All(i => ready[i])) StartVote(null);
        return null;
    }

    private void StartVote(List<int>? only)
    {
        Phase = MPhase.Vote; between = only;
        // Resets the ballots, so each player votes exactly once per round, revotes included.
        Array.Fill(votes, -1); Array.Clear(voted);
        deadline = Clock().AddSeconds(VoteSeconds);
        Log = only == null ? "Голосование: кого выгоняем?" : "Ничья — переголосование между: " + string.Join(", ", only.Select(i => Names[i]));
    }

    private string? VoteMove(int p, MafiaMove m)
    {
        if (!Alive[p]) return "Ты выбыл и не голосуешь";
        if (m.Kind != MKind.Vote) return "Сейчас голосование";
        if (voted[p]) return "Ты уже проголосовал";
        // A negative target is an abstention and passes these checks; the between rule limits only
        // real targets.
        if (m.Target >= 0 && (m.Target >= N || !Alive[m.Target])) return "Голосовать можно только за живого";
        if (m.Target == p) return "За себя нельзя";
        if (m.Target >= 0 && between != null && !between.Contains(m.Target)) return "Переголосование — только между теми, кто сравнялся";
        votes[p] = m.Target; voted[p] = true;
        Log = $"{Names[p]} проголосовал";
        // The last living voter triggers the count immediately.
        if (Enumerable.Range(0, N).Where(i => Alive[i]).All(i => voted[i])) CountVotes();
        return null;
    }

    private void CountVotes()
    {
        // Abstentions stay out of the tally. One vote for X with everyone else abstaining puts X
        // out.
        var tally = Enumerable.Range(0, N).Where(i => Alive[i] && votes[i] >= 0)
            .GroupBy(i => votes[i]).Select(g => (who: g.Key, n: g.Count())).ToList();
        // Nobody voted for anyone, so no one leaves and night falls.
        if (tally.Count == 0)
        {
            News = "Никого не выгнали"; StartNight(); Log = News + ". Ночь " + Day; return;
        }
        int top = tally.Max(x => x.n);
        // Sorted ascending, so the revote list reads in seat order.
        var leaders = tally.Where(x => x.n == top).Select(x => x.who).OrderBy(x => x).ToList();
        if (leaders.Count > 1)
        {
            // First time goes to переголосование between the tie; again — nobody out.
            if (between == null) StartVote(leaders);
            else
            {
                News = "Опять ничья — никого не выгнали";
                Pause = 2500;
                StartNight();
                // StartNight wrote its own Log; this replaces it so the result stays visible.
                Log = News + ". Ночь " + Day;
            }
            return;
        }
        int victim = leaders[0];
        Alive[victim] = false;
        News = $"Город выгнал {Names[victim]} — {RoleName(Roles[victim])}";
        Pause = 3000;
        // The win check runs before StartNight, so a finished game never enters another night.
        if (CheckWin()) return;
        StartNight();
        Log = News + ". Ночь " + Day;
    }

    /// <summary>
    /// Tests run in order: town, then maniac, then mafia, and the first that holds ends the game.
    /// Team lists every seat with a matching role, dead ones included.
    /// </summary>
    private bool CheckWin()
    {
        int mafia = Enumerable.Range(0, N).Count(i => Alive[i] && IsMafia(Roles[i]));
        int total = Alive.Count(a => a);
        int[] Team(Func<Role, bool> f) => Enumerable.Range(0, N).Where(i => f(Roles[i])).ToArray();
        bool m = Has(Role.Maniac);
        if (mafia == 0 && !m) { Win(News + ". Мафия побеждена — город выиграл!", Team(r => !IsMafia(r) && r != Role.Maniac)); return true; }
        // For example, the maniac and one civilian are left with no mafia.
        if (m && mafia == 0 && total <= 2) { Win(News + ". Маньяк остался один на один — он выиграл!", Team(r => r == Role.Maniac)); return true; }
        // Mafia wins at parity. 2 mafia against 2 others wins, and 1 mafia against a lone maniac
        // also wins, because the maniac rule needs zero mafia.
        if (mafia > 0 && mafia >= total - mafia) { Win(News + ". Мафии не меньше, чем остальных — мафия выиграла!", Team(IsMafia)); return true; }
        return false;
    }

    protected override string? Apply(int p, MafiaMove m) => Phase switch
    {
        MPhase.Night => NightMove(p, m),
        MPhase.Day => DayMove(p, m),
        _ => VoteMove(p, m),
    };

    /// <summary>
    /// Returns false while time remains. After the deadline it forces the phase on and returns
    /// true.
    /// </summary>
    public override bool Tick()
    {
        if (Finished || Clock() < deadline) return false;
        switch (Phase)
        {
            case MPhase.Night: Dawn(); break;
            case MPhase.Day: StartVote(null); break;
            default:
                // Every living non-voter is recorded as abstaining, so CountVotes sees a complete
                // round.
                for (int i = 0; i < N; i++) if (Alive[i] && !voted[i]) { voted[i] = true; votes[i] = -1; }
                CountVotes();
                break;
        }
        // Called after every forced transition.
        ForceVersion();
        return true;
    }

    /// <summary>
    /// Seconds left are rounded up and never go below 0, so 2.3 s shows as 3.
    /// </summary>
    private int Left => Math.Max(0, (int)Math.Ceiling((deadline - Clock()).TotalSeconds));

    /// <summary>
    /// Returns one move per call, or null when nothing is needed. A don bot sends its check first
    /// and its kill on a later call.
    /// </summary>
    public override MafiaMove? Bot(int p, Random rng)
    {
        if (!Alive[p]) return null;
        var alive = Enumerable.Range(0, N).Where(i => Alive[i] && i != p).ToList();
        switch (Phase)
        {
            case MPhase.Night:
                if (NightDone(p)) return null;
                var role = Roles[p];
                // Prefers seats not yet checked; once all are checked it reuses the first living
                // other seat.
                if (Checks(role) && check[p] < 0)
                    return new() { Kind = MKind.Check, Target = Pick(alive.Where(i => !checks[p].ContainsKey(i)).DefaultIfEmpty(alive[0]).ToList(), rng) };
                // No ally as target; the doctor and the putana don't repeat last night's choice.
                var opts = alive.Where(i => !(IsMafia(role) && IsMafia(Roles[i])) && !(role == Role.Doctor && i == lastHealed)
                    && !(role == Role.Putana && i == lastVisited)).ToList();
                // The doctor may heal himself unless he did so last night.
                if (role == Role.Doctor && lastHealed != p) opts.Add(p);
                // A mafia bot copies the first teammate's pick so the mafia agree, rather than
                // leaving the kill to the don's choice alone.
                var mfa = Enumerable.Range(0, N).Where(i => i != p && Alive[i] && IsMafia(Roles[i]) && target[i] >= 0).ToList();
                if (IsMafia(role) && mfa.Count > 0) return new() { Kind = MKind.Act, Target = target[mfa[0]] };
                // With no options the bot targets itself, which NightMove refuses for some roles.
                return new() { Kind = MKind.Act, Target = opts.Count > 0 ? Pick(opts, rng) : p };
            case MPhase.Day:
                // Bots become ready as soon as the day starts.
                return ready[p] ? null : new() { Kind = MKind.Ready };
            default:
                if (voted[p]) return null;
                // Bots vote like people know: never for an ally.
                var choices = (between ?? alive).Where(i => i != p && !(IsMafia(Roles[p]) && IsMafia(Roles[i]))).ToList();
                // -1 abstains when no one is left to vote for.
                return new() { Kind = MKind.Vote, Target = choices.Count > 0 ? Pick(choices, rng) : -1 };
        }
    }

    public override object View(int me)
    {
        // Dead players, and everyone once the game is over, see all roles and the mafia's night
        // picks.
        bool all = !Alive[me] || Finished;
        var my = Roles[me];
        // A player sees their own role, the roles of the dead, and, if mafia, their teammates;
        // every other entry is null.
        return new MafiaView
        {
            Phase = Phase, Day = Day, Left = Finished ? 0 : Left,
            Me = my,
            Roles = Enumerable.Range(0, N).Select(i => all || i == me || !Alive[i]
                    || (IsMafia(my) && IsMafia(Roles[i])) ? (Role?)Roles[i] : null).ToArray(),
            Alive = Alive.ToArray(),
            MyTarget = Phase == MPhase.Night ? target[me] : votes[me],
            MyCheck = Phase == MPhase.Night ? check[me] : -1,
            Action = Phase == MPhase.Night && Alive[me] ? ActionOf(my) : null,
            NeedCheck = Phase == MPhase.Night && Alive[me] && Checks(my),
            // At night the mafia (and those who see everything) see the mafia's picks.
            MafiaVotes = (Phase == MPhase.Night && (IsMafia(my) || all))
                ? Enumerable.Range(0, N).Select(i => IsMafia(Roles[i]) ? target[i] : -1).ToArray() : Array.Empty<int>(),
            Checks = new(checks[me]),
            Votes = Phase == MPhase.Vote ? Enumerable.Range(0, N).Select(i => voted[i] ? votes[i] : -1).ToArray() : Array.Empty<int>(),
            Voted = voted.ToArray(), Ready = ready.ToArray(),
            Between = between?.ToList(), News = News,
            Winner = Finished ? Result : null,
        };
    }

    /// <summary>
    /// Dead seats show their role and an out badge. Living seats show a ready badge by day and the
    /// votes received during a vote; their role appears only after the game ends.
    /// </summary>
    public override SeatInfo Seat(int i)
    {
        if (!Alive[i]) return new SeatInfo { Sub = RoleName(Roles[i]), Badge = "выбыл", BadgeColor = "#55606A", Out = true };
        string? badge = null, color = null;
        switch (Phase)
        {
            case MPhase.Day:
                if (ready[i]) { badge = "готов"; color = "#3E9C6B"; }
                break;
            case MPhase.Vote:
                // Counts only ballots already cast by living players.
                int n = Enumerable.Range(0, N).Count(j => Alive[j] && voted[j] && votes[j] == i);
                if (n > 0) { badge = $"голосов {n}"; color = "#D9534F"; }
                break;
        }
        return new SeatInfo
        {
            Sub = Finished ? RoleName(Roles[i]) : "",
            Badge = badge, BadgeColor = color,
            Active = Phase == MPhase.Vote && !voted[i],
        };
    }

    /// <summary>Table settings: which roles take part; index 5 is the discussion length.</summary>
    public static readonly (string name, string[] values)[] Settings =
    {
        ("Дон", new[] { "Есть", "Нет" }),
        ("Комиссар", new[] { "Есть", "Нет" }),
        ("Доктор", new[] { "Есть", "Нет" }),
        ("Маньяк", new[] { "Нет", "Есть" }),
        ("Путана", new[] { "Нет", "Есть" }),
        ("Обсуждение", new[] { "2 мин", "1 мин", "3 мин", "5 мин" }),
    };
}
