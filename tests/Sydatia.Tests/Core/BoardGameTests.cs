using Sydatia.Core;
using Sydatia.Core.Boards;
using Sydatia.Core.Domino;
using Sydatia.Core.Nardy;

namespace Sydatia.Tests.Core;

// Игры на доске и с костями: ход из JSON доски, отказ с причиной и правила, на которых они стоят.
public class BoardGameTests
{
    // Клетки доски 8×8: a8 = 0 … h1 = 63.
    private static int Sq(string s) => (8 - (s[1] - '0')) * 8 + (s[0] - 'a');

    /// <summary>
    /// Example: Sq("c3") = (8 - 3) * 8 + 2 = 42.
    /// </summary>
    private static BoardMove M(string from, string to) => new() { From = Sq(from), To = Sq(to) };

    [Fact]
    public void CheckersStepAndForcedCaptureAndGiveawayTurnsTheWinner()
    {
        var t = new Table("checkers", 2);
        // Seat 0 moves first, so seat 1 is refused with the name of the player to move.
        Assert.Equal("Ходит Игрок 1", t.Move(1, M("b6", "a5")));
        Assert.Equal("Так ходить нельзя", t.Move(0, M("c3", "c4")));
        Assert.Null(t.Move(0, M("c3", "d4")));
        var view = t.View<BoardView>(1);
        // 1 is a white man on d4, and the turn has passed to seat 1.
        Assert.Equal((1, 0, 1), (view.Cells[Sq("d4")], view.Cells[Sq("c3")], view.Turn));

        // Белая шашка может бить — тихий ход не принимается; взятие последней чёрной кончает партию.
        var cells = new int[64];
        // The white man on c3 can jump d4 to e5, so that capture is compulsory.
        cells[Sq("c3")] = 1; cells[Sq("h2")] = 1; cells[Sq("d4")] = -1;
        foreach (var giveaway in new[] { false, true })
        {
            var g = new CheckersGame(cells, 0, giveaway);
            Assert.Equal("Бить обязательно!", Table.Send(g, 0, M("h2", "g3")));
            Assert.Null(Table.Send(g, 0, M("c3", "e5")));
            Assert.Equal(0, g.Cells[Sq("d4")]);
            Assert.True(g.Finished);
            // In giveaway, losing all pieces wins, so taking black's last piece loses for seat 0.
            Assert.Equal(giveaway ? Outcome.Lose : Outcome.Win, g.OutcomeOf(0));
        }
        // A third argument of 1 picks the giveaway variant.
        Assert.True(((CheckersGame)new Table("checkers", 2, 1).Game).Giveaway);

        // 29 ходов дамками, затем тихий ход шашки в дамки обнуляет счёт: ничья лишь через 30 новых ходов дамками.
        cells = new int[64];
        cells[Sq("c1")] = 2; cells[Sq("a7")] = 1; cells[Sq("f8")] = -2;
        var quiet = new CheckersGame(cells, 1);
        string white = "c1", black = "f8";
        void Shuffle(int plies)
        {
            for (var i = 0; i < plies; i++)
                if (quiet.Turn == 1) Assert.Null(Table.Send(quiet, 1, M(black, black = black == "f8" ? "e7" : "f8")));
                else Assert.Null(Table.Send(quiet, 0, M(white, white = white == "c1" ? "d2" : "c1")));
        }
        // 29 plies of king moves, one short of the 30 that draw.
        Shuffle(29);
        // a7-b8 is a man move that promotes, and it resets the count.
        Assert.Null(Table.Send(quiet, 0, M("a7", "b8")));
        Assert.Equal(2, quiet.Cells[Sq("b8")]);
        Shuffle(29);
        // The count restarted at 527, so 29 more plies are not enough.
        Assert.False(quiet.Finished);
        Shuffle(1);
        Assert.Equal(Outcome.Draw, quiet.OutcomeOf(0));

        // Поддавки: ход, после которого чёрной шашке h2 некуда ходить, отдаёт победу чёрным — бот его не выбирает.
        cells = new int[64];
        cells[Sq("f2")] = 2; cells[Sq("h2")] = -1;
        Assert.NotEqual(Sq("g1"), new CheckersGame(cells, 0, true).Bot(0, new Random(1))!.To);
    }

