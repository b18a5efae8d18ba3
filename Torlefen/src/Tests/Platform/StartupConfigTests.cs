/*
 * Checks how the two platforms turn their inputs into a startup configuration. DockerPlatform.Load
 * reads an environment dictionary together with a data root. DesktopPlatform writes a config file
 * and reads it back through a DataDirectory and a RestrictedFileStore. Each test gets its own
 * temporary root, which Dispose deletes with its contents, so files written by one test never
 * reach another. The loaded configuration is checked for completeness, for the problems it lists,
 * for its database settings and for the consent source that TradingConsent.From derives from it.
 */
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Tests.Platform;

public sealed class StartupConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test method, so every test gets a fresh, empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlefen-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds a new dictionary on each call, so removing a key in one test leaves the set whole for
    /// the others.
    /// </summary>
    private static Dictionary<string, string?> Docker() => new()
    {
        ["TORLEFEN_DB_ENGINE"] = "sqlite",
        ["TORLEFEN_SECRET_KEY"] = new string('k', 40),
        ["TORLEFEN_ADMIN_PASSWORD"] = "prima-password",
        ["TORLEFEN_ALLOW_LIVE"] = "1",
        ["OKX_API_KEY_DEMO"] = "okx-demo-key",
    };

    [Fact]
    public void Docker_environment_gives_a_complete_configuration()
    {
        var config = DockerPlatform.Load(Docker(), _root);
        Assert.True(config.IsComplete);
        // The SQLite file goes into a db folder under the given root, not directly into the root.
        Assert.Equal(Path.Combine(_root, "db", "torlefen.sqlite3"), config.Db.SqlitePath);
        Assert.Equal("okx-demo-key", config.EnvironmentKeys["OKX_API_KEY_DEMO"]);
        // With TORLEFEN_ALLOW_LIVE set, the consent names that variable as its source.
        Assert.Equal("TORLEFEN_ALLOW_LIVE", TradingConsent.From(config).Source);
    }

    [Fact]
    public void A_missing_variable_is_reported_as_a_config_problem()
    {
        var env = Docker();
        env.Remove("TORLEFEN_ADMIN_PASSWORD");
        var config = DockerPlatform.Load(env, _root);
        Assert.False(config.IsComplete);
        // Exactly one problem is reported, and it is named after the variable that was removed.
        Assert.Equal("TORLEFEN_ADMIN_PASSWORD", Assert.Single(config.Problems).Setting);
    }

    [Fact]
    public void Desktop_config_written_by_the_first_run_loads_back()
    {
        var data = new DataDirectory(_root);
        var store = new RestrictedFileStore(Path.Combine(_root, "keys"));
        // The host holds a space, a quote and a backslash, so the round trip must carry them
        // through the file unchanged.
        var written = new DbSettings { Engine = DbEngine.Postgres, Host = "db \"casa\"\\1", Port = 5433, Database = "bot", User = "io", Password = "pw-segreta" };
        DesktopPlatform.WriteConfig(data, store, written, port: 8790, allowNetwork: true);

        var config = DesktopPlatform.Load(data, store);
        Assert.Empty(config.Problems);
        Assert.Equal(written, config.Db);
        Assert.Equal((8790, true, false), (config.Port, config.AllowNetwork, config.AllowLive));
        Assert.Equal("allow_live in config.toml", TradingConsent.From(config).Source);
    }

    [Fact]
    public void An_unreadable_config_file_is_a_problem_not_a_first_run()
    {
        var data = new DataDirectory(_root);
        // The value sqlite has no TOML quotes, so the file exists but does not parse. An existing
        // file must not send the user back to the first run.
        File.WriteAllText(data.ConfigFile, "[database]\nengine = sqlite\n");
        var config = DesktopPlatform.Load(data, new RestrictedFileStore(Path.Combine(_root, "keys")));
        Assert.False(config.NeedsFirstRun);
        Assert.Equal("config.toml", Assert.Single(config.Problems).Setting);
    }
}
