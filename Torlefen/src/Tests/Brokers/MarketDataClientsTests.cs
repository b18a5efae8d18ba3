/*
 * Tests the OKX and Alpaca market data clients against the in-process server started by StandIn,
 * and the shared ApiHttp retry path against a handler that always fails. Each test starts its own
 * server and disposes it at the end. The server reads its time from the same manual clock the
 * clients use, so dates and waits behave the same in every run.
 */
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Stubs;

namespace Torlefen.Tests.Brokers;

/// <summary>The market data clients against the stand-in of the outside servers (stubs/).</summary>
public sealed class MarketDataClientsTests
{
    /// <summary>
    /// The clock moves only when a test advances it, so the server's "today" and every retry wait
    /// stay the same from run to run.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 3, 4, 18, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task Okx_elenca_le_coppie_in_euro_e_pagina_le_candele_giornaliere()
    {
        await using var stand = StandIn.Start(() => _clock.UtcNow);
        // Requests go through stand.Handler, so no call leaves the process.
        var okx = new OkxClient(new HttpClient(stand.Handler), _clock);

        var instruments = await okx.ListInstrumentsAsync(CancellationToken.None);
        // 150 days take two pages of the history endpoint, which gives at most 100 candles a call.
        var bars = await okx.FetchDailyBarsAsync("BTC-EUR", new DateOnly(2025, 10, 5), new DateOnly(2026, 3, 3), CancellationToken.None);

        Assert.Contains(instruments, i => i.Symbol == "BTC-EUR" && i.BaseCurrency == "BTC" && i.LotSize > 0);
        Assert.All(instruments, i => Assert.Equal("EUR", i.QuoteCurrency));
        // Daily candles cover every calendar day from the first date through the last: 27 + 30 +
        // 31 + 31 + 28 + 3 = 150, so the two pages join with no gap and no repeat.
        Assert.Equal(150, bars.Count);
        Assert.Equal(new DateOnly(2025, 10, 5), bars[0].Day);
        Assert.Equal(new DateOnly(2026, 3, 3), bars[^1].Day);
    }

    [Fact]
    public async Task Alpaca_elenca_i_titoli_e_accoppia_barre_grezze_e_rettificate_per_seduta()
    {
        await using var stand = StandIn.Start(() => _clock.UtcNow);
        var alpaca = new AlpacaClient(new HttpClient(stand.Handler), _clock, new AlpacaCredentials(AlpacaStandIn.KeyId, AlpacaStandIn.Secret));

        var instruments = await alpaca.ListInstrumentsAsync(CancellationToken.None);
        var bars = await alpaca.FetchDailyBarsAsync("AAPL", new DateOnly(2026, 2, 13), new DateOnly(2026, 2, 20), CancellationToken.None);

        Assert.Contains(instruments, i => i.Symbol == "AAPL" && i.Exchange == "NASDAQ" && i.Fractionable == true);
        // Presidents' Day (16 February) has no session.
        Assert.Equal([new DateOnly(2026, 2, 13), new DateOnly(2026, 2, 17), new DateOnly(2026, 2, 18), new DateOnly(2026, 2, 19), new DateOnly(2026, 2, 20)],
            bars.Select(b => b.Day));
        // Each session's raw bar comes with its adjusted bar.
        Assert.All(bars, b => Assert.NotNull(b.Adjusted));
    }

    [Fact]
    public async Task Fermare_il_flusso_di_Alpaca_non_e_un_errore_dei_dati()
    {
        await using var stand = StandIn.Start(() => _clock.UtcNow);
        // The sockets argument sends the quote stream to the same server.
        var alpaca = new AlpacaClient(new HttpClient(stand.Handler), _clock, new AlpacaCredentials(AlpacaStandIn.KeyId, AlpacaStandIn.Secret),
            sockets: stand.Sockets);
        using var stop = new CancellationTokenSource();

        // The stop comes once the stream is open and delivering quotes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            // Cancelling on the first quote ends the stream; the test passes only when this
            // surfaces as a cancellation, not as a data error.
            await foreach (var _ in alpaca.StreamAsync(["AAPL"], stop.Token))
                await stop.CancelAsync();
        });
    }

    [Fact]
    public async Task Una_connessione_che_cade_a_ogni_tentativo_arriva_come_errore_dei_dati()
    {
        using var http = new ApiHttp(new HttpClient(new Unreachable()), _clock, "OKX");
        var call = http.GetStringAsync(new Uri("https://www.okx.com/api/v5/public/instruments"));
        // The back-offs between the four attempts pass on the test clock.
        while (!call.IsCompleted)
        {
            // Each 10-second step plus a short real delay lets the pending retry wait elapse on
            // the manual clock; without it the call would never finish.
            _clock.Advance(TimeSpan.FromSeconds(10));
            await Task.Delay(10);
        }

        // Once the retries are spent, the connection error arrives as MarketDataException.
        await Assert.ThrowsAsync<MarketDataException>(() => call);
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("Connection reset by peer");
    }
}
