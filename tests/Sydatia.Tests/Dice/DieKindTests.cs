using Sydatia.Dice;

namespace Sydatia.Tests.Dice;

public class DieKindTests
{
    // Кубик d6: грань каждого значения поворачивается к зрителю, противоположные грани дают в сумме 7.
    [Fact]
    public void D6FacesTurnToTheViewerAndOppositeFacesSumToSeven()
    {
        var d6 = DieKind.All.Single(k => k.Id == "d6");
        Assert.Equal(6, d6.Faces);
        for (var value = 1; value <= 6; value++)
        {
            // IndexOf gives -1 when no face carries this value, which the next assertion reports.
            var face = Array.IndexOf(d6.Label, value);
            Assert.True(face >= 0, $"нет грани {value}");
            // Turning a face toward the viewer must carry its normal exactly onto +Z; X and Y are
            // checked to nine places.
            var front = d6.ToFront[face] * d6.N[face];
            Assert.Equal(1, front.Z, 9);
            Assert.Equal(0, front.X, 9);
            Assert.Equal(0, front.Y, 9);
        }
        for (var i = 0; i < 6; i++)
        {
            // Single requires exactly one antiparallel normal; -0.999 absorbs rounding.
            var opposite = Enumerable.Range(0, 6).Single(j => V3.Dot(d6.N[i], d6.N[j]) < -0.999);
            Assert.Equal(7, d6.Label[i] + d6.Label[opposite]);
            // Рёбра кубика не сглажены: в середине грани нормаль — нормаль самой грани.
            var (face, normal) = d6.Surface(d6.C[i]);
            Assert.Equal((i, 1.0), (face, Math.Round(V3.Dot(normal, d6.N[i]), 9)));
        }
    }
}
