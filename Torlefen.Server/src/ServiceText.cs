namespace Torlefen.Server;

/// <summary>I titoli delle schermate del server, secondo lo stato dell'avvio.</summary>
internal static class ServiceText
{
    /// <summary>
    /// Any mode not listed here gets the plain title "Torlefen".
    /// </summary>
    public static string Title(HostMode mode) => mode switch
    {
        HostMode.Starting => "Torlefen si sta avviando",
        HostMode.ConfigProblem => "Manca qualcosa nella configurazione d'avvio",
        HostMode.FirstRun => "Torlefen va configurato",
        HostMode.DatabaseUnavailable => "Il database non risponde",
        HostMode.SchemaProblem => "Il database non è compatibile con questa versione",
        HostMode.IdentityProblem => "Il database non è quello di questa installazione",
        _ => "Torlefen",
    };
}