    [Fact]
    public void ChessMoveIsShownAndTheClockFlagsTheSlowSide()
    {
        var t = new Table("chess", 2, 1);   // 1+0
        Assert.Equal("Это не твоя фигура", t.Move(0, M("e7", "e5")));
        Assert.Equal("Так ходить нельзя", t.Move(0, M("e2", "e5")));
        Assert.Null(t.Move(0, M("e2", "e4")));
        var view = t.View<BoardView>(1);
        Assert.Equal((ChessGame.P, 0, 1), (view.Cells[Sq("e4")], view.Cells[Sq("e2")], view.Turn));
        // Each side starts with one minute, in milliseconds.
        Assert.Equal([60_000L, 60_000L], view.Clock!);
        Assert.Null(t.Move(1, M("e7", "e5")));
        t.Now = t.Now.AddMinutes(2);            // белые думают дольше минуты
        // Two minutes exceed white's 60 000 ms, so Tick ends the game on time.
        Assert.True(t.Game.Tick());
        Assert.Equal((Outcome.Lose, Outcome.Win), (t.Game.OutcomeOf(0), t.Game.OutcomeOf(1)));
    }

    // Мат, пат, рокировка и взятие на проходе.
    [Fact]
    public void ChessMateStalemateCastlingAndEnPassant()
    {
        var mate = new Table("chess", 2);
        // f3, g4 and Qh4 give mate for black.
        foreach (var (seat, move) in new[] { (0, M("f2", "f3")), (1, M("e7", "e5")), (0, M("g2", "g4")), (1, M("d8", "h4")) })
            Assert.Null(mate.Move(seat, move));
        Assert.Equal("Мат! Игрок 2 победил", mate.Game.Result);

        var cells = new int[64];
        cells[Sq("h8")] = -ChessGame.K; cells[Sq("f7")] = ChessGame.K; cells[Sq("g5")] = ChessGame.Q;
        var stale = new ChessGame(cells, 0);
        // Qg6 leaves the h8 king with no move while not in check.
        Assert.Null(Table.Send(stale, 0, M("g5", "g6")));
        Assert.Equal("Пат — ничья", stale.Result);

        var castle = new Table("chess", 2);
        foreach (var (seat, move) in new[] { (0, M("e2", "e4")), (1, M("e7", "e5")), (0, M("g1", "f3")), (1, M("b8", "c6")),
                     (0, M("f1", "c4")), (1, M("f8", "c5")), (0, M("e1", "g1")) })
            Assert.Null(castle.Move(seat, move));
        var c = castle.View<BoardView>();
        Assert.Equal((ChessGame.K, ChessGame.R, 0), (c.Cells[Sq("g1")], c.Cells[Sq("f1")], c.Cells[Sq("h1")]));

        var ep = new Table("chess", 2);
        // After d7-d5, the pawn on e5 takes en passant by moving to d6.
        foreach (var (seat, move) in new[] { (0, M("e2", "e4")), (1, M("a7", "a6")), (0, M("e4", "e5")), (1, M("d7", "d5")), (0, M("e5", "d6")) })
            Assert.Null(ep.Move(seat, move));
        var e = ep.View<BoardView>();
        Assert.Equal((ChessGame.P, 0), (e.Cells[Sq("d6")], e.Cells[Sq("d5")]));
    }

    [Fact]
    public void NardyRollThenMoveAndShortNardyStartsSpread()
    {
        // The seed makes the first player and the roll repeat.
        var t = new Table("nardy", 2, seed: 3);
        var g = (NardyGame)t.Game;
        var me = g.Turn;
        Assert.Equal("Ходит " + g.Names[me], t.Move(1 - me, new NardyMove { Kind = NKind.Roll }));
        Assert.Equal("Сначала брось кубики", t.Move(me, new NardyMove { Kind = NKind.Move, From = 0, Die = 1 }));
        Assert.Null(t.Move(me, new NardyMove { Kind = NKind.Roll }));
        var view = t.View<NardyView>(me);
        Assert.True(view.Rolled);
        // Variant 0 is long, so the first legal step leaves the head, which holds 15.
        Assert.Equal(15, Math.Abs(view.Points[view.Legal[0].From]));   // длинные: все шашки на голове
        Assert.Equal("Кубики уже брошены — ходи", t.Move(me, new NardyMove { Kind = NKind.Roll }));
        var step = view.Legal[0];
        Assert.Null(t.Move(me, new NardyMove { Kind = NKind.Move, From = step.From, Die = step.Die }));
        var after = t.View<NardyView>(me);
        Assert.Equal(14, Math.Abs(after.Points[step.From]));
        // Steps counts checker moves, not rolls.
        Assert.Equal(view.Steps + 1, after.Steps);

        var shortView = new Table("nardy", 2, 1).View<NardyView>();
        Assert.False(shortView.Long);
        // In the short start the largest stack is 5.
        Assert.Equal(5, shortView.Points.Max());
    }

