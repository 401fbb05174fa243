/*
 * Runs a drawing-and-guessing game: each turn one seat picks one of three random words, then draws
 * strokes while the other seats guess in a shared chat. The constructor and StartTurn open the
 * choose phase. A Choose move or a Tick timeout calls StartDraw. A correct guess or a Tick past
 * the deadline calls EndTurn, which starts the next turn or declares the winners. Tick also
 * reveals hint letters over time, while View and Mask hide the word from each seat. Bot builds
 * moves for computer seats from the same mask a human would see.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydatia.Core.Croc;

/// <summary>Крокодил: нарисуй загаданное слово так, чтобы другие его угадали, пока открываются буквы-подсказки.</summary>
public sealed class CrocGame : Game<CrocMove>
{
    public const int ChooseSeconds = 15;          // на выбор слова
    public const int MaxChat = 40;
    /// <summary>
    /// Budget shared by all strokes of one turn, counted as decoded bytes divided by four;
    /// StartTurn and a Clear move reset the running total.
    /// </summary>
    public const int MaxPoints = 60000;           // запас точек на холсте

    private readonly Random rng;
    private readonly int drawSeconds;
    /// <summary>
    /// Length of the revealed prefix of hintOrder; only Tick raises it, and StartDraw resets it to
    /// zero.
    /// </summary>
    private int hints;  // сколько букв уже открыто
    private int points;                           // точки на холсте
    /// <summary>
    /// Set per guess when the normalized text is exactly one edit away from the word; StartTurn
    /// clears it.
    /// </summary>
    private readonly bool[] close;                // угадывающий ошибся на одну букву (видно только ему)
    private DateTime start, deadline;
    private string lastWord;                      // последнее загаданное слово

    public CPhase Phase { get; private set; }
    public int TurnNo { get; private set; }       // ход = один рисующий
    public int Turns { get; }
    /// <summary>
    /// The drawer rotates with the turn counter, e.g. with 3 seats turn 4 is drawn by seat 1.
    /// </summary>
    public int Drawer => TurnNo % N;
    public string Word { get; private set; } = "";              // слово текущего рисующего
    public List<string> Choices { get; } = new();
    public int[] Scores { get; }
    public bool[] Guessed { get; }
    public List<Stroke> Strokes { get; } = new();
    public List<ChatLine> Chat { get; } = new();

    // скорость бота для живой игры; в симуляции False — иначе игра не закончится
    public bool BotPace = true;
    // текущее время (UTC)
    public Func<DateTime> Clock = () => DateTime.UtcNow;

    // буквы раскрываются в случайном порядке, угадавшему отдаём всё сразу
    private readonly List<int> hintOrder = new();

    public CrocGame(string[] names, Random rng, int[] choices) : base(names)
    {
        this.rng = rng;
        // The first option is a zero-based round index, e.g. choices {1, …} with 4 seats gives 4 *
        // 2 = 8 turns; an empty array gives one round.
        Turns = N * (1 + (choices.Length != 0 ? choices[0] : 0));
        // The second option indexes the listed durations, e.g. index 2 gives 120 seconds; with
        // fewer than two options the time is 80 seconds.
        drawSeconds = new[] { 80, 60, 120 }[choices.Length > 1 ? choices[1] : 0];
        Scores = new int[N];
        Guessed = new bool[N];
        close = new bool[N];
        botNext = new DateTime[N];
        tried = Enumerable.Range(0, N).Select(_ => new HashSet<string>()).ToArray();
        // Runs last because StartTurn clears Guessed and close, which must already be allocated.
        StartTurn();
    }

    /// <summary>
    /// Makes guesses compare case- and yo-insensitively, e.g. " Вертолёт" becomes "вертолет".
    /// </summary>
    public static string Norm(string s) => s.Trim().ToLowerInvariant().Replace('ё', 'е');

    private void StartTurn()
    {
        Phase = CPhase.Choose;
        Choices.Clear();
        // Shuffles the whole word list and takes three; the list is already deduplicated, so the
        // choices differ.
        Choices.AddRange(CrocWords.All.OrderBy(_ => rng.Next()).Take(3));
        Strokes.Clear();
        points = 0;
        Array.Clear(Guessed);
        Array.Clear(close);
        deadline = Clock().AddSeconds(ChooseSeconds);
        Log = "Рисует " + Names[Drawer] + ". Выбирает слово";
        Pause = 1500;
    }

    private void StartDraw(int k)
    {
        Word = Choices[k];
        Phase = CPhase.Draw;
        // Only letter positions are shuffled into the hint order; Mask always shows non-letters.
        hintOrder.Clear();
        // разделители всегда открыты, остальные — в случайном порядке
        hintOrder.AddRange(Enumerable.Range(0, Word.Length).Where(i => char.IsLetter(Word[i])).OrderBy(_ => rng.Next()));
        hints = 0;
        start = Clock();
        deadline = start.AddSeconds(drawSeconds);
        // Bot guess history and pacing start fresh for each word, with each seat's first bot guess
        // 8 to 15 seconds in.
        foreach (var t in tried) t.Clear();
        for (int p = 0; p < N; p++) botNext[p] = start.AddSeconds(8 + rng.Next(8));
        Log = Names[Drawer] + " рисует — угадывайте!";
    }

    /// <summary>сколько букв должно быть открыто к этой секунде раунда</summary>
    private int HintsDue(DateTime now)
    {
        // At most a third of the word is revealed, and at least one letter. For a 9-letter word
        // max is 3: halfway through, (int)(0.5 * 4) = 2 letters are due, and 3 at three quarters.
        int max = Math.Max(1, Word.Length / 3);
        double f = (now - start).TotalSeconds / drawSeconds;
        return Math.Min(max, (int)(f * (max + 1)));
    }

    /// <summary>маска: рисующему и угадавшим — все буквы, остальным — открытые буквы и подчерки</summary>
    public string Mask(int me)
    {
        if (Phase != CPhase.Draw) return "";
        // Each character becomes one space-separated token, e.g. "кит" with only index 2 revealed
        // shows "_ _ Т".
        return string.Join(" ", Word.Select((ch, i) =>
            !char.IsLetter(ch) || me == Drawer || Guessed[me] || hintOrder.Take(hints).Contains(i)
                ? ch.ToString().ToUpperInvariant() : "_"));
    }

    private void Say(int seat, string text, bool sys = false)
    {
        Chat.Add(new ChatLine { Seat = seat, Text = text, System = sys });
        // Keeps only the newest MaxChat lines by dropping the oldest.
        if (Chat.Count > MaxChat) Chat.RemoveAt(0);
    }

    protected override string Apply(int p, CrocMove m)
    {
        switch (m.Kind)
        {
            case CKind.Choose:
                if (Phase != CPhase.Choose || p != Drawer) return "Слово выбирает ведущий";
                // The index must point into the three offered choices.
                if (m.Index < 0 || m.Index > 2) return "Выбери одно из трёх";
                StartDraw(m.Index);
                return null;

            case CKind.Stroke: case CKind.Undo: case CKind.Clear:
                if (Phase != CPhase.Draw || p != Drawer) return "Рисует ведущий";
                Pause = 0;
                if (m.Kind == CKind.Clear) { Strokes.Clear(); points = 0; return null; }
                if (m.Kind == CKind.Undo) { if (Strokes.Count > 0) Strokes.RemoveAt(Strokes.Count - 1); return null; }
                int pts;
                // Only the decoded length is used here; text that is not valid Base64 rejects the
                // whole move.
                try { pts = Convert.FromBase64String(m.Points).Length / 4; }
                catch (FormatException) { return "Кривой штрих"; }
                if (points + pts > MaxPoints) return "Холст переполнен — очисти его";
                points += pts;
                // A new stroke's colour is clamped to 0–15 and its width to 1–60; otherwise the
                // points are appended to the last stroke.
                if (m.New || Strokes.Count == 0)
                    Strokes.Add(new Stroke { C = Math.Clamp(m.Color, 0, 15), W = Math.Clamp(m.Width, 1, 60), P = m.Points });
                else
                {
                    var last = Strokes[^1];
                    // Appends by decoding both payloads, joining the bytes and re-encoding them,
                    // so the last stroke keeps a single Base64 string.
                    last.P = Convert.ToBase64String(Convert.FromBase64String(last.P).Concat(Convert.FromBase64String(m.Points)).ToArray());
                }
                return null;

            default:
                return Guess(p, m.Text);
        }
    }

    private string Guess(int p, string text)
    {
        string t = text.Trim();
        if (t == "") return "Пустое сообщение";
        // Long messages are cut to 60 characters before matching and before they reach the chat.
        if (t.Length > 60) t = t[..60];

        // The first correct guess by a non-drawer ends the whole turn at once through EndTurn.
        if (Phase == CPhase.Draw && p != Drawer && !Guessed[p] && Norm(t) == Norm(Word))
        {
            Guessed[p] = true;
            int left = (int)Math.Max(0, (deadline - Clock()).TotalSeconds);
            // Points scale with the time left, e.g. 40 s left of 80 gives 20 + 80 * 40 / 80 = 60,
            // and the drawer gets half, 30; at 0 s left the guesser gets 20.
            int s = 20 + 80 * left / drawSeconds;                         // раньше отгадал — больше очков
            Scores[p] += s;
            Scores[Drawer] += s / 2;
            Say(p, $"{Names[p]} угадал! +{s}", sys: true);
            Log = Names[p] + " угадал!";
            Pause = 0;
            EndTurn(Names[p] + " угадал");
            return null;
        }
        // ведущему и угадавшим нельзя называть слово: чат у всех общий
        if (Phase == CPhase.Draw && ((p == Drawer || Guessed[p]) &&
            Norm(t).Contains(Norm(Word)))) return "Слово называть нельзя!";

        // Any non-winning message from a guesser during drawing recomputes the near-miss flag.
        if (Phase == CPhase.Draw && p != Drawer && !Guessed[p])
            close[p] = Distance(Norm(t), Norm(Word)) == 1;
        Say(p, t);
        Pause = 0;
        return null;
    }

    /// <summary>
    /// Classic Levenshtein edit distance over a full table, e.g. "кош" vs "кот" gives 1 (one
    /// substitution).
    /// </summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    private void EndTurn(string why)
    {
        lastWord = Word;
        Say(-1, why + ". Слово было: " + Word.ToUpperInvariant(), sys: true);
        Log = "Слово было: " + Word;
        Pause = 2500;
        TurnNo++;
        // On the last turn every seat tied at the top score is passed as a winner, and the summary
        // lists all seats from highest score down.
        if (TurnNo >= Turns)
        {
            var best = Scores.Max();
            Win("Итог: " + string.Join(", ", Enumerable.Range(0, N).OrderByDescending(i => Scores[i]).Select(i => $"{Names[i]} {Scores[i]}")),
                Enumerable.Range(0, N).Where(i => Scores[i] == best).ToArray());
        }
        else StartTurn();
    }

    public override bool Tick()
    {
        if (Finished) return false;
        var now = Clock();
        if (Phase == CPhase.Choose)
        {
            // When the choose timer runs out, the first offered word is used so the game keeps
            // moving.
            if (now < deadline) return false;
            StartDraw(0);                                 // не успел выбрать — первое слово
            ForceVersion();
            return true;
        }
        if (now >= deadline) { EndTurn("Время вышло"); ForceVersion(); return true; }

        // Several hints can be due at once if Tick ran late; hints jumps straight to the due
        // count, and a change is reported only when it grows.
        int due = HintsDue(now);                            // добираем пропущенные подсказки
        if (due <= hints) return false;
        hints = due;
        Log = "Подсказка: открыта буква";
        ForceVersion();
        return true;
    }

    /// <summary>
    /// Seconds left, rounded up and never negative, e.g. 12.3 s shows as 13.
    /// </summary>
    private int Left => Math.Max(0, (int)Math.Ceiling((deadline - Clock()).TotalSeconds));

    // бот: выбирает любое слово; угадывает, сверяясь с открытыми буквами;
    // в живой игре отвечает раз в несколько секунд, в симуляции — сразу
    private readonly DateTime[] botNext;
    private readonly HashSet<string>[] tried;

    public override CrocMove Bot(int p, Random rng)
    {
        if (Phase == CPhase.Choose)
            return p == Drawer ? new CrocMove { Kind = CKind.Choose, Index = rng.Next(3) } : null;
        if (p == Drawer || Guessed[p]) return null;
        // With BotPace on, each bot guesses at most once every 6 to 12 seconds; with it off, it
        // answers on every call.
        if (BotPace && Clock() < botNext[p]) return null;
        botNext[p] = Clock().AddSeconds(6 + rng.Next(7));
        string mask = Mask(p).Replace(" ", "");
        // Candidates have the mask's length, were not tried yet, and match every revealed letter;
        // an underscore matches anything.
        var opts = CrocWords.All.Where(w => w.Length == mask.Length && !tried[p].Contains(w) &&
            w.Select((ch, i) => mask[i] == '_' || char.ToUpperInvariant(ch) == mask[i]).All(x => x)).ToList();
        // When no candidate fits, the bot still sends a fixed word so it always returns a move.
        string guess = opts.Count > 0 ? opts[rng.Next(opts.Count)] : "кот";
        tried[p].Add(guess);
        return new CrocMove { Kind = CKind.Guess, Text = guess };
    }

    /// <summary>
    /// Choices go only to the drawer in the choose phase, and the word only to the drawer, seats
    /// that guessed, or everyone once finished; strokes and lists are copied so the view does not
    /// share collections with the game.
    /// </summary>
    public override object View(int me) => new CrocView
    {
        Phase = Phase, Drawer = Drawer, Turn = TurnNo, Turns = Turns,
        Choices = Phase == CPhase.Choose && me == Drawer ? Choices.ToList() : null,
        Word = Phase == CPhase.Draw && (me == Drawer || Guessed[me] || Finished) ? Word : null,
        Mask = Mask(me),
        Strokes = Strokes.Select(s => new Stroke { C = s.C, W = s.W, P = s.P }).ToList(),
        Chat = Chat.ToList(), Scores = Scores.ToArray(), Guessed = Guessed.ToArray(),
        Left = Finished ? 0 : Left,
        LastWord = lastWord,
        Close = close[me],             // видит только сам игрок
    };

    public override SeatInfo Seat(int i)
    {
        string badge = null, color = null;
        // While the game runs, the drawer's badge follows the phase; a seat that guessed gets its
        // own badge instead.
        if (!Finished && i == Drawer) { badge = Phase == CPhase.Choose ? "выбирает" : "рисует"; color = "#E9A93A"; }
        else if (Guessed[i]) { badge = "угадал"; color = "#3E9C6B"; }
        return new SeatInfo { Sub = $"{Scores[i]} очк.", Badge = badge, BadgeColor = color, Active = !Finished && i == Drawer };
    }

    /// <summary>
    /// Each option's position in its list is the index the constructor reads from choices.
    /// </summary>
    public static readonly (string, string[])[] Settings =
    {
        ("Кругов", new[] { "1", "2", "3" }),                    // ход = круг * игроков
        ("Время на рисунок", new[] { "80 с", "60 с", "120 с" }),
    };
}

public static class CrocWords
{
    /// <summary>
    /// Words are split out of space-separated lines and duplicates removed with Distinct.
    /// </summary>
    public static readonly string[] All = new[]
    {
        "арбуз автобус аист акула ананас антенна апельсин аптечка астронавт бабочка банан бант барабан батарейка башня",
        "бегемот белка бинокль бутерброд блин блюдце бобр болото борода ботинок бочка браслет бумеранг букет бусы",
        "вагон ваза валенок варежка ведро велосипед веник верблюд вертолёт весло вилка виноград вишня волк",
        "вулкан галстук гамак гамбургер гантеля гараж гвоздь гитара глобус гнездо голубь гора гриб груша гусеница губы",
        "дверь дельфин динозавр диван дождь дом дракон дерево дятел ёж ёлка енот жираф жук журавль замок зебра зеркало",
        "змея зонт зуб игла иглу индюк йогурт кактус календарь камин канат кастрюля качели кенгуру кит ключ книга ковёр",
        "колесо кольцо комар компьютер корабль корона корова кот кошелёк краб кран кровать крокодил кролик кружка",
        "лампа ласточка лебедь лев лестница лимон лиса лодка ложка лопата луна лук лыжи лягушка магнит маяк медведь",
        "медуза мельница метла микроскоп молоток морковь мост мотоцикл муравей мышь мяч наушники ножницы носок облако",
        "обезьяна огурец окно олень осьминог очки павлин паук палатка пальма парашют паровоз пингвин пирамида пицца",
        "пирог письмо пчела подкова подушка поезд попугай пожарный радуга ракета расческа рыба рюкзак ромашка самолёт",
        "самокат сапог свеча светофор свинья снеговик сова солнце сосиска стол стул сыр телефон телевизор тигр торт",
        "трактор труба тыква улитка утка утюг фен флаг фонарь фотоаппарат холодильник хомяк цветок цирк цыплёнок чайник",
        "часы черепаха чемодан шапка шарф шахматы шашлык шкаф шляпа шоколад щётка щука экскаватор юла яблоко якорь ящерица",
        "акварель балерина бассейн бабушка водопад вратарь дирижёр единорог жемчуг завод инопланетянин",
        "кашалот клоун колокол комета костёр крепость кукла лабиринт лифт маска мороженое мумия накидка небоскрёб",
        "носорог овца одуванчик осёл палитра пират планета подсолнух привидение пылесос ракушка русалка рыцарь салют",
        "светлячок скелет скрипка слон сноуборд снежинка собака стрекоза сундук телескоп трамвай тюлень фея фламинго",
        "хвост холм цепь чайка черника шалаш шмель штурвал эскимо яйцо ястреб",
    }.SelectMany(s => s.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Distinct().ToArray();
}
