using Sydatia.Core;
using Sydatia.Core.Solo;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Sydatia.Client.Boards;

// Японские кроссворды. Подсказки столбцов — над полем, строк — слева; подсказки решённой строки или столбца бледнеют.
// Левый клик закрашивает, правый — проставляет крестик.
public sealed class NonogramBoard : SoloBoard
{
    // Палитра: тёплый «бумажный» фон, карандашные графитовые линии и тёмно-индигово чернила.
    static readonly Brush Paper = Board.Hex("#F7F3E8");
    static readonly Brush Thin = Board.Hex("#C3CBD4");
    static readonly Brush Thick = Board.Hex("#3B4654");
    static readonly Brush Ink = Board.Hex("#26303C");     // закрашенная клетка
    static readonly Brush ClueInk = Board.Hex("#1E2530");
    static readonly Brush ClueDone = Board.Hex("#A8AEB5");
    static readonly Brush ClueBg = Board.Hex("#ECE5D2");
    static readonly Brush CrossInk = Board.Hex("#9A6A5A");
    static readonly Brush Hover = Board.Hex("#30F0B03C");

    NonoView? v;   // последнее (и единственное) поле, которое прислал сервер
    double S, ox, oy;  // размер клетки и координаты левого верхнего угла самого поля (снизу-справа от подсказок)
    int paint = -1;  // какой «мазок» ведётся: 0 — стереть, 1 — закрасить, 2 — ставить крестик; -1 — не ведётся
    int hover = -1;  // подсвечиваемая клетка (под курсором)

    public NonogramBoard(MainWindow win) : base(win)
    {
        Layer.MouseLeftButtonDown += (_, e) => Start(e.GetPosition(Layer), 1);
        // The right press is marked handled so it does not bubble on to parent elements.
        Layer.MouseRightButtonDown += (_, e) => { Start(e.GetPosition(Layer), 2); e.Handled = true; };
        Layer.MouseMove += (_, e) =>
        {
            int c = CellAt(e.GetPosition(Layer));
            if (paint >= 0 && c >= 0)
                Paint(c);
            if (c != hover)
            {
                hover = c;
                Draw();
            }
        };
        Layer.MouseLeftButtonUp += (_, _) => Stop();
        Layer.MouseRightButtonUp += (_, e) => { Stop(); e.Handled = true; };
        Layer.MouseLeave += (_, _) => { hover = -1; Draw(); };
    }

    protected override void ShowGame(StateMsg s, StateMsg prev)
    {
        v = Board.ViewOf<NonoView>(s);
        Draw();
    }

    protected override string Status() => v is not { } n
        ? ""
        : !St!.Finished
        ? $"Поле {n.W}×{n.H}"
        : St!.Outcome == Core.Outcome.Win
        ? "Картинка собрана!"
        : "Вот какая была картинка";

    protected override IEnumerable<Button> Buttons()
    {
        return GiveUp(new NonoMove { Give = true });
    }

    public override void AutoStep(Random rng)
    {
        // A random step is sent only while the game is running and a field exists; a cross is
        // chosen one time in three, a fill otherwise.
        if (St is not { Finished: false } || v is null)
            return;
        Send(new NonoMove { Cell = rng.Next(v.Cells.Length), Mark = rng.Next(3) == 0 ? 2 : 1 });
    }

    // Точка на доске → индекс клетки под ней, либо -1, если курсор за пределами поля.
    int CellAt(Point p)
    {
        // S stays 0 until the first Draw, so hit-testing before then always misses.
        if (v is null || S <= 0)
            return -1;
        // Floor rather than an int cast: a cast rounds -0.5 up to 0, so points just left of or
        // above the grid would hit its first column or row.
        int x = (int)Math.Floor((p.X - ox) / S), y = (int)Math.Floor((p.Y - oy) / S);
        return x >= 0 && y >= 0 && x < v.W && y < v.H ? y * v.W + x : -1;
    }