    [Fact]
    public void TicTacToeMarksTheCellAndWinsThreeInARow()
    {
        var t = new Table("ttt", 2);
        Assert.Null(t.Move(0, new TttMove { Cell = 4 }));
        Assert.Equal("Клетка занята", t.Move(1, new TttMove { Cell = 4 }));
        // Seat 0 has already moved, so the turn belongs to seat 1.
        Assert.Equal("Ходит Игрок 2", t.Move(0, new TttMove { Cell = 0 }));
        Assert.Equal(1, t.View<TttView>().Cells[4]);
        // Seat 0 takes cells 3, 4 and 5, the middle row.
        foreach (var (seat, cell) in new[] { (1, 0), (0, 3), (1, 1), (0, 5) })
            Assert.Null(t.Move(seat, new TttMove { Cell = cell }));
        Assert.Equal((Outcome.Win, Outcome.Lose), (t.Game.OutcomeOf(0), t.Game.OutcomeOf(1)));
        Assert.Equal(15, new Table("ttt", 2, 1).View<TttView>().Width);
    }

    [Fact]
    public void ConnectDropsTheDiscToTheBottomOfTheColumn()
    {
        var t = new Table("connect", 2);
        var view = t.View<TttView>();
        Assert.Equal((7, 6, 4, true), (view.Width, view.Height, view.Need, view.Gravity));
        Assert.Null(t.Move(0, new TttMove { Cell = 3 }));
        Assert.Null(t.Move(1, new TttMove { Cell = 3 }));
        var cells = t.View<TttView>().Cells;
        // Discs fall to bottom row 5: the first lands at 5*7+3 = 38, the next at 31.
        Assert.Equal((1, 2), (cells[5 * 7 + 3], cells[4 * 7 + 3]));
        // Four more discs fill all six rows of column 3.
        for (var i = 0; i < 4; i++) t.Move(i % 2, new TttMove { Cell = 3 });
        Assert.Equal("Столбец заполнен", t.Move(0, new TttMove { Cell = 3 }));
        // Variant 1 is 9 wide and needs five in a row.
        Assert.Equal((9, 5), (new Table("connect", 2, 1).View<TttView>().Width, new Table("connect", 2, 1).View<TttView>().Need));
    }

    // Камень ставится на пункт; окружённый снимается; ко не даёт сразу отбить обратно.
    [Fact]
    public void GoPlacesCapturesAndForbidsKo()
    {
        var t = new Table("go", 2);
        Assert.Equal(9, t.View<GoView>().Size);
        Assert.Equal(13, new Table("go", 2, 1).View<GoView>().Size);
        Assert.Equal("Ходит Игрок 1", t.Move(1, new GoMove { Kind = GKind.Play, Cell = 0 }));
        int P(int r, int c) => r * 9 + c;
        // Seat 1's stone at (1,1) is left with (1,2) as its only liberty; (8,8) is a tempo move.
        foreach (var (seat, cell) in new[] { (0, P(0, 1)), (1, P(0, 2)), (0, P(1, 0)), (1, P(1, 1)), (0, P(2, 1)), (1, P(1, 3)), (0, P(8, 8)), (1, P(2, 2)) })
            Assert.Null(t.Move(seat, new GoMove { Kind = GKind.Play, Cell = cell }));
        Assert.Equal("Пункт занят", t.Move(0, new GoMove { Kind = GKind.Play, Cell = P(1, 1) }));
        Assert.Null(t.Move(0, new GoMove { Kind = GKind.Play, Cell = P(1, 2) }));
        var view = t.View<GoView>();
        Assert.Equal((0, 1, 1), (view.Cells[P(1, 1)], view.Cells[P(1, 2)], view.Captures[0]));
        // Retaking at (1,1) would capture (1,2) and restore the previous position.
        Assert.Equal("Ко: так позиция повторится — сходи в другом месте", t.Move(1, new GoMove { Kind = GKind.Play, Cell = P(1, 1) }));
    }

