/*
 * Checks that Scenarios.Parse reads semicolon-separated lines into a label and three percentages.
 */
using Torlefen.Risk;

namespace Torlefen.Tests.Risk;

public class ScenariosTests
{
    [Fact]
    public void Un_numero_routing_grazie_e_in_euro()
    {
        // Surrounding spaces and trailing blank lines must be dropped, leaving exactly two
        // scenarios with trimmed labels.
        var parsed = Scenarios.Parse(
            "Percosse; -20; -7; 0\n  Lo stallo colpisce solo; -20; -7; -5 \n\n  ");
        Assert.Collection(
            parsed,
            a =>
            {
                Assert.Equal("Percosse", a.Label);
                // Percentages come back as fractions, so -20 parses to -0.20 and times 100 gives
                // -20.
                Assert.Equal(-20, a.Crypto * 100);
                Assert.Equal(-7, a.Stocks * 100);
                Assert.Equal(0, a.Dollar * 100);
            },
            b =>
            {
                Assert.Equal("Lo stallo colpisce solo", b.Label);
                Assert.Equal(-20, b.Crypto * 100);
                Assert.Equal(-7, b.Stocks * 100);
                Assert.Equal(-5, b.Dollar * 100);
            });
    }
}
