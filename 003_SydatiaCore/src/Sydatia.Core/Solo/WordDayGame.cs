/*
 * Runs a single-player five-letter word-guessing game. The constructor picks the answer from
 * Answers with a Random seeded by Seed(day). Apply checks each guess for length, presence in the
 * BukvoedGame dictionary and repetition before recording it, and ends the game on a hit, after the
 * sixth accepted guess, or on surrender. View rebuilds the letter marks through Mark and reveals
 * the answer only once Finished is true.
 */
using Sydatia.Core.Bukvoed;

namespace Sydatia.Core.Solo;

public sealed class WordMove
{
    public string Word { get; set; } = "";
    public bool Give { get; set; }
}

public sealed class WordDayView : SoloView
{
    public List<string> Guesses { get; set; } = [];
    public List<int[]> Marks { get; set; } = [];
    public int Tries { get; set; }
    /// --показывается когда игра окончена
    public string? Answer { get; set; }
}

public sealed class WordDayGame : SoloGame<WordMove>
{
    public const int Len = 5;
    public const int Tries = 6;

    //пятибуквенные существительные адекватной частоты.
    public static readonly string[] Answers = ("арбуз архив астра атлас багаж балет банан баран башня бегун берег бетон билет битва блюдо богач бокал бочка бубен буква булка вагон вафля ведро весна ветер вечер вилка вишня вождь волна ворон время вывод выход вышка газон гараж герой глина голос гонка горох гость грамм груша дверь девиз диван доска дождь домик дуэль дятел жажда живот жилет жираф жених забор завод загар закат закон замок запах заряд засов затея зебра зерно знамя игрок икона искра кабан казак какао камин канал капля карта каска касса катер каток кефир кисть класс клоун койка колос конец конус корка кость кошка кража крест кровь кубок кузов кукла купол кусок лавка лампа ласка лапша лента лидер лилия линия лодка ложка лунка магия майка манго марка маска масло мачта месяц метла метро мираж минус месть мороз мотор мойка музей мусор муфта мысль мышца мячик нация нитка норка носок обида обман образ обрыв овраг огонь окунь олень опера орден осада осень осина отдых отряд отказ очерк пакет палец палка панда папка парад парус паста пауза пачка пенал песня песок печка пилот пирог пламя плита побег повар поезд пожар позор показ полка полюс порог посол поток почва почта право принц пудра пульт пункт пушка пчела пьеса радар радио район рамка рация ребус речка робот рожок роман рубин рубль рукав рулет рыбак рынок рюмка сабля салат салют сапог сарай сахар свеча север сезон семья сетка скала сквер скука слава слеза слива слово сокол сосна сосед спина спорт среда ссора стадо сталь стена стиль сумка сюжет табак тайга тайна такси танец тачка театр текст тесто товар топор точка трава тумба туман тунец тыква уголь удача уклон улица улика умник успех фазан фасад ферма фикус финал фокус форма фрукт халат хвост холод хомяк цапля цифра чайка чашка червь число чудак шайба шапка шарик шахта шашка школа шляпа шорох штраф шутка щенок ягода якорь автор адрес акула алмаз ангел аллея армия атака банка бровь весло вирус город грива гроза губка диета дымка книга комар корма крыло крыша кухня миска мишка наука озеро певец перец птица ручей рыбка склад совет труба факел фляга чулан шмель эскиз юноша гамак").Split(' ');

    public List<string> Guesses { get; } = [];
    public readonly string Answer;

    /// <summary>
    /// Random.Next(Length) returns an index from 0 to Length - 1, so any entry in the list can be
    /// chosen.
    /// </summary>
    public WordDayGame(string[] names, string day) : base(names, day) =>
        Answer = Answers[new Random(Seed(day)).Next(Answers.Length)];

    /// --для тестов
    public WordDayGame(string answer) : base(["T"]) => Answer = answer;

    /// <summary>
    /// Marks each position 2 for an exact letter, 1 for a letter found elsewhere in the answer and
    /// 0 otherwise; both strings must hold at least Len characters.
    /// </summary>
    public static int[] Mark(string guess, string answer)
    {
        int[] marks = new int[Len];
        var left = new List<char>();
        for (int i = 0; i < Len; i++)
            if (guess[i] == answer[i]) marks[i] = 2;
            else left.Add(answer[i]); //буквы ответа, ещё не закрытые точным попаданием
        // Each 1 consumes one leftover answer letter, so repeated letters are not over-counted.
        // For the guess сосна against стена the result is [2,0,0,2,2]: the second с gets 0 because
        // the exact hit already used the answer's only с.
        for (int i = 0; i < Len; i++)
            if (marks[i] == 0 && left.Remove(guess[i])) marks[i] = 1;
        return marks;
    }

    protected override string? Apply(int seat, WordMove mv)
    {
        if (mv.Give)
        {
            Log = "Сдался";
            Finish(false, "Было слово «" + Answer + "»");
            return null;
        }
        // Normalizing the input stops case, surrounding spaces and ё from causing false misses
        // against Answer and against earlier guesses.
        string word = mv.Word.Trim().ToLowerInvariant().Replace('ё', 'е');
        // A returned message rejects the move before any state changes, so an invalid or repeated
        // word costs no try.
        if (word.Length != Len) return $"Нужно слово из {Len} букв";
        if (!BukvoedGame.IsWord(word)) return "Такого существительного нет в словаре";
        if (Guesses.Contains(word)) return "Это слово уже было";
        Guesses.Add(word);
        Count();
        if (word == Answer)
        {
            // For example, a hit on the third guess scores 6 + 1 - 3 = 4, and a hit on the sixth
            // guess scores 1.
            Score = Tries + 1 - Guesses.Count; //за угаданное с первой Tries очков, за каждую лишнюю -1
            Log = "Угадано!";
            Finish(true, $"Угадано с {Guesses.Count}-й попытки");
        }
        else if (Guesses.Count == Tries)
        {
            Log = "Попытки кончились";
            Finish(false, "Было слово «" + Answer + "»");
        }
        return null;
    }

    public override WordMove Bot(int seat, Random rng)
    {
        // On any of its first five guesses, three times in four the bot plays a random list word
        // that it has not tried and that is not the answer; otherwise it plays the answer.
        if (Guesses.Count < Tries - 1 && rng.Next(4) != 0)
            return new() { Word = Answers.Where(a => !Guesses.Contains(a) && a != Answer).ElementAt(rng.Next(Answers.Length - Guesses.Count - 1)) };
        return new() { Word = Answer };
    }

    /// <summary>
    /// Guesses is passed by reference, and Marks is recomputed from Answer on every call rather
    /// than stored.
    /// </summary>
    public override object View(int me) => Fill(new WordDayView
    {
        Guesses = Guesses,
        Marks = [.. Guesses.Select(g => Mark(g, Answer))],
        Tries = Tries,
        Answer = Finished ? Answer : null,
    });
}
