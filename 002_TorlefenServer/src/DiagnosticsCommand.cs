namespace Torlefen.Server;

/// <summary>
/// <c>torlefen diagnostics</c>: stampa in Markdown il report degli ultimi dati raccolti, da
/// incollare a chi aiuta.
/// </summary>
internal static class DiagnosticsCommand
{
    /// <summary>
    /// The 30-day limit stated here mirrors MaxHours (720 hours) in DiagnosticsExport, so change
    /// both together.
    /// </summary>
    private const string Usage = """
        Uso: torlefen diagnostics [--hours 72] [--from AAAA-MM-GGTHH:MMZ] [--to AAAA-MM-GGTHH:MMZ] [--out file.md]
             senza --hours né --from copre tutto ciò che è stato raccolto (al massimo 30 giorni).
        Opzioni comuni: [--platform docker|desktop] [--data-dir <cartella>]
        """;
}
