/*
 * Imports an Italian-style CSV into a research store in a temporary folder, using the mapping file
 * that sits next to it. It then checks the import summary with its notes and reads the stored bars
 * back.
 */
using Torlefen.Data;

namespace Torlefen.Tests.Data;

public sealed class CsvImporterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torlefen-csv-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Un_csv_con_la_sua_mappa_scrive_le_barre_e_dice_cosa_non_va()
    {
        // MappingFor finds eth_eur.mapping.json next to this file, and the assertions expect the
        // symbol ETH to come from the file name.
        var csv = Path.Combine(_dir, "eth_eur.csv");
        // Italian layout: semicolons, decimal commas, day first; the row of the 3rd of March does
        // not parse and the 4th is missing.
        await File.WriteAllLinesAsync(csv,
        [
            "Data;Apertura;Massimo;Minimo;Chiusura;Volume",
            "01/03/2024;3000,5;3100;2950;3050;12",
            "02/03/2024;3050;3150;3000;3100;10",
            "03/03/2024;3100;3200;3050;non so;9",
            "05/03/2024;3120;3180;3080;3150;11",
        ]);
        // The mapping names the venue and maps each column, with day-first dates and a comma as
        // decimal separator.
        await File.WriteAllTextAsync(Path.Combine(_dir, "eth_eur.mapping.json"), """
            { "venue": "operatore", "timeframe": "1d", "delimiter": ";", "time": "Data", "time_format": "dd/MM/yyyy",
              "open": "Apertura", "high": "Massimo", "low": "Minimo", "close": "Chiusura", "volume": "Volume",
              "decimal_separator": "," }
            """);
        var store = new ResearchStore(Path.Combine(_dir, "ricerca"));

        var result = await new CsvImporter(store).ImportAsync(csv, CsvImporter.MappingFor(csv), CancellationToken.None);

        // Three bars land: the row with a non-numeric close is dropped, and the missing day has no
        // row at all.
        Assert.Equal(("operatore", "ETH", "1d", 3), (result.Venue, result.Symbol, result.Timeframe, result.Bars));
        // Rows are counted with the header as row 1, so the unreadable row is row 4 and the total
        // read is 5.
        Assert.Contains(result.Notes, n => n.StartsWith("riga 4:", StringComparison.Ordinal));
        Assert.Contains("1 righe non lette su 5", result.Notes);
        // The gap starts at midnight of the unreadable day and spans the two days between the 2nd
        // and the 5th.
        Assert.Contains("gap 2024-03-03 00:00: Mancano le barre di 2 giorni", result.Notes);
        var stored = new List<ResearchBar>();
        // Reading from MinValue to MaxValue returns every stored bar.
        await foreach (var bar in store.ReadAsync("operatore", "ETH", "1d", DateTimeOffset.MinValue, DateTimeOffset.MaxValue))
            stored.Add(bar);
        // The first open, written 3000,5, is parsed as 3000.5 through the comma separator.
        Assert.Equal([3000.5m, 3050m, 3120m], stored.Select(b => b.Open));
    }
}
