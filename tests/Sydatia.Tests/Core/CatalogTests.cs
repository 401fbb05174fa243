using Sydatia.Core;

namespace Sydatia.Tests.Core;

public class CatalogTests
{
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
}
