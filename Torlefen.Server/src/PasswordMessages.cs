namespace Torlefen.Server;

/// <summary>Le frasi della schermata del cambio password, fuori dalla pagina per poterle fissare nei test.</summary>
internal static class PasswordMessages
{
    /// <summary>La frase per un motivo di rifiuto del cambio password.</summary>
    public static string? For(string code) => code switch
    {
        "diverse" => "Le due password non coincidono. Scrivile di nuovo.",
        "corta" => "La password è troppo corta: servono almeno 10 caratteri.",
        "uguale" => "La nuova password deve essere diversa da quella iniziale.",
        "attuale" => "La password attuale non è giusta.",
        "demo" => "Nella modalità dimostrativa la password non si cambia.",
        _ => null,
    };
}
