namespace Torlefen.Server;

/// <summary>Una riga del “perché” col segno che la pagina colora. Lo stesso record in
/// entrambi i lati: solo la colonna dove finisce cambia, non la forma; Good vale sia per
/// il lato comprato che per quello venduto.</summary>
internal sealed record WhyLine(string Text, bool Good);
