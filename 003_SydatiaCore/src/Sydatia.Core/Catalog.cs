/*
 * Builds the fixed catalog of games: each GameInfo entry pairs an id, title, icon, two numbers, a
 * description and a factory lambda that makes a new game, plus optional option labels, settings, a
 * Group key and a Chat argument. The fourth factory argument is used as an index into the entry's
 * option list. Some factories take the third argument, cast it with `as` to their own game type,
 * and pass it on, so it becomes null when the earlier game was a different kind. Groups maps the
 * Group keys to titles, and Find looks entries up by id.
 */
namespace Sydatia.Core;

public static class Games
{
    /// <summary>
    /// The chess factory indexes this array with the option, and the chess Options list is built
    /// from these labels in the same order, so one index picks both the label and the clock. For
    /// example, option 2 builds a ChessGame with minutes 3 and increment 1. A tuple added here also
    /// adds an option.
    /// </summary>
    public static readonly (string label, int minutes, int increment)[] ChessClocks =
        [("Без часов", 0, 0), ("1+0", 1, 0), ("3+1", 3, 1), ("5+0", 5, 0)];

    /// <summary>
    /// Option indexes are mapped with plain comparisons, so unexpected values fall into a default
    /// branch: ttt uses 15 for any nonzero option, connect builds 9×6 five-in-a-row for any nonzero
    /// option, checkers passes true only at exactly 1, and nardy passes true only at 0. Go and
    /// chess index arrays directly, so an out-of-range option throws IndexOutOfRangeException.
    /// Pref, poker, mafia and croc call Find on their own id inside the lambda to read Choices, so
    /// they read All only when the lambda runs. Solitaire seeds come from Next(1, 1_000_000), which
    /// gives 1 to 999999.
    /// </summary>
    public static readonly GameInfo[] All =
    [
        new("durak", "Дурак", "🃏", 2, 6, "Подкидной, 36 карт",
            (n, r, prev, _) => new Durak.DurakGame(n, r, (prev as Durak.DurakGame)?.Loser),
            Group: "cards"),
        new("thousand", "Тысяча", "💯", 3, 3, "Торговля, прикуп, марьяжи, бочка",
            (n, r, _, _) => new Thousand.ThousandGame(n, r),
            Group: "cards"),
        new("pref", "Преферанс", "♣", 3, 3, "Сочинка: торговля, вист, мизер, распасы, пуля",
            (n, r, _, o) => new Pref.PrefGame(n, r, Find("pref")!.Choices(o)),
            Settings: Pref.PrefGame.Settings, Group: "cards"),
        new("checkers", "Шашки", "⛀", 2, 2, "Русские шашки и поддавки: бить обязательно, дамка дальнобойная",
            (n, _, _, o) => new Boards.CheckersGame(n, o == 1),
            Options: ["Обычные", "Поддавки"], Group: "classic"),
        new("chess", "Шахматы", "♞", 2, 2, "Классика: рокировка, взятие на проходе, мат и пат",
            (n, _, _, o) => new Boards.ChessGame(n, ChessClocks[o].minutes, ChessClocks[o].increment),
            Options: [.. ChessClocks.Select(c => c.label)], Group: "classic"),
        new("nardy", "Нарды", "🎲", 2, 2, "Длинные — без битья, короткие — с битьём и баром",
            (n, r, _, o) => new Nardy.NardyGame(n, r, o == 0),
            Options: ["Длинные", "Короткие"], Group: "classic"),
        new("ttt", "Крестики-нолики", "❌", 2, 2, "3×3 — три в ряд, 15×15 — пять в ряд",
            (n, _, prev, o) => new Boards.TttGame(n, o == 0 ? 3 : 15, prev: prev as Boards.TttGame),
            Options: ["3×3", "15×15"], Group: "duel"),
        new("connect", "Четыре в ряд", "◉", 2, 2, "Фишки падают вниз до упора: собери 4 (или 5) в ряд",
            (n, _, prev, o) => o == 0
                ? new Boards.TttGame(n, 7, 6, 4, true, prev: prev as Boards.TttGame)
                : new Boards.TttGame(n, 9, 6, 5, true, prev: prev as Boards.TttGame),
            Options: ["4 в ряд · 7×6", "5 в ряд · 9×6"], Group: "duel"),
        new("go", "Го", "⚫", 2, 2, "Окружай территорию и снимай камни; китайский счёт, коми 7.5",
            (n, _, prev, o) => new Boards.GoGame(n, new[] { 9, 13, 19 }[o], prev as Boards.GoGame),
            Options: ["9×9", "13×13", "19×19"], Group: "classic"),
        new("bukvoed", "Буквоед", "🔤", 2, 4, "Слова на поле 15×15 по правилам «Эрудита»: только существительные",
            (n, r, _, _) => new Bukvoed.BukvoedGame(n, r),
            Group: "classic"),
        new("battleship", "Морской бой", "🚢", 2, 2, "10×10, корабли не касаются, попал — стреляй ещё",
            (n, _, prev, _) => new Boards.BattleshipGame(n, prev as Boards.BattleshipGame),
            Group: "duel"),
        new("domino", "Домино", "🁫", 2, 4, "Козёл: вчетвером пара на пару, до 101 очка",
            (n, r, _, _) => new Domino.DominoGame(n, r),
            Group: "dice"),
        new("deberc", "Деберц", "🂠", 2, 3, "Харьковский до 1001: козырь, терц, берц и белла",
            (n, r, _, _) => new Deberc.DebercGame(n, r),
            Group: "cards"),
        new("poker", "Покер", "♠", 2, 9, "Техасский холдем, турнир: блайнды растут, ва-банк с побочными банками",
            (n, r, _, o) => new Poker.PokerGame(n, r, Find("poker")!.Choices(o)), Settings: Poker.PokerGame.Settings,
            Group: "cards"),
        new("mafia", "Мафия", "🕵", 6, 12, "Роли, ночь и день, голосование; общаетесь голосом",
            (n, r, _, o) => new Mafia.MafiaGame(n, r, Find("mafia")!.Choices(o)), Settings: Mafia.MafiaGame.Settings,
            Group: "party", Chat: false),
        new("croc", "Крокодил", "🖌", 3, 12, "Рисуй слово — остальные угадывают в чат, очки за скорость",
            (n, r, _, o) => new Croc.CrocGame(n, r, Find("croc")!.Choices(o)), Settings: Croc.CrocGame.Settings,
            Group: "party", Chat: false),
        new("liar", "Кости лжеца", "🏴‍☠️", 2, 6, "Блеф с кубиками под стаканом, как у пиратов",
            (n, r, _, _) => new Liar.LiarGame(n, r),
            Group: "dice"),
        new("mines", "Сапёр", "💣", 1, 1, "Найди все мины по цифрам; первый клик всегда безопасен",
            (n, r, _, o) => new Solo.MinesGame(n, r, o), Options: [.. Solo.MinesGame.Sizes.Select(s => s.Name)],
            Group: "solo", Chat: false),
        new("klondike", "Косынка", "🂡", 1, 1, "Пасьянс: разложи масти от туза до короля",
            (n, r, _, o) => new Solo.KlondikeGame(n, r.Next(1, 1_000_000), o), Solo.KlondikeGame.Options, Group: "solo",
            Chat: false),
        new("freecell", "Свободная ячейка", "🂮", 1, 1,
            "Пасьянс в открытую: почти любая раздача сходится, если думать наперёд",
            (n, r, _, _) => new Solo.FreeCellGame(n, r.Next(1, 1_000_000)), Group: "solo", Chat: false),
        new("spider", "Паук", "🕷", 1, 1, "Две колоды: собирай масти от короля до туза",
            (n, r, _, o) => new Solo.SpiderGame(n, r.Next(1, 1_000_000), o), Solo.SpiderGame.Options, Group: "solo",
            Chat: false),
        new("sudoku", "Судоку", "9", 1, 1, "Цифры от 1 до 9 без повторов в строке, столбце и квадрате",
            (n, r, _, o) => new Solo.SudokuGame(n, r, o), Solo.SudokuGame.Options, Group: "solo", Chat: false),
        new("wordday", "Слово дня", "🔤", 1, 1, "Угадай слово из 5 букв за 6 попыток — одно на всех на сегодня",
            (n, _, _, _) => new Solo.WordDayGame(n, Solo.WordDayGame.Today), Group: "solo", Chat: false),
        new("anagram", "Анаграммы", "🔠", 1, 1, "Собери из 7 букв как можно больше слов за 2 минуты",
            (n, r, _, o) => new Solo.AnagramGame(n, r, o), Solo.AnagramGame.Options, Group: "solo", Chat: false),
        new("nonogram", "Японский кроссворд", "▦", 1, 1, "Закрась клетки по цифрам у строк и столбцов — получится картинка",
            (n, r, _, o) => new Solo.NonogramGame(n, r, o), Solo.NonogramGame.Options, Group: "solo", Chat: false),
        new("puzzle", "Шахматная задача", "♔", 1, 1, "Мат в 1 или 2 хода — найди решающий ход",
            (n, r, _, o) => new Solo.ChessPuzzleGame(n, r, o), Solo.ChessPuzzleGame.Options, Group: "solo",
            Chat: false),
    ];

    /// <summary>
    /// Each tuple holds a key that matches the Group strings used in All, a display title and a
    /// first value. For cards, classic, dice and duel, the first value is a game id from All:
    /// durak, chess, liar and ttt.
    /// </summary>
    public static readonly (string key, string title, string first)[] Groups =
    [
        ("cards", "Карточные", "durak"),
        ("classic", "Классика", "chess"),
        ("dice", "Кости и домино", "liar"),
        ("duel", "На двоих быстро", "ttt"),
        ("party", "Компанией", "party"),
        ("solo", "Соло", "solo"),
    ];

    /// <summary>
    /// Runs a linear search over All with an exact, case-sensitive Id match and returns null when
    /// nothing matches, so the callers above that apply ! depend on the id being present.
    /// </summary>
    public static GameInfo? Find(string id) => All.FirstOrDefault(g => g.Id == id);
}
