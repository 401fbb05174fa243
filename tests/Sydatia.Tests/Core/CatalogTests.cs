using Sydatia.Core;

namespace Sydatia.Tests.Core;

public class CatalogTests
{
    /// <summary>
    /// One test case per catalogue id.
    /// </summary>
    public static TheoryData<string> Ids => new(Games.All.Select(g => g.Id));

    // Каждая игра каталога создаётся, как это делает сервер, с меньшим и большим числом мест
    // и каждым вариантом, и боты доигрывают её до конца.
    [Theory]
    [MemberData(nameof(Ids))]
    public void EveryGameIsCreatedAndPlayedToTheEndByBots(string id)
    {
        var info = Games.Find(id)!;
        for (var option = 0; option < info.OptionCount; option++)
            foreach (var players in new[] { info.Min, Math.Min(info.Max, info.Min + 2) }.Distinct())
            {
                // The seed changes with the option, so each variant deals differently.
                var t = new Table(id, players, option, seed: option + 1);
                t.PlayOut();
                Assert.True(t.Game.Finished, $"{id}, {players} игроков, вариант {option}: не доиграна");
                Assert.False(string.IsNullOrEmpty(t.Game.Result));
                for (var i = 0; i < players; i++)
                {
                    Assert.NotNull(t.Game.View(i));
                    Assert.NotNull(t.Game.Seat(i));
                }
            }
    }

    // Номер варианта — число со смешанным основанием: WithChoice меняет одну настройку, не трогая прочие.
    [Fact]
    public void OptionNumberHoldsEverySettingIndependently()
    {
        var poker = Games.Find("poker")!;
        // The option count is the product of each setting's choice count: 3·4·4·2·2 = 192.
        Assert.Equal(3 * 4 * 4 * 2 * 2, poker.OptionCount);
        // Setting 2 goes to choice 3, then setting 4 to choice 1; the other settings stay at 0.
        var option = poker.WithChoice(poker.WithChoice(0, 2, 3), 4, 1);
        Assert.Equal([0, 0, 3, 0, 1], poker.Choices(option));
        var changed = poker.WithChoice(option, 2, 1);
        Assert.Equal([0, 0, 1, 0, 1], poker.Choices(changed));
        // Rebuilding every option from its choices gives the same number back, so each number maps
        // to exactly one set of settings.
        Assert.Equal(Enumerable.Range(0, poker.OptionCount), Enumerable.Range(0, poker.OptionCount)
            .Select(o => poker.Choices(o).Select((c, k) => (c, k)).Aggregate(0, (n, x) => poker.WithChoice(n, x.k, x.c))));
    }
}
