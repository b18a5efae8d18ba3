using Torlefen.Supervision;

namespace Torlefen.Tests.Supervision;

/// <summary>The drill times the engine's silence: it runs alone, after the other tests, so their load does not stretch it.</summary>
[CollectionDefinition(nameof(GuardDrillTests), DisableParallelization = true)]
[Collection(nameof(GuardDrillTests))]
public sealed class GuardDrillTests
{
    /// <summary>
    /// The end-to-end check the code ships: the server started by a guard hangs mid-sale, is
    /// stopped on its silence and restarted, and puts the sale, the stop and the diary right.
    /// </summary>
    [Fact]
    public async Task The_guard_drill_passes_against_the_server()
    {
        var output = new StringWriter();
        var code = await GuardDrill.RunAsync(Path.Combine(AppContext.BaseDirectory, "Torlefen.Server.dll"), output, CancellationToken.None);
        Assert.True(code == 0, output.ToString());
    }
}