    // Держать кнопку мыши — значит «уже не просто одна клетка», а целая линия. Фиксируем, какого цвета (или стереть)
    // будем наносить при переходе от клетки к клетке, чтобы провести линию одного оттенка без дрожания.
    void Start(Point p, int mark)
    {
        if (St is not { Finished: false } || v is null)
            return;
        int c = CellAt(p);
        if (c < 0)
            return;
        // Клик по клетке, где уже стоит та же отметка, — стирающий режим.
        paint = v.Cells[c] == mark ? 0 : mark;
        // Capture keeps MouseMove and the button-up arriving after the cursor leaves the layer, so
        // Stop always ends the stroke.
        Layer.CaptureMouse();
        Paint(c);
    }

    void Paint(int c)
    {
        // Стираем только непустые клетки; закрашиваем и ставим крестик только на пустые.
        if (v!.Cells[c] == paint || (paint == 0 && v.Cells[c] == 0) ||
            (paint != 0 && v.Cells[c] != 0))
            return;
        // The local change shows at once; the next ShowGame replaces v with whatever the server
        // sent.
        v.Cells[c] = paint;  // оптимистично
        Send(new NonoMove { Cell = c, Mark = paint });
        Sound.Play(paint == 0 ? Sfx.Erase : Sfx.Paint, 1);
        Draw();
    }

    void Stop()
    {
        paint = -1;
        Layer.ReleaseMouseCapture();
    }

    // Строка (или столбец) решена, если закрашенные клетки дают в точности числа подсказки.
    bool Done(int[] clue, IEnumerable<int> cells) =>
        NonogramGame.Line(cells.Select(c => c == 1)).SequenceEqual(clue.Where(n => n > 0));

    protected override void Draw()
    {
        double w = Layer.ActualWidth, h = Layer.ActualHeight;
        // On a tiny layer nothing is redrawn and S keeps its last value, so hit-testing still uses
        // the old layout.
        if (w < 50 || h < 50 || v is null)
            return;
        Layer.Children.Clear();
        // Под сами клетки выделяем столько строк подсказки сверху и столбцов подсказки слева, сколько нужно самой
        // длинной, — чтобы шрифт был одинакового размера независимо от того, сколько цифр в подсказках.
        int rc = Math.Max(1, v.Rows.Max(r => r.Length));
        int cc = Math.Max(1, v.Cols.Max(c => c.Length));
        // Клетки — достаточно большие, чтобы цифра в них не утонула, но чтобы всё вровень улезло на отрисованную
        // область. Подсказки занимают не квадрат (0.7 S в ширину, 0.7 S в высоту) и потому не мешают выбирать размер.
        S = Math.Floor(Math.Min((w - 80) / (v.W + rc * 0.7), (h - 70 - 90 - 40) / (v.H + cc * 0.7)));
        S = Math.Min(S, 40);
        double rw = S * 0.7;
        double u = rc * rw, l = cc * rw;
        // Так в обеих осях подсказок участвует своё число строк/столбцов, и прокладка * 0.7, — итого размер поля
        // предсказуем и меняется только из-за S, который подбирается динамически. Без округления по пикселям цифра
        // блуждает дробно от кадра к кадру; с округлением она стоит на месте до изменения размера.
        ox = Math.Round((w - v.W * S - u) / 2 + u);
        oy = Math.Round(70 + (h - 70 - 90 - v.H * S - l) / 2 + l);

        // Лист под клетками чуть шире доски — со своей каймой и тенью, чтобы не сливался с фоном.
        Layer.Children.Add(new Border
        {
            Width = v.W * S + u + 24,  // +24 — рамка вокруг листа
            Height = v.H * S + l + 24,
            Background = Paper,
            CornerRadius = new CornerRadius(6),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .5 },
        }.Also(b =>
        {
            Canvas.SetLeft(b, ox - u - 12);
            Canvas.SetTop(b, oy - l - 12);
        }));

