using Torlefen.Db;
using System.Text.Json;

namespace Torlefen.Core;

/// <summary>Una modifica registrata nello storico.</summary>
public sealed record SettingChange(string Key, string? OldValue, string? NewValue,
                                   string ChangedBy, DateTimeOffset At);

/// <summary>Pubblicato sull'<see cref="EventBus"/> quando un'impostazione cambia.</summary>
public sealed record SettingChanged(string Key, string Value);

/// <summary>
/// Tentativo di scrivere un'impostazione che in questo avvio non si può
/// cambiare: il database resterebbe in contraddizione con ciò che gira.
/// </summary>
public sealed class ReadOnlySettingException(string key, string reason)
    : InvalidOperationException($"L'impostazione '{key}' è in sola lettura: {reason}.")
{
    /// <summary>La chiave rifiutata.</summary>
    public string Key { get; } = key;
}

/// <summary>
/// Impostazioni del sistema, persistite nella tabella <c>config</c>.
///
/// <para>Il database è la fonte di verità: la configurazione di un'istanza
/// in produzione è interrogabile, versionabile e sopravvive a un redeploy.
/// Le impostazioni che dipendono da segreti o dall'ambiente di avvio non
/// stanno qui — vivono in <see cref="AppOptions"/>.</para>
///
/// <para>Ogni modifica effettiva è nello storico ed è pubblicata sul
/// <see cref="EventBus"/>, così rischio, scheduler e interfaccia reagiscono
/// senza leggere di nuovo il database a ogni decisione.</para>
/// </summary>
public sealed class SettingsStore(Database db, IClock clock, EventBus bus,
                                  IReadOnlyDictionary<string, StartupOverride>? overrides = null)
{
    /// <summary>
    /// Without overrides nothing is locked and every value comes from the database or the default.
    /// </summary>
    private readonly IReadOnlyDictionary<string, StartupOverride> _overrides =
        overrides ?? new Dictionary<string, StartupOverride>();

    /// <summary>Tema dell'interfaccia.</summary>
    public static readonly SettingDefinition Theme = new(
        "appearance.theme", "Tema", "auto", ["auto", "light", "dark"]);

    /// <summary>Valuta di visualizzazione dei valori monetari.</summary>
    public static readonly SettingDefinition Currency = new(
        "appearance.currency", "Valuta", "EUR", ["EUR", "USD"]);

    /// <summary>Stato del thread di elaborazione.</summary>
    public static readonly SettingDefinition BotState = new(
        "bot.state", "Stato del bot", "active", ["active", "paused", "stopped"]);

    /// <summary>Riunioni di Fed e BCE — una riga per riunione.</summary>
    public static readonly SettingDefinition CentralBankMeetings = new(
        "calendar.central_banks", "Riunioni di Fed e BCE",
        "FED 2026-12-09\nFED 2027-01-27\nFED 2027-03-17\nFED 2027-04-28\nFED 2027-06-09\n" +
        "FED 2027-07-28\nFED 2027-09-15\nFED 2027-10-27\nFED 2027-12-08\n" +
        "BCE 2026-12-17\nBCE 2027-02-04\nBCE 2027-03-18\nBCE 2027-04-29\nBCE 2027-06-10\n" +
        "BCE 2027-07-22\nBCE 2027-09-09\nBCE 2027-10-28\nBCE 2027-12-16",
        null, Data.CentralBanks.Check);

    /// <summary>Notizia periodica del bot su Telegram.</summary>
    public static readonly SettingDefinition TelegramStatus = new(
        "telegram.status", "Stato periodico su Telegram", "never", ["never", "hourly", "daily"]);

    /// <summary>Tutte le impostazioni note.</summary>
    public static readonly IReadOnlyList<SettingDefinition> All =
        [Theme, Currency, BotState, CentralBankMeetings, TelegramStatus, .. Risk.RiskSettings.All, Risk.Scenarios.Setting];

    /// <summary>Definizione per chiave, o eccezione se sconosciuta.</summary>
    public static SettingDefinition Definition(string key) =>
        All.FirstOrDefault(d => d.Key == key)
        ?? throw new ArgumentException($"Impostazione sconosciuta: {key}", nameof(key));

    /// <summary>
    /// Valore corrente — quello effettivo di questo processo, con ogni
    /// sostituzione di avvio applicata. Questo e nient'altro è ciò che il
    /// motore legge.
    /// </summary>
    public async Task<SettingValue> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // Resolving the definition first makes an unknown key throw even if an override exists for
        // it.
        var definition = Definition(key);

        // Un'impostazione sovrascritta all'avvio è quella che gira, e
        // l'unica che il motore legge: mostrare il default a chi riceve
        // ordini reali sarebbe il peggior scollamento del sistema.
        if (_overrides.TryGetValue(key, out var running)) return new SettingValue(key, running.Value, true, running.Source);

        var raw = await db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT value FROM config WHERE key = @k",
            r => r.Json("value").Text, ("k", key)), cancellationToken).ConfigureAwait(false);

        // A missing row yields the definition's default, not marked as overridden and with no
        // source.
        return new SettingValue(key, raw is null
            ? definition.Default
            : JsonSerializer.Deserialize<string>(raw)!, false, null);
    }

    /// <summary>
    /// Imposta un valore e pubblica <see cref="SettingChanged"/>.
    /// Scrittura con effetto — non passa da un piano.
    /// </summary>
    public async Task SetAsync(string key, string value, string changedBy,
                               CancellationToken cancellationToken = default)
    {
        // A null value is refused before any lookup or database access.
        ArgumentNullException.ThrowIfNull(value);

        var definition = Definition(key);
        // The override check comes before validation, so a locked key is refused even when the
        // value is valid, and the exception carries the override's source.
        if (_overrides.TryGetValue(key, out var frozen))
            throw new ReadOnlySettingException(key, frozen.Source);

        // Allowed values match ordinally and case-sensitively, so "Dark" is rejected when only
        // "dark" is listed.
        if (definition.Allowed is { } allowed && !allowed.Contains(value, StringComparer.Ordinal))
            throw new ArgumentException($"Valore non ammesso per {definition.Label}: {value}.", nameof(value));

        // Check returns an error message for a bad value and null for an accepted one.
        if (definition.Check?.Invoke(value) is { } error)
            throw new ArgumentException(error, nameof(value));

        // One timestamp serves the config row and its history entry, and on insert created_at
        // equals updated_at.
        var now = clock.UtcNow;
        var json = new DbJson(JsonSerializer.Serialize(value));

        var changed = await db.WriteAsync(async s =>
        {
            // The old value is read inside the same write delegate, so the comparison and the
            // insert or update act on the same state.
            var old = await s.FirstOrDefaultAsync(
                "SELECT value FROM config WHERE key = @k",
                r => r.Json("value").Text, ("k", key)).ConfigureAwait(false);

            // The stored text is compared with the new value's serialization, so setting the
            // current value again writes no row, adds no history entry and publishes nothing.
            if (old == json.Text) return false;      // nessuna modifica effettiva

            if (old is null)
            {
                await s.ExecuteAsync(
                    "INSERT INTO config (id, key, value, created_at, updated_at) VALUES (@id, @k, @v, @t, @t)",
                    cancellationToken,
                    ("id", Ids.NewId(clock)), ("k", key), ("v", json), ("t", now)).ConfigureAwait(false);
            }
            else
            {
                await s.ExecuteAsync(
                    "UPDATE config SET value = @v, updated_at = @t WHERE key = @k",
                    cancellationToken,
                    ("k", key), ("v", json), ("t", now)).ConfigureAwait(false);
            }

            await s.ExecuteAsync(
                "INSERT INTO config_history (id, key, old_value, new_value, changed_by, created_at) " +
                "VALUES (@id, @k, @o, @n, @by, @t)", cancellationToken,
                ("id", Ids.NewId(clock)), ("k", key),
                ("o", old is null ? new DbJson(JsonSerializer.Serialize(definition.Default)) : new DbJson(old)),
                ("n", json), ("by", changedBy), ("t", now)).ConfigureAwait(false);

            return true;
        }, cancellationToken).ConfigureAwait(false);

        // Publishing happens only after WriteAsync has returned and only for a real change, so a
        // failing write or a no-op never notifies subscribers.
        if (changed) bus.Publish(new SettingChanged(key, value));
    }

    /// <summary>Storico delle modifiche, dalla più recente.</summary>
    public Task<List<SettingChange>> HistoryAsync(string? key = null, int limit = 100,
                                                  CancellationToken cancellationToken = default)
        => db.ReadAsync(s => s.QueryAsync(
            "SELECT key, old_value, new_value, changed_by, created_at FROM config_history" +
            (key is null ? "" : " WHERE key = @k") +
            " ORDER BY created_at DESC, id DESC LIMIT @n",
            r => new SettingChange(r.Text("key"), Decode(r.TextOrNull("old_value")), Decode(r.TextOrNull("new_value")),
                                   r.Text("changed_by"), r.Moment("created_at")),
            key is null ? [("n", limit)] : [("k", key), ("n", limit)]), cancellationToken);

    /// <summary>
    /// Null columns stay null instead of reaching the deserializer.
    /// </summary>
    private static string? Decode(string? json) => json is null ? null : JsonSerializer.Deserialize<string>(json);
}
