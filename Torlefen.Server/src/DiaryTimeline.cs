using Torlefen.Db;
using Torlefen.Diagnostics;

namespace Torlefen.Server;

/// <summary>Un pezzo di una frase del diario: <c>Class</c> è il nome della classe CSS dell'interfaccia, oppure niente.</summary>
internal sealed record DiaryPiece(string Text, string? Class = null);

/// <summary>Una riga del diario: una cosa accaduta (o mancata), già con le parole giuste: <c>Lead</c> in neretto, <c>Main</c>
/// pezzi che nel Markdown sono tal e quali e in HTML prendono un colore quando <c>Class</c> dice quale, <c>Rest</c> il
/// seguito in chiaro (Markdown e codice a parte). <c>Trade</c> non è della frase ma di chi la usa: con che ordine il
/// diario ha collegato questa riga a un altra, se chi lo legge segue quella catena.</summary>
internal sealed record DiaryEntry(DateTimeOffset At, string Kind, string Icon, string Lead,
    IReadOnlyList<DiaryPiece> Main, string Rest, bool Attention, string? Trade);

/// <summary>Le righe di un giorno: <c>Heading</c> è il rigo che lo intesta.</summary>
internal sealed record DiaryDay(DateOnly Day, string Heading, IReadOnlyList<DiaryEntry> Entries);