        // Фон под подсказками строк и столбцов.
        Box(ox - u, oy, u, v.H * S, ClueBg);
        Box(ox, oy - l, v.W * S, l, ClueBg);
        bool fin = St!.Finished;
        int hr = hover >= 0 ? hover / v.W : -1, hcol = hover >= 0 ? hover % v.W : -1;
        if (!fin && hover >= 0)
        {
            // Подстветка длинной полосы: и ряда подсказки, и столбца (без этого неясно, к какому ряду относится подсказка).
            Box(ox - u, oy + hr * S, u + v.W * S, S, Hover);
            Box(ox + hcol * S, oy - l, S, l + v.H * S, Hover);
        }
        for (int r = 0; r < v.H; r++)
        {
            // An empty clue is shown as one 0; Done ignores zeros, so the line counts as solved
            // when it has no filled cells.
            var c = v.Rows[r].Length == 0 ? new[] { 0 } : v.Rows[r];
            bool d = Done(c, Enumerable.Range(0, v.W).Select(x => v.Cells[r * v.W + x]));
            for (int k = 0; k < c.Length; k++)
                Num(c[k], ox - (c.Length - k - 0.5) * rw, oy + (r + 0.5) * S, d);
        }
        for (int x = 0; x < v.W; x++)
        {
            var c = v.Cols[x].Length == 0 ? new[] { 0 } : v.Cols[x];
            bool d = Done(c, Enumerable.Range(0, v.H).Select(row => v.Cells[row * v.W + x]));
            for (int k = 0; k < c.Length; k++)
                Num(c[k], ox + (x + 0.5) * S, oy - (c.Length - k - 0.5) * rw, d);
        }
        for (int i = 0; i < v.Cells.Length; i++)
        {
            double x = ox + i % v.W * S, y = oy + i / v.W * S;
            // When the game ends, the picture is shown if it was sent; otherwise the player's own
            // fills are shown.
            bool solved = fin ? (v.Picture?[i] ?? v.Cells[i] == 1) : v.Cells[i] == 1;
            if (solved)
                Box(x + 1, y + 1, S - 2, S - 2, Ink);
            else if (v.Cells[i] == 2 && !fin)
                // Крестик рисуется только пока игра не закончена.
                Layer.Children.Add(new Path { Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture, $"M{x + S * .3},{y + S * .3} L{x + S * .7},{y + S * .7} M{x + S * .7},{y + S * .3} L{x + S * .3},{y + S * .7}")), Stroke = CrossInk, StrokeThickness = 1.6, IsHitTestVisible = false });
        }
        // Every fifth line is thick and runs through the clue band as well.
        for (int c = 0; c <= v.W; c++)
            Layer.Children.Add(new Line { X1 = ox + c * S, Y1 = oy - (c % 5 == 0 ? l : 0), X2 = ox + c * S, Y2 = oy + v.H * S, Stroke = c % 5 == 0 ? Thick : Thin, StrokeThickness = c % 5 == 0 ? 2 : 1, IsHitTestVisible = false });
        for (int r = 0; r <= v.H; r++)
            Layer.Children.Add(new Line { X1 = ox - (r % 5 == 0 ? u : 0), Y1 = oy + r * S, X2 = ox + v.W * S, Y2 = oy + r * S, Stroke = r % 5 == 0 ? Thick : Thin, StrokeThickness = r % 5 == 0 ? 2 : 1, IsHitTestVisible = false });
    }

    void Box(double x, double y, double w, double h, Brush fill) =>
        Layer.Children.Add(new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill, IsHitTestVisible = false }.Also(b =>
        {
            Canvas.SetLeft(b, x);
            Canvas.SetTop(b, y);
        }));

    void Num(int n, double x, double y, bool done) =>
        Board.Put(Layer, new TextBlock { Text = n.ToString(), FontSize = S * 0.44, FontWeight = FontWeights.SemiBold, Foreground = done ? ClueDone : ClueInk, IsHitTestVisible = false }, x, y, .5, .5);
}
