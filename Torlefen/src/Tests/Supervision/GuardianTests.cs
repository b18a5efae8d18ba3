/*
 * Runs the Guardian against FakeEngine processes and a ManualClock, recording every engine it
 * starts and every alert text. Tests feed engine messages through each start's OnMessage callback,
 * move the clock, and call RoundAsync so the guardian judges silence or exits. The results are
 * read from the engine list, the notes written under the temporary folder, and the stop file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torlefen.Core;
using Torlefen.Supervision;

namespace Torlefen.Tests.Supervision;

public sealed class GuardianTests : IDisposable
{
    /// <summary>
    /// The folder is not created here; Dispose deletes it only if it exists.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torlefen-guard-" + Guid.NewGuid().ToString("N"));
    private readonly ManualClock _clock = new(new DateTimeOffset(2025, 3, 10, 9, 0, 0, TimeSpan.Zero));
    private readonly List<(EngineStart Start, FakeEngine Engine)> _engines = [];
    private readonly List<string> _alerts = [];

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The factory records each start with its engine, so _engines[^1] is always the newest one.
    /// The second delegate returns null for every account, and the alert delegate only records the
    /// text.
    /// </summary>
    private Guardian Create(GuardOptions options) => new(new GuardPaths(_folder), _clock, options,
        start =>
        {
            var engine = new FakeEngine();
            _engines.Add((start, engine));
            return engine;
        },
        (account, keys) => null,
        (text, keys, cancellationToken) => { _alerts.Add(text); return Task.CompletedTask; },
        NullLogger.Instance);

    [Fact]
    public async Task A_silent_running_engine_is_stopped_restarted_and_noted()
    {
        var guardian = Create(new GuardOptions { Silence = TimeSpan.FromSeconds(20) });
        guardian.Start();
        _engines[0].Start.OnMessage(new GuardMessage(GuardMessageTypes.Beat) { Stage = GuardStages.Running });

        // Fifteen seconds after the beat, still inside the 20-second silence, so nothing is
        // restarted.
        _clock.Set(_clock.UtcNow.AddSeconds(15));
        await guardian.RoundAsync(CancellationToken.None);
        Assert.Single(_engines);

        // Twenty-five seconds in total is past the limit, so this round kills the engine and
        // starts another.
        _clock.Set(_clock.UtcNow.AddSeconds(10));
        Assert.Null(await guardian.RoundAsync(CancellationToken.None));

        Assert.True(_engines[0].Engine.Killed);
        Assert.Equal(2, _engines.Count);
        Assert.Equal(1, guardian.Interventions);
        Assert.Equal(GuardStages.Starting, guardian.Stage);
        // One note is written to the folder, with the silence reason and its text.
        var (_, note) = Assert.Single(GuardFiles.ReadNotes(new GuardPaths(_folder)));
        Assert.Equal(GuardNote.Silence, note.Reason);
        Assert.Contains("non dava segni di vita da", note.Lines[0], StringComparison.Ordinal);
        Assert.Single(_alerts);

        // A beat from the engine that was replaced does not count for the new one.
        _engines[0].Start.OnMessage(new GuardMessage(GuardMessageTypes.Beat) { Stage = GuardStages.Running });
        // The stage stays Starting, because the beat came through the first engine's start.
        Assert.Equal(GuardStages.Starting, guardian.Stage);
    }

    [Fact]
    public async Task The_third_forced_restart_in_the_window_writes_the_stop_file_and_crashes_wait_their_pause()
    {
        var paths = new GuardPaths(_folder);
        var guardian = Create(new GuardOptions());
        guardian.Start();
        // Each pass makes the newest engine exit with code 1 and moves the clock on a minute
        // before running a round.
        for (var crash = 1; crash <= 3; crash++)
        {
            _engines[^1].Engine.Exit(1);
            _clock.Set(_clock.UtcNow.AddMinutes(1));
            await guardian.RoundAsync(CancellationToken.None);
            // Only the third crash writes the stop file.
            Assert.Equal(crash == 3, File.Exists(paths.StopFile));
            // The first crash restarts at once, the second waits 30 seconds.
            if (crash == 2)
            {
                Assert.Equal(2, _engines.Count);
                // Twenty-nine seconds after the second crash is not enough; the thirtieth second
                // starts the third engine.
                _clock.Set(_clock.UtcNow.AddSeconds(29));
                await guardian.RoundAsync(CancellationToken.None);
                Assert.Equal(2, _engines.Count);
                _clock.Set(_clock.UtcNow.AddSeconds(1));
                await guardian.RoundAsync(CancellationToken.None);
            }
            // Every crash is followed by a new engine except the third, after which the stop file
            // keeps the engine down.
            Assert.Equal(crash + (crash == 3 ? 0 : 1), _engines.Count);
        }

        Assert.True(guardian.Notes[^1].StopFileCreated);
        Assert.All(guardian.Notes, note => Assert.Equal(GuardNote.Crash, note.Reason));
    }

    /// <summary>
    /// An engine that ends only when told to. Exit completes Exited once, a stop request exits with
    /// 0, and Kill marks the engine killed before it exits.
    /// </summary>
    private sealed class FakeEngine : IEngineProcess
    {
        private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool Killed { get; private set; }

        public Task<int> Exited => _exited.Task;

        public void Exit(int code) => _exited.TrySetResult(code);

        public Task RequestStopAsync(CancellationToken cancellationToken)
        {
            Exit(0);
            return Task.CompletedTask;
        }

        public void Kill()
        {
            Killed = true;
            Exit(137);
        }

        public void Dispose()
        {
        }
    }
}