    [Fact]
    public void BattleshipPlacesTheFleetAndShotsHitSinkAndMiss()
    {
        var fleet = new List<BsShip>
        {
            new() { Cell = 0, Len = 4 }, new() { Cell = 5, Len = 3 }, new() { Cell = 20, Len = 3 }, new() { Cell = 24, Len = 2 },
            new() { Cell = 27, Len = 2 }, new() { Cell = 40, Len = 2 }, new() { Cell = 43, Len = 1 }, new() { Cell = 45, Len = 1 },
            new() { Cell = 47, Len = 1 }, new() { Cell = 49, Len = 1 },
        };
        var t = new Table("battleship", 2);
        Assert.Equal("Корабли не должны касаться", t.Move(0, new BsMove { Kind = BsKind.Place,
            Ships = [.. fleet.Take(9), new BsShip { Cell = 48, Len = 1 }] }));
        Assert.Null(t.Move(0, new BsMove { Kind = BsKind.Place, Ships = fleet }));
        Assert.Equal("Сначала все расставляют корабли", t.Move(0, new BsMove { Kind = BsKind.Shoot, Cell = 0 }));
        Assert.Null(t.Move(1, new BsMove { Kind = BsKind.Place, Ships = fleet }));
        Assert.Null(t.Move(0, new BsMove { Kind = BsKind.Shoot, Cell = 0 }));      // ранил — стреляет ещё
        Assert.Null(t.Move(0, new BsMove { Kind = BsKind.Shoot, Cell = 43 }));     // убил однопалубный
        // Sinking 43 marks its neighbours, so 44 counts as already shot.
        Assert.Equal("Сюда уже стреляли", t.Move(0, new BsMove { Kind = BsKind.Shoot, Cell = 44 }));
        Assert.Null(t.Move(0, new BsMove { Kind = BsKind.Shoot, Cell = 99 }));     // мимо — ход переходит
        var view = t.View<BsView>();
        // 33, a neighbour of the sunk ship at 43, is marked like the miss at 99.
        Assert.Equal((2, 3, 1, 1, 1), (view.Enemy[0], view.Enemy[43], view.Enemy[33], view.Enemy[99], view.Turn));
    }

    [Fact]
    public void DominoOpensWithTheRequiredTileAndRefusesOthers()
    {
        // The seed makes the hands and the opening tile repeat.
        var t = new Table("domino", 2, seed: 2);
        var g = (DominoGame)t.Game;
        var turn = g.Turn;
        var view = t.View<DominoView>(turn);
        var must = view.Must!;
        Assert.Equal("Ходит " + g.Names[turn], t.Move(1 - turn, new DominoMove { Kind = DKind.Play, A = must.A, B = must.B }));
        var other = view.Hand.First(x => !x.Same(must));
        Assert.Equal($"Начинают с {must}", t.Move(turn, new DominoMove { Kind = DKind.Play, A = other.A, B = other.B }));
        // This tile comes from the other hand, so the player does not hold it.
        var missing = g.Hands[1 - turn][0];
        Assert.Equal("Такой кости у тебя нет", t.Move(turn, new DominoMove { Kind = DKind.Play, A = missing.A, B = missing.B }));
        // Drawing is refused while a playable tile is in hand.
        Assert.Equal("Есть чем ходить", t.Move(turn, new DominoMove { Kind = DKind.Draw }));
        Assert.Null(t.Move(turn, new DominoMove { Kind = DKind.Play, A = must.A, B = must.B }));
        var after = t.View<DominoView>(1 - turn);
        Assert.True(Assert.Single(after.Chain).Same(must));
        Assert.Equal(1 - turn, after.Turn);
    }
}
